using System;
using System.Collections.Generic;
using TankTyrant.Meta;
using UnityEngine;
using UnityEngine.Networking;

namespace TankTyrant.Presentation.Game
{
    // Saving in the cloud: the server holds the whole profile, and what this device remembers is
    // which version of it we have and whether there are changes not yet sent.
    public sealed partial class GameServer
    {
        /// <summary>True while the server owns the progress of this account.</summary>
        public static bool AuthorityOn { get; private set; }
        /// <summary>True when the server runs what WOULD happen but owns nothing yet.</summary>
        public static bool AuthorityShadow { get; private set; }
        /// <summary>
        /// Any value other than "on" or "shadow", including null, turns both off. The op journal is
        /// on only while one of them is.
        /// </summary>
        static void SetAuthority(string mode)
        {
            AuthorityOn = mode == "on";
            AuthorityShadow = mode == "shadow";
            ProgressOps.Journal = AuthorityOn || AuthorityShadow;
        }

        /// <summary>
        /// Uploads unsent changes IMMEDIATELY, for the hand-over moments (app hidden, before a
        /// profile transfer). Does nothing when cloud progress is off.
        /// </summary>
        public static void CloudSyncNow(PlayerProfile p, Action done)
        {
            // With no upload possible, the waiter runs at once and nothing is queued.
            if (!CloudProgressOn || p == null || p != _cloudProfile || !Registered(p)
                || SessionNotice.Replaced)
            {
                done?.Invoke(); return;
            }
            if (done != null)
            {
                _syncWaiters.Add(done);
            }
            // The profile is marked dirty even without a new save, so Update makes the upload and
            // SyncDone releases the waiter.
            p.CloudDirty = true;
            _syncSoon = true;       // the hand-over moment: don't wait out the throttle
        }

        static bool _cloudBusy;
        /// <summary>
        /// Starting at -999 means the 30 s throttle does not hold back the first upload of a run.
        /// </summary>
        static float _cloudLastUpload = -999f;     // realtimeSinceStartup of the last upload
        static float _cloudDirtySince = -1f;       // when the profile first became dirty this stretch

        static void CloudUpload(PlayerProfile p, Action<bool> done = null)
        {
            // Only one upload is ever in flight. Uploads are also blocked while a choice is
            // pending or the session has been replaced.
            if (_cloudBusy || ProfileStore.Throwaway || !Registered(p) || _choice != null || SessionNotice.Replaced)
            {
                done?.Invoke(false); return;
            }
            _cloudBusy = true;
            // The serial is captured before the body is built, so a save during the request shows
            // up as a different value.
            int serial = _saveSerial;
            // While journalling, values and daily and weekly missions are normalised first, so the
            // export and the hash agree.
            if (ProgressOps.Journal)
            {
                ProgressValues.Normalize(p);
                string day = MatchSettle.Day(DateTime.Now);
                DailyMissions.Today(p, day);
                DailyMissions.ThisWeek(p, day);
            }
            var body = new ProgressBody
            {
                baseVersion = p.CloudVersion,
                data = CloudExport(p),
                device = DeviceName,
            };
            // A batch keeps its id until the server answers, so a resend is the SAME batch.
            List<ProgressOp> sent = null;
            if (ProgressOps.Journal)
            {
                if (p.PendingOps == null) p.PendingOps = new List<ProgressOp>();
                // A batch is cut only when none is pending. A resend after a failure keeps the
                // same id and the same count.
                if (string.IsNullOrEmpty(p.PendingBatch) && p.PendingOps.Count > 0)
                {
                    p.PendingBatch = Guid.NewGuid().ToString("N");
                    // At most 200 ops and three matches per batch.
                    int n = 0, m = 0;
                    foreach (var q in p.PendingOps)
                    {
                        // Example: 250 ops with 5 matches among them. The batch stops at the 4th
                        // match op, or at 200 ops if that comes first.
                        if (n >= 200) break;
                        if (q.Kind == "match" && ++m > 3) break;
                        n++;
                    }
                    p.PendingBatchCount = n;
                }
                // Capped by the list length, in case ops were removed after the batch was cut.
                int take = Math.Min(p.PendingBatchCount, p.PendingOps.Count);
                sent = p.PendingOps.GetRange(0, take);
                body.ops = sent;
                // An upload with no ops still gets a fresh batch id every time.
                body.batch = sent.Count > 0 ? p.PendingBatch : Guid.NewGuid().ToString("N");
                body.valueHash = ProgressValues.Hash(p);
                body.local = DateTime.Now.Ticks;
            }
            Send("PUT", "/api/progress", JsonUtility.ToJson(body), p, (ok, json) =>
            {
                _cloudBusy = false;
                // The time is recorded even on failure, so a failing server is retried no more
                // than once every 30 s.
                _cloudLastUpload = Time.realtimeSinceStartup;
                ProgressSaved reply = null;
                try { reply = string.IsNullOrEmpty(json) ? null : JsonUtility.FromJson<ProgressSaved>(json); }
                catch (System.Exception) { reply = null; }
                // A stale answer that still carries the server's profile counts as settled when the
                // server owns the progress.
                bool authoritative = AuthorityOn && reply != null
                                     && (ok || (reply.error == "stale" && !string.IsNullOrEmpty(reply.data)));
                // Refused ops are only logged here. They are still removed from the queue below,
                // along with the rest of the batch.
                if (reply != null && (reply.refused?.Count ?? 0) > 0)
                {
                    Debug.Log("[Cloud] the server refused " + reply.refused.Count + " op(s): "
                        + string.Join(",", System.Linq.Enumerable.Select(reply.refused,
                            id => (sent?.Find(o => o.Id == id)?.Kind ?? "?") + ":" + id)));
                }
                if ((ok || authoritative) && AuthorityOn && reply != null)
                {
                    CloudSaveAnswered?.Invoke(sent?.Count ?? 0, body.valueHash, reply.valueHash,
                        reply.refused?.Count ?? 0, reply.data);
                }
                if (ok || authoritative)
                {
                    CloudProgressOn = true;
                    p.CloudVersion = reply != null ? reply.version : p.CloudVersion;
                    if (sent != null && sent.Count > 0)
                    {
                        // Only the front of the queue that was sent is removed. Ops added during
                        // the request stay queued.
                        p.PendingOps.RemoveRange(0, Math.Min(sent.Count, p.PendingOps.Count));
                        p.PendingBatch = "";
                        p.PendingBatchCount = 0;
                    }
                    // Ops or saves that arrived while the upload was out keep the profile dirty.
                    if (serial == _saveSerial && p.PendingOps.Count == 0)
                    {
                        p.CloudDirty = false;
                        _cloudDirtySince = -1f;
                    }
                    if (AuthorityOn && reply != null && !string.IsNullOrEmpty(reply.data))
                    {
                        // The server's own rebuild comes back. With nothing unsent left it is the
                        // truth and this device takes it; otherwise the next upload settles it.
                        if (p.PendingOps.Count == 0)
                        {
                            // NotConfirmed is raised before the server rebuild replaces local
                            // values, so listeners learn that some ops were refused.
                            if (reply.refused != null && reply.refused.Count > 0)
                            {
                                NotConfirmed?.Invoke(p);
                            }
                            Replace(p, new ProgressAnswer
                            {
                                version = reply.version, data = reply.data,
                            }, CloudReason.Server);
                        }
                        else
                        {
                            p.CloudDirty = true;
                            _syncSoon = true;
                        }
                    }
                    // Saved even when Replace was only queued, so the version and op changes
                    // survive a restart.
                    ProfileStore.SaveLocal(p);
                    done?.Invoke(true);
                    SyncDone();
                    return;
                }
                // A 404 means the endpoint is gone, so cloud progress turns off until a fetch
                // succeeds again.
                if (LastStatus == 404)
                {
                    CloudProgressOn = false;
                }
                else if (ErrorKey(json) == "stale")
                {
                    CloudFetch(p, CloudReason.Conflict);   // the server's copy is newer — fetch and apply
                }
                done?.Invoke(false);
                SyncDone();
            }, timeout: 8);
        }

        /// <summary>
        /// Sends only if something is dirty. The request is started and not waited on.
        /// </summary>
        static void CloudFlush()
        {
            var p = _cloudProfile;
            if (p != null && CloudProgressOn && p.CloudDirty)
            {
                CloudUpload(p);
            }
        }

        void Update()
        {
            var p = _cloudProfile;
            if (p == null || !CloudProgressOn || !Registered(p) || SessionNotice.Replaced)
            {
                return;
            }
            // A held replacement is applied first, and nothing is uploaded in the same frame.
            if (_pendingApply != null && CloudMayReplace())
            {
                var answer = _pendingApply;
                _pendingApply = null;
                Replace(p, answer, _pendingReason);
                return;
            }
            // A held server rebuild is dropped once new ops are waiting; the next upload settles them.
            if (_pendingApply != null && _pendingReason == CloudReason.Server)
            {
                // A held rebuild is dropped once new ops wait, because the next upload's answer
                // settles them.
                if ((p.PendingOps?.Count ?? 0) > 0) { _pendingApply = null; }
            }
            // Nothing is uploaded while a request is out, a choice is pending or a replacement is
            // still held.
            if (_cloudBusy || !p.CloudDirty || _choice != null || _pendingApply != null)
            {
                return;
            }
            float now = Time.realtimeSinceStartup;
            if (_cloudDirtySince < 0f)
            {
                _cloudDirtySince = now;
            }
            // A requested sync goes at once; otherwise a change settles for 5 s, and uploads are at
            // most one every 30 s.
            if (_syncSoon || (now - _cloudDirtySince >= 5f && now - _cloudLastUpload >= 30f))
            {
                _syncSoon = false;
                CloudUpload(p);
            }
        }

        // Never hold saved player data only in memory. Mobile does not always keep a process alive
        // after a purchase or interruption, so every pending save is flushed as soon as the app
        // leaves the foreground.
        void OnApplicationPause(bool paused)
        {
            if (paused)
            {
                CloudFlush();
                return;
            }

            // Back in the foreground: pick up what another device may have saved meanwhile.
            if (_cloudProfile != null && CloudProgressOn && !_cloudBusy)
            {
                // Skipped while an upload is in flight, so the fetch cannot race the answer to
                // that upload.
                CloudFetch(_cloudProfile, CloudReason.Start);
            }
        }

        void OnApplicationQuit()
        {
            // Quit has no real way to wait for an arbitrary request, but this gives a request made
            // slightly before quit a chance to leave. The actual safety comes from saving as early
            // as possible (match end / a buy).
            CloudFlush();
        }

        // --- LINKING --------------------------------------------------

        /// <summary>
        /// Ask the server for a pairing code to type elsewhere. Uploads this device first, so
        /// the code is handed out on top of what actually happened — unless a save is still
        /// running.
        /// </summary>
        public static void LinkCode(PlayerProfile p, Action<string, int, string> done)
        {
            if (p.CloudDirty && !_cloudBusy)
            {
                // The code is requested whether this upload succeeds or not.
                CloudUpload(p, _ => RequestCode(true));
                return;
            }
            RequestCode(true);

            // The retry flag allows just one upload-and-ask-again after a "no_cloud" answer.
            void RequestCode(bool retry)
            {
                Send("POST", "/api/link/code", "{}", p, (ok, json) =>
                {
                    if (ok)
                    {
                        // A successful answer is assumed to carry a code. A parse failure here
                        // would throw.
                        var reply = JsonUtility.FromJson<LinkCodeAnswer>(json);
                        done(reply.code, reply.minutes, null);
                        return;
                    }
                    string error = ErrorKey(json);
                    // The server has no cloud copy yet: upload once more, then ask again.
                    if (error == "no_cloud" && retry)
                    {
                        CloudUpload(p, uploaded =>
                        {
                            if (uploaded)
                            {
                                RequestCode(false);
                                return;
                            }
                            done(null, 0, "no_cloud");
                        });
                        return;
                    }
                    done(null, 0, error);
                });
            }
        }

        /// <summary>
        /// Type a code from another device. This device then signs in as that account and takes
        /// its cloud copy.
        /// </summary>
        public static void LinkRedeem(PlayerProfile p, string code, Action<string> done)
        {
            // Sent without auth, because the code alone decides which account this device joins.
            Send("POST", "/api/link/redeem",
                 JsonUtility.ToJson(new RedeemBody { code = code, device = DeviceName }),
                 null,
                 (ok, json) =>
                 {
                     if (!ok)
                     {
                         // A 404 is reported as "link_unknown", whatever the body says.
                         done(LastStatus == 404 ? "link_unknown" : ErrorKey(json));
                         return;
                     }
                     var reply = JsonUtility.FromJson<RegisterResult>(json);
                     p.ServerPlayerId = reply.playerId;
                     p.ServerSecret = reply.secret;
                     p.PlayerName = reply.name;
                     p.NameRejected = false;
                     // Nothing this device remembers about its previous account carries over.
                     p.FriendCode = null;
                     p.PilotNumber = 0;
                     p.CloudVersion = 0;
                     p.CloudDirty = false;
                     p.PendingOps?.Clear();
                     p.PendingBatch = "";
                     p.PendingBatchCount = 0;
                     p.PendingTicket = p.PendingProof = null;
                     p.PendingTyrium = 0;
                     Tyrium.SetUnits(p, 0);
                     Wallet = null;
                     _choice = null;
                     _pendingApply = null;
                     _cloudProfile = p;
                     ProfileStore.SaveLocal(p);
                     // Turned on before fetching, so the fetch result decides. The Linked reason
                     // stops an empty server copy from being seeded from this device.
                     CloudProgressOn = true;
                     // Ask the server for what it now knows, then apply.
                     CloudFetch(p, CloudReason.Linked, () =>
                     {
                         PilotLinked?.Invoke(p);
                         done(null);
                     });
                 });
        }

        /// <summary>Every device signed in to this account, this device included.</summary>
        public static void LinkedDevices(PlayerProfile p, Action<List<LinkedDevice>, string> done)
        {
            Send("GET", "/api/link/devices", null, p, (ok, json) =>
                done(ok ? JsonUtility.FromJson<DeviceList>(json)?.devices ?? new List<LinkedDevice>() : null,
                     ok ? null : ErrorKey(json)));
        }

        /// <summary>
        /// Signs out of every linked device but this one. Returns how many were signed out, and —
        /// when the server hands back a replacement secret — stores it here so the pilot stays
        /// signed in. The answer also says whether the primary key was kept.
        /// </summary>
        public static void SignOutOtherDevices(PlayerProfile p, Action<int, string, bool> done)
        {
            Send("POST", "/api/link/signout-others", "{}", p, (ok, json) =>
            {
                // Only a successful, non-empty answer is read. Otherwise removed is -1 and an
                // error key is given.
                var reply = ok && !string.IsNullOrEmpty(json)
                    ? JsonUtility.FromJson<SignOutAnswer>(json) : null;
                if (reply != null && !string.IsNullOrEmpty(reply.secret))
                {
                    p.ServerSecret = reply.secret;
                    ProfileStore.SaveLocal(p);
                }
                done(reply != null ? reply.removed : -1,
                     reply != null ? null : ErrorKey(json),
                     reply != null && reply.primaryKept);
            });
        }

        static string FeedbackPlatform()
        {
            switch (Application.platform)
            {
                case RuntimePlatform.Android: return "android";
                case RuntimePlatform.IPhonePlayer: return "ios";
                case RuntimePlatform.OSXPlayer: return "mac";
                case RuntimePlatform.LinuxPlayer: return "linux";
                // Anything not listed, including the editor and web builds, reports as "windows".
                default: return "windows";   // editor + Windows + web
            }
        }

        [Serializable]
        sealed class LinkCodeAnswer { public string code; public int minutes; }

        [Serializable]
        sealed class RedeemBody { public string code, device; }

        [Serializable]
        public sealed class LinkedDevice { public string device, createdAt, lastUsedAt; public bool current; }

        [Serializable]
        sealed class DeviceList { public List<LinkedDevice> devices; public string key; }

        [Serializable]
        sealed class SignOutAnswer { public int removed; public string secret; public bool primaryKept; }

        [Serializable]
        sealed class FeedbackBody { public string kind, text, version, platform; }

        [Serializable]
        sealed class UndoBody { public long units; public string reason; }

        [Serializable]
        public sealed class HistoryRow { public long units; public string reason, at; }

        [Serializable]
        sealed class HistoryAnswer { public List<HistoryRow> rows = new List<HistoryRow>(); }

        [Serializable]
        public sealed class BoardRow
        {
            public string playerId, name;
            public int pve, pvp, ranked, matches, wins, score, place;
            public bool almostReal;
            public string cls;
            /// <summary>
            /// -1 means the server sent no style. JsonUtility keeps field defaults for keys that
            /// are absent.
            /// </summary>
            public int style = -1;
        }

        [Serializable]
        public sealed class BoardYou { public int place; public BoardRow row; }

        /// <summary>
        /// friends stays -1 when the server sends no friends count.
        /// </summary>
        [Serializable]
        public sealed class Board { public int total; public BoardYou you; public List<BoardRow> rows = new List<BoardRow>(); public int friends = -1; }

        [Serializable]
        sealed class StatsBody { public int pve, pvp, ranked, matches, wins, pveMatches, pvpMatches, rankedMatches, style; }

        [Serializable]
        sealed class StepBody { public string step, platform, version; }

        [Serializable]
        public sealed class ClanBoardRow
        {
            public int place, id, points, rank, members, battles, wins;
            public string name, tag, flag;
        }

        [Serializable]
        public sealed class ClanBoard
        {
            public int season;
            public string seasonEnds;
            public List<ClanBoardRow> clans;
            public int myClan, myPlace, total;
            public int friends = -1;
        }

        [Serializable]
        public sealed class CardClass { public string id; public int xp; }

        [Serializable]
        public sealed class CardMatch { public bool won, online; public int damage, healing; public string at; }

        [Serializable]
        public sealed class PlayerCard
        {
            public string playerId, name, clanName, clanTag, status, lastPlayed;
            public int pilotNumber, pve, pvp, ranked, matches, wins, pveMatches, pvpMatches, rankedMatches, tankScore;
            public bool ai;
            public int style = -1;
            public List<CardClass> classes = new List<CardClass>();
            public List<CardMatch> last = new List<CardMatch>();
        }
    }
}
