// Stand-in for the game's server: friends and chat, clans, and the leaderboards.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TankTyrant.Meta;

namespace TankTyrant.Server;

static class Social
{
    const int Member = 0, Officer = 1, Leader = 2;
    /// <summary>The clan slot price the client falls back on, and the rename price it shows and
    /// checks the pilot's wallet against (MetaScreens.ClanRenameTyrium), in whole Tyrium.</summary>
    const long SlotPrice = 250, RenameTyrium = 500;

    public static void Map(WebApplication app, State s)
    {
        // --- friends and chat ---------------------------------------------------------------
        app.On(s, "GET", "/api/friends", c => Api.Ok(new
        {
            friendCode = c.Me.FriendCode,
            friends = c.Me.Friends.Select(f => Friend(s, c.Me, f)),
            incoming = c.Me.Incoming.Select(f => Friend(s, c.Me, f)),
            outgoing = s.Players.Where(o => o.Incoming.Contains(c.Me)).Select(f => Friend(s, c.Me, f)),
        }));
        app.On(s, "POST", "/api/friends/request", c =>
        {
            var to = s.Find(c.Body.S("playerId")) ?? s.ByCode(c.Body.S("code"));
            if (to == null) return Api.No("friend_unknown", 404);
            if (to == c.Me) return Api.No("friend_self");
            if (to.Blocked.Contains(c.Me) || to.LeaveMeAlone) return Api.No("friend_closed", 403);
            if (c.Me.Incoming.Remove(to)) Befriend(c.Me, to);
            else if (!c.Me.Friends.Contains(to)) to.Incoming.Add(c.Me);
            s.Relay.Push(to, new { t = "friends" });
            return Api.Ok();
        });
        app.On(s, "POST", "/api/friends/accept", c =>
        {
            var other = s.Find(c.Body.S("playerId"));
            if (other == null || !c.Me.Incoming.Remove(other)) return Api.No("friend_unknown", 404);
            Befriend(c.Me, other);
            s.Relay.Push(other, new { t = "friends" });
            return Api.Ok();
        });
        app.On(s, "POST", "/api/friends/remove", c => Unfriend(s, c, false));
        app.On(s, "POST", "/api/friends/block", c => Unfriend(s, c, true));
        app.On(s, "GET", "/api/chat/{id}", c =>
        {
            var other = s.Find(c.Route("id"));
            if (other == null) return Api.No("friend_unknown", 404);
            var lines = s.Chat.Where(l => (l.From == c.Me && l.To == other) || (l.From == other && l.To == c.Me)).ToList();
            foreach (var l in lines.Where(l => l.To == c.Me)) l.Read = true;
            return Api.Ok(lines.Select(l => new { id = l.Id, mine = l.From == c.Me, text = l.Text, at = l.At }));
        });
        app.On(s, "POST", "/api/chat/{id}", c =>
        {
            var other = s.Find(c.Route("id"));
            if (other == null || !c.Me.Friends.Contains(other)) return Api.No("friend_unknown", 404);
            string text = (c.Body.S("text") ?? "").Trim();
            if (text.Length == 0) return Api.No("chat_empty");
            var line = s.Say(c.Me, other, text);
            s.Relay.Push(other, new { t = "dm", id = line.Id, from = c.Me.Id, name = c.Me.Name, text, at = line.At });
            return Api.Ok(new { id = line.Id, mine = true, text, at = line.At });
        });

        // --- clans ----------------------------------------------------------------------------
        app.On(s, "GET", "/api/clans", c =>
        {
            string q = c.Query("search").Trim();
            return Api.Ok(s.Clans.Values.Where(k => q.Length == 0 || k.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || k.Tag.Contains(q, StringComparison.OrdinalIgnoreCase)).Take(50).Select(k => new
            {
                id = k.Id, name = k.Name, tag = k.Tag, tyriumUnits = k.Treasury, members = k.Members.Count,
                memberSlots = k.Slots, flag = k.Flag, acceptsRequests = k.AcceptsRequests,
            }));
        }, open: true);
        app.On(s, "POST", "/api/clans", c =>
        {
            string name = (c.Body.S("name") ?? "").Trim(), tag = (c.Body.S("tag") ?? "").Trim().ToUpperInvariant();
            if (c.Me.Clan != null) return Api.No("already_in_clan", 409);
            if (name.Length < 3 || name.Length > 32 || tag.Length < 2 || tag.Length > 5) return Api.No("name_length");
            if (s.Clans.Values.Any(k => string.Equals(k.Name, name, StringComparison.OrdinalIgnoreCase))) return Api.No("name_taken", 409);
            if (s.Clans.Values.Any(k => k.Tag == tag)) return Api.No("clan_tag_taken", 409);
            var clan = s.NewClan(name, tag);
            Join(s, c.Me, clan, Leader);
            return Api.Ok(Details(clan));
        });
        app.On(s, "POST", "/api/clans/{id}/join", c =>
        {
            var clan = ClanOf(s, c.Route("id"));
            if (clan == null) return Api.No("clan_unknown", 404);
            if (c.Me.Clan != null) return Api.No("already_in_clan", 409);
            if (!clan.AcceptsRequests) return Api.No("clan_closed", 403);
            if (clan.Members.Count >= clan.Slots) return Api.No("clan_full", 409);
            if (c.Me.ClanInvites.Remove(clan.Id))
            {
                Join(s, c.Me, clan, Member);
                return Api.Ok(new { joined = true, requested = false, clan = Details(clan) });
            }
            if (!clan.Requests.Contains(c.Me)) clan.Requests.Add(c.Me);
            foreach (var m in clan.Members.Where(m => m.Role >= Officer)) s.Relay.Push(m, new { t = "clan.request", name = c.Me.Name });
            return Api.Ok(new { joined = false, requested = true });
        });
        app.On(s, "POST", "/api/clans/{id}/cancel", c => { ClanOf(s, c.Route("id"))?.Requests.Remove(c.Me); return Api.Ok(); });
        app.On(s, "GET", "/api/clans/invites", c => Api.Ok(new
        {
            invites = c.Me.ClanInvites.Where(i => s.Clans.ContainsKey(i.Key)).Select(i => new
            {
                clanId = i.Key, name = s.Clans[i.Key].Name, tag = s.Clans[i.Key].Tag,
                members = s.Clans[i.Key].Members.Count, memberSlots = s.Clans[i.Key].Slots, from = i.Value,
            }),
            requested = s.Clans.Values.Where(k => k.Requests.Contains(c.Me)).Select(k => k.Id),
        }));
        app.On(s, "POST", "/api/clans/invites/answer", c =>
        {
            int id = c.Body.I("clanId");
            if (!c.Me.ClanInvites.Remove(id) || !s.Clans.TryGetValue(id, out var clan)) return Api.No("clan_unknown", 404);
            if (!c.Body.B("accept")) return Api.Ok();
            if (c.Me.Clan != null) return Api.No("already_in_clan", 409);
            if (clan.Members.Count >= clan.Slots) return Api.No("clan_full", 409);
            Join(s, c.Me, clan, Member);
            return Api.Ok(new { clan = Details(clan) });
        });
        app.On(s, "POST", "/api/clans/invite", c =>
        {
            var clan = c.Me.Clan;
            if (clan == null) return Api.No("clan_none", 404);
            if (c.Me.Role < Officer) return Api.No("not_officer", 403);
            var to = s.Find(c.Body.S("playerId")) ?? s.ByCode(c.Body.S("code"));
            if (to == null) return Api.No("clan_player_unknown", 404);
            if (to.Clan != null) return Api.No("already_in_clan", 409);
            if (clan.Requests.Remove(to))
            {
                if (clan.Members.Count >= clan.Slots) return Api.No("clan_full", 409);
                Join(s, to, clan, Member);
                return Api.Ok(new { joined = true, clan = Details(clan) });
            }
            to.ClanInvites[clan.Id] = c.Me.Name;
            s.Relay.Push(to, new { t = "clan.invite", name = c.Me.Name, clanName = clan.Name, tag = clan.Tag });
            return Api.Ok(new { joined = false });
        });
        app.On(s, "GET", "/api/clans/requests", c => c.Me.Clan == null ? Api.No("clan_none", 404)
            : Api.Ok(c.Me.Clan.Requests.Select(p => new { playerId = p.Id, name = p.Name })));
        app.On(s, "POST", "/api/clans/requests/answer", c => Officers(c, clan =>
        {
            var p = s.Find(c.Body.S("playerId"));
            if (p == null || !clan.Requests.Remove(p)) return Api.No("clan_player_unknown", 404);
            if (c.Body.B("accept"))
            {
                if (p.Clan != null) return Api.No("already_in_clan", 409);
                if (clan.Members.Count >= clan.Slots) return Api.No("clan_full", 409);
                Join(s, p, clan, Member);
            }
            return Api.Ok(Details(clan));
        }));
        app.On(s, "POST", "/api/clans/role", c => Officers(c, clan =>
        {
            var p = clan.Members.Find(m => m.Id == c.Body.S("playerId"));
            int role = c.Body.I("role");
            if (c.Me.Role != Leader) return Api.No("not_leader", 403);
            if (p == null || p == c.Me || role < Member || role > Leader) return Api.No("clan_player_unknown", 404);
            p.Role = role;
            if (role == Leader) c.Me.Role = Officer;
            Changed(s, clan);
            return Api.Ok(Details(clan));
        }));
        app.On(s, "POST", "/api/clans/kick", c => Officers(c, clan =>
        {
            var p = clan.Members.Find(m => m.Id == c.Body.S("playerId"));
            if (p == null || p == c.Me) return Api.No("clan_player_unknown", 404);
            if (c.Me.Role != Leader && p.Role != Member) return Api.No("not_leader", 403);
            Drop(p);
            s.Relay.Push(p, new { t = "clan.kicked", clanName = clan.Name, tag = clan.Tag });
            Changed(s, clan);
            return Api.Ok(Details(clan));
        }));
        app.On(s, "POST", "/api/clans/settings", c => Officers(c, clan =>
        {
            clan.AcceptsRequests = c.Body.B("acceptsRequests");
            return Api.Ok(Details(clan));
        }));
        app.On(s, "POST", "/api/clans/rename", c => Officers(c, clan =>
        {
            string name = (c.Body.S("name") ?? "").Trim();
            if (c.Me.Role != Leader) return Api.No("not_leader", 403);
            if (name.Length < 3 || name.Length > 32) return Api.No("name_length");
            if (s.Clans.Values.Any(k => k != clan && string.Equals(k.Name, name, StringComparison.OrdinalIgnoreCase))) return Api.No("name_taken", 409);
            if (c.Me.Wallet == null || c.Me.Wallet < RenameTyrium * Tyrium.UnitsPerTyrium) return Api.No("not_enough", 409);
            s.Spend(c.Me, RenameTyrium * Tyrium.UnitsPerTyrium, "clan_rename");
            clan.Name = name;
            Changed(s, clan);
            return Api.Ok(Details(clan));
        }));
        app.On(s, "POST", "/api/clans/leave", c => { if (c.Me.Clan != null) LeaveClan(s, c.Me); return Api.Ok(); });
        // Tyrium moved to the clan: from the pilot's wallet, or a match win's, once per ticket.
        app.On(s, "POST", "/api/clans/donate", c =>
        {
            var clan = c.Me.Clan;
            long units = c.Body.L("units");
            if (clan == null) return Api.No("clan_none", 404);
            if (units <= 0) return Api.No("clan_units");
            if (c.Body.B("fromWin"))
            {
                var t = s.TicketOf(c.Me, c.Body.S("ticket"));
                if (t == null || t.Donated || string.IsNullOrEmpty(c.Body.S("proof"))) return Api.No("clan_ticket", 403);
                t.Donated = true;
            }
            else
            {
                if (c.Me.Wallet == null || c.Me.Wallet < units) return Api.No("not_enough", 409);
                s.Spend(c.Me, units, "clan");
            }
            clan.Treasury += units;
            clan.Together.tyriumUnits += units;
            c.Me.Donated += units;
            return Api.Ok(Details(clan));
        });
        app.On(s, "POST", "/api/clans/contribute", c =>
        {
            var clan = c.Me.Clan;
            var t = s.TicketOf(c.Me, c.Body.S("ticket"));
            if (clan == null) return Api.No("clan_none", 404);
            if (t == null || t.Contributed) return Api.No("clan_ticket", 403);
            t.Contributed = true;
            var g = clan.Together;
            g.matches += c.Body.L("matches"); g.wins += c.Body.L("wins"); g.damage += c.Body.L("damage");
            g.healing += c.Body.L("healing"); g.credits += c.Body.L("credits"); g.kills += c.Body.L("kills");
            g.dailies += c.Body.L("dailies"); g.hardWins += c.Body.L("hardWins"); g.feats += c.Body.L("feats");
            return Api.Ok(Details(clan));
        });
        app.On(s, "POST", "/api/clans/slots", c => Officers(c, clan =>
        {
            long cost = SlotPrice * Tyrium.UnitsPerTyrium;
            if (clan.Slots >= Clans.MaxMembers) return Api.No("clan_max_slots", 409);
            if (clan.Treasury < cost) return Api.No("clan_tyrium", 409);
            clan.Treasury -= cost;
            clan.Slots++;
            return Api.Ok(Details(clan));
        }));
        app.On(s, "POST", "/api/clans/flag", c => Officers(c, clan =>
        {
            var flag = ClanFlagDesign.Decode(c.Body.S("design"));
            if (flag == null) return Api.No("clan_flag");
            clan.Flag = flag.Encode();
            Changed(s, clan);
            return Api.Ok(Details(clan));
        }));

        // --- leaderboards ---------------------------------------------------------------------
        app.On(s, "GET", "/api/leaderboard", c =>
        {
            string key = c.Query("mode") is "pvp" or "ranked" ? c.Query("mode") : "pve";
            string played = key == "pvp" ? "pvpMatches" : key == "ranked" ? "rankedMatches" : "pveMatches";
            bool friends = c.Query("friends") == "true";
            var rows = s.Players.Where(p => p.Stat(played) > 0 && (!friends || p == c.Me || c.Me.Friends.Contains(p)))
                .OrderByDescending(p => p.Stat(key)).ThenBy(p => p.PilotNumber).ToList();
            object Row(Player p) => new
            {
                playerId = p.Id, name = p.Name, pve = p.Stat("pve"), pvp = p.Stat("pvp"), ranked = p.Stat("ranked"),
                matches = p.Stat("matches"), wins = p.Stat("wins"), score = p.Stat(key), place = rows.IndexOf(p) + 1,
                almostReal = false, cls = "", style = p.Stats.ContainsKey("style") ? p.Stat("style") : -1,
            };
            return Api.Ok(new
            {
                total = rows.Count,
                you = new { place = rows.IndexOf(c.Me) + 1, row = rows.Contains(c.Me) ? Row(c.Me) : null },
                rows = rows.Take(100).Select(Row),
                friends = friends ? c.Me.Friends.Count : -1,
            });
        });
        app.On(s, "GET", "/api/leaderboard/clans", c =>
        {
            bool friends = c.Query("friends") == "true";
            var clans = s.Clans.Values.Where(k => !friends || k == c.Me.Clan || k.Members.Any(c.Me.Friends.Contains))
                .OrderByDescending(k => k.Points).ThenBy(k => k.Id).ToList();
            var now = DateTime.UtcNow;
            int season = ClanRanks.SeasonAt(now);
            return Api.Ok(new
            {
                season, seasonEnds = SeasonEnds(season),
                clans = clans.Take(100).Select(k => new
                {
                    place = clans.IndexOf(k) + 1, id = k.Id, points = k.Points, rank = ClanRanks.RankOf(k.Points),
                    members = k.Members.Count, battles = k.Battles, wins = k.Wins, name = k.Name, tag = k.Tag, flag = k.Flag,
                }),
                myClan = c.Me.Clan?.Id ?? 0, myPlace = clans.IndexOf(c.Me.Clan) + 1, total = clans.Count,
                friends = friends ? c.Me.Friends.Count(f => f.Clan != null) : -1,
            });
        });
    }

    static string SeasonEnds(int season) => State.Iso(ClanRanks.FirstSeason.AddDays(season * ClanRanks.SeasonWeeks * 7));

    /// <summary>A clan as the client's ClanDetails reads it, with its standing by the clan-rank rules.</summary>
    public static object Details(Clan clan)
    {
        int rank = ClanRanks.RankOf(clan.Points);
        var (from, to) = ClanRanks.Band(rank);
        int season = ClanRanks.SeasonAt(DateTime.UtcNow);
        return new
        {
            id = clan.Id, name = clan.Name, tag = clan.Tag, tyriumUnits = clan.Treasury, memberSlots = clan.Slots,
            nextSlotPrice = clan.Slots >= Clans.MaxMembers ? 0 : SlotPrice, flag = clan.Flag,
            members = clan.Members.Select(m => new { playerId = m.Id, name = m.Name, role = m.Role, donatedUnits = m.Donated }),
            together = clan.Together, requests = clan.Requests.Count, acceptsRequests = clan.AcceptsRequests,
            battle = new
            {
                points = clan.Points, rank, bonus = ClanRanks.Bonus(rank), from, to, battles = clan.Battles, wins = clan.Wins,
                season, seasonEnds = SeasonEnds(season), last = new object[0],
                members = clan.Members.Select(m => new { playerId = m.Id, battles = 0, wins = 0 }),
            },
        };
    }

    public static void LeaveClan(State s, Player p)
    {
        var clan = p.Clan;
        Drop(p);
        if (clan.Members.Count == 0) s.Clans.Remove(clan.Id);
        else
        {
            if (!clan.Members.Exists(m => m.Role == Leader))
                (clan.Members.Find(m => m.Role == Officer) ?? clan.Members[0]).Role = Leader;
            Changed(s, clan);
        }
    }

    static object Friend(State s, Player me, Player f)
    {
        bool online = me.Friends.Contains(f) && !f.Hidden && s.Relay.IsOnline(f);
        return new { playerId = f.Id, name = f.Name, online, unread = s.Chat.Count(l => l.From == f && l.To == me && !l.Read) };
    }

    static void Befriend(Player a, Player b)
    {
        a.Friends.Add(b);
        b.Friends.Add(a);
    }

    static IResult Unfriend(State s, Call c, bool block)
    {
        var other = s.Find(c.Body.S("playerId"));
        if (other == null) return Api.No("friend_unknown", 404);
        c.Me.Friends.Remove(other);
        other.Friends.Remove(c.Me);
        c.Me.Incoming.Remove(other);
        other.Incoming.Remove(c.Me);
        if (block) c.Me.Blocked.Add(other);
        s.Relay.Push(other, new { t = "friends" });
        return Api.Ok();
    }

    static Clan ClanOf(State s, string id) => int.TryParse(id, out int n) && s.Clans.TryGetValue(n, out var c) ? c : null;

    /// <summary>Runs a clan action for an officer or the leader of the caller's own clan.</summary>
    static IResult Officers(Call c, Func<Clan, IResult> action)
    {
        if (c.Me.Clan == null) return Api.No("clan_none", 404);
        return c.Me.Role < Officer ? Api.No("not_officer", 403) : action(c.Me.Clan);
    }

    static void Join(State s, Player p, Clan clan, int role)
    {
        foreach (var m in clan.Members) s.Relay.Push(m, new { t = "clan.joined", name = p.Name, clanName = clan.Name, tag = clan.Tag });
        p.Clan = clan;
        p.Role = role;
        p.Donated = 0;
        p.ClanInvites.Clear();
        foreach (var k in s.Clans.Values) k.Requests.Remove(p);
        clan.Members.Add(p);
        s.Relay.Push(p, new { t = "clan.joined", name = "", clanName = clan.Name, tag = clan.Tag });
    }

    static void Drop(Player p)
    {
        p.Clan.Members.Remove(p);
        p.Clan = null;
        p.Role = Member;
    }

    static void Changed(State s, Clan clan)
    {
        foreach (var m in clan.Members) s.Relay.Push(m, new { t = "clan.changed", clanName = clan.Name, tag = clan.Tag });
    }
}
