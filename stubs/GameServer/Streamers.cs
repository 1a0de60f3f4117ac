// Stand-in for the game's server: streamer channels, their helpers and invitations, and the lobbies viewers join by code.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TankTyrant.Meta;

namespace TankTyrant.Server;

/// <summary>A linked streaming channel. The stand-in has no platform sign-in behind the page it
/// names, so a link is made, and approved, at once.</summary>
sealed class StreamChannel
{
    public long Id;
    public string Platform, Login, DisplayName, Invite;
    public Player Owner;
    public readonly List<Player> Delegates = new();
}

sealed class LobbyEntry
{
    public Player Player;
    public string State = "waiting", Slot;
    public int Team = -1;
}

sealed class Lobby
{
    public string Code, Kind, JoinMode, Version, Status = "open";
    public StreamChannel Channel;
    public int TeamSize, MaxPlayers, SpectatorDelay;
    public bool HostPlays, ShowChannel;
    public readonly List<LobbyEntry> Entries = new();
    public readonly HashSet<Player> Banned = new(), JustPlayed = new();
    public Match Match;
    /// <summary>The seats handed out with streamer.found, which the host's match.start must fill.</summary>
    public HashSet<Player> Seats;

    public bool Runs(Player p) => p == Channel.Owner || Channel.Delegates.Contains(p);
    public LobbyEntry Entry(Player p) => Entries.Find(e => e.Player == p);
}

sealed class Streamers
{
    readonly State _s;
    public readonly List<StreamChannel> Channels = new();
    public readonly Dictionary<string, Lobby> Lobbies = new();
    long _nextChannel;

    public Streamers(State s) { _s = s; }

    public void Map(WebApplication app)
    {
        var s = _s;
        app.On(s, "GET", "/api/streamers/me", c => Api.Ok(Me(c.Me)));
        app.On(s, "POST", "/api/streamers/link/{platform}", c =>
        {
            if (!StreamerLobby.TryParsePlatform(c.Route("platform"), out var platform)) return Api.No("platform_unknown", 404);
            string name = StreamerLobby.PlatformName(platform);
            if (!Channels.Exists(k => k.Owner == c.Me && k.Platform == name))
                Channels.Add(new StreamChannel
                {
                    Id = ++_nextChannel, Platform = name, Owner = c.Me, DisplayName = c.Me.Name,
                    Login = new string(c.Me.Name.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray()),
                });
            // The page the streamer would sign in on; the stand-in has approved the link already, so
            // the game's poll finds the channel at once.
            return Api.Ok(new { url = "https://" + c.Http.Request.Host + "/signin/" + c.Route("platform") });
        });
        app.On(s, "POST", "/api/streamers/unlink/{platform}", c => Own(c, k =>
        {
            Channels.Remove(k);
            foreach (var l in Lobbies.Values.Where(l => l.Channel == k).ToList()) Close(l);
            return Api.Ok();
        }));
        app.On(s, "POST", "/api/streamers/invite/{platform}", c => Own(c, k =>
        {
            k.Invite = StreamerLobby.InviteLink(s.Code(StreamerLobby.InviteLength, t => Channels.Exists(o => o.Invite == StreamerLobby.InviteLink(t))));
            return Api.Ok();
        }));
        app.On(s, "POST", "/api/streamers/invite/{platform}/remove", c => Own(c, k => { k.Invite = null; return Api.Ok(); }));
        app.On(s, "POST", "/api/streamers/delegates", c => Own(c, k =>
        {
            var helper = s.Find(c.Body.S("friendId")) ?? s.ByCode(c.Body.S("friendId"));
            if (helper == null || helper == c.Me) return Api.No("player_unknown", 404);
            if (k.Delegates.Count >= StreamerLobby.MaxHelpers) return Api.No("helpers_full", 409);
            if (!k.Delegates.Contains(helper)) k.Delegates.Add(helper);
            return Api.Ok();
        }));
        app.On(s, "POST", "/api/streamers/delegates/remove", c => Own(c, k =>
        {
            k.Delegates.RemoveAll(h => h.Id == c.Body.S("playerId"));
            return Api.Ok();
        }));
        app.On(s, "POST", "/api/streamers/lobbies", c =>
        {
            var channel = Channels.Find(k => k.Id == c.Body.L("channel") && (k.Owner == c.Me || k.Delegates.Contains(c.Me)));
            if (channel == null) return Api.No("channel_unknown", 404);
            if (!StreamerLobby.TryParseKind(c.Body.S("kind"), out var kind)
                || !StreamerLobby.IsValidSize(kind, c.Body.I("teamSize"), c.Body.I("maxPlayers")))
                return Api.No("lobby_size");
            foreach (var old in Lobbies.Values.Where(l => l.Channel == channel).ToList()) Close(old);
            string code;
            do code = s.Code(StreamerLobby.CodeLength, Lobbies.ContainsKey); while (!StreamerLobby.LooksLikeCode(code));
            var lobby = new Lobby
            {
                Code = code, Channel = channel, Kind = StreamerLobby.KindName(kind), JoinMode = c.Body.S("joinMode") ?? "queue",
                Version = c.Body.S("version") ?? "", TeamSize = c.Body.I("teamSize"), MaxPlayers = c.Body.I("maxPlayers"),
                HostPlays = c.Body.B("hostPlays"), ShowChannel = c.Body.B("showChannel"),
            };
            if (lobby.HostPlays) lobby.Entries.Add(new LobbyEntry { Player = c.Me });
            Lobbies[code] = lobby;
            return Api.Ok();
        });
        app.On(s, "POST", "/api/streamers/lobbies/{code}/host", c => Running(c, l =>
        {
            l.HostPlays = c.Body.B("plays");
            if (l.HostPlays && l.Entry(c.Me) == null) l.Entries.Add(new LobbyEntry { Player = c.Me });
            if (!l.HostPlays) l.Entries.RemoveAll(e => e.Player == c.Me);
            return Api.Ok();
        }));
        app.On(s, "POST", "/api/streamers/lobbies/{code}/settings", c => Running(c, l =>
        {
            if (c.Body.ContainsKey("spectatorDelay"))
            {
                if (!SpectatorRules.IsValidDelay(c.Body.I("spectatorDelay"))) return Api.No("watch_delay");
                l.SpectatorDelay = c.Body.I("spectatorDelay");
            }
            if (c.Body.ContainsKey("showChannel")) l.ShowChannel = c.Body.B("showChannel");
            return Api.Ok();
        }));
        app.On(s, "POST", "/api/streamers/lobbies/{code}/kind", c => Running(c, l =>
        {
            if (!StreamerLobby.TryParseKind(c.Body.S("kind"), out var kind)) return Api.No("lobby_kind");
            l.Kind = StreamerLobby.KindName(kind);
            l.TeamSize = kind == StreamerLobbyKind.Pvp ? Math.Max(l.TeamSize, StreamerLobby.MinTeamSize) : 1;
            l.MaxPlayers = StreamerLobby.MaxPlayers(kind, l.TeamSize);
            return Api.Ok();
        }));
        app.On(s, "POST", "/api/streamers/lobbies/{code}/close", c => Running(c, l => { Close(l); return Api.Ok(); }));
        app.On(s, "GET", "/api/streamers/lobbies/{code}", c => Lobbies.TryGetValue(c.Route("code") ?? "", out var l)
            ? Api.Ok(Info(l, c.Me)) : Api.No("lobby_unknown", 404));
        app.On(s, "POST", "/api/streamers/lobbies/{code}/join", c =>
        {
            if (!Lobbies.TryGetValue(c.Route("code") ?? "", out var l)) return Api.No("lobby_unknown", 404);
            var entry = l.Entry(c.Me);
            if (l.Banned.Contains(c.Me) || entry?.State == "kicked") return Api.No("lobby_banned", 403);
            if (c.Query("version") != l.Version) return Api.No("lobby_version", 409);
            if (entry == null)
            {
                if (l.Entries.Count >= StreamerLobby.MaxQueueFor(StreamerLobby.TryParseKind(l.Kind, out var k) ? k : StreamerLobbyKind.Pvp))
                    return Api.No("lobby_full", 409);
                l.Entries.Add(new LobbyEntry { Player = c.Me });
            }
            return Api.Ok(Info(l, c.Me));
        });
        app.On(s, "GET", "/api/streamers/lobbies/{code}/queue", c => Running(c, l => Api.Ok(new
        {
            players = l.Entries.Where(e => e.State != "kicked").Select(e => new { playerId = e.Player.Id, name = e.Player.Name, state = e.State, team = e.Team }),
        })));
        app.On(s, "POST", "/api/streamers/lobbies/{code}/pick", c => Running(c, l =>
        {
            var e = l.Entries.Find(x => x.Player.Id == c.Body.S("playerId") && x.State != "kicked");
            if (e == null) return Api.No("player_unknown", 404);
            int team = c.Body["team"] == null ? -1 : c.Body.I("team");
            e.State = team is 0 or 1 ? "picked" : "waiting";
            e.Team = team is 0 or 1 ? team : -1;
            return Api.Ok();
        }));
        app.On(s, "POST", "/api/streamers/lobbies/{code}/kick", c => Running(c, l =>
        {
            var e = l.Entries.Find(x => x.Player.Id == c.Body.S("playerId"));
            if (e == null || e.Player == c.Me) return Api.No("player_unknown", 404);
            e.State = "kicked";
            e.Team = -1;
            if (c.Body.B("ban")) l.Banned.Add(e.Player);
            return Api.Ok();
        }));
        app.On(s, "POST", "/api/streamers/lobbies/{code}/leave", c =>
        {
            if (Lobbies.TryGetValue(c.Route("code") ?? "", out var l)) l.Entries.RemoveAll(e => e.Player == c.Me && e.State != "kicked");
            return Api.Ok();
        });
        app.On(s, "GET", "/api/streamers/invites/{token}", c =>
        {
            string link = StreamerLobby.InviteLink(c.Route("token"));
            var lobby = Lobbies.Values.FirstOrDefault(l => link != null && l.Channel.Invite == link);
            return lobby == null ? Api.No("lobby_unknown", 404) : Api.Ok(new { code = lobby.Code });
        });
    }

    public void Close(Lobby l)
    {
        Lobbies.Remove(l.Code);
        l.Status = "closed";
    }

    object Me(Player me)
    {
        var lobby = Lobbies.Values.FirstOrDefault(l => l.Runs(me));
        return new
        {
            lobby = lobby == null ? new { code = "" } : Info(lobby, me),
            mega = Channels.Exists(k => k.Owner == me),
            accounts = Channels.Where(k => k.Owner == me).Select(Channel),
            delegated = Channels.Where(k => k.Delegates.Contains(me)).Select(Channel),
            platforms = Enum.GetValues<StreamPlatform>().Select(StreamerLobby.PlatformName),
        };
    }

    static object Channel(StreamChannel k) => new
    {
        channel = k.Id, platform = k.Platform, login = k.Login, displayName = k.DisplayName, invite = k.Invite ?? "",
        approved = true, delegates = k.Delegates.Select(h => new { playerId = h.Id, name = h.Name }),
    };

    object Info(Lobby l, Player me)
    {
        var entry = l.Entry(me);
        var waiting = l.Entries.Where(e => e.State == "waiting").ToList();
        return new
        {
            code = l.Code, link = StreamerLobby.Link(l.Code), platform = l.Channel.Platform,
            channelName = l.ShowChannel || l.Runs(me) ? l.Channel.DisplayName : "", kind = l.Kind, joinMode = l.JoinMode,
            version = l.Version, status = l.Status, teamSize = l.TeamSize, maxPlayers = l.MaxPlayers,
            waiting = waiting.Count, picked = l.Entries.Count(e => e.State == "picked"), isHost = l.Runs(me),
            hostPlays = l.HostPlays, showChannel = l.ShowChannel, runs = l.Match != null, spectatorDelay = l.SpectatorDelay,
            me = entry == null ? new { state = "", place = 0, team = -1 } : new { state = entry.State, place = waiting.IndexOf(entry) + 1, team = entry.Team },
        };
    }

    IResult Own(Call c, Func<StreamChannel, IResult> action)
    {
        string platform = StreamerLobby.TryParsePlatform(c.Route("platform") ?? c.Body.S("platform"), out var p) ? StreamerLobby.PlatformName(p) : null;
        var channel = Channels.Find(k => k.Owner == c.Me && k.Platform == platform);
        return channel == null ? Api.No("channel_unknown", 404) : action(channel);
    }

    IResult Running(Call c, Func<Lobby, IResult> action)
    {
        if (!Lobbies.TryGetValue(c.Route("code") ?? "", out var l)) return Api.No("lobby_unknown", 404);
        return l.Runs(c.Me) ? action(l) : Api.No("lobby_not_host", 403);
    }
}
