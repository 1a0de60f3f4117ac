/*
 * Looks up attack art for tanks and turns texture paths into cached sprites. Load lazily reads a
 * JSON resource into attack definitions keyed by class name and slot, and into per-sprite pivots.
 * Of maps a tank id to a class name and a shot kind to a slot to find an attack. Sprite and Frames
 * build sprites from textures under Attacks/ and cache them. Only Load fills Pivots, and only Of
 * calls Load, so Of must run before Sprite for stored pivots to apply; otherwise the centre pivot
 * is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public static class AttackArt
    {
        /// <summary>
        /// Texture pixels per world unit: a 72-pixel-wide texture is 2 units wide.
        /// </summary>
        public const float PixelsPerUnit = 36f;

        static readonly Dictionary<string, Vector2> Pivots = new Dictionary<string, Vector2>();
        static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();
        static readonly Dictionary<string, Sprite[]> Sequences = new Dictionary<string, Sprite[]>();

        /// <summary>
        /// Null means not yet loaded. After Load it is always non-null, even when the asset is
        /// missing, so a missing asset is not retried.
        /// </summary>
        static Dictionary<string, Attack> _attacks;

        static void Load()
        {
            if (_attacks != null) return;
            _attacks = new Dictionary<string, Attack>();
            TextAsset uit = Resources.Load<TextAsset>("Attacks/attacks");
            if (uit == null) return;
            Root r = JsonUtility.FromJson<Root>(uit.text);
            // A null root or null arrays count as empty. A pivot is kept only when it has exactly
            // two values.
            foreach (SpriteInfo s in r?.sprites ?? new SpriteInfo[0])
                if (s.pivot != null && s.pivot.Length == 2)
                    Pivots[s.path] = new Vector2(s.pivot[0], s.pivot[1]);
            // Key is "className/slot". A duplicate key keeps the later entry.
            foreach (Attack a in r?.attacks ?? new Attack[0])
                _attacks[a.className + "/" + a.slot] = a;
        }

        public static string ClassName(string tankId)
        {
            // Unknown or null ids fall through to the default class.
            switch (tankId)
            {
                case "bulwark": return "Bastion";
                case "hammer": return "Quake";
                case "viper": return "Venom";
                case "hawk": return "Hawkeye";
                case "rattle": return "Barrage";
                case "tempest": return "Volt";
                case "mole": return "Burrow";
                case "anchor": return "Medic";
                default: return "Recruit";
            }
        }

        public static Attack Of(string tankId, Sim.Tanks.ShotKind kind)
        {
            Load();
            // The default ShotKind maps to Shot1, Shot2 to Shot2, every other kind to Special.
            string slot = kind == default(Sim.Tanks.ShotKind) ? "Shot1"
                : kind == Sim.Tanks.ShotKind.Shot2 ? "Shot2" : "Special";
            Attack a;
            // Returns null when the class has no art for that slot.
            return _attacks.TryGetValue(ClassName(tankId) + "/" + slot, out a) ? a : null;
        }

        public static Sprite Sprite(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            Sprite s;
            // A cached null does not satisfy this check, so a path whose texture failed to load is
            // looked up again on every call.
            if (Sprites.TryGetValue(path, out s) && s != null) return s;
            // Resources paths omit the extension, so it is stripped from the stored path.
            Texture2D tex = Resources.Load<Texture2D>("Attacks/" + Path.ChangeExtension(path, null));
            if (tex == null) return Sprites[path] = null;
            Vector2 pivot;
            if (!Pivots.TryGetValue(path, out pivot)) pivot = new Vector2(0.5f, 0.5f);
            // The sprite covers the whole texture, and the cached instance is returned on later
            // calls.
            return Sprites[path] = UnityEngine.Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), pivot, PixelsPerUnit);
        }

        /// <summary>
        /// Cached by the first path only, so two sequences sharing a first frame share one entry.
        /// </summary>
        public static Sprite[] Frames(string[] paths)
        {
            if (paths == null || paths.Length == 0) return null;
            string sleutel = paths[0];
            Sprite[] ja;
            if (Sequences.TryGetValue(sleutel, out ja)) return ja;
            ja = new Sprite[paths.Length];
            for (int j = 0; j < paths.Length; j++)
                if ((ja[j] = Sprite(paths[j])) == null) return Sequences[sleutel] = null;
            return Sequences[sleutel] = ja;
        }

        public static Color ColorOf(string hex, Color fallback)
        {
            Color ja;
            // Parses HTML colour strings through ColorUtility with no caching, returning the
            // fallback on empty or unparsable input.
            return !string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString(hex, out ja) ? ja : fallback;
        }

        #region data

        [Serializable]
        public sealed class Effect
        {
            public string trigger;
            public string name;
            public string[] frames;
            public bool loop;
            public float fps = 12f;
            public float scale = 1f;
        }

        /// <summary>
        /// Field names must match the JSON keys, since JsonUtility maps by name.
        /// </summary>
        [Serializable]
        public sealed class Attack
        {
            public string id, className, slot;
            public string behaviour, projectile, extraSprite, glow, trailFire, trailSmoke;
            public string glowColor, smokeColor;
            public float[] projectilePivot;
            /// <summary>
            /// Tail position as a fraction of the projectile sprite's width from its left edge.
            /// TailX converts it to an offset from the pivot.
            /// </summary>
            public float tailOffset01;
            public string[] flameFrames, impactFrames;
            public string[] fireColors;
            public Effect[] effects;
        }

        [Serializable]
        sealed class SpriteInfo { public string path; public float[] pivot; }

        [Serializable]
        sealed class Root { public Attack[] attacks; public SpriteInfo[] sprites; }
        #endregion
    }
}
