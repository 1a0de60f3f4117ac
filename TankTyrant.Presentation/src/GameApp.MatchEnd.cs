/*
 * Settles a finished or abandoned match into the profile and works out which cosmetics it yields.
 * OnFinished is the main path: it reports results for online play, builds the reward facts,
 * applies them locally unless the server is in charge, moves rank points, writes a MatchRecord
 * with its finds and then saves, syncs and picks the next screen. GuaranteedFind is called from
 * OnFinished right after _countedBefore and CountedMatches are updated, and it hands a possible
 * second find back through _secondFind. Desert and LeaveEarly handle quitting, either with a
 * recorded loss or by letting the fight run on in the background. PostDebrief adds the class XP
 * band once settling is done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Meta;
using TankTyrant.Sim.Match;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// The whole game as one small controller: it owns the current screen, the tank
    /// roster and profile, and the one running match.
    /// </summary>
    public sealed partial class GameApp : MonoBehaviour
    {
        /// <summary>
        /// The match's guaranteed find, or the recurring reward when no guarantee is
        /// due. Returns what was found first, or null; a second find of the same
        /// match is kept in _secondFind.
        /// </summary>
        private string GuaranteedFind(System.Random rng)
        {
            // OnFinished stores the old CountedMatches in _countedBefore and then bumps it only
            // when the match counts toward guarantees. So an unchanged count (for example 7 before
            // and 7 now) means the match gave no progress and nothing is found.
            if (_profile.CountedMatches == _countedBefore) return null;
            // With no shot effect of the first three kinds playable, the effect
            // guarantee is passed over.
            bool rings = ShotFxArt.PlayableOfKind(0).Count
                         + ShotFxArt.PlayableOfKind(1).Count
                         + ShotFxArt.PlayableOfKind(2).Count == 0;
            // When the rings check is true, "hook_effect" goes in as the third argument, and per
            // the comment above that guarantee is passed over.
            string ticket = Cosmetics.GuaranteeNow(_profile, rng.NextDouble,
                rings ? new[] { "hook_effect" } : null);
            List<string> locked;
            string fxResult;
            if (ticket != null)
            {
                // The guarantee is marked as soon as it is chosen, before any candidate is picked.
                // If its list later turns out empty, the method still returns null at the end.
                Cosmetics.MarkGuarantee(_profile, ticket);
                // The chibis new to the player, paired with a weight of 1 each. Only the keys are
                // used below: hook_first filters them and the default case takes them all.
                var locked2 = NewToYou(ChibiCatalog.Locked(_profile)).Select(c => (c, 1)).ToList();
                locked = new List<string>();
                switch (ticket)
                {
                    case "hook_set_rare":
                    case "hook_set_more":
                        // hook_set_rare skips straight to a random hook-unlocked set with items
                        // still missing. hook_set_more first tries one particular set.
                        bool rare = ticket == "hook_set_rare";
                        var setsL = ChibiSets.Sets.Where(s => s.unlock == "hook").ToList();
                        // The preferred set is the first set in the whole catalogue whose first
                        // item has the legendary rarity, and only if that set is also one of the
                        // hook-unlocked sets.
                        var legend = rare ? null : setsL.FirstOrDefault(s => ChibiSets.Sets.First(set =>
                            ChibiCatalog.ByKey(set.items[0])?.rarity == "legendarisch") == s);
                        // If there is no preferred set, or it is already complete, a random hook
                        // set with missing items is taken instead. With none left, legend stays
                        // null and locked stays empty.
                        if (legend == null || ChibiSets.Missing(_profile, legend).Count == 0)
                        {
                            var left = setsL.Where(s => ChibiSets.Missing(_profile, s).Count > 0).ToList();
                            legend = left.Count > 0 ? left[rng.Next(left.Count)] : null;
                        }
                        if (legend != null)
                        {
                            // The chosen set is stored on the profile, and its missing items
                            // become the pool for the pick at the end.
                            _profile.HookSet = legend.id;
                            locked = ChibiSets.Missing(_profile, legend);
                        }
                        break;
                    case "hook_first":
                        // hook_first prefers a new non-legendary chibi. Only when none is left
                        // does it fall back to Brul colours, leaving out "exotic_max".
                        var first = locked2.Select(l => l.c)
                            .Where(c => ChibiCatalog.ByKey(c)?.rarity != "legendarisch").ToList();
                        var firstScale = BrulArt.Locked(_profile).Select(l => l.key)
                            .Where(a => a != "exotic_max").ToList();
                        if (first.Count > 0) locked = first;
                        else if (firstScale.Count > 0)
                        {
                            // The Brul fallback grants up to two distinct colours right here and
                            // returns the first. The second goes into _secondFind so that
                            // OnFinished can show it and skip its own roll.
                            fxResult = firstScale[rng.Next(firstScale.Count)];
                            firstScale.Remove(fxResult);
                            _profile.OwnedCosmetics.Add(fxResult);
                            if (firstScale.Count > 0) { _secondFind = firstScale[rng.Next(firstScale.Count)]; _profile.OwnedCosmetics.Add(_secondFind); }
                            return fxResult;
                        }
                        break;
                    case "hook_effect":
                        var fx2 = new List<string>();
                        // All four shot-effect kinds are searched here, while the rings check
                        // above only counts kinds 0 to 2. Each playable effect not yet owned is
                        // added under its slot-qualified key.
                        for (int kind = 0; kind < 4; kind++)
                            foreach (var f in ShotFxArt.PlayableOfKind(kind))
                                if (!_profile.OwnedCosmetics.Contains(Cosmetics.Key(ShotFxArt.Slot(kind), f.id)))
                                    fx2.Add(Cosmetics.Key(ShotFxArt.Slot(kind), f.id));
                        locked = fx2;
                        break;
                    case "hook_deco":
                        // The deco guarantee draws from the locked Brul colours, minus
                        // "exotic_max".
                        locked = BrulArt.Locked(_profile).Select(l => l.key)
                            .Where(a => a != "exotic_max").ToList();
                        break;
                    default:
                        // Any other ticket draws from the new chibis alone.
                        locked = locked2.Select(l => l.c).ToList();
                        break;
                }
            }
            else if (Cosmetics.RecurringRewardNow(_profile, rng.Next))
            {
                // A recurring reward: a chibi new to the player goes first; once none
                // is left, chibis and Brul colours are drawn together, up to two.
                Cosmetics.RecurringRewardGiven(_profile, rng.Next);
                // Both the recurring check and the record call take rng.Next, so they draw from
                // the same seeded sequence as the picks below.
                var locked3 = NewToYou(ChibiCatalog.Locked(_profile)).ToList();
                // Kitsune art is left out of the first pick. It can still come up in the combined
                // draw once no other new chibi is left.
                var idle = locked3.Where(c => c != KitsuneArt.Art).ToList();
                if (idle.Count > 0)
                {
                    var pick = idle[rng.Next(idle.Count)];
                    _profile.OwnedCosmetics.Add(pick);
                    return pick;
                }
                // Distinct merges any key that is both a chibi and a Brul colour into one
                // candidate. Each pick is removed from the list, so the two finds always differ.
                var cand2 = locked3.Concat(BrulArt.Locked(_profile).Select(l => l.key)).Distinct().ToList();
                string first = null;
                for (int i = 0; i < 2 && cand2.Count > 0; i++)
                {
                    var pick = cand2[rng.Next(cand2.Count)];
                    cand2.Remove(pick);
                    _profile.OwnedCosmetics.Add(pick);
                    if (first == null) first = pick; else _secondFind = pick;
                }
                return first;
            }
            else return null;
            // Shared end of the guarantee branch: one random key from the chosen pool is granted
            // and returned. An empty pool gives null.
            if (locked.Count == 0) return null;
            var pick2 = locked[rng.Next(locked.Count)];
            _profile.OwnedCosmetics.Add(pick2);
            return pick2;
        }
        /// <summary>
        /// Sends one match.simresult message listing each almost-real player by index, built as
        /// JSON text by hand. Players beyond the tank count are not reported.
        /// </summary>
        private void ReportAlmostReal(OnlineMatch.Settings online, Match match)
        {
            // Only the host reports how each almost-real player's match went.
            if (online == null || online.host != _profile.ServerPlayerId) return;
            var entries = new List<string>();
            for (int i = 0; i < online.players.Count && i < match.Tanks.Count; i++)
            {
                var p = online.players[i];
                if (string.IsNullOrEmpty(p.almost)) continue;
                // A WinnerTeam of -2 is a draw, and a draw is reported as a win. A negative value
                // other than -2 is a loss for every team.
                bool won = match.WinnerTeam == -2
                           || (match.WinnerTeam >= 0 && match.WinnerTeam == p.team);
                // The doubled braces are literal braces in string.Format. For example, id "a", a
                // win and 120 damage give {"id":"a","won":true,"damage":120}.
                entries.Add(string.Format(
                    "{{\"id\":\"{0}\",\"won\":{1},\"damage\":{2}}}",
                    p.almost, won ? "true" : "false", match.Tanks[i].DamageDealt));
            }
            if (entries.Count > 0)
                OnlineHub.SimResult("{\"t\":\"match.simresult\",\"players\":["
                    + string.Join(",", entries) + "]}");
        }

        /// <summary>
        /// Settles a match that ran to its end. The order matters: replays and the report are
        /// captured before the controller can be cleared, _countedBefore is set before
        /// GuaranteedFind runs, and the profile is saved only after the record is added to the
        /// history.
        /// </summary>
        private void OnFinished(Match match, int localTank)
        {
            EndTutorial();
            // Saved before the controller is replaced or cleared.
            CaptureReplays(_controller);
            CaptureReport(_controller, match);
            _lastMatch = match;
            _lastLocalTank = localTank;
            var online = _online;
            if (online != null && online.mode == "mayhem")
            {
                // Mayhem finishes through its own screen.
                ReportAlmostReal(online, match);
                // Mayhem returns before any rewards, ranks or history are handled here.
                OnMayhemOnlineFinished(match, localTank);
                return;
            }
            bool teams = online != null && online.mode == "teams";
            // Offline, a positive _tgTeamSize and _tgDifficulty from the training grounds take
            // over from the regular team size and difficulty. Online teams matches always use
            // difficulty 0.
            int teamSize = online != null ? online.teamSize :
                _tgTeamSize > 0 ? _tgTeamSize : _teamSize;
            int difficulty = online != null ? (teams ? 0 : online.difficulty) :
                (_tgTeamSize > 0 ? _tgDifficulty : _difficulty);
            _lastWasOnline = online != null;
            ReportAlmostReal(online, match);
            // Taken now, while the controller is still there, and passed to PrepareAutoContinue
            // near the end.
            bool gaveTurns = _controller != null && _controller.LocalGaveInput
                && !_controller.InBackground;
            OnlineFinished();
            var me = match.Tanks[localTank];
            // Feats are completed here because they are copied into the facts a few lines further
            // down.
            _controller?.FinishFeats();
            bool pvp = online != null && online.mode == "pvp";
            bool vsFriends = teams && OnlineMatch.HasHumanOpponent(online, me.Team);
            bool ranked = pvp && _lastQueueRanked;
            RankMode mode = ranked ? RankMode.Ranked : pvp ? RankMode.PvP : RankMode.PvE;
            _noobGrown = 0;
            bool drew = match.WinnerTeam == -2;
            var clans = pvp ? OnlineHub.CurrentClans : null;
            // A draw counts as a win for rewards, the streak and the record.
            bool won = match.WinnerTeam == me.Team || drew;
            int clanRank = 0;
            if (clans != null)
            {
                long dmgBlue = 0, dmgRed = 0;
                foreach (var x in match.Tanks)
                    if (x.Team == 0) dmgBlue += x.DamageDealt; else if (x.Team == 1) dmgRed += x.DamageDealt;
                // In a clan battle the winner is decided again by ClanRanks.Winner, which receives
                // the actual winner or -1 and each side's summed damage. A draw no longer counts
                // as one in this case.
                won = ClanRanks.Winner(match.WinnerTeam >= 0 ? match.WinnerTeam : -1,
                    dmgBlue, dmgRed, 0, 0) == me.Team;
                drew = false;
                // A side with no entry in the clan list gets rank 1.
                clanRank = clans.Find(c => c.team == me.Team)?.rank ?? 1;
            }
            _clanBattle = null;
            _clanBattleWasOn = clans != null;
            // The feats go in here only when the controller didn't already save them.
            var feats = _controller != null && !_controller.FeatsSaved
                ? new List<string>(_controller.Feats) : new List<string>();
            // With the server in charge and no ticket, nothing is settled locally.
            bool authoritative = GameServer.AuthorityOn
                && string.IsNullOrEmpty(_matchTicket);
            var fact = new MatchSettle.Facts
            {
                Me = me,
                Won = won,
                TrainingGrounds = !pvp && !vsFriends,
                Ranked = ranked,
                Pvp = pvp,
                FriendsVersus = vsFriends,
                TeamSize = teamSize,
                Difficulty = difficulty,
                ClanMembers = string.IsNullOrEmpty(_profile.Clan) ? 0
                    : _profile.ClanMembers,
                ClanBattleRank = clanRank,
                SetCreditPermille = ChibiSets.Credits(_profile),
                SetTyriumPermille = ChibiSets.Tyrium(_profile),
                RandomMap = online?.randomMap ?? _matchRandomMap,
                Titles = _controller?.Titles,
                Feats = feats,
                Tank = _profile.Tanks.IndexOf(_profile.Current),
                LocalNow = DateTime.Now,
                UtcNow = DateTime.UtcNow,
                NoAutoGrow = WebCapped(_profile),
            };
            // With the server in charge, nothing is applied locally and the rewards start as an
            // empty summary. Every later read of result is null-guarded for that reason.
            var result = authoritative ? null : MatchSettle.Apply(_profile, fact);
            _lastRewards = result?.Rewards ?? new MatchRewards.Summary();
            _lastCredits = _lastRewards.Credits;
            if (authoritative && GameServer.Registered(_profile))
                _friendToasts.Enqueue(GameText.Get("match.offline_no_rewards"));
            // The side's clan battle, reported with the replay's proof.
            if (clans != null && _controller != null && _controller.Settings != null)
            {
                string proof = ReplayFile.Proof(_controller.Settings, _controller.Recorded,
                    match.Tick, localTank);
                GameServer.ClanBattleResult(_profile, _matchTicket, proof,
                    a => _clanBattle = a);
            }
            OnlineHub.CurrentClans = null;
            _noobGrown = result?.NoobGrown ?? 0;
            _arcadeWelcome = result?.ArcadeWelcome ?? 0;
            // A Tyrium win parks its ticket and proof for the server.
            if (_lastRewards.TyriumWon > 0 && _controller?.Settings != null)
            {
                // A null ticket is stored as an empty string.
                _profile.PendingTicket = _matchTicket ?? "";
                _profile.PendingProof = ReplayFile.Proof(_controller.Settings,
                    _controller.Recorded, match.Tick, localTank);
            }
            // Rank points move only for a decided match or a draw, and never in teams mode. Since
            // clan battles clear drew, a clan draw with no winner team is skipped.
            if ((match.WinnerTeam >= 0 || drew) && !teams)
            {
                _lastRewards.PointsRankBefore = RankedRanks.RankOf(_profile, mode);
                var (mine, enemy) = TeamRatings(match, me.Team);
                // Ranked play ignores team ratings and feeds 1 versus 1 to the point formula.
                if (ranked) { mine = 1; enemy = 1; }
                _lastRewards.TeamRating = mine;
                _lastRewards.EnemyRating = enemy;
                _lastRewards.RankPointsDelta = RankedRanks.Apply(_profile, won, mode, mine, enemy, difficulty);
                // A ranked loss with a teammate who dropped out costs half.
                if (ranked && !won && _lastRewards.RankPointsDelta < 0 && TeammateDropped(me.Team))
                {
                    // Half the loss is handed back, using integer division. A delta of -31 gives
                    // 15 back, so the profile loses 16 points and the summary shows -16.
                    int give = -_lastRewards.RankPointsDelta / 2;
                    _profile.RankPoints += give;
                    _lastRewards.RankPointsDelta += give;
                }
                _lastRewards.PointsMode = (int)mode;
                _lastRewards.PointsRank = RankedRanks.RankOf(_profile, mode);
                // Rank rewards are granted after the new rank is recorded.
                RankSets.Grant(_profile);
            }
            var record = new MatchRecord();
            record.PlayedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            record.TrainingGrounds = !pvp && !vsFriends;
            record.PlayersPerTeam = teamSize;
            // Human-opponent matches are recorded with difficulty -1.
            record.Difficulty = pvp || vsFriends ? -1 : difficulty;
            record.Outcome = won ? 1 : -1;
            record.TankId = _profile.Current.TankId;
            record.TankRank = _profile.Current.Level;
            record.Rewards = _lastRewards;
            for (int i = 0; i < match.Tanks.Count; i++)
            {
                var t = match.Tanks[i];
                record.Players.Add(new ScoreLine
                {
                    Name = _controller != null ? _controller.TankName(t) : $"#{t.Index + 1}",
                    Team = t.Team,
                    TankId = t.Definition.Id,
                    Damage = t.DamageDealt,
                    Healing = t.HealingDone,
                    Bot = _controller != null ? _controller.ShownAsBot(t) : t.IsBot,
                    Alive = t.Alive,
                    You = t.Index == localTank,
                    PlayerId = ReportableId(online, t.Index, localTank),
                });
            }
            // The win/loss streak.
            bool counted = Cosmetics.CountsForStreak(me.DamageDealt, !pvp && !vsFriends, difficulty);
            // The streak is updated before preLoss is read, so preLoss already includes this loss.
            Cosmetics.RecordStreak(_profile, record.Outcome, counted);
            int preLoss = record.Outcome < 0 ? _profile.LossStreak : 0;
            // The two per-match rolls: guarantee first, then the luck-weighted drop.
            var rng = new System.Random(unchecked((int)DateTime.UtcNow.Ticks));
            // Must come before the increment below, because GuaranteedFind compares the two values
            // to see whether this match counted.
            _countedBefore = _profile.CountedMatches;
            if (Cosmetics.CountsForGuarantees(_profile, me.DamageDealt,
                    !pvp && !vsFriends, difficulty))
                _profile.CountedMatches++;
            // Cleared so that a second find left over from an earlier match cannot leak into this
            // record.
            _secondFind = null;
            string guaranteedDrop = GuaranteedFind(rng);
            record.CosmeticFound2 = _secondFind ?? "";
            // A win, or a loss streak of at least two, opens the chibi pool. Otherwise only Brul
            // colours are candidates, and the random value is drawn from 0 to 1999 instead of 0 to
            // FeedbackMax.
            bool found = record.Outcome > 0 || preLoss >= 2;
            var candidates = found
                ? ChibiCatalog.Locked(_profile)
                : new List<(string, int)>();
            candidates.AddRange(BrulArt.Locked(_profile));
            // No roll when the guarantee already found a second cosmetic.
            string roll = _secondFind != null ? null : Cosmetics.RollDrop(_profile, candidates,
                ChibiSets.TotalLuck(_profile), rng.Next(found ? FeedbackMax : 2000), rng.NextDouble(),
                Cosmetics.StreakDropPermille(preLoss), Cosmetics.StreakMinPrice(preLoss));
            record.CosmeticFound = guaranteedDrop ?? roll ?? "";
            // With both a guaranteed find and a rolled one, the rolled one shows second.
            if (guaranteedDrop != null && roll != null) record.CosmeticFound2 = roll;
            // A legendary roll also settles the legendary guarantee's window.
            string window = Cosmetics.LegendWindowAt(_profile.CountedMatches);
            // Applies only while a legendary window is open at the new counted total and its
            // guarantee has not yet been given.
            if (window != null && Cosmetics.GuaranteeDone(_profile, window) == 0 && roll != null)
                if (ChibiCatalog.ByKey(roll)?.rarity == "legendarisch")
                    Cosmetics.MarkGuarantee(_profile, window);
            // The arena backdrop's own drop.
            var mapId = _controller?.Settings?.Map?.MapId;
            // The backdrop uses its own generator, seeded from the ticks XORed with a constant, so
            // it draws apart from the sequence used for cosmetics. A null result is stored as an
            // empty string.
            record.BackdropFound = Backdrops.Roll(_profile, mapId, record.Outcome > 0,
                ChibiSets.TotalLuck(_profile), new System.Random((int)DateTime.UtcNow.Ticks ^ 0x5BD1).Next(FeedbackMax)) ?? "";
            // Given at most once, on a match that found a backdrop and leaves every map's backdrop
            // owned. It is added to feats before the claim op below is built, so the claim carries
            // it too.
            if (record.BackdropFound != "" && Medals.FeatCount(_profile, "globetrotter") == 0
                && MapKit.All.All(e => Backdrops.Owns(_profile, e.id)))
            {
                Medals.AddFeat(_profile, "globetrotter");
                _lastRewards?.NewMedals?.Add("globetrotter");
                feats.Add("globetrotter");
            }
            record.TokenLevel = result?.TokenLevel ?? 0;
            if (result != null)
            {
                // Mission data exists only after a local settle. Under server authority these
                // fields stay at their defaults.
                record.DailyDone = result.MissionsDone.Select(m => m.Kind).ToList();
                record.WeeklyCredits = result.WeeklyCredits;
                record.DailyCredits = result.DailyCredits;
                if (result.MissionsDone.Count > 0) OnboardingUi.Report(_profile, "finish_daily");
            }
            // A ticketed fight records its whole claim in one op.
            if (!string.IsNullOrEmpty(_matchTicket) && _controller?.Settings != null)
            {
                // The replay proof is attached only when the server is in charge or shadowing it.
                // Otherwise it is sent as an empty string.
                ProgressOps.Record(_profile, new ProgressOp
                {
                    Kind = "match", Ticket = _matchTicket, Local = fact.LocalNow.Ticks,
                    Proof = GameServer.AuthorityOn || GameServer.AuthorityShadow
                        ? ReplayFile.Proof(_controller.Settings, _controller.Recorded,
                            match.Tick, localTank) : "",
                    Claims = new MatchClaims
                    {
                        Titles = _controller.Titles?.ToList() ?? new List<string>(),
                        Feats = feats,
                        SetCredit = fact.SetCreditPermille,
                        SetTyrium = fact.SetTyriumPermille,
                        ClanBattleRank = clanRank,
                        Tank = fact.Tank,
                        Rank = result?.Rewards?.Rank ?? 0
                    }
                });
            }
            MatchHistory.Add(_profile, record);
            AutoNoteSettled(result, record);
            ProfileStore.Save(_profile);
            // A promotion this fight is announced at this result.
            _promotedPopup = _lastRewards.PointsRankBefore > 0
                && _lastRewards.PointsRank > _lastRewards.PointsRankBefore;
            GameServer.ReportStats(_profile);
            var matchOrdinal = _profile.MatchesPlayed;
            // Funnel steps are sent only at these match counts, for example "match5_finished".
            if (matchOrdinal == 1 || matchOrdinal == 2 || matchOrdinal == 3
                || matchOrdinal == 5 || matchOrdinal == 10 || matchOrdinal == 20
                || matchOrdinal == 50)
                GameServer.Step(_profile, "match" + _profile.MatchesPlayed + "_finished");  // Funnel: the early matches.
            // The hard-win flag is set only for a non-PvP win at difficulty 2. The kill count is
            // the number of recorded kills whose of field is the local tank's index.
            GameServer.ContributeToClan(_profile, record.Outcome > 0, me.DamageDealt, me.HealingDone,
                record.Rewards?.Credits ?? 0, _controller != null ? _controller.Kills.Count(k => k.of == me.Index) : 0,
                record.DailyDone?.Count ?? 0,
                record.Outcome > 0 && !pvp && difficulty == 2, _controller?.Feats.Count ?? 0,
                _matchTicket);
            _classXpGained = 0;
            _classXpClass = me.Definition.Id;
            // The class XP before the award is stored here. PostDebrief later fills in the gain
            // for the result screen's band.
            _classXpBefore = ClassXp.Of(_profile, _classXpClass);
            // Under authority, PostDebrief waits for the cloud sync callback. Otherwise it runs at
            // once, and shadow mode still syncs afterwards with no callback.
            if (GameServer.AuthorityOn) GameServer.CloudSyncNow(_profile, PostDebrief);
            else { PostDebrief(); if (GameServer.AuthorityShadow) GameServer.CloudSyncNow(_profile, null); }
            _findsPopup = !string.IsNullOrEmpty(record.CosmeticFound)
                || record.TokenLevel > 0 || (_lastRewards.NewMedals?.Count ?? 0) > 0
                || (!string.IsNullOrEmpty(record.BackdropFound));
            // Only while onboarding is active and at most one match has been played.
            bool kitsuneGuided = Onboarding.IsActive(_profile) && _profile.MatchesPlayed <= 1;
            PrepareAutoContinue(gaveTurns, pvp, kitsuneGuided);
            // Medals earned this fight go to Steam as achievements too.
            if ((_lastRewards.NewMedals?.Count ?? 0) > 0)
                TankTyrant.Presentation.Platform.SteamService.SyncAchievements(_profile);
            if (_controller != null && _controller.InBackground && !_controller.SkippingToEnd)
            {
                // A match finished in the background holds its result until it is asked for.
                _resultReady = record;
                // The controller is destroyed only on this path. The result screen path keeps it.
                Destroy(_controller.gameObject);
                _controller = null;
            }
            else
            {
                SetScreen(Screen.Result);
            }
        }

        /// <summary>
        /// Writes the controller's known feats into the profile at most once. Ids not listed in
        /// Medals.FeatIds are skipped here, but the ticket op still gets the full list.
        /// </summary>
        private void SaveFeats(MatchController controller)
        {
            if (controller == null || controller.FeatsSaved || controller.Feats.Count == 0) return;
            foreach (var id in controller.Feats)
                if (Array.IndexOf(Medals.FeatIds, id) >= 0) Medals.AddFeat(_profile, id);
            if (!string.IsNullOrEmpty(_matchTicket))   // Debriefed: it travels with the rewards.
                ProgressOps.Record(_profile, ProgressOps.FeatsOp(_matchTicket, controller.Feats));
            // Setting this also stops OnFinished from copying the same feats into its facts.
            controller.FeatsSaved = true;              // A retried save never writes these twice.
            ProfileStore.Save(_profile);
        }

        private void LeaveEarly()
        {
            // Ends only the player's view of the fight. Nothing is settled here: the match keeps
            // running, and OnFinished handles it when it ends.
            if (_controller == null || !_controller.CanLeave) return;
            // Kept so the hub knows the backgrounded match was an online one.
            _leftOnlineMatch = _controller.Online;
            // The online match left is remembered, so it can be found again.
            if (_controller.Online && !string.IsNullOrEmpty(_onlineMatchId))
            {
                _profile.LeftMatch = _onlineMatchId;
                ProfileStore.Save(_profile);
            }
            _controller.RunInBackground();     // The fight keeps going; the controller watches it through to the end.
            _inGameSettings = false;
            _battlePopup = false;
            MatchController.InputBlocked = false;
            SetScreen(Screen.Hub);
        }

        /// <summary>
        /// A normal desert, which needs the controller to allow it.
        /// </summary>
        private void Desert() { Desert(false); }

        /// <summary>
        /// Records a loss for a match that is quit. An idle desert skips the CanDesert check and is
        /// stored with DesertReason 1.
        /// </summary>
        private void Desert(bool idle)
        {
            if (_controller == null || (!_controller.CanDesert && !idle)) return;
            var online = _online;
            int teamSize = online != null ? online.teamSize : _teamSize;
            // The score so far is what the deserted match is recorded with.
            var deserted = _controller.ScoreSoFar();
            SaveFeats(_controller);     // What was earned before walking off still goes in the record.
            if (online != null && !string.IsNullOrEmpty(_onlineMatchId))
                _profile.LeftMatch = _onlineMatchId;
            OnlineFinished();
            Destroy(_controller.gameObject);
            _controller = null;
            _lastWasOnline = online != null;
            bool pvp = online != null && online.mode == "pvp";
            RankMode mode = pvp && _lastQueueRanked ? RankMode.Ranked : pvp ? RankMode.PvP : RankMode.PvE;
            int before = RankedRanks.RankOf(_profile, mode);
            // Takes the desert penalty for the current mode and returns it as the delta shown on
            // the result screen.
            int loss = RankedRanks.Desert(_profile, mode);
            if (!string.IsNullOrEmpty(_matchTicket))
                ProgressOps.Record(_profile, ProgressOps.DesertOp(_matchTicket));
            if (_profile.MatchesPlayed < 3)
                GameServer.Step(_profile, "match" + (_profile.MatchesPlayed + 1) + "_left" + (idle ? "_idle" : ""));
            var record = new MatchRecord
            {
                PlayedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                TrainingGrounds = !pvp,
                PlayersPerTeam = teamSize,
                Difficulty = online != null ? online.difficulty : _difficulty,
                Outcome = -1,
                Deserted = true,
                DesertReason = idle ? 1 : 0,
                TankId = _profile.Current.TankId,
                TankRank = _profile.Current.Level,
                Rewards = new MatchRewards.Summary { RankPointsDelta = loss, PointsMode = (int)mode,
                    PointsRankBefore = before, PointsRank = RankedRanks.RankOf(_profile, mode) },
                Players = deserted,
                CosmeticFound = "",     // No cosmetic from a desert.
            };
            // A desert gives no credits or finds, and no streak or guarantee counting happens on
            // this path.
            MatchHistory.Add(_profile, record);
            // Settled here: a quit right after the desert must not find the match still underway
            // at the next start and count it again.
            _profile.MatchUnderway = -1;
            // Saved before the stats report, so the desert is on disk even if reporting fails.
            ProfileStore.Save(_profile);
            GameServer.ReportStats(_profile);
            // Result screen state is reset so that no popup or auto-continue left over from an
            // earlier match shows with this loss.
            _lastRewards = record.Rewards;
            _lastCredits = 0;
            _autoEligible = false;
            _findsPopup = false;
            _promotedPopup = false;
            _inGameSettings = false;
            _confirmDesert = false;
            MatchController.InputBlocked = false;
            GameAudio.StopLoops();
            GameAudio.StopMusic();
            SetScreen(Screen.Result);
        }

        /// <summary>
        /// The waiting-result notice stays hidden while playing, on the result, splash or
        /// character screens, and in the main menu.
        /// </summary>
        private bool ResultReadyShown => _resultReady != null
            && _screen != Screen.Playing && _screen != Screen.Result
            && _screen != Screen.Splash && _screen != Screen.CreateCharacter
            && _screen != Screen.MainMenu;

        /// <summary>
        /// Centred across the width, 58 tall, and sitting 18 above the bottom edge.
        /// </summary>
        private static Rect ResultReadyBox(float w, float h)
            => new Rect(w / 2f - (HintW / 2f), h - 58f - 18f, HintW, 58f);

        /// <summary>
        /// Starts 236 left of the box's right edge and is 170 wide, so it ends 66 short of it. The
        /// 9 offset and 40 height centre it in the 58-tall box.
        /// </summary>
        private static Rect ResultViewButton(Rect box)
            => new Rect(box.xMax - 236f, box.y + 9f, 170f, 40f);

        /// <summary>
        /// Starts 58 left of the right edge and is 44 wide, ending 14 short of it, on the same row
        /// as the view button.
        /// </summary>
        private static Rect ResultCloseButton(Rect box)
            => new Rect(box.xMax - 58f, box.y + 9f, 44f, 40f);

        /// <summary>
        /// After the settle (with the server in charge, after its cloud sync): the class XP the
        /// match's ticket earned, shown as the result screen's band.
        /// </summary>
        private void PostDebrief()
        {
            // The callback saves the profile and starts the band's timer from unscaled time, so it
            // runs even while the game is paused.
            GameServer.AwardClassXp(_profile, _matchTicket, (classId, gained, total) =>
            {
                // No gain leaves the profile as it is and shows no band.
                if (gained <= 0) return;
                _classXpClass = classId;
                _classXpGained = gained;
                _classXpAt = Time.unscaledTime;
                ProfileStore.Save(_profile);
            });
        }
    }
}
