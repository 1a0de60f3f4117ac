using TankTyrant.Sim.Math;

namespace TankTyrant.Sim.Terrain
{
    /// <summary>
    /// Builds a match's terrain: from a designed map's mask when there is one, otherwise rolling
    /// ground with a few floating islands, plus the Mayhem shelves (rows of floating platforms).
    /// Everything random comes from the rng passed in, so peers build the same map.
    /// </summary>
    public static class TerrainGenerator
    {
        /// <summary>The Mayhem shelf styles, one per <see cref="Match.MayhemRules.ThemeNames"/> entry.</summary>
        public static readonly ShelfShape[] ThemeShapes =
        {
            new ShelfShape { ShelfMin = 180, ShelfMax = 340, GapMin = 70, GapMax = 150, ThickMin = 24, ThickMax = 36, Belly = 50, Kind = Underside.Round },
            new ShelfShape { ShelfMin = 220, ShelfMax = 400, GapMin = 80, GapMax = 160, ThickMin = 30, ThickMax = 44, Belly = 45, Kind = Underside.Terrace },
            new ShelfShape { ShelfMin = 140, ShelfMax = 280, GapMin = 60, GapMax = 140, ThickMin = 20, ThickMax = 32, Belly = 60, Kind = Underside.Crystal },
            new ShelfShape { ShelfMin = 200, ShelfMax = 360, GapMin = 70, GapMax = 150, ThickMin = 24, ThickMax = 40, Belly = 55, Kind = Underside.Keel },
        };

        /// <summary>What to build. Sizes and heights are in pixels.</summary>
        public sealed class Settings
        {
            public int Width = 2000;
            public int Height = 1000;
            /// <summary>The ground's surface stays between these rows.</summary>
            public int MinGround = 200;
            public int MaxGround = 500;
            /// <summary>Rows of shelves above the ground, LevelGap apart (Mayhem).</summary>
            public int Levels;
            public int LevelGap;
            /// <summary>Floating islands over procedural ground.</summary>
            public int Islands = 2;
            /// <summary>The shelf style; null takes the first theme's.</summary>
            public ShelfShape Theme;
            public int ThemeId;
            /// <summary>The designed map's id; null for a procedural map.</summary>
            public string MapId;
            /// <summary>The water line in pixels to start with; -1 keeps the match's own.</summary>
            public int StartWater = -1;
            /// <summary>A designed map's ground, indexed [x, y] with y = 0 the bottom row; it sets Width and Height.</summary>
            public bool[,] Mask;
            /// <summary>The designed map's liquid pools, same layout as Mask; may be null.</summary>
            public bool[,] PoolMask;
        }

        public static TerrainMap Generate(Settings settings, ref Pcg32 rng)
        {
            if (settings.Mask != null) return FromMask(settings);
            var map = new TerrainMap(settings.Width, settings.Height);
            Ground(map, settings, ref rng);
            for (int i = 0; i < settings.Islands; i++)
                Island(map, settings, ref rng);
            for (int level = 0; level < settings.Levels; level++)
                Shelves(map, settings.MaxGround + settings.LevelGap * (level + 1), settings.Theme ?? ThemeShapes[0], ref rng);
            return map;
        }

        /// <summary>The mask's size is written back into the settings, which the match reads for spawns and clamps.</summary>
        private static TerrainMap FromMask(Settings settings)
        {
            bool[,] mask = settings.Mask, pools = settings.PoolMask;
            settings.Width = mask.GetLength(0);
            settings.Height = mask.GetLength(1);
            var map = new TerrainMap(settings.Width, settings.Height, pools != null);
            for (int x = 0; x < settings.Width; x++)
                for (int y = 0; y < settings.Height; y++)
                {
                    if (mask[x, y]) map.FillColumn(x, y, y + 1);
                    if (pools != null && x < pools.GetLength(0) && y < pools.GetLength(1) && pools[x, y]) map.SetPool(x, y);
                }
            return map;
        }

        /// <summary>Hills: random heights every 150–300 px, joined by smoothstep curves.</summary>
        private static void Ground(TerrainMap map, Settings s, ref Pcg32 rng)
        {
            int x0 = 0, h0 = rng.NextInt(s.MinGround, s.MaxGround + 1);
            while (x0 < map.Width)
            {
                int length = rng.NextInt(150, 301);
                int h1 = rng.NextInt(s.MinGround, s.MaxGround + 1);
                for (int t = 0; t < length && x0 + t < map.Width; t++)
                {
                    // h0 + (h1 - h0) * (3t² L - 2t³) / L³
                    long l = length;
                    int h = h0 + (int)((h1 - h0) * ((long)t * t * (3 * l - 2 * t)) / (l * l * l));
                    map.FillColumn(x0 + t, 0, h + 1);
                }
                x0 += length;
                h0 = h1;
            }
        }

        /// <summary>A flat-topped lens of ground floating above the hills.</summary>
        private static void Island(TerrainMap map, Settings s, ref Pcg32 rng)
        {
            int half = rng.NextInt(40, 91);
            int depth = rng.NextInt(20, 41);
            int cx = rng.NextInt(half + 100, System.Math.Max(half + 101, map.Width - half - 100));
            int top = rng.NextInt(s.MaxGround + 120, System.Math.Max(s.MaxGround + 121, map.Height - 200));
            for (int x = cx - half; x <= cx + half; x++)
            {
                long dx = x - cx;
                int below = (int)((long)depth * (long)Fix64.IntegerSqrt((ulong)((long)half * half - dx * dx)) / half);
                map.FillColumn(x, top - below, top + 1);
            }
        }

        /// <summary>One row of shelves whose flat tops stand at row y, with the theme's underside below.</summary>
        private static void Shelves(TerrainMap map, int y, ShelfShape shape, ref Pcg32 rng)
        {
            int x = rng.NextInt(40, 40 + shape.GapMax);
            while (x < map.Width - 40)
            {
                int length = System.Math.Min(rng.NextInt(shape.ShelfMin, shape.ShelfMax + 1), map.Width - 40 - x);
                int thick = rng.NextInt(shape.ThickMin, shape.ThickMax + 1);
                int half = System.Math.Max(1, length / 2);
                for (int i = 0; i < length; i++)
                {
                    int off = System.Math.Abs(i - half);
                    map.FillColumn(x + i, y - thick - Belly(shape, off, half), y + 1);
                }
                x += length + rng.NextInt(shape.GapMin, shape.GapMax + 1);
            }
        }

        /// <summary>How far the underside hangs below the slab, <paramref name="off"/> px from the shelf's middle.</summary>
        private static int Belly(ShelfShape shape, int off, int half)
        {
            if (off >= half) return 0;
            long b = shape.Belly;
            switch (shape.Kind)
            {
                case Underside.Round:
                    return (int)(b * (long)Fix64.IntegerSqrt((ulong)((long)half * half - (long)off * off)) / half);
                case Underside.Terrace:
                    // Three steps, deepest in the middle third.
                    return (int)(b * (3 - off * 3 / half) / 3);
                case Underside.Crystal:
                    return (int)(b * (half - off) / half);
                default:
                    // Keel: a narrow fin that deepens sharply toward the middle.
                    return (int)(b * 2 * (half - off) * (half - off) / ((long)half * half));
            }
        }
    }
}
