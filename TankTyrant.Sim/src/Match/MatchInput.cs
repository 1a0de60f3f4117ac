/*
 * One player command, stamped with the tick it applies to and the tank index it comes from. The
 * static helpers set Kind and pack each payload into Value, Value2, X and Y as the enum comments
 * describe. InputKind values are explicit bytes, and no member uses 6.
 */
using TankTyrant.Sim.Tanks;

namespace TankTyrant.Sim.Match
{
    public enum InputKind : byte
    {
        Move = 1,
        /// <summary>Value = aim in degrees.</summary>
        Aim = 2,
        /// <summary>Value = power 0–100; Value2 = ShotKind.</summary>
        Fire = 3,
        Pass = 4,
        /// <summary>Value = <see cref="ConsumableKind"/> (0 = Repair, 1 = Team Repair).</summary>
        UseItem = 5,
        /// <summary>Value = <see cref="AbilityKind"/>; X and Y = the clicked point.</summary>
        Ability = 7,
        Drop = 8,
        /// <summary>Value = 0/1.</summary>
        Charge = 9,
        SetWind = 10,
        ResetTargets = 11,
    }

    public struct MatchInput
    {
        public int Tick;
        public int Tank;
        public InputKind Kind;
        public int Value;
        public int Value2;
        /// <summary>The on-screen point an active ability aims at (0 = not given).</summary>
        public int X;
        /// <summary>The Y of the on-screen point an active ability aims at (0 = not given).</summary>
        public int Y;

        /// <summary>
        /// The direction goes into Value unchecked, so any sign or size passes through.
        /// </summary>
        public static MatchInput Move(int tick, int tank, int direction)
            => new MatchInput { Tick = tick, Tank = tank, Kind = InputKind.Move, Value = direction };

        public static MatchInput Aim(int tick, int tank, int degrees)
            => new MatchInput { Tick = tick, Tank = tank, Kind = InputKind.Aim, Value = degrees };

        /// <summary>
        /// The ShotKind is cast into Value2, so one command carries both power and shot.
        /// </summary>
        public static MatchInput Fire(int tick, int tank, int power, ShotKind shot)
            => new MatchInput { Tick = tick, Tank = tank, Kind = InputKind.Fire, Value = power, Value2 = (int)shot };

        /// <summary>
        /// The flag is encoded as 1 or 0 in Value.
        /// </summary>
        public static MatchInput Charge(int tick, int tank, bool on)
            => new MatchInput { Tick = tick, Tank = tank, Kind = InputKind.Charge, Value = on ? 1 : 0 };

        public static MatchInput Pass(int tick, int tank)
            => new MatchInput { Tick = tick, Tank = tank, Kind = InputKind.Pass };

        public static MatchInput Drop(int tick, int tank)
            => new MatchInput { Tick = tick, Tank = tank, Kind = InputKind.Drop };

        /// <summary>
        /// X and Y default to 0, which the field comments define as no point given.
        /// </summary>
        public static MatchInput Ability(int tick, int tank, AbilityKind kind, int x = 0, int y = 0)
            => new MatchInput { Tick = tick, Tank = tank, Kind = InputKind.Ability, Value = (int)kind, X = x, Y = y };

        /// <summary>
        /// Repair and TeamRepair share the UseItem kind and differ only in Value, which is 0 or 1
        /// following ConsumableKind's declared order.
        /// </summary>
        public static MatchInput Repair(int tick, int tank)
            => new MatchInput { Tick = tick, Tank = tank, Kind = InputKind.UseItem, Value = (int)ConsumableKind.Repair };

        public static MatchInput TeamRepair(int tick, int tank)
            => new MatchInput { Tick = tick, Tank = tank, Kind = InputKind.UseItem, Value = (int)ConsumableKind.TeamRepair };
    }
}
