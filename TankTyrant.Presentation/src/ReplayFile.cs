using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UnityEngine;
using TankTyrant.Meta;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Tanks;

namespace TankTyrant.Presentation.Game
{
    // A kill replay as a file: everything the sim needs to play the fight again, and nothing it does not. Packed it is
    // about a kilobyte; it holds no image and no sound, those live in the game already, this is the script.
    [Serializable] public sealed class ReplayFile
    {
        [Serializable] public sealed class Player
        {
            public int team;
            public string tankId;
            public int role = -1;   // -1 = the tank's own role, otherwise a chosen one in manual pick
            public bool isBot;
            public string name;
            public int botSkill;
            public bool hasStats;
            public int[] stats;
            public bool hasConsumables;
            public int[] consumables;
            public int uniqueEffects;
            public AvatarLook look;
        }

        public int simVersion;
        public string gameVersion;
        public string seed;
        public string mapId;
        public List<Player> players = new();
        public int[] inputs;            // groups of seven: tick, tank, kind, value, value2, x, y
        public int from, slowFrom, end, killTick, victim, killer;
        public string title;            // the card's header: who killed whom
        public long createdAt;
        public int me = -1;                       // the recording device's player: its HQ is shown as the own one
        public int turnSeconds;                   // the match's pick clock: the playback counts at the same speed
        public bool noCrates;                     // the match it came from had no crates: the playback spawns none either
        public int spawnZone;                     // the match's spawn band (0 = the settings default): playback slots start where they did

        // the same numbers as the server's clip records
        const int AimTicks = 2 * 60, LeadTicks = 7 * 60, SlowTicks = 3 * 60, AfterTicks = 2 * 60;

        /// <summary>
        /// Cut window: with a known aim tick, playback starts 2 s before it and slows from it;
        /// otherwise it starts 7 s and slows 3 s before the kill. E.g. kill at tick 1000, killedAt
        /// 900: from 780, slowFrom 900, end 1120. Ticks are 60 per second.
        /// </summary>
        public static ReplayFile Of(MatchSettings settings, IList<MatchInput> recorded, (int tick, int victim, int killer, int killedAt) kill, IList<string> names, IList<AvatarLook> looks)
        {
            var file = new ReplayFile
            {
                simVersion = 100, gameVersion = GameVersion.Full, seed = settings.Seed.ToString(),
                mapId = settings.Map.MapId ?? "",
                noCrates = settings.NoCrates,
                spawnZone = settings.SpawnZonePercent == new MatchSettings().SpawnZonePercent ? 0 : settings.SpawnZonePercent,
                killTick = kill.tick, victim = kill.victim, killer = kill.killer,
                from = kill.killedAt >= 0 && kill.killedAt <= kill.tick ? Math.Max(0, kill.killedAt - AimTicks) : Math.Max(0, kill.tick - LeadTicks),
                slowFrom = kill.killedAt >= 0 && kill.killedAt <= kill.tick ? kill.killedAt : Math.Max(0, kill.tick - SlowTicks),
                end = kill.tick + AfterTicks,
                createdAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };
            for (var i = 0; i < settings.Players.Count; i++)
            {
                var p = settings.Players[i];
                file.players.Add(new Player
                {
                    team = p.Team, tankId = p.TankId, isBot = p.IsBot,
                    name = names != null && i < names.Count ? names[i] : p.Name,
                    botSkill = p.BotSkill, hasStats = p.Stats != null, stats = p.Stats != null ? OnlineMatch.ToArray(p.Stats) : new int[0],
                    hasConsumables = p.Consumables != null, consumables = p.Consumables ?? new int[0], uniqueEffects = (int)p.UniqueEffects,
                    role = p.Role.HasValue ? (int)p.Role.Value : -1,
                    look = looks != null && i < looks.Count ? looks[i] : null
                });
            }
            // only the window the sim will play: stroke-for-stroke the inputs are the ones the match ran
            var flat = new List<int>();
            foreach (var input in recorded)
            {
                // Inputs after the end are dropped, but earlier ones are all kept, because the sim
                // must replay from tick zero to reach the same state at the window start.
                if (input.Tick > file.end) { continue; }
                flat.AddRange(new[] { input.Tick, input.Tank, (int)input.Kind, input.Value, input.Value2, input.X, input.Y });
            }
            file.inputs = flat.ToArray();
            // A killer outside the player list (such as -1) gives a title of only the victim's
            // name, as does a self-kill.
            var killerName = kill.killer >= 0 && kill.killer < file.players.Count ? file.players[kill.killer].name : null;
            var victimName = kill.victim >= 0 && kill.victim < file.players.Count ? file.players[kill.victim].name : "?";
            file.title = killerName == null || kill.killer == kill.victim ? victimName : killerName + "  →  " + victimName;
            return file;
        }

        // a finished match as a watchable share link: the same stroke list the kill files carry, whole,
        // and nothing else: the recording device's avatar and tank come back from the settings, never from next to it
        public static string Proof(MatchSettings settings, IList<MatchInput> recorded, int endTick, int me)
        {
            // Kill tuple of -1s: no victim, no killer and no aim tick, so Of falls back to the
            // lead-time window that is overwritten just below.
            var file = Of(settings, recorded, (endTick, -1, -1, -1), null, null);
            file.from = 0;
            file.slowFrom = endTick;
            file.end = endTick;
            file.me = me;
            file.turnSeconds = settings.TurnSeconds;
            var flat = new List<int>();
            // The full stroke list replaces Of's filtered one, including any input past endTick.
            foreach (var input in recorded) { flat.AddRange(new[] { input.Tick, input.Tank, (int)input.Kind, input.Value, input.Value2, input.X, input.Y }); }
            file.inputs = flat.ToArray();
            return Convert.ToBase64String(file.Pack());
        }

        // a cheater's match report: the whole match, the same stroke list, scrub and speed as for kills.
        public static string Report(MatchSettings settings, IList<MatchInput> recorded, int endTick, IList<string> names, IList<AvatarLook> looks, string title)
        {
            var file = Of(settings, recorded, (endTick, -1, -1, -1), names, looks);
            file.from = 0;
            // Playback runs 3 s past the match end.
            file.end = endTick + SlowTicks;
            file.slowFrom = file.end + 1;     // the match has no finishing shot to slow down for
            file.title = title;
            var flat = new List<int>();
            foreach (var input in recorded) { flat.AddRange(new[] { input.Tick, input.Tank, (int)input.Kind, input.Value, input.Value2, input.X, input.Y }); }
            file.inputs = flat.ToArray();
            return Convert.ToBase64String(file.Pack());
        }

        /// <summary>
        /// Files from another sim version cannot be played, as the same inputs need not reproduce
        /// the same fight.
        /// </summary>
        public bool Playable => simVersion == 100;

        public MatchSettings ToSettings()
        {
            // ulong.Parse throws on a missing or malformed seed; callers reading shared files
            // should expect that.
            var settings = new MatchSettings { Seed = ulong.Parse(seed), NoCrates = noCrates };
            // older files (and the default) have no band: the match built its terrain at the default zone
            if (spawnZone > 0) { settings.SpawnZonePercent = Math.Min(100, spawnZone); }
            if (!string.IsNullOrEmpty(mapId))
            {
                var kit = MapKit.Load(mapId);   // the default map's mask and pools are the blob baked into the source
                // When the map cannot be loaded, the settings keep their default map.
                if (kit != null) { settings.Map.Mask = kit.Mask; settings.Map.PoolMask = kit.Pools; settings.Map.MapId = kit.Id; settings.Map.StartWater = kit.Settings.simWater; }
            }
            foreach (var p in players)
            {
                settings.Players.Add(new PlayerSlot
                {
                    Team = p.team, TankId = p.tankId, IsBot = p.isBot, Name = p.name ?? "",
                    BotSkill = p.botSkill,
                    Stats = p.hasStats ? OnlineMatch.FromArray(p.stats) : null,
                    Consumables = p.hasConsumables ? p.consumables : null,
                    UniqueEffects = (UniqueEffect)p.uniqueEffects,
                    Role = p.role < 0 ? (TankRole?)null : (TankRole)p.role
                });
            }
            return settings;
        }

        public List<MatchInput> Inputs()
        {
            var list = new List<MatchInput>();
            // A trailing group of fewer than seven numbers is ignored.
            for (var i = 0; inputs != null && i + 7 <= inputs.Length; i += 7)
            {
                list.Add(new MatchInput { Tick = inputs[i], Tank = inputs[i + 1], Kind = (InputKind)inputs[i + 2], Value = inputs[i + 3], Value2 = inputs[i + 4], X = inputs[i + 5], Y = inputs[i + 6] });
            }
            return list;
        }

        public byte[] Pack()
        {
            var json = Encoding.UTF8.GetBytes(JsonUtility.ToJson(this));
            using var buffer = new MemoryStream();
            // The gzip stream must be closed before ToArray so its final block and footer are
            // written to the buffer.
            using (var gz = new GZipStream(buffer, CompressionLevel.Optimal)) { gz.Write(json, 0, json.Length); }
            return buffer.ToArray();
        }

        /// <summary>
        /// Returns null for any input that is not gzip-wrapped JSON, including truncated data.
        /// </summary>
        public static ReplayFile Unpack(byte[] data)
        {
            try
            {
                using var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
                using var reader = new StreamReader(gz, Encoding.UTF8);
                return JsonUtility.FromJson<ReplayFile>(reader.ReadToEnd());
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string Folder => Path.Combine(Application.persistentDataPath, "replays");

        public string Save()
        {
            Directory.CreateDirectory(Folder);
            // Every character other than a letter or digit becomes an underscore, so the title is
            // usable as a file name.
            var safe = new string((title ?? "replay").Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
            // Two files with the same title saved in the same second share a path and the later
            // overwrites the earlier.
            var path = Path.Combine(Folder, string.Format("{0:yyyy-MM-dd_HHmmss}_{1}.ttreplay", DateTimeOffset.FromUnixTimeSeconds(createdAt).ToLocalTime(), safe));
            File.WriteAllBytes(path, Pack());
            return path;
        }

        public static List<(string path, ReplayFile file)> Saved()
        {
            var all = new List<(string, ReplayFile)>();
            if (!Directory.Exists(Folder)) { return all; }
            // Names begin with the local timestamp, so ordering by path lists the newest first;
            // unreadable files are skipped.
            foreach (var path in Directory.GetFiles(Folder, "*.ttreplay").OrderByDescending(p => p))
            {
                var file = Unpack(File.ReadAllBytes(path));
                if (file != null) { all.Add((path, file)); }
            }
            return all;
        }
    }
}
