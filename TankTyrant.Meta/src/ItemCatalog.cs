using System;
using System.Collections.Generic;
using TankTyrant.Sim.Math;
using TankTyrant.Sim.Stats;

namespace TankTyrant.Meta;

/// <summary>Item, set and gem definitions: each slot's fixed and easy stats, stream lines
/// for every slot and level, set pieces, and gems.</summary>
public static class ItemCatalog
{
    /// <summary>Weight of a rotating property on reroll (other properties weigh 1000).</summary>
    public const int RotatingWeight = 500;

    /// <summary>
    /// Every slot lists one fixed stat and its easy types in order. The order matters: EasyStats
    /// takes the first ones, and Make picks the rare property from those not already on the piece.
    /// </summary>
    private static readonly Dictionary<ItemSlot, (StatId Fixed, StatId[] Easy)> Slots = new()
    {
        [ItemSlot.Barrel] = (StatId.Firepower, new[] { StatId.Precision, StatId.CritDamage, StatId.WindResist, StatId.BlastRadius }),
        [ItemSlot.Ammo] = (StatId.BlastRadius, new[] { StatId.Firepower, StatId.CritDamage, StatId.SpecialCharge }),
        [ItemSlot.Targeting] = (StatId.Precision, new[] { StatId.CritDamage, StatId.WindResist, StatId.Firepower }),
        [ItemSlot.Turret] = (StatId.SpecialCharge, new[] { StatId.Haste, StatId.Firepower, StatId.BlastRadius }),
        [ItemSlot.ArmorPlating] = (StatId.Armor, new[] { StatId.Stamina, StatId.Shield, StatId.Stability }),
        [ItemSlot.Hull] = (StatId.Stamina, new[] { StatId.Armor, StatId.Stability, StatId.Shield }),
        [ItemSlot.Tracks] = (StatId.Mobility, new[] { StatId.Stability, StatId.Haste }),
        [ItemSlot.Engine] = (StatId.Haste, new[] { StatId.Mobility, StatId.SpecialCharge }),
        [ItemSlot.ShieldGenerator] = (StatId.Shield, new[] { StatId.Stamina, StatId.Armor, StatId.HealOverTime }),
        [ItemSlot.Reactor] = (StatId.SpecialCharge, new[] { StatId.Firepower, StatId.Haste, StatId.BlastRadius }),
        [ItemSlot.Sensors] = (StatId.Precision, new[] { StatId.WindResist, StatId.CritDamage, StatId.Haste }),
        [ItemSlot.SpecialModule] = (StatId.SpecialCharge, new[] { StatId.BlastRadius, StatId.Firepower, StatId.HealingPower }),
        [ItemSlot.Helmet] = (StatId.Precision, new[] { StatId.WindResist, StatId.CritDamage }),
        [ItemSlot.Suit] = (StatId.Stamina, new[] { StatId.Armor, StatId.Stability }),
        [ItemSlot.Gloves] = (StatId.Haste, new[] { StatId.SpecialCharge, StatId.Firepower, StatId.CritDamage }),
        [ItemSlot.Boots] = (StatId.Mobility, new[] { StatId.Stability, StatId.Haste }),
        [ItemSlot.Accessory] = (StatId.HealingPower, new[] { StatId.HealOverTime, StatId.Haste, StatId.Stamina }),
        [ItemSlot.Talisman] = (StatId.HealOverTime, new[] { StatId.HealingPower, StatId.Firepower, StatId.Precision })
    };

    /// <summary>Each stream's own stat types, added to its pieces after the slot's
    /// fixed stat.</summary>
    public static readonly Dictionary<Stream, StatId[]> StyleStats = new()
    {
        // Sharpshooter: Precision + Crit Damage.
        [Stream.Sharpshooter] = new[] { StatId.Precision, StatId.CritDamage },
        // Demolisher: Firepower + Blast Radius.
        [Stream.Demolisher] = new[] { StatId.Firepower, StatId.BlastRadius },
        // Specialist: Special Charge + Haste.
        [Stream.Specialist] = new[] { StatId.SpecialCharge, StatId.Haste },
        // Time Hunter: Haste + Mobility.
        [Stream.TimeHunter] = new[] { StatId.Haste, StatId.Mobility },
        // Bulwark: Armor + Shield.
        [Stream.Bulwark] = new[] { StatId.Armor, StatId.Shield },
        // Chameleon: Firepower + Stamina.
        [Stream.Chameleon] = new[] { StatId.Firepower, StatId.Stamina },
        // Leech: Healing Power + Heal Over Time.
        [Stream.Leech] = new[] { StatId.HealingPower, StatId.HealOverTime },
        // Nomad: Stability + Wind Resist.
        [Stream.Nomad] = new[] { StatId.Stability, StatId.WindResist }
    };

    /// <summary>
    /// This is the fallback pool for the rare property, used only when every easy type of the slot
    /// is already on the piece.
    /// </summary>
    private static readonly StatId[] RegularStats =
    {
        StatId.Firepower, StatId.Precision, StatId.CritDamage, StatId.BlastRadius, StatId.Stamina,
        StatId.Armor, StatId.Shield, StatId.Stability, StatId.Haste, StatId.Mobility,
        StatId.SpecialCharge, StatId.HealingPower, StatId.HealOverTime, StatId.WindResist
    };

    public static readonly Stream[] Streams =
    {
        Stream.Sharpshooter, Stream.TimeHunter, Stream.Specialist, Stream.Chameleon,
        Stream.Bulwark, Stream.Leech, Stream.Nomad, Stream.Demolisher
    };

    /// <summary>
    /// Old ids name their specialty with these names in lower case, and OldStyleId stores the
    /// matching enum value as an int.
    /// </summary>
    public static readonly PrimaryStat[] Primaries =
        { PrimaryStat.Kaliber, PrimaryStat.Focus, PrimaryStat.Overdrive, PrimaryStat.Tractie };

    /// <summary>The eight sets: each ties a tank to a primary stat and a stream.</summary>
    public static readonly SetDefinition[] AllSets =
    {
        new SetDefinition { Id = "ironveil", TankId = "bulwark", Name = "Bastion",
            Primary = PrimaryStat.Kaliber, Stream = Stream.Bulwark },
        new SetDefinition { Id = "emberthrone", TankId = "hammer", Name = "Quake",
            Primary = PrimaryStat.Kaliber, Stream = Stream.Demolisher },
        new SetDefinition { Id = "glasshand", TankId = "hawk", Name = "Hawkeye",
            Primary = PrimaryStat.Focus, Stream = Stream.Sharpshooter },
        new SetDefinition { Id = "nightquill", TankId = "viper", Name = "Venom",
            Primary = PrimaryStat.Focus, Stream = Stream.Specialist },
        new SetDefinition { Id = "stormwright", TankId = "tempest", Name = "Volt",
            Primary = PrimaryStat.Overdrive, Stream = Stream.TimeHunter },
        new SetDefinition { Id = "hollowsun", TankId = "rattle", Name = "Barrage",
            Primary = PrimaryStat.Overdrive, Stream = Stream.Specialist },
        new SetDefinition { Id = "deepmaw", TankId = "mole", Name = "Burrow",
            Primary = PrimaryStat.Tractie, Stream = Stream.Specialist },
        new SetDefinition { Id = "rootbreaker", TankId = "anchor", Name = "Medic",
            Primary = PrimaryStat.Tractie, Stream = Stream.Leech }
    };

    /// <summary>
    /// These collections are filled only by the static constructor and are exposed read-only
    /// through Items, Sets and Gems.
    /// </summary>
    private static readonly List<ItemDefinition> AllItems = new();
    private static readonly List<GemDefinition> AllGems = new();
    private static readonly Dictionary<string, ItemDefinition> ItemsById = new();
    private static readonly Dictionary<string, SetDefinition> SetsById = new();
    private static readonly Dictionary<string, GemDefinition> GemsById = new();

    /// <summary>
    /// SetsById is filled before any items are built. Every Add throws on a duplicate id, so two
    /// definitions sharing an id stop the type from loading.
    /// </summary>
    static ItemCatalog()
    {
        foreach (var set in AllSets) SetsById.Add(set.Id, set);
        BuildStreamLines();
        BuildSetPieces();
        BuildGems();
    }

    /// <summary>A property's reroll weight: the last property of a level-4+ item
    /// rotates at <see cref="RotatingWeight"/>; all others weigh 1000.</summary>
    public static int PropertyWeight(ItemDefinition item, int property)
    {
        // The first property never rotates, even when it is the last one. An item below level 4
        // always weighs 1000 for every property.
        if (item.Level < ItemLevels.Rare || property != item.Properties.Length - 1 || property < 1)
            return 1000;
        return RotatingWeight;
    }

    /// <summary>The slot's fixed stat.</summary>
    public static StatId FixedStat(ItemSlot slot)
    {
        return Slots[slot].Fixed;
    }

    /// <summary>The slot's fixed stat followed by its first easy types: two stats in
    /// all below tier 4, three from tier 4 on.</summary>
    public static StatId[] EasyStats(ItemSlot slot, int tier)
    {
        var struct_ = Slots[slot];
        // For example, a tier-4 Barrel gives Firepower, Precision and CritDamage, while a
        // tier-3 Barrel gives only the first two.
        var count = tier >= 4 ? 3 : 2;
        var stats = new List<StatId> { struct_.Fixed };
        foreach (var candidate in struct_.Easy)
            if (stats.Count < count && !stats.Contains(candidate))
                stats.Add(candidate);
        return stats.ToArray();
    }

    private static void BuildStreamLines()
    {
        // Every slot gets every stream at every level from 1 to Max, which is slots × 8 streams ×
        // 8 levels items. Their ids have no "set_" prefix, so they cannot collide with set pieces.
        foreach (ItemSlot slot in Enum.GetValues(typeof(ItemSlot)))
            foreach (var stream in Streams)
                for (var power = 1; power <= ItemLevels.Max; power++)
                    Add(Make(StreamItemId(slot, stream, power), ItemKind.Stream, slot, power,
                        PrimaryStat.Universal, stream, null));
    }

    private static void BuildSetPieces()
    {
        // Set pieces exist only from level Rare (4) to Max, so a set has no piece below level 4.
        foreach (var set in AllSets)
            foreach (ItemSlot slot in Enum.GetValues(typeof(ItemSlot)))
                for (var level = ItemLevels.Rare; level <= ItemLevels.Max; level++)
                    Add(Make(
                        ("set_" + set.Id + "_" + slot + "_" + level).ToLowerInvariant(),
                        ItemKind.SetPiece, slot, level, set.Primary, set.Stream, set.Id));
    }

    private static void BuildGems()
    {
        // One prismatic gem per regular stat, ordered by stat.
        var offensiveGems = new HashSet<StatId>
            { StatId.Firepower, StatId.Precision, StatId.CritDamage, StatId.BlastRadius };
        var defensiveGems = new HashSet<StatId>
            { StatId.Stamina, StatId.Armor, StatId.Shield, StatId.Stability,
              StatId.HealingPower, StatId.HealOverTime };
        var utilityGems = new[]
            { StatId.Haste, StatId.Mobility, StatId.SpecialCharge, StatId.WindResist };
        var gemStats = new List<StatId>(offensiveGems);
        gemStats.AddRange(defensiveGems);
        gemStats.AddRange(utilityGems);
        // Sorting by enum value makes the gem order independent of HashSet iteration order.
        gemStats.Sort();
        foreach (var stat in gemStats)
        {
            var definition = new GemDefinition
            {
                Id = ("gem_" + stat).ToLowerInvariant(),
                Stat = stat,
                Color = SocketColor.Prismatic,
                Level = 0
            };
            AllGems.Add(definition);
            GemsById.Add(definition.Id, definition);
        }
        // Special kits: a fixed value at the top level.
        foreach (var (id, stat, value) in new[]
        {
            ("kit_antiair", StatId.AntiAir, 100),
            ("kit_reflect", StatId.ReflectDome, 100)
        })
        {
            // Special kits sit at the top level and carry a fixed Value, unlike the prismatic
            // gems, which are level 0 and have no value.
            var definition = new GemDefinition
            {
                Id = id, Stat = stat, Color = SocketColor.Prismatic,
                Level = ItemLevels.Max, Special = true, Value = value
            };
            AllGems.Add(definition);
            GemsById.Add(definition.Id, definition);
        }
    }

    public static IReadOnlyList<ItemDefinition> Items => AllItems;
    public static IReadOnlyList<SetDefinition> Sets => AllSets;
    public static IReadOnlyList<GemDefinition> Gems => AllGems;

    public static ItemDefinition Item(string id)
    {
        // A null id returns null instead of throwing, and so does an unknown id.
        return id != null && ItemsById.TryGetValue(id, out var item) ? item : null;
    }

    public static SetDefinition Set(string id)
    {
        return id != null && SetsById.TryGetValue(id, out var set) ? set : null;
    }

    public static GemDefinition Gem(string id)
    {
        // Unlike Item and Set, this also treats an empty id as not found.
        return string.IsNullOrEmpty(id) || !GemsById.TryGetValue(id, out var gem) ? null : gem;
    }

    public static string StreamItemId(ItemSlot slot, Stream stream, int level)
    {
        return (slot + "_" + stream + "_" + level).ToLowerInvariant();
    }

    /// <summary>Maps an old four-part id (slot_primary_stream_level) to the current item
    /// id and the specialty it carried (-1 for universal); null when the id is current
    /// or cannot be mapped.</summary>
    public static (string NewId, int Specialty)? OldStyleId(string id)
    {
        // A null id becomes an empty string and then fails the four-part check. An id that already
        // names an item is returned as null, so current ids pass through unchanged.
        var parts = (id ?? "").Split('_');
        if (parts.Length != 4 || Item(id) != null) return null;
        var specialty = -1;
        if (parts[1] != "universal")
        {
            // The primary is matched against the lower-cased enum name, so an unknown primary
            // makes the id unmappable.
            var index = Array.FindIndex(Primaries, p => p.ToString().ToLowerInvariant() == parts[1]);
            if (index < 0) return null;
            specialty = (int)Primaries[index];
        }
        // The old stream name "twin" is renamed to "demolisher"; every other stream name is kept
        // as it is.
        var stream = parts[2] == "twin" ? "demolisher" : parts[2];
        var newId = parts[0] + "_" + stream + "_" + parts[3];
        // The mapping is returned only when the rebuilt id names an existing item.
        return Item(newId) == null ? null : (newId, specialty);
    }

    private static ItemDefinition Make(string id, ItemKind kind, ItemSlot slot, int level,
        PrimaryStat primary, Stream stream, string set)
    {
        var fixedStat = Slots[slot].Fixed;
        var easyStats = Slots[slot].Easy;
        var properties = new List<StatId> { fixedStat };
        // The stream's own stat types follow the fixed stat.
        if (StyleStats.TryGetValue(stream, out var styleStats))
            foreach (var statId in styleStats)
                if (!properties.Contains(statId))
                    properties.Add(statId);
        // A piece holds the fixed stat, then the stream's stats with duplicates skipped, and from
        // level Rare on one more property. For example, Barrel with Demolisher gives Firepower
        // and BlastRadius, because Firepower is not added twice.
        if (level >= ItemLevels.Rare)
        {
            // The rare property: an easy type not already on the piece, picked from the
            // id's seed; if none is left, any regular stat not on it.
            var rng = RngFor(id);
            var extra = new List<StatId>();
            foreach (var statId in easyStats)
                if (!properties.Contains(statId)) extra.Add(statId);
            if (extra.Count == 0)
                foreach (var statId in RegularStats)
                    if (!properties.Contains(statId)) extra.Add(statId);
            properties.Add(extra[rng.NextInt(extra.Count)]);
        }

        var definition = new ItemDefinition
        {
            Id = id, Kind = kind, Slot = slot, Level = level,
            Primary = primary, Stream = stream, Set = set,
            Properties = properties.ToArray()
        };
        return definition;
    }

    private static void Add(ItemDefinition item)
    {
        AllItems.Add(item);
        ItemsById.Add(item.Id, item);
    }

    private static Pcg32 RngFor(string id)
    {
        var hasher = new StateHasher();
        // Each character is cast to a byte, so only its low 8 bits reach the hash.
        foreach (var character in id) hasher.Add((byte)character);
        return new Pcg32(hasher.Value, 3UL);
    }
}

/// <summary>Item level constants, kit math, power values and display tables.</summary>
public static class ItemLevels
{
    public const int Min = 1;
    public const int Max = 8;
    public const int Rare = 4;
    /// <summary>Power each gem socket adds.</summary>
    public const int KitPower = 20;
    /// <summary>Kit effect per module tier.</summary>
    public const int KitStatPerTier = 50;
    public const int KitBaseScale = 1;
    public const int KitScale = 100;

    /// <summary>A kit's effect in hundredths: the stat's base value × module tier ×
    /// <see cref="KitStatPerTier"/> × <see cref="KitScale"/> / 1000.</summary>
    public static long KitStatHundredths(GemDefinition gem, int moduleTier)
    {
        // The tier is clamped at 0, and the factors reduce to base × tier × 5. For example, a base
        // of 10 at tier 2 gives 100 hundredths, which is 1 unit.
        return (long)BaseValues.Of(gem.Stat) * System.Math.Max(0, moduleTier) * KitStatPerTier
            * KitScale / 1000L;
    }

    /// <summary>As above, scaled by the tank's per-stat multiplier (permille).</summary>
    public static long KitStatHundredths(GemDefinition gem, int moduleTier, int tankMultiplier)
    {
        // A multiplier of 1000 leaves the value unchanged. The result is truncated after scaling.
        return KitStatHundredths(gem, moduleTier) * tankMultiplier / 1000L;
    }

    /// <summary>A kit's weight: its module tier × <see cref="KitStatPerTier"/>.</summary>
    public static int KitWeight(int moduleTier)
    {
        return System.Math.Max(0, moduleTier) * KitStatPerTier;
    }

    /// <summary>The tank kit weight at which a kit's grant is halved.</summary>
    public const int KitShare = 2000;

    /// <summary>A kit-granted hundredths after the tank's kit weight dilutes it.</summary>
    public static long KitShared(long hundredths, long tankKitWeight)
    {
        // A weight of 0 keeps the full grant, and a negative weight counts as 0. For example, 100
        // hundredths at weight 2000 gives 100 × 2000 / 4000 = 50.
        return hundredths * KitShare / (KitShare + System.Math.Max(0L, tankKitWeight));
    }

    /// <summary>The share (permille, truncated) of a kit's grant kept at a tank's kit
    /// weight.</summary>
    public static int KitSharePermille(long tankKitWeight)
    {
        // For example, a weight of 1000 gives 2,000,000 / 3000 = 666, truncated. A weight of 0
        // gives 1000.
        return (int)(KitShare * 1000L / (KitShare + System.Math.Max(0L, tankKitWeight)));
    }

    /// <summary>A kit's effect in whole units, truncated.</summary>
    public static int KitStat(GemDefinition gem, int moduleTier)
    {
        return (int)(KitStatHundredths(gem, moduleTier) / 100L);
    }

    /// <summary>Gemmed module power: its unsocketed power + per-socket slot power.</summary>
    public static int FullPower(int level)
    {
        // For example, level 8 gives 1000 + 3 × 20 = 1060.
        return MaxPower(level) + Sockets(level) * KitPower;
    }

    /// <summary>A power's share, in permille and rounded, of a fully socketed
    /// max-level item's power.</summary>
    public static int Score(int power)
    {
        // Half the divisor is added so the result rounds to nearest. For example, 530 power gives
        // (530000 + 530) / 1060 = 500. A negative power clamps to 0.
        return (int)System.Math.Max(0L,
            (power * 1000L + FullPower(ItemLevels.Max) / 2) / FullPower(ItemLevels.Max));
    }

    /// <summary>
    /// Levels below Rare, and any level outside 4 to 8, have no sockets.
    /// </summary>
    public static int Sockets(int level)
    {
        return level switch
        {
            4 => 1,
            5 => 1,
            6 => 2,
            7 => 2,
            8 => 3,
            _ => 0
        };
    }

    /// <summary>Unsocketed power: the same as <see cref="MaxPower"/>.</summary>
    public static int BarePower(int level)
    {
        return MaxPower(level);
    }

    /// <summary>125 power per level.</summary>
    public static int MaxPower(int level)
    {
        return level * 125;
    }

    /// <summary><see cref="KitPower"/> when the level has sockets, else 0.</summary>
    public static int PowerPerSocket(int level)
    {
        return Sockets(level) > 0 ? KitPower : 0;
    }

    /// <summary>
    /// These tables are indexed directly by level, so entry 0 is an unused blank and valid indexes
    /// run from 1 to 8.
    /// </summary>
    public static readonly string[] NameKeys =
        { "", "lvl.poor", "lvl.normal", "lvl.sparse", "lvl.rare", "lvl.heroic", "lvl.epic", "lvl.legendary", "lvl.godlike" };

    public static readonly string[] ColorHex =
        { "", "#9D9D9D", "#FFFFFF", "#1EFF00", "#3FA0FF", "#C27BFF", "#FF8000", "#FFA41F", "#FFD700" };

    public static readonly string[] Roman = { "", "I", "II", "III", "IV", "V", "VI", "VII", "VIII" };

    /// <summary>
    /// Levels 7 and 8, and any value not listed, including 0 and negatives, give 3.
    /// </summary>
    public static int Properties(int level)
    {
        return level switch
        {
            1 or 2 => 0,
            3 or 4 => 1,
            5 or 6 => 2,
            _ => 3
        };
    }
}

/// <summary>The wire item-definition shape.</summary>
public sealed class ItemDefinition
{
    public string Id;
    public ItemKind Kind;
    public string ProperName;
    public ItemSlot Slot;
    public int Level;
    public PrimaryStat Primary;
    public Stream Stream;
    public string Set;
    public StatId[] Properties;

    public bool IsBroad => Kind == ItemKind.Broad;

    /// <summary>An instance's specialty, when set, overrides the definition's primary.</summary>
    public PrimaryStat PrimaryWith(ItemInstance instance)
    {
        // A null instance, or one with Specialty −1, keeps the definition's primary.
        return instance is { Specialty: >= 0 } ? (PrimaryStat)instance.Specialty : Primary;
    }

    /// <summary>Universal broads of level 4 and up take a specialty.</summary>
    public bool TakesSpecialty =>
        Kind == ItemKind.Broad && Primary == PrimaryStat.Universal
            && Level >= ItemLevels.Rare;

    /// <summary>A max-level broad's unique effect by slot; none otherwise.</summary>
    public Sim.Match.UniqueEffect Unique => Level == ItemLevels.Max && Kind == ItemKind.Broad
        ? Slot switch
        {
            ItemSlot.Engine => Sim.Match.UniqueEffect.ColdStart,
            ItemSlot.Hull => Sim.Match.UniqueEffect.LastStand,
            ItemSlot.ArmorPlating => Sim.Match.UniqueEffect.Untouchable,
            ItemSlot.Reactor => Sim.Match.UniqueEffect.Overcharge,
            ItemSlot.Barrel => Sim.Match.UniqueEffect.DoubleTap,
            _ => Sim.Match.UniqueEffect.None
        }
        : Sim.Match.UniqueEffect.None;

    /// <summary>
    /// Level indexes Roman directly, so a level outside 0 to 8 throws.
    /// </summary>
    public string Name(Func<string, string> translate) =>
        $"{translate("slot." + Slot)} {ItemLevels.Roman[Level]}";

    /// <summary>The style word: broad, the set's name, or the stream.</summary>
    public string StyleLabel(Func<string, string> translate) => Kind switch
    {
        ItemKind.Broad => translate("style.broad"),
        ItemKind.SetPiece => ItemCatalog.Set(Set)?.Name ?? "",
        _ => translate("stream." + Stream)
    };
}

public sealed class SetDefinition
{
    public string Id;
    public string Name;
    public string TankId;
    public PrimaryStat Primary;
    public Stream Stream;

    /// <summary>Pieces needed and the match bonus for reaching that many; the highest
    /// threshold reached applies.</summary>
    public static readonly int[] Thresholds = { 3, 5, 8, 12, 18 };
    /// <summary>
    /// Bonus is paired with Thresholds by index. Both arrays must stay the same length and
    /// Thresholds must stay ascending, because the last threshold reached wins.
    /// </summary>
    public static readonly int[] Bonus = { 10, 30, 50, 80, 125 };

    /// <summary>
    /// For example, 9 pieces reach 3, 5 and 8, so the bonus is 50. Fewer than 3 pieces give 0.
    /// </summary>
    public static int BonusFor(int pieces)
    {
        var result = 0;
        for (var index = 0; index < Thresholds.Length; index++)
            if (pieces >= Thresholds[index]) result = Bonus[index];
        return result;
    }
}

public sealed class GemDefinition
{
    public string Id;
    public StatId Stat;
    public SocketColor Color;
    public int Level;
    /// <summary>Special kits with a fixed value.</summary>
    public bool Special;
    /// <summary>A special's fixed value.</summary>
    public int Value;
}
