/*
 * Turns a set index into a colour theme by loading that set's JSON theme file from Resources,
 * converting its hex palette to Color32 values and caching the result. For is the entry point. The
 * first successful call for an index fills Loaded, and later calls return that same Theme object.
 * Missing palette entries fall back to magenta or to the first rock colour. A missing asset or
 * palette returns null without caching, so the next call tries the load again.
 */
using System;
using TankTyrant.Sim;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    // Colour themes for the procedural sets, read from Resources/Mayhem/<folder>/theme
    // and cached per set.
    public static class MayhemLook
    {
        static readonly string[] Folders = { "haven", "tempel", "kristal", "raderwerk" };
        /// <summary>
        /// Slots match Folders index for index, and each stays null until For has built that set's
        /// theme.
        /// </summary>
        static readonly Theme[] Loaded = new Theme[Folders.Length];

        // Folder of set `id`; null off the range.
        public static string Folder(int id)
        {
            return (id >= 0 && id < Folders.Length) ? Folders[id] : null;
        }

        public static Theme For(int id)
        {
            if (id < 0 || id >= Folders.Length)
            {
                return null;
            }
            if (Loaded[id] != null)
            {
                return Loaded[id];
            }

            var data = Resources.Load<TextAsset>("Mayhem/" + Folders[id] + "/theme");
            var file = data != null ? JsonUtility.FromJson<File>(data.text) : null;
            var pal = file != null ? file.palette : null;
            // Reached when the asset, the parsed JSON or its palette is missing; nothing is stored
            // in Loaded here.
            if (pal == null)
            {
                return null;
            }

            var fallback = new Color32(255, 0, 255, 255);
            var rock0 = C(At(pal.rock, 0), fallback);

            // The sky list is stored reversed, so a JSON sky of ["a","b","c"] gives Sky = [c,b,a],
            // and Background, the last element, is the JSON's first entry.
            var sky = new Color32[pal.sky != null ? pal.sky.Length : 0];
            for (int i = 0; i < sky.Length; ++i)
            {
                sky[i] = C(pal.sky[sky.Length - 1 - i], fallback);
            }

            var p = new MapKit.Info
            {
                waterType = !string.IsNullOrEmpty(file.water?.type) ? file.water.type : "water",
                waterTop = file.water?.top ?? At(pal.water, 0),
                waterBody0 = file.water?.body0 ?? At(pal.water, 1),
                waterBody1 = file.water?.body1 ?? At(pal.water, 2),
                waterAlpha = file.water?.alpha ?? 0.9f,
                waveScale = 1.0f,
                skyColor = At(pal.sky, pal.sky != null ? pal.sky.Length - 1 : 0),
            };

            // The assignment caches the theme and returns it in one step.
            return Loaded[id] = new Theme
            {
                Outline = C(At(pal.ink, 0), new Color32(27, 22, 34, 255)),
                TopLight = C(At(pal.top, 0), fallback),
                Top = C(At(pal.top, 1), fallback),
                TopDark = C(At(pal.top, 2), fallback),
                Earth = rock0,
                EarthMid = C(At(pal.rock, 2), rock0),
                EarthDeep = C(At(pal.rock, 3), rock0),
                Under = C(pal.under, rock0),
                Pebble = C(pal.speck, rock0),
                Sky = sky,
                Background = sky.Length == 0 ? fallback : sky[sky.Length - 1],
                Water = p,
            };
        }

        static Color32 C(string hex, Color32 fallback)
        {
            return MapKit.Hex(hex, fallback);
        }

        static string At(string[] list, int i)
        {
            // A null list or an index past the end gives null, and the callers' fallbacks take
            // over.
            return list != null && list.Length > i ? list[i] : null;
        }

        public sealed class Theme
        {
            public Color32 Outline, TopLight, Top, TopDark;
            public Color32 Earth, EarthMid, EarthDeep, Under, Pebble, Background;
            public Color32[] Sky;
            public MapKit.Info Water;
        }

        [Serializable]
        sealed class File
        {
            public string id, name;
            public Palette palette;
            public WaterJson water;
        }

        [Serializable]
        sealed class Palette
        {
            public string[] sky, top, rock, water, ink;
            public string haze, under, speck;
        }

        [Serializable]
        sealed class WaterJson
        {
            public string type, top, body0, body1;
            public float alpha = 0.9f;
        }
    }
}
