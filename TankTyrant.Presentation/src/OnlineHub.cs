/*
 * Keeps one WebSocket connection to the game server open for the whole game and turns its messages
 * into static state and events for the UI. A background task receives complete text frames and
 * queues them. Update, on the main thread, drains that queue and dispatches each message by its
 * "t" field into the online set, party, queue, Mayhem and invite state, or into events. Update
 * also clears state after a drop, schedules reconnects with a growing delay, sends session
 * heartbeats and pings every 25 s. Outgoing commands build JSON by string concatenation and go
 * through Send, which drops them while no socket is open. Start must supply a profile before any
 * connection is attempted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// Klient serwera (GDD §13.2): połączenie WebSocket trzymane w tle przez całe życie gry --
    /// ONLINE przy nicku (Online.Count), wiadomości prywatne (Talk.cs), drużyny i kolejka.
    /// Wiadomości przychodzą z wątku odbioru; Update rozdaje je na wątku głównym.
    public sealed class OnlineHub : MonoBehaviour
    {
        /// <summary>
        /// Created once by Start and kept across scene loads; every static command reaches the
        /// socket through it, and it stays null until Start runs.
        /// </summary>
        static OnlineHub _instance;
        /// Stan trybu Mayhem z serwera (mayhem.state).
        public static MayhemStatus Mayhem;
        /// Obie drużyny ostatniej znalezionej walki ranked (ClanBattle.md D71). Null = pojedynek zwykły.
        public static List<ClanSide> CurrentClans;
        /// Serwer pyta, czy drużyna zostaje w kolejce (queue.clan_wait).
        public static bool ClanWaitAsked;

        /// <summary>
        /// When true, Connected reports true whatever the socket state.
        /// </summary>
        internal static bool ShotsOnline;

        /// <summary>
        /// Supplies the id and secret for the auth header and identifies the player's own messages;
        /// while null, Update neither connects nor sends heartbeats.
        /// </summary>
        PlayerProfile _profile;
        /// <summary>
        /// Null between the close handling in Update and the next Connect; Connect only runs while
        /// it is null.
        /// </summary>
        ClientWebSocket _socket;
        /// <summary>
        /// Replaced on each Connect; cancelling it ends the receive loop of the current socket.
        /// </summary>
        CancellationTokenSource _cancel;
        /// <summary>
        /// Set by the background task after the handshake and read by Update and Send on the main
        /// thread, hence volatile.
        /// </summary>
        volatile bool _open;
        /// <summary>
        /// Raised in the receive task's finally block and consumed by Update, which does the
        /// cleanup on the main thread.
        /// </summary>
        volatile bool _closed;
        /// <summary>
        /// Raised only when the handshake fails with 409 before the socket ever opened.
        /// </summary>
        volatile bool _refusedReplaced;
        /// <summary>
        /// Unscaled time before which Update will not reconnect; zero allows an attempt on the next
        /// frame.
        /// </summary>
        float _retryAt;
        /// <summary>
        /// Starts at zero, so the first ping goes out on the first frame after the socket opens.
        /// </summary>
        float _pingAt;
        /// <summary>
        /// Zeroing this forces a heartbeat on the next check; close handling, resume and focus all
        /// do so.
        /// </summary>
        float _beatAt;
        /// <summary>
        /// Doubles after each attempt that closes without ever opening and is capped at BeatUp,
        /// giving waits of 2, 4, 8, 16, 30, 30 s; a successful handshake or Reconnect resets it to
        /// 2.
        /// </summary>
        float _retryDelay = 2f;
        /// <summary>
        /// Filled by the receive task and drained only in Update, so handlers, events and Unity
        /// calls all run on the main thread.
        /// </summary>
        readonly ConcurrentQueue<string> _incoming = new ConcurrentQueue<string>();
        /// <summary>
        /// One slot, so at most one SendAsync runs at a time.
        /// </summary>
        readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Player ids reported online by presence messages; emptied whenever the connection drops.
        /// </summary>
        public static readonly HashSet<string> Online = new HashSet<string>();
        /// <summary>
        /// Incremented once per incoming direct message, keyed by sender; this class never lowers a
        /// count.
        /// </summary>
        public static readonly Dictionary<string, int> Unread = new Dictionary<string, int>();
        /// <summary>
        /// Capped at 100 lines by dropping the oldest; cleared on leaving a party or when the
        /// connection drops while in one.
        /// </summary>
        public static readonly List<ChatLine> PartyChat = new List<ChatLine>();
        /// <summary>
        /// Holds at most one invite per sender; entries expire after 120 s and are removed on join
        /// or decline.
        /// </summary>
        public static readonly List<Invite> Invites = new List<Invite>();

        /// <summary>
        /// Forwards the JSON unchanged, without adding a "t" field; dropped like every send while
        /// the socket is not open.
        /// </summary>
        public static void SimResult(string json) => Send(json);

        /// Odpowiedź na pytanie serwera: true = rosterek zostaje w kolejce, false = wracacie na listę.
        public static void ClanChoice(bool keep)
        {
            // Cleared before sending, so the question disappears locally even when Send drops the
            // message.
            ClanWaitAsked = false;
            Send("{\"t\":\"queue.clan_choice\",\"keep\":" + (keep ? "true" : "false") + "}");
        }

        /// Publiczny dostęp do instancji.
        public static OnlineHub Instance => _instance;
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true when ShotsOnline is set, or when an
        /// instance exists and its socket has opened.
        /// </summary>
        public static bool Connected => ShotsOnline || _instance != null && _instance._open;

        /// Podstawia stan drużyny bez serwera.
        internal static void ShotsParty(PartyState party) => Party = party;

        /// Stan kolejki (D73): wyłuskany z queue.state, null = nie szukam.
        public static QueueStatus Queue { get; private set; }

        /// <summary>
        /// All these events are raised from Handle, so subscribers run on the main thread during
        /// Update.
        /// </summary>
        public static event Action<Msg> DirectMessage;
        public static event Action FriendsChanged;
        public static event Action<Msg> ClanEvent;
        public static event Action<string> Error;
        /// <summary>
        /// Set from a "party" message only when it carries a non-empty id, otherwise null;
        /// ShotsParty can also set it, and a drop while in a party clears it.
        /// </summary>
        public static PartyState Party { get; private set; }
        public static event Action<string> FriendOnline;

        /// Ktoś opuścił drużynę (party.stay).
        public static event Action<string> PartyStayed;
        /// <summary>
        /// The same type name comes back as the PartyStayed event.
        /// </summary>
        public static void PartyStay() => Send("{\"t\":\"party.stay\"}");

        // Bramka meczu online (D73): start, wejścia graczy, odejście, powrót, koniec --
        // zdarzenia zamiast pollingu stanu.
        public static event Action<string, string> MatchStarted;
        /// <summary>
        /// Also raised for each input entry replayed from a watch.batch log, in log order.
        /// </summary>
        public static event Action<Msg> MatchInput;
        public static event Action<Msg> MatchDrop;
        public static event Action<Msg> MatchResume;
        public static event Action MatchNone;
        public static event Action<string> MatchBack;
        /// <summary>
        /// Arguments are the sender's player id and the emote number.
        /// </summary>
        public static event Action<string, int> MatchEmote;

        /// Koniec szukania (queue.found): host dostaje roster meczu.
        public static event Action<Msg> QueueFound;

        // Podgląd rozgrywki (każdy.md): streamer jak gracz, kibic tylko siedzi.
        public static event Action<Msg> StreamerFound;
        public static event Action<string, string> WatchStarted;
        /// <summary>
        /// Taken from watch.start; a spectating match.start sets it to zero.
        /// </summary>
        public static int WatchDelay { get; private set; }
        public static event Action<Msg> StreamerDrawn;
        public static event Action WatchEnded;

        /// Zaczepienie w drużynie (party.nudge).
        public static event Action Nudged;

        /// Połączenie zerwane (a nie stan ciszy) -- wszystkie czekające okna (modal O4) pokazują
        /// komunikat od czekania: bez niego cichy 60 s spinner, który nie spadnie przy zrywie.
        public static event Action Lost;

        /// <summary>
        /// A party object with an empty id counts as no party.
        /// </summary>
        public static bool InParty => Party != null && !string.IsNullOrEmpty(Party.id);
        /// <summary>
        /// Compares the party's leader id with the profile's server id; always false outside a
        /// party.
        /// </summary>
        public static bool IsLeader(PlayerProfile p) => InParty && Party.leader == p.ServerPlayerId;

        /// <summary>
        /// Repeated calls keep the same component and only swap the profile; the connection itself
        /// starts in a later Update once the profile is registered and the server probed.
        /// </summary>
        public static void Start(PlayerProfile profile)
        {
            if (_instance == null)
            {
                var go = new GameObject("OnlineHub");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<OnlineHub>();
            }
            _instance._profile = profile;
        }

        /// <summary>
        /// Queued messages are handled before close handling, so anything received just before a
        /// drop is applied first and then cleared with the rest of the state.
        /// </summary>
        void Update()
        {
            while (_incoming.TryDequeue(out var json)) Handle(json);
            // The flag comes from the background thread, and SessionNotice is told on the main
            // thread; once Replaced is set, Update stops both reconnecting and heartbeats.
            if (_refusedReplaced)
            {
                _refusedReplaced = false;
                SessionNotice.MarkReplaced();
            }
            if (_closed)
            {
                // Cleared first so the cleanup runs once per closed attempt.
                _closed = false;
                // Stan „ONLINE zerwane" = zgubieni znajomi ORAZ członkowie drużyny (wróci w stanie).
                bool wasOpen = _open;
                _open = false;
                // Nulling the socket lets Connect run again once _retryAt has passed.
                _socket?.Dispose();
                _socket = null;
                Online.Clear();
                Queue = null;
                if (InParty)
                {
                    Party = null;
                    PartyChat.Clear();
                }
                if (wasOpen) Lost?.Invoke();
                else _retryDelay = Mathf.Min(_retryDelay * 2f, BeatUp);
                _retryAt = Time.unscaledTime + _retryDelay;
                // The heartbeat check below runs in this same Update, so a beat goes out at once
                // and then every BeatDown seconds until the socket reopens.
                _beatAt = 0f;
            }
            // Connect needs a profile registered on the server, a completed probe, no replaced
            // session and an elapsed retry time.
            if (_socket == null && _profile != null && GameServer.Registered(_profile) && GameServer.Probed
                && !SessionNotice.Replaced && Time.unscaledTime >= _retryAt)
                Connect();
            if (_profile != null && GameServer.Registered(_profile) && GameServer.Probed
                && !SessionNotice.Replaced && Time.unscaledTime >= _beatAt)
            {
                // 30 s between beats while the socket is open and 5 s while it is not, so the
                // session is still refreshed during outages.
                _beatAt = Time.unscaledTime + (_open ? BeatUp : BeatDown);
                GameServer.SessionBeat(_profile);
            }
            if (_open && Time.unscaledTime >= _pingAt)
            {
                // A ping every 25 s, only while open.
                _pingAt = Time.unscaledTime + 25f;
                Send("{\"t\":\"ping\"}");
            }
            // An invite's At is its arrival in unscaled time, so it is dropped 120 s later even
            // while the game is paused.
            Invites.RemoveAll(i => Time.unscaledTime - i.At > 120f);
        }

        // ---------------- połączenie ----------------

        private const float BeatDown = 5f;
        /// <summary>
        /// BeatUp also caps the reconnect delay.
        /// </summary>
        private const float BeatUp = 30f;

        /// <summary>
        /// Resuming or regaining focus zeroes the beat time, so a heartbeat goes out on the next
        /// frame.
        /// </summary>
        void OnApplicationPause(bool paused) { if (!paused) _beatAt = 0f; }
        void OnApplicationFocus(bool focus) { if (focus) _beatAt = 0f; }

        void Connect()
        {
            string url = GameSettings.ServerUrl.TrimEnd('/');
            url = url.StartsWith("https://") ? "wss://" + url.Substring(8)
                : url.StartsWith("http://") ? "ws://" + url.Substring(7)
                : url;
            url += "/ws";

            var socket = new ClientWebSocket();
            // The player's server id and secret are sent as "Bearer id:secret"; the session id
            // goes in its own header.
            socket.Options.SetRequestHeader("Authorization",
                "Bearer " + _profile.ServerPlayerId + ":" + _profile.ServerSecret);
            socket.Options.SetRequestHeader("X-TT-Session", SessionNotice.Id);
            // Assigned before the task starts, so the next Update does not see a null socket and
            // begin a second attempt.
            _socket = socket;
            _cancel = new CancellationTokenSource();
            var token = _cancel.Token;

            // Exceptions are caught inside the task, and finally always raises _closed, so each
            // attempt ends in exactly one cleanup pass on the main thread.
            _ = Task.Run(async () =>
            {
                try
                {
                    await socket.ConnectAsync(new Uri(url), token);
                    // Set only after the handshake; Send, the ping and the delay reset all depend
                    // on it.
                    _open = true;
                    _retryDelay = 2f;
                    // A message longer than the 16 KiB buffer arrives in several receives; the
                    // pieces are collected in the stream until EndOfMessage, then decoded as one
                    // UTF-8 string.
                    var buffer = new byte[16384];
                    var message = new System.IO.MemoryStream();
                    while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
                    {
                        var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                        // A close frame ends the loop normally, which also lands in finally.
                        if (result.MessageType == WebSocketMessageType.Close) break;
                        message.Write(buffer, 0, result.Count);
                        if (result.EndOfMessage)
                        {
                            _incoming.Enqueue(System.Text.Encoding.UTF8.GetString(
                                message.GetBuffer(), 0, (int)message.Length));
                            // Resetting the length reuses the same stream for the next message.
                            message.SetLength(0);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // 409 przy handshake: to inna sesja TEGO KONTA, nie awaria sieci --
                    // flaga do głównego wątku zamiast cichego ponawiania.
                    if (!_open && exception.ToString().Contains("409")) _refusedReplaced = true;
                    // brak sieci / serwer niedostępny: cisza; ponowienie przez Update
                }
                finally
                {
                    _closed = true;
                }
            });
        }

        // D70: pełny log meczu leci na kanale gzip (base64).
        static string Gunzip(string base64)
        {
            try
            {
                using (var src = new System.IO.MemoryStream(Convert.FromBase64String(base64)))
                using (var gz = new System.IO.Compression.GZipStream(src, System.IO.Compression.CompressionMode.Decompress))
                using (var reader = new System.IO.StreamReader(gz, System.Text.Encoding.UTF8))
                    return reader.ReadToEnd();
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Cancelling ends the receive loop before the socket is released.
        /// </summary>
        void OnDestroy()
        {
            _cancel?.Cancel();
            _socket?.Dispose();
        }

        /// Zrywa gniazdo i wznawia połączenie od razu, bez czekania na _retryDelay.
        public static void Reconnect()
        {
            if (_instance == null) return;
            _instance._cancel?.Cancel();
            _instance._socket?.Abort();
            _instance._retryAt = 0f;
            _instance._retryDelay = 2f;
        }

        // ---------------- wysyłanie ----------------

        static void Send(string json)
        {
            // Hub and socket are captured now, so the send task uses this socket even if Update
            // replaces _socket meanwhile; nothing is queued while closed.
            var hub = _instance;
            if (hub == null || !hub._open) return;
            var socket = hub._socket;
            if (socket == null) return;
            var bytes = System.Text.Encoding.UTF8.GetBytes(json);
            // ClientWebSocket allows only one SendAsync in flight at a time. Each send runs on its own
            // task, so this lock keeps them from overlapping; the turn is taken here, in the order of
            // the Send calls, so the lockstep inputs leave in the order they were made.
            var turn = hub._sendLock.WaitAsync();
            // The task waits for its turn, checks the state again because the socket may have
            // closed meanwhile, and releases the lock in finally so a failed send never blocks the
            // sends after it.
            _ = Task.Run(async () =>
            {
                await turn;
                try
                {
                    if (socket.State == WebSocketState.Open)
                        await socket.SendAsync(new ArraySegment<byte>(bytes),
                            WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch (Exception) { /* zerwane – odbiór to zauważy i ponowi */ }
                finally { hub._sendLock.Release(); }
            });
        }

        /// <summary>
        /// Escapes backslashes before quotes so the added escapes are not doubled, turns line
        /// breaks into spaces and treats null as empty: a"b becomes "a\"b".
        /// </summary>
        static string Quote(string s) => "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", " ") + "\"";

        // ---------------- komendy ----------------

        public static void InviteToParty(string playerId) =>
            Send("{\"t\":\"party.invite\",\"to\":" + Quote(playerId) + "}");

        /// <summary>
        /// Every invite from that party is removed locally first, even when Send drops the message.
        /// </summary>
        public static void JoinParty(string partyId)
        {
            Invites.RemoveAll(i => i.PartyId == partyId);
            Send("{\"t\":\"party.join\",\"partyId\":" + Quote(partyId) + "}");
        }

        /// Odrzuca zaproszenie. Bez powiadamiania serwera -- lokalnie.
        public static void Decline(Invite invite) => Invites.Remove(invite);

        public static void LeaveParty() => Send("{\"t\":\"party.leave\"}");
        public static void Kick(string playerId) => Send("{\"t\":\"party.kick\",\"who\":" + Quote(playerId) + "}");
        public static void SayInParty(string text) => Send("{\"t\":\"party.chat\",\"text\":" + Quote(text) + "}");

        /// Setup drużyny: lider ustawia na żywo (host meczu bierze go z party -- D42).
        public static void SetSetup(string setupJson) =>
            Send("{\"t\":\"party.setup\",\"setup\":" + Quote(setupJson) + "}");

        /// Zaczepienie: pozostali dostają Nudged.
        public static void Nudge() => Send("{\"t\":\"party.nudge\"}");

        public static void SetSlot(string slotJson) =>
            Send("{\"t\":\"party.slot\",\"slot\":" + Quote(slotJson) + "}");

        public static void StartMatch(string settingsJson) =>
            Send("{\"t\":\"match.start\",\"settings\":" + Quote(settingsJson) + "}");

        /// Kolejka (MatchmakingQueue, D73).
        public static void JoinQueue(int teamSize, string slotJson, bool ranked = false, bool clanBattle = false) =>
            Send("{\"t\":\"queue.join\",\"teamSize\":" + teamSize + ",\"version\":" + Quote(GameVersion.Full)
                 + ",\"slot\":" + Quote(slotJson) + ",\"ranked\":" + (ranked ? "true" : "false")
                 + ",\"clanBattle\":" + (clanBattle ? "true" : "false") + "}");
        public static void LeaveQueue() => Send("{\"t\":\"queue.leave\"}");

        /// Mayhem: zapis, wypis i pytanie o stan.
        public static void JoinMayhem(string slotJson) =>
            Send("{\"t\":\"mayhem.join\",\"version\":" + Quote(GameVersion.Full) + ",\"slot\":" + Quote(slotJson) + "}");
        public static void LeaveMayhem() => Send("{\"t\":\"mayhem.leave\"}");
        public static void AskMayhem() => Send("{\"t\":\"mayhem.status\"}");

        /// Podgląd rozgrywki (każdy.md): streamer zapisuje rosterek pudełka.
        public static void StreamerSlot(string code, string slotJson) =>
            Send("{\"t\":\"streamer.slot\",\"code\":" + Quote(code) + ",\"slot\":" + Quote(slotJson) + "}");

        /// Losowanie składu przez streamera.
        public static void StreamerDraw(string code, string slotJson, int teamSize, bool start) =>
            Send("{\"t\":\"streamer.draw\",\"code\":" + Quote(code) + ",\"slot\":" + Quote(slotJson)
                 + ",\"teamSize\":" + teamSize + ",\"start\":" + (start ? "true" : "false") + "}");

        public static void StreamerStart(string code, string slotJson) =>
            Send("{\"t\":\"streamer.start\",\"code\":" + Quote(code) + ",\"slot\":" + Quote(slotJson) + "}");

        /// Serwer sam zaczyna mecz drużyny z boksu (D78).
        public static void StartLobbyMatch(string lobby, string settingsJson) =>
            Send("{\"t\":\"match.start\",\"lobby\":" + Quote(lobby) + ",\"settings\":" + Quote(settingsJson) + "}");

        // Gracze w meczu (D73): wejścia do danej tury i hash stanu.
        public static void SendInputs(int upTo, List<int> inputs) =>
            Send("{\"t\":\"match.input\",\"upTo\":" + upTo + ",\"inputs\":[" + string.Join(",", inputs) + "]}");
        /// <summary>
        /// The hash goes as a quoted decimal string, so a receiver that reads JSON numbers as
        /// doubles does not round values above 2^53.
        /// </summary>
        public static void SendHash(int turn, ulong hash) =>
            Send("{\"t\":\"match.hash\",\"turn\":" + turn + ",\"hash\":\"" + hash + "\"}");
        public static void LeaveMatch() => Send("{\"t\":\"match.leave\"}");

        /// Wchodzę do boksu jako kibic (D73): watch.join z kodem drużyny.
        public static void WatchLobby(string code) =>
            Send("{\"t\":\"watch.join\",\"kind\":\"streamer\",\"code\":" + Quote(code) + "}");

        // Emotki w meczu (D74).
        public static void SendEmote(int emote) => Send("{\"t\":\"match.emote\",\"emote\":" + emote + "}");

        /// <summary>
        /// Returns null instead of throwing; used for entries of a watch.batch log.
        /// </summary>
        public static Msg Parse(string json)
        {
            try { return JsonUtility.FromJson<Msg>(json); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Text that fails to parse is ignored, and message types not listed below fall through
        /// without effect.
        /// </summary>
        void Handle(string json)
        {
            Msg m;
            try { m = JsonUtility.FromJson<Msg>(json); }
            catch (Exception) { return; }

            switch (m.t)
            {
                case "presence":
                    // FriendOnline fires only when the id is newly added, so a repeated online
                    // presence does not fire it again.
                    if (m.online) { if (Online.Add(m.playerId)) FriendOnline?.Invoke(m.playerId); }
                    else Online.Remove(m.playerId);
                    break;
                case "friends": FriendsChanged?.Invoke(); break;
                case "dm":
                    // A first message from a sender stores 1, the next one 2.
                    Unread[m.from] = (Unread.TryGetValue(m.from, out int n) ? n : 0) + 1;
                    DirectMessage?.Invoke(m);
                    GameAudio.PlayMessage();
                    break;
                case "party.invite":
                    // A newer invite from the same sender replaces the older one and restarts its
                    // 120 s lifetime.
                    Invites.RemoveAll(i => i.From == m.from);
                    Invites.Add(new Invite { PartyId = m.partyId, From = m.from, Name = m.name, At = Time.unscaledTime });
                    GameAudio.Play("klik", 0.6f);
                    break;
                case "party":
                    // Captured before Party is overwritten so the join line is added only on the
                    // change from no party to a party.
                    var wasInParty = InParty;
                    Party = m.party != null && !string.IsNullOrEmpty(m.party.id) ? m.party : null;   // party.none = pusta → null
                    // Wyjście czyści czat, wejście dopisuje linię systemową.
                    if (!InParty) PartyChat.Clear();
                    else if (!wasInParty) PartyChat.Add(new ChatLine { System = true, Text = GameText.Get("party.joined") });
                    break;
                case "party.chat":
                    // A line counts as the player's own when the sender matches the profile id;
                    // own lines play no sound.
                    PartyChat.Add(new ChatLine { Name = m.name, Text = m.text, Mine = m.from == _profile?.ServerPlayerId });
                    if (m.from != _profile?.ServerPlayerId) GameAudio.PlayMessage();
                    if (PartyChat.Count > 100) PartyChat.RemoveAt(0);
                    break;
                case "error": Error?.Invoke(m.error); break;
                case "session_replaced":
                    // Inna sesja tego konta przejęła połączenie.
                    SessionNotice.MarkReplaced();
                    break;
                // Clan notices are passed through whole; subscribers read the fields they need
                // from Msg.
                case "clan.invite": case "clan.request": case "clan.joined": case "clan.kicked": case "clan.changed":
                    ClanEvent?.Invoke(m);
                    break;
                case "party.nudge": Nudged?.Invoke(); break;

                // --- bramka meczu online (D73) ---
                case "match.start":
                    // A started match ends any queue search shown locally.
                    Queue = null;
                    // D70: log meczu przyszedł na kanale gzip -- rozpakuj, dalej idzie czysty JSON
                    if (!string.IsNullOrEmpty(m.settingsGz)) m.settings = Gunzip(m.settingsGz);
                    // A spectating start has no delay; players and spectators get separate events
                    // with the same match id and settings.
                    if (m.spectate) WatchDelay = 0;
                    if (m.spectate) WatchStarted?.Invoke(m.match, m.settings);
                    else MatchStarted?.Invoke(m.match, m.settings);
                    break;
                case "watch.start":   // kibic z opóźnieniem (D74)
                    WatchDelay = m.delay;
                    WatchStarted?.Invoke(m.match, m.settings);
                    break;
                case "watch.batch":               // kibic: nadgonienie zaległych wejść
                    // Each log entry is a full JSON message parsed again; only inputs and drops
                    // are replayed, in order, and a null log counts as empty.
                    foreach (var raw in (m.log ?? new string[0]))
                    {
                        var e = Parse(raw);
                        if (e?.t == "match.input") MatchInput?.Invoke(e);
                        else if (e?.t == "match.drop") MatchDrop?.Invoke(e);
                    }
                    break;
                case "watch.end": WatchEnded?.Invoke(); break;     // mecz skończony: wyczyść stan kibica
                case "streamer.drawn": StreamerDrawn?.Invoke(m); break;   // serwer sam wylosował i wpuszcza
                case "streamer.found":            // bez rosteru to jeszcze losowanie,
                    // A found message without a roster is still the drawing stage and raises
                    // nothing.
                    if (m.roster != null && m.roster.Count > 0) StreamerFound?.Invoke(m);   // nie finisz
                    break;
                case "mayhem.state":
                    // Relative seconds become local unscaled time: startsIn 45 received at time
                    // 100 gives StartsAt 145.
                    Mayhem = new MayhemStatus { On = m.on, SignedUp = m.signedUp, TooFew = m.tooFew,
                        Count = m.count, Max = m.max, Min = m.min,
                        StartsAt = Time.unscaledTime + m.startsIn };
                    break;
                case "queue.state":
                    // Leaving the queue clears the local state and the pending clan question;
                    // three reasons become error keys, others stay silent.
                    if (!m.queued)                              // wyszedłem z kolejki
                    {
                        Queue = null; ClanWaitAsked = false;
                        if (m.reason == "clan_none") Error?.Invoke("clan_battle_none");
                        if (m.reason == "party_changed") Error?.Invoke("queue_party_changed");
                        if (m.reason == "maintenance") Error?.Invoke("maintenance");
                        break;
                    }
                    // The existing status object is reused across updates.
                    if (Queue == null) Queue = new QueueStatus();
                    Queue.TeamSize = m.teamSize;
                    Queue.ClanBattle = m.clanBattle;
                    Queue.Waiting = m.waiting;
                    // Falls back to 30 when the server sends zero or less.
                    Queue.BotsAfter = m.botsAfter > 0 ? m.botsAfter : 30;
                    // Back-dated by the server's waited value: waited 12 received at time 100
                    // gives Since 88, so now minus Since keeps counting locally.
                    Queue.Since = Time.unscaledTime - m.waited;     // odmierzanie lokalnie od startu kolejki
                    Queue.Found = false;
                    break;
                case "party.stay":   // ktoś wyszedł z drużyny
                    PartyStayed?.Invoke(m.name);
                    break;
                case "queue.clan_wait":   // serwer pyta: zostawić rosterek w kolejce?
                    ClanWaitAsked = true;
                    break;
                case "queue.found":               // szukanie zakończone
                    // Clans are kept only when exactly two sides arrive; QueueFound goes only to
                    // the host, and only with a non-empty roster.
                    if (Queue != null) Queue.Found = true;
                    ClanWaitAsked = false;
                    CurrentClans = m.clans != null && m.clans.Count == 2 ? m.clans : null;
                    if (m.host == _profile?.ServerPlayerId && m.roster != null && m.roster.Count > 0)
                        QueueFound?.Invoke(m);
                    break;
                case "maintenance":               // przerwa zapowiedziana (D75)
                    // Start time, length and server time are passed on without local conversion.
                    MaintenanceNotice.Apply(m.startsAt, m.minutes, m.now);
                    break;

                // Match messages are forwarded as they are; their state lives with the
                // subscribers.
                case "match.input": MatchInput?.Invoke(m); break;
                case "match.drop": MatchDrop?.Invoke(m); break;
                case "match.resume": MatchResume?.Invoke(m); break;   // wpuszczenie do walki w toku
                case "match.none": MatchNone?.Invoke(); break;   // już po meczu: wyczyść stan meczu
                case "match.back": MatchBack?.Invoke(m.playerId); break;
                case "match.emote": MatchEmote?.Invoke(m.from, m.emote); break;
            }
        }

        /// <summary>
        /// One flat class for every message type; JsonUtility fills the fields a message carries,
        /// and the rest keep their defaults.
        /// </summary>
        [Serializable]
        public sealed class Msg
        {
            public string t;
            public long id;
            public string from;
            public string name;
            public string text;
            public long at;
            public string playerId;
            public bool online;
            public string error;
            public string partyId;
            public string clanName;
            public string tag;
            public PartyState party;
            public int upTo;
            public int[] inputs;
            public int afterTick;
            public string match;
            public string settings;
            public string settingsGz;
            public string[] log;
            public string host;
            public int emote;
            public bool queued;
            public int teamSize;
            public int waited;
            public int waiting;
            public int botsAfter;
            public string reason;
            public string lobby;
            public List<RosterEntry> roster;
            public List<ClanSide> clans;
            public bool clanBattle;
            public int keepMinutes;
            public bool spectate;
            public int delay;
            public bool on;
            public bool signedUp;
            public bool tooFew;
            public int count;
            public int max;
            public int min;
            public int startsIn;
            public int bots;
            public long startsAt;
            public long now;
            public int minutes;
        }

        /// <summary>
        /// StartsAt is in local unscaled time, not server time.
        /// </summary>
        public sealed class MayhemStatus
        {
            public bool On;
            public bool SignedUp;
            public bool TooFew;
            public int Count;
            public int Max;
            public int Min;
            public float StartsAt;
        }

        /// <summary>
        /// JsonUtility reads nested custom types only when they are marked Serializable.
        /// </summary>
        [Serializable]
        public sealed class RosterEntry
        {
            public string playerId;
            public string name;
            public int team;
            public string slot;
            public bool incognito;
            public bool almost;
            public int rating;
            public int skill;
        }

        [Serializable]
        public sealed class ClanSide
        {
            public int team;
            public int id;
            public int rank;
            public int points;
            public string name;
            public string tag;
            public string flag;
        }

        /// <summary>
        /// Since is the local unscaled time the search began; BotsAfter is 30 unless the server
        /// sends a positive value.
        /// </summary>
        public sealed class QueueStatus
        {
            public bool ClanBattle;
            public int TeamSize;
            public int Waiting;
            public float Since;
            public bool Found;
            public int BotsAfter = 30;
        }

        [Serializable]
        public sealed class PartyMember
        {
            public string playerId;
            public string name;
            public bool leader;
            public string slot;
        }

        [Serializable]
        public sealed class PartyState
        {
            public string id;
            public string leader;
            public string setup;
            public bool inMatch;
            public List<PartyMember> members = new List<PartyMember>();
        }

        /// <summary>
        /// System marks the local line added on joining a party; At is the local time the line was
        /// created.
        /// </summary>
        public sealed class ChatLine
        {
            public string Name;
            public string Text;
            public bool Mine;
            public bool System;
            public DateTime At = DateTime.Now;
        }

        /// <summary>
        /// At is unscaled time of arrival, used for the 120 s expiry in Update.
        /// </summary>
        public sealed class Invite
        {
            public string PartyId;
            public string From;
            public string Name;
            public float At;
        }
    }
}
