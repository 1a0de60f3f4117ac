using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using TankTyrant.Meta;
using TankTyrant.Presentation.Platform;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Client for the TankTyrant game server. The game reports match results here; the
    /// server applies them to the player's shared profile. All calls fail silently when the server
    /// is unreachable — gameplay never depends on the network.
    /// </summary>
    public sealed partial class GameServer : MonoBehaviour
    {
        /// <summary>
        /// Created on first use and kept across scene loads, so coroutines started through it
        /// survive a scene change.
        /// </summary>
        static GameServer _instance;
        const string SessionClaimPath = "/api/session/claim";
        /// <summary>
        /// Set while a session heartbeat is in flight, so at most one runs at a time.
        /// </summary>
        static bool _beating;
        /// <summary>
        /// Becomes true only after the reachability probe has finished. Requests and heartbeats
        /// wait for it.
        /// </summary>
        static bool _probed;
        static bool _probing;
        /// <summary>
        /// HTTP status of the last answer Run handled. It is set to 0 when a request is refused
        /// locally because the session was replaced. Callbacks read it straight after their own
        /// answer.
        /// </summary>
        static long LastStatus;

        static GameServer Instance
        {
            get
            {
                // Unity's overloaded null check also catches a destroyed component, so a new host
                // is made in that case too.
                if (_instance != null)
                {
                    return _instance;
                }
                var go = new GameObject("GameServer");
                DontDestroyOnLoad(go);
                return _instance = go.AddComponent<GameServer>();
            }
        }

        /// <summary>True once the player has registered a shared profile.</summary>
        public static bool Registered(PlayerProfile p)
        {
            // Both the id and the secret are needed, because together they make up the Bearer
            // credential.
            return !string.IsNullOrEmpty(p.ServerPlayerId) && !string.IsNullOrEmpty(p.ServerSecret);
        }

        /// <summary>Claims a shared name. The server replies with an error for a taken or rude name.</summary>
        public static void Register(PlayerProfile p, string name, Action<string> done)
        {
            // Sent without auth, because the account does not exist until this answer arrives.
            Send("POST", "/api/players",
                 JsonUtility.ToJson(new NameBody { name = name, test = GameSettings.DevMode }),
                 null,
                 (ok, json) =>
                 {
                     // The error key is worked out before the branch, so the name-rejection check
                     // can use it.
                     string error = ok ? null : ErrorKey(json);
                     if (ok)
                     {
                         var reply = JsonUtility.FromJson<RegisterResult>(json);
                         p.ServerPlayerId = reply.playerId;
                         p.ServerSecret = reply.secret;
                         p.PlayerName = reply.name;
                         p.NameRejected = false;
                         // Once the credentials are stored, the account details, cloud progress
                         // and (on Steam) the Steam link are brought into step.
                         RefreshMe(p, _ => { });
                         CloudStart(p);
                         if (SteamService.Available)
                         {
                             SteamLogin(p, _ => { });   // same account on Steam and elsewhere
                         }
                     }
                     else if (error == "name_taken" || error == "name_offensive" || error == "name_chars")
                     {
                         // Only these three keys count as rejections of the name itself. Other
                         // failures, such as being offline, leave the flag as it was.
                         p.NameRejected = true;
                     }
                     ProfileStore.Save(p);              // cover the flags above too
                     done(error);
                 },
                 timeout: 8);
        }

        /// <summary>Changes the shared name. The server must accept it before the name changes locally.</summary>
        public static void SaveName(PlayerProfile p, string name, Action<string> done)
        {
            // A profile without credentials cannot be renamed, so the first name claim creates the
            // account instead.
            if (!Registered(p))                         // first registration goes through Register
            {
                Register(p, name, done);
                return;
            }
            Send("POST", "/api/players/rename",
                 JsonUtility.ToJson(new NameBody { name = name }),
                 p,
                 (ok, json) =>
                 {
                     if (ok)
                     {
                         // The name typed here is stored, not the one in the server's reply.
                         p.PlayerName = name;
                         p.NameRejected = false;
                     }
                     done(ok ? null : ErrorKey(json));
                 });
        }

        public static void MarkTest(PlayerProfile p)
        {
        }

        static readonly List<System.Action> _syncWaiters = new List<System.Action>();

        /// <summary>
        /// Runs each waiter once, then forgets it. The list is copied and cleared first, so a
        /// waiter that queues a new sync is kept for the next round and is not run now.
        /// </summary>
        static void SyncDone()
        {
            if (_syncWaiters.Count == 0)
            {
                return;
            }
            var done = _syncWaiters.ToArray();
            _syncWaiters.Clear();
            foreach (var cb in done)
            {
                cb();
            }
        }

        /// <summary>
        /// Set to ask Update to upload at once, skipping the 5 s settle and 30 s throttle.
        /// </summary>
        static bool _syncSoon = false;
        static PlayerProfile _cloudProfile;
        /// <summary>
        /// Holds a server copy that arrived while CloudMayReplace said no. Update applies it later.
        /// </summary>
        static ProgressAnswer _pendingApply;        // a newer save waiting for the nice moment
        /// <summary>
        /// Holds a server copy that the player must choose between. While it is set, uploads are
        /// blocked.
        /// </summary>
        static ProgressAnswer _choice;
        static List<EntitlementRow> _entitlements;

        /// <summary>True while the player must choose which copy of the account to keep.</summary>
        public static bool CloudChoicePending { get { return _choice != null; } }

        /// <summary>True when the server supports whole-profile saves.</summary>
        public static bool CloudProgressOn { get; private set; }

        /// <summary>True once this run has asked the server for its copy of the progress.</summary>
        public static bool CloudFetched { get; private set; }

        /// <summary>The server's copy replaced this device's profile. Consumers refresh the loaded profile object.</summary>
        public static event Action<PlayerProfile, CloudReason> CloudProfileReplaced;

        public static event Action<PlayerProfile> PilotLinked;
        public static event Action<PlayerProfile> NotConfirmed;
        public static event Action<int, string, string, int, string> CloudSaveAnswered;
        public static event Action<PlayerProfile, List<EntitlementRow>> EntitlementsArrived;

        public enum CloudReason { Start, Conflict, Linked, Chosen, Server }

        /// <summary>"apple" / "google" / "web" / "pc" — whichever store this build runs on.</summary>
        public static string PlatformName
        {
            get
            {
                // These names go in the X-TT-Platform header of every request and in DeviceName.
                switch (Application.platform)
                {
                    case RuntimePlatform.IPhonePlayer: return "apple";
                    case RuntimePlatform.Android: return "google";
                    case RuntimePlatform.WebGLPlayer: return "web";
                    default: return "pc";
                }
            }
        }

        static string DeviceName
        {
            get { return (SystemInfo.deviceModel ?? "?") + " · " + PlatformName; }
        }

        /// <summary>Asks the server whether it supports cloud progress.</summary>
        public static void AskCloudProgress()
        {
            Send("GET", "/api/health", null, null, (ok, json) =>
            {
                if (ok && !string.IsNullOrEmpty(json))
                {
                    // A plain text match, so the server must send this exact form with no spaces
                    // for it to count.
                    CloudProgressOn = json.Contains("\"cloudProgress\":true");
                }
            }, 8);
        }

        /// <summary>Called when the main menu appears. Fetches from the server and applies.</summary>
        public static void CloudStart(PlayerProfile p)
        {
            // Throwaway profiles and unregistered profiles never take part in cloud saves.
            if (ProfileStore.Throwaway || !Registered(p))
            {
                return;
            }
            // From here on, only this profile object is synced. Saves on any other object are
            // ignored by NoteSaved and CloudSyncNow.
            _cloudProfile = p;
            // Restores the last known authority mode before the first fetch, so the op journal is
            // already on when the session starts.
            if (!AuthorityOn && !AuthorityShadow && !string.IsNullOrEmpty(p.AuthorityLast))
            {
                SetAuthority(p.AuthorityLast);
            }
            CloudFetch(p, CloudReason.Start);
        }

        /// <summary>
        /// A save has just been made on `p`. If cloud progress is ON, the profile is now flagged
        /// dirty and waits for one upload.
        /// </summary>
        public static void NoteSaved(PlayerProfile p)
        {
            // The profile is only marked dirty once the server is known to support cloud progress,
            // and only for the profile being synced.
            if (!CloudProgressOn || ProfileStore.Throwaway || p == null || p != _cloudProfile || !Registered(p))
            {
                return;
            }
            p.CloudDirty = true;
            // The serial is compared when an upload finishes. A save made while that upload was in
            // flight keeps the profile dirty.
            _saveSerial++;
        }
        static int _saveSerial;     // rides on each upload; a save made during the request is resent rather than cleared

        // --- FETCH / APPLY ----------------------------------------------

        /// <summary>
        /// Ask for the server's copy and decide what to do with it.
        /// </summary>
        static void CloudFetch(PlayerProfile p, CloudReason reason, Action done = null)
        {
            // Once another session has taken over the account, or on a throwaway profile, nothing
            // is fetched. The callback still runs.
            if (SessionNotice.Replaced || ProfileStore.Throwaway)
            {
                done?.Invoke(); return;
            }
            Send("GET", "/api/progress", null, p, (ok, json) =>
            {
                CloudFetched = true;
                if (!ok)
                {
                    // A 404 means the server has no progress endpoint, so cloud progress and
                    // authority both turn off.
                    if (LastStatus == 404)
                    {
                        CloudProgressOn = false;
                        SetAuthority(null);
                        p.AuthorityLast = "";
                    }
                    done?.Invoke();
                    return;
                }
                CloudProgressOn = true;
                ProgressAnswer answer;
                try { answer = JsonUtility.FromJson<ProgressAnswer>(json); }
                catch (System.Exception) { answer = null; }
                if (answer == null)
                {
                    done?.Invoke();
                    return;
                }
                SetAuthority(answer.authority);
                p.AuthorityLast = AuthorityOn ? "on" : AuthorityShadow ? "shadow" : "";
                _entitlements = answer.entitlements;
                // An empty server copy, either version 0 or no data.
                if (answer.version <= 0 || string.IsNullOrEmpty(answer.data))
                {
                    // The server copy is empty: this device seeds it, unless it has only just been linked.
                    if (reason != CloudReason.Linked)
                    {
                        // Resetting to 0 makes the upload's baseVersion match what the server
                        // really holds.
                        p.CloudVersion = 0;       // the server has nothing, so whatever we thought the version was is wrong
                        CloudUpload(p);
                    }
                }
                else if (answer.version > p.CloudVersion)
                {
                    // A first look at a server copy while this device already has progress of its own:
                    // the player chooses which one to keep.
                    if (p.CloudVersion == 0 && reason == CloudReason.Start && CloudProfile.HasProgress(p))
                    {
                        _choice = answer;                 // hold it until the player has chosen
                    }
                    else
                    {
                        // If there were unsent local changes at start, the replacement is reported
                        // as Conflict so listeners can tell the difference.
                        Replace(p, answer, reason == CloudReason.Start && p.CloudDirty ? CloudReason.Conflict : reason);
                    }
                }
                else if (answer.version < p.CloudVersion)
                {
                    // The server is somehow behind what we know happened — the local copy wins
                    // rather than going backwards.
                    p.CloudVersion = answer.version;
                    // baseVersion is lowered to the server's version, so the upload is not refused
                    // as stale and the local copy overwrites the server.
                    CloudUpload(p);
                }
                else if (p.CloudDirty)
                {
                    CloudUpload(p);
                }
                // Entitlements are handed on after every successful fetch, whatever happened to
                // the save.
                ApplyEntitlements(p);
                done?.Invoke();
            }, timeout: 8);
        }

        static void Replace(PlayerProfile p, ProgressAnswer answer, CloudReason reason)
        {
            // The copy is held rather than dropped, and Update applies it once replacing is
            // allowed again.
            if (!CloudMayReplace())
            {
                _pendingApply = answer; _pendingReason = reason;     // hold it until replacing is allowed
                return;
            }
            PlayerProfile server;
            try { server = JsonUtility.FromJson<PlayerProfile>(answer.data); }
            catch (System.Exception) { server = null; }
            // A copy with no tanks counts as unreadable, so a broken save never wipes the local
            // profile.
            if (server == null || server.Tanks == null || server.Tanks.Count == 0)
            {
                Debug.LogWarning("The server's profile could not be read; keeping this device's");
                return;
            }
            // Device-only fields are saved before the overwrite and put back after it, so the
            // server copy cannot change them.
            var device = CloudProfile.DeviceFields.From(p);
            // Lists are replaced wholesale, so any local list entries are lost.
            JsonUtility.FromJsonOverwrite(answer.data, p);    // arrays replaced wholesale
            device.Restore(p);
            ProfileStore.Normalize(p, true);
            p.CloudVersion = answer.version;
            p.CloudDirty = false;
            // The dirty stretch ends here. The next change starts a new 5 s settle.
            _cloudDirtySince = -1f;
            // SaveLocal is used, not Save, so the replacement is not marked dirty again and sent
            // back up.
            ProfileStore.SaveLocal(p);
            CloudProfileReplaced?.Invoke(p, reason);
            ApplyEntitlements(p);
        }

        static void ApplyEntitlements(PlayerProfile p)
        {
            if (_entitlements != null && _entitlements.Count > 0)
            {
                EntitlementsArrived?.Invoke(p, _entitlements);
            }
        }
        static CloudReason _pendingReason;
        /// <summary>
        /// Callers set this to put off replacement, for example during a match. By default
        /// replacing is always allowed.
        /// </summary>
        public static System.Func<bool> CloudMayReplace = () => true;

        /// <summary>The player chose this device's copy.</summary>
        public static void CloudKeepThisDevice(PlayerProfile p)
        {
            if (_choice == null) return;
            // By taking the server's version as its base, the upload overwrites the server copy
            // instead of being refused as stale.
            p.CloudVersion = _choice.version;       // remember the server's version, then claim it with ours
            _choice = null;
            CloudUpload(p);
        }

        /// <summary>The player chose the saved progress.</summary>
        public static void CloudUseSaved(PlayerProfile p)
        {
            if (_choice == null) return;
            var answer = _choice;
            _choice = null;
            Replace(p, answer, CloudReason.Chosen);
        }

        /// <summary>The profile as it is sent to the cloud: a copy stripped of device-only fields.</summary>
        internal static string CloudExport(PlayerProfile p)
        {
            // The profile is copied through JSON, so stripping fields never touches the live
            // profile.
            var copy = JsonUtility.FromJson<PlayerProfile>(JsonUtility.ToJson(p));
            CloudProfile.StripForCloud(copy);
            return JsonUtility.ToJson(copy);
        }

        [Serializable]
        sealed class ProgressAnswer
        {
            public long version;
            public string data;
            public string device;
            public List<EntitlementRow> entitlements;
            public string authority;
        }

        [Serializable]
        public sealed class EntitlementRow { public string item; public long until; }

        [Serializable]
        sealed class ProgressBody
        {
            public long baseVersion;
            public string data;
            public string device;
            public List<ProgressOp> ops;
            public string batch;
            public string valueHash;
            public long local;
        }

        [Serializable]
        sealed class ProgressSaved
        {
            public long version;
            public string error;
            public string data;
            public string valueHash;
            public List<string> refused;
        }

        // --- SESSION --------------------------------------------------

        /// <summary>Claims the single play session for this account.</summary>
        public static void ClaimSession(PlayerProfile p, Action<bool> done)
        {
            if (!Registered(p))
            {
                done(false);
                return;
            }
            Send("POST", SessionClaimPath, "{}", p, (ok, _) => done(ok));
        }

        /// <summary>Checks that this session still holds the account.</summary>
        public static void SessionBeat(PlayerProfile p)
        {
            // Heartbeats wait for the probe, skip a session that has already been replaced, and
            // never overlap.
            if (_beating || !Registered(p) || SessionNotice.Replaced || !_probed)
            {
                return;
            }
            _beating = true;
            Instance.StartCoroutine(Instance.Beat(p));
        }

        IEnumerator Beat(PlayerProfile p)
        {
            // A bare request, not Run, so it does not count toward Busy and does not change
            // LastStatus.
            using (var request = UnityWebRequest.Get(GameSettings.ServerUrl.TrimEnd('/') + "/api/session"))
            {
                request.timeout = 6;
                request.SetRequestHeader("Authorization", "Bearer " + p.ServerPlayerId + ":" + p.ServerSecret);
                request.SetRequestHeader("X-TT-Session", SessionNotice.Id);
                yield return request.SendWebRequest();
                // The flag is cleared before the reply is checked, so the next beat can start even
                // if this one failed.
                _beating = false;
                // Only a 409 with this error key marks the session as replaced. Other failures are
                // ignored.
                if (request.responseCode == 409 && ErrorKey(request.downloadHandler?.text) == "session_replaced")
                {
                    SessionNotice.MarkReplaced();
                }
            }
        }

        // --- TRANSPORT ------------------------------------------------

        /// <summary>Requests in flight, not counting questions to /api/ask.</summary>
        public static int Busy { get; private set; }

        /// <summary>The server's Retry-After of the last answer, in seconds (0 when none).</summary>
        public static double LastRetryAfter { get; private set; }

        public static bool Probed { get { return _probed; } }

        static void Send(string method, string path, string body, PlayerProfile auth, Action<bool, string> done, int timeout = 8)
        {
            Instance.StartCoroutine(Instance.Run(method, path, body, auth, done, timeout));
        }

        public static void After(float seconds, Action action)
        {
            Instance.StartCoroutine(Instance.Wait(seconds, action));
        }

        IEnumerator Wait(float seconds, Action action)
        {
            // Real time is used, so pausing or scaling game time does not stretch the wait. A
            // negative delay is treated as 0.
            yield return new WaitForSecondsRealtime(Mathf.Max(0f, seconds));
            action();
        }

        IEnumerator Probe()
        {
            _probing = true;
            // The fixed public address is probed, not ServerUrl, to decide whether to switch to
            // the LAN server.
            using (var probe = UnityWebRequest.Get("https://api.game-server.example/api/health"))
            {
                probe.timeout = 4;
                yield return probe.SendWebRequest();
                // The probe must both succeed and find this exact text in the body.
                bool reachable = probe.result == UnityWebRequest.Result.Success
                                 && (probe.downloadHandler?.text ?? "").Contains("\"ok\":true");
                // Falling back to LAN only ever happens in a developer copy. Other builds keep the
                // public server even when it cannot be reached.
                GameSettings.UseLan = !reachable && GameSettings.DeveloperCopy;
                if (GameSettings.UseLan)
                {
                    Debug.Log("Public game server not reachable; using the LAN server (development only)");
                }
            }
            // Set even when the probe fails, so requests waiting on it are released.
            _probed = true;
            _probing = false;
        }

        IEnumerator Run(string method, string path, string body, PlayerProfile auth, Action<bool, string> done, int timeout = 8)
        {
            // After the session has been replaced, every authenticated call fails at once with
            // status 0. Claiming a session is the only one still allowed.
            if (SessionNotice.Replaced && auth != null && path != SessionClaimPath)
            {
                LastStatus = 0;
                done(false, "");
                yield break;
            }
            if (!_probed)
            {
                // Only the first request runs the probe. Others that arrive while it runs wait in
                // the loop below.
                if (!_probing)
                {
                    yield return Probe();
                }
                while (!_probed)
                {
                    yield return null;
                }
            }
            // Helper questions can take up to 75 s, so they are kept out of Busy.
            bool counted = path != "/api/ask";
            if (counted)
            {
                Busy++;
            }
            using (var request = new UnityWebRequest(GameSettings.ServerUrl.TrimEnd('/') + path, method))
            {
                request.downloadHandler = new DownloadHandlerBuffer();
                request.timeout = timeout;
                if (body != null)
                {
                    request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                    request.SetRequestHeader("Content-Type", "application/json");
                }
                // A profile that is not registered yet sends no Authorization header, but still
                // sends the session header.
                if (auth != null && Registered(auth))
                {
                    request.SetRequestHeader("Authorization", "Bearer " + auth.ServerPlayerId + ":" + auth.ServerSecret);
                }
                request.SetRequestHeader("X-TT-Platform", PlatformName);
                if (auth != null)
                {
                    request.SetRequestHeader("X-TT-Session", SessionNotice.Id);
                }
                yield return request.SendWebRequest();
                // Busy is lowered before any callback runs, so a callback that starts a new
                // request sees the right count.
                if (counted)
                {
                    Busy--;
                }
                bool ok = request.result == UnityWebRequest.Result.Success;
                // After a connection error the body is empty. ErrorKey reads that as "offline".
                string json = request.result != UnityWebRequest.Result.ConnectionError ? request.downloadHandler?.text : "";
                if (!ok && request.responseCode == 401)
                {
                    // Any 401 becomes "unauthorized", whatever the body says. RefreshMe forgets
                    // the account on this key.
                    json = "{\"error\":\"unauthorized\"}";
                }
                if (!ok && request.responseCode == 409 && ErrorKey(json) == "session_replaced")
                {
                    SessionNotice.MarkReplaced();
                    // The body is cleared, so callers see "offline" rather than acting on a
                    // replaced session.
                    json = "";
                }
                if (!ok && request.responseCode == 429)
                {
                    string key = ErrorKey(json);
                    // A 429 whose body gives no usable key is reported as "too_many".
                    if (key == "offline" || key == "error")
                    {
                        json = "{\"error\":\"too_many\"}";
                    }
                }
                double retry;
                // A missing or unparsable header gives 0, and so does a header that is not
                // positive. Retry-After dates are not parsed.
                LastRetryAfter = double.TryParse(request.GetResponseHeader("Retry-After"), NumberStyles.Float,
                                                 CultureInfo.InvariantCulture, out retry) && retry > 0 ? retry : 0;
                // LastStatus is set before done is called, so the callback can read the status of
                // its own answer.
                LastStatus = request.responseCode;
                done(ok, json);
            }
        }
    }
}
