/*
 * Declares a source of controller button glyph textures and the badge kinds that tag floating
 * text.
 */
using UnityEngine;
using UnityEngine.InputSystem.UI;
using TankTyrant.Meta;
using TankTyrant.Sim;
using TankTyrant.Bots;
namespace TankTyrant.Presentation.Game
{
// A source of controller button glyphs.
public interface IPadGlyphSource
{
    bool Active { get; }
    Texture2D Glyph(Pad.PadButton button);
}
/// <summary>
/// Only floaters with None, the plain damage numbers, take in further hits on the same tank.
/// </summary>
public enum BadgeKind : byte { None, Banner, Aim, Plate, Skip, Note }
}
