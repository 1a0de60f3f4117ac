/*
 * Advances a fired shell through fixed-point time and finds what it strikes. Acceleration builds
 * the wind-plus-gravity vector. Step rescales that vector for the shell through ShellAcceleration
 * and for its height through SimConstants.WindAtHeight, then moves velocity and position. Trace
 * samples the segment between the old and new positions about one pixel at a time, and Simulate
 * repeats Step until the result is anything other than None. Simulate takes the Projectile by
 * value, so the caller's shell is left unchanged.
 */
using System.Collections.Generic;
using TankTyrant.Sim.Math;
using TankTyrant.Sim.Terrain;

namespace TankTyrant.Sim.Ballistics
{
    public static class BallisticsSolver
    {
        /// <summary>Ticks during which a shell cannot hit the tank that fired it.</summary>
        public const int OwnerGraceTicks = 12;

        /// <summary>
        /// Power is clamped to 0–100 and scales MaxLaunchSpeed as power/100, so power 50 launches
        /// at half the top speed along aim.
        /// </summary>
        public static FixVec2 LaunchVelocity(Angle aim, int power)
        {
            if (power < 0) power = 0;
            if (power > 100) power = 100;
            return FixVec2.FromAngle(aim, SimConstants.MaxLaunchSpeed * power / 100);
        }

        /// <summary>Applies the shell's own gravity scale (a separate one while diving), capping the resulting lift.</summary>
        public static FixVec2 ShellAcceleration(in Projectile p, FixVec2 acceleration)
        {
            // The dive scale applies only while a dive scale is set and the shell is falling
            // (negative Y velocity). Otherwise the shell's own scale applies, and 0 or less means
            // the normal 1000.
            int gravityPermille = p.DiveGravityPermille > 0 && p.Velocity.Y < Fix64.Zero ? p.DiveGravityPermille
                : p.GravityPermille > 0 ? p.GravityPermille : 1000;
            if (gravityPermille == 1000)
                return acceleration;
            // Adds back (1000 − permille)/1000 of gravity as an upward push. With the −Gravity
            // that Acceleration supplies, the net vertical pull becomes permille/1000 of Gravity:
            // 600 leaves 0.6·Gravity.
            FixVec2 adjusted = acceleration
                + new FixVec2(Fix64.Zero, SimConstants.Gravity * Fix64.FromRatio(1000 - gravityPermille, 1000));
            // The net Y is never above −Gravity/4. For example, permille 100 with no wind would
            // give −0.1·Gravity, but it is capped at −0.25·Gravity, so every shell still comes
            // down.
            Fix64 maxLift = -SimConstants.Gravity / Fix64.FromInt(4);
            return adjusted.Y > maxLift ? new FixVec2(adjusted.X, maxLift) : adjusted;
        }

        /// <summary>
        /// Wind pushes by WindAccelerationPerPoint per strength point along windDirection, and
        /// gravity is subtracted from Y, so positive Y points up.
        /// </summary>
        public static FixVec2 Acceleration(int windStrength, Angle windDirection)
        {
            FixVec2 wind = FixVec2.FromAngle(windDirection, SimConstants.WindAccelerationPerPoint * windStrength);
            return new FixVec2(wind.X, wind.Y - SimConstants.Gravity);
        }

        public static Impact Step(ref Projectile p, FixVec2 acceleration, TerrainMap map, IReadOnlyList<HitCircle> tanks, int waterLevelPixel)
        {
            FixVec2 from = p.Position;
            acceleration = ShellAcceleration(in p, acceleration);
            // Only the horizontal part is scaled by height, using the position before this move.
            // Gravity and the wind's vertical part stay unscaled.
            acceleration = new FixVec2(acceleration.X * SimConstants.WindAtHeight(p.Position.Y), acceleration.Y);
            // Velocity is updated before it moves the shell, so each step's displacement already
            // includes this tick's acceleration.
            p.Velocity += acceleration * SimConstants.Dt;
            FixVec2 to = from + p.Velocity * SimConstants.Dt;
            p.AgeTicks++;
            // For the first 12 ticks the firing tank's index is excluded. From age 13 the value −1
            // matches no tank index.
            int ignoreTank = p.AgeTicks > OwnerGraceTicks ? -1 : p.OwnerTank;
            Impact impact = Trace(from, to, map, tanks, ignoreTank, waterLevelPixel, map.Width);
            // On a hit, the shell stops at the first contact sample rather than at the full step
            // end.
            p.Position = impact.Kind == ImpactKind.None ? to : impact.Point;
            // Every Step increments AgeTicks, so a shell with no hit ends as TimedOut at age 3600.
            // This is what guarantees that Simulate's loop ends.
            if (impact.Kind == ImpactKind.None && p.AgeTicks >= 3600)
                impact = new Impact { Kind = ImpactKind.TimedOut, Point = to, TankIndex = -1 };
            return impact;
        }

        public static Impact Trace(FixVec2 from, FixVec2 to, TerrainMap map, IReadOnlyList<HitCircle> tanks, int ignoreTank, int waterLevelPixel)
            => Trace(from, to, map, tanks, ignoreTank, waterLevelPixel, map.Width);

        /// <summary>
        /// Each sample tests bounds, then tanks, then solid terrain, then water, then pools, and
        /// the first match wins. A tank that overlaps the ground is therefore hit before the
        /// terrain. Only the left and right edges and a negative pixel Y end the shell as out of
        /// bounds.
        /// </summary>
        private static Impact Trace(FixVec2 from, FixVec2 to, TerrainMap map, IReadOnlyList<HitCircle> tanks, int ignoreTank, int waterLevelPixel, int mapWidth)
        {
            FixVec2 delta = to - from;
            // The sample count is the larger pixel span on either axis, with a minimum of 1. From
            // pixel (10,50) to (13,45) gives 5 samples at fractions 1/5 through 5/5. The starting
            // point itself is never tested.
            int steps = System.Math.Max(System.Math.Max(
                System.Math.Abs(TerrainMap.ToPixel(to.X) - TerrainMap.ToPixel(from.X)),
                System.Math.Abs(TerrainMap.ToPixel(to.Y) - TerrainMap.ToPixel(from.Y))), 1);
            // A HitCircleGrid is searched only in the column of the sample's pixel X, while any
            // other list is scanned in full. Both paths compare ignoreTank against the list index.
            var grid = tanks as HitCircleGrid;
            for (int step = 1; step <= steps; step++)
            {
                FixVec2 point = from + delta * Fix64.FromRatio(step, steps);
                int px = TerrainMap.ToPixel(point.X);
                int py = TerrainMap.ToPixel(point.Y);
                if (px < 0 || px >= mapWidth || py < 0)
                    return new Impact { Kind = ImpactKind.OutOfBounds, Point = point, TankIndex = -1 };

                if (grid != null)
                {
                    List<int> near = grid.Near(px);
                    for (int n = 0; n < near.Count; n++)
                    {
                        int index = near[n];
                        HitCircle circle = grid[index];
                        if (circle.Active && index != ignoreTank
                            && (point - circle.Center).LengthSquared <= circle.Radius * circle.Radius)
                            return new Impact { Kind = ImpactKind.Tank, Point = point, TankIndex = index };
                    }
                }
                else
                {
                    for (int index = 0; index < tanks.Count; index++)
                    {
                        HitCircle circle = tanks[index];
                        if (circle.Active && index != ignoreTank
                            && (point - circle.Center).LengthSquared <= circle.Radius * circle.Radius)
                            return new Impact { Kind = ImpactKind.Tank, Point = point, TankIndex = index };
                    }
                }

                if (map != null && map.IsSolid(px, py))
                    return new Impact { Kind = ImpactKind.Terrain, Point = point, TankIndex = -1 };
                // Water is any sample whose pixel Y is below waterLevelPixel, whatever the terrain
                // there.
                if (py < waterLevelPixel)
                    return new Impact { Kind = ImpactKind.Water, Point = point, TankIndex = -1 };
                if (map != null && map.IsPool(px, py))
                    return new Impact { Kind = ImpactKind.Pool, Point = point, TankIndex = -1 };
            }
            return Impact.None;
        }

        /// <summary>Steps the shell until it hits something, optionally recording its path.</summary>
        public static Impact Simulate(Projectile p, FixVec2 acceleration, TerrainMap map, IReadOnlyList<HitCircle> tanks, int waterLevelPixel, List<FixVec2> path = null)
        {
            // Records the start and every post-step position, so the path has one more point than
            // the steps taken and ends where the shell stopped.
            path?.Add(p.Position);
            Impact impact;
            do
            {
                impact = Step(ref p, acceleration, map, tanks, waterLevelPixel);
                path?.Add(p.Position);
            } while (impact.Kind == ImpactKind.None);
            return impact;
        }
    }
}
