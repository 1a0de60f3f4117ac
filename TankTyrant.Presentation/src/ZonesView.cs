using System.Collections.Generic;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Tanks;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// The lingering zones on the field (fire, electric): a soft pulsing disc with a ring at the
    /// zone's reach, in the zone's colour, fading as its last turns run out.
    /// </summary>
    public sealed class ZonesView
    {
        const int Order = 8;

        readonly Transform _parent;
        readonly List<(SpriteRenderer disc, SpriteRenderer ring)> _pool = new List<(SpriteRenderer, SpriteRenderer)>();

        public ZonesView(Transform parent) { _parent = parent; }

        public void Render(IReadOnlyList<Zone> zones, float time)
        {
            for (int i = 0; i < zones.Count; i++)
            {
                if (i >= _pool.Count)
                    _pool.Add((SpriteFactory.Create("Zone", _parent, SpriteFactory.SoftDisc, Color.clear, Order),
                        SpriteFactory.Create("ZoneRing", _parent, SpriteFactory.Ring, Color.clear, Order + 1)));
                Zone zone = zones[i];
                var (disc, ring) = _pool[i];
                Color tint = zone.Kind == ZoneKind.Electric ? new Color(0.45f, 0.8f, 1f) : new Color(1f, 0.5f, 0.15f);
                // A zone on its last turn shows at half strength; the pulse is offset per zone.
                float strength = (zone.TurnsLeft > 1 ? 1f : 0.5f) * (0.8f + 0.2f * Mathf.Sin(time * 3f + i));
                Vector2 at = FixConvert.ToVector2(zone.Center);
                // The sprites are one world unit across per 64 texels at 64 ppu: scale is the diameter.
                float diameter = zone.Radius * 2f;
                disc.transform.position = new Vector3(at.x, at.y, 0f);
                disc.transform.localScale = Vector3.one * diameter;
                disc.color = new Color(tint.r, tint.g, tint.b, 0.28f * strength);
                ring.transform.position = disc.transform.position;
                ring.transform.localScale = Vector3.one * diameter * (64f / 52f);
                ring.color = new Color(tint.r, tint.g, tint.b, 0.7f * strength);
                disc.enabled = ring.enabled = true;
            }
            for (int i = zones.Count; i < _pool.Count; i++) _pool[i].disc.enabled = _pool[i].ring.enabled = false;
        }
    }
}
