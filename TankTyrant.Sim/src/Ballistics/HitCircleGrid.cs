/*
 * Keeps tank hit circles in insertion order and also files each active circle's index into every
 * 64-pixel column that its padded horizontal reach touches, so a trace consults a single column.
 * Clear must run first because it sizes the column array from the map width. Inactive circles keep
 * their list index but are never bucketed.
 */
using System.Collections;
using System.Collections.Generic;
using TankTyrant.Sim.Math;
using TankTyrant.Sim.Terrain;

namespace TankTyrant.Sim.Ballistics
{
    /// <summary>Hit circles bucketed into fixed-width map columns so a trace only tests the circles near it.</summary>
    public sealed class HitCircleGrid : IReadOnlyList<HitCircle>
    {
        public const int ColumnPixels = 64;

        /// <summary>
        /// This shared empty list is returned for negative pixels or an unsized grid, so adding to
        /// a list returned by Near could affect every caller.
        /// </summary>
        private static readonly List<int> NoTanks = new List<int>();
        private readonly List<HitCircle> _circles = new List<HitCircle>();
        private List<int>[] _columns = new List<int>[0];

        public int Count => _circles.Count;

        public HitCircle this[int index] => _circles[index];

        public IEnumerator<HitCircle> GetEnumerator() => _circles.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _circles.GetEnumerator();

        public void Clear(int mapWidthPixels)
        {
            _circles.Clear();
            // Ceiling division with a minimum of 1 column: 3000 px gives (3000+63)/64 = 47
            // columns, covering 3008 px.
            int columnCount = System.Math.Max(1, (mapWidthPixels + ColumnPixels - 1) / ColumnPixels);
            // When the count is unchanged, the existing column lists are only emptied.
            if (_columns.Length != columnCount)
            {
                _columns = new List<int>[columnCount];
                for (int i = 0; i < columnCount; i++)
                    _columns[i] = new List<int>(4);
                return;
            }
            foreach (var column in _columns)
                column.Clear();
        }

        public void Add(HitCircle circle)
        {
            int index = _circles.Count;
            _circles.Add(circle);
            if (circle.Active)
                Bucket(index, circle);
        }

        private void Bucket(int index, HitCircle circle)
        {
            // The padding covers twice the reach plus 2 pixels on each side. Radius 12 at pixel
            // 100 gives reach 13, so pixels 72 to 128 are covered, which is columns 1 to 2.
            int reach = circle.Radius.FloorToInt() + 1;
            int px = TerrainMap.ToPixel(circle.Center.X);
            int first = Column(px - 2 * reach - 2);
            int last = Column(px + 2 * reach + 2);
            for (int c = first; c <= last; c++)
            {
                var column = _columns[c];
                int at = column.Count;
                // Keeps each column sorted by index, so Near lists circles in list order and Trace
                // reports the lowest overlapping index.
                while (at > 0 && column[at - 1] > index)
                    at--;
                column.Insert(at, index);
            }
        }

        /// <summary>
        /// Pixels past the right edge map to the last column, and negative pixels map to the first.
        /// </summary>
        private int Column(int px)
            => System.Math.Max(0, System.Math.Min(_columns.Length - 1, px < 0 ? 0 : px / ColumnPixels));

        /// <summary>Indices of the circles bucketed in the column holding pixel X <paramref name="px"/>, in ascending order.</summary>
        public List<int> Near(int px)
            => px >= 0 && _columns.Length != 0 ? _columns[Column(px)] : NoTanks;

        /// <summary>A copy of this grid with one circle moved to <paramref name="center"/>.</summary>
        public HitCircleGrid WithMoved(int index, FixVec2 center, int mapWidthPixels)
        {
            // A fresh grid is built and this one is left unmodified. The moved circle keeps its
            // index, and its Active flag decides whether it is bucketed again.
            var grid = new HitCircleGrid();
            grid.Clear(mapWidthPixels);
            for (int i = 0; i < _circles.Count; i++)
            {
                HitCircle circle = _circles[i];
                if (i == index)
                    circle.Center = center;
                grid.Add(circle);
            }
            return grid;
        }
    }
}
