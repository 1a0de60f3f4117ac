using System.Collections.Generic;
using TankTyrant.Sim.Terrain;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// The match's ground on screen. A designed map draws through <see cref="MaskedTerrain"/> over
    /// its art, a themed field through <see cref="ThemedTerrain"/>; a map whose art is missing
    /// draws no ground but still follows the sim: every frame it collects the area the sim carved
    /// since the last one, which the renderer and the props redraw.
    /// </summary>
    public sealed class TerrainView
    {
        /// <summary>Plain earth, for a ground without art to sample.</summary>
        static readonly Color32 Earth = new Color32(122, 92, 62, 255);
        static readonly Color32 Scorch = new Color32(42, 36, 32, 255);

        readonly TerrainMap _map;
        readonly MaskedTerrain _masked;
        readonly ThemedTerrain _themed;
        float _time;

        /// <summary>The pixels the sim changed since the previous <see cref="Refresh"/>.</summary>
        public readonly List<PixelRect> ChangedAreas = new List<PixelRect>();

        public TerrainView(TerrainMap map, Transform root, MapKit kit, ThemeKit theme)
        {
            _map = map;
            if (kit != null)
            {
                MapKit.TerrainTiles tiles = kit.Tiles();
                MapKit.TerrainArt art = tiles == null ? kit.Art() : null;
                if (tiles != null) _masked = new MaskedTerrain(map, root, tiles, Scorch);
                else if (art != null) _masked = new MaskedTerrain(map, root, art, Scorch);
            }
            else if (theme != null)
            {
                _themed = new ThemedTerrain(map, root, theme);
            }
            // What the sim built before the view existed is already in the picture.
            map.TakeDirtyRect();
        }

        public void SetTime(float matchTime)
        {
            _time = matchTime;
            _masked?.SetTime(matchTime);
            _themed?.SetTime(matchTime);
        }

        /// <summary>Takes the sim's changed area and redraws it; called once a frame.</summary>
        public void Refresh()
        {
            ChangedAreas.Clear();
            PixelRect changed = _map.TakeDirtyRect();
            if (!changed.IsEmpty) ChangedAreas.Add(changed);
            _masked?.Update(ChangedAreas);
            _themed?.Update(ChangedAreas);
        }

        /// <summary>A crater's scorch and rim; the sim has already cut the ground.</summary>
        public void Blast(Vector2 at, int amount)
        {
            _masked?.Blast(at, amount, _time);
            _themed?.Blast(at, amount, _time);
        }

        /// <summary>
        /// The colour of the ground a blast of this radius lands on: the first ground below its
        /// centre within reach, or clear when it bursts in the air.
        /// </summary>
        public Color SurfaceColorAt(Vector2 at, int amount)
        {
            int x = Mathf.RoundToInt(at.x * 2f), reach = amount * 2;
            int top = Mathf.RoundToInt(at.y * 2f) + reach;
            int y = _map.SurfaceBelow(x, Mathf.Min(top, _map.Height - 1));
            if (y < 0 || y < top - 2 * reach) return Color.clear;
            return ColourAt(x, y);
        }

        /// <summary>The colour of the ground art at a world point.</summary>
        public Color ArtColorAt(Vector2 at) => ColourAt(Mathf.RoundToInt(at.x * 2f), Mathf.RoundToInt(at.y * 2f));

        Color ColourAt(int x, int y)
            => _masked != null ? _masked.ColourAt(x, y) : _themed != null ? _themed.ColourAt(x, y) : (Color)Earth;

        public void Dispose()
        {
            _masked?.Dispose();
            _themed?.Dispose();
        }
    }
}
