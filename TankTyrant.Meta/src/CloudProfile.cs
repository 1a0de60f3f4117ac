using System.Collections.Generic;

namespace TankTyrant.Meta;

/// <summary>
/// The profile the cloud remembers and the profile this device decides for itself.
///
/// Some of a profile is a fact about an identity: what was earned, bought, fought, the tanks, the
/// clan. Some of it is a fact about a <i>machine</i>: its secret, its pending tickets and
/// operations, its view of the balance and of the cloud's version. <see cref="StripForCloud"/>
/// clears the machine's part from a copy about to be sent, and <see cref="DeviceFields"/> carries
/// that part across a sync so it stays local.
/// </summary>
public static class CloudProfile
{
    /// <summary>Erases what belongs to this device from a copy about to be sent.</summary>
    public static void StripForCloud(PlayerProfile copy)
    {
        // The server secret and pending tickets must never leave this device inside the profile.
        copy.ServerSecret = null;
        copy.PendingTicket = null;
        copy.PendingProof = null;
        // Cleared to an empty string here, while the secret, ticket and proof are set to null.
        copy.LeftMatch = "";
        copy.PendingTyrium = 0;

        // The spendable balance and its fraction are owned by the server.
        copy.Tyrium = 0;
        copy.TyriumFraction = 0;

        // Which device is inside a match is decided by the cloud, not by the copy saved last.
        copy.MatchUnderway = -1;

        // This device's own record of which copy the cloud last accepted.
        copy.CloudVersion = 0;
        copy.CloudDirty = false;

        // What this machine still has queued and what it was last told.
        copy.PendingOps = new List<ProgressOp>();
        copy.PendingBatch = "";
        copy.PendingBatchCount = 0;
        copy.AuthorityLast = "";
    }

    /// <summary>
    /// Whether a loaded profile has any match progress at all; a profile without it is treated
    /// as empty.
    /// </summary>
    public static bool HasProgress(PlayerProfile p) => p.MatchesPlayed > 0 || p.CountedMatches > 0;

    /// <summary>Every machine-side field a profile carries, kept across a sync by
    /// <see cref="From"/> and <see cref="Restore"/>.</summary>
    public sealed class DeviceFields
    {
        private string _playerId;
        private string _secret;
        private string _ticket;
        private string _proof;
        private string _leftMatch;
        private long _pendingTyrium;
        private long _tyrium;
        private long _cloudVersion;
        private int _fraction;
        private int _matchUnderway;
        private bool _cloudDirty;
        /// <summary>
        /// Holds the same list object as the profile, with no copy; Restore hands that object back.
        /// </summary>
        private List<ProgressOp> _ops;
        private string _batch;
        private string _authority;
        private int _batchCount;

        public static DeviceFields From(PlayerProfile p) => new()
        {
            _playerId = p.ServerPlayerId, _secret = p.ServerSecret,
            _ticket = p.PendingTicket, _proof = p.PendingProof, _leftMatch = p.LeftMatch, _pendingTyrium = p.PendingTyrium,
            _tyrium = p.Tyrium, _fraction = p.TyriumFraction, _matchUnderway = p.MatchUnderway,
            _cloudVersion = p.CloudVersion, _cloudDirty = p.CloudDirty,
            _ops = p.PendingOps, _batch = p.PendingBatch, _batchCount = p.PendingBatchCount,
            _authority = p.AuthorityLast
        };

        public void Restore(PlayerProfile p)
        {
            // Restores the player id too, though StripForCloud does not clear it.
            p.ServerPlayerId = _playerId;
            p.ServerSecret = _secret;
            p.PendingTicket = _ticket;
            p.PendingProof = _proof;
            p.LeftMatch = _leftMatch;
            p.PendingTyrium = _pendingTyrium;

            // What this device had already seen and settled.
            p.Tyrium = _tyrium;
            p.TyriumFraction = _fraction;
            p.MatchUnderway = _matchUnderway;
            p.CloudVersion = _cloudVersion;
            p.CloudDirty = _cloudDirty;

            // What is still unsent and the last answer, kept across the merge.
            p.PendingOps = _ops ?? new List<ProgressOp>();
            p.PendingBatch = _batch ?? "";
            p.PendingBatchCount = _batchCount;
            p.AuthorityLast = _authority ?? "";
        }
    }
}
