/*
 * Finishes Mayhem free-for-all matches, draws their results, and starts local mega Mayhem matches
 * against bots. Online and local finishes both build a ranking of MayhemLine rows, store it in
 * _mayhemResult, write a MatchRecord to history, destroy the match controller and switch to the
 * result screen. Only the online path settles rewards, logs a progress op and rolls a cosmetic
 * find. DrawMayhemResult reads _mayhemResult, so it must be set before the result screen draws,
 * and the result screen's buttons clear it. A sandbox start that clashes with a Mayhem sign-up is
 * held in _mayhemAsk until the player answers. The Shots members forward camera and state calls to
 * the current controller and return defaults when there is none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Bots;
using TankTyrant.Localization;
using TankTyrant.Meta;
using TankTyrant.Presentation.Platform;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class GameApp : MonoBehaviour
    {
        /// <summary>
        /// Settles an online Mayhem match for the local tank: rewards, progress claim, cosmetic
        /// roll, history, save, stats report, then the result screen.
        /// </summary>
        private void OnMayhemOnlineFinished(TankTyrant.Sim.Match.Match match, int localTank)
        {
            // Replays are captured before the controller is destroyed at the end, since they are
            // read from it.
            CaptureReplays(_controller);
            _lastWasOnline = true;
            OnlineFinished();
            _controller?.FinishFeats();

            TankTyrant.Sim.Match.TankState local = match.Tanks[localTank];
            int played = match.Tanks.Count;
            // Rewards are paid as if at most 100 tanks played in a mega match; for example, 150
            // tanks give paidAs 100, while a non-mega match pays for every tank.
            int paidAs = match.Settings.MayhemMega ? Mathf.Min(played, 100) : played;
            // A tank that died to the ceiling gets place 0, which later marks the record as
            // deserted and shows the "left" reward line. Any live tank, or one dead by another
            // cause, gets its real placement.
            int place = local.Alive || local.Death != TankTyrant.Sim.Match.DeathCause.Ceiling
                ? match.PlacementOf(localTank) : 0;
            if (place == 1) _controller?.Feat("mayhem_champion", true);
            // Feats are passed on only while the controller has not yet saved them; otherwise an
            // empty list is passed.
            var earned = _controller != null && !_controller.FeatsSaved
                ? _controller.Feats.ToList() : new List<string>();
            // No local settlement happens when the game server has authority and there is no match
            // ticket; settle stays null and the rewards fall back to an empty summary.
            var settle = GameServer.AuthorityOn && string.IsNullOrEmpty(_matchTicket)
                ? null
                : MatchSettle.ApplyMayhem(_profile, local, place, paidAs,
                ChibiSets.Credits(_profile), _controller?.Titles, earned, DateTime.Now, DateTime.UtcNow);
            _lastRewards = settle?.Rewards ?? new MatchRewards.Summary();
            _lastCredits = _lastRewards.Credits;

            var record = new MatchRecord
            {
                PlayedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                TrainingGrounds = false,
                PlayersPerTeam = 1,
                Difficulty = -1,
                Outcome = place == 1 ? 1 : -1,
                TankId = local.Definition.Id,
                TankRank = _profile.Current?.Level ?? 1,
                Rewards = _lastRewards,
                MayhemPlace = place,
                MayhemPlayers = played,
                Deserted = place == 0,
            };
            // Tokens are counted only for a ranked finish that was actually settled; 0 hides the
            // token reward line below.
            int earnedTokens = place > 0 && settle != null
                ? MayhemRewards.Tokens(place, paidAs) : 0;
            record.TokenLevel = settle != null ? settle.TokenLevel : 0;

            // The settlement claims are recorded before history and the save,
            // so leaving mid-flight loses nothing.
            if (!string.IsNullOrEmpty(_matchTicket))
            {
                // The claim repeats the settlement inputs (place, paidAs, set credit, feats,
                // titles) so the same match can be checked against its ticket; Tank is the index
                // of the current tank in the profile's tank list.
                ProgressOps.Record(_profile, new ProgressOp
                {
                    Kind = "mayhem",
                    Ticket = _matchTicket,
                    Claims = new MatchClaims
                    {
                        Place = place,
                        PaidAs = paidAs,
                        Damage = local.DamageDealt,
                        Healing = local.HealingDone,
                        Alive = local.Alive,
                        SetCredit = ChibiSets.Credits(_profile),
                        Feats = earned,
                        Tank = _profile.Tanks.IndexOf(_profile.Current),
                        Titles = _controller?.Titles?.ToList() ?? new List<string>()
                    }
                });
            }
            // A place with a sure find always rolls; otherwise the place and paid player count
            // decide whether a roll happens at all.
            if (place > 0 && (MayhemRewards.SureFind(place)
                || MayhemRewards.WinFindChance(place, paidAs)))
            {
                // Seeded from the clock's ticks cast to int, so each roll differs between runs.
                var rng = new System.Random((int)DateTime.UtcNow.Ticks);
                var lures = ChibiCatalog.Locked(_profile);
                lures.AddRange(BrulArt.Locked(_profile));
                // Locked chibis and locked art together form the pool. A sure find passes 0
                // instead of a random 0 to 999 draw, and a null result is stored as an empty
                // string so the reward line check below works.
                record.CosmeticFound = Cosmetics.RollDrop(_profile, lures, ChibiSets.TotalLuck(_profile),
                    MayhemRewards.SureFind(place) ? 0 : rng.Next(1000), rng.NextDouble()) ?? "";
            }

            // Kills for each tank are counted by scanning every tank whose KilledBy equals its
            // index. Without a controller, names fall back to "#" plus the one-based index, e.g.
            // tank 4 shows "#5".
            List<MayhemLine> ranking = match.Tanks
                .Select(t => new MayhemLine
                {
                    Place = match.PlacementOf(t.Index), Name = _controller != null ? _controller.TankName(t) : "#" + (t.Index + 1),
                    TankId = t.Definition.Id, Damage = t.DamageDealt,
                    Kills = match.Tanks.Count(o => o.KilledBy == t.Index), You = t.Index == localTank,
                })
                .OrderBy(l => l.Place).ToList();
            _mayhemResult = ranking;
            // Only the top 20 rows go into history. Place is stored in the Team field, and only
            // the winner is marked alive.
            foreach (MayhemLine l in ranking.Take(20))
                record.Players.Add(new ScoreLine { Name = l.Name, Team = l.Place, TankId = l.TankId,
                    Damage = l.Damage, Alive = l.Place == 1, You = l.You });
            MatchHistory.Add(_profile, record);
            ProfileStore.Save(_profile);
            GameServer.ReportStats(_profile);

            _mayhemOnline = true;
            _mayhemPlayers = played;
            // The reward line joins credits, tokens and a found cosmetic with a dot separator; a
            // place of 0 replaces it all with the "left" message.
            var lines = new List<string> { GameText.Get("result.credits_earned", _lastRewards.Credits.ToString("N0")) };
            if (earnedTokens > 0) lines.Add(GameText.Get("mayhem.reward_tokens", earnedTokens, record.TokenLevel));
            if (!string.IsNullOrEmpty(record.CosmeticFound)) lines.Add(GameText.Get("mayhem.reward_found"));
            _mayhemRewardLine = place == 0 ? GameText.Get("mayhem.reward_left")
                : string.Join("  ·  ", lines);
            // Achievements are synced only when this settlement awarded new medals.
            if ((_lastRewards.NewMedals?.Count ?? 0) > 0) SteamService.SyncAchievements(_profile);

            // Clearing _controller after the destroy keeps the Shots members and later starts from
            // touching the dead match.
            if (_controller != null) Destroy(_controller.gameObject);
            _controller = null;
            _resultReady = null;
            SetScreen(Screen.Result);
        }

        /// <summary>
        /// Ends a local bot Mayhem match: ranking, a training-grounds history record with no
        /// rewards, save, then the result screen.
        /// </summary>
        private void OnMayhemFinished(TankTyrant.Sim.Match.Match match, int localTank)
        {
            // Clearing this flag makes the result screen show the dev note and offer a replay
            // instead of the online sign-up.
            _mayhemOnline = false;
            List<MayhemLine> ranking = match.Tanks
                .Select(t => new MayhemLine
                {
                    Place = match.PlacementOf(t.Index), Name = _controller != null ? _controller.TankName(t) : "#" + (t.Index + 1),
                    TankId = t.Definition.Id, Damage = t.DamageDealt,
                    Kills = match.Tanks.Count(o => o.KilledBy == t.Index), You = t.Index == localTank,
                })
                .OrderBy(l => l.Place).ToList();
            _mayhemResult = ranking;
            // The history record is only written for a valid local tank index; the ranking is
            // shown either way.
            if (localTank >= 0 && localTank < match.Tanks.Count)
            {
                TankTyrant.Sim.Match.TankState local = match.Tanks[localTank];
                int place = match.PlacementOf(localTank);
                var record = new MatchRecord
                {
                    PlayedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), TrainingGrounds = true, PlayersPerTeam = 1,
                    Outcome = place == 1 ? 1 : -1, TankId = local.Definition.Id, TankRank = _profile.Current?.Level ?? 1,
                    MayhemPlace = place, MayhemPlayers = match.Tanks.Count,
                };
                foreach (MayhemLine l in ranking.Take(20))
                    record.Players.Add(new ScoreLine { Name = l.Name, Team = l.Place, TankId = l.TankId,
                        Damage = l.Damage, Alive = l.Place == 1, You = l.You });
                MatchHistory.Add(_profile, record);
                ProfileStore.Save(_profile);
            }
            if (_controller != null) Destroy(_controller.gameObject);
            _controller = null;
            _resultReady = null;
            SetScreen(Screen.Result);
        }

        // ---- Mayhem result ---------------------------------------------------

        private void DrawMayhemResult(float w, float h)
        {
            UiMenuArt.Backdrop(w, h, 0.5f);
            // While the full ranking is open, every control drawn here is disabled so only the
            // overlay reacts; GUI.enabled is restored before the overlay draws.
            GUI.enabled = !_mayhemRankingOpen;
            // With no place-1 line, the title shows the draw text.
            MayhemLine won = _mayhemResult.FirstOrDefault(l => l.Place == 1);
            UiKit.Text(new Rect(0f, 24f, w, 70f),
                (won != null ? GameText.Get("mayhem.winner", won.Name) : GameText.Get("result.draw")).ToUpperInvariant(),
                50, TextAnchor.MiddleCenter, UiKit.Gold, 3f);
            MayhemLine you = _mayhemResult.FirstOrDefault(l => l.You);
            if (you != null)
                UiKit.Text(new Rect(0f, 92f, w, 34f), GameText.Get("mayhem.result_you", you.Place, _mayhemResult.Count),
                    26, TextAnchor.MiddleCenter, Color.white, 2f);
            if (_mayhemOnline)
                UiKit.Text(new Rect(0f, 124f, w, 26f), _mayhemRewardLine ?? "", 18, TextAnchor.MiddleCenter, UiKit.Gold, 1f, UiKit.Body);
            else
                UiKit.Text(new Rect(0f, 124f, w, 22f), GameText.Get("mayhem.dev_note"), 14, TextAnchor.MiddleCenter, UiKit.Muted, 1f, UiKit.Body);

            // Summary: top ten plus yourself — the full list is one button away,
            // because a hundred rows on the menu backdrop is no-man's-land.
            List<MayhemLine> rows = _mayhemResult.Take(10).ToList();
            // The player's own row is appended when it falls outside the top ten, so at most 11
            // rows show.
            if (you != null && !rows.Contains(you)) rows.Add(you);
            // Height grows 42 px per row on a 60 px base but is capped to leave 160 px above and
            // 120 px below; for example, 11 rows give 522 px on a tall screen.
            Rect panel = UiKit.Panel(
                new Rect(w / 2f - 400f, 160f, 800f, Mathf.Min(h - 160f - 120f, 60 + rows.Count * 42)),
                GameText.Get("mayhem.result_title", _mayhemResult.Count));
            float y = panel.y + 6f;
            foreach (MayhemLine l in rows)
            {
                Rect row = new Rect(panel.x, y, panel.width, 36f);
                NeonGui.Fill(row, l.You ? new Color(1f, 0.82f, 0.29f, 0.12f) : new Color(1f, 1f, 1f, 0.04f));
                UiKit.Text(new Rect(row.x + 10f, row.y, 60f, row.height), "#" + l.Place, 18, TextAnchor.MiddleLeft,
                    l.Place <= 3 ? UiKit.Gold : Color.white, 1.2f);
                ClassLogo.Draw(new Rect(row.x + 72f, row.y + 4f, 28f, 28f), l.TankId, 1);
                UiKit.Text(new Rect(row.x + 108f, row.y, 330f, row.height), l.Name, 17, TextAnchor.MiddleLeft,
                    l.You ? UiKit.Gold : Color.white, -1f);
                UiKit.Text(new Rect(row.xMax - 380f, row.y, 150f, row.height), GameText.Get(l.Kills == 1 ? "mayhem.result_kill" : "mayhem.result_kills", l.Kills),
                    15, TextAnchor.MiddleRight, Color.white, 0f, UiKit.Body);
                UiKit.Text(new Rect(row.xMax - 220f, row.y, 200f, row.height), GameText.Get("local.damage", l.Damage.ToString("N0")),
                    15, TextAnchor.MiddleRight, UiKit.Gold, 0f, UiKit.Body);
                y += 42f;
            }

            float buttons = h - 90f;
            if (UiKit.Button(new Rect(w / 2f - 110f, buttons + 8f, 220f, 40f), GameText.Get("mayhem.full_ranking"), UiKit.Kind.Plate, size: 16))
                _mayhemRankingOpen = true;
            if (BigButton(new Rect(w / 2f - 130f - 300f, buttons, 300f, 56f),
                GameText.Get(_mayhemOnline ? "mayhem.sign_up_next" : "result.again"), 24))
            {
                // Online, this re-signs up for the next Mayhem with the player's slot as JSON and
                // returns to the hub. Locally, it restarts a dev match with the same tank count.
                if (_mayhemOnline)
                {
                    OnlineHub.JoinMayhem(JsonUtility.ToJson(OnlineMatch.MySlot(_profile)));
                    _mayhemResult = null;
                    _mayhemRankingOpen = false;
                    SetScreen(Screen.Hub);
                }
                else StartMayhemDev(_mayhemPlayers);
            }
            if (BigButton(new Rect(w / 2f + 130f, buttons, 300f, 56f), GameText.Get("result.back"), 24))
            {
                _mayhemResult = null;
                _mayhemRankingOpen = false;
                SetScreen(Screen.Hub);
            }
            GUI.enabled = true;
            if (_mayhemRankingOpen) DrawMayhemRanking(w, h);
        }

        /// <summary>
        /// Scrollable overlay listing every ranked tank, drawn over the disabled result screen.
        /// </summary>
        private void DrawMayhemRanking(float w, float h)
        {
            NeonGui.Fill(new Rect(0f, 0f, w, h), new Color(0.03f, 0.02f, 0.05f, 0.75f));
            Rect box = new Rect(w / 2f - 420f, 60f, 840f, h - 120f);
            Rect panel = UiKit.Panel(
                box,
                GameText.Get("mayhem.result_title", _mayhemResult.Count));
            // Closing returns before BeginScroll, so no scroll view is left open without its
            // EndScrollView.
            if (UiKit.Button(new Rect(box.xMax - 50f, box.y + 8f, 38f, 32f), "×", UiKit.Kind.Plate, size: 18))
            {
                _mayhemRankingOpen = false;
                return;
            }
            Rect area = new Rect(panel.x, panel.y + 4f, panel.width, panel.height - 8f);
            // The content is 38 px per row, e.g. 100 tanks give 3800 px, and it is 18 px narrower
            // than the visible area.
            Rect content = new Rect(0f, 0f, area.width - 18f, _mayhemResult.Count * 38f);
            _mayhemRankingScroll = UiKit.BeginScroll(area, _mayhemRankingScroll, content);
            float y = 0f;
            for (int i = 0; i < _mayhemResult.Count; i++)
            {
                MayhemLine l = _mayhemResult[i];
                Rect row = new Rect(0f, y, content.width, 34f);
                // Rows other than the player's alternate shading by the parity of their place.
                NeonGui.Fill(row, l.You ? new Color(1f, 0.82f, 0.29f, 0.14f) : new Color(1f, 1f, 1f, l.Place % 2 == 0 ? 0.03f : 0.06f));
                UiKit.Text(new Rect(row.x + 10f, row.y, 60f, row.height), "#" + l.Place, 16, TextAnchor.MiddleLeft, l.Place <= 3 ? UiKit.Gold : Color.white, 1.2f);
                ClassLogo.Draw(new Rect(row.x + 70f, row.y + 4f, 26f, 26f), l.TankId, 1);
                UiKit.Text(new Rect(row.x + 104f, row.y, 330f, row.height), l.Name, 16, TextAnchor.MiddleLeft, l.You ? UiKit.Gold : Color.white, -1f);
                UiKit.Text(new Rect(row.xMax - 380f, row.y, 150f, row.height), GameText.Get(l.Kills == 1 ? "mayhem.result_kill" : "mayhem.result_kills", l.Kills), 14, TextAnchor.MiddleRight, Color.white, 0f, UiKit.Body);
                UiKit.Text(new Rect(row.xMax - 220f, row.y, 200f, row.height), GameText.Get("local.damage", l.Damage.ToString("N0")), 14, TextAnchor.MiddleRight, UiKit.Gold, 0f, UiKit.Body);
                y += 38f;
            }
            GUI.EndScrollView();
        }

        // Starting a sandbox while signed up for Mayhem asks first; the question
        // covers the whole screen and stays until answered.
        private bool MayhemConflict(Action start)
        {
            // Returns false, letting the caller start at once, while the bypass is set or there is
            // no Mayhem sign-up. Otherwise it keeps the start action for DrawMayhemAsk, closes the
            // battle popup and returns true so the caller stops.
            if (_mayhemBypass || OnlineHub.Mayhem == null || !OnlineHub.Mayhem.SignedUp) return false;
            _mayhemAsk = start;
            _battlePopup = false;
            return true;
        }

        /// <summary>
        /// Draws the sign-up conflict question; it needs OnlineHub.Mayhem to be non-null while
        /// _mayhemAsk is set.
        /// </summary>
        private void DrawMayhemAsk(float w, float h)
        {
            NeonGui.Fill(new Rect(0f, 0f, w, h), new Color(0.03f, 0.02f, 0.05f, 0.6f));
            Rect box = new Rect(w / 2f - 300f, h / 2f - 130f, 600f, 260f);
            UiKit.Draw(box, "panel");
            UiKit.Text(new Rect(box.x, box.y + 16f, box.width, 34f), GameText.Get("mayhem.conflict_title"),
                26, TextAnchor.MiddleCenter, UiKit.Gold, 1.5f);
            // Seconds until Mayhem starts, rounded up and never negative; 125 seconds show as
            // "2:05".
            int left = Mathf.Max(0, Mathf.CeilToInt(OnlineHub.Mayhem.StartsAt - Time.unscaledTime));
            TextFit.Label(new Rect(box.x + 30f, box.y + 60f, box.width - 60f, 80f),
                GameText.Get("mayhem.conflict_text", string.Format("{0}:{1:00}", left / 60, left % 60)),
                new GUIStyle(NeonGui.Label) { wordWrap = true, fontSize = 17, alignment = TextAnchor.MiddleCenter });
            // Waiting, by button or Escape, drops the held start action and keeps the sign-up.
            if (UiKit.Button(new Rect(box.x + 30f, box.yMax - 70f, 250f, 48f), GameText.Get("mayhem.conflict_wait"),
                UiKit.Kind.Plate, size: 18) || Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
                _mayhemAsk = null;
            if (UiKit.Button(new Rect(box.xMax - 280f, box.yMax - 70f, 250f, 48f), GameText.Get("mayhem.conflict_play"),
                UiKit.Kind.Primary, size: 18))
            {
                // The action is taken and cleared before it runs, so the question closes even if
                // the start opens another screen.
                Action start = _mayhemAsk;
                _mayhemAsk = null;
                OnlineHub.LeaveMayhem();
                // With the bypass set, any MayhemConflict check reached while the held start runs
                // returns false. The finally block resets it even if the start throws.
                _mayhemBypass = true;
                try { start?.Invoke(); }
                finally { _mayhemBypass = false; }
            }
        }

        private static int MegaDevPlayers => 0;

        /// <summary>Starts a local mega Mayhem match against bots, with the mega
        /// settings; a fixed seed when taking shots.</summary>
        internal void StartMegaDev(int players, bool shots = false)
        {
            // Any running match is ended and destroyed first. One running in the background
            // offline is finished now, and _controller is checked again after that before its
            // object is destroyed.
            if (_controller != null)
            {
                if (_controller.InBackground && !_controller.Online) _controller.FinishNow();
                if (_controller != null) Destroy(_controller.gameObject);
                _controller = null;
            }
            _mayhemResult = null;
            _mayhemPlayers = players;
            ulong seed = (ulong)(shots ? 20261023 : DateTime.UtcNow.Ticks);
            // The same seed drives the bot shuffle, the bot faces and the bot gear, so the fixed
            // shots seed repeats the whole line-up.
            var botRng = new System.Random((int)seed);
            OwnedTank localTank = _profile.Current;
            LoadoutCalculator.Result stats = LoadoutCalculator.Compute(_profile, localTank, Medals.CombatBonus(_profile, false));
            PilotInfo localPilot = PilotInfo.Of(_profile);
            // The gear score is held at a minimum of 1 and is used both as the bots' reference
            // gear and in BotGear.For.
            int friendGear = Mathf.Max(1, localPilot.GearScore * 1000 / 1000);
            // Every catalog tank except "starter", in random order. Slots take them in turn, so
            // with 12 types the 13th bot reuses the first.
            var bots = TankTyrant.Sim.Tanks.TankCatalog.Tanks.Where(t => t.Id != "starter").Select(t => t.Id)
                .OrderBy(_ => botRng.Next()).ToList();
            var slots = new List<TankTyrant.Sim.Match.PlayerSlot>();
            var pilots = new List<PilotInfo>();
            for (int i = 0; i < players; i++)
            {
                PilotInfo face = PilotInfo.Bot((int)seed + i * 7919, friendGear, localTank.Level, 1);
                string id = bots[i % bots.Count];
                pilots.Add(face);
                slots.Add(new TankTyrant.Sim.Match.PlayerSlot
                {
                    TankId = id, IsBot = true, BotSkill = Skills[1], // the middle of the three difficulties
                    Stats = BotGear.For(stats.Stats, 1000, TankTyrant.Sim.Tanks.TankCatalog.Get(id).Role,
                        face.GearScore, friendGear, (int)seed + i * 104729),
                });
            }
            // The local player takes slot 0 unless screenshots ask for a particular spawn.
            int you = 0;
            if (shots)
            {
                // A throwaway match built from the same slots shows where each slot spawns. The
                // player takes the slot whose spawn pixel row is closest to 920 px above the
                // bottom of the terrain.
                var sized = new TankTyrant.Sim.Match.Match(TankTyrant.Sim.Match.MayhemRules.CreateMegaSettings(seed, slots));
                int wanted = sized.Terrain.Height - 920;
                you = sized.Tanks
                    .OrderBy(t => Mathf.Abs(TankTyrant.Sim.Terrain.TerrainMap.ToPixel(t.Position.Y) - wanted)).First().Index;
            }
            // The chosen bot slot is replaced by the player's own tank, stats, unique effects and
            // role, and its pilot face by the player's.
            slots[you] = new TankTyrant.Sim.Match.PlayerSlot
            {
                TankId = localTank.TankId, IsBot = false, Name = GameText.Get("hud.you"), Stats = stats.Stats,
                UniqueEffects = stats.UniqueEffects, Role = Economy.RoleOverride(localTank),
            };
            pilots[you] = localPilot;
            // The settings are built again from the final slots, so the human slot replaces the
            // bot used for sizing.
            var settings = TankTyrant.Sim.Match.MayhemRules.CreateMegaSettings(seed, slots);
            if (shots)
            {
                // For shots, the ceiling starts moving from the first second and the mini tips
                // count as seen.
                settings.MayhemCeilingStartSeconds = 0;
                _profile.Visited.Add(MiniTipsSeen);
            }
            // The name list excludes the player's own name. Only bot slots consume names, cycling
            // when there are more bots than names.
            var names = BotNames.Ordered(settings.Seed, GameServer.FriendNames, new[] { _profile.PlayerName ?? "" });
            int k = 0;
            foreach (TankTyrant.Sim.Match.PlayerSlot s in settings.Players)
                if (s.IsBot) s.Name = names[k++ % names.Count];
            _controller = new GameObject("Match").AddComponent<MatchController>();
            // The local finish handler is used, so this match never goes through online
            // settlement.
            _controller.Finished = OnMayhemFinished;
            _controller.LeaveRequested = LeaveEarly;
            _controller.Practice = true;
            _controller.SkipIntro();
            _controller.Pilots = pilots;
            _controller.Avatars = pilots.Select(p => p.Look).ToList();
            _controller.LocalMatchesPlayed = 99;
            // Times Begin and QuickBots together, for the log line.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            _controller.Begin(settings, you);
            _controller.QuickBots();
            Debug.Log("[Mega] " + players + " tanks, field " + settings.Map.Width + " × " + settings.Map.Height
                + " px: set up in " + clock.ElapsedMilliseconds + " ms");
            SetScreen(Screen.Playing);
        }

        private void StartMegaDevIfAsked()
        {
            // Starts a mega dev match only when MegaDevPlayers is positive and Mayhem bots are
            // allowed.
            if (MegaDevPlayers > 0 && MayhemBotsAllowed) StartMegaDev(MegaDevPlayers);
        }

        /// <summary>
        /// The Shots members forward to the current controller and do nothing when there is none.
        /// </summary>
        internal void ShotsLook(Vector2 world, float zoom, bool hold = false) { _controller?.ShotsLook(world, zoom, hold); }
        internal void ShotsLookAtMe() { _controller?.ShotsLookAtMe(); }
        internal void ShotsBunch(float spacing) { _controller?.ShotsBunch(spacing); }
        internal void ShotsLabelHover(int tank) { _controller?.ShotsLabelHover(tank); }
        internal void ShotsEmotes() { _controller?.ShotsEmotes(); }
        internal void ShotsLookNearMe(float dx, float zoom)
        {
            _controller?.ShotsLookNearMe(dx, zoom);
        }
        internal void ShotsCloseUp(float zoom) { _controller?.ShotsCloseUp(zoom); }
        /// <summary>
        /// Null when no match is running.
        /// </summary>
        internal TankTyrant.Sim.Match.Match ShotsMatch { get { return _controller?.ShotsMatchState; } }
        internal (int alive, int fixedPosition) ShotsTanksDrawn
        {
            get
            {
                // (0, 0) when no match is running.
                if (_controller == null) return (0, 0);
                return _controller.ShotsTanksDrawn;
            }
        }
        /// <summary>
        /// -1 when no match is running.
        /// </summary>
        internal int ShotsLocalTank { get { return _controller == null ? -1 : _controller.LocalTankIndex; } }
    }
}
