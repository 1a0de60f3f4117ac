using System;
using System.Collections.Generic;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    // The AA defence's frames and the shield dome's frames, loaded from the
    // abilities resources.
    public static class AbilityArt
    {
        static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();

        [Serializable] public sealed class Frame { public string file; public float[] pivot; }

        [Serializable]
        public sealed class Aa
        {
            public float pixelsPerUnit;
            public float fpsOut, fpsLoop, fpsIn;
            public List<Frame> uit_achter, uit_voor, lus_achter, open_voor;
        }

        [Serializable]
        public sealed class Schild
        {
            public float pixelsPerUnit;
            public float fpsOn, fpsLoop, fpsOff;
            public List<Frame> aan_achter, aan_voor, actief_achter, actief_voor, uit_achter, uit_voor;
        }

        [Serializable]
        sealed class Root { public Aa aa; public Schild schild; }

        static Root _data;

        static Root Data
        {
            get
            {
                // Loaded once; a missing resource gives an empty Root whose aa and schild stay
                // null, so Turrets and Dome can be null.
                if (_data != null) return _data;

                TextAsset json = Resources.Load<TextAsset>("Brul/abilities");
                return _data = json != null ? JsonUtility.FromJson<Root>(json.text) : new Root();
            }
        }

        public static Aa Turrets { get { return Data.aa; } }
        public static Schild Dome { get { return Data.schild; } }

        // -- the laser lines -------------------------------------------------------

        // Each laser's origin and direction in its AA frame's pixels, read from the
        // aa_lasers.json sidecar.
        [Serializable]
        public sealed class Laser
        {
            public float x, y, dx, dy, length;
            public bool dashed;
            // Whether a reticle is drawn at the end of a solid line.
            public bool reticle;
        }

        [Serializable]
        sealed class LaserFrame { public string file; public List<Laser> lasers; }

        [Serializable]
        sealed class LaserRoot { public List<LaserFrame> frames; }

        static Dictionary<string, List<Laser>> _lasers;

        // The lines for one AA frame, keyed by its kit png name.
        public static List<Laser> Lasers(string file)
        {
            // Built on first call; a missing or empty file leaves an empty map, and every lookup
            // then returns null.
            if (_lasers == null)
            {
                _lasers = new Dictionary<string, List<Laser>>();
                TextAsset json = Resources.Load<TextAsset>("Brul/abilities/aa_lasers");
                LaserRoot root = json != null ? JsonUtility.FromJson<LaserRoot>(json.text) : null;
                if (root?.frames != null)
                {
                    // A repeated file name keeps its last entry.
                    foreach (LaserFrame f in root.frames) _lasers[f.file] = f.lasers;
                }
            }
            List<Laser> lines;
            // Null on unknown or null name; Show treats null as no lasers.
            return file != null && _lasers.TryGetValue(file, out lines) ? lines : null;
        }

        // A cached Sprite for a schild/ or aa/ frame; null if it is not there.
        public static Sprite Sprite(string folder, Frame frame, float pixelsPerUnit)
        {
            if (frame == null) return null;

            string key = folder + "/" + frame.file;
            Sprite cached;
            // A cached entry whose sprite has since been destroyed compares equal to null, so it
            // is rebuilt.
            if (Sprites.TryGetValue(key, out cached) && cached != null) return cached;

            Texture2D tex = Resources.Load<Texture2D>("Brul/abilities/" + key);
            if (tex == null) return null;

            Vector2 pivot = frame.pivot != null && frame.pivot.Length == 2
                ? new Vector2(frame.pivot[0], frame.pivot[1])
                : new Vector2(0.5f, 0f);

            // Dividing by the same 0.06666667 factor that Show multiplies into the root scale
            // keeps sprites and laser pixels in one unit.
            return Sprites[key] = UnityEngine.Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), pivot, pixelsPerUnit / 0.06666667f);
        }
    }
}
