/*
 * Loads one skin by id from Resources. The theme json is parsed into a handful of Color32 fields,
 * and the props json is parsed into sprite records that are indexed by name. The rock and strip
 * textures are loaded, and the prop atlas is picked by graphics quality, with AtlasScale saying
 * which size was loaded. Load returns null when either json asset is missing. The nested classes
 * mirror the json shape for JsonUtility, which fills fields by matching names, so a renamed field
 * simply stays at its default.
 */
using System;
using System.Collections.Generic;
using TankTyrant.Sim.Math;
using TankTyrant.Sim.Terrain;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// One mayhem skin: the terrain's look and feel. Everything here is data under Resources/Mayhem/{id}/.
    /// Adding a skin is making those files; no code change. The rock texture is static; the atlas is the
    /// prop sprite sheet, and the props json is its index.
    /// </summary>
    public sealed class ThemeKit
    {
        [Serializable] public sealed class ThemeJson
        {
            public string id;
            public string name;
            public string scorch;
            public Palette palette;
        }

        [Serializable] public sealed class Palette
        {
            /// <summary>
            /// Load reads rock[0] to rock[3], ink[0] and top[1] directly, so a theme needs at least
            /// four rock, one ink and two top entries.
            /// </summary>
            public string[] rock;
            public string[] top;
            public string[] sky;
            public string[] water;
            public string[] ink;
            public string under;
            public string speck;
            public string haze;
            public string far;
            public string mid;
        }

        [Serializable] public sealed class PropsJson
        {
            /// <summary>
            /// Art pixels per terrain pixel; rects and pivots are divided by it throughout prop
            /// placement and quad building, so it must be positive.
            /// </summary>
            public int artPerTerrainPixel;
            public PropSprite[] sprites;
        }

        [Serializable] public sealed class PropSprite
        {
            public string name;
            public string kind;
            /// <summary>
            /// x, y, width, height in art pixels of the full-size atlas, with y counted down from
            /// the atlas's top edge.
            /// </summary>
            public int[] rect;
            /// <summary>
            /// Anchor point in art pixels from the rect's top-left corner; a placed prop's X and Y
            /// land on this point.
            /// </summary>
            public float[] pivot;
            public float[] light;
            /// <summary>
            /// Multiplied by ten and truncated for the weighted pick, so a weight below 0.1 is
            /// never chosen.
            /// </summary>
            public float weight;
            public float length;
            /// <summary>
            /// Degrees of swing; a prop sways as its own object only when this exceeds 2.
            /// </summary>
            public float sway;
            public bool big;
            //: animated parts (fan hub, wind vane, lever bar)
            public Part[] parts;
        }

        [Serializable] public sealed class Part
        {
            public string sprite;
            public float x;
            public float y;
            public float spin;
            public float fps;
            public int frames;
            public bool wind;
        }

        public string Id;
        public Color32 Rock0, Rock1, Rock2, Rock3, Under, Ink, Scorch, Top1;
        public Texture2D Rock;
        public Texture2D Strips;
        public Texture2D Atlas;
        public float AtlasScale;
        public PropsJson Props;
        public string ThemeText;
        public readonly Dictionary<string, PropSprite> ByName = new Dictionary<string, PropSprite>();

        public static ThemeKit Load(string id)
        {
            var path = "Mayhem/" + id + "/";
            var themeFile = Resources.Load<TextAsset>(path + "theme");
            var propsFile = Resources.Load<TextAsset>(path + "props");
            if (themeFile == null || propsFile == null)
            {
                return null;
            }

            var json = JsonUtility.FromJson<ThemeJson>(themeFile.text);
            var k = new ThemeKit
            {
                Id = id,
                ThemeText = themeFile.text,
                Props = JsonUtility.FromJson<PropsJson>(propsFile.text),
            };
            var p = json.palette;
            // Only these palette entries become colours; the full theme text stays available in
            // ThemeText.
            k.Rock0 = MapKit.Hex(p.rock[0], Color.gray);
            k.Rock1 = MapKit.Hex(p.rock[1], Color.gray);
            k.Rock2 = MapKit.Hex(p.rock[2], Color.gray);
            k.Rock3 = MapKit.Hex(p.rock[3], Color.gray);
            k.Under = MapKit.Hex(p.under, Color.black);
            k.Ink = MapKit.Hex(p.ink[0], Color.black);
            k.Top1 = MapKit.Hex(p.top[1], Color.green);
            k.Scorch = MapKit.Hex(json.scorch, new Color32(42, 36, 32, 255));

            k.Rock = Resources.Load<Texture2D>(path + "material_rock");
            k.Strips = Resources.Load<Texture2D>(path + "material_strips");
            var full = GraphicsQuality.AtLeast(GraphicsQuality.Medium);
            // Below Medium quality the half-size atlas is loaded. AtlasScale records this so
            // sprite rects and pixels-per-unit can be scaled to match it.
            k.Atlas = Resources.Load<Texture2D>(path + (full ? "props" : "props_low"));
            k.AtlasScale = full ? 1 : 0.5f;
            // A duplicate sprite name keeps the later entry.
            foreach (var s in k.Props.sprites)
            {
                k.ByName[s.name] = s;
            }
            return k;
        }
    }
}
