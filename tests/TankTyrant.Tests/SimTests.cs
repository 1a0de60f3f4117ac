/*
 * Unit tests pin down the simulation's deterministic rules: Fix64 fixed-point arithmetic and
 * flooring, angle wrapping and trigonometry, the seeded Pcg32 generator, crater carving with
 * dirty-rect tracking, wind-free shell flight, and damage modification. Most tests build a real
 * two-player Match through NewMatch, then drive it with TestExplode or PreviewShell and check the
 * terrain, events or hit points.
 */
using System.Collections.Generic;
using TankTyrant.Sim;
using TankTyrant.Sim.Ballistics;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Math;
using TankTyrant.Sim.Stats;
using TankTyrant.Sim.Tanks;
using TankTyrant.Sim.Terrain;
using Xunit;

namespace TankTyrant.Tests
{
    /// <summary>The rules a match rests on: fixed-point numbers, the seeded rng, craters, shells and damage.</summary>
    public class SimTests
    {
        /// <summary>
        /// Builds a two-team match with a fixed seed and crates off, so every test sees the same
        /// terrain and spawns; each player's StatBlock is passed through as given, possibly null.
        /// </summary>
        private static Match NewMatch(StatBlock first = null, StatBlock second = null)
        {
            var settings = new MatchSettings { Seed = 3, NoCrates = true };
            settings.Players.Add(new PlayerSlot { Team = 0, Stats = first });
            settings.Players.Add(new PlayerSlot { Team = 1, Stats = second });
            return new Match(settings);
        }

        [Fact]
        public void Fix64_is_32_32_and_rounds_down_where_the_match_floors()
        {
            Fix64 half = Fix64.FromRatio(1, 2);
            // With 32 fractional bits, one half is stored as 2^31.
            Assert.Equal(1L << 31, half.Raw);
            Assert.Equal(Fix64.FromInt(3), Fix64.FromRatio(3, 2) * Fix64.FromInt(2));
            Assert.Equal(Fix64.FromRatio(7, 2), Fix64.FromInt(7) / Fix64.FromInt(2));
            // -0.5 floors to -1, not 0, so flooring is not truncation toward zero.
            Assert.Equal(-1, (-half).FloorToInt());
            Assert.Equal(3, Fix64.FromRatio(7, 2).FloorToInt());
            // A product's lost bits round toward minus infinity: -2^-32 * 0.5 stays -2^-32.
            Assert.Equal(-1L, (Fix64.FromRatio(-1, 1L << 32) * half).Raw);
            // Pixels are half units, and a point just left of zero is off the map.
            Assert.Equal(-1, TerrainMap.ToPixel(Fix64.FromRatio(-1, 4)));
            // 3.5 world units is pixel 7 because each pixel is half a unit.
            Assert.Equal(7, TerrainMap.ToPixel(Fix64.FromRatio(7, 2)));
            Assert.Equal(500UL, Fix64.IntegerSqrt(250000));
            // A 3-4-5 triangle gives an exact length even with a negative component.
            Assert.Equal(Fix64.FromInt(5), new FixVec2(Fix64.FromInt(3), Fix64.FromInt(-4)).Length);
        }

        [Fact]
        public void Angles_wrap_mirror_and_point_where_trig_says()
        {
            // Degrees wrap into 0..359, so -30 becomes 330.
            Assert.Equal(330, Angle.FromDegrees(-30).Degrees);
            // A horizontal mirror maps a degrees to 180 - a, so 30 becomes 150.
            Assert.Equal(150, Angle.FromDegrees(30).MirrorHorizontal().Degrees);
            // Angles are counted in sixteenths of a degree: 340 + 10 = 350 degrees, which is 5600
            // steps.
            Assert.Equal(16 * 350, (Angle.FromDegrees(340) + Angle.FromDegrees(10)).Steps);
            FixVec2 up = FixVec2.FromAngle(Angle.FromDegrees(90), Fix64.FromInt(10));
            Assert.Equal(Fix64.Zero, up.X);
            Assert.Equal(Fix64.FromInt(10), up.Y);
            // Arguments are y then x: (-28, 28) points down and to the right, which is -45
            // wrapping to 315.
            Assert.Equal(315, Trig.Atan2(Fix64.FromInt(-28), Fix64.FromInt(28)).Degrees);
            Assert.Equal(135, Trig.Atan2(Fix64.FromInt(5), Fix64.FromInt(-5)).Degrees);
        }

        [Fact]
        public void Pcg32_excludes_the_upper_bound_and_gives_min_for_an_empty_range()
        {
            var rng = new Pcg32(42, 3);
            var seen = new HashSet<int>();
            for (int i = 0; i < 2000; i++)
            {
                // The upper bound is exclusive, so -2..3 can yield only the five values -2 to 2;
                // over 2000 draws every one of them must appear.
                int v = rng.NextInt(-2, 3);
                Assert.InRange(v, -2, 2);
                seen.Add(v);
            }
            Assert.Equal(5, seen.Count);
            Assert.Equal(5, rng.NextInt(5, 5));
            // A reversed range also returns its lower bound instead of throwing.
            Assert.Equal(5, rng.NextInt(5, 3));
            Assert.Equal(0, rng.NextInt(0));
            // The same seed and stream repeat; another stream does not.
            var a = new Pcg32(42, 3);
            var b = new Pcg32(42, 3);
            var c = new Pcg32(42, 4);
            Assert.Equal(a.NextInt(1000000), b.NextInt(1000000));
            Assert.NotEqual(a.State, c.State);
        }

        [Fact]
        public void An_explosion_carves_a_crater_twice_its_radius_in_pixels()
        {
            Match match = NewMatch();
            TerrainMap terrain = match.Terrain;
            // Clears the dirty area left by building the map, so the next read covers the blast
            // alone.
            terrain.TakeDirtyRect();
            // The middle of the map lies between the two spawn zones; the blast goes off deep in the ground.
            int x = terrain.Width / 2;
            int y = int.MaxValue;
            // Goes 70 pixels under the lowest surface within 70 columns either side, keeping the
            // blast point inside solid ground.
            for (int dx = -70; dx <= 70; dx++) y = System.Math.Min(y, terrain.TopSurface(x + dx) - 70);
            Assert.True(terrain.IsSolid(x, y));
            match.TestExplode(0, ShotKind.Shot1, new FixVec2(TerrainMap.ToWorld(x), TerrainMap.ToWorld(y)));

            // The radius is in world units; doubling it converts it to pixels.
            int craterPixels = TankCatalog.Get("starter").Shot1.Radius * 2;
            Assert.False(terrain.IsSolid(x, y));
            Assert.False(terrain.IsSolid(x + craterPixels - 1, y));
            Assert.False(terrain.IsSolid(x, y - craterPixels + 1));
            // Two pixels beyond the crater edge must still be solid, which shows the carve stops
            // at its radius.
            Assert.True(terrain.IsSolid(x + craterPixels + 2, y));
            Assert.True(terrain.IsSolid(x, y - craterPixels - 2));
            PixelRect dirty = terrain.TakeDirtyRect();
            Assert.Equal((x - craterPixels, x + craterPixels), (dirty.XMin, dirty.XMax));
            // Taking the dirty rect resets it, so a second read is empty.
            Assert.True(terrain.TakeDirtyRect().IsEmpty);
            // The explosion event reports the radius in world units, which is half the crater size
            // in pixels.
            Assert.Contains(match.Events, e => e.Kind == MatchEventKind.Explosion && e.Amount == craterPixels / 2);
        }

        [Fact]
        public void A_shell_rises_falls_and_lands_further_with_more_power()
        {
            Match match = NewMatch();
            TankState tank = match.Tanks[0];
            // Gravity alone, with no wind, so the result can be checked against
            // LandingWithoutWind.
            var gravityOnly = new FixVec2(Fix64.Zero, -SimConstants.Gravity);
            var landings = new List<FixVec2>();
            foreach (int power in new[] { 40, 60 })
            {
                Projectile shell = match.PreviewShell(0, ShotKind.Shot1, 45, power);
                var path = new List<FixVec2>();
                Impact impact = BallisticsSolver.Simulate(shell, gravityOnly, match.Terrain, match.HitCircles, match.WaterLevelPixel, path);

                Assert.Equal(shell.Position, path[0]);
                Fix64 top = Fix64.Zero;
                foreach (FixVec2 p in path) if (p.Y > top) top = p.Y;
                // The apex lies above both the launch point and the impact point, so the shell
                // really rose and then fell.
                Assert.True(top > shell.Position.Y && top > impact.Point.Y);
                Assert.Equal(ImpactKind.Terrain, impact.Kind);
                Assert.True(match.Terrain.IsSolid(TerrainMap.ToPixel(impact.Point.X), TerrainMap.ToPixel(impact.Point.Y)));
                Assert.Equal(impact.Point, match.LandingWithoutWind(0, ShotKind.Shot1, 45, power));
                landings.Add(impact.Point);
            }
            // Multiplying by Facing makes the gain positive whichever way the tank faces; 60 power
            // must land over 50 units further than 40.
            Assert.True((landings[1].X - landings[0].X) * tank.Facing > Fix64.FromInt(50));
        }

        [Fact]
        public void Damage_goes_through_the_attackers_bonus_the_crit_and_the_targets_armor()
        {
            var attacker = new CombatStats { DamageBonus = 200, CritMultiplier = 1400 };
            var target = new CombatStats { Armor = 300 };
            // 100 × 1.2 for the 200 bonus, × 1.4 for the 1400 crit multiplier, × 0.7 for 300 armor
            // gives 117.6, kept as 117.
            Assert.Equal(117, CombatStats.ModifyDamage(100, attacker, target, true, false));
            // With no attacker and no crit, only armor applies: 100 × 0.7 = 70.
            Assert.Equal(70, CombatStats.ModifyDamage(100, null, target, false, false));

            // In a match: a direct hit is the shot's damage +20 %, then Firepower, then Armor.
            var gunner = new StatBlock();
            gunner[StatId.Firepower] = 250;
            var armored = new StatBlock();
            armored[StatId.Armor] = 500;
            armored[StatId.Stamina] = 100;
            Match match = NewMatch(gunner, armored);
            TankState victim = match.Tanks[1];
            Assert.Equal(700, victim.MaxHp);
            match.TestExplode(0, ShotKind.Shot1, victim.Center, directHitTank: 1);
            // 150 × 12 / 10 = 180 for the direct hit, × 125 / 100 = 225 for Firepower 250, and / 2
            // = 112 for Armor 500, so 588 hit points remain.
            Assert.Equal(700 - 150 * 12 / 10 * 125 / 100 / 2, victim.Hp);
        }
    }
}
