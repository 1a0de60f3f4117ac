using System.Collections.Generic;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// Sticker decals placed on armor surfaces. The flat IMGUI screens draw them through DrawGui;
    /// the lit 3D battle uses the Battle material.
    public static class StickerDecal
    {
        /// A sticker's spots on the tank's right side: center, bounding box and angle of each surface.
        /// Mirrored to the tank's left.
        static readonly Spot[] Right =
        {
            new(new Vector2(-11.5f, 93.5f), new Vector2(25, 18.5f), 2f),
            new(new Vector2(32.9f, 36.75f), new Vector2(23, 13.5f), 1f),
        };
        public static int SlotCount => Right.Length;

        public static Spot SpotOf(BrulArt.Side side, int slot)
        {
            // Out-of-range slots fall back to the nearest end spot.
            var r = Right[Mathf.Clamp(slot, 0, Right.Length - 1)];
            // The left side mirrors the right: x and the angle are negated.
            return side.aimSign >= 0
                ? r
                : new Spot(new Vector2(-r.Center.x, r.Center.y), r.Box, -r.Angle);
        }

        /// The drawn rectangle: the true aspect of the sticker fitted inside the spot's bounding box.
        public static Vector2 Size(BrulArt.Sticker sticker, Spot spot)
        {
            // Zero sizes are raised to 1 so the scale never divides by zero.
            var w = Mathf.Max(1, sticker.w);
            var h = Mathf.Max(1, sticker.h);
            // This fits the sticker without changing its aspect. A 100×50 sticker in a 25×18.5 box
            // scales by 0.25 to 25×12.5.
            var scale = Mathf.Min(spot.Box.x / w, spot.Box.y / h);
            return new Vector2(w * scale, h * scale);
        }

        static readonly Dictionary<string, Sprite> Sprites = new();

        /// The sticker's full-texture sprite, cached per file.
        public static Sprite Sprite(BrulArt.Sticker sticker)
        {
            if (sticker == null) return null;
            // A cached sprite whose texture was destroyed is rebuilt.
            if (Sprites.TryGetValue(sticker.file, out var cached) && cached != null
                                                                  && cached.texture != null)
                return cached;
            var tex = BrulArt.Texture(sticker.file);
            return tex == null
                ? null
                : Sprites[sticker.file] = UnityEngine.Sprite.Create(tex,
                    new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), tex.width);
        }

        static Material _battle;

        /// The battle material: the lit sprite shader in decal mode with its ink guard on.
        public static Material Battle
        {
            get
            {
                if (_battle != null) return _battle;
                var shader = Resources.Load<Shader>("Shaders/SpriteLit");
                // A missing shader returns null without caching anything, so every later access
                // tries the load again.
                if (shader == null || !shader.isSupported) return null;
                _battle = new Material(shader)
                    { name = "SpriteLit sticker decal", hideFlags = HideFlags.HideAndDontSave };
                _battle.SetFloat("_LightReceive", 0.8f);
                _battle.SetFloat("_InkGuard", 1f);
                _battle.EnableKeyword("TT_DECAL_ON");
                return _battle;
            }
        }

        static readonly int GammaId = Shader.PropertyToID("_GammaOut");
        static readonly int TintId = Shader.PropertyToID("_Tint");

        /// <summary>
        /// Remembers a failed shader load so it is not retried on every repaint.
        /// </summary>
        static bool _guiMissing;
        /// Draw one decal during Repaint, tinted by GUI.color. Returns false if there is no texture,
        /// the event is not Repaint, or the shader is unavailable.
        public static bool DrawGui(Rect rect, Texture2D tex)
        {
            if (tex == null || Event.current.type != EventType.Repaint) return false;
            if (_gui == null && !_guiMissing)
            {
                var shader = Resources.Load<Shader>("Shaders/StickerDecal");
                if (shader == null || !shader.isSupported) _guiMissing = true;
                else _gui = new Material(shader) { name = "Sticker decal (GUI)", hideFlags = HideFlags.HideAndDontSave };
            }
            if (_gui == null) return false;
            // The shader works in gamma space; in a linear-space project without sRGB writes the
            // output needs gamma encoding.
            var gammaWire = QualitySettings.activeColorSpace == ColorSpace.Linear && !GL.sRGBWrite;
            // Both properties are set on every call, because the tint follows GUI.color per decal.
            _gui.SetFloat(GammaId, gammaWire ? 1f : 0f);
            _gui.SetColor(TintId, GUI.color);
            Graphics.DrawTexture(rect, tex, _gui);
            return true;
        }

        static Material _gui;

        public readonly struct Spot
        {
            public readonly Vector2 Center;
            public readonly Vector2 Box;
            public readonly float Angle; // degrees
            public Spot(Vector2 center, Vector2 box, float angle)
            {
                Center = center;
                Box = box;
                Angle = angle;
            }
        }
    }
}
