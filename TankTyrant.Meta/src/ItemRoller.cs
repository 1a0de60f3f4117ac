using TankTyrant.Sim.Math;

namespace TankTyrant.Meta
{
    /// <summary>
    /// Rolls a fresh instance of an item. Each roll is the per-mille of the
    /// item's base value that this copy runs at, between RollMin and RollMax.
    /// </summary>
    public static class ItemRoller
    {
        /// <summary>
        /// Rolls are per-mille: 900 runs a property at 90% of its base value and 1100 at 110%.
        /// </summary>
        public const int RollMin = 900;
        public const int RollMax = 1100;

        public static ItemInstance Roll(ItemDefinition item, long uid, ref Pcg32 rng)
        {
            // The socket count comes from the item level alone, and Gems is sized to match
            // SocketColors.
            var sockets = ItemLevels.Sockets(item.Level);
            var it = new ItemInstance
            {
                Uid = uid,
                DefinitionId = item.Id,
                Rolls = new int[item.Properties.Length],
                SocketColors = new SocketColor[sockets],
                Gems = new string[sockets],
            };
            // One roll is drawn per property in property order; the stats calculators pair
            // Rolls[i] with Properties[i].
            for (var i = 0; i < it.Rolls.Length; i++)
                it.Rolls[i] = rng.NextInt(RollMin, RollMax);
            // Every socket is a Prismatic socket and starts empty.
            for (var i = 0; i < sockets; i++)
            {
                it.SocketColors[i] = SocketColor.Prismatic;
                // Empty string rather than null marks a free socket, so consumers that test
                // IsNullOrEmpty or look up a gem id see no gem.
                it.Gems[i] = "";
            }
            return it;
        }
    }
}
