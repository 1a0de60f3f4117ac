/*
 * Reports whether x lies inside any inclusive range listed for a map; a null or unlisted id gives
 * false.
 */
using System.Collections.Generic;

namespace TankTyrant.Sim.Terrain {
    public static class NoSpawnZones {
        public static bool Contains(string mapId, int x) {
            int[] zone;
            if (mapId == null || !Zones.TryGetValue(mapId, out zone)) return false;
            // Values are read as start/end pairs, so for "dubai" both 1225 and 1395 match.
            for (int i = 0; i + 1 < zone.Length; i += 2) {
                if (x >= zone[i] && x <= zone[i + 1]) return true;
            }
            return false;
        }

        private static readonly Dictionary<string, int[]> Zones = new Dictionary<string, int[]> {
            { "dubai", new[] { 1225, 1395 } },
        };
    }
}
