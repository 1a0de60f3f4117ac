using System;
using System.Linq;
using TankTyrant.Sim.Math;
using TankTyrant.Sim.Stats;

namespace TankTyrant.Meta {
public sealed class ChestReward {
  public long Credits;
  public int TokenLevel;
  public int TokenCount;
  public ItemInstance Item;
  // -1 while no slot was upgraded: slot 0 is a real slot.
  public int EasySlot = -1;
  public int EasyTier;
  // What Noob turned the chest's item worth into: free ups on top of
  // the paid level, overflow as Credits. Never a module.
  public int NoobLevels;
}

public static class Chests {
  /// <summary>
  /// Gives a calendar date as yyyymmdd, for example 2024-03-05 → 20240305, compared against the day
  /// of the last opening.
  /// </summary>
  public static int DayKey(DateTime now) => now.Year * 10000 + now.Month * 100 + now.Day;

  public static int WeekKey(DateTime now) {
    System.Globalization.Calendar calendar = System.Globalization.CultureInfo.InvariantCulture.Calendar;
    // The year comes from the calendar year, not the week-numbering year, so dates around New Year
    // can share or split a key with neighbouring weeks.
    return now.Year * 100 + calendar.GetWeekOfYear(now,
      System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
  }

  public static bool DailyAvailable(PlayerProfile p, DateTime now) => p.LastDailyChest != DayKey(now);

  public static bool WeeklyAvailable(PlayerProfile p, DateTime now) =>
    p.LastWeeklyChest != WeekKey(now);

  public static ChestReward OpenDaily(PlayerProfile p, DateTime now) {
    if (!DailyAvailable(p, now)) {
      return null;
    }
    p.LastDailyChest = DayKey(now);
    return Open(p, false);
  }

  public static ChestReward OpenWeekly(PlayerProfile p, DateTime now) {
    if (!WeeklyAvailable(p, now)) {
      return null;
    }
    p.LastWeeklyChest = WeekKey(now);
    return Open(p, true);
  }

  private static ChestReward Open(PlayerProfile p, bool weekly) {
    // The chest is seeded from the stored RNG state and writes the advanced state back, so
    // reopening with the same state gives the same roll.
    var rng = new Pcg32((ulong)p.RngState, 9);
    var reward = new ChestReward();
    int tier = Economy.TokenLevelAtStake(p.Current, p);
    int roll = rng.NextInt(100);
    // Daily: credits 50 %, tokens 30 %, item 20 %. Weekly: credits 30 %,
    // tokens 30 %, item 40 % at one tier higher.
    if (roll < (weekly ? 30 : 50)) {
      reward.Credits = weekly ? 50000 : rng.NextInt(5, 15) * 1000;
      p.Credits += reward.Credits;
      p.CreditsEarned += reward.Credits;
    } else if (roll < (weekly ? 60 : 80) && p.NoobMode) {
      // In Noob mode the token branch pays the worth of one token, or two for weekly, as computed
      // here, instead of tokens.
      NoobWorth(p, reward, Economy.CreditPrice(tier) * (weekly ? 2 : 1) / Math.Max(1, tier));
    } else if (roll < (weekly ? 60 : 80)) {
      reward.TokenLevel = tier;
      reward.TokenCount = weekly ? 2 : 1;
      p.Tokens[tier] += reward.TokenCount;
    } else {
      int itemTier = Math.Max(1, weekly ? tier : tier - 1);
      ItemSlot slot = (ItemSlot)rng.NextInt(18);
      Stream stream = (Stream)rng.NextInt(1, 8);
      // Saves the state before the branches that may use Grant, so every path stores the same
      // advanced state.
      p.RngState = (long)rng.State;
      if (p.NoobMode) {
        NoobWorth(p, reward, Economy.CreditPrice(itemTier));
      } else if (p.EasyMode) {
        CasualUpgrade(p, reward, (int)slot, itemTier);
      } else {
        reward.Item = Economy.Grant(p, ItemCatalog.Item(ItemCatalog.StreamItemId(slot, stream, itemTier)));
      }
      return reward;
    }
    p.RngState = (long)rng.State;
    return reward;
  }

  // One node per slot, forever higher or not at all: a tier equal to the
  // slot's own is not an upgrade and must not overwrite what is there.
  private static void CasualUpgrade(PlayerProfile p, ChestReward reward, int slot, int tier) {
    if (p.EasyTiers == null || p.EasyTiers.Length < 18) {
      Array.Resize(ref p.EasyTiers, 18);
    }
    // A chest tier at or below the slot's current tier is not an upgrade.
    if (p.EasyTiers[slot] >= tier) {
      // The dropped slot is full: it flows to the weakest slot, so the
      // model always gets better somewhere; only a wholly full model
      // pays out in Credits.
      slot = Enumerable.Range(0, 18)
        .OrderBy(s => p.EasyTiers[s]).First();
      if (p.EasyTiers[slot] >= tier) {
        reward.Credits = Economy.CreditPrice(tier);
        p.Credits += reward.Credits;
        return;
      }
    }
    p.EasyTiers[slot] = tier;
    reward.EasySlot = slot;
    reward.EasyTier = tier;
  }

  // Noob: whole levels first (the chest buys power, not just credits),
  // the rest as Credits.
  private static void NoobWorth(PlayerProfile p, ChestReward reward, long worth) {
    int level = Economy.NoobLevel(p) + p.NoobFreeUps;
    // Buys levels while the next whole level fits within the worth, up to a cap of 100. For
    // example, with a worth of 250 and next prices of 100 and 200, one level is bought and 150 is
    // paid as Credits.
    while (level < 100 && Economy.NoobLevelPrice(level + 1) <= worth) {
      worth -= Economy.NoobLevelPrice(level + 1);
      level++;
      reward.NoobLevels++;
    }
    p.NoobFreeUps += reward.NoobLevels;
    p.Credits += worth;
    reward.Credits = worth;
  }
}

[Serializable]
public sealed class TitleCount {
  public string Key;
  public int Count;
  public int Credits;
}

[Serializable]
public sealed class FeatCount {
  public string Id;
  public long Count;
}

public sealed class MedalDefinition {
  public string Id;
  public System.Func<PlayerProfile, long> Progress;
  public long Goal;
  public bool TinIsPatOnTheBack;
  public long[] TierGoals;
  public bool Hidden;
  public StatId? Stat;
  public int StatValue;
  public int CreditBonus;
}
}
