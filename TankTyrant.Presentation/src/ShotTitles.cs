using System;
using System.Collections.Generic;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Math;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Judges one shot at a time — the player's and every bot's. A shot is "yours" from the
    /// moment you fire until an event closes it: every hit, kill and self-hit before then
    /// joins that shot, and the summary fires only when the shot itself has ended.
    /// </summary>
    public sealed class ShotTitles
    {
        public const int HighAngle = 70;
        public const int LongShotUnits = 450;
        public const int GreatShotDamage = 300;
        /// <summary>A whiff this close gets its own line: you missed, but the shell did
        /// land next to them.</summary>
        public const float NearMissUnits = 14f;
        public const int StrongWind = 12;

        // A shot still open at match end (the round ended mid-tracer) is lost — there is no
        // shot left to judge and no one left to show it to.

        private sealed class Shot
        {
            /// <summary>
            /// Tank index into match.Tanks.
            /// </summary>
            public int Shooter;
            public int Aim;
            public float ShooterX;
            public int Damage;
            public int Kills;
            public bool Bungee;
            public bool Back, Far;
            public int SelfDamage;
            public bool WindAgainst;
            public bool Comeback, Revenge, Shutdown, Clutch;
            public Vector2 Point;
            /// <summary>
            /// Closest enemy edge distance left by any blast of this shot; stays at MaxValue when
            /// none landed.
            /// </summary>
            public float Gap = float.MaxValue;
        }

        public string Key { get; private set; }
        public int Shooter { get; private set; } = -1;
        public float ShownAt { get; private set; } = -100f;
        private Shot _shot;
        private bool _firstBloodDone;

        /// <summary>
        /// What the body line needs about a finished shot: who fired, the title key, and
        /// the facts a player actually saw happen.
        /// </summary>
        public sealed class ShotSummary
        {
            public int Shooter;
            public string Key;
            public int Damage, Kills;
            public bool Far, Back, Bungee, HighAngle, WindAgainst, FirstBlood;
            public int SelfDamage;
            public bool Comeback, Revenge, Shutdown, Clutch;
            /// <summary>No hit, but the shell did land this close — the line to speak reads
            /// this rather than calling a whiff a miss. Such a shot raises no Key.</summary>
            public bool NearMiss;
            public Vector2 Point;
        }

        /// <summary>Fires with the finished shot, whichever title it ended on.</summary>
        public Action<ShotSummary> ShotDone;

        /// <summary>
        /// Events must arrive in sim order: Fired opens the shot, and hits, blasts and kills are
        /// credited to whichever shot is still open.
        /// </summary>
        public void Handle(Match match, MatchEvent e, float time)
        {
            switch (e.Kind)
            {
                case MatchEventKind.Fired:
                    // A tank's next shot opens a fresh judgement (a shell can straggle past
                    // its own respawn — that later hit still counts as the same shot).
                    if (_shot == null || _shot.Shooter != e.Tank)
                    {
                        // Closes the previous tank's shot first, so its summary fires before the
                        // new one opens.
                        Finish(time);
                        var shooter = match.Tanks[e.Tank];
                        // x part of the unit wind vector; with strong wind and a sign against the
                        // shooter's facing beyond -0.3, the shot counts as into the wind.
                        float windX = FixConvert.ToFloat(FixVec2.FromAngle(match.WindDirection, Fix64.One).X);
                        _shot = new Shot
                        {
                            Shooter = e.Tank,
                            Aim = shooter.AimDegrees,
                            ShooterX = FixConvert.ToFloat(shooter.Position.X),
                            WindAgainst = match.WindStrength >= StrongWind && windX * shooter.Facing < -0.3f,
                        };
                    }
                    break;
                case MatchEventKind.Damaged:
                    // Anyone on the shooter's team counts as self-damage, teammates included.
                    if (_shot != null && e.Tank >= 0 && !IsEnemy(match, e.Tank))
                        _shot.SelfDamage += e.Amount;  // your own shell caught you
                    if (_shot != null && e.Tank >= 0 && IsEnemy(match, e.Tank))
                    {
                        _shot.Damage += e.Amount;
                        var target = match.Tanks[e.Tank];
                        float dx = _shot.ShooterX - FixConvert.ToFloat(target.Position.X);
                        // The hit came from behind when the shooter lies on the side opposite the
                        // target's facing.
                        if (dx * target.Facing < 0f) _shot.Back = true;
                        if (Mathf.Abs(dx) >= LongShotUnits) _shot.Far = true;
                    }
                    break;
                case MatchEventKind.Explosion:
                    // Amount is used as the blast radius; a zero-radius blast cannot make a near
                    // miss.
                    if (_shot != null && e.Amount > 0)
                    {
                        var at = FixConvert.ToVector2(e.Point);
                        foreach (var t in match.Tanks)
                        {
                            // Only living enemies count for a near miss.
                            if (!t.Alive || t.Team == match.Tanks[_shot.Shooter].Team) continue;
                            float gap = (FixConvert.ToVector2(t.Center) - at).magnitude
                                        - e.Amount - 12f;  // blast radius minus tank half-size
                            // The gap can be negative when the blast reached the tank; the
                            // smallest gap and its point are kept.
                            if (gap < _shot.Gap) { _shot.Gap = gap; _shot.Point = at; }
                        }
                    }
                    break;
                case MatchEventKind.TankDied:
                    if (_shot != null && e.Tank >= 0 && IsEnemy(match, e.Tank))
                    {
                        _shot.Kills++;
                        // A kill code of 2 or 3 marks the bungee titles.
                        if (e.Amount == 2 || e.Amount == 3)  // the inlined bungee codes
                            _shot.Bungee = true;
                        var killer = match.Tanks[_shot.Shooter];
                        int victim = e.Tank;
                        // Comeback: the killer was nearly down before this kill.
                        if (killer.Alive && killer.Hp * 4 < killer.MaxHp)
                            _shot.Comeback = true;
                        // Shutdown: the victim had scored two kills of its own.
                        if (_killsBy.TryGetValue(victim, out int had) && had >= 2)
                            _shot.Shutdown = true;
                        // Revenge: the victim was the last to kill a teammate of the killer.
                        foreach (var pair in _killerOf)
                            if (pair.Value == victim && pair.Key != killer.Index
                                && match.Tanks[pair.Key].Team == killer.Team)
                                _shot.Revenge = true;
                        // Clutch: the killer is the last one alive on its team, in a match of more than two.
                        int alive = 0;
                        foreach (var t in match.Tanks)
                            if (t.Alive && t.Team == killer.Team) alive++;
                        // Tanks.Count includes every tank, so a one-on-one never scores a clutch.
                        if (alive == 1 && killer.Alive && match.Tanks.Count > 2)
                            _shot.Clutch = true;
                    }
                    // Bookkeeping feeds the streak checks: who killed whom, and each tank's
                    // own kill count so far.
                    if (e.Tank >= 0 && e.Tank < match.Tanks.Count)
                    {
                        // This runs for every kill, even without an open shot, so streak counts
                        // stay right when no shot is being judged.
                        int killerIdx = match.Tanks[e.Tank].LastHitBy;
                        // Team kills are left out of both tallies.
                        if (killerIdx >= 0 && killerIdx < match.Tanks.Count
                            && match.Tanks[killerIdx].Team != match.Tanks[e.Tank].Team)
                        {
                            _killerOf[e.Tank] = killerIdx;
                            // Counts grow for the whole match and are never reset here.
                            _killsBy[killerIdx] = _killsBy.TryGetValue(killerIdx, out int had) ? had + 1 : 1;
                        }
                    }
                    break;
                case MatchEventKind.TurnStarted:
                    // A new turn ends the shot, so blasts after a turn change never join it.
                    Finish(time);
                    break;
            }
        }

        private bool IsEnemy(Match match, int tank)
        {
            return match.Tanks[tank].Team != match.Tanks[_shot.Shooter].Team;
        }

        /// <summary>
        /// Whoever kills a victim is kept here for as long as the match runs — so once a
        /// tank has two kills behind it, whichever enemy finally drops it is on a shutdown.
        /// </summary>
        private readonly Dictionary<int, int> _killsBy = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _killerOf = new Dictionary<int, int>();

        private void Finish(float time)
        {
            var shot = _shot;
            _shot = null;
            if (shot == null) return;
            // A shot with no enemy damage and no kill raises no Key and leaves the shown title
            // alone.
            if (shot.Damage <= 0 && shot.Kills == 0)
            {
                ShotDone?.Invoke(new ShotSummary
                {
                    Shooter = shot.Shooter,
                    SelfDamage = shot.SelfDamage, NearMiss = shot.Gap < NearMissUnits, Point = shot.Point,
                });
                return;
            }
            // First blood goes only to the first shot of the match with a kill; later kills never
            // raise it.
            bool firstBlood = shot.Kills > 0 && !_firstBloodDone;
            if (firstBlood) _firstBloodDone = true;
            // Order is priority: a double kill beats first blood, which beats every streak title,
            // and so on down to good_shot.
            Key = shot.Kills >= 2 ? "double_kill" : firstBlood ? "first_blood"
                : shot.Shutdown ? "shutdown" : shot.Clutch ? "clutch" : shot.Revenge ? "revenge"
                : shot.Comeback ? "comeback" : shot.Bungee ? "bungee"
                : shot.Kills == 1 ? "excellent" : shot.Aim >= HighAngle ? "high_angle"
                : shot.Back ? "back_shot" : shot.Far ? "long_shot"
                : shot.Damage >= GreatShotDamage ? "great_shot" : "good_shot";
            Shooter = shot.Shooter;
            ShownAt = time;
            ShotDone?.Invoke(new ShotSummary
            {
                Shooter = shot.Shooter, Key = Key, Damage = shot.Damage, Kills = shot.Kills, SelfDamage = shot.SelfDamage,
                Far = shot.Far, Back = shot.Back, Bungee = shot.Bungee,
                HighAngle = shot.Aim >= HighAngle, WindAgainst = shot.WindAgainst, FirstBlood = firstBlood,
                Comeback = shot.Comeback, Revenge = shot.Revenge, Shutdown = shot.Shutdown, Clutch = shot.Clutch,
            });
            GameAudio.PlayMatch("charm_rinkel", Key == "good_shot" ? 0.5f : 0.9f);
        }

        /// <summary>Tests inject a title in the same shape the sim produces.</summary>
        internal void ShowForShots(string key, int shooter, float time)
        {
            Key = key;
            Shooter = shooter;
            ShownAt = time;
        }

        public void Draw(float w, float time, string shooterName, Color teamColor)
        {
            float age = time - ShownAt;
            // Each title shows for two seconds; with no Key nothing is drawn.
            if (Key == null || age > 2f) return;
            // Pop: the text starts 35% larger and eases to normal size over the first 0.18 s.
            float pop = 1f + 0.35f * Mathf.Clamp01(0.18f - age) / 0.18f;
            // Alpha stays 1 until 1.6 s, then fades out over the last 0.4 s.
            float alpha = Mathf.Clamp01((2f - age) / 0.4f);
            var prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            bool big = Key == "double_kill" || Key == "bungee" || Key == "excellent"
                    || Key == "first_blood" || Key == "shutdown" || Key == "clutch"
                    || Key == "revenge" || Key == "comeback";
            var gold = big
                ? new Color(1f, 0.84f, 0.29f)
                : Key == "good_shot" ? Color.white : new Color(0.55f, 0.9f, 1f);
            // The font size grows with pop: a big title starts at 78 and settles at 58.
            UiKit.Text(new Rect(0f, 196f, w, 70f), GameText.Get("title." + Key),
                       Mathf.RoundToInt((big ? 58 : 44) * pop), TextAnchor.MiddleCenter, gold, 3f);
            UiKit.Text(new Rect(0f, 262f, w, 26f), shooterName, 18, TextAnchor.MiddleCenter,
                       teamColor, 1.5f, UiKit.Body);
            GUI.color = prev;
        }
    }
}
