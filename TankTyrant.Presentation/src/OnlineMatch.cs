using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TankTyrant.Meta;
using TankTyrant.Sim;
using TankTyrant.Sim.Stats;
using TankTyrant.Sim.Match;

namespace TankTyrant.Presentation.Game
{
    public static class OnlineMatch
    {
        public const string Coop = "coop", Teams = "teams", Pvp = "pvp";
        public const string Mayhem = "mayhem";

        public const int PvpMinParty = 2;
        public const int PvpMaxParty = 5;
        public const int MaxTeamSize = 5;
        public const int MinTeamSize = 2;

        public const string MayhemMode = "mayhem";

        [Serializable]
        public sealed class Slot
        {
            public string tankId;
            public int tankLevel;
            public int[] stats;
            public int uniqueEffects;
            public NetPilot pilot;
            public bool busy; // in a game already
            public bool ready;
            public string version;
        }

        /// <summary>Everything about a pilot that travels over the wire: the name, the tag, the look and the
        /// cosmetics shown on every screen</summary>
        [Serializable]
        public sealed class NetPilot
        {
            public string name;
            public string clanTag;
            public int pilotNumber;
            public int classLevel;
            public int gearScore;
            public int tankRank;
            public int[] kitsFilled;
            public int[] kitsSockets;
            public int[] itemScores;
            public string[] items;
            public AvatarLook look;
            public int rank;       // 1-10
            public int rankMode;
            public string[] flags;
            public string[] stickers;
            public string deck;
            public string pet; public string hullPaint; public string barrelPaint;
            public bool incognito;
            public string trail, impact, kill, projectile, sign;
            public bool human;
            public bool legend;
            public string honour;

            public static NetPilot Of(PilotInfo p)
            {
                return new NetPilot
                {
                    name = p.Name, clanTag = p.ClanTag ?? "",
                    pilotNumber = p.PilotNumber, classLevel = p.ClassLevel,
                    gearScore = p.GearScore, tankRank = p.TankRank,
                    kitsFilled = p.Kits.Select(k => k.Item1).ToArray(),
                    kitsSockets = p.Kits.Select(k => k.Item2).ToArray(),
                    itemScores = p.ItemScores, items = p.Items.Select(i => i ?? "").ToArray(),
                    look = p.Look, rank = p.Rank, rankMode = (int)p.RankMode,
                    flags = p.Flags.Select(f => f ?? "").ToArray(),
                    stickers = p.Stickers.Select(f => f ?? "").ToArray(),
                    deck = p.Deck, pet = p.Pet, hullPaint = p.HullPaint, barrelPaint = p.BarrelPaint,
                    incognito = p.Incognito,
                    trail = p.Trail, impact = p.Impact, kill = p.Kill, projectile = p.Projectile, sign = p.Sign,
                    human = p.Human, legend = p.Legend, honour = p.Honour ?? ""
                };
            }

            public PilotInfo ToPilot()
            {
                var p = new PilotInfo
                {
                    Name = name, ClanTag = clanTag ?? "", PilotNumber = pilotNumber,
                    ClassLevel = Mathf.Clamp(classLevel, 0, 100),
                    GearScore = Mathf.Max(1, gearScore), TankRank = Mathf.Max(1, tankRank),
                    Look = look, Rank = Mathf.Clamp(rank, 1, 10),
                    RankMode = (RankMode)Mathf.Clamp(rankMode, 0, 2),
                    Deck = deck ?? "", Pet = pet ?? "", HullPaint = hullPaint ?? "",
                    BarrelPaint = barrelPaint ?? "", Incognito = incognito,
                    Trail = trail ?? "", Impact = impact ?? "", Kill = kill ?? "",
                    Projectile = projectile ?? "", Sign = sign ?? "", Human = human, Legend = legend, Honour = honour ?? ""
                };
                if (incognito)
                {
                    p.Name = GameText.Get("streamer.host_alias");
                    p.ClanTag = "";
                }
                for (int i = 0; i < 18; i++)
                {
                    p.Kits[i] = (At(kitsFilled, i), At(kitsSockets, i));
                    p.ItemScores[i] = At(itemScores, i);
                    p.Items[i] = items != null && i < items.Length && items[i] != "" ? items[i] : null;
                }
                for (int f = 0; f < p.Flags.Length; f++)
                    p.Flags[f] = flags != null && f < flags.Length && flags[f] != "" ? flags[f] : null;
                for (int f = 0; f < p.Stickers.Length; f++)
                    p.Stickers[f] = stickers != null && f < stickers.Length && stickers[f] != "" ? stickers[f] : null;
                return p;
            }
            static int At(int[] a, int i) { return a != null && i < a.Length ? a[i] : 0; }
        }

        /// <summary>The teams the leader picked before readying up</summary>
        [Serializable]
        public sealed class Setup
        {
            public string mode = Coop;
            public int teamSize = 3;
            public int difficulty = 1;
            public string map = "";     // "" lets the seed choose
            public List<string> teamB = new List<string>(); // member ids on team 2; everyone else is team 1
        }

        /// <summary>One tank in the match. Named player or fully synthetic bot</summary>
        [Serializable]
        public sealed class NetPlayer
        {
            public string owner;  // player id, or "" for a bot
            public string almost; // set when an OFFLINE peer asked for this human seat
            public string name;
            public int team;
            public string tankId;
            public int botSkill;
            public int[] stats;
            public int uniqueEffects;
            public NetPilot pilot;
            public int pilotSeed; // synthetic bots, so all clients decorate them the same
            public int botTarget;
            public bool incognito;
        }

        [Serializable]
        public sealed class Settings
        {
            public string version;
            public string seed;
            public bool noCrates;
            public string mapId;
            public bool randomMap;
            public string mode;
            public bool mega;
            public int teamSize;
            public int difficulty;
            public string host;
            public List<NetPlayer> players = new List<NetPlayer>();
        }

        /// <summary>Your own slot: the current tank, its resolved loadout stats and your pilot</summary>
        public static Slot MySlot(PlayerProfile profile)
        {
            var tank = profile.Current;
            var loadout = LoadoutCalculator.Compute(profile, tank, Medals.CombatBonus(profile, false));
            return new Slot
            {
                tankId = tank.TankId, tankLevel = tank.Level,
                stats = ToArray(loadout.Stats),
                pilot = NetPilot.Of(PilotInfo.Of(profile)),
                version = GameVersion.Full
            };
        }

        public static int[] ToArray(StatBlock stats)
        {
            var a = new int[StatBlock.Count];
            for (int i = 0; i < a.Length; i++) a[i] = stats[(StatId)i];
            return a;
        }

        public static StatBlock FromArray(int[] a)
        {
            var s = new StatBlock();
            for (int i = 0; a != null && i < a.Length && i < StatBlock.Count; i++) s[(StatId)i] = a[i];
            return s;
        }

        /// <summary>the leader assembles everyone's slots into the shared settings.</summary>
        public static Settings Build(OnlineHub.PartyState party, Setup setup, int[] botSkills,
                                     int[] botShares, List<OnlineHub.RosterEntry> almost = null)
        {
            almost = almost ?? new List<OnlineHub.RosterEntry>();
            ulong seed = (ulong)DateTime.UtcNow.Ticks;
            var s = new Settings { version = GameVersion.Full, seed = seed.ToString(),
                                   mode = setup.mode, difficulty = setup.difficulty, host = party.leader };
            // no map picked leaves the choice to the seed, so every client picks the same one without being
            // told (Pvp is always random)
            string asked = setup.mode != Pvp && MapKit.Has(setup.map) ? setup.map : null;
            s.mapId = asked ?? MapKit.Pick(seed);
            s.randomMap = asked == null;

            var humans = party.members.Where(m => !string.IsNullOrEmpty(m.slot))
                                      .Select(m => (m, slot: JsonUtility.FromJson<Slot>(m.slot))).ToList();
            // the team size is never smaller than the biggest side of humans
            var teamOf = new Dictionary<string, int>();
            foreach (var (m, _) in humans) teamOf[m.playerId] = setup.mode == Coop ? 0 : (setup.teamB.Contains(m.playerId) ? 1 : 0);
            int biggest = Enumerable.Range(0, 2)
                .Max(t => teamOf.Values.Count(v => v == t));
            s.teamSize = Mathf.Clamp(Mathf.Max(setup.teamSize, biggest), MinTeamSize,
                                     setup.mode == Pvp ? 8 : MaxTeamSize);

            var pool = BotNames.Ordered(seed, GameServer.FriendNames, party.members.Select(m => m.name).ToList());
            int bot = 0;
            var bots = humans.Select(h => (h.m, h.slot, team: teamOf[h.m.playerId])).ToList();
            foreach (var (i, synthetic) in BotRoster.Online(seed, setup.mode, setup.difficulty, s.teamSize,
                bots.Select(h => new BotRoster.Human { Team = h.team, Stats = h.slot.stats,
                    GearScore = h.slot.pilot?.gearScore ?? 1, TankRank = Mathf.Max(1, h.slot.tankLevel) }).ToList()))
            {
                if (synthetic == null)
                {
                    var (m, slot, team) = bots[i];
                    s.players.Add(new NetPlayer { owner = m.playerId, name = m.name, team = team,
                        tankId = slot.tankId, stats = slot.stats, uniqueEffects = slot.uniqueEffects, pilot = slot.pilot });
                }
                else s.players.Add(BotPlayer(synthetic, pool[bot++ % pool.Count], setup.difficulty));
            }
            // bot seats on a team take the name and skill of the players who are still offline
            for (int team = 0; team < 2; team++)
            {
                var empty = s.players.Where(p => p.team == team && string.IsNullOrEmpty(p.owner)).ToList();
                var wanting = almost.Where(a => a.team == team).ToList();
                for (int i = 0; i < empty.Count && i < wanting.Count; i++)
                {
                    empty[i].almost = wanting[i].playerId;
                    empty[i].name = wanting[i].name;
                    empty[i].botSkill = Mathf.Clamp(60 + wanting[i].skill * 35 / 90, 60, 95);
                    if (empty[i].pilot != null) { empty[i].pilot.name = wanting[i].name; empty[i].pilot.human = true; }
                }
            }
            return s;
        }

        /// <summary>One synthetic fighter from the solo bot roster, in the online pilot shape every client
        /// already decorates.</summary>
        public static NetPlayer BotPlayer(BotRoster.Bot bot, string name, int difficulty)
        {
            return new NetPlayer
            {
                owner = "", name = name, team = bot.Team, tankId = bot.TankId,
                botSkill = bot.BotSkill, stats = bot.Stats, pilotSeed = bot.PilotSeed, botTarget = bot.Target,
                pilot = NetPilot.Of(PilotInfo.Bot(bot.PilotSeed, bot.Target, bot.TankRank, difficulty))
            };
        }

        /// <summary>PvP settings from the matchmaking roster, built through the same path as a party</summary>
        public static Settings BuildPvp(string host, int teamSize, List<OnlineHub.RosterEntry> roster,
                                        int[] botSkills, int[] botShares)
        {
            var party = new OnlineHub.PartyState { id = Pvp, leader = host };
            foreach (var r in roster.Where(r => !r.almost))
                party.members.Add(new OnlineHub.PartyMember { playerId = r.playerId, name = r.name, slot = r.slot });
            var setup = new Setup { mode = Pvp, teamSize = teamSize, difficulty = 2,
                teamB = roster.Where(r => r.team == 1 && !r.almost).Select(r => r.playerId).ToList() };
            var s = Build(party, setup, botSkills, botShares, roster.Where(r => r.almost).ToList());
            foreach (var p in s.players) p.incognito = roster.Any(r => r.incognito && r.playerId == p.owner);
            return s;
        }

        public static bool HasHumanOpponent(Settings s, int myTeam)
        {
            return s != null && s.players.Any(p =>
                (!string.IsNullOrEmpty(p.owner) || !string.IsNullOrEmpty(p.almost)) && p.team != myTeam);
        }

        /// <summary>the simulation's settings for these online settings, as seen by <paramref name="me"/></summary>
        public static MatchSettings ToMatchSettings(Settings s, string me = null)
        {
            var settings = new MatchSettings { Seed = ulong.Parse(s.seed), NoCrates = s.noCrates };
            if (!string.IsNullOrEmpty(s.mapId))
            {
                MapKit map = MapKit.Load(s.mapId);
                if (map != null)
                {
                    settings.Map.Mask = map.Mask;
                    settings.Map.PoolMask = map.Pools;
                    settings.Map.MapId = map.Id;
                    settings.Map.StartWater = map.Settings.simWater;
                }
            }
            var slots = s.players.Select(p => new PlayerSlot
            {
                Team = p.team, TankId = p.tankId, IsBot = string.IsNullOrEmpty(p.owner), BotSkill = p.botSkill,
                Name = Incognito.Display(p.name ?? "", p.incognito, p.owner == me,
                                         GameText.Get("streamer.host_alias"), GameText.Get("hud.you")),
                Stats = FromArray(p.stats), UniqueEffects = (UniqueEffect)p.uniqueEffects
            }).ToList();
            if (s.mode == Mayhem)
            {
                if (!s.mega) return MayhemRules.CreateSettings(settings.Seed, slots);
                return MayhemRules.CreateMegaSettings(settings.Seed, slots);
            }
            settings.Players.AddRange(slots);
            return settings;
        }
    }

    /// <summary>
    /// One fixed-tick match over the wire. Each client simulates every tank; it owns the controls for tanks
    /// it plays, or for the whole match when it is the round's clock. Ownership changes are timestamped
    /// events, so mid-match joins, drops and returns all happen between the same two ticks everywhere.
    /// </summary>
    public sealed class LockstepLink
    {
        readonly string[] _owner; // tank -> player id, "" for a bot
        readonly Dictionary<string, int> _upTo = new Dictionary<string, int>();
        readonly Dictionary<int, List<MatchInput>> _pending = new Dictionary<int, List<MatchInput>>();
        /// <summary>control changes: from which tick a tank is bot-driven or human-driven</summary>
        readonly List<(int afterTick, int tank, bool bot)> _control = new List<(int, int, bool)>();
        /// <summary>who runs the round per era, in order</summary>
        readonly List<(int afterTick, string host)> _hosts = new List<(int, string)>();
        /// <summary>players whose seats are to be handed back from the bot at the next stepped tick</summary>
        readonly HashSet<string> _handBack = new HashSet<string>();
        public const int HandBackKind = 99;
        readonly List<int> _outgoing = new List<int>();
        const int Fields = 7;
        /// <summary>outside the server clock, an inputs packet is sent at least this often</summary>
        public const int IdleFlushTicks = 6;
        int _lastSent = -1;
        /// <summary>the tick this client's sim has reached; distinct from _lastSent, which might be older</summary>
        int _sentUpTo = -1;
        public readonly string Me;
        /// <summary>true in mayhem, where the server runs the round's clock</summary>
        public readonly bool ServerClock;
        public const string Server = "server";

        public LockstepLink(string me, OnlineMatch.Settings settings)
        {
            Me = me;
            _owner = settings.players.Select(p => p.owner ?? "").ToArray();
            _hosts.Add((0, settings.host));
            ServerClock = settings.mode == OnlineMatch.MayhemMode;
        }

        public int TankOf(string player) { return Array.IndexOf(_owner, player); }

        /// <summary>who runs the round AT a tick: the latest handover already through it, or the host from
        /// tick 0</summary>
        public string HostAt(int tick)
        {
            string h = _hosts[0].host;
            foreach (var (afterTick, host) in _hosts)
                if (afterTick <= tick) h = host;
            return h;
        }

        /// <summary>is this human tank bot-controlled AT a given tick: the latest control event for it that
        /// is already through the tick decides</summary>
        public bool BotPlays(int tank, int tick)
        {
            if (tank < 0 || tank >= _owner.Length || _owner[tank] == "") return false;
            bool bot = false; foreach (var (afterTick, t, b) in _control) if (t == tank && afterTick <= tick) bot = b;
            return bot;
        }

        public bool HumanPlays(int tank, int tick)
        {
            return tank >= 0 && tank < _owner.Length && _owner[tank] != "" && !BotPlays(tank, tick);
        }

        /// <summary>who owns the round AT a match's tick: the server when it runs the clock, else the human
        /// playing the active tank, else the host</summary>
        public string ClockAt(Sim.Match.Match match)
        {
            if (ServerClock) return Server;
            int t = match.ActiveTank;
            return t >= 0 && HumanPlays(t, match.Tick) ? _owner[t] : HostAt(match.Tick);
        }

        public bool IsHost(int tick) { return HostAt(tick) == Me; }

        /// <summary>whether this client still makes the inputs for this tick: true until it has already
        /// streamed through it</summary>
        public bool Live(int tick)
        {
            return !_upTo.TryGetValue(Me, out int mine) || tick > mine;
        }

        /// <summary>can the sim advance to <paramref name="match"/>'s next tick: this client (while it still
        /// streams its own) or whoever runs the round's clock has filled through there.</summary>
        public bool CanStep(Sim.Match.Match match)
        {
            string host = ClockAt(match);
            if (host == Me && Live(match.Tick)) return true;
            return _upTo.TryGetValue(host ?? "", out int upto) && upto >= match.Tick;
        }

        /// <summary>how far BEHIND the round clock this client's sim is, in ticks; zero while this client
        /// runs the clock itself</summary>
        public int Behind(Sim.Match.Match match)
        {
            string host = ClockAt(match);
            return host != Me && _upTo.TryGetValue(host ?? "", out int upto) ? upto - match.Tick : 0;
        }

        /// <summary>pull every remote input stamped THIS tick into the tick</summary>
        public void AddArrived(int tick, List<MatchInput> into)
        {
            if (_pending.TryGetValue(tick, out var list)) { into.AddRange(list); _pending.Remove(tick); }
        }

        public void RequestHandBack(string player)
        {
            _handBack.Add(player);
        }

        /// <summary>called at the top of a tick, before any input is read: the host ends pending hand-backs now,
        /// folding them into the control records and the outgoing stream. The seat is the human's from the
        /// next tick: this tick's clock was settled before the hand-back.</summary>
        public void BeforeStep(int tick)
        {
            if (_handBack.Count == 0 || !IsHost(tick) || !Live(tick)) return;
            foreach (var player in _handBack)
            {
                int tank = TankOf(player);
                if (tank < 0 || !BotPlays(tank, tick)) continue;
                _control.Add((tick + 1, tank, false));
                _outgoing.AddRange(new[] { tick + 1, tank, HandBackKind, 0, 0, 0, 0 });
            }
            _handBack.Clear();
        }

        /// <summary>every input this client made for a tick: the clock streams even when empty, because peers
        /// need an upTo marker to prove the tick reached this client</summary>
        public void AfterStep(Sim.Match.Match match, int tick, List<MatchInput> made, bool weWereClock)
        {
            if (!Live(tick)) return;
            // Mayhem: every tick's inputs are sent at once
            if (ServerClock)
            {
                if (made.Count == 0) return;
                foreach (var i in made) _outgoing.AddRange(new[] { i.Tick, i.Tank, (int)i.Kind, i.Value, i.Value2, i.X, i.Y });
                Send(tick, _outgoing); _outgoing.Clear(); return;
            }
            foreach (var i in made) _outgoing.AddRange(new[] { i.Tick, i.Tank, (int)i.Kind, i.Value, i.Value2, i.X, i.Y });
            if (!weWereClock && _outgoing.Count == 0) return;
            _sentUpTo = tick;
            if (_outgoing.Count > 0 || tick - _lastSent >= IdleFlushTicks || ClockAt(match) != Me) Flush();
        }

        /// <summary>flush anything this client stamped but hasn't sent. No-op when there's nothing new to send</summary>
        public void Flush()
        {
            if (_sentUpTo <= _lastSent && _outgoing.Count == 0) return;
            Send(_sentUpTo, _outgoing);
            _outgoing.Clear();
            _lastSent = _sentUpTo;
        }

        public System.Action<int, List<int>> Send = OnlineHub.SendInputs;

        /// <summary>from the hub: another player's inputs, and how far their sim has reached</summary>
        public void Received(OnlineHub.Msg m)
        {
            var inputs = m.inputs ?? new int[0];
            for (int o = 0; o + Fields <= inputs.Length; o += Fields)
            {
                if (inputs[o + 2] == HandBackKind) { _control.Add((inputs[o], inputs[o + 1], false)); continue; }
                var i = new MatchInput
                {
                    Tick = inputs[o], Tank = inputs[o + 1], Kind = (InputKind)(byte)inputs[o + 2],
                    Value = inputs[o + 3], Value2 = inputs[o + 4], X = inputs[o + 5], Y = inputs[o + 6]
                };
                if (!_pending.TryGetValue(i.Tick, out var list)) _pending[i.Tick] = list = new List<MatchInput>();
                list.Add(i);
            }
            if (!_upTo.ContainsKey(m.from) || m.upTo > _upTo[m.from]) _upTo[m.from] = m.upTo;
        }

        /// <summary>someone left: their tanks become bot-driven from the tick after the one they reached, and
        /// the round's clock moves to the new host if it changed</summary>
        public void Dropped(OnlineHub.Msg m)
        {
            int at = m.afterTick + 1;
            for (int t = 0; t < _owner.Length; t++)
                if (_owner[t] == m.playerId) _control.Add((at, t, true));
            if (!string.IsNullOrEmpty(m.host) && m.host != HostAt(at)) _hosts.Add((at, m.host));
            if (!_upTo.ContainsKey(m.playerId)) _upTo[m.playerId] = m.afterTick;
        }
    }
}
