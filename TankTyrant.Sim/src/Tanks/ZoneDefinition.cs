namespace TankTyrant.Sim.Tanks
{
    /// <summary>A lasting area a shot leaves behind: it hurts enemies inside it at each turn start.</summary>
    public sealed class ZoneDefinition
    {
        /// <summary>World units; tanks within Radius + 12 are inside.</summary>
        public int Radius;
        /// <summary>Damage per turn.</summary>
        public int Amount;
        public int Turns;
        public ZoneKind Kind;
    }
}
