// Stand-in for the game's server: what it remembers, in memory for the run only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using TankTyrant.Meta;

namespace TankTyrant.Server;

sealed class Device
{
    public string Secret, Name = "";
    public DateTime Created, LastUsed;
    public bool Primary;
}

sealed class Player
{
    public string Id, Name, FriendCode;
    public Guid Account;
    public int PilotNumber;
    public readonly List<Device> Devices = new();
    public ulong SteamId;
    public bool LeaveMeAlone, Hidden, Incognito, Founder;
    public string Warning;
    public DateTime? DeleteAt;
    public DateTime LastSeen;
    public readonly Dictionary<string, int> ClassXp = new();
    /// <summary>The last numbers /api/players/stats sent, by their field names.</summary>
    public readonly Dictionary<string, int> Stats = new();
    public readonly List<string> Steps = new();
    public readonly HashSet<Player> Friends = new(), Incoming = new(), Blocked = new();
    public Clan Clan;
    public int Role;
    public long Donated;
    /// <summary>Clan invitations waiting for this pilot: clan id, and who sent it.</summary>
    public readonly Dictionary<int, string> ClanInvites = new();
    public long ProgressVersion;
    public string ProgressData, ProgressDevice;
    /// <summary>Null until the first sync imports this device's balance.</summary>
    public long? Wallet;
    public readonly List<(long Units, string Reason, DateTime At)> History = new();
    public readonly TargetPractice.State Training = new();
    public readonly AskAllowance Asks = new();
    public readonly List<SharingSignals.Signal> Signals = new();
    public DateTime? LastNotice, LastOverlap;

    public int Stat(string key) => Stats.TryGetValue(key, out int v) ? v : 0;
}

sealed class Clan
{
    public int Id, Slots = 10, Points = ClanRanks.StartPoints, Battles, Wins;
    public string Name, Tag, Flag;
    public bool AcceptsRequests = true;
    public long Treasury;
    public readonly ClanTogether Together = new();
    public readonly List<Player> Members = new(), Requests = new();
}

/// <summary>A match the server handed a ticket for: what its later claims are checked against.</summary>
sealed class Ticket
{
    public string Id, TankId;
    public Player Player;
    public bool Online;
    public DateTime Opened;
    public DateTime? Ended;
    public bool Xp, Contributed, Donated, Earned;
}

sealed class ChatLine
{
    public long Id, At;
    public Player From, To;
    public string Text;
    public bool Read;
}

sealed class State
{
    public readonly object Gate = new();
    public readonly IConfiguration Config;
    public readonly List<Player> Players = new();
    public readonly Dictionary<string, Player> ById = new();
    public readonly Dictionary<int, Clan> Clans = new();
    public readonly Dictionary<string, Ticket> Tickets = new();
    public readonly List<ChatLine> Chat = new();
    public readonly Dictionary<string, (string Data, string Title)> Replays = new();
    public readonly Dictionary<string, string> Transfers = new();
    public readonly Dictionary<string, (Player Player, DateTime Until)> LinkCodes = new();
    public readonly List<JsonObject> Reports = new(), Feedback = new(), Errors = new();
    public readonly OneSession Sessions = new();
    public readonly ProxyTrust Trust;
    public readonly SharingSignals.Limits SharingLimits = new();
    public readonly Random Rng = new();
    public long MaintenanceAt;
    public int MaintenanceMinutes;
    public Relay Relay;
    public Streamers Streamers;
    int _nextClan, _nextPilot;
    long _nextLine;
    GuideTopics _guide;

    public State(IConfiguration config)
    {
        Config = config;
        Trust = new ProxyTrust(config["TrustedProxies"]);
    }

    public static long Unix(DateTime at) => new DateTimeOffset(at).ToUnixTimeSeconds();
    public static string Iso(DateTime at) => at.ToUniversalTime().ToString("o");
    public int Setting(string key, int fallback) => int.TryParse(Config[key], out int v) ? v : fallback;

    /// <summary>A code off the letters viewers read aloud (no 0/1/I/L/O), unused among <paramref name="taken"/>.</summary>
    public string Code(int length, Func<string, bool> taken)
    {
        string code;
        do code = new string(Enumerable.Range(0, length).Select(_ => StreamerLobby.Letters[Rng.Next(StreamerLobby.Letters.Length)]).ToArray());
        while (taken(code));
        return code;
    }

    public Player Find(string id) => id != null && ById.TryGetValue(id, out var p) ? p : null;

    public Player ByCode(string code)
    {
        string c = (code ?? "").Replace("-", "").Replace(" ", "").ToUpperInvariant();
        return c.Length == 0 ? null : Players.Find(p => p.FriendCode == c);
    }

    /// <summary>
    /// The Bearer credential and session of a request. A bad credential is a 401, a session another
    /// device took over is a 409 with session_replaced; no Authorization header at all is a guest.
    /// </summary>
    public Player Auth(HttpContext http, bool claim, out Device device, out IResult refusal)
    {
        device = null;
        refusal = null;
        string header = http.Request.Headers.Authorization;
        if (string.IsNullOrEmpty(header)) return null;
        string[] parts = header.StartsWith("Bearer ") ? header.Substring(7).Split(':', 2) : new string[0];
        Player p = parts.Length == 2 ? Find(parts[0]) : null;
        device = p?.Devices.Find(d => d.Secret == parts[1]);
        if (device == null) { refusal = Api.No("unauthorized", 401); return null; }
        var now = DateTime.UtcNow;
        device.LastUsed = p.LastSeen = now;
        if (!Session(p, http.Request.Headers["X-TT-Session"], claim)) { refusal = Api.No("session_replaced", 409); return null; }
        return p;
    }

    /// <summary>One play session per account (OneSession); a takeover while the old one is still
    /// connected is an overlap for the sharing rules, and the old socket is told.</summary>
    public bool Session(Player p, string session, bool claim)
    {
        var now = DateTime.UtcNow;
        var r = claim ? Sessions.Claim(p.Account, session, now) : Sessions.Touch(p.Account, session, now);
        if (r.Outcome == OneSession.Outcome.Replaced) return false;
        if (r.Outcome == OneSession.Outcome.Taken && r.Previous != null)
        {
            bool open = Relay.Replaced(p, r.Previous);
            if (SharingSignals.IsOverlap(r.Previous, open, OneSession.Clean(session)) && SharingSignals.OverlapDue(p.LastOverlap, now, SharingLimits))
            {
                p.LastOverlap = now;
                Signal(p, SharingSignals.Kind.Overlap, null);
            }
        }
        return true;
    }

    /// <summary>Records a sharing signal and raises the sharing warning when the rules say so.</summary>
    public void Signal(Player p, SharingSignals.Kind kind, string value)
    {
        var now = DateTime.UtcNow;
        p.Signals.RemoveAll(s => SharingSignals.Expired(s.At, now, SharingLimits));
        p.Signals.Add(new SharingSignals.Signal(kind, value, now));
        if (SharingSignals.Evaluate(p.Signals, p.LastNotice, now, SharingLimits) != null)
        {
            p.LastNotice = now;
            p.Warning = "warning.sharing";
        }
    }

    /// <summary>A new device key for the account; each is a device signal, with its country when a
    /// trusted proxy says it.</summary>
    public Device AddDevice(Player p, HttpContext http, string name)
    {
        var now = DateTime.UtcNow;
        var d = new Device { Secret = Guid.NewGuid().ToString("N"), Name = name ?? "", Created = now, LastUsed = now, Primary = p.Devices.Count == 0 };
        p.Devices.Add(d);
        Signal(p, SharingSignals.Kind.Device, d.Secret);
        string country = SharingSignals.Country(Trust.Country(http.Connection.RemoteIpAddress, http.Request.Headers["X-Country"]));
        if (country != null) Signal(p, SharingSignals.Kind.Country, country);
        return d;
    }

    public Player NewPlayer(string name)
    {
        var id = Guid.NewGuid();
        var p = new Player { Id = id.ToString("N"), Account = id, Name = name, PilotNumber = ++_nextPilot, LastSeen = DateTime.UtcNow };
        p.FriendCode = Code(8, c => Players.Exists(o => o.FriendCode == c));
        Players.Add(p);
        ById[p.Id] = p;
        return p;
    }

    /// <summary>Why a name may not be claimed: the 3–24 limit the client keeps, or another pilot's.</summary>
    public string NameRefusal(string name, Player self)
    {
        name = (name ?? "").Trim();
        if (name.Length < 3 || name.Length > 24 || name.Any(char.IsControl)) return "name_chars";
        return Players.Exists(o => o != self && string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase)) ? "name_taken" : null;
    }

    public Clan NewClan(string name, string tag)
    {
        var c = new Clan { Id = ++_nextClan, Name = name, Tag = tag, Flag = ClanFlagDesign.Random(Rng).Encode() };
        Clans[c.Id] = c;
        return c;
    }

    public ChatLine Say(Player from, Player to, string text)
    {
        var line = new ChatLine { Id = ++_nextLine, From = from, To = to, Text = text, At = Unix(DateTime.UtcNow) };
        Chat.Add(line);
        return line;
    }

    public Ticket NewTicket(Player p, string tankId, bool online)
    {
        var t = new Ticket { Id = Guid.NewGuid().ToString("N"), Player = p, TankId = tankId, Online = online, Opened = DateTime.UtcNow };
        Tickets[t.Id] = t;
        return t;
    }

    /// <summary>A ticket this server handed to this pilot, or null.</summary>
    public Ticket TicketOf(Player p, string id) => id != null && Tickets.TryGetValue(id, out var t) && t.Player == p ? t : null;

    public void Spend(Player p, long units, string reason)
    {
        p.Wallet -= units;
        p.History.Add((-units, reason, DateTime.UtcNow));
    }

    public void Earn(Player p, long units, string reason)
    {
        p.Wallet += units;
        p.History.Add((units, reason, DateTime.UtcNow));
    }

    public string Address(HttpContext http) => Trust.Address(http.Connection.RemoteIpAddress, http.Request.Headers["X-Forwarded-For"]);

    // --- data the client ships, read from the same folder --------------------------------

    /// <summary>The presentation's Resources folder: the setting, or the one found above this program.</summary>
    public string Resources
    {
        get
        {
            if (!string.IsNullOrEmpty(Config["Resources"])) return Config["Resources"];
            foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    string path = Path.Combine(dir.FullName, "TankTyrant.Presentation", "Resources");
                    if (Directory.Exists(path)) return path;
                }
            return null;
        }
    }

    /// <summary>The battle maps the client lists in Resources/Maps/index.</summary>
    public List<string> Maps()
    {
        string dir = Resources == null ? null : Path.Combine(Resources, "Maps");
        string file = dir == null || !Directory.Exists(dir) ? null : Directory.GetFiles(dir, "index.*").FirstOrDefault();
        if (file == null) return new List<string>();
        try
        {
            return (JsonNode.Parse(File.ReadAllText(file))?["maps"] as JsonArray ?? new JsonArray())
                .Select(m => m?["id"]?.GetValue<string>()).Where(id => !string.IsNullOrEmpty(id)).ToList();
        }
        catch (JsonException) { return new List<string>(); }
    }

    /// <summary>The guide's topics (guide.&lt;name&gt;.title/.body) from the client's strings.csv, or its topic names.</summary>
    public List<(string Name, string Title, string Body)> Guide()
    {
        _guide ??= new GuideTopics(Resources);
        return _guide.Topics;
    }

    sealed class GuideTopics
    {
        /// <summary>A copy of the topic names the game's guide lists (GuideScreen.Topics), used only
        /// where strings.csv holds no guide rows: their keys then stand as title and text, as the
        /// game shows them.</summary>
        static readonly string[] Names =
        {
            "basics", "aim", "specials", "abilities", "heals", "terrain", "tanks", "modules",
            "kits", "stats", "damage", "economy", "ranked", "medals", "looks", "clans", "pve"
        };

        public readonly List<(string, string, string)> Topics = new();

        public GuideTopics(string resources)
        {
            string file = resources == null ? null : Path.Combine(resources, "Localization", "strings.csv");
            if (file != null && File.Exists(file))
            {
                var table = TankTyrant.Localization.LocalizationTable.Parse(File.ReadAllText(file));
                string lang = TankTyrant.Localization.LocalizationTable.FallbackLanguage;
                foreach (string key in table.Keys.Where(k => k.StartsWith("guide.") && k.EndsWith(".title")))
                {
                    string name = key.Substring(6, key.Length - 12);
                    Topics.Add((name, table.Get(lang, key), table.Get(lang, "guide." + name + ".body")));
                }
            }
            if (Topics.Count == 0)
                foreach (string name in Names) Topics.Add((name, "guide." + name + ".title", "guide." + name + ".body"));
        }
    }
}

/// <summary>Tolerant readers for the JSON bodies the client sends.</summary>
static class J
{
    public static string S(this JsonObject o, string k) => o?[k] is JsonValue v && v.TryGetValue(out string s) ? s : null;
    public static bool B(this JsonObject o, string k) => o?[k] is JsonValue v && v.TryGetValue(out bool b) && b;
    public static int I(this JsonObject o, string k) => (int)Math.Clamp(o.L(k), int.MinValue, int.MaxValue);

    public static long L(this JsonObject o, string k)
    {
        if (o?[k] is not JsonValue v) return 0;
        if (v.TryGetValue(out long l)) return l;
        if (v.TryGetValue(out double d)) return (long)d;
        return v.TryGetValue(out string s) && long.TryParse(s, out l) ? l : 0;
    }

    public static int[] Ints(this JsonObject o, string k)
        => o?[k] is JsonArray a ? a.Select(x => x is JsonValue v && v.TryGetValue(out int i) ? i : 0).ToArray() : new int[0];

    public static JsonObject Parse(string json)
    {
        try { return string.IsNullOrEmpty(json) ? null : JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { return null; }
    }
}
