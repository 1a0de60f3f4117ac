using System;
using System.Collections.Generic;
using TankTyrant.Meta;
using TankTyrant.Sim;
using TankTyrant.Sim.Match;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Loads the per-kind supply-drop animation sheets (Resources/Drops/{Kind}_{val|geland|
    /// oppakken}.png). 8 frames per state, sliced on load.
    /// </summary>
    public static class DropArt
    {
        // Pickup item PNGs (Resources/Drops/Icons/<Kind>.png). Null when the asset is missing.
        public static Texture2D Icon(CrateKind kind)
        {
            // A missing icon is cached as null, so Resources.Load runs once per kind even when the
            // asset is absent.
            if (!Icons.TryGetValue((int)kind, out Texture2D t))
                Icons[(int)kind] = t = Resources.Load<Texture2D>("Drops/Icons/" + Name(kind));
            return t;
        }

        // Sprite pixels per world unit for the drop sheets.
        private const float PixelsPerUnit = 6f;
        /// <summary>
        /// Order must match CrateKind's integer values, since Name indexes this array by the cast
        /// kind.
        /// </summary>
        private static readonly string[] Names =
            { "heal", "double", "shield", "fuel", "teleport", "mystery" };
        public const int Frames = 8;
        public const float Fps = 10f;

        public enum Anim { Fall, Landed, Pickup }
        private static readonly Dictionary<(int, Anim), Sprite[]> Sheets = new();
        private static readonly Dictionary<int, Texture2D> Icons = new();

        // Pickup-item tint per kind; the first two follow the colour-blind palette when it is on.
        public static Color Tint(CrateKind kind) => kind switch
        {
            CrateKind.Heal => GameSettings.ColorBlind == ColorVisionMode.Off
                ? new Color32(63, 191, 90, 255)
                : (Color32)Palette.Of(ColorRole.Good),
            CrateKind.DoubleDamage => GameSettings.ColorBlind == ColorVisionMode.Off
                ? new Color32(232, 67, 79, 255)
                : (Color32)Palette.Of(ColorRole.Damage),
            CrateKind.Shield => new Color32(62, 123, 234, 255),
            CrateKind.Fuel => new Color32(242, 168, 29, 255),
            CrateKind.Teleport => new Color32(25, 184, 166, 255),
            _ => new Color32(155, 91, 255, 255),   // mystery
        };
        /// <summary>
        /// Out-of-range kinds clamp to the ends of Names, so any value above 5 loads the mystery
        /// assets and negatives load heal.
        /// </summary>
        public static string Name(CrateKind kind) => Names[Mathf.Clamp((int)kind, 0, Names.Length - 1)];

        // 8 sliced frames for a kind's state, or null when the asset is not in the project.
        // The result (null included) is cached per kind and state.
        public static Sprite[] Sheet(CrateKind kind, Anim anim)
        {
            var key = ((int)kind, anim);
            if (Sheets.TryGetValue(key, out var sheet)) return sheet;
            // These state names are part of the asset file names and must match the PNGs.
            string state = anim == Anim.Fall ? "val" : anim == Anim.Landed ? "geland" : "oppakken";
            var tex = Resources.Load<Texture2D>($"Drops/{Name(kind)}_{state}");
            if (tex != null)
            {
                sheet = new Sprite[Frames];
                // Integer division drops leftover columns; a 100-pixel-wide sheet gives 12-pixel
                // frames and ignores the last 4 pixels.
                int fw = tex.width / Frames;
                // Falling pivots near the bottom edge; landed and pickup frames pivot higher,
                // at the crate's bottom within the frame.
                var pivot = anim == Anim.Fall ? new Vector2(0.5f, 0.05f) : new Vector2(0.5f, 0.234f);
                for (int i = 0; i < Frames; i++)
                {
                    sheet[i] = Sprite.Create(tex, new Rect(i * fw, 0, fw, tex.height), pivot, PixelsPerUnit);
                }
            }
            // When the texture is missing, sheet is still null from the failed lookup, and that
            // null is cached.
            return Sheets[key] = sheet;
        }
    }
}
