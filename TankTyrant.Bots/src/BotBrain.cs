using System;
using System.Collections.Generic;
using TankTyrant.Sim.Ballistics;
using TankTyrant.Sim.Math;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Terrain;
using TankTyrant.Sim.Tanks;

namespace TankTyrant.Bots
{
	// The computer opponent: try every aim angle and power at a few chosen targets, simulate each
	// shot (without firing it), and keep the lowest score.
	public static class BotBrain
	{
		private const int AngleStep = 4;
		private const int PowerStep = 5;
		private const int ClimbPixels = 4; // the climb/fall limit of one drive step
		private static readonly Fix64 MoveGainNeeded = Fix64.FromInt(10);
		private static readonly Fix64 CostPerUnitMoved = Fix64.FromRatio(1L, 10L);
		private static readonly Fix64 HeightBonusPerPixel = Fix64.FromInt(1);
		private static readonly Fix64 CoverBonus = Fix64.FromInt(30);
		// Diagnostics/balance: -1 = normal, else a forced miss chance percent (0 = always direct).
		public static int MissChanceOverride = -1;
		public static int ForceTank = -1;                     // -1 = normal; else this bot index always fires ForceShots
		public static ShotKind[] ForceShots;                  // the kinds to cycle through
		private const int Unreachable = 80;
		private static readonly Fix64 CrateBonus = Fix64.FromInt(60);
		private static readonly Fix64 CrateTowardsBonus = Fix64.FromInt(15);
		private const int CrateTeleportRange = 400;                          // a crate closer than this may be teleported to
		private const int SelfDangerPerUnit = 12;
		private const int HpShareCost = 45;						             // cost of a target's full remaining hp share
		private const int FinishBonus = 80;						             // one shot finishes the target
		private const int TwoShotsBonus = 20;					             // another shot would finish the job
		private const int RevengeBonus = 15;					             // they hit us recently
		private const int NextToActBonus = 10;					             // they'd be coming at us next
		private const int AverageThreat = 340;
		private const int ThreatPerPoint = 8;
		private const int ThreatCap = 15;
		private const int SupportThreat = 100;
		private const int DomedCost = 250;
		private const int FriendNearCost = 200;
		private static readonly Fix64 FriendSafeDistance = Fix64.FromInt(55);

		public static BotPlan Decide(Match match, int tankIndex, ref Pcg32 rng) => Decide(match, tankIndex, ref rng, allowMove: true);

		public static BotPlan Decide(Match match, int tankIndex, ref Pcg32 rng, bool allowMove, bool allowTeleport = true)
		{
			var me = match.Tanks[tankIndex];

			// ~50/25/25 between the three bot shot kinds
			int pick = rng.NextInt(100);
			var shot = pick < 50 ? ShotKind.Shot1 : (pick < 75 ? ShotKind.Shot2 : ShotKind.Special);
			// A team-repair tank keeps its third shot for when the team needs healing, and favours it then.
			if (me.Definition.Special.Effect == SpecialKind.HealingWave)
			{
				bool teamNeedsHeal = TeamNeedsHealing(match, me);
				// Outside a heal emergency a team-repair tank never fires its third shot; in one,
				// a further 60% roll forces it on top of the base 25%.
				if (shot == ShotKind.Special && !teamNeedsHeal) shot = ShotKind.Shot1;
				else if (teamNeedsHeal && rng.NextInt(100) < 60) shot = ShotKind.Special;
			}
			// Mayhem: every bot fires its third shot.
			if (match.IsMayhem) shot = ShotKind.Special;
			// Test hook: this bot takes its kinds from ForceShots in order.
			bool forced = tankIndex == ForceTank && ForceShots != null && ForceShots.Length > 0;
			// ShotsFired modulo the array length cycles through ForceShots one kind per shot
			// fired, starting again after the last.
			if (forced) shot = ForceShots[me.ShotsFired % ForceShots.Length];
			var bestTarget = BestTargetByPriority(match, me, shot);
			// A target in its dome is only fired at with the first shot (team-repair tanks excepted) …
			if (bestTarget != null && match.InDome(bestTarget) && shot != ShotKind.Shot1 && !forced
				&& me.Definition.Special.Effect != SpecialKind.HealingWave)
				shot = ShotKind.Shot1;
			// … and a target near a drop gets the second shot when its trait suits that.
			else if (bestTarget != null && shot == ShotKind.Shot1 && !forced && NearDrop(match, bestTarget))
			{
				if (me.Definition.Shot2.Trait == ShotTrait.Quake)
					shot = ShotKind.Shot2;
			}
			// Mayhem is applied a second time because the dome and near-drop rules above can
			// overwrite the third shot.
			if (match.IsMayhem) shot = ShotKind.Special;

			// The plan is built with an item before any early return, so the no-target and move
			// paths still use a repair. Only the dome pass clears it.
			var plan = new BotPlan { Facing = me.Facing, AimDegrees = me.AimDegrees, Power = 60, Shot = shot, FireAfterTicks = 60 + rng.NextInt(0, 90), Item = ChooseItem(match, me) };
			if (bestTarget == null)
				return plan; // no one to shoot — just end the turn

			// With the target in its dome the bot passes (spending its skip if still unused),
			// unless it is a team-repair tank firing its third shot.
			if (match.InDome(bestTarget) && (shot != ShotKind.Special || me.Definition.Special.Effect != SpecialKind.HealingWave))
			{
				plan.Pass = true;
				plan.UseSkip = !me.UsedSkip;
				plan.Item = null;
				return plan;
			}

			// Moving comes first; a teleport is only considered when no move is chosen.
			bool crateTeleport = allowTeleport && me.Grounded && (!me.HasUsed(AbilityKind.Teleport) || me.CrateTeleportTurns > 0) && !me.UsedAbilityThisTurn;
			if (allowMove && me.Grounded)
			{
				plan.MoveToX = ChoosePosition(match, me, bestTarget);
				// A chosen move returns at once without aiming; the plan carries the move and the
				// current aim and power.
				if (plan.MoveToX != null) return plan;
			}

			// The fallback starts at MaxValue, so any searched candidate replaces it. With no
			// candidate the plan keeps the current aim and power 60.
			var best = (target: bestTarget, aim: me.AimDegrees, power: 60, facing: me.Facing, fallback: Fix64.MaxValue);
			var turn = TurnInfo(match, me);
			foreach (var target in Candidates(match, me, shot, 3))
			{
				int facing = target.Position.X >= me.Position.X ? 1 : -1;
				var result = Search(match, me, target, me.Center, facing, AngleStep, PowerStep, shot, SafeDistance(me, shot));
				// The search's miss distance and the target's priority cost are added into one
				// number, so a nearer miss on a low-priority target can lose to a wider miss on a
				// favoured one.
				var fallback = result.fallback + TargetCost(match, me, target, shot, turn);
				if (fallback < best.fallback)
					best = (target, result.aim, result.power, facing, fallback);
			}

			// How far the best shot falls short of the target; beyond the splash size a teleport is tried.
			var costDelta = best.fallback - TargetCost(match, me, best.target, shot, turn);
			// The teleport threshold is the shot radius plus 12, and never under 20. For example,
			// radius 30 gives 42 units.
			var splashUnits = Fix64.FromInt(System.Math.Max(TwoShotsBonus, me.Definition.GetShot(shot).Radius + SelfDangerPerUnit));
			// The teleport for a shot is checked before the crate teleport. The crate teleport
			// also needs allowMove and a miss of more than 40.
			if (crateTeleport && costDelta > splashUnits)
			{
				var sanctuary = TeleportForShot(match, me, best.target, shot, splashUnits);
				if (sanctuary != null) { plan.TeleportTo = sanctuary.Value; return plan; }
			}
			if (crateTeleport && allowMove && costDelta > Fix64.FromInt(40))
			{
				var spot = CrateTeleport(match, me);
				if (spot != null) { plan.TeleportTo = spot.Value; return plan; }
			}

			plan.Facing = best.facing;
			plan.AimDegrees = best.aim;
			plan.Power = best.power;

			// At higher skill the bot aims closer to the optimum it found; at low skill it wanders
			// (deterministically, via the match's own rng stream).
			int jitter = 100 - Clamp(me.BotSkill, 0, 100);
			plan.AimDegrees = Clamp(plan.AimDegrees + rng.NextInt(-8, 8) * jitter / 100, me.Definition.MinAngle, me.Definition.MaxAngle);
			plan.Power = Clamp(plan.Power + rng.NextInt(-14, 14) * jitter / 100, 0, 100);

			// A miss chance from skill, +15 when the bot's team is more than 15 points ahead.
			int missChance = (MissChanceOverride >= 0 ? MissChanceOverride : (100 - Clamp(me.BotSkill, 0, 100)) * 4 / 5) + (TeamAhead(match, me) ? 15 : 0);
			if (rng.NextInt(100) < missChance)
			{
				// One sign moves both aim and power the same way, so a miss pushes the shot
				// consistently long or short rather than letting the two errors cancel.
				int sign = rng.NextInt(2) == 0 ? -1 : 1;
				plan.AimDegrees = Clamp(plan.AimDegrees + sign * rng.NextInt(2, 7), me.Definition.MinAngle, me.Definition.MaxAngle);
				plan.Power = Clamp(plan.Power + sign * rng.NextInt(3, 11), 0, 100);
			}

			// If the final aim puts a live teammate in the blast, re-jitter around the best shot a few
			// times; failing that, fall back to the best shot itself, and pass if even that is unsafe.
			var shotSafe = SafeDistance(me, shot);
			// Each check runs a full shot simulation, so at most four re-rolls are tried. The
			// re-rolls stay around best.aim and best.power, not around the jittered plan.
			for (int retry = 0; retry < 4 && EndangersFriend(match, me, plan.Facing, plan.AimDegrees, plan.Power, shotSafe, shot); retry++)
			{
				plan.AimDegrees = Clamp(best.aim + rng.NextInt(-3, 3) * jitter / 100, me.Definition.MinAngle, me.Definition.MaxAngle);
				plan.Power = Clamp(best.power + rng.NextInt(-5, 5) * jitter / 100, 0, 100);
			}
			if (EndangersFriend(match, me, plan.Facing, plan.AimDegrees, plan.Power, shotSafe, shot))
				{ plan.AimDegrees = best.aim; plan.Power = best.power; }
			// The best shot can itself endanger a teammate, because Search only penalises that and
			// does not exclude it; in that case the bot passes.
			if (EndangersFriend(match, me, plan.Facing, plan.AimDegrees, plan.Power, shotSafe, shot))
				plan.Pass = true;

			return plan;
		}

		// A drop within reach of the target: true when the map edge, a ground fall of more than
		// 60px, missing ground or water lies 48, 96 or 144px to either side.
		private static bool NearDrop(Match match, TankState tank)
		{
			int px = TerrainMap.ToPixel(tank.Position.X);
			int feet = TerrainMap.ToPixel(tank.Position.Y);
			const int reach = 48;
			for (int dir = -1; dir <= 1; dir += 2)
				for (int k = 1; k <= 3; k++)
				{
					int x = px + dir * k * reach;
					if (x < 0 || x >= match.Terrain.Width) return true; // off the edge
					int ground = match.Terrain.SurfaceBelow(x, feet + 2);
					// Terrain y grows upward here (a fall is ground < feet - 60, and water is <=
					// WaterLevelPixel). A negative SurfaceBelow result means there is no ground at
					// all.
					if (ground < 0 || ground < feet - 60 || ground <= match.WaterLevelPixel) return true;
				}

			return false;
		}

		// A living teammate below half hp, or the team below 75% of its summed max hp.
		private static bool TeamNeedsHealing(Match match, TankState me)
		{
			long hp = 0, maxHp = 0;
			foreach (var t in match.Tanks)
			{
				if (t.Alive && t.Team == me.Team)
				{
					// Hp * 2 < MaxHp is a strict "below half" test done in integers. Dead
					// teammates are left out of both sums.
					if (t.Hp * 2 < t.MaxHp) return true;
					hp += t.Hp;
					maxHp += t.MaxHp;
				}
			}
			// 4*hp < 3*maxHp means the team is below 75%. With no living teammate, maxHp is 0 and
			// the result is false.
			return maxHp > 0 && hp * 4 < maxHp * 3;
		}

		// Is the acting team more than 15 percentage points ahead of the enemy in summed hp-per-max?
		private static bool TeamAhead(Match match, TankState me)
		{
			long owned = 0, ownedMax = 0, enemy = 0, enemyMax = 0;
			foreach (var t in match.Tanks)
			{
				// Dead tanks still add their MaxHp, so losses pull a team's percentage down. The
				// integer percentages truncate before the 15-point margin is compared.
				if (t.Team == me.Team) { owned += t.Alive ? t.Hp : 0; ownedMax += t.MaxHp; }
				else { enemy += t.Alive ? t.Hp : 0; enemyMax += t.MaxHp; }
			}
			return ownedMax > 0 && enemyMax > 0 && owned * 100 / ownedMax > enemy * 100 / enemyMax + 15;
		}

		// ---------------------------------------------------------- scoring

		// how far a live teammate must be from the blast — scaled with the blast radius, larger
		// for the hammer, and doubled or tripled for multi-shot, area and damage-then-repair shots
		private static Fix64 SafeDistance(TankState me, ShotKind shot)
		{
			var def = me.Definition.GetShot(shot);
			// BlastRadius is in thousandths. For example, radius 40 with +250 gives 40*1250/1000 =
			// 50.
			int blast = def.Radius * (1000 + me.Stats.BlastRadius) / 1000;
			int roll = blast * 5 / 4;
			// For this one id the roll reach is raised to 1.5×, 2× or 2.5× the blast for shots 1,
			// 2 and 3, if that exceeds the usual 1.25×.
			if (me.Definition.Id == "hammer") roll = System.Math.Max(roll, blast * (shot == ShotKind.Shot1 ? 1500 : shot == ShotKind.Shot2 ? 2000 : 2500) / 1000);
			var distance = Fix64.FromInt(roll + SelfDangerPerUnit + SelfDangerPerUnit);
			// Never less than FriendSafeDistance (55) before the multi-shot and area scaling
			// below.
			var shotSafe = distance > FriendSafeDistance ? distance : FriendSafeDistance;
			return def.Trait == ShotTrait.HealBlast ? shotSafe * 3
				: def.Count <= 1 && def.Trait != ShotTrait.SmallCluster ? shotSafe : shotSafe * 2;
		}

		// where a plan's shot would land (and whether it would hit a live teammate)
		public static (FixVec2 landing, bool hurtsTeam) Predict(Match match, TankState me, int aim, int power, ShotKind shot)
		{
			var projectile = match.MakeProjectile(me, shot, TankState.AimDirectionAt(aim, me.Facing, me.TiltDegrees), power);
			var impact = BallisticsSolver.Simulate(projectile, match.AccelerationFor(me.Index), match.Terrain, match.HitCircles, match.WaterLevelPixel);
			return (impact.Point, EndangersFriend(match, me, me.Facing, aim, power, SafeDistance(me, shot), shot));
		}

		// does this shot strike a teammate directly, or land within the safe distance of one?
		private static bool EndangersFriend(Match match, TankState me, int facing, int aim, int power, Fix64 safe, ShotKind shot)
		{
			var projectile = match.MakeProjectile(me, shot, TankState.AimDirectionAt(aim, facing, me.TiltDegrees), power);
			var impact = BallisticsSolver.Simulate(projectile, match.AccelerationFor(me.Index), match.Terrain, match.HitCircles, match.WaterLevelPixel);
			// A direct hit on a teammate counts even if that tank is dead, because there is no
			// Alive check here. Hitting itself is excluded.
			if (impact.Kind == ImpactKind.Tank && match.Tanks[impact.TankIndex].Team == me.Team && impact.TankIndex != me.Index) return true;
			foreach (var friend in match.Tanks)
				if (friend.Alive && friend.Team == me.Team && friend.Index != me.Index && (impact.Point - friend.Center).Length < safe) return true;
			return false;
		}

		// first-found minimum over angle asc/power asc, fired from the given center
		private static (int aim, int power, Fix64 fallback) Search(Match match, TankState me, TankState target, FixVec2 center, int facing, int angleStep, int powerStep, ShotKind shot = ShotKind.Shot1, Fix64? friendSafe = null, FixVec2? acceleration = null)
		{
			var accel = acceleration ?? match.AccelerationFor(me.Index);
			IReadOnlyList<HitCircle> hits = match.HitCircles; // with the mover's own circle at the candidate place
			// The hit circles must show the shooter at the candidate spot, or simulated shots
			// would collide with its old position. A grid gives a moved copy; a plain list is
			// copied and patched so the match's own list stays unchanged.
			if (center != me.Center && hits is HitCircleGrid grid) hits = grid.WithMoved(me.Index, center, match.Terrain.Width);
			else if (center != me.Center)
			{
				var patched = new List<HitCircle>(hits); var hit = patched[me.Index]; hit.Center = center; patched[me.Index] = hit; hits = patched;
			}
			// the ground slope under the launcher, or under the candidate place
			int tilt = center == me.Center ? me.TiltDegrees : Match.SlopeDegrees(match.Terrain, center.X, center.Y - Fix64.FromInt(SelfDangerPerUnit));
			var best = (aim: me.AimDegrees, power: 60, fallback: Fix64.MaxValue);
			var selfSafe = SelfSafeDistance(me, shot);
			for (int ang = me.Definition.MinAngle; ang <= me.Definition.MaxAngle; ang += angleStep)
			{
				var aimDirection = TankState.AimDirectionAt(ang, facing, tilt);
				// Power starts at 20, so shots below 20 are never considered; with step 5 that is
				// 17 powers per angle.
				for (int p = 20; p <= 100; p += powerStep)
				{
					var projectile = match.MakeProjectile(me, shot, aimDirection, p, center);
					var impact = BallisticsSolver.Simulate(projectile, accel, match.Terrain, hits, match.WaterLevelPixel);
					var score = Score(match, me, target, impact, center, friendSafe ?? FriendSafeDistance, selfSafe);
					// A strict < keeps the first minimum in angle-then-power order, so ties go to
					// the lowest angle and then the lowest power.
					if (score < best.fallback) best = (ang, p, score);
				}
			}
			return best;
		}

		// Where to stand before firing: score the current spot first; a reposition (crate spots, then
		// a third, two thirds or the whole move range each way) must beat standing still by a margin.
		private static Fix64? ChoosePosition(Match match, TankState me, TankState target)
		{
			int moveRange = Match.MoveRangeOf(me);
			if (moveRange <= 0) return null;

			int startFeet = TerrainMap.ToPixel(me.Position.Y);
			var here = PositionScore(match, me, target, me.Position.X, startFeet, startFeet, Fix64.Zero);
			// A move must beat standing still by MoveGainNeeded (10) to be chosen. Crate spots
			// also subtract their bonus.
			Fix64? bestX = null; var bestScore = here - MoveGainNeeded;

			foreach (var (x, bonus) in CrateSpots(match, me, moveRange))
			{
				var drive = DriveEstimate(match, me, x > me.Position.X ? 1 : -1, Fix64.Abs(x - me.Position.X));
				if (!drive.plausible) continue;
				var score = PositionScore(match, me, target, x, drive.feet, startFeet, Fix64.Abs(x - me.Position.X)) - bonus;
				if (score < bestScore) { bestScore = score; bestX = x; }
			}
			for (int dir = -1; dir <= 1; dir += 2)
				foreach (var frac in new[] { 1, 2, 3 })
				{
					// Integer thirds of the range: for example, range 100 gives steps of 33, 66
					// and 100.
					Fix64 step = Fix64.FromInt(moveRange * frac / 3);
					var (tx, feet, plausible) = DriveEstimate(match, me, dir, step);
					if (!plausible) continue;
					var away = Fix64.Abs(tx - me.Position.X);
					// never within 4 px of standing
					if (away < Fix64.FromInt(4)) continue;
					var score = PositionScore(match, me, target, tx, feet, startFeet, away);
					if (score < bestScore) { bestScore = score; bestX = tx; }
				}
			return bestX;
		}

		// The nearest crate still within this turn's move range that a drive would end beside
		// (within 6 px, at the crate's ground height); null when the tank already stands on one.
		public static Fix64? CrateWithinReach(Match match, TankState me)
		{
			if (!me.Grounded) return null;
			var reach = Fix64.FromInt(Match.MoveRangeOf(me)) - me.MovedThisTurn;
			Fix64? best = null; var bestReach = Fix64.MaxValue;
			foreach (var crate in match.Crates)
			{
				var dx = crate.Position.X - me.Position.X;
				var ax = Fix64.Abs(dx);
				// ax >= bestReach skips crates no nearer than the one found; equal distances keep
				// the earlier crate.
				if (ax > reach || ax >= bestReach) continue;
				// Only a crate nearer than any found so far reaches this check, so standing on a
				// crate returns null even if another was found.
				if (ax < Fix64.FromInt(4)) return null; // the tank is already on it
				var drive = DriveEstimate(match, me, dx > Fix64.Zero ? 1 : -1, ax);
				// The drive must end within 6 units of the crate; a wall or drop short of it
				// disqualifies the crate.
				if (!drive.plausible || Fix64.Abs(drive.x - crate.Position.X) > Fix64.FromInt(6)) continue;
				var surface = match.Terrain.SurfaceBelow(TerrainMap.ToPixel(crate.Position.X), TerrainMap.ToPixel(crate.Position.Y));
				var footY = TerrainMap.ToWorld(drive.feet) + Fix64.FromInt(SelfDangerPerUnit);
				// The drive's feet must be within 16 units of the crate's ground height, so a
				// crate on a ledge above or below the drive path is skipped.
				if (surface < 0 || Fix64.Abs(footY - TerrainMap.ToWorld(surface + 1)) >= Fix64.FromInt(16)) continue;
				best = crate.Position.X; bestReach = ax;
			}
			return best;
		}

		// Move targets toward crates with their score bonus: a reachable crate on its own, else a
		// full-range drive toward each crate within twice the move range.
		private static IEnumerable<(Fix64 x, Fix64 bonus)> CrateSpots(Match match, TankState me, int range)
		{
			if (CrateWithinReach(match, me) is { } w) { yield return (w, CrateBonus); yield break; }
			foreach (var crate in match.Crates)
			{
				var dx = crate.Position.X - me.Position.X;
				// Crates within 2 units are skipped; the reach test above handles ones close
				// enough to stand on.
				if (Fix64.Abs(dx) > Fix64.FromInt(range * 2) || Fix64.Abs(dx) < Fix64.FromInt(2)) continue;
				// The drive always uses the full range toward the crate, so it can overshoot a
				// crate closer than range. Such crates were already handled by CrateWithinReach.
				var drive = DriveEstimate(match, me, dx > Fix64.Zero ? 1 : -1, Fix64.FromInt(range));
				var x = drive.x;
				if (!drive.plausible || Fix64.Abs(x - me.Position.X) <= Fix64.FromInt(4)) continue;
				yield return (x, CrateTowardsBonus);
			}
		}

		// The reachable crate's x if picking it up is worth it: always with no target, otherwise when
		// the crate spot (with its bonus) beats shooting from here by the move margin. Null: no pickup.
		public static Fix64? CrateWorthIt(Match match, TankState me)
		{
			var crate = CrateWithinReach(match, me);
			if (crate is not { } x) return null;
			var target = BestTargetByPriority(match, me, ShotKind.Shot1);
			if (target == null) return crate;
			var y = TerrainMap.ToPixel(me.Position.Y);
			var dz0 = DriveEstimate(match, me, x > me.Position.X ? 1 : -1, Fix64.Abs(x - me.Position.X));
			var dz = dz0.feet;
			if (!dz0.plausible) return null;
			var shootNow = PositionScore(match, me, target, me.Position.X, y, y, Fix64.Zero);
			// Needs a gain of more than 10 plus the 60 crate bonus against shooting from here.
			return PositionScore(match, me, target, x, dz, y, Fix64.Abs(x - me.Position.X)) - CrateBonus < shootNow - MoveGainNeeded ? crate : null;
		}

		// A teleport to the nearest crate closer than CrateTeleportRange with a free landing spot —
		// only when no crate can be driven to.
		private static FixVec2? CrateTeleport(Match match, TankState me)
		{
			if (CrateWithinReach(match, me) != null) return null; // take the drive, not the charge
			FixVec2? where = null; var far = Fix64.FromInt(CrateTeleportRange);
			foreach (var crate in match.Crates)
			{
				var dx = Fix64.Abs(crate.Position.X - me.Position.X);
				// far shrinks to each accepted crate's distance, so the nearest crate with a free
				// landing wins; ties keep the first.
				if (dx >= far) continue;
				// Like the stored target, this is an integer position with feet 12 below the
				// crate. The landing TeleportSpot returns is only checked for null.
				var x = crate.Position.X.FloorToInt(); var feet = crate.Position.Y.FloorToInt() + SelfDangerPerUnit;
				var landing = match.TeleportSpot(x, feet, me);
				if (landing == null) continue;
				where = new FixVec2(Fix64.FromInt(x), Fix64.FromInt(feet)); far = dx;
			}
			return where;
		}

		// A teleport spot to shoot from: fifteen columns spread across the map, skipping those within
		// 120 of a live enemy, keeping the one whose best shot scores below the given reach.
		private static FixVec2? TeleportForShot(Match match, TankState me, TankState target, ShotKind shot, Fix64 reach)
		{
			FixVec2? where = null; var bestFallback = reach;
			var columngap = TerrainMap.ToWorld(match.Terrain.Width);
			for (int i = 1; i < 16; i++)
			{
				// i = 1..15 of 16 splits the map width evenly, leaving out both edges.
				int col = (columngap * Fix64.FromInt(i) / Fix64.FromInt(16)).FloorToInt();
				// The search starts from the top row, so TeleportSpot presumably drops to the
				// surface; the plan stores that top-row point, not the landing.
				var landing = match.TeleportSpot(col, TerrainMap.ToWorld(match.Terrain.Height - 1).FloorToInt(), me);
				if (landing == null) continue;
				// a spot right by a live enemy is no sanctuary
				bool threatened = false;
				foreach (var t in match.Tanks) if (t.Alive && t.Team != me.Team && Fix64.Abs(t.Position.X - landing.Value.X) < Fix64.FromInt(120)) { threatened = true; }
				if (threatened) continue;
				var spot = new FixVec2(landing.Value.X, landing.Value.Y + Fix64.FromInt(SelfDangerPerUnit));
				int facing = target.Position.X >= landing.Value.X ? 1 : -1;
				var result = Search(match, me, target, spot, facing, 8, 10, shot);
				// The spot must beat reach (the splash size), or none is returned.
				if (result.fallback < bestFallback) { bestFallback = result.fallback; where = new FixVec2(Fix64.FromInt(col), TerrainMap.ToWorld(match.Terrain.Height - 1)); }
			}
			return where;
		}

		// A candidate spot's score: the best coarse shot from there, plus the move cost, minus height
		// and cover bonuses, plus the danger of standing near enemies; in sudden death, low ground near
		// the water costs extra.
		private static Fix64 PositionScore(Match match, TankState me, TankState target, Fix64 x, int feet, int startFeet, Fix64 moved)
		{
			var place = new FixVec2(x, TerrainMap.ToWorld(feet) + Fix64.FromInt(SelfDangerPerUnit));
			var facing = target.Position.X >= x ? 1 : -1;
			var score = Search(match, me, target, place, facing, 8, 10).fallback;
			// Sudden death halves the move cost, making repositions cheaper.
			score += match.SuddenDeath ? moved * CostPerUnitMoved / Fix64.FromInt(2) : moved * CostPerUnitMoved;
			// feet grows upward, so a positive difference means higher ground and lowers the
			// score.
			score -= Fix64.FromInt(feet - startFeet) * HeightBonusPerPixel; // higher ground, everything else equal
			if (HasCover(match, TerrainMap.ToPixel(x), feet, facing)) score -= CoverBonus;
			var selfSafe = SelfSafeDistance(me, ShotKind.Shot1);
			foreach (var foe in match.Tanks) if (foe.Alive && foe.Team != me.Team) score += SelfDanger(foe.Center, place, selfSafe) * Fix64.FromInt(2);
			if (match.SuddenDeath)
			{
				score -= Fix64.FromInt(feet - startFeet) * Fix64.FromInt(4);
				int dryness = feet - match.WaterLevelPixel;
				// In sudden death, each pixel below 120 above the water adds 6, so standing right
				// at the water costs 720.
				if (dryness < 120) score += Fix64.FromInt(120 - dryness) * Fix64.FromInt(6);
			}
			return score;
		}

		// a ridge 12-40px out in the firing direction, more than 56px above the feet
		private static bool HasCover(Match match, int px, int feet, int facing)
		{
			for (int dx = SelfDangerPerUnit; dx <= 40; dx += 4)
				if (match.Terrain.TopSurface(px + dx * facing) > feet + 48 + 8) return true;
			return false;
		}

		// Terrain-only estimate of a drive: where the tank ends up (x, feet) and whether that is a
		// plausible place to stand (above the water line and not in a pool). Stops at a wall, at a
		// fall deeper than a step, or fails near the map edges, over no ground, or in a pool.
		private static (Fix64 x, int feet, bool plausible) DriveEstimate(Match match, TankState me, int dir, Fix64 distance)
		{
			var terrain = match.Terrain;
			int px = TerrainMap.ToPixel(me.Position.X), feet = TerrainMap.ToPixel(me.Position.Y);
			for (int i = 0, n = TerrainMap.ToPixel(distance); i < n; i++)
			{
				int nx = px + dir;
				// The 20 px margins at each map edge make a drive there implausible rather than
				// clamped.
				if (nx < 20 || nx >= terrain.Width - 20) return (Fix64.Zero, 0, false);
				// A step is blocked when the pixel just above one climb is solid.
				if (terrain.IsSolid(nx, feet + ClimbPixels + 1)) break;    // wall higher than one step's climb
				int next = terrain.SurfaceBelow(nx, feet + ClimbPixels);
				if (next < 0) return (Fix64.Zero, 0, false);              // no ground to roll down to
				px = nx;
				// a small rise or fall is a step; a deeper fall ends the drive here
				if (next + 1 >= feet - 4) feet = next + 1; else { feet = next + 1; break; }
				if (terrain.IsPool(px, feet)) return (Fix64.Zero, 0, false);
			}
			// Plausible means more than 30 above the water and not in a pool at the feet or 2
			// above.
			bool elevated = feet > match.WaterLevelPixel + 30 && !terrain.IsPool(px, feet) && !terrain.IsPool(px, feet + 2);
			return (TerrainMap.ToWorld(px), feet, elevated);
		}

		// blast reach of the shot plus a margin
		private static Fix64 SelfSafeDistance(TankState me, ShotKind shot)
			=> Fix64.FromInt(me.Definition.GetShot(shot).Radius * (1000 + me.Stats.BlastRadius) / 1000 * 5 / 4 + SelfDangerPerUnit + 8);

		// penalty for a point closer than selfSafe to the center, growing with the overlap
		private static Fix64 SelfDanger(FixVec2 point, FixVec2 center, Fix64 selfSafe) => point - center is { Length: var d } && d < selfSafe ? (selfSafe - d) * Fix64.FromInt(SelfDangerPerUnit) : Fix64.Zero;

		// a shot's score: a direct enemy hit scores only its self-danger, a teammate hit is ruled out;
		// a ground hit scores its distance to the target plus self-danger and friend penalties;
		// anything else scores as a miss
		private static Fix64 Score(Match match, TankState me, TankState target, Impact impact, FixVec2 center, Fix64 friendSafe, Fix64 selfSafe)
		{
			Fix64 score;
			switch (impact.Kind)
			{
				case ImpactKind.Tank:
					if (match.Tanks[impact.TankIndex].Team != me.Team) return SelfDanger(impact.Point, center, selfSafe);
					// The teammate score (100000) sits above the miss score (50000), so any miss
					// beats hitting a teammate.
					return Fix64.FromInt(100000); // never shoot a teammate
				case ImpactKind.Terrain:
				{
					score = (impact.Point - target.Center).Length;
					score += SelfDanger(impact.Point, center, selfSafe);
					foreach (var friend in match.Tanks)
						if (friend.Alive && friend.Team == me.Team && friend.Index != me.Index && (impact.Point - friend.Center).Length < friendSafe) score += Fix64.FromInt(5000);
					return score;
				}
				default:
					return Fix64.FromInt(50000);
			}
		}

		// team repair when two or more teammates are below 60% hp, else a repair when below 75%
		private static MatchInput? ChooseItem(Match match, TankState me)
		{
			int hurt = 0;
			foreach (var m in match.Tanks) if (m.Alive && m.Team == me.Team && m.Hp * 5 < m.MaxHp * 3) hurt++;
			// Charges[1] is the team item and Charges[0] the single repair; 60% and 75% are tested
			// with integer cross-multiplication.
			if (hurt >= 2 && me.Charges[1] > 0) return MatchInput.TeamRepair(0, me.Index);
			if (me.Hp * 4 < me.MaxHp * 3 && me.Charges[0] > 0) return MatchInput.Repair(0, me.Index);
			return null;
		}

		// A cost to hit a specific enemy: fewer shots to kill is better; finish a wounded tank; hit the closest-priority one first
		private static Fix64 TargetCost(Match match, TankState me, TankState target, ShotKind kind, (int nextTank, int aliveCount) turn)
		{
			// Negative values are clamped so overkill or drained shields cannot lower the total.
			int hp = System.Math.Max(0, target.Hp) + System.Math.Max(0, target.ShieldHp) + System.Math.Max(0, target.CrateShield); // shields count as hit points
			// For example, a full-hp target costs 45 and one at half hp costs 22.5, plus shields.
			var cost = Fix64.FromRatio(hp, System.Math.Max(1, target.MaxHp)) * Fix64.FromInt(HpShareCost);
			var shot = me.Definition.GetShot(kind);
			// Total damage across all projectiles, with the bonus in thousandths.
			int perShot = shot.Damage * shot.Count * (1000 + me.Stats.DamageBonus) / 1000;
			if (hp <= perShot) cost -= Fix64.FromInt(FinishBonus);  // can finish this turn
			else if (hp <= 2 * perShot) cost -= Fix64.FromInt(TwoShotsBonus);
			// more threatening tanks first, within a bounded range
			cost += Fix64.FromInt(Clamp((AverageThreat - Threat(target)) / ThreatPerPoint, -ThreatCap, ThreatCap));
			// revenge: someone just hit me
			if (me.LastHitBy == target.Index && match.TurnNumber - me.LastHitTurn <= System.Math.Max(2, turn.aliveCount)) cost -= Fix64.FromInt(RevengeBonus);
			if (target.Index == turn.nextTank) cost -= Fix64.FromInt(NextToActBonus); // they'll be shooting at me soon
			if (match.InDome(target)) cost += Fix64.FromInt(DomedCost); // a tank in its dome is out of reach
			// a target standing near a live teammate is much less attractive
			var friendSafe = SafeDistance(me, kind) + Fix64.FromInt(NextToActBonus);
			foreach (var ally in match.Tanks)
				if (ally.Alive && ally.Team == me.Team && ally.Index != me.Index && (ally.Center - target.Center).Length < friendSafe)
				{ cost += Fix64.FromInt(FriendNearCost); break; }
			// One cost unit per 40 units of horizontal distance.
			cost += Fix64.Abs(target.Position.X - me.Position.X) / Fix64.FromInt(40);    // closer enemies first
			cost += Fix64.FromInt(TargetNoise(match, me, target));               // skill-scaled wobble
			return cost;
		}

		// damage output per delay, plus a flat bonus for fast/split second shots and the healing wave
		private static int Threat(TankState t)
		{
			var d = t.Definition;
			// Damage per 1000 units of delay; Max(1, …) guards against a zero delay.
			int output = d.Shot1.Damage * d.Shot1.Count * (1000 + t.Stats.DamageBonus) / 1000 * 1000 / System.Math.Max(1, d.BaseDelay);
			if (d.Shot2.Trait == ShotTrait.Fast || d.Shot2.Trait == ShotTrait.Split || d.Special.Effect == SpecialKind.HealingWave) output += SupportThreat;
			return output;
		}

		// deterministic per-turn, per-shooter, per-target wobble: skilled bots spread their
		// choices a little, weaker bots more
		private static int TargetNoise(Match match, TankState me, TankState target)
		{
			int spread = 6 + (100 - Clamp(me.BotSkill, 0, 100)) / 2;
			// Mixes the seed, turn number, shooter index and target index so the wobble stays the
			// same within one turn for the same pair; a replay with the same seed picks the same
			// targets.
			ulong h = match.Settings.Seed ^ (uint)match.TurnNumber * 0x9E3779B97F4A7C15UL ^ (uint)me.Index * 0xC2B2AE3D27D4EB4FUL ^ (uint)target.Index * 0x165667B19E3779F9UL;
			// A 64-bit avalanche finaliser: every input bit spreads across the whole hash, so
			// neighbouring indices or turns give unrelated wobbles.
			h = (h ^ (h >> 30)) * 0xBF58476D1CE4E5B9UL; h = (h ^ (h >> 27)) * 0x94D049BB133111EBUL; h ^= h >> 31;
			// Maps into [-spread, spread]. At skill 100, spread is 6 and the result is one of 13
			// values; at skill 0, spread is 56, which can outweigh the revenge and next-to-act
			// bonuses.
			return (int)(h % (ulong)(2 * spread + 1)) - spread;
		}

		// the enemy that moves next (lowest delay; ties go to the lower index) and how many are left alive
		private static (int nextTank, int aliveCount) TurnInfo(Match match, TankState me)
		{
			int next = -1, alive = 0;
			foreach (var t in match.Tanks)
			{
				if (!t.Alive) continue;
				alive++;
				if (t.Team == me.Team) continue;
				// A strict < leaves ties with the earlier (lower) index, since tanks are visited
				// in order.
				if (next < 0 || t.Delay < match.Tanks[next].Delay) next = t.Index;
			}
			return (next, alive);
		}

		private static List<TankState> Candidates(Match match, TankState me, ShotKind kind, int count)
		{
			// while any living enemy is outside its dome, domed enemies are not candidates
			bool anyNotDomed = false;
			// Domed enemies drop out only while some other living enemy is undomed; if every enemy
			// is domed they all stay candidates, so Decide still gets a target and takes its pass
			// branch.
			foreach (var t in match.Tanks) if (t.Alive && t.Team != me.Team && !match.InDome(t)) anyNotDomed = true;
			var scored = new List<(TankState t, Fix64 cost)>();
			var turn = TurnInfo(match, me);
			foreach (var t in match.Tanks)
				if (t.Alive && t.Team != me.Team && (!anyNotDomed || !match.InDome(t))) scored.Add((t, TargetCost(match, me, t, kind, turn)));
			// Ties in cost fall back to tank index. That keeps the order deterministic, whatever
			// order List.Sort would otherwise leave equal entries in.
			scored.Sort((a, b) => a.cost < b.cost ? -1 : a.cost > b.cost ? 1 : a.t.Index.CompareTo(b.t.Index));
			var list = new List<TankState>();
			for (int i = 0; i < scored.Count && i < count; i++) list.Add(scored[i].t);
			return list;
		}

		// Live enemies in TargetCost order (cheapest first, index on ties).
		public static List<int> TargetOrder(Match match, int tankIndex, ShotKind kind)
		{
			var order = new List<int>();
			foreach (var t in Candidates(match, match.Tanks[tankIndex], kind, int.MaxValue)) order.Add(t.Index);
			return order;
		}

		private static TankState BestTargetByPriority(Match match, TankState me, ShotKind kind)
		{
			var c = Candidates(match, me, kind, 1);
			return c.Count > 0 ? c[0] : null;
		}

		private static int Clamp(int v, int min, int max) => v < min ? min : (v > max ? max : v);
	}
}
