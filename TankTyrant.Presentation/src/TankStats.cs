using TankTyrant.Sim.Tanks;

namespace TankTyrant.Presentation.Game
{
    /// <summary>A class's numbers as the Arcade tank tiles show them.</summary>
    public readonly struct TankStats
    {
        /// <summary>One short line: hit points, the first shot's damage and the drive range a turn.</summary>
        public readonly string Arena;

        private TankStats(string arena) => Arena = arena;

        public static TankStats Of(TankDefinition t) =>
            new TankStats($"♥ {t.Hp:N0}  ·  ✹ {t.Shot1.Damage:N0}  ·  ↔ {t.MoveRange}");
    }
}
