using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// One designed map, read from Resources/Maps/&lt;id&gt;/: its look (map.json, the fields the
    /// backdrop, water and camera read), its ground (mask.txt, the data the sim builds the terrain
    /// from) and its art (textures beside them). The battle maps are listed in Maps/index.json;
    /// other maps (the crash test) are loaded by id only.
    /// </summary>
    public sealed class MapKit
    {
        /// <summary>World units per art pixel when a map names none.</summary>
        const float DefaultArtPixel = 0.1830943f;

        /// <summary>A battle map in the index.</summary>
        [Serializable] public sealed class Entry
        {
            public string id;
        }

        [Serializable] sealed class Index
        {
            public List<Entry> maps = new List<Entry>();
        }

        [Serializable] sealed class File
        {
            public Info settings = new Info();
        }

        /// <summary>The map's look and the rules its designer set (map.json's "settings").</summary>
        [Serializable] public sealed class Info
        {
            /// <summary>The sim's water line in pixels at the start; -1 keeps the match's own.</summary>
            public int simWater = -1;
            public float homeViewHeight;
            public string waterType;
            public string waterTop;
            public string waterBody0;
            public string waterBody1;
            public float waterAlpha = 0.9f;
            public float waveScale = 1f;
            public string skyColor;
            public float worldPerArtPixel;
            public float pixelsPerUnit = 1f;
            public float terrainHeight;
            public bool tallSky;
            public string stormTint;
            public List<Layer> layers = new List<Layer>();
            public List<Prop> props = new List<Prop>();
            public List<Flyer> flyers = new List<Flyer>();
            public List<MapEvent> events = new List<MapEvent>();
            public List<Ambient> ambient = new List<Ambient>();
            public List<MapLight> lights = new List<MapLight>();
            public Weather weather;
            public Front front;
            public Edges edges;
        }

        /// <summary>A scrolling backdrop strip.</summary>
        [Serializable] public sealed class Layer
        {
            public string file;
            public float factor;
            public float factorY;
            public float drift;
            public float windDrift;
            public float weatherFade;
            public float y;
            public int order;
            public float ppu;
        }

        [Serializable] public sealed class Sway
        {
            public float r;
            public float cx;
            public float cy;
            public float amp;
        }

        /// <summary>A placed piece of backdrop art; layer -1 is the root, not a strip.</summary>
        [Serializable] public sealed class Prop
        {
            public string name;
            public string[] frames;
            public float px = 0.5f;
            public float py = 0.5f;
            public float ppu;
            public float x;
            public float y;
            public int layer = -1;
            public int order;
            public float scale = 1f;
            public float alpha = 1f;
            public bool additive;
            public string anim;
            public float amp;
            public float amp2;
            public float speed;
            public float phase;
            public float fps;
            public float wind;
            public bool windFlip;
            public Sway sway;
            public LightTag light;
            public int q;
        }

        /// <summary>Birds, leaves and the like crossing the view.</summary>
        [Serializable] public sealed class Flyer
        {
            public string name;
            public string[] frames;
            public float px = 0.5f;
            public float py = 0.5f;
            public float ppu;
            public int order;
            public int layer = -1;
            public bool additive;
            public int count;
            public int[] counts;
            public int q;
            public int flock;
            public float flockSpacing;
            public float gap;
            public int direction;
            public float speed;
            public float speedVar;
            public float scale = 1f;
            public float scaleVar;
            public float yMin;
            public float yMax;
            public float factor;
            public float fps;
            public float bob;
            public float spin;
            public bool flip;
            public bool facesLeft;
            public bool windDriven;
            public float minWind;
            public float windInfluence;
        }

        /// <summary>A timed event: lightning, meteor, eruption, geyser.</summary>
        [Serializable] public sealed class MapEvent
        {
            public string type;
            public string color;
            public float x;
            public float y;
            public float size = 1f;
            public int order;
            public int layer = -1;
            public float interval;
            public float intervalVar;
            public bool storm;
        }

        /// <summary>Weather and life: rain, snow, ash, dust, fireflies, sparks.</summary>
        [Serializable] public sealed class Ambient
        {
            public string type;
            public string[] art;
            public float[] spots;
            public LightTag light;
            public string[] moods;
            public float windy;
            public int q;
            public float rate;
            public float max;
            public float radius;
            public float size = 1f;
        }

        /// <summary>A light fixed to the map; it goes out when the ground under it goes.</summary>
        [Serializable] public sealed class MapLight
        {
            public float x;
            public float y;
            public LightTag light;
        }

        /// <summary>How a prop, particle or map spot lights up; no curve, no light.</summary>
        [Serializable] public sealed class LightTag
        {
            public string curve;
            public string color;
            public float gain = 1f;
            public float size;
            public float dx;
            public float dy;
            public int sky;
            public int beam;
            public bool notUltra;
            public int max;
        }

        [Serializable] public sealed class Weather
        {
            public List<WeatherPreset> presets = new List<WeatherPreset>();
        }

        /// <summary>A mood the weather turns to, every few turns.</summary>
        [Serializable] public sealed class WeatherPreset
        {
            public string name;
            public float rain;
            public float fog;
            public float lightning;
        }

        [Serializable] public sealed class Front
        {
            public string file;
            public float speed;
        }

        [Serializable] public sealed class Edges
        {
            public string left;
            public string right;
            public float y;
            public float ppu;
        }

        /// <summary>The terrain art as one picture; Scale is art pixels per sim pixel.</summary>
        public sealed class TerrainArt
        {
            public Color32[] Pixels;
            public int Width;
            public int Height;
            public int Scale;
        }

        /// <summary>The terrain art as baked tiles (tiles.json beside the map), loaded from Folder.</summary>
        public sealed class TerrainTiles
        {
            [Serializable] public sealed class TileInfo
            {
                public int scale = 1;
                public int artWidth;
                public int artHeight;
                public int tile;
                public int border;
                /// <summary>Tile coordinates as (tx, ty) pairs.</summary>
                public int[] tiles = new int[0];
            }

            public TileInfo Info;
            public string Folder;
            public Color32[] Colours;
            public int ColoursWidth;
            public int ColoursHeight;
        }

        static Index _index;
        static readonly Dictionary<string, MapKit> Loaded = new Dictionary<string, MapKit>();

        public string Id { get; private set; }
        public Info Settings { get; private set; }
        public string Name => NameOf(Id);
        public string Subtitle => GameText.Get("map." + Id + ".subtitle");
        /// <summary>The ground, [x, y] with y = 0 the bottom row, as the sim's generator takes it.</summary>
        public bool[,] Mask { get; private set; }
        /// <summary>The liquid pools, same layout as Mask; null when the map has none.</summary>
        public bool[,] Pools { get; private set; }
        /// <summary>World units per map unit (pixelsPerUnit art pixels).</summary>
        public float Unit => Settings.pixelsPerUnit * ArtPixel;
        /// <summary>The top of the designed art in world units; 0 when the map sets no height.</summary>
        public float WorldTop => Settings.terrainHeight > 0f ? Settings.terrainHeight * ArtPixel : 0f;

        float ArtPixel => Settings.worldPerArtPixel > 0f ? Settings.worldPerArtPixel : DefaultArtPixel;

        /// <summary>The battle maps, in index order.</summary>
        public static IReadOnlyList<Entry> All
        {
            get
            {
                if (_index == null)
                {
                    var file = Resources.Load<TextAsset>("Maps/index");
                    _index = (file != null ? JsonUtility.FromJson<Index>(file.text) : null) ?? new Index();
                    _index.maps.RemoveAll(e => e == null || string.IsNullOrEmpty(e.id));
                }
                return _index.maps;
            }
        }

        public static bool Has(string id) => !string.IsNullOrEmpty(id) && All.Any(e => e.id == id);

        /// <summary>A battle map chosen by the seed, so every peer of a match picks the same; null without maps.</summary>
        public static string Pick(ulong seed) => All.Count == 0 ? null : All[(int)(seed % (ulong)All.Count)].id;

        public static string NameOf(string id) => GameText.Get("map." + id + ".name");

        /// <summary>A colour from "#rrggbb[aa]" (the '#' may be left out); the fallback when empty or unreadable.</summary>
        public static Color Hex(string hex, Color fallback)
        {
            if (string.IsNullOrEmpty(hex)) return fallback;
            return ColorUtility.TryParseHtmlString(hex, out Color c) || ColorUtility.TryParseHtmlString("#" + hex, out c)
                ? c : fallback;
        }

        /// <summary>The map with this id, or null when it has no map.json or no mask. Loaded once.</summary>
        public static MapKit Load(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (Loaded.TryGetValue(id, out MapKit kit)) return kit;
            var json = Resources.Load<TextAsset>("Maps/" + id + "/map");
            var mask = Resources.Load<TextAsset>("Maps/" + id + "/mask");
            if (json == null || mask == null) return null;
            kit = new MapKit { Id = id, Settings = JsonUtility.FromJson<File>(json.text)?.settings ?? new Info() };
            ReadMask(mask.text, out bool[,] ground, out bool[,] pools);
            kit.Mask = ground;
            kit.Pools = pools;
            return Loaded[id] = kit;
        }

        /// <summary>A texture from the map's folder; null for no name.</summary>
        public Texture2D Texture(string name)
            => string.IsNullOrEmpty(name) ? null : Resources.Load<Texture2D>("Maps/" + Id + "/" + name);

        /// <summary>The terrain picture ("terrain"), or null when there is none that covers the ground.</summary>
        public TerrainArt Art()
        {
            Texture2D tex = Texture("terrain");
            int w = Mask.GetLength(0), h = Mask.GetLength(1);
            // A picture smaller than the ground (or a stand-in for missing art) cannot be laid over it.
            if (tex == null || tex.width < w || tex.width % w != 0 || tex.height != tex.width / w * h) return null;
            return new TerrainArt { Pixels = tex.GetPixels32(), Width = tex.width, Height = tex.height, Scale = tex.width / w };
        }

        /// <summary>The baked terrain tiles (tiles.json and the colours picture), or null when the map has none.</summary>
        public TerrainTiles Tiles()
        {
            var json = Resources.Load<TextAsset>("Maps/" + Id + "/tiles");
            Texture2D colours = Texture("colours");
            if (json == null || colours == null) return null;
            return new TerrainTiles
            {
                Info = JsonUtility.FromJson<TerrainTiles.TileInfo>(json.text),
                Folder = "Maps/" + Id + "/tiles",
                Colours = colours.GetPixels32(),
                ColoursWidth = colours.width,
                ColoursHeight = colours.height,
            };
        }

        /// <summary>
        /// Reads mask.txt: an optional "scale N" line (pixels per character, default 1), then the
        /// ground drawn in rows, top row first: '#' ground, '~' pool, anything else air. Lines
        /// starting with ';' are comments. Each pixel takes the bilinear blend of the four nearest
        /// characters, at least a half counts, so the scaled-up ground keeps its slopes instead of
        /// turning into steps.
        /// </summary>
        static void ReadMask(string text, out bool[,] ground, out bool[,] pools)
        {
            int scale = 1;
            var rows = new List<string>();
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                if (raw.StartsWith(";")) continue;
                if (raw.StartsWith("scale ")) { scale = Math.Max(1, int.Parse(raw.Substring(6).Trim())); continue; }
                if (raw.Length > 0) rows.Add(raw);
            }
            int cols = 0;
            foreach (string row in rows) cols = Math.Max(cols, row.Length);
            bool anyPool = text.IndexOf('~') >= 0;
            ground = Upscale(rows, cols, scale, '#');
            pools = anyPool ? Upscale(rows, cols, scale, '~') : null;
        }

        static bool[,] Upscale(List<string> rows, int cols, int scale, char mark)
        {
            int w = cols * scale, h = rows.Count * scale;
            var cells = new float[cols, rows.Count];
            for (int r = 0; r < rows.Count; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    cells[c, r] = rows[r][c] == mark ? 1f : 0f;
            var mask = new bool[w, h];
            for (int y = 0; y < h; y++)
            {
                // Row 0 of the text is the top; y = 0 of the mask is the bottom.
                float v = (h - 1 - y + 0.5f) / scale - 0.5f;
                int r0 = Mathf.Clamp(Mathf.FloorToInt(v), 0, rows.Count - 1), r1 = Mathf.Min(r0 + 1, rows.Count - 1);
                float fv = Mathf.Clamp01(v - r0);
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / scale - 0.5f;
                    int c0 = Mathf.Clamp(Mathf.FloorToInt(u), 0, cols - 1), c1 = Mathf.Min(c0 + 1, cols - 1);
                    float fu = Mathf.Clamp01(u - c0);
                    float top = Mathf.Lerp(cells[c0, r0], cells[c1, r0], fu);
                    float bottom = Mathf.Lerp(cells[c0, r1], cells[c1, r1], fu);
                    mask[x, y] = Mathf.Lerp(top, bottom, fv) >= 0.5f;
                }
            }
            return mask;
        }
    }
}
