// Stand-in for the game's server: the /ws relay for presence, parties, the queue, Mayhem, streamer lobbies and lockstep matches.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TankTyrant.Meta;
using TankTyrant.Sim;
using TankTyrant.Sim.Math;

namespace TankTyrant.Server;

sealed class Conn
{
    public Player Player;
    public string Session;
    public WebSocket Socket;
    public readonly Channel<string> Out = Channel.CreateUnbounded<string>();
}

sealed class Party
{
    public string Id, Setup = "";
    public Player Leader;
    public bool InMatch;
    public readonly List<Player> Members = new();
    public readonly Dictionary<Player, string> Slots = new();
    public readonly HashSet<Player> Invited = new();
}

/// <summary>One queue.join: a lone pilot or a whole party, with each one's slot.</summary>
sealed class Queued
{
    public List<(Player Player, string Slot)> Group;
    public Party Party;
    public int TeamSize;
    public bool Ranked, ClanBattle;
    public string Version;
    public DateTime Since;
    public int Team;
}

sealed class Match
{
    public string Id, Settings, Host;
    public bool ServerClock;
    /// <summary>The seated humans in seat order, and the tank each one drives.</summary>
    public readonly List<Player> Owners = new();
    public readonly Dictionary<Player, string> Tanks = new();
    public readonly Dictionary<Player, DateTime> Away = new();
    public readonly HashSet<Player> Left = new();
    public readonly Dictionary<Player, int> UpTo = new();
    /// <summary>Every match.input and match.drop as sent, for match.resume.</summary>
    public readonly List<string> Log = new();
    public readonly SpectatorFeed Feed = new();
    public readonly List<(Player Player, int Sent)> Watchers = new();
    public int Delay;
    public Lobby Lobby;
    public Party Party;
    public DateTime Started;
    public int Released = -1;
    public readonly List<int> Pending = new();

    public bool Present(Player p) => Owners.Contains(p) && !Away.ContainsKey(p) && !Left.Contains(p);
}

sealed class Relay
{
    /// <summary>The sim's ticks per second, the rate a Mayhem clock releases ticks at.</summary>
    static readonly int TicksPerSecond = (Fix64.One / SimConstants.Dt).FloorToInt();
    /// <summary>How often a clock streams at the latest, as the clients' idle flush does (6 ticks).</summary>
    const int FlushTicks = 6;
    const int Fields = 7;

    readonly State _s;
    readonly Dictionary<Player, Conn> _conns = new();
    readonly Dictionary<string, Party> _parties = new();
    readonly Dictionary<Player, Party> _partyOf = new();
    readonly List<Queued> _queue = new();
    /// <summary>Queue lobbies handed out with queue.found: their host and seats, until the host starts.</summary>
    readonly Dictionary<string, (Player Host, HashSet<Player> Seats, List<Party> Parties)> _found = new();
    readonly Dictionary<Player, string> _mayhem = new();
    DateTime _mayhemAt;
    readonly Dictionary<string, Match> _matches = new();
    readonly Dictionary<Player, Match> _matchOf = new();
    /// <summary>Ended matches whose watchers are still behind the delay: fed until each one's feed is through.</summary>
    readonly List<Match> _ended = new();
    /// <summary>Pilots whose match ended while they were away: they hear match.none when back.</summary>
    readonly HashSet<Player> _gone = new();

    public Relay(State s) { _s = s; }

    int BotsAfter => _s.Setting("BotsAfter", 30);
    int ResumeSeconds => _s.Setting("ResumeSeconds", 90);
    int MayhemEvery => _s.Setting("MayhemEvery", 60);
    int MayhemMin => _s.Setting("MayhemMin", TankTyrant.Sim.Match.MayhemRules.MinPublicPlayers);
    /// <summary>Seconds of a Mayhem round the clock releases per real second (1, as the real server; more for short tests).</summary>
    int MayhemClock => _s.Setting("MayhemClock", 1);

    // --- the socket -----------------------------------------------------------------------------

    public void Map(WebApplication app)
    {
        app.Map("/ws", async (HttpContext http) =>
        {
            if (!http.WebSockets.IsWebSocketRequest) return Results.BadRequest();
            Conn conn;
            lock (_s.Gate)
            {
                var p = _s.Auth(http, false, out _, out var refusal);
                if (refusal != null) return refusal;
                if (p == null) return Api.No("unauthorized", 401);
                conn = new Conn { Player = p, Session = OneSession.Clean(http.Request.Headers["X-TT-Session"]) };
            }
            conn.Socket = await http.WebSockets.AcceptWebSocketAsync();
            lock (_s.Gate) Connected(conn);
            var sending = Task.Run(() => SendLoop(conn));
            try { await ReceiveLoop(conn); }
            finally
            {
                lock (_s.Gate) Disconnected(conn);
                conn.Out.Writer.TryComplete();
            }
            await sending;
            return Results.Empty;
        });
    }

    async Task ReceiveLoop(Conn conn)
    {
        var buffer = new byte[16384];
        var message = new System.IO.MemoryStream();
        try
        {
            while (conn.Socket.State == WebSocketState.Open)
            {
                var r = await conn.Socket.ReceiveAsync(buffer, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var o = J.Parse(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                message.SetLength(0);
                if (o != null) lock (_s.Gate) Handle(conn, o);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or System.IO.IOException) { }
    }

    static async Task SendLoop(Conn conn)
    {
        try
        {
            await foreach (string text in conn.Out.Reader.ReadAllAsync())
                await conn.Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            if (conn.Socket.State == WebSocketState.Open)
                await conn.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or System.IO.IOException or ObjectDisposedException)
        {
            conn.Socket.Abort();
        }
    }

    public void Push(Player p, object message)
    {
        if (p != null && _conns.TryGetValue(p, out var conn))
            conn.Out.Writer.TryWrite(message as string ?? (message is JsonNode node ? node.ToJsonString(Api.Json) : JsonSerializer.Serialize(message, Api.Json)));
    }

    void Error(Player p, string key) => Push(p, new { t = "error", error = key });

    public bool IsOnline(Player p) => _conns.ContainsKey(p);
    public bool InMatch(Player p) => _matchOf.ContainsKey(p);

    public object Counts() => new
    {
        online = _conns.Count, ai = 0, inGame = _matchOf.Keys.Count(_conns.ContainsKey), queue = _queue.Sum(q => q.Group.Count),
    };

    /// <summary>Another session took the account over: the socket of the old one is told and closed.
    /// True when that old socket was still open.</summary>
    public bool Replaced(Player p, string previous)
    {
        if (!_conns.TryGetValue(p, out var conn) || conn.Session != previous) return false;
        Push(p, new { t = "session_replaced" });
        conn.Out.Writer.TryComplete();
        return true;
    }

    public void Disconnect(Player p)
    {
        if (_conns.TryGetValue(p, out var conn)) conn.Out.Writer.TryComplete();
    }

    public void Presence(Player p, bool online)
    {
        foreach (var f in p.Friends) Push(f, new { t = "presence", playerId = p.Id, online });
    }

    public void Maintenance()
    {
        foreach (var p in _conns.Keys.ToList())
            Push(p, new { t = "maintenance", startsAt = _s.MaintenanceAt, minutes = _s.MaintenanceMinutes, now = State.Unix(DateTime.UtcNow) });
        if (MaintenanceBlocks())
            foreach (var q in _queue.ToList()) Unqueue(q, "maintenance");
    }

    bool MaintenanceBlocks() => TankTyrant.Meta.Maintenance.BlocksNewMatches(_s.MaintenanceAt, _s.MaintenanceMinutes, State.Unix(DateTime.UtcNow));

    void Connected(Conn conn)
    {
        var p = conn.Player;
        if (_conns.TryGetValue(p, out var old)) old.Out.Writer.TryComplete();
        _conns[p] = conn;
        if (!p.Hidden) Presence(p, true);
        if (_partyOf.TryGetValue(p, out var party)) Push(p, PartyMessage(party));
        if (_s.MaintenanceAt > 0) Push(p, new { t = "maintenance", startsAt = _s.MaintenanceAt, minutes = _s.MaintenanceMinutes, now = State.Unix(DateTime.UtcNow) });
        // A seat the pilot still holds is resumed; the others hear they are back if they saw them drop.
        if (_matchOf.TryGetValue(p, out var m))
        {
            bool dropped = m.Away.Remove(p);
            Push(p, new { t = "match.resume", match = m.Id, settings = m.Settings, log = m.Log });
            if (dropped) foreach (var o in m.Owners.Where(o => o != p && m.Present(o))) Push(o, new { t = "match.back", playerId = p.Id });
        }
        else if (_gone.Remove(p)) Push(p, new { t = "match.none" });
    }

    void Disconnected(Conn conn)
    {
        var p = conn.Player;
        if (!_conns.TryGetValue(p, out var now) || now != conn) return;
        _conns.Remove(p);
        if (!p.Hidden) Presence(p, false);
        foreach (var q in _queue.Where(q => q.Group.Any(g => g.Player == p)).ToList()) Unqueue(q, "");
        if (_mayhem.Remove(p)) MayhemState();
        foreach (var m in _matches.Values.Concat(_ended)) m.Watchers.RemoveAll(w => w.Player == p);
        if (_matchOf.TryGetValue(p, out var match) && match.Present(p))
        {
            match.Away[p] = DateTime.UtcNow;
            Drop(match, p);
        }
    }

    void Handle(Conn conn, JsonObject o)
    {
        var p = conn.Player;
        switch (o.S("t"))
        {
            case "ping": Push(p, new { t = "pong" }); break;
            case "party.invite": PartyInvite(p, _s.Find(o.S("to"))); break;
            case "party.join": PartyJoin(p, o.S("partyId")); break;
            case "party.leave": LeaveParty(p); break;
            case "party.kick":
                if (_partyOf.TryGetValue(p, out var kp) && kp.Leader == p && _s.Find(o.S("who")) is { } who && kp.Members.Contains(who) && who != p) LeaveParty(who);
                break;
            case "party.chat":
                if (_partyOf.TryGetValue(p, out var cp))
                    foreach (var m in cp.Members) Push(m, new { t = "party.chat", from = p.Id, name = p.Name, text = o.S("text") ?? "" });
                break;
            case "party.setup":
                if (_partyOf.TryGetValue(p, out var sp) && sp.Leader == p) { sp.Setup = o.S("setup") ?? ""; PartyChanged(sp, false); }
                break;
            case "party.slot":
                if (_partyOf.TryGetValue(p, out var lp)) { lp.Slots[p] = o.S("slot") ?? ""; PartyChanged(lp, false); }
                break;
            case "party.nudge": case "party.stay":
                if (_partyOf.TryGetValue(p, out var np))
                    foreach (var m in np.Members.Where(m => m != p)) Push(m, new { t = o.S("t"), name = p.Name });
                break;
            case "queue.join": QueueJoin(p, o); break;
            case "queue.leave":
                foreach (var q in _queue.Where(q => q.Group.Any(g => g.Player == p)).ToList()) Unqueue(q, "");
                break;
            case "mayhem.join":
                if (!_mayhem.ContainsKey(p) && _mayhem.Count >= StreamerLobby.MaxMayhemPlayers) { Error(p, "mayhem_full"); break; }
                _mayhem[p] = o.S("slot") ?? "";
                MayhemState();
                break;
            case "mayhem.leave": _mayhem.Remove(p); MayhemState(); Push(p, MayhemMessage(p)); break;
            case "mayhem.status": Push(p, MayhemMessage(p)); break;
            case "streamer.slot":
                if (Lobby(o) is { } sl && (sl.Entry(p) is { } e)) e.Slot = o.S("slot");
                break;
            case "streamer.draw": StreamerDraw(p, o); break;
            case "streamer.start": StreamerStart(p, o); break;
            case "watch.join": Watch(p, o); break;
            case "match.start": MatchStart(p, o); break;
            case "match.input": Input(p, o); break;
            case "match.emote":
                if (_matchOf.TryGetValue(p, out var em))
                    foreach (var m in em.Owners.Where(m => m != p && em.Present(m))) Push(m, new { t = "match.emote", from = p.Id, emote = o.I("emote") });
                break;
            case "match.leave": Leave(p); break;
            // match.hash and match.simresult are for the real server's own checks; nothing answers them.
        }
    }

    // --- parties --------------------------------------------------------------------------------

    static object PartyMessage(Party party) => new
    {
        t = "party",
        party = party == null ? (object)new { id = "" } : new
        {
            id = party.Id, leader = party.Leader.Id, setup = party.Setup, inMatch = party.InMatch,
            members = party.Members.Select(m => new { playerId = m.Id, name = m.Name, leader = m == party.Leader, slot = party.Slots.TryGetValue(m, out var s) ? s : "" }),
        },
    };

    void PartyInvite(Player p, Player to)
    {
        if (to == null || to == p) { Error(p, "party_unknown"); return; }
        if (!IsOnline(to)) { Error(p, "party_offline"); return; }
        if (to.LeaveMeAlone && !to.Friends.Contains(p)) { Error(p, "party_closed"); return; }
        if (!_partyOf.TryGetValue(p, out var party))
        {
            party = new Party { Id = Guid.NewGuid().ToString("N"), Leader = p };
            party.Members.Add(p);
            _parties[party.Id] = party;
            _partyOf[p] = party;
            Push(p, PartyMessage(party));
        }
        if (party.Members.Count >= PvpMaxParty) { Error(p, "party_full"); return; }
        party.Invited.Add(to);
        Push(to, new { t = "party.invite", partyId = party.Id, from = p.Id, name = p.Name });
    }

    /// <summary>The most pilots a party holds, as the client's PvP queue allows.</summary>
    const int PvpMaxParty = 5;

    void PartyJoin(Player p, string id)
    {
        if (id == null || !_parties.TryGetValue(id, out var party) || !party.Invited.Remove(p)) { Error(p, "party_gone"); return; }
        if (party.Members.Count >= PvpMaxParty) { Error(p, "party_full"); return; }
        LeaveParty(p);
        party.Members.Add(p);
        _partyOf[p] = party;
        PartyChanged(party, true);
    }

    void LeaveParty(Player p)
    {
        if (!_partyOf.Remove(p, out var party)) return;
        party.Members.Remove(p);
        party.Slots.Remove(p);
        Push(p, PartyMessage(null));
        if (party.Members.Count == 0) { _parties.Remove(party.Id); return; }
        if (party.Leader == p) party.Leader = party.Members[0];
        PartyChanged(party, true);
    }

    /// <summary>Tells every member; a change of members also takes the party out of the queue.</summary>
    void PartyChanged(Party party, bool members)
    {
        if (members)
            foreach (var q in _queue.Where(q => q.Party == party).ToList()) Unqueue(q, "party_changed");
        foreach (var m in party.Members) Push(m, PartyMessage(party));
    }

    // --- the PvP queue --------------------------------------------------------------------------

    void QueueJoin(Player p, JsonObject o)
    {
        if (MaintenanceBlocks()) { Push(p, new { t = "queue.state", queued = false, reason = "maintenance" }); return; }
        var group = new List<(Player, string)> { (p, o.S("slot") ?? "") };
        _partyOf.TryGetValue(p, out var party);
        if (party != null && party.Members.Count > 1)
        {
            if (party.Leader != p) { Error(p, "not_leader"); return; }
            group.AddRange(party.Members.Where(m => m != p).Select(m => (m, party.Slots.TryGetValue(m, out var s) ? s : "")));
        }
        else party = null;
        bool clanBattle = o.B("clanBattle");
        if (clanBattle && (p.Clan == null || group.Any(g => g.Item1.Clan != p.Clan)))
        {
            Push(p, new { t = "queue.state", queued = false, reason = "clan_none" });
            return;
        }
        foreach (var q in _queue.Where(q => q.Group.Any(g => group.Any(x => x.Item1 == g.Player))).ToList()) _queue.Remove(q);
        var entry = new Queued
        {
            Group = group, Party = party, TeamSize = Math.Max(1, o.I("teamSize")), Ranked = o.B("ranked"), ClanBattle = clanBattle,
            Version = o.S("version") ?? "", Since = DateTime.UtcNow,
        };
        _queue.Add(entry);
        QueueStates();
        FormMatches();
    }

    bool SameQueue(Queued a, Queued b) => a.TeamSize == b.TeamSize && a.Ranked == b.Ranked && a.ClanBattle == b.ClanBattle && a.Version == b.Version;

    void QueueStates()
    {
        foreach (var q in _queue)
            foreach (var (m, _) in q.Group)
                Push(m, new
                {
                    t = "queue.state", queued = true, teamSize = q.TeamSize, clanBattle = q.ClanBattle,
                    waiting = _queue.Where(o => SameQueue(o, q)).Sum(o => o.Group.Count), botsAfter = BotsAfter,
                    waited = (int)(DateTime.UtcNow - q.Since).TotalSeconds,
                });
    }

    void Unqueue(Queued q, string reason)
    {
        if (!_queue.Remove(q)) return;
        foreach (var (m, _) in q.Group) Push(m, new { t = "queue.state", queued = false, reason });
        QueueStates();
    }

    /// <summary>
    /// Seats whoever waits for the same kind of match: two teams of the asked size, a party
    /// kept on one side. A full match goes at once; after BotsAfter seconds the oldest goes with
    /// whoever is there, and the host's client fills the empty seats with bots. A clan battle needs
    /// two parties of different clans.
    /// </summary>
    void FormMatches()
    {
        foreach (var first in _queue.OrderBy(q => q.Since).ToList())
        {
            if (!_queue.Contains(first)) continue;
            var same = _queue.Where(q => SameQueue(q, first)).OrderBy(q => q.Since).ToList();
            if (first.ClanBattle)
            {
                var other = same.FirstOrDefault(q => q != first && q.Group[0].Player.Clan != first.Group[0].Player.Clan && q.Group.Count == first.Group.Count);
                if (other != null) { first.Team = 0; other.Team = 1; Found(new List<Queued> { first, other }); }
                continue;
            }
            var size = new int[2];
            var chosen = new List<Queued>();
            foreach (var q in same)
            {
                int team = size[0] <= size[1] ? 0 : 1;
                if (size[team] + q.Group.Count > q.TeamSize) team = 1 - team;
                if (size[team] + q.Group.Count > q.TeamSize) continue;
                q.Team = team;
                size[team] += q.Group.Count;
                chosen.Add(q);
            }
            bool full = size[0] == first.TeamSize && size[1] == first.TeamSize;
            if (!chosen.Contains(first)) continue;
            if (full || (DateTime.UtcNow - first.Since).TotalSeconds >= BotsAfter) Found(chosen);
        }
    }

    void Found(List<Queued> entries)
    {
        string lobby = "q" + Guid.NewGuid().ToString("N");
        var first = entries[0];
        var roster = entries.SelectMany(q => q.Group.Select(g => new
        {
            playerId = g.Player.Id, name = g.Player.Name, team = q.Team, slot = g.Slot, incognito = g.Player.Incognito, almost = false,
            rating = g.Player.Stat(first.Ranked ? "ranked" : "pvp"), skill = 0,
        })).ToList();
        var clans = first.ClanBattle ? entries.Select(q => (object)new
        {
            team = q.Team, id = q.Group[0].Player.Clan.Id, rank = ClanRanks.RankOf(q.Group[0].Player.Clan.Points),
            points = q.Group[0].Player.Clan.Points, name = q.Group[0].Player.Clan.Name, tag = q.Group[0].Player.Clan.Tag, flag = q.Group[0].Player.Clan.Flag,
        }).ToList() : null;
        var host = first.Group[0].Player;
        _found[lobby] = (host, entries.SelectMany(q => q.Group.Select(g => g.Player)).ToHashSet(), entries.Select(q => q.Party).Where(x => x != null).ToList());
        foreach (var q in entries) _queue.Remove(q);
        foreach (var q in entries)
            foreach (var (m, _) in q.Group)
                Push(m, new { t = "queue.found", host = host.Id, roster, clans, teamSize = first.TeamSize, lobby });
        QueueStates();
    }

    // --- Mayhem ---------------------------------------------------------------------------------

    object MayhemMessage(Player p) => new
    {
        t = "mayhem.state", on = true, signedUp = _mayhem.ContainsKey(p), tooFew = _mayhem.Count < MayhemMin, count = _mayhem.Count,
        max = StreamerLobby.MaxMayhemPlayers, min = MayhemMin, startsIn = Math.Max(0, (int)Math.Ceiling((_mayhemAt - DateTime.UtcNow).TotalSeconds)),
    };

    void MayhemState()
    {
        foreach (var p in _mayhem.Keys) Push(p, MayhemMessage(p));
    }

    /// <summary>A Mayhem round starts every MayhemEvery seconds with whoever signed up, when they are enough.</summary>
    void MayhemRound()
    {
        if (_mayhemAt == default) _mayhemAt = DateTime.UtcNow.AddSeconds(MayhemEvery);
        if (DateTime.UtcNow < _mayhemAt) return;
        _mayhemAt = DateTime.UtcNow.AddSeconds(MayhemEvery);
        if (_mayhem.Count >= MayhemMin && !MaintenanceBlocks())
        {
            var players = _mayhem.ToList();
            _mayhem.Clear();
            StartMatch(MayhemSettings(players, false), players[0].Key, players.Select(x => x.Key).ToHashSet(), null, null);
            foreach (var (p, _) in players) Push(p, MayhemMessage(p));
        }
        MayhemState();
    }

    /// <summary>The settings of a Mayhem match the server itself starts: one seat per pilot, each its own team.</summary>
    string MayhemSettings(List<KeyValuePair<Player, string>> players, bool mega)
    {
        var bytes = new byte[8];
        _s.Rng.NextBytes(bytes);
        var seats = new JsonArray();
        string version = null;
        foreach (var (p, slotJson) in players)
        {
            var slot = J.Parse(slotJson) ?? new JsonObject();
            version ??= slot.S("version");
            seats.Add(new JsonObject
            {
                ["owner"] = p.Id, ["almost"] = "", ["name"] = p.Name, ["team"] = seats.Count, ["tankId"] = slot.S("tankId") ?? "",
                ["botSkill"] = 0, ["stats"] = slot["stats"]?.DeepClone() ?? new JsonArray(), ["uniqueEffects"] = slot.I("uniqueEffects"),
                ["pilot"] = slot["pilot"]?.DeepClone(), ["pilotSeed"] = 0, ["botTarget"] = 0, ["incognito"] = p.Incognito,
            });
        }
        return new JsonObject
        {
            ["version"] = version ?? "", ["seed"] = BitConverter.ToUInt64(bytes).ToString(), ["noCrates"] = false, ["mapId"] = "",
            ["randomMap"] = false, ["mode"] = "mayhem", ["mega"] = mega, ["teamSize"] = 1, ["difficulty"] = 1,
            ["host"] = players[0].Key.Id, ["players"] = seats,
        }.ToJsonString(Api.Json);
    }

    // --- streamer lobbies -----------------------------------------------------------------------

    Lobby Lobby(JsonObject o) => _s.Streamers.Lobbies.TryGetValue(o.S("code") ?? "", out var l) ? l : null;

    /// <summary>The host draws the teams among the waiting pilots by the shared draw rules.</summary>
    void StreamerDraw(Player p, JsonObject o)
    {
        var l = Lobby(o);
        if (l == null || !l.Runs(p) || l.Status != "open") { Error(p, "lobby_unknown"); return; }
        var mine = l.Entry(p);
        if (mine != null) mine.Slot = o.S("slot");
        var candidates = l.Entries.Where(e => e.State != "kicked" && e.Player != p).Select(e => new DrawCandidate
        {
            Id = e.Player.Id, JustPlayed = l.JustPlayed.Contains(e.Player),
            Eligible = IsOnline(e.Player) && J.Parse(e.Slot) is { } slot && !slot.B("busy"),
        }).ToList();
        var r = TankTyrant.Meta.StreamerDraw.Draw(candidates, o.I("teamSize"), l.HostPlays && mine != null ? 0 : -1, n => _s.Rng.Next(n));
        if (!r.Ok) { Error(p, r.Error); return; }
        foreach (var e in l.Entries.Where(e => e.State != "kicked")) { e.State = "waiting"; e.Team = -1; }
        foreach (var e in l.Entries.Where(e => r.TeamA.Contains(e.Player.Id) || r.TeamB.Contains(e.Player.Id)))
        {
            e.State = "picked";
            e.Team = r.TeamA.Contains(e.Player.Id) ? 0 : 1;
        }
        if (l.HostPlays && mine != null) { mine.State = "picked"; mine.Team = 0; }
        Push(p, new { t = "streamer.drawn", reason = r.Smaller ? "smaller" : "", teamSize = r.TeamSize, waiting = l.Entries.Count(e => e.State == "waiting") });
        if (o.B("start")) StreamerStart(p, o);
    }

    /// <summary>
    /// PvP: the picked pilots go to the host's client as streamer.found, which builds the match and
    /// starts it with match.start. Mayhem and mega: the server starts it with everyone waiting.
    /// </summary>
    void StreamerStart(Player p, JsonObject o)
    {
        var l = Lobby(o);
        if (l == null || !l.Runs(p) || l.Status != "open") { Error(p, "lobby_unknown"); return; }
        if (l.Entry(p) is { } mine) mine.Slot = o.S("slot");
        if (l.Kind != "pvp")
        {
            var players = l.Entries.Where(e => e.State != "kicked" && e.Slot != null && IsOnline(e.Player))
                .Take(l.MaxPlayers).Select(e => new KeyValuePair<Player, string>(e.Player, e.Slot)).ToList();
            if (players.Count < StreamerLobby.MinMayhemPlayers) { Error(p, "too_few"); return; }
            StartMatch(MayhemSettings(players, l.Kind == "mega"), players[0].Key, players.Select(x => x.Key).ToHashSet(), l, null);
            return;
        }
        var picked = l.Entries.Where(e => e.State == "picked" && e.Slot != null).OrderBy(e => e.Team).ToList();
        if (picked.Count == 0) { Error(p, "too_few"); return; }
        l.Seats = picked.Select(e => e.Player).ToHashSet();
        var roster = picked.Select(e => new
        {
            playerId = e.Player.Id, name = e.Player.Name, team = e.Team, slot = e.Slot, incognito = e.Player.Incognito, almost = false,
            rating = e.Player.Stat("pvp"), skill = 0,
        });
        var host = picked.Find(e => e.Player == p)?.Player ?? picked[0].Player;
        Push(p, new
        {
            t = "streamer.found", roster, host = host.Id, lobby = l.Code,
            teamSize = Math.Max(picked.Count(e => e.Team == 0), picked.Count(e => e.Team == 1)),
        });
    }

    /// <summary>A spectator joins a lobby's running match, if the spectator rules let them.</summary>
    void Watch(Player p, JsonObject o)
    {
        var l = Lobby(o);
        var m = l?.Match;
        var facts = new WatchFacts
        {
            Kind = WatchKind.StreamerLobby, MatchRunning = m != null, PlaysInMatch = m != null && m.Present(p),
            Busy = _matchOf.TryGetValue(p, out var other) && other != m, Spectators = m?.Watchers.Count ?? 0,
            LobbyState = l?.Entry(p)?.State, Banned = l != null && l.Banned.Contains(p), RunsLobby = l != null && l.Runs(p),
        };
        string refusal = SpectatorRules.Check(facts);
        if (refusal != null) { Error(p, refusal); return; }
        // A feed still running out behind its delay gives way: its watch.end would close this one.
        foreach (var x in _ended.Append(m)) x.Watchers.RemoveAll(w => w.Player == p);
        m.Watchers.Add((p, 0));
        Push(p, new { t = "watch.start", match = m.Id, settings = m.Settings, delay = m.Delay });
    }

    // --- matches --------------------------------------------------------------------------------

    /// <summary>match.start from a party's leader, or from the host a queue or streamer lobby named.</summary>
    void MatchStart(Player p, JsonObject o)
    {
        string settings = o.S("settings"), lobby = o.S("lobby");
        if (MaintenanceBlocks()) { Error(p, "maintenance"); return; }
        if (string.IsNullOrEmpty(lobby))
        {
            if (!_partyOf.TryGetValue(p, out var party) || party.Leader != p) { Error(p, "not_leader"); return; }
            StartMatch(settings, p, party.Members.ToHashSet(), null, party);
        }
        else if (_found.TryGetValue(lobby, out var found))
        {
            if (found.Host != p) { Error(p, "not_leader"); return; }
            _found.Remove(lobby);
            StartMatch(settings, p, found.Seats, null, found.Parties.FirstOrDefault());
        }
        else if (_s.Streamers.Lobbies.TryGetValue(lobby, out var l) && l.Runs(p) && l.Seats != null)
            StartMatch(settings, p, l.Seats, l, null);
        else Error(p, "lobby_unknown");
    }

    /// <summary>
    /// Seats the settings' owners (only pilots the starter may seat), tells each match.start, and
    /// when the named host holds no seat hands the round's clock to the first seated pilot.
    /// </summary>
    void StartMatch(string settings, Player starter, HashSet<Player> allowed, Lobby lobby, Party party)
    {
        var s = J.Parse(settings);
        var players = (s?["players"] as JsonArray)?.OfType<JsonObject>().ToList();
        if (players == null) { Error(starter, "match_settings"); return; }
        var m = new Match
        {
            Id = Guid.NewGuid().ToString("N"), Settings = settings, Host = s.S("host"), ServerClock = s.S("mode") == "mayhem",
            Lobby = lobby, Party = party, Started = DateTime.UtcNow, Delay = lobby?.SpectatorDelay ?? 0,
        };
        foreach (var seat in players)
        {
            var owner = _s.Find(seat.S("owner"));
            if (owner == null || m.Owners.Contains(owner)) continue;
            if (!allowed.Contains(owner)) { Error(starter, "match_seats"); return; }
            m.Owners.Add(owner);
            m.Tanks[owner] = seat.S("tankId") ?? "";
        }
        if (m.Owners.Count == 0) { Error(starter, "match_seats"); return; }
        foreach (var p in m.Owners)
        {
            if (_matchOf.TryGetValue(p, out var old)) Leave(p, old);
            _matchOf[p] = m;
            _gone.Remove(p);
            if (!IsOnline(p)) m.Away[p] = DateTime.UtcNow;
        }
        _matches[m.Id] = m;
        foreach (var p in m.Owners.Where(IsOnline)) Push(p, new { t = "match.start", match = m.Id, settings });
        if (!m.Owners.Exists(p => p.Id == m.Host))
        {
            string absent = m.Host;
            m.Host = m.Owners[0].Id;
            Relayed(m, new JsonObject { ["t"] = "match.drop", ["playerId"] = absent ?? "", ["afterTick"] = -1, ["host"] = m.Host }, null, true);
        }
        if (party != null) { party.InMatch = true; PartyChanged(party, false); }
        if (lobby != null)
        {
            lobby.Status = "playing";
            lobby.Match = m;
            lobby.Seats = null;
            // A streamer who runs the match without a seat watches it, behind the lobby's delay.
            if (!m.Owners.Contains(starter)) Watch(starter, new JsonObject { ["code"] = lobby.Code });
        }
    }

    public string SeatTank(string matchId, Player p) => matchId != null && _matches.TryGetValue(matchId, out var m) && m.Tanks.TryGetValue(p, out var tank) ? tank : null;

    /// <summary>
    /// A lockstep input, stamped with its sender and passed to the others (and kept for resume and
    /// spectators). In Mayhem the server is the clock: the input waits for the next release.
    /// </summary>
    void Input(Player p, JsonObject o)
    {
        if (!_matchOf.TryGetValue(p, out var m) || !m.Present(p)) return;
        if (m.ServerClock)
        {
            m.Pending.AddRange(o.Ints("inputs"));
            return;
        }
        int upTo = o.I("upTo");
        if (!m.UpTo.TryGetValue(p, out int had) || upTo > had) m.UpTo[p] = upTo;
        o["from"] = p.Id;
        Relayed(m, o, p, false);
    }

    /// <summary>Logs a match message, feeds it to spectators and sends it to the seated pilots
    /// (all of them, or all but the sender).</summary>
    void Relayed(Match m, JsonObject message, Player sender, bool toAll)
    {
        string text = message.ToJsonString(Api.Json);
        m.Log.Add(text);
        bool empty = message.S("t") == "match.input" && message["inputs"] is JsonArray a && a.Count == 0;
        m.Feed.Add(text, Environment.TickCount64, message.S("from"), empty, !m.Watchers.Any(w => w.Sent >= m.Feed.Count));
        foreach (var o in m.Owners.Where(o => m.Present(o) && (toAll || o != sender))) Push(o, text);
    }

    /// <summary>A pilot stops playing: from the tick after the last one they reached their tanks are
    /// the bots', and if they held the clock the next seated pilot does.</summary>
    void Drop(Match m, Player p)
    {
        if (m.ServerClock && m.Pending.Count > 0) Release(m, DateTime.UtcNow, true);
        int after = m.ServerClock ? m.Released : m.UpTo.TryGetValue(p, out int upTo) ? upTo : -1;
        if (m.Host == p.Id) m.Host = m.Owners.FirstOrDefault(o => m.Present(o) && o != p)?.Id ?? m.Host;
        Relayed(m, new JsonObject { ["t"] = "match.drop", ["playerId"] = p.Id, ["afterTick"] = after, ["host"] = m.Host }, p, false);
    }

    void Leave(Player p)
    {
        foreach (var w in _matches.Values.Concat(_ended)) w.Watchers.RemoveAll(x => x.Player == p);
        if (_matchOf.TryGetValue(p, out var m)) Leave(p, m);
    }

    void Leave(Player p, Match m)
    {
        bool present = m.Present(p);
        m.Left.Add(p);
        m.Away.Remove(p);
        _matchOf.Remove(p);
        if (present) Drop(m, p);
        if (m.Owners.All(o => m.Left.Contains(o))) End(m);
    }

    void End(Match m)
    {
        _matches.Remove(m.Id);
        foreach (var p in m.Owners.Where(o => _matchOf.TryGetValue(o, out var x) && x == m))
        {
            _matchOf.Remove(p);
            if (m.Away.ContainsKey(p)) _gone.Add(p);
        }
        _ended.Add(m);
        if (m.Party != null && _parties.ContainsKey(m.Party.Id)) { m.Party.InMatch = false; PartyChanged(m.Party, false); }
        if (m.Lobby != null && m.Lobby.Match == m)
        {
            m.Lobby.Match = null;
            if (m.Lobby.Status == "playing") m.Lobby.Status = "open";
            m.Lobby.JustPlayed.Clear();
            m.Lobby.JustPlayed.UnionWith(m.Owners);
        }
    }

    // --- the clock ------------------------------------------------------------------------------

    public void Start(CancellationToken stop)
    {
        Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                await Task.Delay(50);
                lock (_s.Gate) Tick();
            }
        });
    }

    void Tick()
    {
        var now = DateTime.UtcNow;
        FormMatches();
        MayhemRound();
        foreach (var m in _matches.Values.ToList())
        {
            if (m.ServerClock) Release(m, now, false);
            Feed(m);
            if (m.Owners.All(o => m.Left.Contains(o) || (m.Away.TryGetValue(o, out var since) && (now - since).TotalSeconds > ResumeSeconds)))
                End(m);
        }
        // A watcher of an ended match hears watch.end once the delay has let its whole feed through.
        foreach (var m in _ended.ToList())
        {
            Feed(m);
            foreach (var (w, _) in m.Watchers.Where(w => w.Sent >= m.Feed.Count)) Push(w, new { t = "watch.end" });
            m.Watchers.RemoveAll(w => w.Sent >= m.Feed.Count);
            if (m.Watchers.Count == 0) _ended.Remove(m);
        }
    }

    /// <summary>Sends each watcher the part of the feed that the delay has let through since its last batch.</summary>
    void Feed(Match m)
    {
        if (m.Watchers.Count == 0) return;
        int due = m.Feed.DueCount(Environment.TickCount64, m.Delay);
        for (int i = 0; i < m.Watchers.Count; i++)
        {
            var (w, sent) = m.Watchers[i];
            if (due <= sent) continue;
            Push(w, new { t = "watch.batch", log = Enumerable.Range(sent, due - sent).Select(k => m.Feed[k]) });
            m.Watchers[i] = (w, due);
        }
    }

    /// <summary>The Mayhem clock: releases the ticks that real time has reached, with every input
    /// that arrived restamped to a tick not yet released, to everyone (the senders too). Forced
    /// before a drop, so a leaver's last inputs land before their tank is the bots'.</summary>
    void Release(Match m, DateTime now, bool force)
    {
        int target = (int)((now - m.Started).TotalMilliseconds * TicksPerSecond * MayhemClock / 1000);
        if (force) target = Math.Max(target, m.Released + 1);
        else if (target <= m.Released || (target - m.Released < FlushTicks && m.Pending.Count == 0)) return;
        var inputs = m.Pending.ToArray();
        for (int k = 0; k + Fields <= inputs.Length; k += Fields) inputs[k] = Math.Max(inputs[k], m.Released + 1);
        m.Pending.Clear();
        m.Released = target;
        Relayed(m, new JsonObject { ["t"] = "match.input", ["from"] = LockstepServer, ["upTo"] = target, ["inputs"] = new JsonArray(inputs.Select(i => (JsonNode)i).ToArray()) }, null, true);
    }

    /// <summary>The name the clients give the server's clock.</summary>
    const string LockstepServer = "server";
}
