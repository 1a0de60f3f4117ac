/*
 * A component with a constant off switch and an empty start method taking a profile.
 */
using UnityEngine;
using TankTyrant.Meta;

namespace TankTyrant.Presentation.Game
{
    public sealed class OutfitReel : MonoBehaviour
    {
        public const bool Active = false;
        public static void Begin(PlayerProfile profile) { }
    }
}
