/*
 * Serves named sprites cut from one texture atlas in Resources, described by a JSON file at the
 * same path that lists each sprite's rectangle and additive flag. Get loads the whole atlas on its
 * first call. IsAdditive reads the set filled by that load, so it returns false until Get has run
 * once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TankTyrant.Presentation.Game {
    /// <summary>
    /// Sprites uit één texture-atlas met bijbehorende JSON-beschrijving (naam, rechthoek, additief).
    /// </summary>
    public static class LifeAtlas {
        private static readonly HashSet<string> Additive = new HashSet<string>();
        private static Dictionary<string, Sprite> _sprites;

        [Serializable] private sealed class Entry {
            public string name;
            public int x, y, w, h;
            public bool additive;
        }

        [Serializable] private sealed class Meta {
            public string texture;
            public int[] size;
            public List<Entry> sprites;
        }

        public static Sprite Get(string name) {
            if (_sprites == null) Load();
            // A null or unknown name gives null. If the atlas was missing, the empty dictionary
            // stays and the load is never retried.
            return name != null && _sprites.TryGetValue(name, out var s) ? s : null;
        }

        public static bool IsAdditive(string name) {
            return Additive.Contains(name);
        }

        private static void Load() {
            _sprites = new Dictionary<string, Sprite>();
            var tex = Resources.Load<Texture2D>("Maps/_life/life_atlas");
            var meta = Resources.Load<TextAsset>("Maps/_life/life_atlas");
            if (tex == null || meta == null)
                return;            // geen atlas gebundeld
            var meta2 = JsonUtility.FromJson<Meta>(meta.text);
            foreach (var e in meta2.sprites ?? new List<Entry>()) {
                // JSON y is measured from the top and Unity's from the bottom: height 256, y 10
                // and h 32 give 214.
                var r = new Rect(e.x, tex.height - e.y - e.h, e.w, e.h);   // JSON bovenaan → Unity v.z. onderkant
                // Pixels per unit equal to the sprite's width make every sprite one unit wide.
                _sprites[e.name] = Sprite.Create(tex, r, new Vector2(0.5f, 0.5f),
                    pixelsPerUnit: e.w);
                if (e.additive) Additive.Add(e.name);
            }
        }
    }
}
