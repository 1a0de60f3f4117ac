// Stand-in for the game's server: the wallet, match tickets and what they unlock, replays, reports, feedback and the Ask chat.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TankTyrant.Meta;

namespace TankTyrant.Server;

static class Play
{
    /// <summary>Feedback needs at least this many characters, as the client's send button does.</summary>
    const int FeedbackMin = 5;

    /// <summary>The Tyrium the tour's gift row shows (GameApp's RewardRows).</summary>
    const long TourGift = 100;

    public static void Map(WebApplication app, State s)
    {
        // --- the wallet: it holds what the device brought, won Tyrium and the tour gift, and never
        // reports purchases, so no paid pack is ever offered or credited.
        app.On(s, "GET", "/api/wallet", c => !HasWallet(c) ? Api.No("wallet_none", 404)
            : Api.Ok(new { exists = c.Me.Wallet != null, units = c.Me.Wallet ?? 0, purchases = false }));
        app.On(s, "POST", "/api/wallet/import", c =>
        {
            if (!HasWallet(c)) return Api.No("wallet_none", 404);
            if (c.Me.Wallet == null)
            {
                c.Me.Wallet = 0;
                s.Earn(c.Me, Math.Max(0, c.Body.L("units")), "import");
            }
            return Api.Ok(new { units = c.Me.Wallet });
        });
        app.On(s, "POST", "/api/wallet/spend", c =>
        {
            long units = c.Body.L("units");
            if (c.Me.Wallet == null) return Api.No("wallet_none", 404);
            if (units <= 0) return Api.No("units");
            if (c.Me.Wallet < units) return Results.Json(new { error = "not_enough", units = c.Me.Wallet }, Api.Json, statusCode: 409);
            s.Spend(c.Me, units, c.Body.S("reason") ?? "spend");
            return Api.Ok(new { units = c.Me.Wallet });
        });
        // Won Tyrium is credited once for a ticket this server handed the pilot (the proof is not
        // checked: re-running the match is the real server's work); any other earn is refused with
        // the balance, which the client then adopts.
        app.On(s, "POST", "/api/wallet/earn", c =>
        {
            long units = c.Body.L("units");
            var t = s.TicketOf(c.Me, c.Body.S("ticket"));
            if (c.Me.Wallet == null) return Api.No("wallet_none", 404);
            if (units <= 0 || t == null || t.Earned)
                return Results.Json(new { error = "earn_refused", units = c.Me.Wallet }, Api.Json, statusCode: 403);
            t.Earned = true;
            s.Earn(c.Me, units, c.Body.S("reason") ?? "won");
            return Api.Ok(new { units = c.Me.Wallet });
        });
        // The tour gift, once per account: its history row is what says it was given.
        app.On(s, "POST", "/api/wallet/welcome", c =>
        {
            if (c.Me.Wallet == null) return Api.No("wallet_none", 404);
            if (c.Me.History.Exists(h => h.Reason == "welcome"))
                return Results.Json(new { error = "already", units = c.Me.Wallet }, Api.Json, statusCode: 409);
            s.Earn(c.Me, TourGift * Tyrium.UnitsPerTyrium, "welcome");
            return Api.Ok(new { units = c.Me.Wallet });
        });
        // An undo gives back only what a recorded shop spend took.
        app.On(s, "POST", "/api/wallet/undo", c =>
        {
            long units = c.Body.L("units");
            int at = c.Me.History.FindLastIndex(h => h.Units == -units && h.Reason == "shop");
            if (c.Me.Wallet == null || units <= 0 || at < 0) return Api.No("undo_refused", 409);
            c.Me.History[at] = (c.Me.History[at].Units, "shop_undone", c.Me.History[at].At);
            s.Earn(c.Me, units, "undo");
            return Api.Ok(new { units = c.Me.Wallet });
        });
        app.On(s, "GET", "/api/wallet/history", c => Api.Ok(new
        {
            rows = c.Me.History.Select(h => new { units = h.Units, reason = h.Reason, at = State.Iso(h.At) }),
        }));

        // --- match tickets ----------------------------------------------------------------------
        app.On(s, "POST", "/api/matches/start", c =>
        {
            string online = c.Body.S("online");
            if (!string.IsNullOrEmpty(online))
            {
                string tank = s.Relay.SeatTank(online, c.Me);
                return tank == null ? Api.No("match_unknown", 404) : Api.Ok(new { ticket = s.NewTicket(c.Me, tank, true).Id });
            }
            return LocalTicket(s, c);
        });
        app.On(s, "POST", "/api/classxp/award", c =>
        {
            var t = s.TicketOf(c.Me, c.Body.S("ticket"));
            if (t == null || t.Xp) return Api.No("ticket_unknown", 404);
            t.Xp = true;
            t.Ended ??= DateTime.UtcNow;
            if (!ClassXp.Earns(t.TankId)) return Api.Ok(new { classId = "", xp = 0, gained = 0 });
            int gained = t.Online ? ClassXp.MatchXp : ClassXp.BotMatchXp;
            int xp = c.Me.ClassXp[t.TankId] = (c.Me.ClassXp.TryGetValue(t.TankId, out int had) ? had : 0) + gained;
            return Api.Ok(new { classId = t.TankId, xp, gained });
        });
        // The client sends no outcome with a clan battle, and settling one would take re-running
        // the match from its proof, which this stand-in does not do.
        app.On(s, "POST", "/api/clanbattle/result", c => Api.No("clanbattle_unverified", 409));
        app.On(s, "POST", "/api/training/report", c =>
        {
            var r = TargetPractice.Report(c.Me.Training, c.Body.I("targets"), c.Body.I("seconds"),
                MatchSettle.Day(DateTime.Now), n => s.Rng.Next(n));
            return Api.Ok(new
            {
                targets = r.Targets, credits = r.Credits, counter = c.Me.Training.Counter, pieces = r.NewPieces,
                owned = c.Me.Training.Owned, hero = r.Hero, dailyCap = r.DailyCapReached, creditsCap = r.CreditsCapReached,
            });
        });

        // --- sharing, reporting, feedback -------------------------------------------------------
        app.On(s, "POST", "/api/replays", c =>
        {
            string data = c.Body.S("data");
            if (string.IsNullOrEmpty(data)) return Api.No("replay_bad");
            string code = s.Code(8, k => s.Replays.ContainsKey(k));   // the client reads 8-character codes
            s.Replays[code] = (data, c.Body.S("title") ?? "");
            return Api.Ok(new { code });
        });
        app.On(s, "GET", "/api/replays/{code}", c => s.Replays.TryGetValue((c.Route("code") ?? "").ToUpperInvariant(), out var r)
            ? Api.Ok(new { data = r.Data, title = r.Title }) : Api.No("replay_unknown", 404), open: true);
        app.On(s, "POST", "/api/reports", c =>
        {
            if (s.Find(c.Body.S("playerId")) == null) return Api.No("player_unknown", 404);
            Keep(s.Reports, c);
            return Api.Ok();
        });
        app.On(s, "POST", "/api/feedback", c =>
        {
            if ((c.Body.S("text") ?? "").Trim().Length < FeedbackMin) return Api.No("feedback_short");
            Keep(s.Feedback, c);
            return Api.Ok();
        });
        app.On(s, "POST", "/api/ask", c => Ask(s, c));
        app.On(s, "GET", "/api/online", c => Api.Ok(s.Relay.Counts()), open: true);
    }

    static bool HasWallet(Call c) => WalletPlatforms.IsWallet(WalletPlatforms.Header(c.Http.Request.Headers["X-TT-Platform"]));

    static void Keep(List<System.Text.Json.Nodes.JsonObject> into, Call c)
    {
        var kept = (System.Text.Json.Nodes.JsonObject)c.Body.DeepClone();
        kept["from"] = c.Me.Id;
        kept["at"] = State.Iso(DateTime.UtcNow);
        into.Add(kept);
    }

    /// <summary>
    /// A match vs bots: the server rolls the seed, picks the map from the client's own list and
    /// builds the bot force by the shared roster rules; stats over the caps get no ticket.
    /// </summary>
    static IResult LocalTicket(State s, Call c)
    {
        string tankId = c.Body.S("tankId");
        int rank = c.Body.I("tankRank");
        if (StatCaps.CheckPlayer(tankId, rank, c.Body.Ints("stats"), c.Body.I("uniqueEffects")) != null)
            return Api.No("stats_over_cap", 409);
        var bytes = new byte[8];
        s.Rng.NextBytes(bytes);
        ulong seed = BitConverter.ToUInt64(bytes);
        var maps = s.Maps();
        string asked = c.Body.S("map");
        string mapId = !string.IsNullOrEmpty(asked) && (maps.Count == 0 || maps.Contains(asked)) ? asked : BotRoster.PickMap(seed, maps) ?? "";
        bool starter = c.Body.B("starter");
        var bots = BotRoster.Local(seed, c.Body.I("difficulty"), c.Body.I("teamSize"), c.Body.Ints("stats"), c.Body.I("gearScore"), rank);
        if (starter) BotRoster.MakeStarter(bots);
        return Api.Ok(new
        {
            ticket = s.NewTicket(c.Me, tankId, false).Id, seed = seed.ToString(), mapId, randomMap = mapId != asked,
            turnSeconds = 0, spawnZone = starter ? BotRoster.StarterSpawnZone : 0,
            bots = bots.Select(b => new
            {
                index = b.Index, team = b.Team, botSkill = b.BotSkill, gearScore = b.GearScore, tankRank = b.TankRank,
                pilotSeed = b.PilotSeed, target = b.Target, tankId = b.TankId, stats = b.Stats,
            }),
        });
    }

    /// <summary>
    /// The helper answers from the guide's own topics: the one whose words the question shares
    /// most, or, when none does, the list of topics. Asking is paced by the shared allowance.
    /// </summary>
    static IResult Ask(State s, Call c)
    {
        var topics = s.Guide();
        var allowed = c.Me.Asks.Take(DateTime.UtcNow);
        if (allowed.Error != null)
        {
            c.Http.Response.Headers.RetryAfter = Math.Ceiling(allowed.RetryAfter.TotalSeconds).ToString();
            return Api.No(allowed.Error, 429);
        }
        var words = (c.Body.S("question") ?? "").ToLowerInvariant()
            .Split(new[] { ' ', '\n', '\r', '\t', '?', '!', '.', ',', ';', ':' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length >= 3).Distinct().ToList();
        var best = topics.Select(t => (t, score: words.Count(w => (t.Name + " " + t.Title + " " + t.Body).ToLowerInvariant().Contains(w))))
            .OrderByDescending(x => x.score).First();
        string answer = best.score > 0 ? "**" + best.t.Title + "**\n\n" + best.t.Body : string.Join("\n", topics.Select(t => "- " + t.Title));
        return Api.Ok(new { answer });
    }
}
