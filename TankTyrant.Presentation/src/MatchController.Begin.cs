using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TankTyrant.Bots;
using TankTyrant.Meta;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Tanks;
using TankTyrant.Sim.Terrain;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// The controller's public face and its setup: how a match is begun (offline, online, as a
    /// replay, resumed), the world of views built around the sim match, and the state the
    /// screens read back while it runs and once it has ended.
    /// </summary>
    public sealed partial class MatchController : MonoBehaviour
    {
        private const int MinimapCell = 8;
        private int _lastPower = -1;
        private bool _skipIntro;

        static MatchController()
        {
            // SubLap's parts, in its order: the sim step, the tanks' tick, the events, the bots.
            SubNames = new[] { "sim", "tank ticks", "events", "bots" };
            Speeds = new[] { 1, 2, 4, 8 };
            EmoteKeys = new[] { "emote.1", "emote.2", "emote.3", "emote.4", "emote.5" };
            // The bottom panel's slots: three shots, two items, three abilities.
            SlotActions = new[]
            {
                KeyBindings.Action.Shot1, KeyBindings.Action.Shot2, KeyBindings.Action.Special,
                KeyBindings.Action.SelfHeal, KeyBindings.Action.PartyHeal,
                KeyBindings.Action.Teleport, KeyBindings.Action.Dome, KeyBindings.Action.AntiAir,
            };
            // The pad wheel's slots, as UseWheel reads them: team repair, the abilities, skip.
            AbilityWheelIcons = new[] { "teamrepair", "teleport", "dome", "aa", "skip" };
        }

        /// <summary>The settings the running match was built from.</summary>
        public MatchSettings Settings => _match?.Settings;
        public List<PilotInfo> Pilots { get; set; }
        public List<AvatarLook> Avatars { get; set; }
        public Match CurrentMatch => _match;
        public int LocalTankIndex => _localTank;
        public int LocalAim => _localAim;
        /// <summary>The shot the local player has picked.</summary>
        public ShotKind LocalShot => _shot;
        public LockstepLink Net => _net;
        public bool Online => _net != null;
        /// <summary>Watching someone else's online match, with no tank of one's own.</summary>
        public bool Spectating { get; private set; }
        /// <summary>Seconds the spectator's view runs behind the match.</summary>
        public int SpectatorDelay { get; set; }
        public bool Replay { get; private set; }
        /// <summary>Left for the hub: the match still runs to its end, unseen.</summary>
        public bool InBackground { get; private set; }
        public bool SkippingToEnd => _skipToEnd;
        /// <summary>Online and far behind the round's clock, fast-forwarding to it.</summary>
        public bool CatchingUp => _net != null && _match != null && _net.Behind(_match) > 30;
        public bool Charging => _charging;
        /// <summary>Set once the local player made any input this match.</summary>
        public bool LocalGaveInput { get; set; }
        /// <summary>Every event of every tick, as the sim logged it.</summary>
        public event Action<MatchEvent> SimEvent;

        /// <summary>A match nobody plays (a title screen's attract): no local tank, not a replay, not watched.</summary>
        public bool Attract => _match != null && _localTank < 0 && !Replay && !Spectating;
        private int Speed => Replay || _net != null ? 1 : Speeds[_speedIndex];
        /// <summary>A replay runs at the viewer's boost, at half speed once the slow part begins.</summary>
        private float ReplayRate => !Replay ? 1f : ReplayBoost * (_match.Tick >= _replaySlowFrom ? SlowMotion : 1f);
        private bool AttackArtReady { get; set; }
        private bool Live => _match != null && !InBackground && !Replay && !Attract && _match.Phase != MatchPhase.Finished;
        private bool LocalAlive => _localTank >= 0 && _match.Tanks[_localTank].Alive;

        /// <summary>Leaving counts as deserting: a live match the local tank still fights in.</summary>
        public bool CanDesert => Live && !Spectating && !FreeToStop && LocalAlive;
        /// <summary>The match may be left to run on without the player: practice, watching, or once out.</summary>
        public bool CanLeave => Live && (FreeToStop || Spectating || !LocalAlive);

        /// <summary>What the error report says about the match.</summary>
        public string ReportContext => _match == null ? "no match"
            : $"map {_match.Settings.Map.MapId ?? "procedural"} · tick {_match.Tick} · turn {_match.TurnNumber} · {_match.Phase}"
              + $" · tank {_localTank}{(Online ? " · online" : "")}{(Replay ? " · replay" : "")}{(InBackground ? " · background" : "")}";

        /// <summary>A local match: the local player is the first human on <paramref name="localTeam"/>, if any.</summary>
        public void Begin(MatchSettings settings, int localTeam)
        {
            int local = settings.Players.FindIndex(p => !p.IsBot && !p.IsDummy && p.Team == localTeam);
            Build(settings, local);
        }

        /// <summary>An online match: <paramref name="my"/> is the local seat, -1 to watch.</summary>
        public void BeginOnline(MatchSettings settings, int my, LockstepLink link)
        {
            _net = link;
            Spectating = my < 0;
            Build(settings, my);
            // A seat whose player dropped is driven by the bots from the tick the drop took hold.
            _bots.AlsoPlays = tank => _net.BotPlays(tank, _match.Tick);
        }

        /// <summary>Plays recorded inputs back from tick 0, showing them from <paramref name="from"/>,
        /// slowed from <paramref name="slowFrom"/>, ending at <paramref name="end"/>.</summary>
        public void BeginReplay(MatchSettings settings, List<MatchInput> inputs, int from, int slowFrom, int end, string title)
        {
            Replay = true;
            _skipIntro = true;
            foreach (var group in inputs.GroupBy(i => i.Tick)) _replayInputs[group.Key] = group.ToList();
            _replaySlowFrom = slowFrom;
            _replayEnd = end;
            _replayTitle = title;
            Build(settings, -1);
            FastForward(from);
            _replaySnap = true;
        }

        /// <summary>Brings a suspended match back: its inputs are played again up to <paramref name="tick"/>,
        /// then the player's own tallies are put back.</summary>
        public void ResumeAt(List<MatchInput> inputs, int tick, List<string> titles, List<string> feats, int damageTaken, bool gaveInput)
        {
            SkipIntro();
            _replayInputs.Clear();
            foreach (var group in inputs.GroupBy(i => i.Tick)) _replayInputs[group.Key] = group.ToList();
            // Played as a replay, so the recorded inputs stand in for the bots and the player.
            Replay = true;
            FastForward(tick);
            Replay = false;
            _replayInputs.Clear();
            Titles.Clear();
            Titles.AddRange(titles ?? new List<string>());
            Feats.Clear();
            Feats.AddRange(feats ?? new List<string>());
            _localDamageTaken = damageTaken;
            LocalGaveInput = gaveInput;
            if (_localTank >= 0) _localAim = _match.Tanks[_localTank].AimDegrees;
        }

        /// <summary>No fly-over: the match starts at once (or the running one ends).</summary>
        public void SkipIntro()
        {
            _skipIntro = true;
            _intro = null;
        }

        /// <summary>Hands the match to the background: hidden, silent, the local tank played by the bots offline.</summary>
        public void RunInBackground()
        {
            if (_match == null || InBackground) return;
            InBackground = true;
            if (_net == null && _localTank >= 0 && !_autoplay) SetAutoplay(true);
            _charging = false;
            _world.gameObject.SetActive(false);
            GameAudio.StopLoops();
        }

        /// <summary>Plays the match out at once (as far as the inputs allow online) and reports its end.</summary>
        public void FinishNow()
        {
            if (_match == null) return;
            RunInBackground();
            while (_match.Phase != MatchPhase.Finished && (_net == null || _net.CanStep(_match))) StepBackground();
            ReportFinished();
        }

        /// <summary>The rest of the match plays itself, fast and unseen; the result follows at its end.</summary>
        public void PlayOutNow()
        {
            _skipToEnd = true;
            if (_localTank >= 0 && !_autoplay) SetAutoplay(true);
            RunInBackground();
        }

        /// <summary>An input for the local tank at the next tick (a tool's, not the player's keys).</summary>
        public void RequestInput(MatchInput input) => _extraInputs.Add(input);

        /// <summary>Each tank's part so far, as the result screen lists a match that was walked out of.</summary>
        public List<ScoreLine> ScoreSoFar() => _match.Tanks.Select(t => new ScoreLine
        {
            Name = TankName(t), Team = t.Team, TankId = t.Definition.Id, Damage = t.DamageDealt,
            Healing = t.HealingDone, Alive = t.Alive, You = t.Index == _localTank, Bot = ShownAsBot(t),
        }).ToList();

        /// <summary>Builds the sim match (or takes the prebuilt one) and the world that shows it.</summary>
        private void Build(MatchSettings settings, int localTank)
        {
            var clock = Stopwatch.StartNew();
            _match = Prebuilt ?? new Match(settings);
            Prebuilt = null;
            SetupMark(clock, "sim");
            _localTank = localTank >= 0 && localTank < _match.Tanks.Count ? localTank : -1;
            if (_localTank >= 0) _localAim = _match.Tanks[_localTank].AimDegrees;
            ulong seed = _match.Settings.Seed;
            Palette.ViewerTeam = _localTank >= 0 ? _match.Tanks[_localTank].Team : 0;
            Palette.FreeForAll = _match.IsMayhem;

            _camera = GameCamera.Get();
            _world = new GameObject("World").transform;
            _world.SetParent(transform, false);
            _map = MapKit.Load(_match.Settings.Map.MapId);
            int themeId = _match.Settings.Map.ThemeId;
            ThemeKit theme = _map == null ? ThemeKit.Load(MayhemLook.Folder(themeId)) : null;
            float worldWidth = _match.Terrain.Width / 2f;
            _terrain = new TerrainView(_match.Terrain, _world, _map, theme);
            SetupMark(clock, "terrain");
            if (_map != null)
            {
                _backdrop = new MapBackdrop(_map, _world, worldWidth, seed) { Solid = SolidAt };
                _breakables = new BackdropPieces(SolidAt);
                foreach (SpriteRenderer piece in _backdrop.Breakables) _breakables.Add(piece);
            }
            else
            {
                Color32[] sky = MayhemLook.For(themeId)?.Sky;
                // The theme keeps its sky bottom first; the sky view takes it top first.
                _sky = new SkyView(_world, sky?.Reverse().Select(c => (Color)c).ToArray());
                if (theme != null)
                {
                    _themedBackdrop = new ThemedBackdrop(_world, theme, seed);
                    var spawns = _match.Tanks.Select(t => new Vector2Int(TerrainMap.ToPixel(t.Position.X), TerrainMap.ToPixel(t.Position.Y))).ToList();
                    _themedProps = new ThemedProps(_match.Terrain, _world, theme, seed, spawns);
                }
            }
            _waterView = new WaterView(_world, _map, worldWidth, _match.WaterLevelPixel / 2f,
                _map == null ? MayhemLook.For(themeId)?.Water : null);
            SetupMark(clock, "backdrop");

            _effects = new EffectsView(_world);
            _classFx = new ClassFxView(_world);
            _effects.Fx = _classFx;
            _shotFx = new ShotFxView(_world);
            _kitFx = new ProjectileKitView(_world);
            _attackViews = new AttackViews(_world)
            {
                HasKit = tank => KitOf(tank) != null,
                // Mayhem's salvos glow in their shooter's colour, the watched one's the brightest.
                GlowTint = tank => Mayhem && tank >= 0
                    ? MayhemColor(tank) * new Color(1f, 1f, 1f, tank == FocusTank ? 0.75f : 0.2f) : (Color?)null,
            };
            _abilities = new AbilityViews(_world, _effects, i => i >= 0 && i < _tankViews.Count ? _tankViews[i] : null);
            _juice = new JuiceView(_world);
            _damage = new TankDamageView(_world);
            _zones = new ZonesView(_world);
            _aimArc = new AimArcView(_world);
            for (int i = 0; i < _match.Tanks.Count; i++) _tankViews.Add(MakeTankView(i));
            SetupMark(clock, "tanks");
            AttackArtReady = _match.Tanks.Exists(t => AttackArt.Of(t.Definition.Id, ShotKind.Shot1) != null);
            if (GraphicsQuality.AtLeast(2)) _light = new LightBuffer(_camera);

            _bots = new BotDriver(seed);
            if (_match.IsMayhem) _mayhemBots = new MayhemBotDriver(seed);
            if (_match.Tanks.Exists(t => t.IsBot)) _chatter = new BotChatter(seed);
            _titles.ShotDone = OnShotDone;

            // The camera starts on the tank to follow, or mid-field when there is none.
            int focus = _localTank >= 0 ? _localTank : _match.ActiveTank;
            _camera.orthographicSize = _zoom;
            Vector3 at = focus >= 0 ? _tankViews[focus].Position + new Vector3(0f, AimLookAbove(), 0f)
                : new Vector3(worldWidth / 2f, _match.Terrain.Height / 4f, 0f);
            _camera.transform.position = new Vector3(at.x, at.y, -10f);
            _cameraTarget = at;
            _directCamera = true;
            if (_map != null && !_skipIntro && !Spectating && !Replay)
                _intro = new MapIntro(_tankViews.Select(v => (Vector2)v.Position).ToList(), focus,
                    Mathf.Min(MaxZoom, _zoom * 1.4f), _map.Name, _map.Subtitle);
            MegaAfterSetup();
            PreloadAnimations();
            SetupMark(clock, "views");
        }

        /// <summary>A tank's view, dressed in its pilot's looks and tied to the ground and water.</summary>
        private TankView MakeTankView(int index)
        {
            TankState tank = _match.Tanks[index];
            var view = new TankView(tank, _world);
            PilotInfo pilot = PilotOf(index);
            AvatarLook look = Avatars != null && index < Avatars.Count && Avatars[index] != null ? Avatars[index] : pilot?.Look;
            if (look != null) _looks[index] = look;
            if (pilot != null)
            {
                view.SetFlagIds(pilot.Flags);
                view.SetPaint(pilot.HullPaint, pilot.BarrelPaint);
                view.SetStickers(pilot.Stickers, pilot.PilotNumber);
                view.SetDiversen(pilot.Deck, pilot.Pet);
            }
            if (look != null) view.SetAvatar(look);
            if (tank.IsDummy && DummyVariants != null && index < DummyVariants.Length && DummyVariants[index] != null)
                view.MakeDummy(DummyVariants[index]);
            view.GroundAt = GroundAt;
            view.SurfaceAt = SurfaceAt;
            view.WaterY = () => Liquid(out _) ? WaterSurface : float.NegativeInfinity;
            view.WreckSplashed = at => { if (Liquid(out bool lava)) _effects.Splash(at, 16f, lava); };
            // Both ticks at the spawn, so the first frame does not slide in from the origin.
            view.AfterTick(tank);
            view.AfterTick(tank);
            return view;
        }

        /// <summary>A tank brought back (practice respawns) gets a fresh view in place of its wreck.</summary>
        private void RebuildTankView(int index)
        {
            if (index < 0 || index >= _tankViews.Count) return;
            _tankViews[index].Destroy();
            _tankViews[index] = MakeTankView(index);
        }

        private ProjectileKitArt.Kit KitOf(int tank) => ProjectileKitArt.Find(PilotOf(tank)?.Projectile);

        private bool SolidAt(Vector2 world)
            => _match.Terrain.IsSolid(Mathf.RoundToInt(world.x * 2f), Mathf.RoundToInt(world.y * 2f));

        /// <summary>The ground's top at a world x; 0 where the column is empty.</summary>
        private float GroundAt(float x)
        {
            int top = _match.Terrain.TopSurface(Mathf.RoundToInt(x * 2f));
            return top < 0 ? 0f : (top + 1) / 2f;
        }

        /// <summary>The first surface at or below a world point; negative infinity where there is none.</summary>
        private float SurfaceAt(float x, float y)
        {
            int below = _match.Terrain.SurfaceBelow(Mathf.RoundToInt(x * 2f), Mathf.FloorToInt(y * 2f));
            return below < 0 ? float.NegativeInfinity : (below + 1) / 2f;
        }

        /// <summary>The inputs of this tick, as the match stepped them, for replays and proofs.</summary>
        private void Record(int tick)
        {
            foreach (MatchInput input in _inputs)
            {
                MatchInput stamped = input;
                stamped.Tick = tick;
                Recorded.Add(stamped);
            }
        }

        /// <summary>Notes each death of this tick with its killer and the tick the killing shot left.</summary>
        private void NoteKills(int tick)
        {
            foreach (MatchEvent e in _match.Events)
            {
                if (e.Kind == MatchEventKind.Fired)
                {
                    _lastShooter = e.Tank;
                    _lastFiredTick = tick;
                }
                else if (e.Kind == MatchEventKind.TankDied && e.Tank >= 0 && e.Tank < _match.Tanks.Count)
                {
                    int killer = _match.Tanks[e.Tank].KilledBy;
                    Kills.Add((tick, e.Tank, killer, killer >= 0 && killer == _lastShooter ? _lastFiredTick : -1));
                }
            }
        }

        /// <summary>One tick while nobody watches: no views, no sound.</summary>
        private void StepBackground()
        {
            _effects.Quiet = true;
            StepOnce();
            _effects.Quiet = false;
        }

        /// <summary>Hands the ended match to its owner, once.</summary>
        private void ReportFinished()
        {
            if (_match.Phase != MatchPhase.Finished || Finished == null || Replay) return;
            var report = Finished;
            Finished = null;
            report(_match, _localTank);
        }

        /// <summary>Steps silently up to a tick, then puts every tank view where its tank is.</summary>
        private void FastForward(int tick)
        {
            bool background = InBackground;
            InBackground = true;
            while (_match.Tick < tick && _match.Phase != MatchPhase.Finished) StepBackground();
            InBackground = background;
            for (int i = 0; i < _tankViews.Count; i++)
            {
                _tankViews[i].AfterTick(_match.Tanks[i]);
                _tankViews[i].AfterTick(_match.Tanks[i]);
            }
        }

        /// <summary>A replay ends at its end tick, or once a finished match has shown the ticks left to it.</summary>
        private void UpdateReplayEnd()
        {
            if (!Replay || ReplayEnded == null) return;
            bool over = _match.Tick >= _replayEnd
                || _match.Phase == MatchPhase.Finished && _finishedTimer * 60f >= _replayEnd - _match.Tick;
            if (!over) return;
            var ended = ReplayEnded;
            ReplayEnded = null;
            ended();
        }

        /// <summary>The replay's title, its speed, and the damage the slowed shot deals, counted up.</summary>
        private void DrawReplayBanner(float w, float h)
        {
            if (!Replay) return;
            var bar = new Rect(w / 2f - 300f, 12f, 600f, 58f);
            UiKit.Draw(bar, "panel");
            UiKit.Text(new Rect(bar.x + 16f, bar.y + 4f, bar.width - 32f, 28f), _replayTitle, 20, TextAnchor.MiddleCenter, UiKit.Gold, 1.5f);
            UiKit.Text(new Rect(bar.x + 16f, bar.y + 32f, bar.width - 32f, 20f),
                GameText.Get("replay.watching", ReplayBoost), 13, TextAnchor.MiddleCenter, UiKit.Muted, 0f, UiKit.Body);
            if (!_replayCounting) return;
            if (Event.current.type == EventType.Repaint)
                _replayDamageShown = Mathf.MoveTowards(_replayDamageShown, _replayDamage, Time.unscaledDeltaTime * 900f);
            UiKit.Text(new Rect(0f, h * 0.22f, w, 60f), Mathf.RoundToInt(_replayDamageShown).ToString("N0"), 48,
                TextAnchor.MiddleCenter, UiKit.Red, 3f);
        }

        private void OnDestroy()
        {
            MegaRenderStop();
            foreach (TankView view in _tankViews) view.Destroy();
            foreach (SignView sign in _signs.Values) sign.Destroy();
            _terrain?.Dispose();
            _themedProps?.Dispose();
            _breakables?.Dispose();
            _waterView?.Destroy();
            _light?.Dispose();
        }
    }
}
