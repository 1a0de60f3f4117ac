/*
 * Account, clan, deletion, class-XP, training and privacy calls to the game server. Each public
 * method sends one request through Send and writes the JSON answer into the PlayerProfile or into
 * static properties. It then reports through its callback, with null for success or an ErrorKey
 * string. Every clan answer that carries full details goes through ApplyClan, which overwrites
 * every clan field at once and saves the profile, so the latest answer replaces the clan view
 * instead of merging into it. RefreshMe is the broad resync, and it forgets the stored credentials
 * when the server answers unauthorized. The static properties hold the last answer seen and are
 * shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TankTyrant.Meta;
using UnityEngine;
using UnityEngine.Networking;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class GameServer
    {
        // --- CLANS ----------------------------------------------------

        [Serializable] sealed class ClanBody { public string name, tag; }
        /// <summary>
        /// Request body for Donate; ticket and proof are filled from the profile's pending pair
        /// only when fromWin is set, and go out null otherwise.
        /// </summary>
        [Serializable] sealed class DonateBody
        {
            public long units;
            public bool fromWin;
            public string ticket, proof;             // only trusted fromWin from a ticket+proof the server issued for this match
        }
        [Serializable] sealed class FlagBody { public string design; }
        /// <summary>
        /// deleteAt is the time string that ParseUtc turns into DeleteAt; an empty or unreadable
        /// value leaves DeleteAt null.
        /// </summary>
        [Serializable] sealed class DeleteResult { public string deleteAt; }

        // Training.

        [Serializable] sealed class TrainingBody { public int targets, seconds; }

        /// <summary>What the server said happened with a training report.</summary>
        [Serializable]
        public sealed class TrainingAnswer
        {
            /// <summary>
            /// TrainingReport hands this answer back as it is; no static or profile state is taken
            /// from it here.
            /// </summary>
            public int targets, credits, counter;
            public List<string> pieces;
            public List<string> owned;
            public bool hero;
            public bool dailyCap, creditsCap;
        }

        /// <summary>
        /// Body for ClanBattleResult, which refuses to send when either string is empty.
        /// </summary>
        [Serializable] sealed class ClanBattleBody { public string ticket, proof; }

        /// <summary>The server result for a rated clan-battle match.</summary>
        [Serializable]
        public sealed class ClanBattleAnswer
        {
            public bool won;
            public int delta;
            public int points;
            public int rank;
        }

        /// <summary>
        /// One invitation in ClanInvites; AnswerInvite removes entries by clanId, so two
        /// invitations from the same clan go together.
        /// </summary>
        [Serializable]
        public sealed class ClanInvite
        {
            public int clanId;
            public string name;
            public string tag;
            public int members;
            public int memberSlots;
            public string from;
        }

        /// <summary>
        /// Answer of the invites endpoint. FetchClanInvites replaces ClanInvites with the list and
        /// rebuilds RequestedClans from the requested ids.
        /// </summary>
        [Serializable]
        sealed class InviteState
        {
            public List<ClanInvite> invites = new List<ClanInvite>();
            public List<int> requested = new List<int>();
        }

        /// <summary>
        /// Items of FetchJoinRequests; the server sends a bare array, so it is wrapped as
        /// {"items":...} before JsonUtility reads it.
        /// </summary>
        [Serializable]
        public sealed class JoinRequest { public string playerId; public string name; }

        [Serializable]
        sealed class JoinRequestList { public List<JoinRequest> items = new List<JoinRequest>(); }

        /// <summary>
        /// Join reads only joined: when it is false the clan id is taken as a pending request,
        /// whatever requested says.
        /// </summary>
        [Serializable]
        sealed class JoinResult { public bool joined; public bool requested; public ClanDetails clan; }

        /// <summary>
        /// InviteToClan turns an empty playerId into null, so a request can go by code alone.
        /// </summary>
        [Serializable]
        sealed class InviteBody { public string playerId, code; }

        /// <summary>
        /// Shared by AnswerInvite, which fills clanId, and AnswerJoinRequest, which fills playerId;
        /// the field a caller leaves unset goes out at its default.
        /// </summary>
        [Serializable]
        sealed class AnswerBody { public int clanId; public string playerId; public bool accept; }

        [Serializable]
        sealed class RoleBody { public string playerId; public int role; }

        [Serializable]
        sealed class KickBody { public string playerId; }

        [Serializable]
        sealed class SettingsBody { public bool acceptsRequests; }

        /// <summary>
        /// Row of ClanMembers; ApplyClan also copies the row count into the profile's ClanMembers
        /// count.
        /// </summary>
        [Serializable]
        public sealed class Member { public string playerId, name; public int role; public long donatedUnits; }

        /// <summary>
        /// Summary row returned by Search, lighter than ClanDetails and never passed to ApplyClan.
        /// </summary>
        [Serializable]
        public sealed class Clan
        {
            public int id;
            public string name, tag;
            public long tyriumUnits;
            public int members, memberSlots;
            public string flag;
            public bool acceptsRequests = true;
        }

        /// <summary>
        /// Full clan view, the only input of ApplyClan; requests becomes ClanRequestCount and
        /// battle becomes ClanBattle.
        /// </summary>
        [Serializable]
        sealed class ClanDetails
        {
            public int id;
            public string name, tag;
            public long tyriumUnits;
            public int memberSlots;
            public long nextSlotPrice;
            public string flag;
            public List<Member> members;
            public ClanTogether together;
            public int requests;
            public ClanBattleStanding battle;
            public bool acceptsRequests = true;
        }

        /// <summary>
        /// Stored whole as ClanBattle; only rank also reaches the profile, clamped by ApplyClan.
        /// </summary>
        [Serializable]
        public sealed class ClanBattleStanding
        {
            public int points, rank, bonus, from, to, battles, wins, season;
            public string seasonEnds;
            public List<ClanBattleLine> last;
            public List<ClanMemberBattles> members;
        }

        [Serializable]
        public sealed class ClanBattleLine { public bool won; public string opponent; public int delta; }

        [Serializable]
        public sealed class ClanMemberBattles { public string playerId; public int battles, wins; }

        /// <summary>
        /// RefreshMe keeps season, place and tag as a text line; the clan name is not kept.
        /// </summary>
        [Serializable]
        sealed class Honour { public int season, place; public string clan, tag; }

        /// <summary>
        /// Wrapper for Search, since the server answers with a bare array that JsonUtility cannot
        /// read at top level.
        /// </summary>
        [Serializable]
        sealed class ClanList { public List<Clan> items; }

        /// <summary>Invitations of the signed-in pilot.</summary>
        public static List<ClanInvite> ClanInvites { get; private set; } = new List<ClanInvite>();

        /// <summary>Clans with a request still waiting on the server — the join button shows it pressed.</summary>
        public static HashSet<int> RequestedClans { get; } = new HashSet<int>();

        /// <summary>
        /// Set by ApplyClan; without a clan it goes back to true.
        /// </summary>
        public static bool ClanAcceptsRequests { get; private set; } = true;
        /// <summary>Membership requests waiting for this clan's leadership.</summary>
        public static int ClanRequestCount { get; private set; }

        /// <summary>The members of the pilot's clan, for the profile screen.</summary>
        public static List<Member> ClanMembers { get; private set; } = new List<Member>();
        /// <summary>
        /// ApplyClan falls back to 10 both when there is no clan and when a clan reports
        /// memberSlots of 0 or less.
        /// </summary>
        public static int ClanSlots { get; private set; } = 10;
        /// <summary>
        /// Only a missing clan restores 250; a clan answer with nextSlotPrice 0 sets 0.
        /// </summary>
        public static long NextSlotPrice { get; private set; } = 250;

        /// <summary>
        /// On success the reply either holds the joined clan, which ApplyClan adopts, or means the
        /// request waits, and the id goes into RequestedClans so the join button shows pressed.
        /// </summary>
        public static void Join(PlayerProfile p, int clanId, Action<string> done)
        {
            Send("POST", "/api/clans/" + clanId + "/join", "{}", p, (ok, json) =>
            {
                if (ok)
                {
                    var reply = JsonUtility.FromJson<JoinResult>(json);
                    if (reply.joined) ApplyClan(p, reply.clan); else RequestedClans.Add(clanId);
                }
                done(ok ? null : ErrorKey(json));
            });
        }

        /// <summary>
        /// The id leaves RequestedClans only when the server confirms the withdrawal; on failure
        /// the button stays pressed.
        /// </summary>
        public static void CancelJoin(PlayerProfile p, int clanId, Action<string> done)
        {
            Send("POST", "/api/clans/" + clanId + "/cancel", "{}", p, (ok, json) =>
            {
                if (ok) RequestedClans.Remove(clanId);
                done(ok ? null : ErrorKey(json));
            });
        }

        /// <summary>
        /// The set is cleared before it is refilled, so a request the server no longer holds
        /// disappears from the client too.
        /// </summary>
        public static void FetchClanInvites(PlayerProfile p, Action<string> done)
        {
            Send("GET", "/api/clans/invites", null, p, (ok, json) =>
            {
                if (ok)
                {
                    var state = JsonUtility.FromJson<InviteState>(json);
                    // A missing list becomes an empty one, so ClanInvites is never left null.
                    ClanInvites = state.invites ?? new List<ClanInvite>();
                    RequestedClans.Clear();
                    foreach (var id in state.requested ?? new List<int>()) RequestedClans.Add(id);
                }
                done(ok ? null : ErrorKey(json));
            });
        }

        public static void AnswerInvite(PlayerProfile p, int clanId, bool accept, Action<string> done)
        {
            Send("POST", "/api/clans/invites/answer", JsonUtility.ToJson(new AnswerBody { clanId = clanId, accept = accept }), p, (ok, json) =>
            {
                ClanInvites.RemoveAll(i => i.clanId == clanId); // gone either way
                // Only an accepted invitation carries clan details to apply; a decline changes
                // nothing beyond the removal above.
                if (ok && accept) ApplyClan(p, JsonUtility.FromJson<JoinResult>(json).clan);
                done(ok ? null : ErrorKey(json));
            });
        }

        /// <summary>
        /// A reply with joined set carries clan details that ApplyClan adopts; otherwise no local
        /// state changes.
        /// </summary>
        public static void InviteToClan(PlayerProfile p, string playerId, string code, Action<string> done)
        {
            Send("POST", "/api/clans/invite", JsonUtility.ToJson(new InviteBody { playerId = string.IsNullOrEmpty(playerId) ? null : playerId, code = code }), p, (ok, json) =>
            {
                if (ok)
                {
                    var reply = JsonUtility.FromJson<JoinResult>(json);
                    if (reply.joined) ApplyClan(p, reply.clan);
                }
                done(ok ? null : ErrorKey(json));
            });
        }

        /// <summary>
        /// The callback gets the list and a null error on success, or a null list and the error key
        /// on failure.
        /// </summary>
        public static void FetchJoinRequests(PlayerProfile p, Action<List<JoinRequest>, string> done)
        {
            Send("GET", "/api/clans/requests", null, p, (ok, json) =>
                done(ok ? JsonUtility.FromJson<JoinRequestList>("{\"items\":" + json + "}").items : null, ok ? null : ErrorKey(json)));
        }

        /// <summary>
        /// The reply is the updated clan, so ApplyClan refreshes the member list and
        /// ClanRequestCount in one step.
        /// </summary>
        public static void AnswerJoinRequest(PlayerProfile p, string playerId, bool accept, Action<string> done)
        {
            Send("POST", "/api/clans/requests/answer", JsonUtility.ToJson(new AnswerBody { playerId = playerId, accept = accept }), p, (ok, json) =>
            {
                if (ok) ApplyClan(p, JsonUtility.FromJson<ClanDetails>(json));
                done(ok ? null : ErrorKey(json));
            });
        }

        /// <summary>
        /// The role is sent as a plain int; the reply is the updated clan and goes through
        /// ApplyClan.
        /// </summary>
        public static void SetClanRole(PlayerProfile p, string playerId, int role, Action<string> done)
        {
            Send("POST", "/api/clans/role", JsonUtility.ToJson(new RoleBody { playerId = playerId, role = role }), p, (ok, json) =>
            {
                if (ok) ApplyClan(p, JsonUtility.FromJson<ClanDetails>(json));
                done(ok ? null : ErrorKey(json));
            });
        }

        /// <summary>
        /// The reply is the clan without the kicked member, adopted through ApplyClan.
        /// </summary>
        public static void KickFromClan(PlayerProfile p, string playerId, Action<string> done)
        {
            Send("POST", "/api/clans/kick", JsonUtility.ToJson(new KickBody { playerId = playerId }), p, (ok, json) =>
            {
                if (ok) ApplyClan(p, JsonUtility.FromJson<ClanDetails>(json));
                done(ok ? null : ErrorKey(json));
            });
        }

        /// <summary>
        /// ClanAcceptsRequests changes only through the reply's ClanDetails, never from the
        /// argument, so a failure leaves the switch where the server has it.
        /// </summary>
        public static void SetClanAcceptsRequests(PlayerProfile p, bool accepts, Action<string> done)
        {
            Send("POST", "/api/clans/settings", JsonUtility.ToJson(new SettingsBody { acceptsRequests = accepts }), p, (ok, json) =>
            {
                if (ok) ApplyClan(p, JsonUtility.FromJson<ClanDetails>(json));
                done(ok ? null : ErrorKey(json));
            });
        }

        // --- ACCOUNTS -------------------------------------------------

        [Serializable] sealed class NameBody { public string name; public bool test; }
        /// <summary>
        /// Credentials answer read by Register and LinkRedeem.
        /// </summary>
        [Serializable] sealed class RegisterResult { public string playerId, secret, name; }

        /// <summary>Who this account currently belongs to (GET /api/me).</summary>
        [Serializable]
        sealed class Me
        {
            /// <summary>
            /// RefreshMe adopts friendCode only when non-empty and pilotNumber only when above
            /// zero, so a sparse answer never wipes a known value.
            /// </summary>
            public string playerId, name, friendCode;
            public int pilotNumber;
            public ClanDetails clan;
            public string warning, deleteAt;   // a warning awaiting acknowledgement; empty when there is nothing to read
            public bool leaveMeAlone, hidden;  // the pilot's own privacy switches, so every device agrees
            public bool incognito;
            public ClassXpRow[] classXp;       // the account's class levels, so another device shows what was earned here
            public Honour[] honours;           // earlier seasons' finishing places
        }

        /// <summary>Refreshes the account's own details, clan and privacy switches.</summary>
        public static void RefreshMe(PlayerProfile p, Action<string> done)
        {
            Send("GET", "/api/me", null, p, (ok, json) =>
            {
                // Worked out first so the unauthorized branch can test it; Run rewrites any 401
                // answer to the unauthorized key.
                string error = ok ? null : ErrorKey(json);
                if (ok)
                {
                    var me = JsonUtility.FromJson<Me>(json);
                    // A founder profile re-sends its flag on every successful refresh; MarkFounder
                    // itself skips when no secret is stored.
                    if (p.Founder)
                    {
                        MarkFounder(p);
                    }
                    if (!string.IsNullOrEmpty(me.friendCode))
                    {
                        p.FriendCode = me.friendCode;
                    }
                    if (me.pilotNumber > 0)
                    {
                        p.PilotNumber = me.pilotNumber;
                    }
                    // A null array keeps the local class levels; any array, even an empty one,
                    // clears them and rebuilds them row by row.
                    if (me.classXp != null)
                    {
                        p.ClassXp.Clear();
                        foreach (var row in me.classXp)
                        {
                            ClassXp.Set(p, row.classId, row.xp);
                        }
                    }
                    // Runs on every successful refresh, so the clan view and the saved profile
                    // follow the server's each time.
                    ApplyClan(p, me.clan);
                    if (me.honours != null)
                    {
                        p.ClanHonours.Clear();
                        foreach (var honour in me.honours)
                        {
                            // Honours are kept as text lines, for example season 3, place 2, tag
                            // ABC becomes 3|2|ABC; the list is cleared first, so old lines never
                            // pile up.
                            p.ClanHonours.Add(string.Format("{0}|{1}|{2}", honour.season, honour.place, honour.tag));
                        }
                    }
                    // An empty warning is stored as null, so a non-null Warning always means there
                    // is something to show.
                    Warning = string.IsNullOrEmpty(me.warning) ? null : me.warning;
                    // Overwritten on every refresh, so a cancellation made on another device
                    // clears it here too.
                    DeleteAt = ParseUtc(me.deleteAt);
                    LeaveMeAlone = me.leaveMeAlone;
                    HideOnline = me.hidden;
                    Incognito = me.incognito;
                }
                else if (error == "unauthorized")
                {
                    // Only the unauthorized key forgets the credentials; offline and other errors
                    // leave the account in place.
                    ForgetAccount(p);
                }
                done(error);
            });
        }

        /// <summary>Sets the founder flag on the server for a founder account.</summary>
        public static void MarkFounder(PlayerProfile p)
        {
            // Guards against a null profile, a non-founder and a missing secret; the request is
            // fire and forget and its answer is ignored.
            if (p == null || !p.Founder || string.IsNullOrEmpty(p.ServerSecret))
            {
                return;
            }
            Send("POST", "/api/keeps/founder", "{}", p, (ok, json) => { });
        }

        // --- DELETION -------------------------------------------------

        /// <summary>When a requested account deletion takes effect; null when none is pending.</summary>
        public static DateTime? DeleteAt { get; private set; }

        /// <summary>
        /// Parses with the invariant culture; a time without an offset is read as UTC, one with an
        /// offset is converted to UTC, and empty or unreadable text gives null.
        /// </summary>
        static DateTime? ParseUtc(string iso)
        {
            DateTime at;
            if (string.IsNullOrEmpty(iso)
                || !DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                                      DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out at))
            {
                return null;
            }
            return at;
        }

        /// <summary>
        /// The typed name goes out in NameBody, with test left false; DeleteAt is set from the
        /// reply, or null when the reply has no readable time.
        /// </summary>
        public static void RequestDelete(PlayerProfile p, string typedName, Action<string> done)
        {
            Send("POST", "/api/players/delete-request", JsonUtility.ToJson(new NameBody { name = typedName }), p, (ok, json) =>
            {
                if (ok) DeleteAt = ParseUtc(JsonUtility.FromJson<DeleteResult>(json)?.deleteAt);
                done(ok ? null : ErrorKey(json));
            });
        }

        /// <summary>
        /// DeleteAt is cleared only after the server confirms, so a failed cancel keeps showing the
        /// pending deletion.
        /// </summary>
        public static void CancelDelete(PlayerProfile p, Action<string> done)
        {
            Send("POST", "/api/players/delete-cancel", "{}", p, (ok, json) =>
            {
                if (ok) DeleteAt = null;
                done(ok ? null : ErrorKey(json));
            });
        }

        /// <summary>
        /// Without credentials there is nothing on the server to delete, so the call reports
        /// success at once; local credentials are left untouched either way.
        /// </summary>
        public static void DeleteAccount(PlayerProfile p, Action<string> done)
        {
            if (!Registered(p))
            {
                done(null);
                return;
            }
            Send("POST", "/api/players/delete", "{}", p, (ok, json) => done(ok ? null : ErrorKey(json)));
        }

        // --- CLASS LEVELS ---------------------------------------------

        [Serializable] sealed class ClassXpRow { public string classId; public int xp; }
        /// <summary>
        /// xp is the class's new total, stored through ClassXp.Set, and gained is this match's
        /// share, passed only to the callback.
        /// </summary>
        [Serializable] sealed class ClassXpAward { public string classId; public int xp, gained; }
        [Serializable] sealed class ClassXpBody { public string ticket; }

        /// <summary>Asks the server for the class XP a ticketed match earned.</summary>
        public static void AwardClassXp(PlayerProfile p, string ticket, Action<string, int, int> done)
        {
            // With no ticket nothing is sent, and the callback gets the same null, 0, 0 as a
            // failed request.
            if (string.IsNullOrEmpty(ticket))
            {
                done(null, 0, 0);
                return;
            }
            Send("POST", "/api/classxp/award", JsonUtility.ToJson(new ClassXpBody { ticket = ticket }), p, (ok, json) =>
            {
                if (!ok)
                {
                    done(null, 0, 0);
                    return;
                }
                var award = JsonUtility.FromJson<ClassXpAward>(json);
                // An answer without a class id stores nothing but is still passed on as it came.
                if (!string.IsNullOrEmpty(award.classId))
                {
                    ClassXp.Set(p, award.classId, award.xp);
                }
                done(award.classId, award.gained, award.xp);
            });
        }

        /// <summary>
        /// The callback gets null on any failure, with no error key.
        /// </summary>
        public static void TrainingReport(PlayerProfile p, int targets, int seconds, Action<TrainingAnswer> done)
        {
            Send("POST", "/api/training/report", JsonUtility.ToJson(new TrainingBody { targets = targets, seconds = seconds }), p,
                 (ok, json) => done(ok ? JsonUtility.FromJson<TrainingAnswer>(json) : null));
        }

        /// <summary>
        /// Shape that ErrorKey reads; an answer without an error field counts as the generic error.
        /// </summary>
        [Serializable] sealed class Error { public string error; }

        /// <summary>
        /// Used both as the request and as the reply that SetPrivacy adopts.
        /// </summary>
        [Serializable] sealed class PrivacyBody { public bool leaveMeAlone, hidden, incognito; }

        /// <summary>Whether this pilot asked nobody to challenge them. Comes back with every /api/me, so
        /// another device sees what this one set.</summary>
        public static bool LeaveMeAlone { get; private set; }
        /// <summary>Whether this pilot is hidden online.</summary>
        public static bool HideOnline { get; private set; }

        /// <summary>Whether a pilot's cosmetics are hidden from others.</summary>
        public static bool Incognito { get; private set; }

        /// <summary>
        /// Changes only the local switch and sends nothing to the server.
        /// </summary>
        internal static void ShotsIncognito(bool on)
        {
            Incognito = on;
        }

        /// <summary>Saves the switches. A failure leaves the displayed switch where the account really is.</summary>
        public static void SetPrivacy(PlayerProfile p, bool leaveMeAlone, bool hidden, Action<string> done)
        {
            // Passes the current Incognito value through, so saving the two other switches leaves
            // incognito as it is.
            SetPrivacy(p, leaveMeAlone, hidden, Incognito, done);
        }

        public static void SetPrivacy(PlayerProfile p, bool leaveMeAlone, bool hidden, bool incognito,
                                      Action<string> done)
        {
            Send("POST", "/api/players/privacy",
                 JsonUtility.ToJson(new PrivacyBody { leaveMeAlone = leaveMeAlone, hidden = hidden,
                                                      incognito = incognito }),
                 p,
                 (ok, json) =>
                 {
                     // The switches come from the reply, not from the arguments, so the displayed
                     // state is what the server stored.
                     if (ok)
                     {
                         var reply = JsonUtility.FromJson<PrivacyBody>(json);
                         LeaveMeAlone = reply.leaveMeAlone;
                         HideOnline = reply.hidden;
                         Incognito = reply.incognito;
                     }
                     done(ok ? null : ErrorKey(json));
                 });
        }

        // The server no longer accepts these credentials. Forget them.
        static void ForgetAccount(PlayerProfile p)
        {
            p.ServerPlayerId = null;
            p.ServerSecret = null;
            p.FriendCode = null;
            // End the online connection held as the forgotten account.
            OnlineHub.Reconnect();
            p.NameRejected = true;   // lands on the name-claiming screen
            // ApplyClan with null clears every clan field and saves the profile, which also writes
            // the cleared credentials to storage.
            ApplyClan(p, null);
        }

        public static void Search(string text, Action<List<Clan>, string> done)
        {
            // Searching sends no credentials; a null text becomes an empty search and is
            // URL-escaped, and the bare array answer is wrapped for JsonUtility.
            Send("GET", "/api/clans?search=" + UnityWebRequest.EscapeURL(text ?? ""), null, null, (ok, json) =>
                done(ok ? JsonUtility.FromJson<ClanList>("{\"items\":" + json + "}").items : null, ok ? null : ErrorKey(json)));
        }

        /// <summary>
        /// Creates a clan linked to the profile's server account. On success this device's tag and
        /// name are taken from the server's answer.
        /// </summary>
        public static void CreateClan(PlayerProfile p, string name, string tag, Action<string> done)
        {
            Send("POST", "/api/clans",
                 JsonUtility.ToJson(new ClanBody { name = name, tag = tag }),
                 p,
                 (ok, json) =>
                 {
                     if (ok) ApplyClan(p, JsonUtility.FromJson<ClanDetails>(json));
                     done(ok ? null : ErrorKey(json));
                 });
        }

        public static void RenameClan(PlayerProfile p, string name, Action<string> done)
        {
            // The current tag goes along with the new name, so only the name is asked to change.
            Send("POST", "/api/clans/rename",
                 JsonUtility.ToJson(new ClanBody { name = name, tag = p.ClanTag }),
                 p,
                 (ok, json) =>
                 {
                     if (ok) ApplyClan(p, JsonUtility.FromJson<ClanDetails>(json));
                     done(ok ? null : ErrorKey(json));
                 });
        }

        public static void Leave(PlayerProfile p, Action<string> done)
        {
            Send("POST", "/api/clans/leave", "{}", p, (ok, json) =>
            {
                // ApplyClan with null resets the view to its no-clan defaults: 10 slots, slot
                // price 250, requests accepted, rank 0.
                if (ok) ApplyClan(p, null);
                done(ok ? null : ErrorKey(json));
            });
        }

        /// <summary>A warning for the pilot, waiting to be shown.</summary>
        public static string Warning { get; private set; }

        /// <summary>The warning has been shown; the flag is cleared on the account.</summary>
        public static void WarningSeen(PlayerProfile p)
        {
            // Cleared locally before the request, and the answer is ignored; if the server never
            // records it, the next RefreshMe brings the warning back.
            Warning = null;
            Send("POST", "/api/me/warning-seen", "{}", p, (ok, json) => { });
        }

        /// <summary>Moves the account's units into their clan's donations.</summary>
        public static void Donate(PlayerProfile p, long units, Action<string> done, bool fromWin = false)
        {
            var body = new DonateBody { units = units, fromWin = fromWin,
                ticket = fromWin ? p.PendingTicket : null, proof = fromWin ? p.PendingProof : null };
            Send("POST", "/api/clans/donate", JsonUtility.ToJson(body), p, (ok, json) =>
            {
                if (ok)
                {
                    ApplyClan(p, JsonUtility.FromJson<ClanDetails>(json));
                    // The pending pair is cleared only after success, so a failed donation can be
                    // retried with the same ticket and proof.
                    if (fromWin) { p.PendingTicket = p.PendingProof = null; }
                }
                done(ok ? null : ErrorKey(json));
            });
        }

        /// <summary>Clan donation total. The account's own Tyrium lives in Tyrium.Units.</summary>
        public static long ClanTyrium { get; private set; }

        [Serializable]
        sealed class ContributeBody
        {
            public int matches, wins, damage, healing, credits, kills, dailies;
            public int hardWins, feats;
            public string ticket;
        }

        /// <summary>
        /// Contributes a match to the clan's target, under the caps. Fire and forget; the answer
        /// updates the clan.
        /// </summary>
        public static void ContributeToClan(PlayerProfile p, bool won, int damage, int healing, long credits,
                                            int kills, int dailies, bool hardWin, int feats, string ticket)
        {
            // Returns silently unless the profile is registered, belongs to a clan and has a
            // ticket.
            if (!Registered(p) || p.ClanId <= 0 || string.IsNullOrEmpty(ticket)) return;
            // Each figure is capped before sending, for example 75000 damage goes out as 60000;
            // credits is capped at 250000 while still long, so the cast to int cannot overflow.
            var body = new ContributeBody
            {
                matches = 1, wins = won ? 1 : 0,
                damage = Math.Min(damage, 60000),
                healing = Math.Min(healing, 60000),
                credits = (int)Math.Min(credits, 250000L),
                kills = Math.Min(kills, 12),
                dailies = Math.Min(dailies, 4),
                hardWins = hardWin ? 1 : 0,
                feats = Math.Min(feats, 11),
                ticket = ticket,
            };
            // No callback: a failure is dropped, and only a successful reply changes the clan
            // view.
            Send("POST", "/api/clans/contribute", JsonUtility.ToJson(body), p, (ok, json) =>
            {
                if (ok) ApplyClan(p, JsonUtility.FromJson<ClanDetails>(json));
            });
        }

        /// <summary>
        /// The reply's ClanDetails carries the new slot count and next price, which ApplyClan
        /// stores in ClanSlots and NextSlotPrice.
        /// </summary>
        public static void BuyClanSlot(PlayerProfile p, Action<string> done)
        {
            Send("POST", "/api/clans/slots", "{}", p, (ok, json) =>
            {
                if (ok) ApplyClan(p, JsonUtility.FromJson<ClanDetails>(json));
                done(ok ? null : ErrorKey(json));
            });
        }

        /// <summary>Saves the clan flag design.</summary>
        public static void SaveClanFlag(PlayerProfile p, string design, Action<string> done)
        {
            // The design string is sent as given; the flag shown afterwards is the one in the
            // reply.
            Send("POST", "/api/clans/flag",
                 JsonUtility.ToJson(new FlagBody { design = design }), p,
                 (ok, json) =>
                 {
                     if (ok) ApplyClan(p, JsonUtility.FromJson<ClanDetails>(json));
                     done(ok ? null : ErrorKey(json));
                 });
        }

        /// <summary>The last clan-battles standing this device saw.</summary>
        public static ClanBattleStanding ClanBattle { get; private set; }

        /// <summary>
        /// Writes every clan field from one answer; a null clan resets each field to its default,
        /// so the view never mixes old and new values.
        /// </summary>
        static void ApplyClan(PlayerProfile p, ClanDetails clan)
        {
            p.ClanFlag = clan?.flag ?? "";
            p.Clan = clan?.name;
            p.ClanTag = clan?.tag;
            p.ClanId = clan?.id ?? 0;
            p.ClanMembers = clan?.members?.Count ?? 0;
            ClanMembers = clan?.members ?? new List<Member>();   // the profile screen lists these pilots
            ClanTyrium = clan?.tyriumUnits ?? 0;
            // For example memberSlots 0 in an answer gives 10, the same as having no clan.
            ClanSlots = clan != null && clan.memberSlots > 0 ? clan.memberSlots : 10;
            NextSlotPrice = clan?.nextSlotPrice ?? 250;
            ClanAcceptsRequests = clan?.acceptsRequests ?? true;
            ClanRequestCount = clan?.requests ?? 0;
            p.ClanTogether = clan?.together ?? new ClanTogether();
            ClanBattle = clan?.battle;
            // No clan gives 0; a clan without a battle standing gives 1; a rank of 15 is clamped
            // to 10.
            p.ClanRank = clan == null ? 0 : Mathf.Clamp(clan.battle?.rank ?? 1, 1, 10);
            // Runs after ClanId and ClanRank are updated, so it sees the new membership.
            RankSets.TakeOffClanPieces(p);
            // Every ApplyClan ends with a save, so each clan answer and each reset is written at
            // once.
            ProfileStore.Save(p);
        }

        // --- HELPERS --------------------------------------------------

        static string ErrorKey(string json)
        {
            // An empty answer means no body arrived: Run passes an empty string on a connection
            // error and when the session was replaced.
            if (string.IsNullOrEmpty(json)) return "offline";
            // A body that cannot be read, or has no error field, becomes the generic error key.
            try { return JsonUtility.FromJson<Error>(json)?.error ?? "error"; }
            catch { return "error"; }
        }
    }
}
