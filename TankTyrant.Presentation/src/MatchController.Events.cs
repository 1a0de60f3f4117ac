/*
 * Turns the match simulation's output into what the player sees and hears. The event handler walks
 * the current tick's event list once, in logged order, and sends each event to effects, stamps,
 * banners, audio, camera, rumble and feats, with most of it gated by the Attract, Mayhem and
 * Replay modes. The per-frame drawers read the live match state for the practice trajectory, shell
 * sprites, aim arc and the engine and turret sound loops. Small fields such as the crackle
 * counter, per-tick death count, death focus and flame carry remember effects across events and
 * frames. Sprite pools only grow, and entries past the current need are disabled instead of
 * destroyed.
 */
using System;
using System.Linq;
using TankTyrant.Bots;
using TankTyrant.Localization;
using TankTyrant.Sim;
using TankTyrant.Sim.Ballistics;
using TankTyrant.Sim.Math;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Tanks;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class MatchController : MonoBehaviour
    {
        /// <summary>
        /// Turns this tick's match events into effects, stamps, banners, sounds, rumble and
        /// haptics, in the order the match logged them. A Damaged event reads _blast, the point of
        /// the latest Explosion event in the same tick, so a hit that follows a blast knows where it
        /// came from.
        /// </summary>
        private void HandleEvents()
        {
            // Cleared at the start of every tick so a Damaged event can never use a blast point
            // from an earlier tick; a hit logged before any explosion this tick sees null.
            _blast = null;
            foreach (MatchEvent e in _match.Events)
            {
                // Title tracking runs only in normal play, never in Attract or Mayhem.
                if (!Attract && !Mayhem) _titles.Handle(_match, e, _time);
                if (Mayhem) MayhemEvent(e);
                // Only positive damage to the local tank adds up; zero and negative amounts are
                // ignored.
                if (e.Kind == MatchEventKind.Damaged && e.Tank == _localTank && e.Amount > 0)
                    _localDamageTaken += e.Amount;
                // Rumble and haptics see every event before the switch, in every mode.
                PadRumble(e);
                PhoneHaptics(e);
                switch (e.Kind)
                {
                    case MatchEventKind.Fired:
                        // The _localTank >= 0 test keeps a -1 local tank from matching an event
                        // whose Tank is also -1; replays never grant the feat.
                        if (StreamerMatch && e.Tank == _localTank && _localTank >= 0 && !Replay)
                            Feat("famous");
                        // Once a replay reaches the tick just before _replaySlowFrom, damage
                        // starts adding into _replayDamage in the Damaged case, and the flag is
                        // not cleared here.
                        if (Replay && _match.Tick >= _replaySlowFrom - 1 && !_replayCounting)
                            _replayCounting = true;
                        // Fired events with a tank index outside the views get no visuals or
                        // sound.
                        if (e.Tank >= 0 && e.Tank < _tankViews.Count)
                        {
                            TankView view = _tankViews[e.Tank];
                            TankState shooter = _match.Tanks[e.Tank];
                            view.Fired(_time);
                            // For Fired events, Amount carries the ShotKind of the shot.
                            _attackViews.NoteFired(e.Tank, (ShotKind)e.Amount);
                            // Aim is turned into world degrees by mirroring for a left-facing
                            // tank, e.g. aim 30 facing left gives 150, while the muzzle point
                            // below still takes the unmirrored aim.
                            int shotAim = shooter.Facing > 0 ? shooter.AimDegrees : 180 - shooter.AimDegrees;
                            _effects.Shot(view.Muzzle(shooter.AimDegrees), shotAim);
                            _kitFx?.Muzzle(KitOf(e.Tank), view.Muzzle(shooter.AimDegrees), shotAim);
                            // The designer's pop when a special fires
                            if (e.Amount == (int)ShotKind.Special
                                && shooter.Definition.Special.Effect != SpecialKind.None && !Replay)
                                _effects.Flash(view.Muzzle(shooter.AimDegrees),
                                    ClassFxView.Has("flash_pop") ? 20f : 60f,
                                    ClassColors.Of(shooter.Definition.Id) * new Color(1f, 1f, 1f, 0.6f), 0.4f);
                            if (!Attract)
                            {
                                // A healing-wave special swaps the shot sound for the heal sound
                                // at 0.9 volume.
                                bool heal = e.Amount == (int)ShotKind.Special
                                            && shooter.Definition.Special.Effect == SpecialKind.HealingWave;
                                // In Mayhem, shot sounds are throttled to one per 0.3 s of
                                // unscaled time at 0.45 volume so a salvo doesn't stack dozens of
                                // copies; unscaled time keeps the throttle independent of time
                                // scale.
                                if (!Mayhem) GameAudio.PlayAt(heal ? "heal" : "schot", view.Position, heal ? 0.9f : 1f);
                                else if (Time.unscaledTime - _lastSalvoSound > 0.3f)
                                {
                                    _lastSalvoSound = Time.unscaledTime;
                                    GameAudio.PlayAt("schot", view.Position, 0.45f);
                                }
                                // Firing sets the opladen loop to a level of 0.
                                GameAudio.Loop("opladen", 0f, 1f);
                            }
                        }
                        break;
                    case MatchEventKind.Explosion:
                        // Set before any branch, so heal bursts and liquid blasts also become the
                        // source point for later Damaged events in this tick.
                        _blast = FixConvert.ToVector2(e.Point);
                        // A negative Amount marks a healing burst, sized by its magnitude: -20
                        // gives a burst of 20, with no terrain carving, sound or fireball.
                        if (e.Amount < 0)
                            _effects.HealBurst(FixConvert.ToVector2(e.Point), -e.Amount, false);
                        else if (InLiquid(FixConvert.ToVector2(e.Point)) is bool inLiquid)
                        {
                            // When InLiquid yields a value, the blast gets a splash at the liquid
                            // surface and still carves terrain and breakables, but gets no
                            // fireball, impact art or explosion sound.
                            _effects.Splash(new Vector2(FixConvert.ToVector2(e.Point).x, WaterSurface), e.Amount, inLiquid);
                            _terrain.Blast(FixConvert.ToVector2(e.Point), e.Amount);
                            _breakables?.Blast(FixConvert.ToVector2(e.Point), e.Amount);
                        }
                        else
                        {
                            // A marked cluster colours the whole bloom with the
                            // kit's colour, and so does the shockwave's glow. An
                            // unmarked fragment keeps its class colour.
                            Color? marked = _kitFx?.FragmentTint(FixConvert.ToVector2(e.Point), 12f);
                            // A glow exists only for a marked fragment, and is the kit tint moved
                            // 30% toward white.
                            Color? glow = marked == null ? null : Color.Lerp(marked.Value, Color.white, 0.3f);
                            // Short-circuiting means the kit explosion is only tried for blasts of
                            // at least MinGuidePower or for marked fragments; quake is true only
                            // if the kit reports it handled one.
                            bool quake = (e.Amount >= MinGuidePower || marked != null)
                                && _kitFx != null && _kitFx.Explosion(
                                KitOf(e.Tank), FixConvert.ToVector2(e.Point), e.Amount, glow);
                            // Falls back to the shooter's class colour, or to null when the
                            // event's tank index is out of range, such as -1.
                            Color? shell = marked ?? (e.Tank < 0 || e.Tank >= _match.Tanks.Count ? null
                                : (Color?)ClassColors.Of(_match.Tanks[e.Tank].Definition.Id));
                            _effects.Explosion(FixConvert.ToVector2(e.Point), e.Amount, marked ?? shell, quake);
                            // Pilot impact art is chosen from the shooter's pilot and plays only
                            // for blasts of at least MinGuidePower.
                            if (e.Amount >= MinGuidePower)
                                _shotFx.Impact(ShotFxArt.Impact(PilotOf(e.Tank)?.Impact),
                                    FixConvert.ToVector2(e.Point), e.Amount);
                            // This runs before the carve below, so SurfaceColorAt samples the
                            // ground that is about to be removed; carving first would colour the
                            // debris from what lies behind it.
                            if (e.Amount > 0 && !_effects.Quiet)
                                _juice?.Impact(FixConvert.ToVector2(e.Point), e.Amount,
                                    _terrain.SurfaceColorAt(FixConvert.ToVector2(e.Point), e.Amount),
                                    _match.Terrain);
                            // A blast low to the water splashes it too
                            if (e.Amount > 0 && !_effects.Quiet && Liquid(out bool splashInLiquid)
                                && FixConvert.ToVector2(e.Point).y - WaterSurface < 1.5f * e.Amount)
                                _classFx?.Play("water_ripple", new Vector2(FixConvert.ToVector2(e.Point).x, WaterSurface),
                                    3f * e.Amount,
                                    splashInLiquid ? (Color)new Color32(255, 154, 46, 255) : Color.white, 32);
                            // The carve comes after every effect that reads the terrain at the
                            // blast point.
                            _terrain.Blast(FixConvert.ToVector2(e.Point), e.Amount);
                            _breakables?.Blast(FixConvert.ToVector2(e.Point), e.Amount);
                            // Blasts under 12 play the knal crackle, and larger ones play
                            // explosie, its volume rising with Amount and halved in Mayhem.
                            if (!Attract && e.Amount < 12)
                            {
                                // A burst of clusters crackles, not rolls: cap the
                                // total and start each one quieter as they pile up
                                if (_time - _crackleFrom > 0.25f) { _crackleFrom = _time; _crackles = 0; }
                                // Crackle volume is a random 0.14–0.22 divided by sqrt(max(1,
                                // n/4)) within a 0.25 s window. The first four are unscaled, the
                                // 8th is divided by about 1.41, and the 16th is halved.
                                _crackles++;
                                GameAudio.PlayAt("knal", FixConvert.ToVector2(e.Point),
                                    Random.Range(0.14f, 0.22f) / Mathf.Sqrt(Mathf.Max(1f, _crackles / 4f)));
                            }
                            else if (!Attract) GameAudio.PlayAt("explosie", FixConvert.ToVector2(e.Point),
                                Mathf.Clamp(0.4f + e.Amount / MinZoom, 0.4f, 1f)
                                * (Mayhem ? 0.5f : 1f));
                        }
                        // Outside Mayhem the camera heads to every explosion, liquid and healing
                        // ones included.
                        if (!Mayhem)
                            _cameraTarget = new Vector3(FixConvert.ToVector2(e.Point).x, FixConvert.ToVector2(e.Point).y, 0);
                        break;
                    case MatchEventKind.Skipped:
                        if (e.Tank >= 0 && e.Tank < _tankViews.Count)
                            _effects.Banner(_tankViews[e.Tank].Position, GameText.Get("hud.turn_skipped"),
                                BadgeKind.Skip, Color.white, "pill_skip", "skip", false);
                        break;
                    // A critical hit adds a stamp, a nudge and a fixed size-30 explosion on top of
                    // whatever Explosion event the match logs.
                    case MatchEventKind.CriticalHit:
                        Stamp("hawkeye_crit", FixConvert.ToVector2(e.Point), 2f);
                        _effects.Nudge(7f);
                        _effects.Explosion(FixConvert.ToVector2(e.Point), 30);
                        Impact(0.08f, 0.94f);
                        break;
                    case MatchEventKind.ClassFx:
                        ClassEffect(e);
                        break;
                    case MatchEventKind.Collapse:
                        if (!_effects.Quiet)
                        {
                            // Amount and Value are halved into an offset, e.g. Amount 40 and Value
                            // -20 give (20, -10); the sound plays at the point plus half that
                            // offset.
                            Vector2 to = new Vector2(e.Amount, e.Value) / 2f;
                            _juice?.Collapse(FixConvert.ToVector2(e.Point), to,
                                t => _terrain.ArtColorAt(t));
                            if (!GameSettings.ReduceShake) _effects.Nudge(4f);
                            if (!Attract) GameAudio.PlayAt("explosie",
                                FixConvert.ToVector2(e.Point) + to / 2f, 0.8f);
                        }
                        break;
                    case MatchEventKind.Damaged:
                        // The damage number shows even for zero damage; the hit reaction below
                        // runs only for positive amounts and may get a null _blast.
                        _effects.Damage(_tankViews[e.Tank].Position, e.Amount, e.Tank, e.Tank == _localTank);
                        if (e.Amount > 0) _damage?.Hit(_match.Tanks[e.Tank], _tankViews[e.Tank], _blast, e.Amount, _time);
                        // Hits of at least MegaNoLabels add an extra Impact.
                        if (e.Amount >= MegaNoLabels)
                            Impact(0.05f, 0.97f);
                        if (e.Tank == _localTank && e.Amount > 0 && !Attract)
                            _hurtFlashUntil = Time.unscaledTime + 0.25f;
                        // FriendlyFireLine gets Value minus one, so a Value of 0 arrives as -1.
                        if (e.Amount > 0) FriendlyFireLine(e.Tank, e.Value - 1);
                        if (Replay && _replayCounting) _replayDamage += e.Amount;
                        // The metal hit sound is throttled to one per 0.15 s of match time,
                        // however many tanks are hit together.
                        if (!Attract && _time - _lastMetal > 0.15f)
                        {
                            _lastMetal = _time;
                            GameAudio.PlayAt("inslag_tank", _tankViews[e.Tank].Position, 0.85f);
                        }
                        break;
                    case MatchEventKind.UniqueEffectTriggered:
                        {
                            // a unique effect gets its own plate and icon;
                            // anything else shows the shield plate
                            (string plate, string icon) = UniquePlates.TryGetValue((UniqueEffect)e.Amount, out var look)
                                ? look : ("plate_shield", "shield");
                            // The banner text key is "unique." followed by the enum member's name,
                            // and the plate and icon come from UniquePlates or the shield default.
                            _effects.Banner(_tankViews[e.Tank].Position,
                                GameText.Get("unique." + ((UniqueEffect)e.Amount)),
                                BadgeKind.Plate, Color.white, plate, icon, false);
                        }
                        break;
                    case MatchEventKind.SpecialEffect:
                    {
                        // An Amount of 102 is handled on its own as a quake with the explosion
                        // sound, before any cast to SpecialKind, and the break leaves the switch.
                        if (e.Amount == 102)
                        {
                            _effects.Quake(FixConvert.ToVector2(e.Point));
                            if (!Attract) GameAudio.PlayAt("explosie", FixConvert.ToVector2(e.Point));
                            break;
                        }
                        // The cast goes through byte, so only the low 8 bits of Amount pick the
                        // special.
                        SpecialKind special = (SpecialKind)(byte)e.Amount;
                        // The text key is the lower-cased enum name, e.g.
                        // "special.chainlightning".
                        string speakKey = "special." + special.ToString().ToLowerInvariant();
                        // Only Cluster moves the banner off the tank to the event point.
                        bool nearEnd = special == SpecialKind.Cluster;
                        if (special == SpecialKind.ChainLightning && e.Tank >= 0 && e.Tank < _tankViews.Count)
                        {
                            // The bolt runs from the event point to 12 units above the tank view.
                            _effects.Lightning(FixConvert.ToVector2(e.Point), _tankViews[e.Tank].Position + new Vector3(0, 12, 0));
                            if (!Attract) GameAudio.PlayAt("inslag_tank", _tankViews[e.Tank].Position, 0.6f);
                        }
                        else if (special == SpecialKind.HealingWave || special == SpecialKind.ShieldDome)
                        {
                            // The same special within half a second gets one stamp
                            if (_time - _lastSpecialBanner.Item2 > 0.5f || _lastSpecialBanner.Item1 != special)
                            {
                                // Recorded even when no stamp can be placed below, so repeats
                                // within 0.5 s stay suppressed.
                                _lastSpecialBanner = (special, _time);
                                // The stamp prefers the active tank when its index is valid, and
                                // otherwise falls back to the event's tank.
                                int over = _match.ActiveTank >= 0 && _match.ActiveTank < _tankViews.Count
                                    ? _match.ActiveTank : e.Tank;
                                if (over >= 0 && over < _tankViews.Count)
                                    Stamp(special == SpecialKind.HealingWave ? "heal_stamp" : "shield_stamp",
                                        Above(over), 1.35f);
                            }
                        }
                        else if (special == SpecialKind.KeenEye)
                        {
                            // Keen Eye stamps over the tank, or at the event point when the tank
                            // index is out of range.
                            Stamp("aim_stamp",
                                e.Tank >= 0 && e.Tank < _tankViews.Count
                                    ? Above(e.Tank) : FixConvert.ToVector2(e.Point), 1.35f);
                        }
                        else
                        {
                            // For specials other than lightning, heal, shield and Keen Eye, the
                            // banner anchors on the tank view, unless the special is Cluster or
                            // the index is out of range.
                            Vector3 banner = e.Tank >= 0 && e.Tank < _tankViews.Count && !nearEnd
                                ? _tankViews[e.Tank].Position
                                : (Vector3)FixConvert.ToVector2(e.Point);
                            if (special == SpecialKind.Cluster)
                            {
                                // The stamp rides 25 px above the burst
                                Stamp("cluster_stamp",
                                    FixConvert.ToVector2(e.Point) + new Vector2(0, 25), 1.35f);
                            }
                            else if (special == SpecialKind.Overpower)
                            {
                                // The stamp rides over the tank that fired
                                Stamp("power_stamp",
                                    e.Tank >= 0 && e.Tank < _tankViews.Count
                                        ? Above(e.Tank) : (Vector2)banner, 1.35f);
                            }
                            else _effects.Critical(banner,
                                GameText.Get(speakKey));
                        }
                        // Cluster also gets its burst and the knetter sound, apart from the stamp
                        // placed above.
                        if (special == SpecialKind.Cluster)
                        {
                            _effects.ClusterBurst(FixConvert.ToVector2(e.Point));
                            if (!Attract) GameAudio.PlayAt("knetter", FixConvert.ToVector2(e.Point));
                        }
                        // A healing wave also blooms 12 units above the casting tank, sized by
                        // MinZoom.
                        if (special == SpecialKind.HealingWave && e.Tank >= 0 && e.Tank < _tankViews.Count)
                            _effects.HealBurst(_tankViews[e.Tank].Position + new Vector3(0, 12, 0), MinZoom, true);
                        break;
                    }
                    case MatchEventKind.AbilityUsed:
                    {
                        // AbilityUsed indexes the views with no range check, so the event's tank
                        // must have a view.
                        Vector3 pos = _tankViews[e.Tank].Position;
                        AbilityKind ab = (AbilityKind)(byte)e.Amount;
                        _effects.Note(pos, GameText.Get("ability." + ab.ToString().ToLowerInvariant()),
                            new Color(0.55f, 0.9f, 1f));
                        if (ab == AbilityKind.Teleport)
                        {
                            // The teleport effect runs from the event point to the tank's center
                            // as the match now holds it.
                            _abilities.Teleport(FixConvert.ToVector2(e.Point),
                                FixConvert.ToVector2(_match.Tanks[e.Tank].Center));
                            if (!Attract) GameAudio.PlayAt("teleport", FixConvert.ToVector2(e.Point));
                        }
                        break;
                    }
                    case MatchEventKind.DomeBlocked:
                        _abilities.DomeHit(FixConvert.ToVector2(e.Point));
                        _effects.Note(_tankViews[e.Tank].Position, GameText.Get("hud.blocked"),
                            new Color(0.55f, 0.9f, 1f));
                        break;
                    case MatchEventKind.AntiAirLaunch:
                        // Amount packs a sign and a count: the magnitude minus one and whether it
                        // is positive are passed on, e.g. -3 gives 2 and false.
                        _abilities.Launch(FixConvert.ToVector2(e.Point), Mathf.Abs(e.Amount) - 1,
                            e.Amount > 0, _match, e.Tank);
                        if (!Attract) GameAudio.PlayAt("aa_launch", FixConvert.ToVector2(e.Point), 0.8f);
                        break;
                    case MatchEventKind.Intercepted:
                        _effects.Airburst(FixConvert.ToVector2(e.Point), 2.6f);
                        _effects.Note(FixConvert.ToVector2(e.Point), GameText.Get("hud.intercepted"),
                            new Color(1f, 0.82f, 0.2f));
                        if (!Attract) GameAudio.PlayAt("intercept", FixConvert.ToVector2(e.Point));
                        break;
                    case MatchEventKind.ItemUsed:
                        // Amount is the item: 1 (team repair) gets a burst and a sound; 0 (repair) the sound only.
                        if (e.Amount == 1) _effects.HealBurst(FixConvert.ToVector2(e.Point), MinZoom, false);
                        if (!Attract && (e.Amount == 1 || e.Amount == 0))
                            GameAudio.PlayAt("heal", FixConvert.ToVector2(e.Point), FlightZoomExtra);
                        break;
                    case MatchEventKind.Healed:
                        _effects.Heal(_tankViews[e.Tank].Position, e.Amount);
                        break;
                    case MatchEventKind.CratePicked:
                    {
                        // Amount is decoded in layers: 32 and up sets the sniper flag, the rest
                        // mod 32 sets the mystery flag when it is 16 or more, and mod 16 gives the
                        // crate. For example, 50 is a sniper catch, 50 % 32 = 18 comes from a
                        // Mystery box, and the crate kind is 2.
                        bool sniper = e.Amount >= 32;
                        int kindValue = e.Amount % 32;
                        bool fromMystery = kindValue >= 16;
                        var crate = (CrateKind)(byte)(kindValue % 16);
                        if (sniper && e.Tank == _localTank && !Replay && !Attract) Feat("crate_sniper");
                        // the announcement names what was caught -- the
                        // Mystery box names the card it drew
                        string what = GameText.Get("crate." + DropArt.Name(crate));
                        // The pickup effect shows the Mystery look when the card came from one,
                        // while the note names the card drawn.
                        PlayCratePickup(fromMystery ? CrateKind.Mystery : crate, FixConvert.ToVector2(e.Point));
                        if (e.Tank >= 0 && e.Tank < _tankViews.Count)
                            _effects.Note(_tankViews[e.Tank].Position,
                                fromMystery ? GameText.Get("crate.from_mystery", what) : what,
                                DropArt.Tint(crate));
                        if (!Attract) GameAudio.PlayAt("charm_rinkel", FixConvert.ToVector2(e.Point), 0.8f);
                        break;
                    }
                    case MatchEventKind.ShellInWater:
                        // A shell into water splashes only when Liquid reports a liquid, tinted by
                        // the flag it returns.
                        if (Liquid(out bool waterK))
                            _effects.Splash(new Vector2(FixConvert.ToVector2(e.Point).x, WaterSurface), e.Amount, waterK);
                        break;
                    case MatchEventKind.ShellInPool:
                        // a bloom of heat from the impact
                        _backdrop?.LavaSplash(FixConvert.ToVector2(e.Point));
                        _effects.Flash(FixConvert.ToVector2(e.Point), 10, new Color(1f, 0.55f, 0.15f, 0.8f), 0.25f);
                        // This sound is gated on InBackground rather than Attract.
                        if (!InBackground) GameAudio.PlayAt("knal", FixConvert.ToVector2(e.Point), 0.3f);
                        break;
                    case MatchEventKind.TurnStarted:
                        // The turn-start flourish is skipped in Attract and Mayhem and for
                        // out-of-range tanks.
                        if (!Attract && e.Tank >= 0 && e.Tank < _tankViews.Count && !Mayhem)
                            _juice?.TurnStarted(_tankViews[e.Tank].Position, e.Tank == _localTank,
                                Palette.Team(_match.Tanks[e.Tank].Team));
                        break;
                    case MatchEventKind.PlayerRespawned:
                        // A respawned tank gets its view rebuilt.
                        RebuildTankView(e.Tank);
                        break;
                    case MatchEventKind.TankDied:
                        // A quiet match lets the tank go at once
                        if (_effects.Quiet && e.Tank >= 0 && e.Tank < _tankViews.Count)
                        {
                            _tankViews[e.Tank].SkipDeath(_time);
                            break;
                        }
                        // Deaths are counted per match tick: a second death in the same tick makes
                        // the count 2, which calls Impact with the stronger 0.16, and a new tick
                        // restarts it at 1.
                        _deathsThisTick = _deathsTick == _match.Tick ? _deathsThisTick + 1 : 1;
                        _deathsTick = _match.Tick;
                        if (!Mayhem)
                        {
                            Impact(_deathsThisTick >= 2 ? 0.16f : 0.12f, 0.94f);
                            if (!GameSettings.ReduceShake) _effects.Nudge(5f);
                        }
                        if (Mayhem)
                        {
                            // The Mayhem death count restarts whenever the wave number changes.
                            if (_waveDeathsWave != _match.WaveNumber)
                            {
                                _waveDeathsWave = _match.WaveNumber;
                                _waveDeaths = 0;
                            }
                            // MinGuidePower serves here as the per-wave death count that grants
                            // the feat.
                            if (++_waveDeaths >= MinGuidePower) Feat("nice_knowing_you", true);
                            // Counts every tank whose KilledBy is the local tank, so the feat
                            // checks again on each later death once seven are reached.
                            if (_localTank >= 0 && _match.Tanks.Count(t => t.KilledBy == _localTank) >= 7)
                                Feat("serial_killer", true);
                        }
                        // The killing shot's own dying beat
                        ShotFxArt.Fx death = ShotFxArt.Kill(PilotOf(e.Tank)?.Kill);
                        // A kill effect with a sequence is handed to the tank view by id to play
                        // as part of its death; one without a sequence plays once at the tank's
                        // position.
                        if (!string.IsNullOrEmpty(death?.sequence))
                            _tankViews[e.Tank].KillEffect = death.id;
                        else if (death != null) _shotFx.Kill(death, _tankViews[e.Tank].Position);
                        // An Amount of 3 adds a size-24 splash at the liquid surface when Liquid
                        // reports one.
                        if (e.Amount == 3 && Liquid(out bool sinkInLiquid))
                            _effects.Splash(new Vector2(FixConvert.ToVector2(e.Point).x, WaterSurface), 24f, sinkInLiquid);
                        if (!Mayhem)
                        {
                            // The death focus holds for 7.9 s of match time (3.2 + 4.7).
                            _deathFocus = e.Tank;
                            _deathFocusUntil = _time + 3.2f + 4.7f;
                        }
                        if (!Attract && GameSettings.DeathChoir)
                            _choirs.Add((_time + 3.2f, _tankViews[e.Tank].Position));
                        break;
                }
            }
        }

        /// <summary>
        /// Draws the practice trajectory when Easy Aim is on, a practice power is set for this very
        /// turn, and the tank is alive. A preview shell is stepped through the real solver for up
        /// to 720 steps, with a small dot every fifth step and a large dot at the first impact.
        /// </summary>
        private void DrawPracticePath(TankState me)
        {
            int used = 0;
            if (EasyAim && _practicePower >= 0 && _practiceTurn == _match.TurnNumber
                && me != null && me.Alive)
            {
                // The preview uses the current shot, the local aim and _practicePower, and the
                // match's own terrain, hit circles and water level, so the dots follow the same
                // path the real shell would.
                Projectile shell = _match.PreviewShell(_localTank, _shot, _localAim, _practicePower);
                FixVec2 accel = _match.AccelerationFor(shell);
                for (int s = 1; s <= 720; s++)
                {
                    bool landing = BallisticsSolver.Step(ref shell, accel, _match.Terrain, _match.HitCircles,
                        _match.WaterLevelPixel).Kind != ImpactKind.None;
                    // Steps that neither land nor fall on a multiple of five place no dot.
                    if (!landing && s % 5 != 0) continue;
                    // The pool grows on demand, and dots are reused by index on later frames.
                    if (used >= _practiceDots.Count)
                        _practiceDots.Add(SpriteFactory.Create("PracticeDot", _world, SpriteFactory.Circle, Color.white, 41));
                    var dot = _practiceDots[used++];
                    dot.enabled = true;
                    dot.transform.position = new Vector3(FixConvert.ToVector2(shell.Position).x, FixConvert.ToVector2(shell.Position).y, 0);
                    dot.transform.localScale = Vector3.one * (landing ? 8f : 2.6f);
                    dot.color = landing ? new Color(0.25f, 0.65f, 1f, 0.95f) : new Color(0.55f, 0.85f, 1f, 0.9f);
                    // Drawing stops at the landing dot; a path that doesn't land within 720 steps
                    // ends without one.
                    if (landing) break;
                }
            }
            // Also hides every dot when the path isn't shown, because used stays 0.
            for (int i = used; i < _practiceDots.Count; i++) _practiceDots[i].enabled = false;
        }

        /// <summary>
        /// Places one bullet sprite and one glow sprite per live projectile by index, unless the
        /// attack art handles shells. The two pools grow together, so _bullets[i] and
        /// _shellGlows[i] always pair.
        /// </summary>
        private void UpdateBullets()
        {
            if (AttackArtReady)
            {
                _attackViews.UpdateShells(_match, _time, Time.deltaTime);
                return;
            }
            // Procedural shells only without the shipped attack art
            BrulArt.Effects brul = BrulArt.Fx;
            for (int i = 0; i < _match.Projectiles.Count; i++)
            {
                // Without the brul shell art, placement stops at once.
                if (brul == null || brul.kogel == null) break;
                if (i >= _bullets.Count)
                {
                    // The pivot comes from kogel_pivot01 only when it holds exactly two numbers,
                    // and otherwise defaults to the centre.
                    Vector2 kPivot = brul.kogel_pivot01 != null && brul.kogel_pivot01.Length == 2
                        ? new Vector2(brul.kogel_pivot01[0], brul.kogel_pivot01[1])
                        : new Vector2(0.5f, 0.5f);
                    _shellGlows.Add(SpriteFactory.Create("ShellGlow", _world, SpriteFactory.Circle, new Color(1f, 0.6f, 0.15f, 0.45f), 25));
                    _bullets.Add(SpriteFactory.Create("Bullet", _world, BrulArt.Sprite(brul.kogel, kPivot), Color.white, 26));
                }
                Projectile p = _match.Projectiles[i];
                Vector2 vel = FixConvert.ToVector2(p.Velocity);
                Vector2 pos = FixConvert.ToVector2(p.Position);
                // Near-zero velocity falls back to facing right, so the flame offset never divides
                // by a zero length.
                Vector2 heading = vel.sqrMagnitude > 0.0001f ? vel.normalized : Vector2.right;
                _bullets[i].enabled = true;
                _bullets[i].transform.position = new Vector3(pos.x, pos.y, 0);
                // Rotation follows the velocity angle, e.g. a velocity of (0, 5) gives 90°.
                _bullets[i].transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(vel.y, vel.x) * Mathf.Rad2Deg);
                _bullets[i].transform.localScale = Vector3.one * ShellScale;
                SpriteRenderer glow = _shellGlows[i];
                glow.enabled = true;
                // A glow whose owner index is out of range keeps the colour it had before.
                if (p.OwnerTank >= 0 && p.OwnerTank < _match.Tanks.Count)
                {
                    // the focused salvo is the only one at full colour --
                    // the rest dims
                    bool strong = !Mayhem || p.OwnerTank == FocusTank;
                    Color gc = Mayhem ? MayhemColor(p.OwnerTank)
                        : ClassColors.Of(_match.Tanks[p.OwnerTank].Definition.Id);
                    // Alpha is 0.5 in normal play, 0.75 for the focused tank in Mayhem, and 0.2
                    // for every other Mayhem owner.
                    glow.color = new Color(gc.r, gc.g, gc.b, strong ? (Mayhem ? 0.75f : 0.5f) : 0.2f);
                }
                glow.transform.position = _bullets[i].transform.position;
                float g = Mayhem && p.OwnerTank == FocusTank ? 1.6f : 1f;
                // The glow pulses with a sine of time, offset by index so shells don't pulse in
                // step.
                glow.transform.localScale = Vector3.one * (ShellGlowSize * g + Mathf.Sin(_time * 30f + i) * ImpactHold);
                // The carry is added once per projectile, not once per frame. At 60 fps with one
                // shell it reaches 1.0, spawns two flames, and is then floored back to 0 below;
                // once the carry reaches 1, every later projectile in the same frame also spawns
                // two.
                _flameCarry += Time.deltaTime * 60f;
                if (_flameCarry >= 1f)
                    for (int f = 0; f < 2; f++)
                        _effects.Flame(pos - heading * Random.Range(2f, 6f), 6f);
            }
            // Only the whole part is removed, so the fraction carries into the next frame.
            if (_flameCarry >= 1f) _flameCarry -= Mathf.Floor(_flameCarry);
            for (int i = _match.Projectiles.Count; i < _bullets.Count; i++)
                { _bullets[i].enabled = false; _shellGlows[i].enabled = false; }
        }

        private void UpdateAimArc()
        {
            bool playable = !Attract && _localTank >= 0 && !_autoplay
                            && _match.Phase == MatchPhase.Aiming && _match.IsTurnOf(_localTank);
            TankState me = playable ? _match.Tanks[_localTank] : null;
            // The arc shows only on the local player's own aiming turn, for a live and grounded
            // tank, and never in Attract or autoplay.
            if (me == null || !me.Alive || !me.Grounded) { _aimArc.Hide(); return; }
            TankView view = _tankViews[_localTank];
            float tilt = view.Tilt; // match sin->visual space so the arc meets the round
            // Same mirroring as the shot, plus the tank's tilt: facing left with tilt 10 and aim
            // 30 gives 10 + 180 - 30 = 160.
            float World(int aim) => me.Facing > 0 ? tilt + aim : tilt + 180f - aim;
            // The pivot sits 10 units above the tank in its tilted frame.
            Vector2 pivot = (Vector2)view.Position + (Vector2)(Quaternion.Euler(0, 0, tilt) * new Vector3(0, 10, 0));
            // The arc spans the tank's angle limits at radius 34, with an extra marker at _shotAim
            // only when it is not negative.
            _aimArc.Show(pivot, 34f,
                World(me.Definition.MinAngle), World(me.Definition.MaxAngle),
                World(_localAim), tilt, _shotAim >= 0 ? World(_shotAim) : (float?)null);
        }

        /// <summary>
        /// Runs the engine, tread and turret loops for the active tank, and does nothing in Attract
        /// or when no tank is active.
        /// </summary>
        private void UpdateLoops(float dt)
        {
            if (Attract || _match.ActiveTank < 0) return;
            TankState t = _match.Tanks[_match.ActiveTank];
            float engineTarget = t.MoveDirection != 0 && t.Grounded ? 1f : 0f;
            // The engine level ramps up at 6 per second and down at 2.5, so 0 to 1 takes about
            // 0.17 s and the fade takes 0.4 s.
            _engine = Mathf.MoveTowards(_engine, engineTarget, dt * (engineTarget > _engine ? 6f : 2.5f));
            // Both movement loops are scaled by the audio distance factor for the active tank's
            // view.
            float od = GameAudio.Distance(_tankViews[_match.ActiveTank].Position);
            GameAudio.Loop("motor_loop", 0.45f * _engine * od, Mathf.Lerp(0.95f, ImpactHold, _engine));
            // The rups loop follows the movement target directly, with no ramp.
            GameAudio.Loop("rups_loop", 0.5f * engineTarget * od, Mathf.Lerp(0.9f, 1.1f, engineTarget));
            // a step of the turret is a short click, gone on release
            if (_localTank >= 0 && (_localAim != _lastAim))
            {
                // While _lastAim is negative, the first aim change only records the aim and plays
                // no click.
                if (_lastAim >= 0) _aimSoundUntil = _time + 0.12f;
                _lastAim = _localAim;
            }
            // A click lasts 0.12 s; otherwise a nearby aim level in _otherAimNear plays at 0.32 of
            // that level.
            GameAudio.Loop("richten_loop", _time < _aimSoundUntil ? 0.4f
                : _otherAimNear > 0 ? 0.32f * _otherAimNear : 0f, 1f);
            // Cleared after each use, so the loop falls silent unless the level is set again
            // before the next update.
            _otherAimNear = 0f; // the next fixed step refreshes it
        }
    }
}
