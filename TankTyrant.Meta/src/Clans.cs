using System;
using TankTyrant.Sim.Match;

namespace TankTyrant.Meta
{
    // Clan limits and the per-member credit bonus.
    public static class Clans
    {
        public const int MaxMembers = 100;
        public const long FoundingCredits = 100000;

        // Credit bonus in permille: one per member, capped at MaxMembers.
        public static int CreditBonus(int members) => Math.Max(0, Math.Min(MaxMembers, members));
    }

    // Lifetime counters of what the clan's members achieved together.
    [Serializable]
    public sealed class ClanTogether
    {
        public long matches, wins, damage, healing, credits, kills;
        public long dailies;
        public long hardWins, feats;
        public long tyriumUnits;
    }
}
