/*
 * Copies, hashes and repairs a player profile's progress values. CopyValues copies progress from
 * one profile into another, giving the target its own copies of lists, arrays, items and missions,
 * merging the task and gift lists, and matching tanks by index so the source decides progression
 * and the target keeps its cosmetics. Canonical writes the progress fields as text in a fixed
 * order, and Hash folds that text into a 64-bit FNV-1a digest, so two profiles with equal progress
 * get the same hash. Normalize fills nulls, pads short arrays and runs the Economy, Medals and
 * MatchSettle passes. Sanitize runs Normalize, strips or clamps every out-of-range value while
 * logging most changes, then runs Normalize again.
 */
using System;
using System.Linq;

namespace TankTyrant.Meta {

public static class ProgressValues {
  /// <summary>
  /// Holds the same fields CopyValues copies outright, in the same order, so a new progress field
  /// belongs in both places (and in Canonical if it should count toward the hash).
  /// </summary>
  public static readonly string[] Keys = {
    "Credits", "CreditsEarned", "Tokens", "Inventory", "GemInventory",
    "NextUid", "RngState", "EasyMode", "NoobMode", "NoobFreeUps",
    "EasyTiers", "InventorySlots", "InventorySlotsBought",
    "TankSlotsBought", "BoostUntil", "TotalDamage", "TotalHealing",
    "WinsAlive", "HardWins", "BigDamageMatches", "AbilitiesUsedTotal",
    "BigBattles", "Feats", "MatchesPlayed", "MatchesWon", "ActiveMedals",
    "LastDailyChest", "LastWeeklyChest", "DailyDay", "Daily",
    "DailyBonusPaid", "DailyReward", "WeeklyWeek", "Weekly", "WeeklyReward",
    "StreakDay", "StreakDate", "StreakMatches", "StreakMatchesDate",
    "RecentCredits", "RecentDamage", "Founder"
  };
  // The “both have” lists: a shared task or gift card counts wherever
  // it was done, so a merge unions rather than overwrites.
  public static readonly string[] UnionKeys = { "TasksDone", "GiftsReceived" };

  // Overlaid one index at a time: an older timeline's tank list must
  // not wipe ranks or paint in the loser's progress.
  public static readonly string[] TankKeys = {
    "TankId", "Level", "Specialization", "Equipped"
  };

  /// <summary>
  /// Replaces both lists on p with merged copies: the profile's entries come first in their stored
  /// order, and device entries it lacks are added after them.
  /// </summary>
  public static void UnionDevice(PlayerProfile p, System.Collections.Generic.List<string> deviceTasks,
      System.Collections.Generic.List<string> deviceGifts) {
    p.TasksDone = Union(p.TasksDone, deviceTasks);
    p.GiftsReceived = Union(p.GiftsReceived, deviceGifts);
  }

  /// <summary>
  /// Always returns a new list. Server entries are kept as they are, duplicates and nulls included,
  /// while device entries that are null or already present are skipped. For example, server [a, b]
  /// and device [b, c, null] give [a, b, c]. A null list on either side counts as empty.
  /// </summary>
  private static System.Collections.Generic.List<string> Union(
      System.Collections.Generic.List<string> server, System.Collections.Generic.List<string> device) {
    var result = new System.Collections.Generic.List<string>(server ?? new System.Collections.Generic.List<string>());
    foreach (string id in device ?? new System.Collections.Generic.List<string>()) {
      if (id != null && !result.Contains(id)) {
        result.Add(id);
      }
    }
    return result;
  }

  /// <summary>
  /// Gives the copy its own arrays, with null arrays turned into empty ones, so edits to the copy's
  /// rolls, sockets or gems leave the source item unchanged. The item itself must not be null.
  /// </summary>
  public static ItemInstance CloneItem(ItemInstance i) => new ItemInstance {
    Uid = i.Uid, DefinitionId = i.DefinitionId,
    Rolls = (int[])(i.Rolls ?? Array.Empty<int>()).Clone(),
    SocketColors = (SocketColor[])(i.SocketColors ?? Array.Empty<SocketColor>()).Clone(),
    Gems = (string[])(i.Gems ?? Array.Empty<string>()).Clone(),
    Reforges = i.Reforges, Specialty = i.Specialty
  };
  /// <summary>
  /// Sanitize's caps grow with tickets. With 40 tickets, Credits may reach 2,000,000 + 25,000 × 40
  /// = 3,000,000, and each token tier may hold 50 + 40 / 5 = 58.
  /// </summary>
  public const long ImportCreditsBase = 2000000;
  public const long ImportCreditsPerTicket = 25000;
  public const int ImportTokensBase = 50;
  public const int ImportTicketsPerToken = 5;

  private static DailyMission CloneMission(DailyMission m) => new DailyMission {
    Kind = m.Kind, Target = m.Target, Progress = m.Progress, Done = m.Done,
    Swapped = m.Swapped
  };

  /// <summary>
  /// Overwrites the target field by field. Only the task and gift lists merge, and the tank list is
  /// rebuilt to the source's length.
  /// </summary>
  public static void CopyValues(PlayerProfile from, PlayerProfile to) {
    to.Credits = from.Credits;
    to.CreditsEarned = from.CreditsEarned;
    // A null source token array becomes nine zeros, the same length Normalize pads to.
    to.Tokens = (int[])(from.Tokens ?? new int[9]).Clone();
    to.Inventory = (from.Inventory ?? new System.Collections.Generic.List<ItemInstance>())
      .Select(CloneItem).ToList();
    to.GemInventory = new System.Collections.Generic.List<string>(from.GemInventory ?? new System.Collections.Generic.List<string>());
    to.NextUid = from.NextUid;
    to.RngState = from.RngState;
    to.EasyMode = from.EasyMode; to.NoobMode = from.NoobMode;
    to.NoobFreeUps = from.NoobFreeUps;
    // A null source tier array becomes 18 zeros, one per item slot as in Chests.CasualUpgrade.
    to.EasyTiers = (int[])(from.EasyTiers ?? new int[18]).Clone();
    to.InventorySlots = from.InventorySlots;
    to.InventorySlotsBought = from.InventorySlotsBought;
    to.TankSlotsBought = from.TankSlotsBought;
    to.BoostUntil = from.BoostUntil;
    to.TotalDamage = from.TotalDamage; to.TotalHealing = from.TotalHealing;
    to.WinsAlive = from.WinsAlive; to.HardWins = from.HardWins;
    to.BigDamageMatches = from.BigDamageMatches;
    to.AbilitiesUsedTotal = from.AbilitiesUsedTotal;
    to.BigBattles = from.BigBattles;
    to.Feats = (from.Feats ?? new System.Collections.Generic.List<FeatCount>())
      .Select(f => new FeatCount { Id = f.Id, Count = f.Count }).ToList();
    to.MatchesPlayed = from.MatchesPlayed; to.MatchesWon = from.MatchesWon;
    to.ActiveMedals = new System.Collections.Generic.List<string>(from.ActiveMedals ?? new System.Collections.Generic.List<string>());
    to.LastDailyChest = from.LastDailyChest;
    to.LastWeeklyChest = from.LastWeeklyChest;
    to.DailyDay = from.DailyDay;
    to.Daily = (from.Daily ?? new System.Collections.Generic.List<DailyMission>())
      .Select(CloneMission).ToList();
    to.DailyBonusPaid = from.DailyBonusPaid;
    to.DailyReward = from.DailyReward;
    to.WeeklyWeek = from.WeeklyWeek;
    to.Weekly = from.Weekly == null ? null : CloneMission(from.Weekly);
    to.WeeklyReward = from.WeeklyReward;
    to.StreakDay = from.StreakDay; to.StreakDate = from.StreakDate;
    to.StreakMatches = from.StreakMatches;
    to.StreakMatchesDate = from.StreakMatchesDate;
    to.RecentCredits = new System.Collections.Generic.List<long>(from.RecentCredits ?? new System.Collections.Generic.List<long>());
    to.RecentDamage = new System.Collections.Generic.List<int>(from.RecentDamage ?? new System.Collections.Generic.List<int>());
    to.Founder = from.Founder;
    // The source list comes first here, so its order leads and the target's extra ids are appended
    // after it.
    to.TasksDone = Union(from.TasksDone, to.TasksDone);
    to.GiftsReceived = Union(from.GiftsReceived, to.GiftsReceived);
    // The server timeline's tanks, the device's cosmetics.
    var tanks = new System.Collections.Generic.List<OwnedTank>();
    // Loops over the source's tanks, so any target tanks past that count are dropped. A tank index
    // the target lacks takes its cosmetics from a fresh OwnedTank.
    for (int t = 0; t < (from.Tanks?.Count ?? 0); t++) {
      OwnedTank served = from.Tanks[t];
      OwnedTank local = to.Tanks != null && t < to.Tanks.Count
        ? to.Tanks[t] : new OwnedTank();
      tanks.Add(new OwnedTank {
        TankId = served.TankId, Level = served.Level,
        Specialization = served.Specialization,
        Equipped = (long[])(served.Equipped ?? new long[18]).Clone(),
        Flags = local.Flags, Stickers = local.Stickers, Deck = local.Deck,
        Pet = local.Pet, HullPaint = local.HullPaint,
        BarrelPaint = local.BarrelPaint, Trail = local.Trail,
        Impact = local.Impact, Kill = local.Kill,
        Projectile = local.Projectile, Sign = local.Sign
      });
    }
    to.Tanks = tanks;
    // Keeps the selection inside the new list. With 3 tanks, a selection of 5 becomes 2, and with
    // no tanks it becomes 0.
    to.SelectedTank = Math.Max(0,
      Math.Min(to.SelectedTank, Math.Max(0, tanks.Count - 1)));
  }

  // ---- canonical form: what the hash covers ----------------------------

  // Every field that moves Credits, Tokens, gear or Wins, in a fixed
  // order. Cosmetics stay out.
  public static string Canonical(PlayerProfile p) {
    // Each field is written as name=value; and lists are joined with commas. A null list writes an
    // empty value, so the text stays the same for null and empty lists.
    var b = new System.Text.StringBuilder(1024);
    void Line(string name, object value) => b.Append(name).Append('=').Append(value).Append(';');
    void List<T>(string name, System.Collections.Generic.IEnumerable<T> list) =>
      b.Append(name).Append('=').Append(string.Join(",", list ?? Array.Empty<T>())).Append(';');
    Line("cr", p.Credits);
    Line("ce", p.CreditsEarned);
    List("tk", p.Tokens);
    // Items are written in stored order, each as uid:definition:rolls:gems:reforges:specialty. The
    // same items in a different order give a different hash. Socket colors are left out, and null
    // gems are written as empty.
    b.Append("inv=");
    foreach (ItemInstance i in p.Inventory ?? new System.Collections.Generic.List<ItemInstance>()) {
      b.Append(i.Uid).Append(':').Append(i.DefinitionId).Append(':')
        .Append(string.Join(".", i.Rolls ?? Array.Empty<int>())).Append(':')
        .Append(string.Join(".", (i.Gems ?? Array.Empty<string>()).Select(g => g ?? ""))).Append(':')
        .Append(i.Reforges).Append(':').Append(i.Specialty).Append('|');
    }
    b.Append(';');
    List("gem", p.GemInventory);
    Line("uid", p.NextUid);
    Line("rng", p.RngState);
    Line("easy", p.EasyMode);
    Line("noob", p.NoobMode);
    Line("ups", p.NoobFreeUps);
    List("tiers", p.EasyTiers);
    Line("slots", p.InventorySlots);
    Line("sb", p.InventorySlotsBought);
    Line("tsb", p.TankSlotsBought);
    Line("boost", p.BoostUntil);
    Line("td", p.TotalDamage);
    Line("th", p.TotalHealing);
    Line("wa", p.WinsAlive);
    Line("hw", p.HardWins);
    Line("bd", p.BigDamageMatches);
    Line("ab", p.AbilitiesUsedTotal);
    Line("bb", p.BigBattles);
    List("feats", (p.Feats ?? new System.Collections.Generic.List<FeatCount>()).Select(f => f.Id + ":" + f.Count));
    Line("mp", p.MatchesPlayed);
    Line("mw", p.MatchesWon);
    List("medals", p.ActiveMedals);
    Line("dc", p.LastDailyChest);
    Line("wc", p.LastWeeklyChest);
    Line("dd", p.DailyDay);
    List("daily", (p.Daily ?? new System.Collections.Generic.List<DailyMission>()).Select(Mission));
    Line("dbp", p.DailyBonusPaid);
    Line("dr", p.DailyReward);
    Line("ww", p.WeeklyWeek);
    // A null weekly mission and Normalize's placeholder with an empty Kind both write an empty
    // value, so normalizing a profile does not change its hash here.
    Line("weekly", p.Weekly == null || string.IsNullOrEmpty(p.Weekly.Kind) ? "" : Mission(p.Weekly));
    Line("wr", p.WeeklyReward);
    Line("sd", p.StreakDay);
    Line("sdt", p.StreakDate);
    Line("sm", p.StreakMatches);
    Line("smd", p.StreakMatchesDate);
    List("rc", p.RecentCredits);
    List("rd", p.RecentDamage);
    Line("founder", p.Founder);
    // Union lists, order-free: the same set gives the same text whatever
    // order it was stored in.
    List("tasks", (p.TasksDone ?? new System.Collections.Generic.List<string>()).OrderBy(x => x, StringComparer.Ordinal));
    List("gifts", (p.GiftsReceived ?? new System.Collections.Generic.List<string>()).OrderBy(x => x, StringComparer.Ordinal));
    b.Append("tanks=");
    // Only progression goes into each tank's entry. Cosmetics and SelectedTank are left out, which
    // fits CopyValues taking cosmetics from the target profile.
    foreach (OwnedTank t in p.Tanks ?? new System.Collections.Generic.List<OwnedTank>()) {
      b.Append(t.TankId).Append(':').Append(t.Level).Append(':')
        .Append(t.Specialization).Append(':')
        .Append(string.Join(".", t.Equipped ?? Array.Empty<long>())).Append('|');
    }
    b.Append(';');
    return b.ToString();
  }

  /// <summary>
  /// Writes the five mission fields separated by slashes. Done appears as the bool's text.
  /// </summary>
  private static string Mission(DailyMission m) =>
    $"{m.Kind}/{m.Target}/{m.Progress}/{m.Done}/{m.Swapped}";

  /// <summary>
  /// 64-bit FNV-1a over the canonical text, one UTF-16 char at a time, using the standard offset
  /// basis and prime. The result is written as 16 lowercase hex digits, zero-padded.
  /// </summary>
  public static string Hash(PlayerProfile p) {
    ulong hash = 14695981039346656037UL;
    string text = Canonical(p);
    foreach (char c in text) {
      hash ^= c;
      hash *= 1099511628211UL;
    }
    return hash.ToString("x16");
  }

  // ---- normalize: the shape every value must have ----------------------

  // Missing lists become empty, short arrays pad out.
  public static void Normalize(PlayerProfile p) {
    // Pads the token array to nine tiers and keeps the counts it already held, so [3, 4] becomes
    // [3, 4, 0, 0, 0, 0, 0, 0, 0]. Longer arrays are left as they are.
    if (p.Tokens == null || p.Tokens.Length < 9) {
      int[] t = new int[9];
      if (p.Tokens != null) Array.Copy(p.Tokens, t, p.Tokens.Length);
      p.Tokens = t;
    }
    p.Inventory ??= new System.Collections.Generic.List<ItemInstance>();
    p.GemInventory ??= new System.Collections.Generic.List<string>();
    p.Tanks ??= new System.Collections.Generic.List<OwnedTank>();
    p.Feats ??= new System.Collections.Generic.List<FeatCount>();
    p.ActiveMedals ??= new System.Collections.Generic.List<string>();
    p.Daily ??= new System.Collections.Generic.List<DailyMission>();
    // The empty-Kind placeholder stands for no weekly mission, and Canonical writes it the same
    // way as null.
    p.Weekly ??= new DailyMission { Kind = "" };
    p.TasksDone ??= new System.Collections.Generic.List<string>();
    p.GiftsReceived ??= new System.Collections.Generic.List<string>();
    p.DailyDay ??= "";
    p.WeeklyWeek ??= "";
    p.StreakDate ??= "";
    p.StreakMatchesDate ??= "";
    // Null gem entries become empty strings, so Canonical and Sanitize only ever see strings.
    foreach (ItemInstance i in p.Inventory) {
      i.Rolls ??= Array.Empty<int>();
      i.SocketColors ??= Array.Empty<SocketColor>();
      i.Gems ??= Array.Empty<string>();
      for (int g = 0; g < i.Gems.Length; g++) {
        i.Gems[g] ??= "";
      }
    }
    foreach (OwnedTank t in p.Tanks) {
      // Pads Equipped to 18 slots in the same way as Tokens, keeping the uids already there.
      if (t.Equipped == null || t.Equipped.Length < 18) {
        long[] e = new long[18];
        if (t.Equipped != null) Array.Copy(t.Equipped, e, t.Equipped.Length);
        t.Equipped = e;
      }
    }
    // Recomputed from the purchase count and not read back, so 10 bought slots always give 35.
    p.InventorySlots = 25 + p.InventorySlotsBought;
    // These passes run after the shape fixes above, so they get a profile with non-null lists and
    // padded arrays.
    Economy.MigrateRemovedKits(p);
    Economy.MigrateOldStyleModules(p);
    Economy.MigrateRemovedItems(p);
    Medals.DropUnearned(p);
    Economy.SyncCasualFromGear(p);
    Economy.TradeInUselessTokens(p);
    MatchSettle.SeedRecent(p);
    // A short tier array is padded with zeros, keeping the tiers it held.
    if (p.EasyTiers == null || p.EasyTiers.Length < 18) {
      Array.Resize(ref p.EasyTiers, 18);
    }
    // Clamps the selection to a valid tank index, as CopyValues does.
    p.SelectedTank = Math.Max(0,
      Math.Min(p.SelectedTank, Math.Max(0, p.Tanks.Count - 1)));
  }

  // ---- sanitize: what the save is worth as a claim ---------------------

  // Forces every value into the range its rules allow, stripping and
  // clamping without rejecting, and returns what it changed. Tickets
  // raise the Credits and token caps.
  public static System.Collections.Generic.List<string> Sanitize(PlayerProfile p, int tickets) {
    var fixes = new System.Collections.Generic.List<string>();
    // Normalizing first means none of the checks below meet a null list or a short array.
    Normalize(p);
    // Gear first: tanks are checked against it.
    var uids = new System.Collections.Generic.HashSet<long>();
    // Walks backwards so that RemoveAt does not skip the next item. When two items share a uid,
    // the later one in the list keeps it and the earlier one is removed.
    for (int i = p.Inventory.Count - 1; i >= 0; i--) {
      ItemInstance item = p.Inventory[i];
      ItemDefinition def = ItemCatalog.Item(item.DefinitionId);
      if (def == null || item.Uid <= 0 || !uids.Add(item.Uid)) {
        fixes.Add($"module {item.DefinitionId} uid {item.Uid} removed");
        p.Inventory.RemoveAt(i);
        continue;
      }
      // Rolls are resized to the definition's property count. Existing rolls stay, and new ones
      // get 1000, so a single roll [950] on a three-property item becomes [950, 1000, 1000].
      if (item.Rolls.Length != def.Properties.Length) {
        int[] r = new int[def.Properties.Length];
        for (int j = 0; j < r.Length; j++) {
          r[j] = j < item.Rolls.Length ? item.Rolls[j] : 1000;
        }
        item.Rolls = r;
        fixes.Add($"module {item.Uid}: rolls resized");
      }
      for (int j = 0; j < item.Rolls.Length; j++) {
        // Each out-of-range roll is logged with its old value and then clamped into 900 to 1100.
        if (item.Rolls[j] < 900 || item.Rolls[j] > 1100) {
          fixes.Add($"module {item.Uid}: roll {item.Rolls[j]}");
          item.Rolls[j] = Math.Max(900, Math.Min(1100, item.Rolls[j]));
        }
      }
      int sockets = ItemLevels.Sockets(def.Level);
      // The gem array is resized to the socket count for the item's level, and when that happens
      // every socket color is reset to Prismatic, even for gems that were kept.
      if (item.Gems.Length != sockets) {
        fixes.Add($"module {item.Uid}: {item.Gems.Length} sockets, {sockets} allowed");
        string[] g = new string[sockets];
        for (int j = 0; j < sockets; j++) {
          g[j] = j < item.Gems.Length ? item.Gems[j] : "";
        }
        item.Gems = g;
        item.SocketColors = Enumerable.Repeat(SocketColor.Prismatic, sockets).ToArray();
      }
      // A kit is cleared if its id is unknown, or if it is a Special kit on anything but a
      // SpecialModule. Empty sockets are skipped.
      for (int s = 0; s < item.Gems.Length; s++) {
        GemDefinition kit = ItemCatalog.Gem(item.Gems[s]);
        if (!string.IsNullOrEmpty(item.Gems[s]) &&
            (kit == null || (kit.Special && def.Slot != ItemSlot.SpecialModule))) {
          fixes.Add($"module {item.Uid}: kit {item.Gems[s]}");
          item.Gems[s] = "";
        }
      }
      // A Specialty of -1 means none. Only stream items may hold 0 to 3.
      if (item.Specialty != -1) {
        if (def.Kind != ItemKind.Stream ||
            item.Specialty < 0 || item.Specialty >= 4) {
          fixes.Add($"module {item.Uid}: Specialty {item.Specialty}");
          item.Specialty = -1;
        }
      }
      item.Reforges = Math.Max(0, item.Reforges);
    }
    // Moves NextUid past the largest uid still held but never lowers it. With uids 3 and 9 and
    // NextUid 5, it becomes 10.
    p.NextUid = Math.Max(p.NextUid, p.Inventory.Count == 0 ? 1 :
      p.Inventory.Max(i => i.Uid) + 1);
    int removed = p.GemInventory.RemoveAll(g => ItemCatalog.Gem(g) == null);
    if (removed > 0) fixes.Add($"{removed} unknown kits");
    // A profile with no tanks gets a starter at rank 1.
    if (p.Tanks.Count == 0) {
      p.Tanks.Add(new OwnedTank { TankId = "starter", Level = 1 });
    }
    // Two free slots plus the ones bought, counting at most one per slot price. With 5 bought and
    // 3 prices, the limit is 5.
    int tankSlots = 2 + Math.Max(0,
      Math.Min(Tyrium.TankSlotPrices.Length, p.TankSlotsBought));
    // Extra tanks are cut from the tail, so the oldest ones stay.
    if (p.Tanks.Count > tankSlots) {
      fixes.Add($"{p.Tanks.Count} tanks, {tankSlots} slots");
      p.Tanks.RemoveRange(tankSlots, p.Tanks.Count - tankSlots);
    }
    // This set is shared across all tanks, so a uid equipped on two tanks stays only on the first
    // one visited.
    var uidsSeen = new System.Collections.Generic.HashSet<long>();
    foreach (OwnedTank tank in p.Tanks) {
      bool starter = tank.TankId == "starter";
      if (!starter && Array.IndexOf(Economy.Classes, tank.TankId) < 0) {
        fixes.Add($"tank {tank.TankId} → recruit");
        tank.TankId = "starter";
        starter = true;
      }
      // A starter is always rank 1, and any other tank is clamped to ranks 2 through 8.
      int level = starter ? 1 : Math.Max(2, Math.Min(8, tank.Level));
      if (level != tank.Level) {
        fixes.Add($"tank {tank.TankId}: rank {tank.Level} → {level}");
        tank.Level = level;
      }
      // Specialization is reset from the class every time and is not logged.
      tank.Specialization = starter
        ? -1 : (int)Economy.BranchOf(tank.TankId).Value;
      for (int slot = 0; slot < tank.Equipped.Length; slot++) {
        long uid = tank.Equipped[slot];
        if (uid == 0) continue;
        ItemInstance item = p.Find(uid);
        ItemDefinition def = item == null ? null : ItemCatalog.Item(item.DefinitionId);
        // A slot is emptied if its uid has no item or definition, if the item's own slot does not
        // match this index, or if the uid was already equipped earlier.
        if (def == null || (int)def.Slot != slot || !uidsSeen.Add(uid)) {
          fixes.Add($"tank {tank.TankId}: slot {slot} uid {uid} taken off");
          tank.Equipped[slot] = 0;
        }
      }
    }
    // These clamps are applied silently and are not added to the fixes list.
    for (int i = 0; i < p.EasyTiers.Length; i++) {
      p.EasyTiers[i] = Math.Max(0, Math.Min(8, p.EasyTiers[i]));
    }
    p.NoobFreeUps = Math.Max(0, Math.Min(100, p.NoobFreeUps));
    p.TotalDamage = Math.Max(0, p.TotalDamage);
    p.TotalHealing = Math.Max(0, p.TotalHealing);
    p.WinsAlive = Math.Max(0, p.WinsAlive);
    p.HardWins = Math.Max(0, p.HardWins);
    p.BigDamageMatches = Math.Max(0, p.BigDamageMatches);
    p.AbilitiesUsedTotal = Math.Max(0, p.AbilitiesUsedTotal);
    p.BigBattles = Math.Max(0, p.BigBattles);
    p.MatchesPlayed = Math.Max(0, p.MatchesPlayed);
    // Wins are capped at the already-clamped match count.
    p.MatchesWon = Math.Max(0, Math.Min(p.MatchesPlayed, p.MatchesWon));
    // Drops null feats and ids that are in neither feat list. The living_legend id is allowed as
    // well.
    int badFeats = p.Feats.RemoveAll(f => f == null ||
      (Array.IndexOf(Medals.FeatIds, f.Id) < 0 &&
       Array.IndexOf(Medals.CollectionFeatIds, f.Id) < 0 && f.Id != "living_legend"));
    if (badFeats > 0) fixes.Add($"{badFeats} unknown feats");
    long cap = ImportCreditsBase + ImportCreditsPerTicket * Math.Max(0, tickets);
    // Credits outside 0 to the ticket cap are logged and then clamped.
    if (p.Credits > cap || p.Credits < 0) {
      fixes.Add($"Credits {p.Credits} → {Math.Max(0, Math.Min(cap, p.Credits))}");
      p.Credits = Math.Max(0, Math.Min(cap, p.Credits));
    }
    p.CreditsEarned = Math.Max(p.CreditsEarned, 0);
    int tokenCap = ImportTokensBase + Math.Max(0, tickets) / ImportTicketsPerToken;
    for (int t = 0; t < p.Tokens.Length; t++) {
      // Tier 0 is always zeroed. A change is logged only when the value really changes: with a cap
      // of 50, a count of 70 in tier 3 is logged and set to 50, while 0 in tier 0 is not logged.
      if (p.Tokens[t] > tokenCap || p.Tokens[t] < 0 || t == 0) {
        if (p.Tokens[t] != 0 && (t == 0 || p.Tokens[t] !=
            Math.Max(0, Math.Min(tokenCap, p.Tokens[t])))) {
          fixes.Add($"tokens tier {t}: {p.Tokens[t]}");
        }
        p.Tokens[t] = t == 0 ? 0 : Math.Max(0, Math.Min(tokenCap, p.Tokens[t]));
      }
    }
    // The recent-match lists are clamped silently, credits to 0 through 60,000 and damage to 0
    // through 20,000.
    for (int i = 0; i < p.RecentCredits.Count; i++) {
      p.RecentCredits[i] = Math.Max(0, Math.Min(60000, p.RecentCredits[i]));
    }
    for (int i = 0; i < p.RecentDamage.Count; i++) {
      p.RecentDamage[i] = Math.Max(0, Math.Min(20000, p.RecentDamage[i]));
    }
    // Runs the shape fixes and the Economy, Medals and MatchSettle passes again over the clamped
    // values before the list of changes is returned.
    Normalize(p);
    return fixes;
  }
}
}
