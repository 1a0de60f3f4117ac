using System;
using System.Collections.Generic;
using TankTyrant.Sim.Math;
using TankTyrant.Sim.Stats;
using TankTyrant.Sim.Tanks;

namespace TankTyrant.Meta;

/// <summary>
/// The bot forces that fill a match. Everything here is deterministic from the match seed, so
/// every client that builds a force from the same seed gets the same bots.
/// </summary>
public static class BotRoster
{
    /// <summary>The share bots are built at in a Teams match.</summary>
    public const int TeamsShare = 800;

    /// <summary>The most seats one team can have.</summary>
    public const int MaxTeamSize = 5;

    /// <summary>
    /// Mode keys compared against the mode string in Online; Coop and Pvp pick their own share and
    /// skill, any other value falls to the Teams values.
    /// </summary>
    public const string Coop = "coop", Teams = "teams", Pvp = "pvp";

    public const int StarterSpawnZone = 35;
    public const int StarterAllySkill = 90;
    public const int StarterEnemySkill = 40;

    /// <summary>Indexed by difficulty: the bots' skill and the share of the player's gear score
    /// their budget is built at.</summary>
    public static readonly int[] Skills = { 70, 80, 95 };
    public static readonly int[] Shares = { 500, 800, 1000 };

    /// <summary>
    /// Clamps to 0..2 so it can index Skills and Shares, which hold three entries each.
    /// </summary>
    public static int Difficulty(int difficulty) => Math.Max(0, Math.Min(2, difficulty));
    /// <summary>
    /// Clamps to 1..MaxTeamSize; a zero or negative request still yields one seat per team.
    /// </summary>
    public static int TeamSize(int teamSize) => Math.Max(1, Math.Min(MaxTeamSize, teamSize));

    /// <summary>
    /// Every tank class but the starter, shuffled deterministically from the match seed. Bots take
    /// their classes from this list in order.
    /// </summary>
    public static List<string> Classes(ulong seed)
    {
        // The starter is left out, so bots never field it.
        var classes = new List<string>();
        foreach (var tank in TankCatalog.Tanks)
            if (tank.Id != "starter") classes.Add(tank.Id);
        // Fisher-Yates shuffle; the fixed stream 0x17 keeps the order a pure function of the seed,
        // so the same seed gives the same class order on every client.
        var rng = new Pcg32(seed, 0x17);
        for (var i = classes.Count - 1; i > 0; i--)
        {
            var j = rng.NextInt(i + 1);
            (classes[i], classes[j]) = (classes[j], classes[i]);
        }
        return classes;
    }

    /// <summary>
    /// A local match's bot force: team 0 is the human plus bots, team 1 is all bots, each side
    /// <paramref name="teamSize"/> strong. Skill and share follow the difficulty; the human's own
    /// team plays 10 skill lower. The budget is built from <paramref name="playerStats"/>, and the
    /// gear-score target is the player's gear score scaled by the difficulty's share.
    /// </summary>
    public static List<Bot> Local(ulong seed, int difficulty, int teamSize, int[] playerStats, int playerGearScore, int playerTankRank)
    {
        difficulty = Difficulty(difficulty);
        teamSize = TeamSize(teamSize);
        var share = Shares[difficulty];
        var block = Block(playerStats);
        // Integer share math in thousandths: gear score 1200 at share 800 gives 1200 * 800 / 1000
        // = 960. Both clamps keep the target at least 1.
        var target = Math.Max(1, Math.Max(1, playerGearScore) * share / 1000);
        var classes = Classes(seed);
        var bots = new List<Bot>();
        // Bot indices start at 1 because index 0 is the human's seat.
        var index = 1;
        for (var team = 0; team < 2; team++)
        {
            var first = team == 0 ? 1 : 0;    // team 0 fields its own player: index 0 is a human's seat
            // Classes wrap with the modulo when there are more bots than classes.
            for (var i = first; i < teamSize; i++)
                bots.Add(Make(index++, team, classes[bots.Count % classes.Count], Skills[difficulty] + (team == 0 ? -10 : 0), block, share, target, Math.Max(1, playerTankRank), seed));
        }
        return bots;
    }

    /// <summary>
    /// A queued match's bot force, built once the lobby is actually full. <paramref name="humans"/>
    /// holds one entry per human accepted on either side; each team gets its humans' seats first,
    /// then bots up to the team size. The bots' budget, gear-score target and tank rank are the
    /// humans' averages. Returns `(humanIndex, bot)` pairs; the bot is null for a human slot.
    /// </summary>
    public static List<(int HumanIndex, Bot Bot)> Online(ulong seed, string mode, int difficulty, int teamSize, IList<Human> humans)
    {
        difficulty = Difficulty(difficulty);
        // The team size is raised to the larger human side, so no human loses a seat to the
        // requested size.
        var perTeam = 0;
        for (var t = 0; t < 2; t++)
        {
            var onTeam = 0;
            foreach (var human in humans) if (human.Team == t) onTeam++;
            perTeam = Math.Max(perTeam, onTeam);
        }
        // TeamSize still caps at MaxTeamSize, so more than five humans on one side still leaves
        // every one of them a seat but no bots there.
        teamSize = TeamSize(Math.Max(teamSize, perTeam));
        var share = mode == Coop ? Shares[difficulty] : mode == Pvp ? Shares[2] : TeamsShare;
        var skill = mode == Coop ? Skills[difficulty] : mode == Pvp ? Skills[2] : Skills[1];
        var block = new int[StatBlock.Count];
        long gear = 0, ranks = 0;
        foreach (var human in humans)
        {
            // Each human's stats are divided before summing, which gives an average without
            // overflow but drops each remainder: three humans with 10 each give 3 + 3 + 3 = 9.
            for (var k = 0; k < block.Length && human.Stats != null && k < human.Stats.Length; k++) block[k] += human.Stats[k] / Math.Max(1, humans.Count);
            gear += Math.Max(1, human.GearScore);
            ranks += Math.Max(1, human.TankRank);
        }
        // With no humans the target and rank fall back to 1, and the loop above leaves the budget
        // all zero.
        var target = humans.Count > 0 ? (int)(gear / humans.Count) : 1;
        var rank = humans.Count > 0 ? (int)(ranks / humans.Count) : 1;
        // Same thousandths scaling as Local, applied to the humans' average gear score.
        var hostTarget = Math.Max(1, target * share / 1000);
        var stats = Block(block);
        var classes = Classes(seed);
        var classUse = 0;
        var seats = new List<(int HumanIndex, Bot Bot)>();
        // Human seats come first on each team, so bot indices come from seats.Count and shift with
        // the number of humans.
        for (var team = 0; team < 2; team++)
        {
            var onTeam = 0;
            for (var h = 0; h < humans.Count; h++)
                if (humans[h].Team == team) { seats.Add((h, null)); onTeam++; }
            for (var i = onTeam; i < teamSize; i++)
                seats.Add((-1, Make(seats.Count, team, classes[classUse++ % classes.Count], skill, stats, share, hostTarget, rank, seed)));
        }
        return seats;
    }

    /// <summary>
    /// Turns a local force into a starter match: allied bots play at <see cref="StarterAllySkill"/>,
    /// opposing bots at <see cref="StarterEnemySkill"/> and with less health. <paramref name="bots"/> is
    /// `Local()`'s own force, team 0 the human's own.
    /// </summary>
    public static void MakeStarter(List<Bot> bots)
    {
        foreach (var bot in bots)
        {
            // Allies only get their skill changed; their stats are left as built.
            if (bot.Team == 0) { bot.BotSkill = StarterAllySkill; continue; }
            bot.BotSkill = StarterEnemySkill;
            // Slot 8 of the stat block is the one reduced by the hit-point cut.
            bot.Stats[8] -= StarterHpCut(bot.TankId);
        }
    }

    /// <summary>
    /// The health taken off an opposing bot in a starter match: half its tank's hit points.
    /// </summary>
    public static int StarterHpCut(string tankId)
    {
        var chassis = TankCatalog.Get(tankId);
        return chassis.Hp / 2;
    }

    private static Bot Make(int index, int team, string tankId, int skill, StatBlock budget, int share, int target, int tankRank, ulong seed)
    {
        // Indices spaced by 7919 here and 104729 below give each bot its own loadout and gear
        // seeds from one match seed; the cast keeps only the low 32 bits of the seed.
        var pilotSeed = (int)seed + index * 7919;
        var tankScore = BotLoadout.For(pilotSeed, target, tankRank).GearScore;
        var stats = BotGear.For(budget, share, TankCatalog.Get(tankId).Role, tankScore, target, (int)seed + index * 104729);
        var array = new int[StatBlock.Count];
        for (var k = 0; k < array.Length; k++) array[k] = stats[(StatId)k];
        return new Bot { Index = index, Team = team, TankId = tankId, BotSkill = skill, Stats = array, GearScore = tankScore, TankRank = tankRank, PilotSeed = pilotSeed, Target = target };
    }

    /// <summary>
    /// One human in a queued match: their team, and the stats, gear score and tank rank the
    /// bots' budget is averaged from.
    /// </summary>
    public struct Human
    {
        public int Team;
        public int[] Stats;
        public int GearScore;
        public int TankRank;
    }

    public sealed class Bot
    {
        public int Index;
        public int Team;
        public string TankId;
        public int BotSkill;
        public int[] Stats;       // the stat block BotGear gave it
        public int GearScore;     // its own loadout's gear score
        public int TankRank;
        public int PilotSeed;
        public int Target;        // the gear-score target it was built at
    }

    private static StatBlock Block(int[] stats)
    {
        var block = new StatBlock();
        // Missing or extra entries are ignored; unset stats stay 0.
        for (var i = 0; stats != null && i < stats.Length && i < StatBlock.Count; i++) block[(StatId)i] = stats[i];
        return block;
    }

    /// <summary>
    /// One map out of the client's synced pack — chosen only after the lobby is actually full, off
    /// the same deterministic seed so every human in it lands on the same one. Null when there's
    /// nothing to choose between.
    /// </summary>
    public static string PickMap(ulong seed, IReadOnlyList<string> maps)
    {
        if (maps == null || maps.Count == 0) return null;
        // Mixes the seed's bits before the modulo, so nearby seeds spread over the maps rather
        // than walking through them in order.
        var value = (seed ^ (seed >> 31)) * 0x9E3779B97F4A7C15UL;
        value ^= value >> 29;
        return maps[(int)(value % (ulong)maps.Count)];
    }
}
