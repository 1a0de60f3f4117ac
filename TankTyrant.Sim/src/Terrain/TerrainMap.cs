using System.Collections.Generic;
using System.Numerics;
using TankTyrant.Sim.Math;

namespace TankTyrant.Sim.Terrain
{
    /// <summary>
    /// The destructible ground as a bitmap of pixels, Y up (row 0 is the bottom). One world unit
    /// is two pixels. Each column is stored as bits, 64 rows a word, because the match mostly
    /// asks columns where their ground is.
    /// </summary>
    public sealed class TerrainMap
    {
        private readonly int _wordsPerColumn;
        private readonly ulong[] _solid;
        /// <summary>Liquid pixels; null when the map has none.</summary>
        private readonly ulong[] _pool;
        private PixelRect _dirty = PixelRect.Empty;

        public int Width { get; }
        public int Height { get; }
        public bool HasPools => _pool != null;

        internal TerrainMap(int width, int height, bool withPools = false)
        {
            Width = width;
            Height = height;
            _wordsPerColumn = (height + 63) / 64;
            _solid = new ulong[(long)width * _wordsPerColumn];
            if (withPools) _pool = new ulong[_solid.Length];
        }

        /// <summary>The pixel holding a world coordinate, rounded down, so a point just below zero is -1.</summary>
        public static int ToPixel(Fix64 world) => (int)(world.Raw >> 31);

        /// <summary>The world coordinate of a pixel's lower edge.</summary>
        public static Fix64 ToWorld(int pixel) => Fix64.FromRatio(pixel, 2);

        private bool Inside(int x, int y) => (uint)x < (uint)Width && (uint)y < (uint)Height;

        private long Word(int x, int y) => (long)x * _wordsPerColumn + (y >> 6);

        /// <summary>False outside the map.</summary>
        public bool IsSolid(int x, int y) => Inside(x, y) && (_solid[Word(x, y)] >> (y & 63) & 1) != 0;

        /// <summary>False outside the map.</summary>
        public bool IsPool(int x, int y) => _pool != null && Inside(x, y) && (_pool[Word(x, y)] >> (y & 63) & 1) != 0;

        /// <summary>Any pool pixel in the columns [x0, x1).</summary>
        public bool PoolInColumns(int x0, int x1)
        {
            if (_pool == null) return false;
            for (int x = System.Math.Max(0, x0); x < System.Math.Min(Width, x1); x++)
                for (int w = 0; w < _wordsPerColumn; w++)
                    if (_pool[(long)x * _wordsPerColumn + w] != 0) return true;
            return false;
        }

        /// <summary>The highest solid row of the column, or -1 when it has none or lies outside the map.</summary>
        public int TopSurface(int x) => SurfaceBelow(x, Height - 1);

        /// <summary>The highest solid row at or below y in the column, or -1 when there is none.</summary>
        public int SurfaceBelow(int x, int y)
        {
            if ((uint)x >= (uint)Width || y < 0) return -1;
            if (y >= Height) y = Height - 1;
            long column = (long)x * _wordsPerColumn;
            int w = y >> 6;
            // The first word keeps only the rows up to y.
            ulong bits = _solid[column + w] & (ulong.MaxValue >> (63 - (y & 63)));
            while (true)
            {
                if (bits != 0) return w * 64 + BitOperations.Log2(bits);
                if (--w < 0) return -1;
                bits = _solid[column + w];
            }
        }

        public int HighestSolidRow()
        {
            int highest = -1;
            for (int x = 0; x < Width; x++)
                highest = System.Math.Max(highest, TopSurface(x));
            return highest;
        }

        /// <summary>No solid pixel in row y over the columns x0..x1 (both inclusive); outside the map counts as empty.</summary>
        public bool SpanEmpty(int y, int x0, int x1)
        {
            if ((uint)y >= (uint)Height) return true;
            for (int x = System.Math.Max(0, x0); x <= System.Math.Min(Width - 1, x1); x++)
                if (IsSolid(x, y)) return false;
            return true;
        }

        /// <summary>Sets or clears row y over the columns [x0, x1).</summary>
        public void SetSpan(int y, int x0, int x1, bool solid)
        {
            if ((uint)y >= (uint)Height) return;
            x0 = System.Math.Max(0, x0);
            x1 = System.Math.Min(Width, x1);
            for (int x = x0; x < x1; x++)
                Set(x, y, solid);
        }

        /// <summary>
        /// Clears the ellipse at (cx, cy) with half-axes width (across) and depth (down and up),
        /// all in pixels, except the pixels inside any keep circle (x, y, radius); keep may be null.
        /// </summary>
        public void CarveEllipseExcept(int cx, int cy, int width, int depth, List<(int x, int y, int r)> keep)
        {
            if (width <= 0 || depth <= 0) return;
            long w2 = (long)width * width, d2 = (long)depth * depth;
            for (int x = System.Math.Max(0, cx - width); x <= System.Math.Min(Width - 1, cx + width); x++)
            {
                long dx = x - cx;
                for (int y = System.Math.Max(0, cy - depth); y <= System.Math.Min(Height - 1, cy + depth); y++)
                {
                    long dy = y - cy;
                    // Inside when dx²/width² + dy²/depth² <= 1, kept in integers.
                    if (dx * dx * d2 + dy * dy * w2 > w2 * d2 || !IsSolid(x, y) || Kept(keep, x, y)) continue;
                    Set(x, y, false);
                }
            }
        }

        private static bool Kept(List<(int x, int y, int r)> keep, int x, int y)
        {
            if (keep == null) return false;
            foreach ((int kx, int ky, int r) in keep)
                if ((long)(x - kx) * (x - kx) + (long)(y - ky) * (y - ky) <= (long)r * r) return true;
            return false;
        }

        /// <summary>The pixels changed since the last call (the drawing code redraws only those); empty when none.</summary>
        public PixelRect TakeDirtyRect()
        {
            PixelRect dirty = _dirty;
            _dirty = PixelRect.Empty;
            return dirty;
        }

        private void Set(int x, int y, bool solid)
        {
            long word = Word(x, y);
            ulong bit = 1UL << (y & 63);
            if (((_solid[word] & bit) != 0) == solid) return;
            _solid[word] ^= bit;
            _dirty.XMin = System.Math.Min(_dirty.XMin, x);
            _dirty.XMax = System.Math.Max(_dirty.XMax, x);
            _dirty.YMin = System.Math.Min(_dirty.YMin, y);
            _dirty.YMax = System.Math.Max(_dirty.YMax, y);
        }

        internal void SetPool(int x, int y) => _pool[Word(x, y)] |= 1UL << (y & 63);

        /// <summary>Fills the column's rows [y0, y1) with ground, a word at a time.</summary>
        internal void FillColumn(int x, int y0, int y1)
        {
            y0 = System.Math.Max(0, y0);
            y1 = System.Math.Min(Height, y1);
            for (int y = y0; y < y1;)
            {
                int bit = y & 63;
                int count = System.Math.Min(64 - bit, y1 - y);
                ulong mask = (count == 64 ? ulong.MaxValue : (1UL << count) - 1) << bit;
                _solid[Word(x, y)] |= mask;
                y += count;
            }
        }

        /// <summary>The size, then every ground word column by column (pools never change).</summary>
        public void WriteHash(ref StateHasher h)
        {
            h.Add(Width);
            h.Add(Height);
            foreach (ulong word in _solid)
                h.Add(word);
        }
    }
}
