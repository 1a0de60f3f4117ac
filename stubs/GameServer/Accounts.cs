// Stand-in for the game's server: accounts, sessions, devices, cloud saves, Steam sign-in and crash reports.
using System;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TankTyrant.Meta;
using TankTyrant.Meta.Steam;

namespace TankTyrant.Server;

static class Accounts
{
    /// <summary>How long a requested deletion waits before it takes effect, and a link code lives.</summary>
    const int DeleteDays = 14, LinkMinutes = 10;

    public static void Map(WebApplication app, State s)
    {
        app.On(s, "GET", "/api/health", c => Api.Ok(new
        {
            ok = true, cloudProgress = true, now = State.Unix(DateTime.UtcNow),
            maintenance = new { startsAt = s.MaintenanceAt, minutes = s.MaintenanceMinutes },
        }), open: true);
        app.On(s, "GET", "/api/session", c => Api.Ok());
        app.On(s, "POST", "/api/session/claim", c => Api.Ok());

        app.On(s, "POST", "/api/players", c =>
        {
            string name = (c.Body.S("name") ?? "").Trim();
            string refusal = s.NameRefusal(name, null);
            if (refusal != null) return Api.No(refusal, 409);
            var p = s.NewPlayer(name);
            var device = s.AddDevice(p, c.Http, "");
            s.Session(p, c.Http.Request.Headers["X-TT-Session"], true);
            return Api.Ok(new { playerId = p.Id, secret = device.Secret, name = p.Name });
        }, open: true);
        app.On(s, "POST", "/api/players/rename", c =>
        {
            string name = (c.Body.S("name") ?? "").Trim();
            string refusal = s.NameRefusal(name, c.Me);
            if (refusal != null) return Api.No(refusal, 409);
            c.Me.Name = name;
            return Api.Ok(new { name });
        });
        app.On(s, "GET", "/api/me", c => Api.Ok(new
        {
            playerId = c.Me.Id, name = c.Me.Name, friendCode = c.Me.FriendCode, pilotNumber = c.Me.PilotNumber,
            clan = c.Me.Clan == null ? null : Social.Details(c.Me.Clan),
            warning = c.Me.Warning ?? "", deleteAt = c.Me.DeleteAt is DateTime at ? State.Iso(at) : "",
            leaveMeAlone = c.Me.LeaveMeAlone, hidden = c.Me.Hidden, incognito = c.Me.Incognito,
            classXp = c.Me.ClassXp.Select(x => new { classId = x.Key, xp = x.Value }),
            honours = new object[0],
        }));
        app.On(s, "POST", "/api/me/warning-seen", c => { c.Me.Warning = null; return Api.Ok(); });
        // The founder mark stands only on the pilot's own finished, spaced ticketed matches.
        app.On(s, "POST", "/api/keeps/founder", c =>
        {
            var tickets = s.Tickets.Values.Where(t => t.Player == c.Me).Select(t => (t.Opened, t.Ended));
            if (!FounderRule.IsFounder(tickets)) return Api.No("founder_matches", 403);
            c.Me.Founder = true;
            return Api.Ok();
        });
        app.On(s, "POST", "/api/players/privacy", c =>
        {
            bool wasHidden = c.Me.Hidden;
            c.Me.LeaveMeAlone = c.Body.B("leaveMeAlone");
            c.Me.Hidden = c.Body.B("hidden");
            c.Me.Incognito = c.Body.B("incognito");
            if (wasHidden != c.Me.Hidden) s.Relay.Presence(c.Me, !c.Me.Hidden && s.Relay.IsOnline(c.Me));
            return Api.Ok(new { leaveMeAlone = c.Me.LeaveMeAlone, hidden = c.Me.Hidden, incognito = c.Me.Incognito });
        });
        app.On(s, "POST", "/api/players/delete-request", c =>
        {
            if (!string.Equals((c.Body.S("name") ?? "").Trim(), c.Me.Name, StringComparison.OrdinalIgnoreCase))
                return Api.No("name_mismatch");
            c.Me.DeleteAt = DateTime.UtcNow.AddDays(DeleteDays);
            return Api.Ok(new { deleteAt = State.Iso(c.Me.DeleteAt.Value) });
        });
        app.On(s, "POST", "/api/players/delete-cancel", c => { c.Me.DeleteAt = null; return Api.Ok(); });
        app.On(s, "POST", "/api/players/delete", c => { Forget(s, c.Me); return Api.Ok(); });
        app.On(s, "POST", "/api/players/step", c => { c.Me.Steps.Add(c.Body.S("step") ?? ""); return Api.Ok(); });
        app.On(s, "POST", "/api/players/stats", c =>
        {
            foreach (var kv in c.Body) c.Me.Stats[kv.Key] = c.Body.I(kv.Key);
            return Api.Ok();
        });
        app.On(s, "GET", "/api/players/find", c =>
        {
            string q = c.Query("q").Trim();
            var code = s.ByCode(q);
            var found = s.Players.Where(p => p != c.Me && q.Length > 0
                && (p == code || (!p.Incognito && p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)))).Take(20);
            return Api.Ok(found.Select(p => new
            {
                playerId = p.Id, name = p.Name,
                status = c.Me.Friends.Contains(p) ? "friend" : c.Me.Incoming.Contains(p) ? "incoming" : p.Incoming.Contains(c.Me) ? "outgoing" : "none",
            }));
        });
        app.On(s, "GET", "/api/players/{id}/card", c =>
        {
            var p = s.Find(c.Route("id"));
            if (p == null) return Api.No("player_unknown", 404);
            return Api.Ok(new
            {
                playerId = p.Id, name = p.Name, clanName = p.Clan?.Name ?? "", clanTag = p.Clan?.Tag ?? "",
                status = p.Hidden || !s.Relay.IsOnline(p) ? "offline" : s.Relay.InMatch(p) ? "match" : "online",
                lastPlayed = State.Iso(p.LastSeen), pilotNumber = p.PilotNumber,
                pve = p.Stat("pve"), pvp = p.Stat("pvp"), ranked = p.Stat("ranked"), matches = p.Stat("matches"), wins = p.Stat("wins"),
                pveMatches = p.Stat("pveMatches"), pvpMatches = p.Stat("pvpMatches"), rankedMatches = p.Stat("rankedMatches"),
                style = p.Stats.ContainsKey("style") ? p.Stat("style") : -1,
                classes = p.ClassXp.Select(x => new { id = x.Key, xp = x.Value }),
                last = new object[0],
            });
        });

        // Cloud progress: the whole profile, versioned. No authority and no entitlements: whatever
        // the player paid for is never granted from here.
        app.On(s, "GET", "/api/progress", c => Api.Ok(new
        {
            version = c.Me.ProgressVersion, data = c.Me.ProgressData ?? "", device = c.Me.ProgressDevice ?? "",
            entitlements = new object[0],
        }));
        app.On(s, "PUT", "/api/progress", c =>
        {
            if (c.Body.L("baseVersion") != c.Me.ProgressVersion) return Api.No("stale", 409);
            c.Me.ProgressData = c.Body.S("data") ?? "";
            c.Me.ProgressDevice = c.Device.Name = c.Body.S("device") ?? c.Device.Name;
            return Api.Ok(new { version = ++c.Me.ProgressVersion });
        });

        app.On(s, "POST", "/api/link/code", c =>
        {
            if (c.Me.ProgressVersion == 0) return Api.No("no_cloud", 409);
            string code = s.Code(8, k => s.LinkCodes.ContainsKey(k));
            s.LinkCodes[code] = (c.Me, DateTime.UtcNow.AddMinutes(LinkMinutes));
            return Api.Ok(new { code, minutes = LinkMinutes });
        });
        app.On(s, "POST", "/api/link/redeem", c =>
        {
            string code = (c.Body.S("code") ?? "").Replace("-", "").Replace(" ", "").ToUpperInvariant();
            if (!s.LinkCodes.TryGetValue(code, out var link) || link.Until < DateTime.UtcNow || !s.Players.Contains(link.Player))
                return Api.No("link_unknown", 404);
            s.LinkCodes.Remove(code);
            var device = s.AddDevice(link.Player, c.Http, c.Body.S("device"));
            return Api.Ok(new { playerId = link.Player.Id, secret = device.Secret, name = link.Player.Name });
        }, open: true);
        app.On(s, "GET", "/api/link/devices", c => Api.Ok(new
        {
            devices = c.Me.Devices.Select(d => new { device = d.Name, createdAt = State.Iso(d.Created), lastUsedAt = State.Iso(d.LastUsed), current = d == c.Device }),
        }));
        app.On(s, "POST", "/api/link/signout-others", c =>
        {
            int removed = c.Me.Devices.RemoveAll(d => d != c.Device);
            bool primaryKept = c.Device.Primary;
            c.Device.Primary = true;
            return Api.Ok(new { removed, secret = "", primaryKept });
        });

        app.On(s, "POST", "/api/transfer", c =>
        {
            string code = s.Code(8, k => s.Transfers.ContainsKey(k));
            s.Transfers[code] = c.Body.S("data") ?? "";
            return Api.Ok(new { code });
        }, open: true);
        app.On(s, "GET", "/api/transfer/{code}", c => s.Transfers.TryGetValue((c.Route("code") ?? "").Replace("-", "").ToUpperInvariant(), out var data)
            ? Api.Ok(new { data }) : Api.No("transfer_unknown", 404), open: true);

        app.On(s, "POST", "/api/steam/login", c => SteamLogin(s, c), open: true);
        // Real-money checkout never starts here, and nothing is ever finalized.
        app.On(s, "POST", "/api/steam/purchase/init", c => Api.No("purchases_off", 403));
        app.On(s, "POST", "/api/steam/purchase/finalize", c => Api.No("purchases_off", 403));

        app.On(s, "POST", "/api/errors", c =>
        {
            foreach (var report in (c.Body["reports"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var kept = (JsonObject)report.DeepClone();
                kept["message"] = ErrorReports.Scrub(report.S("message"));
                kept["stack"] = ErrorReports.Scrub(report.S("stack"));
                kept["version"] = c.Body.S("version");
                kept["platform"] = c.Body.S("platform");
                kept["playerId"] = c.Me?.Id;
                kept["address"] = s.Address(c.Http);
                s.Errors.Add(kept);
            }
            return Results.NoContent();
        }, open: true);
    }

    /// <summary>
    /// The Steam stand-in's ticket is the hex of "steamid:identity:persona". A signed-in device links
    /// that Steam user to its account; a device without one takes the Steam user's account, made on
    /// its first login under the persona name.
    /// </summary>
    static IResult SteamLogin(State s, Call c)
    {
        string hex = c.Body.S("ticket");
        if (!SteamTicket.IsValidHex(hex)) return Api.No("steam_ticket");
        // The stub reads the Steam id and persona name directly from the decoded ticket text. A
        // real Steam session ticket is an opaque blob that the server must have Steam verify
        // before it can learn which Steam user sent it.
        string[] parts = Encoding.UTF8.GetString(Convert.FromHexString(hex)).Split(':', 3);
        if (parts.Length != 3 || parts[1] != SteamTicket.Identity || !ulong.TryParse(parts[0], out ulong steamId) || steamId == 0)
            return Api.No("steam_ticket");
        var owner = s.Players.Find(p => p.SteamId == steamId);
        if (c.Me != null)
        {
            if (owner != null && owner != c.Me) return Api.No("steam_taken", 409);
            c.Me.SteamId = steamId;
            return Api.Ok(new { playerId = c.Me.Id, name = c.Me.Name, linked = true });
        }
        if (owner == null)
        {
            string name = parts[2].Trim();
            for (int n = 2; s.NameRefusal(name, null) != null && n < 1000; n++) name = (parts[2].Trim() + " " + n).TrimStart();
            owner = s.NewPlayer(name);
            owner.SteamId = steamId;
        }
        var device = s.AddDevice(owner, c.Http, "");
        s.Session(owner, c.Http.Request.Headers["X-TT-Session"], true);
        return Api.Ok(new { playerId = owner.Id, secret = device.Secret, name = owner.Name, linked = true });
    }

    /// <summary>Removes an account and every trace other pilots hold of it.</summary>
    static void Forget(State s, Player p)
    {
        s.Relay.Disconnect(p);
        if (p.Clan != null) Social.LeaveClan(s, p);
        foreach (var o in s.Players)
        {
            o.Friends.Remove(p);
            o.Incoming.Remove(p);
            o.Blocked.Remove(p);
        }
        foreach (var c in s.Clans.Values) c.Requests.Remove(p);
        s.Players.Remove(p);
        s.ById.Remove(p.Id);
    }
}
