using System;

namespace TankTyrant.Meta;

/// <summary>
/// Een geseedde outfit voor een bot-keurmeester: gewone stukken, level en sockets gekozen op wat hij
/// waard is (PLAN.md hook_keurmeester_scherpen, hook_beginnersbeloning). Iedere kant
/// schat zelf, met dezelfde wiskunde, de werkelijke score van elk bot-stuk.
/// </summary>
public sealed class BotLoadout
{
    /// <summary>
    /// One entry per ItemSlot index 0..17; a null entry is an empty slot.
    /// </summary>
    public readonly string[] Items = new string[18];
    public readonly (int Used, int Sockets)[] Kits = new (int, int)[18];
    public readonly int[] ItemScores = new int[18];
    public int GearScore = 1;

    /// <summary>
    /// Deterministic for a given seed, so every side rebuilds the same loadout and scores.
    /// </summary>
    public static BotLoadout For(int seed, int targetScore, int tankRank)
    {
        // Uses a different stream id (22) from BotGear (21), so the two draws are independent.
        var rng = new TankTyrant.Sim.Math.Pcg32((uint)seed, 22);
        var bot = new BotLoadout();
        // Roughly one level per 110 target score, rounded, kept between 1 and 8.
        int level = Math.Max(1, Math.Min(8, (targetScore + 55) / 110));
        int gearScore = 0;
        for (int i = 0; i < 18; i++)
        {
            if (rng.NextInt(12) == 0) continue; // een of twee gaten, zodat geen bot er ooit identiek uitziet
            // Assumes the two-argument NextInt gives an offset of -1 or 0; the level stays between
            // 1 and 8.
            int itemLevel = Math.Max(1, Math.Min(8, level + rng.NextInt(-1, 1)));
            Stream stream = ItemCatalog.Streams[rng.NextInt(ItemCatalog.Streams.Length)];
            ItemDefinition def = ItemCatalog.Item(ItemCatalog.StreamItemId((ItemSlot)i, stream, itemLevel));
            // A missing catalogue item leaves that slot empty, just like a seeded gap.
            if (def == null) continue;
            bot.Items[i] = def.Id;
            int cap = ItemLevels.Sockets(itemLevel);
            // Uses between 0 and all of the sockets of that item level.
            int used = rng.NextInt(cap + 1);
            bot.Kits[i] = (used, cap);
            bot.ItemScores[i] = ItemLevels.BarePower(itemLevel) + used * ItemLevels.PowerPerSocket(itemLevel);
            gearScore += ItemLevels.Score(bot.ItemScores[i]);
        }
        bot.GearScore = LoadoutCalculator.GearScoreOf(gearScore, tankRank);
        return bot;
    }
}
