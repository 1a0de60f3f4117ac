/*
 * Builds the game's local hot-seat setup screen and its mayhem setup screen, starts matches from
 * them, and shows the local result screen. The setup draw methods run every GUI frame and edit
 * shared fields (_localPlayers, _localCoop, _localBots, _mayhemSize). StartLocalMatch and
 * StartMayhemDev read those fields, tear down any old MatchController and build a new one with
 * slot settings and pilot info. The local match's Finished callback turns the match into score
 * lines and a winner string, destroys the controller, and switches to the result screen. From
 * there the player can replay with the same setup or return to the hub.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Meta;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Stats;
using TankTyrant.Sim.Tanks;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class GameApp : MonoBehaviour
    {
        void DrawLocalSetup(Rect panel, float y, float w)
        {
            // EnsureLocalPlayers runs first so that the rows below always have a player list to
            // draw and edit.
            EnsureLocalPlayers();
            float x = panel.x + 24f;
            y += 8f;

            var hint = new GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 13 };
            float hintH = hint.CalcHeight(new GUIContent(GameText.Get("local.hint")), panel.width - 48f);
            TextFit.Label(new Rect(x, y, panel.width - 48f, hintH), GameText.Get("local.hint"), hint);
            y += hintH + 14f;

            TextFit.Label(new Rect(x, y, 160f, NameInset), GameText.Get("local.mode"), NeonGui.Label);
            // Both choices are drawn every frame, and only a click changes the mode; the two
            // selected states are always opposites.
            if (NeonGui.Choice(new Rect(x + 170f, y, 180f, NameInset), GameText.Get("local.teams"), !_localCoop)) _localCoop = false;
            if (NeonGui.Choice(new Rect(x + 360f, y, 220f, NameInset), GameText.Get("local.coop"), _localCoop))
            {
                _localCoop = true;
                // Coop puts every bot on the other team, so entering coop raises the bot count to
                // at least 2 and never lowers a larger value.
                _localBots = Mathf.Max(_localBots, 2);
            }
            y += 40f;

            var tankIds = TankCatalog.Tanks.Select(t => t.Id).ToList();
            LocalPlayer removed = null;
            for (int i = 0; i < _localPlayers.Count; i++)
            {
                var p = _localPlayers[i];
                var row = new Rect(x, y, panel.width - 48f, 34f);
                NeonGui.Fill(row, new Color(1f, 1f, 1f, 0.04f));
                // In coop every row shows the team 0 colour, because StartLocalMatch puts all
                // humans on team 0 in that mode.
                Color ledger = Palette.Team(_localCoop ? 0 : p.Team);
                NeonGui.Fill(new Rect(row.x, row.y, 4f, row.height), ledger);

                p.Name = NavGui.TextField(new Rect(row.x + 10f, row.y + 3f, 200f, 28f), p.Name ?? "",
                                          16, new GUIStyle(GUI.skin.textField) { fontSize = 15 });

                // IndexOf gives -1 for a tank id not in the catalog, so Max treats an unknown tank
                // as the first one before stepping.
                int cur = Mathf.Max(0, tankIds.IndexOf(p.TankId));
                // Steps back with wrap-around; adding Count before the modulo keeps it
                // non-negative, e.g. with 5 tanks and cur 0, (0 + 5 - 1) % 5 = 4.
                if (UiKit.Button(new Rect(row.x + 220f, row.y + 3f, 30f, 28f), "◀", UiKit.Kind.Plate, null, 14)) p.TankId = tankIds[(cur + tankIds.Count - 1) % tankIds.Count];
                ClassLogo.Draw(new Rect(row.x + 256f, row.y + 3f, 28f, 28f), p.TankId, 1);
                UiKit.Text(new Rect(row.x + 288f, row.y, 130f, row.height),
                           MetaScreens.TankName(TankCatalog.Get(p.TankId)), 16, TextAnchor.MiddleLeft, Color.white);
                HoverText.Request(new Rect(row.x + 252f, row.y, 168f, row.height), MetaScreens.ClassInfo(TankCatalog.Get(p.TankId)));
                if (UiKit.Button(new Rect(row.x + 420f, row.y + 3f, 30f, 28f), "▶", UiKit.Kind.Plate, null, 14)) p.TankId = tankIds[(cur + 1) % tankIds.Count];

                if (!_localCoop)
                {
                    // Team is stored as 0 or 1, and 1 - Team flips between them; the button is
                    // hidden in coop, where the team is ignored.
                    if (UiKit.Button(new Rect(row.x + 470f, row.y + 3f, 44f, 28f), p.Team == 0 ? "A" : "B", UiKit.Kind.Plate, Palette.Team(p.Team), 14)) p.Team = 1 - p.Team;
                }
                // The remove button only appears with more than two players, so the list can't
                // drop below two from here. The row is only marked here, not removed, so the
                // loop's list isn't changed mid-iteration.
                if (_localPlayers.Count > 2 && UiKit.Button(new Rect(row.xMax - 36f, row.y + 3f, 32f, 28f), "×", UiKit.Kind.Plate, null, 16)) removed = p;
                y += 40f;
            }
            // At most one player is removed per frame, since only the last clicked row is kept in
            // removed.
            if (removed != null) _localPlayers.Remove(removed);
            // Caps the roster at six players.
            if (_localPlayers.Count < 6 && UiKit.Button(new Rect(x, y, 200f, 32f), GameText.Get("local.add_player"), UiKit.Kind.Plate, null, 15))
            {
                int n = _localPlayers.Count;
                // A new player gets the next tank index and alternating teams, e.g. with 2 players
                // already, the third gets tank index 3 % count and team 0.
                _localPlayers.Add(new LocalPlayer { Name = GameText.Get("local.player", n + 1), TankId = tankIds[(n + 1) % tankIds.Count], Team = n % 2 });
            }
            y += 44f;

            TextFit.Label(new Rect(x, y, 160f, NameInset), GameText.Get("local.bots"), NeonGui.Label);
            // Bot choices run from 0 to 4, and coop hides the 0 choice because a coop match needs
            // an opponent.
            for (int i = _localCoop ? 1 : 0; i <= 4; i++)
            {
                if (NeonGui.Choice(new Rect(x + 170f + i * 56, y, 50f, NameInset), i.ToString(), _localBots == i)) _localBots = i;
            }

            // Ready needs a non-blank name for every player. Coop also needs at least one bot.
            // Teams needs someone on team 0 plus either a human on team 1 or a bot, which
            // StartLocalMatch then puts on the emptier side.
            bool ready = _localPlayers.All(p => !string.IsNullOrWhiteSpace(p.Name))
                         && (_localCoop ? _localBots > 0
                             : _localPlayers.Any(p => p.Team == 0) && (_localPlayers.Any(p => p.Team == 1) || _localBots > 0));
            // The old GUI.enabled value is saved and restored so disabling the start button
            // doesn't grey out anything drawn after this method.
            bool prevEnabled = GUI.enabled;
            GUI.enabled = prevEnabled && ready;
            if (BigButton(new Rect(w / 2f - 150f, panel.yMax - 72f, 300f, 56f), GameText.Get("menu.start"), 26))
            {
                _battlePopup = false;
                StartLocalMatch();
            }
            GUI.enabled = prevEnabled;
        }

        void StartLocalMatch()
        {
            // When MayhemConflict returns true the start is abandoned; the method passes itself
            // along as the action to run later.
            if (MayhemConflict(StartLocalMatch)) return;
            if (_controller != null && _controller.InBackground)
            {
                // A controller still running in the background is finished first, through the
                // online path or FinishNow, before it is replaced.
                if (_controller.Online) OnlineFinished(); else _controller.FinishNow();
                // Re-checked because the finishing calls above may already have cleared the
                // controller.
                if (_controller != null) Destroy(_controller.gameObject);
                _controller = null;
            }
            var settings = new MatchSettings { Seed = (ulong)System.DateTime.UtcNow.Ticks };
            if (MapKit.All.Count > 0)
            {
                // The profile's map choice is used when MapKit has it; otherwise a map is picked
                // from the match seed. Map settings stay at their defaults when no maps exist or
                // loading returns null.
                var map = MapKit.Load(MapKit.Has(_profile.MapChoice) ? _profile.MapChoice : MapKit.Pick(settings.Seed));
                if (map != null)
                {
                    settings.Map.Mask = map.Mask;
                    settings.Map.PoolMask = map.Pools;
                    settings.Map.MapId = map.Id;
                    settings.Map.StartWater = map.Settings.simWater;
                }
            }
            // Collects the slot indices of human players. Humans are added before any bot, so
            // these are always 0 to player count minus 1.
            var hotSeat = new HashSet<int>();
            foreach (var p in _localPlayers)
            {
                hotSeat.Add(settings.Players.Count);
                settings.Players.Add(new PlayerSlot
                {
                    Team = _localCoop ? 0 : p.Team, TankId = p.TankId, IsBot = false,
                    Name = p.Name.Trim(), Stats = new StatBlock(),
                });
            }
            // The same seed drives bot tank order, so a given seed always gives the same bot
            // tanks.
            var rng = new System.Random((int)settings.Seed);
            // Bots never get the "starter" tank. The shuffled list is reused cyclically when there
            // are more bots than tanks.
            var botTanks = TankCatalog.Tanks.Where(t => t.Id != "starter").Select(t => t.Id).OrderBy(_ => rng.Next()).ToList();
            for (int i = 0; i < _localBots; i++)
            {
                // In coop every bot is on team 1 against the humans on team 0. Otherwise each bot
                // joins the smaller team, with ties going to team 0: humans A, A, B give counts 2
                // and 1, so the first bot goes to B and the next to A.
                int tm = _localCoop ? 1
                         : settings.Players.Count(s => s.Team == 0) <= settings.Players.Count(s => s.Team == 1) ? 0 : 1;
                settings.Players.Add(new PlayerSlot
                {
                    Team = tm, TankId = botTanks[i % botTanks.Count], IsBot = true,
                    BotSkill = Skills[1], Stats = new StatBlock(),
                });
            }
            // The old result is cleared so the result screen can't show a previous match's
            // scoreboard.
            _localResult = null;
            _controller = new GameObject("Match").AddComponent<MatchController>();
            _controller.Finished = OnLocalFinished;
            _controller.HotSeat = hotSeat;
            var pilots = new List<PilotInfo>();
            for (int i = 0; i < settings.Players.Count; i++)
            {
                // Bots get seeded pilot info offset by i * 7919 per slot. Humans get their typed
                // name, and only slot 0 takes the profile avatar.
                pilots.Add(settings.Players[i].IsBot
                    ? PilotInfo.Bot((int)settings.Seed + i * 7919, 100, 1)
                    : new PilotInfo { Name = settings.Players[i].Name, Look = i == 0 ? _profile.Avatar : null });
            }
            _controller.Pilots = pilots;
            _controller.Avatars = pilots.Select(p => p.Look).ToList();
            // Begin is given the settings and 0 as its second argument.
            _controller.Begin(settings, 0);
            SetScreen(Screen.Playing);
        }

        void OnLocalFinished(Match match, int localTank)
        {
            // The controller is held in a local so tank names can still be read while the score
            // lines are built.
            var ctrl = _controller;
            CaptureReplays(ctrl);
            // Each tank becomes a score line. The name falls back to "#" plus its 1-based index
            // when there is no controller, and You stays false because no seat is singled out in
            // hot-seat play.
            _localResult = match.Tanks.Select(t => new ScoreLine
            {
                Name = ctrl != null ? ctrl.TankName(t) : $"#{t.Index + 1}",
                Team = t.Team, TankId = t.Definition.Id, Damage = t.DamageDealt, Healing = t.HealingDone,
                Alive = t.Alive, You = false, Bot = t.IsBot,
            }).ToList();
            var wins = _localResult.Where(p => p.Team == match.WinnerTeam).Select(p => p.Name).ToList();
            // Winners are joined with " & ", e.g. "Ann & Bo". When no tank is on the winning team
            // the winner is null, which the result screen shows as a draw.
            _localWinner = wins.Count == 0 ? null : string.Join(" & ", wins);
            if (_controller != null) Destroy(_controller.gameObject);
            _controller = null;
            SetScreen(Screen.Result);
        }

        void DrawLocalResult(float w, float h)
        {
            // Everything drawn before the popup is disabled while the replays popup is open. The
            // popup is drawn last so it gets the input.
            GUI.enabled = !_replaysPopup;
            UiMenuArt.Backdrop(w, h);
            string headline = _localWinner == null ? GameText.Get("result.draw") : GameText.Get("local.wins", _localWinner);
            UiKit.Text(new Rect(0f, 30f, w, 80f), headline.ToUpperInvariant(), 56, TextAnchor.MiddleCenter, UiKit.Gold, 3f);

            // Panel height grows 44 per row plus 60, but is capped at the screen height minus 240.
            var panel = UiKit.Panel(new Rect(w / 2f - 380f, 140f, 760f, Mathf.Min(h - 240f, 60 + _localResult.Count * 44)), GameText.Get("result.scoreboard"));
            float y = panel.y + 8f;
            // Rows are sorted by damage dealt, highest first, not by team.
            foreach (var s in _localResult.OrderByDescending(p => p.Damage))
            {
                var row = new Rect(panel.x, y, panel.width, 38f);
                NeonGui.Fill(row, new Color(1f, 1f, 1f, 0.04f));
                NeonGui.Fill(new Rect(row.x, row.y, 4f, row.height), Palette.Team(s.Team));
                ClassLogo.Draw(new Rect(row.x + 12f, row.y + 4f, 30f, 30f), s.TankId, 1);
                // Tanks no longer alive get a small grey KO tag after their name.
                UiKit.Text(new Rect(row.x + 52f, row.y, 360f, row.height), s.Name + (s.Alive ? "" : "  <size=13><color=#A8AEC2>KO</color></size>"), 18, TextAnchor.MiddleLeft, Color.white);
                UiKit.Text(new Rect(row.xMax - 220f, row.y, 200f, row.height), GameText.Get("local.damage", s.Damage.ToString("N0")), 16, TextAnchor.MiddleRight, UiKit.Gold, 0f, UiKit.Body);
                y += 44f;
            }
            if (_matchReplays.Count > 0 && BigButton(new Rect(w / 2f - 320f, h - 156f, 640f, 50f), GameText.Get("replay.button", _matchReplays.Count), 20)) _replaysPopup = true;
            // Play again reuses the current _localPlayers and bot settings.
            if (BigButton(new Rect(w / 2f - 320f, h - 90f, 300f, 56f), GameText.Get("result.again"), 24)) StartLocalMatch();
            if (BigButton(new Rect(w / 2f + 20f, h - 90f, 300f, 56f), GameText.Get("result.to_overview"), 24))
            {
                // The result is cleared before leaving so the next visit doesn't show a stale
                // board.
                _localResult = null;
                SetScreen(Screen.Hub);
            }
            DrawReplaysPopup(w, h);
        }
        static int MayhemDevPlayers => 0;
        /// <summary>
        /// Offline bot fights on the mayhem screen are only offered in dev mode.
        /// </summary>
        static bool MayhemBotsAllowed => GameSettings.DevMode;

        void DrawMayhemSetup(Rect panel, float y)
        {
            float x = panel.x + 24f;
            TextFit.Label(new Rect(x, y, panel.width - 48f, 76f), GameText.Get("mayhem.setup_text"),
                          new GUIStyle(NeonGui.Label) { wordWrap = true, fontSize = 16 });
            y += 84f;

            // The online block draws first and returns the y where the rest of the panel
            // continues.
            y = DrawMayhemOnline(panel, x, y);

            if (!MayhemBotsAllowed) return;   // dev mode off: online play only
            TextFit.Label(new Rect(x, y, 170f, NameInset), GameText.Get("mayhem.setup_tanks"), NeonGui.Label);
            for (int i = 0; i < MayhemSizes.Length; i++)
            {
                if (NeonGui.Choice(new Rect(x + 176f + i * 96, y, 86f, NameInset), MayhemSizes[i].ToString(), _mayhemSize == MayhemSizes[i])) _mayhemSize = MayhemSizes[i];
            }
            y += 46f;
            TextFit.Label(new Rect(x, y, panel.width - 48f, 26f), "<color=#AAB>" + GameText.Get("mayhem.setup_note") + "</color>", NeonGui.Small);

            var start = new Rect(panel.x + panel.width / 2f - 140f, panel.yMax - 76f, 280f, 56f);
            HoverText.Request(start, GameText.Get("mayhem.giveaway_tip"));
            if (UiKit.Button(start, GameText.Get("mayhem.setup_start"), UiKit.Kind.Primary, null, 24))
            {
                _battlePopup = false;
                StartMayhemDev(_mayhemSize);
            }
        }

        /// <summary>
        /// Draws the online mayhem sign-up area and returns the y below what it drew. Each early
        /// return accounts for the height of its own message.
        /// </summary>
        float DrawMayhemOnline(Rect panel, float x, float y)
        {
            float w = panel.width - 48f;
            if (!OnlineHub.Connected)
            {
                TextFit.Label(new Rect(x, y, w, 26f), "<color=#AAB>" + GameText.Get("mayhem.online_offline") + "</color>", NeonGui.Small);
                return y + 36f;
            }
            // Time.unscaledTime keeps the 10-second refresh timing working even when game time is
            // paused or scaled.
            if (Time.unscaledTime - _mayhemAskedAt > 10f)   // refresh the list every now & then
            {
                _mayhemAskedAt = Time.unscaledTime;
                OnlineHub.AskMayhem();
            }
            var m = OnlineHub.Mayhem;
            // A missing or switched-off event only shows the coming-soon text.
            if (m == null || !m.On)
            {
                TextFit.Label(new Rect(x, y, w, 52f), "<color=#AAB>" + GameText.Get("mayhem.online_soon") + "</color>",
                              new GUIStyle(NeonGui.Label) { wordWrap = true, fontSize = 15 });
                return y + 60f;
            }
            // Rounds the time left up to whole seconds and clamps it at zero once the start time
            // passes. The minutes:seconds text pads seconds, e.g. 125 gives "2:05".
            int left = Mathf.Max(0, Mathf.CeilToInt(m.StartsAt - Time.unscaledTime));
            UiKit.Text(new Rect(x, y, w, 30f), GameText.Get("mayhem.next_start", $"{left / 60}:{left % 60:00}"), 20, TextAnchor.MiddleLeft, UiKit.Gold, 1f);
            y += ResItemH;
            TextFit.Label(new Rect(x, y, w, 24f), GameText.Get("mayhem.signed_up", m.Count, m.Min, m.Max), NeonGui.Small);
            y += 24f;
            // A warning is added when sign-ups are below the minimum.
            if (m.TooFew)
            {
                TextFit.Label(new Rect(x, y, w, 24f), "<color=#FFB05C>" + GameText.Get("mayhem.too_few", m.Min) + "</color>", NeonGui.Small);
                y += 24f;
            }
            TextFit.Label(new Rect(x, y, w, 40f), "<color=#87CEEB>" + GameText.Get("mayhem.prizes") + "</color>", new GUIStyle(NeonGui.Small) { wordWrap = true });
            y += 44f;

            var btn = new Rect(x, y, 260f, 44f);
            HoverText.Request(btn, GameText.Get("mayhem.giveaway_tip"));
            if (m.SignedUp)
            {
                // Leaving or joining clears the last mayhem error so an old message doesn't stay
                // under the button.
                if (UiKit.Button(btn, GameText.Get("mayhem.leave_list"), UiKit.Kind.Plate, null, 18)) { OnlineHub.LeaveMayhem(); _mayhemError = null; }
                TextFit.Label(new Rect(btn.xMax + 14f, y, w - 280f, 44f), "<color=" + Palette.Good("#7CFF8C") + ">" + GameText.Get("mayhem.on_list") + "</color>",
                              new GUIStyle(NeonGui.Small) { wordWrap = true, alignment = TextAnchor.MiddleLeft });
            }
            else if (UiKit.Button(btn, GameText.Get("mayhem.sign_up"), UiKit.Kind.Primary, null, 18))
            {
                _mayhemError = null;
                // The player's match slot from the profile is sent as JSON with the join request.
                OnlineHub.JoinMayhem(JsonUtility.ToJson(OnlineMatch.MySlot(_profile)));
            }
            y += 52f;
            if (!string.IsNullOrEmpty(_mayhemError))
            {
                TextFit.Label(new Rect(x, y, w, 24f), "<color=" + Palette.Bad("#FF8A6A") + ">" + _mayhemError + "</color>", NeonGui.Small);
                y += 26f;
            }
            return y + 10f;
        }

        void StartMayhemDevIfAsked()
        {
            if (MayhemDevPlayers > 0 && MayhemBotsAllowed)
            {
                // The start runs as a coroutine so it can wait a frame first.
                StartCoroutine(StartMayhemDevSoon());
            }
        }

        IEnumerator StartMayhemDevSoon()
        {
            yield return null;   // let the menu build & measure before the arena opens
            StartMayhemDev(MayhemDevPlayers);
        }

        void StartMayhemDev(int players)
        {
            // An offline background controller is finished before it is replaced. Any existing
            // controller is then destroyed, and the null re-check covers finishing having already
            // cleared it.
            if (_controller != null)
            {
                if (_controller.InBackground && !_controller.Online) _controller.FinishNow();
                if (_controller != null) Destroy(_controller.gameObject);
                _controller = null;
            }
            _mayhemResult = null;
            _mayhemPlayers = players;
            ulong seed = (ulong)System.DateTime.UtcNow.Ticks;
            // The bot tank shuffle is seeded from the match seed, so the same seed gives the same
            // order.
            var botRng = new System.Random((int)seed);

            var owned = _profile.Current;
            // The player's loadout stats, with the combat medal bonus, go into the human slot and
            // also serve as the base for bot gear.
            var calc = LoadoutCalculator.Compute(_profile, owned, Medals.CombatBonus(_profile, false));
            var slots = new List<PlayerSlot>
            {
                new PlayerSlot
                {
                    TankId = owned.TankId, IsBot = false, Name = GameText.Get("hud.you"),
                    Stats = calc.Stats, UniqueEffects = calc.UniqueEffects,
                    Role = Economy.RoleOverride(owned),
                }
            };
            var look = PilotInfo.Of(_profile);
            var pilots = new List<PilotInfo> { look };
            // Mathf.Max keeps the bot gear value at least 1.
            int botGear = Mathf.Max(1, look.GearScore * FeedbackMax / FeedbackMax);
            var botTanks = TankCatalog.Tanks.Where(t => t.Id != "starter").Select(t => t.Id).OrderBy(_ => botRng.Next()).ToList();
            // Slot 0 is the human, so the loop adds players minus 1 bots; a players value of 1 or
            // less gives a solo match.
            for (int i = 1; i < players; i++)
            {
                // Each bot gets its own pilot seed (step 7919) and gear seed (step 104729), both
                // derived from the match seed.
                var pilot = PilotInfo.Bot((int)seed + i * 7919, botGear, owned.Level);
                string botTank = botTanks[i % botTanks.Count];
                pilots.Add(pilot);
                slots.Add(new PlayerSlot
                {
                    TankId = botTank, IsBot = true, BotSkill = Skills[2],
                    Stats = BotGear.For(calc.Stats, 1000, TankCatalog.Get(botTank).Role, pilot.GearScore, botGear, (int)seed + i * 104729),
                });
            }

            var settings = MayhemRules.CreateSettings(seed, slots);
            // Bot names are taken in order from the list built from the seed, and the modulo wraps
            // around when there are more bots than names.
            var names = BotNames.Ordered(settings.Seed, GameServer.FriendNames, new[] { _profile.PlayerName ?? "" });
            int n = 0;
            foreach (var s in settings.Players)
            {
                if (s.IsBot) s.Name = names[n++ % names.Count];
            }

            _controller = new GameObject("Match").AddComponent<MatchController>();
            _controller.Finished = OnMayhemFinished;
            _controller.LeaveRequested = LeaveEarly;
            // The match runs as practice and skips the intro, and leaving early is routed to
            // LeaveEarly.
            _controller.Practice = true;
            _controller.SkipIntro();
            _controller.Pilots = pilots;
            _controller.Avatars = pilots.Select(p => p.Look).ToList();
            _controller.LocalMatchesPlayed = 99;    // control tips don't belong in a quick fight
            _controller.Begin(settings, 0);
            SetScreen(Screen.Playing);
        }
    }
}
