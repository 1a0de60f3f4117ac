using System;
using System.Collections.Generic;
using TankTyrant.Sim.Tanks;

namespace TankTyrant.Meta
{
    /// <summary>
    /// The claims a match settlement makes: the client sends them with an operation
    /// instead of a whole profile.
    /// </summary>
    [Serializable]
    public sealed class MatchClaims
    {
        public int SetCredit, SetTyrium, ClanBattleRank, Rank;
        public int Place, PaidAs, Damage, Healing;
        public bool Alive;
        public List<string> Titles = new List<string>();
        public List<string> Feats = new List<string>();
        /// <summary>
        /// -1 stands for no tank, so 0 stays a valid tank.
        /// </summary>
        public int Tank = -1; // the deed's tank, -1 for none
    }

    /// <summary>
    /// One progress operation: its id, its kind, and the operation's arguments.
    /// </summary>
    [Serializable]
    public sealed class ProgressOp
    {
        /// <summary>
        /// Strings start empty, not null, so a missing field reads as "".
        /// </summary>
        public string Id = "", Kind = "", A = "", B = "", Ticket = "", Proof = "";
        public long N;
        public int I, J;
        public bool F;
        public long Local;
        public MatchClaims Claims;
        public static ProgressOp Of(string kind) => new ProgressOp { Kind = kind };
    }

    /// <summary>
    /// Everything processing an operation needs from the outside, injected as function
    /// values.
    /// </summary>
    public sealed class ProgressContext
    {
        /// <summary>Whether the operation is processed on the server.</summary>
        public bool Server;

        /// <summary>
        /// Each read makes a new context with its own UtcNow and no functions set.
        /// </summary>
        public static ProgressContext Game => new ProgressContext();
        /// <summary>
        /// UtcNow is captured when the context is built, so one operation sees one time throughout.
        /// </summary>
        public DateTime UtcNow = DateTime.UtcNow;
        public bool Tester;
        public Func<ProgressOp, MatchSettle.Facts> MatchFacts;
        public Func<ProgressOp, bool> MayhemAllowed;
        public Func<ProgressOp, bool> FeatsAllowed;
    }
}
