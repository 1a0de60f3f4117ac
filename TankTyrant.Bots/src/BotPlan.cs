using TankTyrant.Sim.Match;
using TankTyrant.Sim.Math;
using TankTyrant.Sim.Tanks;

namespace TankTyrant.Bots
{
    /// <summary>
    /// One turn's decision for one tank: facing, aim, power, shot kind, and optional drive,
    /// teleport or pass.
    /// </summary>
    public struct BotPlan
    {
        public int Facing;
        public int AimDegrees;
        public int Power;
        public ShotKind Shot;
        /// <summary>
        /// Ticks after the plan's start tick at which the shot or pass is sent.
        /// </summary>
        public int FireAfterTicks;
        public Fix64? MoveToX;   // ground crate within reach — drive there before shooting
        public FixVec2? TeleportTo;
        public bool Pass;
        /// <summary>
        /// With Pass, sends a Skip input valued 1 in place of a plain pass.
        /// </summary>
        public bool UseSkip;
        public MatchInput? Item;  // a wire / skip / mid-turn skip decision, out at its tick
    }
}
