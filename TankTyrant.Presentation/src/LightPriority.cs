using UnityEngine;

namespace TankTyrant.Presentation.Game
{
/// <summary>Where a light comes from.</summary>
public enum LightPriority { Effect, Tank, Map, }
}
