/*
 * Turns the match state into the same move, aim, fire, pass and ability inputs a player would
 * send, for bot-controlled tanks. BotDriver handles turn-based play: on the first aiming tick of
 * each turn it asks BotBrain for a plan, then teleports or drives, turns, aims and fires on fixed
 * tick offsets from the turn start. During flight it may add a defensive ability and send the
 * plan's follow-up item. MayhemBotDriver runs the same steps for every controlled tank in a wave
 * at once, with one Seat per tank and staggered start ticks. Both force-lock shots when the turn
 * clock nears zero.
 */
using System;
using System.Collections.Generic;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Math;
using TankTyrant.Sim.Tanks;

namespace TankTyrant.Bots
{
    /// <summary>
    /// A bot drives a tank entirely through the same commands a human client
    /// would send — walking, aiming and firing.
    /// One per match; produces MatchInputs for bot tanks at the start of each match tick.
    /// </summary>
    public sealed class BotDriver
    {
        /// <summary>
        /// Passed by ref to every BotBrain.Decide call, so each plan advances this driver's own
        /// generator state, which starts from the match seed.
        /// </summary>
        private Pcg32 _rng;
        private bool _chasedCrate;
        private bool _replanAfterTeleport;
        /// <summary>
        /// Turn numbers that mark work already done this turn; -1 means nothing yet, so the first
        /// turn always plans and checks abilities.
        /// </summary>
        private int _turnStartTick, _plannedTurn = -1, _abilityTurn = -1;
        private BotPlan _plan;
        /// <summary>
        /// Whether the tank must face the other way before aiming, and whether a drive toward
        /// MoveToX is under way.
        /// </summary>
        private bool _needsTurn, _driving;
        private int _driveStartTick;

        /// <summary>An extra human this driver also controls.</summary>
        public int AlsoControl = -1;

        /// <summary>Extra seats this driver also controls.</summary>
        public Func<int, bool> AlsoPlays;

        /// <summary>
        /// True for any bot tank, for the single extra index in AlsoControl, or for any seat
        /// AlsoPlays accepts.
        /// </summary>
        private bool Controls(TankState tank) => tank.IsBot || tank.Index == AlsoControl || (AlsoPlays?.Invoke(tank.Index) ?? false);

        /// <summary>How long the bot pretends to think before acting (ticks). Null = instantaneous.</summary>
        public Func<int> ThinkTicks;
        /// <summary>
        /// Absolute tick before which the shot may not go out; -1 when ThinkTicks is unset.
        /// </summary>
        private int _thinkUntil = -1;

        public BotDriver(ulong matchSeed)
        {
            _rng = new Pcg32(matchSeed, 10UL);
        }

        public void CollectInputs(Match match, List<MatchInput> into)
        {
            // Runs on only the first flying or settling tick of each turn, because _abilityTurn is
            // stamped before the health checks, whether or not an ability is sent.
            if ((match.Phase == MatchPhase.Flying || match.Phase == MatchPhase.Settling) && match.ActiveTank >= 0 && _abilityTurn != match.TurnNumber
                && Controls(match.Tanks[match.ActiveTank]))
            {
                _abilityTurn = match.TurnNumber;
                var active = match.Tanks[match.ActiveTank];
                // The dome first, below half health: for MaxHp 100, Hp 49 qualifies and Hp 50 does
                // not.
                if (!active.UsedAbilityThisTurn && !active.HasUsed(AbilityKind.Dome) && active.Hp * 2 < active.MaxHp)
                {
                    // Returning here leaves the planned item for a later tick, so at most one
                    // input goes out per call in this phase.
                    into.Add(MatchInput.Ability(match.Tick, active.Index, AbilityKind.Dome, 0, 0));
                    return;
                }
                // Anti-air below 80% health: for MaxHp 100, Hp 79 qualifies and Hp 80 does not.
                if (!active.UsedAbilityThisTurn && !active.HasUsed(AbilityKind.AntiAir) && active.Hp * 10 < active.MaxHp * 8)
                {
                    into.Add(MatchInput.Ability(match.Tick, active.Index, AbilityKind.AntiAir, 0, 0));
                    return;
                }
            }

            // The plan's follow-up item is sent once, on the first flight tick with no ability
            // added, restamped to the current tick.
            if ((match.Phase == MatchPhase.Flying || match.Phase == MatchPhase.Settling) && match.ActiveTank >= 0
                && _plannedTurn == match.TurnNumber && _plan.Item != null
                && Controls(match.Tanks[match.ActiveTank]))
            {
                var item = _plan.Item.Value;
                item.Tick = match.Tick;
                into.Add(item);
                _plan.Item = null;
                return;
            }

            // Everything below runs only while the active tank is aiming.
            if (match.Phase != MatchPhase.Aiming || match.ActiveTank < 0) return;

            var tank = match.Tanks[match.ActiveTank];
            if (!Controls(tank)) return;

            int t = match.Tick;

            if (_plannedTurn != match.TurnNumber)
            {
                // The first aiming tick of a new turn builds a fresh plan; later ticks of the same
                // turn reuse it.
                _plan = BotBrain.Decide(match, tank.Index, ref _rng);
                _plannedTurn = match.TurnNumber;
                _thinkUntil = ThinkTicks != null ? t + ThinkTicks() : -1;
                // Pushes the shot back to the end of the thinking pause: with ThinkTicks giving 30
                // at tick 100, FireAfterTicks becomes at least 30.
                if (_thinkUntil >= 0) _plan.FireAfterTicks = Math.Max(_plan.FireAfterTicks, _thinkUntil - t);

                // A plan that already drives while a crate is in reach counts as having chased it,
                // so no second crate detour is tried.
                _chasedCrate = _plan.MoveToX != null && BotBrain.CrateWithinReach(match, tank) != null;
                _turnStartTick = t;
                _needsTurn = _plan.Facing != tank.Facing;
                _driving = false;

                // A teleport is sent alone; the next aiming tick replans from scratch.
                if (_plan.TeleportTo is { } target)
                {
                    into.Add(MatchInput.Ability(t, tank.Index, AbilityKind.Teleport,
                        target.X.FloorToInt(), target.Y.FloorToInt()));
                    _replanAfterTeleport = true;
                    return;
                }

                _driving = _plan.MoveToX != null;
                if (_driving)
                {
                    _driveStartTick = t;
                    // Drives right when the target X is greater than the tank's X, otherwise left,
                    // even if already level.
                    into.Add(MatchInput.Move(t, tank.Index, _plan.MoveToX.Value > tank.Position.X ? 1 : -1));
                    return;
                }
            }

            // Replans with teleport disallowed and resets the turn clock, so a plan cannot
            // teleport twice in one turn.
            if (_replanAfterTeleport) { _replanAfterTeleport = false; Replan(match, tank, t, false); return; }

            if (_driving)
            {
                bool arrived = _plan.MoveToX == null
                    || Fix64.Abs(tank.Position.X - _plan.MoveToX.Value) < Fix64.One;
                // Stuck means the tank has stopped moving more than 2 ticks into the drive; 240
                // ticks is the drive's hard cap.
                bool stuck = t - _driveStartTick > 2 && tank.MoveDirection == 0;
                if (!arrived && !stuck && t - _driveStartTick < 240) return;
                // A stop is sent only if the tank is still moving; after that MoveDirection is 0,
                // so later ticks pass the stuck test and come straight back here.
                if (tank.MoveDirection != 0) into.Add(MatchInput.Move(t, tank.Index, 0));
                if (!tank.Grounded) return;   // let "fell in a hole" settle first
                _driving = false;
                // Replanning after a drive forbids another move and restarts elapsed from this
                // tick.
                Replan(match, tank, t, false);
                return;
            }

            int elapsed = t - _turnStartTick;

            // Looks for a crate only between elapsed 4 and FireAfterTicks − 2, and stops looking
            // once any crate has been within reach.
            if (elapsed > 3 && elapsed < _plan.FireAfterTicks - 1 && !_chasedCrate)
            {
                var crateX = BotBrain.CrateWorthIt(match, tank);
                _chasedCrate |= BotBrain.CrateWithinReach(match, tank) != null;
                if (crateX != null)
                {
                    _plan.MoveToX = crateX;
                    _driving = true;
                    _driveStartTick = t;
                    into.Add(MatchInput.Move(t, tank.Index, crateX.Value > tank.Position.X ? 1 : -1));
                    return;
                }
            }
            // Turning is a one-tick move in the wanted direction at elapsed 1 and a stop at
            // elapsed 2.
            if (_needsTurn && elapsed == 1) into.Add(MatchInput.Move(t, tank.Index, _plan.Facing));
            if (_needsTurn && elapsed == 2) into.Add(MatchInput.Move(t, tank.Index, 0));
            if (_needsTurn && elapsed == 3)
            {
                // Re-pick the method now the tank is pointing the right way — but keep the
                // human's pre-shot "thinking" pause.
                int fireAfter = _plan.FireAfterTicks;
                _plan = BotBrain.Decide(match, tank.Index, ref _rng, allowMove: false, allowTeleport: false);
                // The fresh plan keeps the old pause but never less than 6, so the shot lands at
                // least three ticks after the aim sent at elapsed 3.
                _plan.FireAfterTicks = Math.Max(fireAfter, 6);
                _needsTurn = false;
            }
            // Comes after the replan above, so on a turning tick the aim is taken from the new
            // plan.
            if (elapsed == 3) into.Add(MatchInput.Aim(t, tank.Index, _plan.AimDegrees));
            // Fires only on the exact tick elapsed equals FireAfterTicks; a pass with UseSkip is
            // built by hand with Value 1 instead of through MatchInput.Pass.
            if (elapsed == _plan.FireAfterTicks)
                into.Add(_plan.Pass
                    ? _plan.UseSkip
                        ? new MatchInput { Tick = t, Tank = tank.Index, Kind = InputKind.Pass, Value = 1 }
                        : MatchInput.Pass(t, tank.Index)
                    : MatchInput.Fire(t, tank.Index, _plan.Power, _plan.Shot));
        }

        /// <summary>
        /// Shared after teleport and after driving: moves are disallowed, the turn clock restarts
        /// at tick, and the remaining think time still holds; with _thinkUntil 130 and tick 110 the
        /// pause is at least 20.
        /// </summary>
        private void Replan(Match match, TankState tank, int tick, bool allowTeleport)
        {
            _plan = BotBrain.Decide(match, tank.Index, ref _rng, allowMove: false, allowTeleport: allowTeleport);
            _turnStartTick = tick;
            if (_thinkUntil >= 0) _plan.FireAfterTicks = Math.Max(_plan.FireAfterTicks, _thinkUntil - tick);
            _needsTurn = _plan.Facing != tank.Facing;
        }
    }

    /// <summary>
    /// A bot in a Mayhem wave: same drive/aim behaviour as BotDriver, but every bot-controlled
    /// tank in the wave plays at once. Each seat thinks, turns and drives in parallel
    /// (ThinkGap apart) instead of taking turns, and sends its shot no later than
    /// LockMarginTicks before the turn clock runs out.
    /// </summary>
    public sealed class MayhemBotDriver
    {
        private const int ThinkGapTicks = 12;   // 0.4 s between seats starting to think
        private const int LockMarginTicks = 30;  // lock that long before the clock runs out

        private Pcg32 _rng;

        /// <summary>Don't think, turn or drive at all — lay every bot tank's shot the instant it
        /// may, so a run of whole waves is cheap.</summary>
        public bool Quick;
        /// <summary>
        /// Wave number the seats were built for; -1 forces a build on the first call.
        /// </summary>
        private int _wave = -1;
        /// <summary>
        /// Per-tank state for the current wave, keyed by tank index.
        /// </summary>
        private readonly Dictionary<int, Seat> _seats = new Dictionary<int, Seat>();

        /// <summary>An extra human this driver also controls.</summary>
        public int AlsoControl = -1;

        public MayhemBotDriver(ulong matchSeed)
        {
            // Stream 12, apart from BotDriver's stream 10.
            _rng = new Pcg32(matchSeed, 12UL);
        }

        private bool Controls(TankState tank) => tank.IsBot || tank.Index == AlsoControl;

        public void CollectInputs(Match match, List<MatchInput> into)
        {
            // Does nothing outside Mayhem or once the match has finished.
            if (!match.IsMayhem || match.Phase == MatchPhase.Finished) return;

            if (match.WaveNumber != _wave)
            {
                _wave = match.WaveNumber;
                _seats.Clear();
                int seat = 0;
                foreach (int index in match.Wave)
                {
                    var tank = match.Tanks[index];
                    if (!Controls(tank)) continue;
                    // The seat counter counts only controlled tanks: at tick 500 the third one
                    // (seat 2) decides at 501 + 24 = 525, while Quick makes them all decide at
                    // 501.
                    _seats[index] = new Seat { DecideAt = match.Tick + 1 + (Quick ? 0 : ThinkGapTicks * seat++) };
                }
            }

            foreach (int index in match.Wave)
            {
                // Tanks with no seat and dead tanks are skipped.
                if (!_seats.TryGetValue(index, out var seat) || !match.Tanks[index].Alive) continue;
                Play(match, match.Tanks[index], seat, into);
            }
        }

        private void Play(Match match, TankState tank, Seat seat, List<MatchInput> into)
        {
            int t = match.Tick;
            // Inside the last 30 ticks the seat stops waiting: drives end, turning is skipped, and
            // the shot goes out this tick.
            bool freeing = match.TurnTicksLeft <= LockMarginTicks;

            // Wire / skip / pass transitions the wave offered earlier go out as soon as they land.
            if ((match.Phase == MatchPhase.Flying || match.Phase == MatchPhase.Settling) && seat.Fired && seat.Plan.Item != null)
            {
                var item = seat.Plan.Item.Value;
                item.Tick = t; item.Tank = tank.Index;
                into.Add(item);
                seat.Plan.Item = null;
                return;
            }

            // Nothing more for this tank once it has locked, has sent its shot, or has not reached
            // its DecideAt tick.
            if (match.Phase != MatchPhase.Aiming || match.HasLocked(tank.Index) || seat.ShotSent || t < seat.DecideAt) return;

            if (!seat.Decided)
            {
                seat.Decided = true;
                // Quick skips BotBrain and uses a random shot with the current facing and no move
                // or teleport.
                seat.Plan = Quick ? QuickPlan(tank) : BotBrain.Decide(match, tank.Index, ref _rng);
                seat.StartTick = t;
                seat.NeedsTurn = seat.Plan.Facing != tank.Facing;
                if (seat.Plan.TeleportTo is { } target)
                {
                    into.Add(MatchInput.Ability(t, tank.Index, AbilityKind.Teleport,
                        target.X.FloorToInt(), target.Y.FloorToInt()));
                    seat.ReplanAfterTeleport = true;
                    return;
                }
                if (seat.Plan.MoveToX != null)
                {
                    seat.Driving = true;
                    seat.DriveStart = t;
                    into.Add(MatchInput.Move(t, tank.Index, seat.Plan.MoveToX.Value > tank.Position.X ? 1 : -1));
                    return;
                }
            }

            if (seat.ReplanAfterTeleport)
            {
                seat.ReplanAfterTeleport = false;
                Replan(match, tank, seat, t, allowTeleport: false);
                return;
            }

            if (seat.Driving)
            {
                // Same stop rules as BotDriver, with a 180-tick cap.
                bool arrived = Fix64.Abs(tank.Position.X - seat.Plan.MoveToX.Value) < Fix64.One;
                bool stuck = t - seat.DriveStart > 2 && tank.MoveDirection == 0;
                if (!arrived && !stuck && !freeing && t - seat.DriveStart < 180) return;
                if (tank.MoveDirection != 0) into.Add(MatchInput.Move(t, tank.Index, 0));
                // When freeing, the tank is not left to land first, so the replan and shot can
                // still beat the clock.
                if (!tank.Grounded && !freeing) return;
                seat.Driving = false;
                Replan(match, tank, seat, t, allowTeleport: false);
                return;
            }

            int elapsed = t - seat.StartTick;
            // The turn steps match BotDriver's, but freeing skips them so the tank shoots facing
            // whichever way it points.
            if (seat.NeedsTurn && !freeing)
            {
                if (elapsed == 1) into.Add(MatchInput.Move(t, tank.Index, seat.Plan.Facing));
                if (elapsed == 2) into.Add(MatchInput.Move(t, tank.Index, 0));
                if (elapsed == 3)
                {
                    int fireAfter = seat.Plan.FireAfterTicks;
                    seat.Plan = BotBrain.Decide(match, tank.Index, ref _rng, allowMove: false, allowTeleport: false);
                    seat.Plan.FireAfterTicks = Math.Max(fireAfter, 6);
                    seat.NeedsTurn = false;
                }
                if (elapsed < 3) return;
            }

            // While freeing, the aim is sent again on every tick it still differs from the plan.
            if (elapsed == 3 || (freeing && tank.AimDegrees != seat.Plan.AimDegrees))
                into.Add(MatchInput.Aim(t, tank.Index, seat.Plan.AimDegrees));
            // Uses ≥ rather than ==, so a missed tick still fires: with FireAfterTicks 2 the shot
            // goes at elapsed 4, one tick after the aim.
            if (elapsed >= Math.Max(4, seat.Plan.FireAfterTicks) | freeing)
            {
                into.Add(seat.Plan.Pass
                    ? MatchInput.Pass(t, tank.Index)
                    : MatchInput.Fire(t, tank.Index, seat.Plan.Power, seat.Plan.Shot));
                // Only a real shot marks Fired, so a pass never lets the carried item out.
                seat.Fired = !seat.Plan.Pass;
                seat.ShotSent = true;
            }
        }

        /// <summary>Random aim and power, but always a deliberate shot of one fixed kind.</summary>
        private BotPlan QuickPlan(TankState tank) => new BotPlan
        {
            Facing = tank.Facing,
            AimDegrees = _rng.NextInt(tank.Definition.MinAngle, tank.Definition.MaxAngle + 1),
            Power = _rng.NextInt(45, 101),
            Shot = ShotKind.Special,
            FireAfterTicks = _rng.NextInt(20, 600),
        };

        /// <summary>
        /// Caps the pause at LockMarginTicks, so a plan of 90 fires 30 ticks after the replan; the
        /// old item is kept only when the new plan brings none.
        /// </summary>
        private void Replan(Match match, TankState tank, Seat seat, int tick, bool allowTeleport)
        {
            var carried = seat.Plan.Item;   // a wire / skip decision survives the replan
            seat.Plan = BotBrain.Decide(match, tank.Index, ref _rng, allowMove: false, allowTeleport: allowTeleport);
            seat.Plan.FireAfterTicks = Math.Min(seat.Plan.FireAfterTicks, LockMarginTicks);
            seat.Plan.Item ??= carried;
            seat.StartTick = tick;
            seat.NeedsTurn = seat.Plan.Facing != tank.Facing;
        }

        /// <summary>
        /// Mutable per-tank progress through the wave; a new wave replaces every seat.
        /// </summary>
        private sealed class Seat
        {
            public int DecideAt;
            /// <summary>
            /// Fired gates the follow-up item, while ShotSent blocks any second shot or pass.
            /// </summary>
            public bool Decided, Driving, NeedsTurn, ReplanAfterTeleport, Fired, ShotSent;
            public BotPlan Plan;
            public int StartTick, DriveStart;
        }
    }
}
