using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TankTyrant.Presentation.Game;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Stats;
using TankTyrant.Sim.Terrain;
using UnityEngine;
using Xunit;

namespace TankTyrant.Tests
{
    /// <summary>The match's world: MatchController begun on a shipped map, run frame by frame.</summary>
    public partial class PresentationTests
    {
        [Fact]
        public void MatchVsBotsOnAShippedMapPlaysToAWinnerAndTheTerrainViewShowsItsCraters()
        {
            MapKit kit = MapKit.Load(MapKit.Pick(7));
            var settings = new MatchSettings { Seed = 7 };
            settings.Map.Mask = kit.Mask;
            settings.Map.PoolMask = kit.Pools;
            settings.Map.MapId = kit.Id;
            settings.Map.StartWater = kit.Settings.simWater;
            settings.Players.Add(new PlayerSlot { Team = 0, TankId = "starter", Name = "You", Stats = new StatBlock() });
            settings.Players.Add(new PlayerSlot { Team = 1, TankId = "hammer", IsBot = true, BotSkill = 95, Stats = new StatBlock() });

            var controller = new GameObject("Match").AddComponent<MatchController>();
            Match finished = null;
            controller.Finished = (match, local) => finished = match;
            var blasts = new List<Vector2>();
            controller.SimEvent += e => { if (e.Kind == MatchEventKind.Explosion) blasts.Add(FixConvert.ToVector2(e.Point)); };
            controller.Begin(settings, localTeam: 0);
            var terrain = (TerrainView)typeof(MatchController)
                .GetField("_terrain", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(controller);
            var carved = new List<PixelRect>();
            Assert.Equal(0, controller.LocalTankIndex);

            // A tenth of a second a frame: six ticks; the idle player's turns run out on their clock.
            for (int frame = 0; frame < 40000 && finished == null; frame++)
            {
                EngineHost.Frame(0.1f);
                carved.AddRange(terrain.ChangedAreas);
            }

            Assert.Same(controller.CurrentMatch, finished);
            Assert.True(finished.WinnerTeam >= 0);
            Assert.NotEmpty(blasts);
            // Some blast's crater came back to the view as a changed area around its column.
            Assert.Contains(blasts, b => carved.Any(r => r.XMin <= b.x * 2f + 1f && b.x * 2f - 1f <= r.XMax));
            Object.Destroy(controller.gameObject);
            EngineHost.Frame(0.1f);
        }
    }
}
