#if UNITY_5_3_OR_NEWER
using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Meta;
using TankTyrant.Pad;
using TankTyrant.Sim.Match;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Immediate-mode UI.
    /// </summary>
    public sealed partial class GameApp : MonoBehaviour
    {
        /// <summary>Per frame: music, navigation, key and pad rebinding, splash skipping and Esc/back handling.</summary>
        private void Update()
        {
            _screenTime += Time.unscaledDeltaTime;
            WindowMinimum.Tick();
            MatchController.EasyAim = _profile != null && _profile.NoobMode && (_online == null || _online.mode != "pvp" || !_lastQueueRanked);
            BackdropArt.Chosen = ShotsBackdrop ?? _profile?.Backdrop ?? "";
            UpdateIdleCheck();
            if (_profile != null) TrackMatchUnderway();
            UpdateOnline();
            UpdateResume();
            UpdateStreamers();
            UpdateSteam();
            if (_screen == Screen.Result) GameAudio.PlayMusic("results");
            else if (_screen != Screen.Playing && _screen != Screen.Splash) GameAudio.PlayMusic("menu");
            GameAudio.UpdateMusic(Time.unscaledDeltaTime);
            UiNav.Active = _screen != Screen.Playing || _inGameSettings || (_controller != null && _controller.CanLeave);
            UiNav.Suspended = _padBinding.HasValue;
            if (HandleReplayKeys()) return;
            // The preview closes on Escape in its own Draw, which uses the key so the window under it stays open.
            if (VideoPreview.Open) return;
            bool anyPress = (Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame)
                || (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
                || PadInput.Pressed(PadButton.South) || PadInput.MenuPressed;
            bool escape = Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame;
            bool backAsEscape = UiNav.BackAsEscape;
            if (_padBinding.HasValue)
            {
                PadButton pressedPad = PadInput.PressedNow();
                if (escape || pressedPad == PadButton.East)
                {
                    _padBinding = null;
                    return;
                }
                if (pressedPad != PadButton.None && !PadLayout.Reserved(pressedPad))
                {
                    PadInput.Bind(_padBinding.Value, pressedPad);
                    _padBinding = null;
                }
                return;
            }
            if (_binding.HasValue)
            {
                UnityEngine.InputSystem.Key key = KeyBindings.PressedNow();
                if (key == UnityEngine.InputSystem.Key.Escape)
                {
                    _binding = null;
                    return;
                }
                if (key == UnityEngine.InputSystem.Key.Backspace || key == UnityEngine.InputSystem.Key.Delete)
                {
                    KeyBindings.Set(_binding.Value.Item1, _binding.Value.Item2, UnityEngine.InputSystem.Key.None);   // clears the binding
                    _binding = null;
                    return;
                }
                if (key != UnityEngine.InputSystem.Key.None && !KeyBindings.Reserved(key))
                {
                    KeyBindings.Set(_binding.Value.Item1, _binding.Value.Item2, key);
                    _binding = null;
                }
                return;
            }
            if (_screen == Screen.Splash)
            {
                _splashTime += Time.unscaledDeltaTime;
                if (anyPress && _splashTime > 0.3f && _splashTime < SplashEnd)
                {
                    _splashTime = SplashEnd;   // a press skips to the title
                    return;
                }
                if ((anyPress && _splashTime > TitleIn) || _splashTime >= TitleEnd)
                {
                    bool newPlayer = string.IsNullOrEmpty(_profile.PlayerName);
                    SetScreen(newPlayer ? Screen.CreateCharacter : Screen.MainMenu);
                    _menuIntro = !newPlayer;
                    _introDone = !newPlayer;
                }
                return;
            }
            if (_screen == Screen.Playing && (escape || PadInput.MenuPressed || (_inGameSettings && backAsEscape))
                && (_controller == null || !_controller.Charging) && MatchController.EscUsedFrame != Time.frameCount)
            {
                _inGameSettings = !_inGameSettings;
                if (!_inGameSettings) GameSettings.Save();
                return;
            }
            if (!(escape || backAsEscape)) return;
            if (VideoPreview.Open || (_meta != null && _meta.NoobPopupOpen)) return;
            if (_meta != null && _meta.NavMenuOpen) { _meta.NavMenuOpen = false; return; }
            if (_feedbackPopup) { _feedbackPopup = false; return; }
            if (_devicesPopup) { _devicesPopup = false; return; }
            if (_battlePopup) { _battlePopup = false; return; }
            if (_screen == Screen.Settings) { SetScreen(_settingsReturn); return; }
            if (_screen == Screen.Hub) { SetScreen(Screen.MainMenu); return; }
            if (_screen == Screen.Battle || _screen == Screen.Garage || _screen == Screen.Shop || _screen == Screen.Medals || _screen == Screen.Ranks
                || _screen == Screen.Leaderboard || _screen == Screen.Planner || _screen == Screen.History || _screen == Screen.Clan || _screen == Screen.Guide)
                SetScreen(Screen.Hub);
        }

        /// <summary>The whole-site link, localized.</summary>
        public static string WebsiteHome
        {
            get
            {
                string code = GameText.Language;
                return code == "nl" || code == "de" || code == "fr" || code == "es" || code == "ja" || code == "ko"
                    ? "https://www.game-site.example/" + GameText.Language + "/"
                    : "https://www.game-site.example/";
            }
        }

        // A player is not stuck on the title — they move to where they meant to go.
        private void Navigate(string page)
        {
            if (page == "settings" || page == "parents")
            {
                _settingsReturn = _screen;
                _parentTabAsked = page == "parents";
                SetScreen(Screen.Settings);
                return;
            }
            if (page == "quit")
            {
                Application.Quit();
                return;
            }
            if (page == "join_streamer")
            {
                OpenJoinStreamer();
                return;
            }
            if (page == "replay_code")
            {
                SetScreen(Screen.Hub);
                _replaysPopup = true;
                return;
            }
            if (page == "feedback")
            {
                OpenFeedback();
                return;
            }
            if (page == "friends")
            {
                _phoneSocial = true;
                SetScreen(Screen.Hub);
                return;
            }
            if (page == "devices")
            {
                SetScreen(Screen.Hub);
                _battlePopup = false;   // 0.9.0-beta.1 – opening the devices window replaces, not stacks, the battle window; leaving Play shuts the window
                _devicesPopup = true;
                return;
            }
            if (page == "updates")
            {
                // 0.10.3 – the menu must accept "updates" too, or every
                // announce button falls through to the hub and this stops
                // working where VERSION.txt carries no arrow of its own.
                Updates.UpdateNotifier.UpdateNow();
                return;
            }
            if (page == "discord")
            {
                Application.OpenURL(DiscordUrl);
                return;
            }
            if (page == "website")
            {
                Application.OpenURL(WebsiteHome);
                return;
            }
            if (page == "clan" && MetaScreens.ClansLocked) return;   // 0.12.1 – holding clans back
            if (Onboarding.IsPageLocked(_profile, page) && _tourStep < 0) return;
            OnboardingVisit(page);
            // 0.10.2 – "Play" is not a room. It opens a small window offering the
            // two real things you can do, so the first taps are the interesting ones.
            // 0.10.9 – from the party it goes straight to the fight; there is
            // nothing left to decide.
            _battlePopup = page == "battle" && !OnlineHub.InParty;
            if (page == "battle") page = "hub";
            if (page == "clan") _meta.OpenClanPage();
            if (page == "leaderboard") { GameServer.ReportStats(_profile); _meta.OpenLeaderboard(); }
            _meta.CloseWindows(); // 0.9.0-beta.2 – any open tank window closes when you leave its screen
            if (page == "shop") _meta.EnterShop();     // 0.9.0-beta.3 – every visit opens the page at Tanks, not where you left the last tank
            if (page == "garage") _meta.EnterGarage(); // and garage to its Tank page
            if (page == "shop-modules") page = "shop"; // 0.10.2 - Modules lives on the Garage dock
            Screen s = page switch
            {
                "battle" => Screen.Battle,      // the two-way chooser; not a room
                "garage" => Screen.Garage,
                "shop" => Screen.Shop,
                "medals" => Screen.Medals,
                "ranks" => Screen.Ranks,
                "leaderboard" => Screen.Leaderboard,
                "planner" => Screen.Planner,
                "history" => Screen.History,
                "clan" => Screen.Clan,
                "what" => Screen.Guide,
                "main" => Screen.MainMenu,
                _ => Screen.Hub,                // "who", "tree", "credits", …
            };
            SetScreen(s);
        }

        private void OnboardingVisit(string page)
        {
            switch (page)
            {
                case "history":             OnboardingUi.Visit(_profile, "credits"); OnboardingUi.Report(_profile, "open_history"); break;
                case "garage":              OnboardingUi.Visit(_profile, "modules"); break;   // 0.11.22 – modules are part of the garage, not the shop
                case "shop": case "shop-modules": OnboardingUi.Visit(_profile, "shop"); break;
                case "leaderboard": case "ranks": OnboardingUi.Visit(_profile, "pvp"); if (page == "ranks") OnboardingUi.Report(_profile, "open_ranks"); break;
                case "clan":                OnboardingUi.Visit(_profile, "open"); break;
            }
        }

        internal void ShowPage(string page, int shopTab = 0)
        {
            // Named scene shots: show a page, not a step in a game.
            if (page == "main") { SetScreen(Screen.MainMenu); return; }
            if (page == "settings") { _settingsTab = shopTab; SetScreen(Screen.Settings); return; }
            if (page == "create") { SetScreen(Screen.CreateCharacter); return; }
            if (page == "tree") { _meta.ShowTreeTab(); SetScreen(Screen.Garage); return; }
            _meta.ShopTab = shopTab;
            if (page == "shop" && shopTab == 3) { int step = _shotsAvatarToggle++ % 4; if (step > 0) _meta.ShowAvatarSlot(step == 1 ? "boven" : "__sets"); if (step == 3) _meta.ScrollSetsToEnd(); }
            if (page == "shop" && shopTab == 4) _meta.ShowLookKind(new[] { 0, 2, 3, 4 }[_shotsLookKind++ % 4]);
            SetScreen(page switch { "battle" => Screen.Battle, "garage" => Screen.Garage, "shop" => Screen.Shop, "medals" => Screen.Medals, "ranks" => Screen.Ranks, "leaderboard" => Screen.Leaderboard, "planner" => Screen.Planner, "history" => Screen.History, "what" => Screen.Guide, "clan" => Screen.Clan, _ => Screen.Hub });
        }
        internal float ScreenTime => _screenTime;
        private void SetScreen(Screen screen)
        {
            if (screen == Screen.Result && _screen != Screen.Result) _resultSerial++;
            if (_profile != null && screen == Screen.Playing) { Cosmetics.MarkWorn(_profile); if (_profile.MatchesPlayed > 0) Onboarding.SeeHint(_profile, "modes"); }
            if (_profile != null && _screen == Screen.Result && screen != Screen.Result && _profile.MatchesPlayed > 0) { Onboarding.SeeHint(_profile, "result"); Onboarding.SeeHint(_profile, "replays"); }
            _screen = screen;
            _screenTime = 0f;
            _victoryEnd = -1f;
            _victoryShown = 0; // 0.10.18 – reset the victory-banner position so the next match can fly up
            _menuIntro = false;
            _introDone = false;
        }

        /// <summary>Dark first; no text at launch (0.9.0-beta.2). The studio
        /// logo fades in and holds on black, then a small "Presents" fades up
        /// under it; the title lock-up follows.</summary>
        private void DrawSplash(float w, float h)
        {
            NeonGui.Fill(new Rect(0, 0, w, h), Color.black);   // the window's first pixels – never grey
            float t = _splashTime;
            float exit = 1f - Mathf.Clamp01((t - FadeOutAt) / (SplashEnd - FadeOutAt));
            float emblem = Smooth(t) * exit;   // logo first, alone
            NeonGui.Fill(new Rect(0, 0, w, h), new Color(StudioBackground.r, StudioBackground.g, StudioBackground.b, emblem));
            if (_studioLogo == null) _studioLogo = Resources.Load<Texture2D>("UI/sgs_logo");
            float logoSize = Mathf.Min(w, h) * 0.9f;
            Rect logo = new Rect((w - logoSize) / 2f, (h - logoSize) / 2f - logoSize * 0.04f, logoSize, logoSize);
            if (_studioLogo != null && Event.current.type == EventType.Repaint)
            {
                Color was = GUI.color;
                GUI.color = new Color(1, 1, 1, emblem);
                GUI.DrawTexture(logo, _studioLogo, ScaleMode.ScaleToFit, true);
                GUI.color = was;
            }
            GUIStyle present = new GUIStyle(NeonGui.Label) { fontSize = 26, fontStyle = FontStyle.Italic, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            present.normal.textColor = new Color(1, 1, 1, Smooth((t - PresentsIn) / PresentsFade) * exit * 0.85f);
            float presentW = present.CalcSize(new GUIContent("Presents")).x;   // rule: fit the label
            int dots = t < PresentsIn ? 0 : 1 + (int)((t - PresentsIn) / 0.4f) % 3;   // a small moving beat under the word
            TextFit.Label(new Rect((w - presentW) / 2f, logo.y + logoSize * 0.78f, presentW + 80f, 40f), "Presents" + new string('.', dots), present);
            if (t >= TitleIn) UiMenuArt.DrawLogo(w, h, UiMenuArt.CenteredLogo(w, h, UiMenuArt.LogoRect(w, h)), Smooth((t - TitleIn) / TitleFade));
        }

        /// <summary>One rectangle easing to another; t in 0..1.</summary>
        private static Rect Lerp(Rect a, Rect b, float t) =>
            new Rect(Mathf.Lerp(a.x, b.x, t), Mathf.Lerp(a.y, b.y, t), Mathf.Lerp(a.width, b.width, t), Mathf.Lerp(a.height, b.height, t));

        /// <summary>Eases in and out (smoothstep), so nothing in the intro starts or stops abruptly.</summary>
        private static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        // === Match launch =======================================================
        /// <summary>New or resume a Training Grounds match in the background (0.11.11).</summary>
        private void StartTrainingGrounds()
        {
            if (_ticketWait != null) return;                             // a ticket request is already in flight
            if (MayhemConflict(StartTrainingGrounds)) return;            // 0.13.1 – never a second battle over a chaos one
            if (_controller != null && _controller.InBackground)
            {
                if (_controller.Online) { OnlineFinished(); Destroy(_controller.gameObject); _controller = null; }  // 0.9.0-beta.11 – online fights are not suspendable: discard, then start fresh
                else _controller.FinishNow();
            }
            bool starter = _tutorial == null && _shotsMap == null && _profile.MatchesPlayed == 0;   // 0.11.21 – the first hub battle's guaranteed easy fight
            var request = new LocalMatchRequest
            {
                TeamSize = starter ? 2 : _teamSize,
                Difficulty = starter ? 0 : _difficulty,
                Tutorial = _tutorial,
                ShotsMap = _shotsMap,
                Starter = starter,
                MapChoice = _shotsMap ?? (_tutorial == null && MapKit.Has(_profile.MapChoice) ? _profile.MapChoice : null),
            };
            _matchTicket = null;
            // 0.11.19 – ask the GAMESERVER for the match's ticket: one its validator will verify byte
            // for byte, because the one who validates chose the map and the pool. Reports never touch
            // the missions or the TTC; a match is only claimable with the ANSWER. Shots bypass it.
            if (_shotsMap == null && GameServer.Registered(_profile))
            {
                var t = _profile.Current;
                var combat = TankTyrant.Meta.LoadoutCalculator.Compute(_profile, t, TankTyrant.Meta.Medals.CombatBonus(_profile, false));
                var ask = new GameServer.LocalTicketRequest
                {
                    map = request.MapChoice ?? "", difficulty = request.Difficulty, teamSize = request.TeamSize,
                    tutorial = request.Tutorial != null, tankId = t.TankId, tankRank = t.Level,
                    stats = OnlineMatch.ToArray(combat.Stats), uniqueEffects = (int)combat.UniqueEffects,
                    gearScore = PilotInfo.Of(_profile).GearScore, arcade = _profile.NoobMode, starter = request.Starter,
                };
                _ticketWait = request;
                GameServer.LocalMatchTicket(_profile, ask, (answer, error) =>
                {
                    if (_ticketWait != (object)request) return;
                    _ticketWait = null;
                    if (answer == null) _friendToasts.Enqueue(GameText.Get(error == "stats_over_cap" ? "match.ticket_refused" : error == "too_fast" ? "match.ticket_too_fast" : "match.no_ticket"));   // 0.12.1 – an honest reason, not a shrug
                    BeginTrainingGrounds(request, answer);   // null = play it, unreported
                });
                return;
            }
            BeginTrainingGrounds(request, null);
        }

        private void BeginTrainingGrounds(LocalMatchRequest request, GameServer.LocalTicketAnswer ticket, MatchSettings exact = null)
        {
            if (_screen == Screen.Playing) return;                       // started meanwhile — never stack two matches

            var settings = new MatchSettings { Seed = exact != null ? exact.Seed : ticket != null ? ulong.Parse(ticket.seed) : (ulong)DateTime.UtcNow.Ticks };
            if (request.Tutorial != null) settings.TurnSeconds = 600;
            else if (_profile.NoobMode) settings.TurnSeconds += 5;       // Noob flag: "does this need fast timing?"
            if (ticket != null && ticket.turnSeconds > 0) settings.TurnSeconds = ticket.turnSeconds;   // the arena's time, not the screen's
            if (ticket != null ? ticket.spawnZone > 0 : request.Starter) settings.SpawnZonePercent = ticket != null ? ticket.spawnZone : 35;
            string mapId = ticket != null ? ticket.mapId : request.MapChoice ?? MapKit.Pick(settings.Seed);
            _matchRandomMap = ticket != null ? ticket.randomMap : request.MapChoice == null;   // 0.13.4 – what the lobby's rematch must ask for
            if (!string.IsNullOrEmpty(mapId))
            {
            MapKit kit = MapKit.Load(mapId);
            if (kit != null)
            {
                settings.Map.Mask = kit.Mask;
                settings.Map.PoolMask = kit.Pools;
                settings.Map.MapId = kit.Id;
                settings.Map.StartWater = kit.Settings.simWater;   // 0.9.5: the rules the designer used
            }
            }
            _matchTicket = ticket != null ? ticket.ticket : null;                 // 0.11.17 – a claim only in a verified match
            _tgTeamSize = request.TeamSize;
            _tgDifficulty = request.Difficulty;
            var tank = _profile.Current;                         // 0.9.8: every slot is a REAL loadout, bots too
            var combat = LoadoutCalculator.Compute(_profile, tank, Medals.CombatBonus(_profile, false));   // 0.12.2 – one formula, shared with the preview
            ProfileStore.Save(_profile);
            settings.Players.Add(new PlayerSlot { Team = 0, TankId = tank.TankId, IsBot = false, Name = GameText.Get("hud.you"), Stats = combat.Stats, UniqueEffects = combat.UniqueEffects, Role = Economy.RoleOverride(tank) });
            var pilots = new List<PilotInfo> { PilotInfo.Of(_profile) };
            var bots = ticket?.bots != null && ticket.bots.Count > 0
                ? ticket.bots.Select(b => new BotRoster.Bot { Index = b.index, Team = b.team, TankId = b.tankId, BotSkill = b.botSkill, Stats = b.stats, GearScore = b.gearScore, TankRank = b.tankRank, PilotSeed = b.pilotSeed, Target = b.target }).ToList()   // 0.11.19 – the gameserver's roll
                : BotRoster.Local(settings.Seed, request.Difficulty, request.TeamSize, OnlineMatch.ToArray(combat.Stats), pilots[0].GearScore, tank.Level);
            if (ticket == null && request.Starter) BotRoster.MakeStarter(bots);
            foreach (var b in bots)
            {
                pilots.Add(PilotInfo.Bot(b.PilotSeed, b.Target, b.TankRank, request.Difficulty));
                settings.Players.Add(new PlayerSlot { Team = b.Team, TankId = b.TankId, IsBot = true, BotSkill = b.BotSkill, Stats = OnlineMatch.FromArray(b.Stats) });
            }
            // 0.9.0-beta.2 – offline bots take friend-roster names (no outsider
            // chats in an offline game); order deterministic (seed), so every
            // client running this match gets the same names.
            List<string> ordered = BotNames.Ordered(settings.Seed, GameServer.FriendNames, new[] { _profile.PlayerName ?? "" });
            int bi = 0;
            foreach (PlayerSlot slot in settings.Players)
                if (slot.IsBot) slot.Name = ordered[bi++ % ordered.Count];

            if (exact != null) settings = exact;
            _tutorial = request.Tutorial;
            var go = new GameObject("Match");
            // 0.11.14 – kept aside so "New battle" can still abort a ticket request that lands after the leave
            _tgController = _controller = go.AddComponent<MatchController>();
            _tgRequest = request;
            _tgTicket = ticket;
            _controller.Finished = OnFinished;
            _controller.LeaveRequested = LeaveEarly;
            _controller.Pilots = pilots;
            _controller.Avatars = pilots.Select(p => p.Look).ToList();
            _controller.LocalMatchesPlayed = _profile.MatchesPlayed;   // 0.13.2 – the intro card's medal gates
            _controller.FeatsOwned = new HashSet<string>(_profile.Feats.ConvertAll(f => f.Id));          // 0.13.2
            _controller.LocalMedals = _profile.ActiveMedals.Select(id => (id, Medals.Tier(_profile, Medals.Get(id)))).ToList();   // 0.13.2
            _controller.Begin(settings, 0);
            if (_tutorial != null)
            {
                _tutorial.Attach(_controller);
                _controller.Practice = true;                           // the match watches, it does not end it
                _controller.SkipIntro();                               // step one speaks at once, not over the fly-over
            }
            SetScreen(Screen.Playing);
        }
        private void StopFreeMatch()
        {
            if (_controller != null) Destroy(_controller.gameObject);
            _controller = null;
            _inGameSettings = false;
            MatchController.InputBlocked = false;
            GameAudio.StopLoops();
            GameAudio.StopMusic();
            SetScreen(Screen.Hub);
        }

        /// <summary>Summed gear scores: the given team's, then everyone else's (0.11.14).</summary>
        private (int team0, int team1) TeamRatings(TankTyrant.Sim.Match.Match match, int team)
        {
            var pilots = _controller?.Pilots;
            int mine = 0, theirs = 0;
            for (int i = 0; pilots != null && i < match.Tanks.Count && i < pilots.Count; i++)
            {
                int r = Mathf.Max(1, pilots[i]?.GearScore ?? 1);
                if (match.Tanks[i].Team == team) mine += r; else theirs += r;
            }
            return (mine, theirs);
        }

        /// <summary>Fight first; the savings are best-effort (result screen without
        /// a ticket = no claim, ever). Dropped if the player left the lobby.</summary>
        private void RequestMatchTicket(string onlineMatch)
        {
            _matchTicket = null;
            GameServer.OnlineMatchTicket(_profile, onlineMatch, ticket =>
            {
                _matchTicket = ticket;
                if (ticket == null && GameServer.Registered(_profile))
                    _friendToasts.Enqueue(GameText.Get("match.no_ticket"));
            });
        }

        /// <summary>Locked names the player does NOT own yet — feed for the flash bulletin.</summary>
        private IEnumerable<string> NewToYou(List<(string key, int tier)> locked) =>
            locked.Select(l => l.key).Where(k => { var it = ChibiCatalog.ByKey(k); return it == null || !Cosmetics.Owns(_profile, it.slot, it.id); });
    }
}
#endif
