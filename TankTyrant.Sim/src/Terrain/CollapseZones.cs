/*
 * Looks up a fixed four-number array by map id, returning null for a null or unlisted id.
 */
using System.Collections.Generic;

namespace TankTyrant.Sim.Terrain {
    public static class CollapseZones {
        public static int[] For(string mapId) {
            int[] zone;
            // The null test must come first, because a Dictionary lookup throws on a null key.
            if (mapId == null || !Zones.TryGetValue(mapId, out zone)) return null;
            return zone;
        }

        private static readonly Dictionary<string, int[]> Zones = new Dictionary<string, int[]> {
            { "dubai", new[] { 1380, 228, 1600, 945 } },
        };
    }
}
