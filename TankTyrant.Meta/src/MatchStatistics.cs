using System;
using System.Collections.Generic;
using TankTyrant.Sim.Stats;

namespace TankTyrant.Meta
{
    [Serializable]
    public sealed class ScoreLine
    {
        public string Name, TankId;
        // Account identity behind Name; empty on older records and on bots.
        public string PlayerId = "";
        public int Team, Damage, Healing;
        public bool Alive, You, Bot;
    }

    // One finished battle as shown in the match history.
    [Serializable]
    public sealed class MatchRecord
    {
        public long PlayedAt;
        public bool TrainingGrounds;
        public int PlayersPerTeam, Outcome;
        public const int DesertIdle = 1;   // left on the AFK screen (idle kick)
        public string TankId;
        public int TankRank;
        public MatchRewards.Summary Rewards;
        public int TyriumChoice;
        public string CosmeticFound;
        public int TokenLevel;     // battle-token level saved with the result
        public bool Deserted;      // left the battle
        // 1: left on the AFK screen (the idle kick), not a player choice.
        public int DesertReason;
        /// <summary>
        /// Desertion outranks the outcome. Only DesertReason equal to DesertIdle gives the idle
        /// kick text.
        /// </summary>
        public string OutcomeKey => Deserted ? DesertReason == DesertIdle ? "result.idle_kicked" : "result.deserted"
                                    : Outcome > 0 ? "result.victory" : Outcome < 0 ? "result.defeat" : "result.draw";
        /// <summary>
        /// Holds -1 unless the match was on the training grounds.
        /// </summary>
        public int Difficulty = -1;       // training grounds bots; -1 for others
        // Daily and weekly credit totals.
        public long DailyCredits, WeeklyCredits;
        public List<ScoreLine> Players = new();
        public string CosmeticFound2 = "";
        public string BackdropFound = "";
        public List<string> DailyDone = new();
        public int MayhemPlace, MayhemPlayers;
    }

    // Recent battles, newest first.
    public static class MatchHistory
    {
        public const int Kept = 10;

        /// <summary>
        /// The newest record goes first at index 0. Only the Kept newest records remain, and a null
        /// list is created on first use.
        /// </summary>
        public static void Add(PlayerProfile p, MatchRecord record)
        {
            p.RecentMatches ??= new List<MatchRecord>();
            p.RecentMatches.Insert(0, record);
            while (p.RecentMatches.Count > Kept) p.RecentMatches.RemoveAt(p.RecentMatches.Count - 1);
        }
    }
}
