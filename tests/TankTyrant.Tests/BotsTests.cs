/*
 * Checks that bot-only matches replay exactly and that a hurt bot uses its dome. NewMatch builds
 * an all-bot match from a seed, BotDriver fills each step's inputs, and Match.Step consumes them.
 * Play runs the same seed to a winner or 60,000 steps, hashing at each turn change so two runs
 * compare turn by turn.
 */
using System.Collections.Generic;
using TankTyrant.Bots;
using TankTyrant.Sim.Match;
using Xunit;

namespace TankTyrant.Tests
{
    /// <summary>Bots play a match through the same inputs a player sends.</summary>
    public class BotsTests
    {
        private static Match NewMatch(ulong seed, params string[] tanks)
        {
            var settings = new MatchSettings { Seed = seed };
            for (int i = 0; i < tanks.Length; i++)
                settings.Players.Add(new PlayerSlot { Team = i % 2, TankId = tanks[i], IsBot = true, BotSkill = 70 });
            return new Match(settings);
        }

        /// <summary>Plays to the end (or the step limit) and returns the hash taken at each turn change.</summary>
        private static (List<ulong> Hashes, int Winner) Play(ulong seed)
        {
            Match match = NewMatch(seed, "hammer", "viper", "anchor", "tempest");
            var driver = new BotDriver(seed);
            var inputs = new List<MatchInput>();
            var hashes = new List<ulong>();
            int turn = -1;
            for (int step = 0; step < 60000 && match.WinnerTeam == -1; step++)
            {
                // Cleared each step so Step sees only the inputs the driver gives for this step.
                inputs.Clear();
                driver.CollectInputs(match, inputs);
                match.Step(inputs);
                // Turn starts at -1, so the first step always records a hash.
                if (match.TurnNumber != turn)
                {
                    turn = match.TurnNumber;
                    hashes.Add(match.ComputeHash());
                }
            }
            return (hashes, match.WinnerTeam);
        }

        [Fact]
        public void A_bot_match_plays_to_a_winner_and_replays_hash_for_hash()
        {
            var first = Play(5);
            var second = Play(5);
            Assert.InRange(first.Winner, 0, 1);
            Assert.True(first.Hashes.Count > 4);
            Assert.Equal(first.Hashes, second.Hashes);
            Assert.Equal(first.Winner, second.Winner);
        }

        [Fact]
        public void A_hurt_bot_raises_its_dome_once_its_shot_is_in_the_air()
        {
            Match match = NewMatch(9, "starter", "starter");
            TankState active = match.Tanks[match.ActiveTank];
            // A third of its health makes the active tank count as hurt.
            active.Hp = active.MaxHp / 3;
            var driver = new BotDriver(9);
            var inputs = new List<MatchInput>();
            // Stops at the first dome or when turn 1 ends; with no dome, Assert.Single fails.
            while (match.TurnNumber == 1 && match.Domes.Count == 0)
            {
                inputs.Clear();
                driver.CollectInputs(match, inputs);
                match.Step(inputs);
            }
            Assert.Equal(active.Index, Assert.Single(match.Domes).Owner);
            Assert.True(active.HasUsed(AbilityKind.Dome));
        }
    }
}
