using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Sim.Tanks;

namespace TankTyrant.Meta;

/// <summary>
/// The cosmetic shop. Credits and tyrium. Its rules (PLAN.md):
/// 1. Standard skins and standard chibi pick-items work on every tank. Items have colour:
///    each colour is its own purchase and its own unlock event. What you wear is free, and changing
///    your skin keeps your cosmetics if the new body shows them.
/// 2. No premium colour advantages. A paid colour equals a free colour.
/// </summary>
public static class Cosmetics
{
    /// <summary>The lowest kit price any credit or tyrium price is computed from.</summary>
    public const int MinKitPrice = 20;

    /// <summary>The free starter: what every body wears and a standard chip shows (PLAN.md, ownership rules).</summary>
    private static readonly Lazy<(HashSet<string> Owned, HashSet<string> Coloured)> Starter = new(BuildStarter);

    /// <summary>
    /// The ceiling a computed tyrium price is capped at, and also the factor CreditPrice multiplies
    /// a kit price by.
    /// </summary>
    public const long MaxTyrium = 250L;

    /// <summary>Hook for the item catalogue's rarity column: chip and charm rarity lives there.</summary>
    public static Func<string, string, string> RarityOf = (_, _) => "gewoon";
    /// <summary>
    /// Rank piece catalogue: rarity decides whether credits are accepted, and the price feeds both
    /// CreditPrice and TyriumPrice.
    /// </summary>
    public static readonly Dictionary<string, (string Rarity, int Price)> RankPiecePrices = new()
    {
        ["helm"] = ("legendarisch", 600), ["tuniek"] = ("legendarisch", 650),
        ["vaandel"] = ("episch", 320), ["broek"] = ("zeldzaam", 180), ["laarzen"] = ("zeldzaam", 180),
        [FlagSlot] = ("episch", 260), [StickerSlot] = ("zeldzaam", 140), ["trofee"] = ("episch", 260),
    };
    /// <summary>
    /// List price of the whole rank set; RankSetTyriumFor subtracts the pieces already owned, never
    /// going below zero.
    /// </summary>
    public const long RankSetTyrium = 1500L;
    public const long SupporterSetTyrium = 2500L;
    public const long FounderPieceCredits = 25000L;
    public const long FounderPackCredits = 200000L;
    /// <summary>Renames move ownership of content to its new id (hook_rename): an old save carrying the
    /// previous name keeps the item under its new key.</summary>
    public static readonly Dictionary<string, string> Renamed = new()
    {
        ["projectiel/prisma"] = "projectiel/regenboog",
    };
    /// <summary>
    /// These slot constants are referenced by the initialisers above, which is fine because const
    /// values are compile-time literals.
    /// </summary>
    public const string FlagSlot = "vlag";
    public const string StickerSlot = "sticker";
    public const string DivSlot = "div";
    public const string TrailSlot = "spoor";
    public const string ImpactSlot = "inslag";
    public const string KillSlot = "kill";
    /// <summary>Chibi entries that belong to a cosmetic set: set pieces unlock by set rules, not kit pricing.</summary>
    public static readonly HashSet<string> SetPieces = new();
    /// <summary>Decorations earned by reaching a rank (hook_szarank_exclusief, decoratie): owned only once
    /// actually granted, never free.</summary>
    public static readonly HashSet<string> RankRewards = new();

    /// <summary>Drop odds in permille (PLAN.md): 10% base at zero luck, capped at 50%.</summary>
    public const int BaseDropPermille = 100;
    public const int MaxDropPermille = 500;

    /// <summary>Equipment drops (PLAN.md): matches in a losing streak earn better loot; volunteered only.</summary>
    public const int StreakMinDamage = 300;
    public const int StreakRarePrice = 120;
    public const int StreakEpicPrice = 250;
    /// <summary>Premium effects bypass credits entirely (hook_premiumfx, PLAN.md season 3): 4.00 each.</summary>
    public const long PremiumFxTyrium = 400L;

    /// <summary>hook_keur: what 'Gouden Signatuur' costs: the season's first premium non-effect.</summary>
    public const long SignTyrium = 1000L;

    /// <summary>The return-gift guarantees (hook_gift, PLAN.md season 2): the id, the first and last counted
    /// match of its window, and how many gifts it pays out in that window.</summary>
    public static readonly (string Id, int From, int To, int Count)[] Guarantees =
    {
        (First, 1, 1, 1), (SetRare, 1, 10, 1), (SetMore, 11, 30, 1), (Effect, 1, 40, 1), (Deco, 1, 40, 3),
        (Legend70, 41, 70, 1), (Legend100, 71, 100, 1),
    };
    public const string First = "hook_first";
    public const string SetRare = "hook_set_rare";
    public const string SetMore = "hook_set_more";
    public const string Effect = "hook_effect";
    public const string Deco = "hook_deco";
    public const string Legend70 = "hook_legend_70";
    public const string Legend100 = "hook_legend_100";

    /// <summary>Skin, hair and eyes: colourless ownership, changed for free.</summary>
    public static bool IsFreeToChange(string slot) => slot is "huid" or "haar" or "ogen";

    /// <summary>Skin, hair and eyes of ordinary rarity that are not set pieces are free
    /// (PLAN.md hook_kleur_gratis).</summary>
    private static bool FreeSkinOrHair(string slot, string id) =>
        IsFreeToChange(slot) && !SetPieces.Contains(Key(slot, id)) && RarityOf(slot, id) == "gewoon";

    /// <summary>Free outright: nothing, a free skin or hair, or part of the starter.</summary>
    public static bool IsFree(string slot, string id)
        => id == "geen" || FreeSkinOrHair(slot, id) || Starter.Value.Owned.Contains(Key(slot, id));

    /// <summary>Free for this colour: nothing, a free skin or hair, or the starter's own colour.</summary>
    private static bool IsFreeInColor(string slot, string id, int color)
        => id == "geen" || FreeSkinOrHair(slot, id) || Starter.Value.Coloured.Contains(ColorKey(slot, id, color));

    /// <summary>
    /// Runs once, on first use of Starter: every body's default chibi is free both as an item and
    /// in its default colour.
    /// </summary>
    private static (HashSet<string> Owned, HashSet<string> Coloured) BuildStarter()
    {
        var owned = new HashSet<string>();
        var coloured = new HashSet<string>();
        // A slot/item shared by several bodies is stored once, since both sets ignore duplicates.
        foreach (AvatarBody body in Enum.GetValues(typeof(AvatarBody)))
            foreach (ChibiChoice c in AvatarLook.Default(body).Chibi)
            {
                owned.Add(Key(c.Slot, c.Item));
                coloured.Add(ColorKey(c.Slot, c.Item, c.Color));
            }
        return (owned, coloured);
    }

    /// <summary>Price in credits: the kit price (at least MinKitPrice) × 250.</summary>
    public static long CreditPrice(int kitPrice) => Math.Max(MinKitPrice, kitPrice) * MaxTyrium;

    /// <summary>tyrium_ratio: one tyrium per 200 credits, rounded up to the nearest 10 tyrium, floor 10; above
    /// 100 the rest grows at a flatter rate and the price caps at MaxTyrium. Context-free: the same kit costs
    /// the same in every store it is sold in (hook_tyrium_ratio_vaste_prijs).</summary>
    public static long TyriumPrice(int kitPrice)
    {
        // Credits to tyrium at one per 200, rounded up. Example: kit 20 gives 5000 credits, raw
        // 25, then 30 tyrium after rounding to tens.
        long raw = (CreditPrice(kitPrice) + 199L) / 200L;
        // Up to 100 raw tyrium: rounded up to a multiple of 10, never below 10.
        if (raw <= 100L) return Math.Max(10L, (raw + 9L) / 10L * 10L);
        // Above 100 only the excess is scaled by 150/1025. Example: kit 100 gives raw 125, over 3,
        // price 110.
        long over = (raw - 100L) * 150L / 1025L;
        // The cap keeps any kit from costing more than MaxTyrium.
        return Math.Min(MaxTyrium, 100L + (over + 9L) / 10L * 10L);
    }

    /// <summary>Records a tyrium purchase for the take-back window: expired entries are dropped and only
    /// the last ten are kept.</summary>
    private static void Remember(PlayerProfile p, string key, long tyrium)
    {
        if (p.TyriumBuys == null) p.TyriumBuys = new List<TyriumBuy>();
        // Drops entries older than ten days before adding, so the window and the ten-entry list
        // agree.
        p.TyriumBuys.RemoveAll(b => DateTime.UtcNow.Ticks - b.At > TimeSpan.TicksPerDay * 10);
        // Stored in the same 10000-units-per-tyrium scale that PayTyrium spends in.
        p.TyriumBuys.Add(new TyriumBuy { Key = key, Units = tyrium * 10000L, At = DateTime.UtcNow.Ticks });
        // Only one entry is added per call, so removing the oldest once keeps the list at ten.
        if (p.TyriumBuys.Count > 10) p.TyriumBuys.RemoveAt(0);
    }

    /// <summary>The exchange the player can still take back, if any: within the window, unused, still owned.</summary>
    public static TyriumBuy Undoable(PlayerProfile p)
    {
        if (p.TyriumBuys == null) return null;
        // Newest first, so the latest eligible purchase is the one offered for take-back.
        for (int i = p.TyriumBuys.Count - 1; i >= 0; i--)
        {
            TyriumBuy b = p.TyriumBuys[i];
            // A purchase stops being undoable once it is worn, older than ten days, or no longer
            // owned.
            if (!b.Used && DateTime.UtcNow.Ticks - b.At < TimeSpan.TicksPerDay * 10 && p.OwnedCosmetics.Contains(b.Key))
                return b;
        }
        return null;
    }

    /// <summary>Liking a new look closes the take-back window: a purchase worn is not a mistake.</summary>
    public static void MarkWorn(PlayerProfile p)
    {
        if (p.TyriumBuys == null || p.TyriumBuys.Count == 0) return;
        var worn = new HashSet<string>();
        // Only item ids are compared, so wearing any colour of an item marks every purchase of
        // that item.
        foreach (ChibiChoice c in p.Avatar?.Chibi ?? new List<ChibiChoice>()) worn.Add(c.Item);
        OwnedTank t = p.Current;
        if (t != null)
        {
            foreach (string f in t.Flags ?? new string[0]) if (f != null) worn.Add(f);
            foreach (string s in t.Stickers ?? new string[0]) if (s != null) worn.Add(s);
            if (t.Deck != null) worn.Add(t.Deck);
            if (t.Pet != null) worn.Add(t.Pet);
        }
        foreach (TyriumBuy b in p.TyriumBuys)
        {
            // Keys are 'slot/item' or 'slot/item@colour'; the item part is compared without its
            // colour.
            string[] parts = b.Key.Split('/');
            if (parts.Length >= 2 && worn.Contains(parts[1].Split('@')[0])) b.Used = true;
        }
    }

    /// <summary>Returns a cosmetic instead of wearing it: ownership and price history are taken back.</summary>
    public static void Forget(PlayerProfile p, TyriumBuy b)
    {
        p.OwnedCosmetics.Remove(b.Key);
        p.TyriumBuys.Remove(b);
        // Runs after ownership is removed, so medals that depended on the returned item are
        // re-checked without it.
        Medals.DropUnearned(p);
    }

    /// <summary>Spends tyrium; false when the balance falls short.</summary>
    private static bool PayTyrium(PlayerProfile p, long tyrium, string reason = "shop", string item = null)
    {
        // Tyrium is held in units of 1/10000; a balance that falls short leaves the profile
        // unchanged.
        long units = tyrium * 10000L;
        if (Tyrium.Units(p) < units) return false;
        Tyrium.AddUnits(p, -units, reason, item);
        return true;
    }

    /// <summary>Whether the player owns this rank piece (hook_szarank_exclusief); owned pieces come off the
    /// rank set's price at their own tyrium price.</summary>
    public static bool OwnsRankPiece(PlayerProfile p, string type) => p.RankPieces.Contains(type);

    /// <summary>
    /// Owned pieces are credited at their individual tyrium price, so the set never costs more than
    /// the missing pieces' list total would suggest, and bottoms out at zero.
    /// </summary>
    public static long RankSetTyriumFor(PlayerProfile p)
    {
        long credit = 0;
        foreach (var d in RankPiecePrices)
            if (OwnsRankPiece(p, d.Key)) credit += TyriumPrice(d.Value.Price);
        return Math.Max(0, RankSetTyrium - credit);
    }

    /// <summary>
    /// The missing pieces are collected before paying, so pieces bought in between still cannot be
    /// paid for twice.
    /// </summary>
    public static bool BuyRankSetWithTyrium(PlayerProfile p)
    {
        var missing = RankPiecePrices.Keys.Where(t => !OwnsRankPiece(p, t)).ToList();
        // Returns false without charging when every piece is already owned.
        if (missing.Count == 0 || !PayTyrium(p, RankSetTyriumFor(p), "rank_set", "rank_set")) return false;
        p.RankPieces.AddRange(missing);
        return true;
    }

    /// <summary>Supporter set (hook_black_tyrant): wearing the Black Tyrant title for good. No rank, no
    /// discount, nothing earned: a deliberate, elective purchase.</summary>
    public static bool BuySupporterSet(PlayerProfile p, IEnumerable<string> keys)
    {
        // The supporter set can only be bought once; keys already owned are not added again.
        if (p.BlackTyrant || !PayTyrium(p, SupporterSetTyrium, "black_tyrant", "black_tyrant")) return false;
        p.BlackTyrant = true;
        foreach (string key in keys)
            if (!p.OwnedCosmetics.Contains(key)) p.OwnedCosmetics.Add(key);
        return true;
    }

    /// <summary>
    /// Bought once, with credits only; pieces already owned are skipped, so a repeat key does not
    /// duplicate.
    /// </summary>
    public static bool BuyFounderPack(PlayerProfile p, IEnumerable<string> keys)
    {
        // The flag check comes first, so a founder is never charged again.
        if (p.Founder || p.Credits < FounderPackCredits) return false;
        p.Credits -= FounderPackCredits;
        p.Founder = true;
        ProgressOps.Record(p, ProgressOp.Of("founder_pack"));
        foreach (string key in keys)
            if (!p.OwnedCosmetics.Contains(key)) p.OwnedCosmetics.Add(key);
        return true;
    }

    /// <summary>An earlier founder purchase grows with the catalogue (hook_authentiek_4voud): pieces since
    /// added join afterwards, free. True when anything was added.</summary>
    public static bool CompleteFounderPack(PlayerProfile p, IEnumerable<string> keys)
    {
        // Only existing founders get the new pieces, at no charge.
        if (!p.Founder) return false;
        bool grew = false;
        foreach (string key in keys)
            if (!p.OwnedCosmetics.Contains(key)) { p.OwnedCosmetics.Add(key); grew = true; }
        return grew;
    }

    /// <summary>
    /// Unknown types and already-owned pieces are refused before any payment.
    /// </summary>
    public static bool BuyRankPiece(PlayerProfile p, string type, bool withTyrium)
    {
        if (!RankPiecePrices.TryGetValue(type, out var def) || OwnsRankPiece(p, type)) return false;
        if (withTyrium)
        {
            if (!PayTyrium(p, TyriumPrice(def.Price), "shop", Ownership.RankPiece(type))) return false;
        }
        else
        {
            long price = CreditPrice(def.Price);
            // Legendary pieces refuse credits and can be bought with tyrium only.
            if (!ForCredits(def.Rarity) || p.Credits < price) return false;
            p.Credits -= price;
            ProgressOps.Record(p, ProgressOps.RankPieceOp(type));
        }
        p.RankPieces.Add(type);
        return true;
    }

    /// <summary>A rank decoration with a tyrium price (hook_szarank_decoratie): your tyrium, nothing credited.</summary>
    public static bool BuyDecorationWithTyrium(PlayerProfile p, string slot, string id, int kitPrice)
    {
        // Tyrium decoration purchases, unlike credit ones, enter the take-back window.
        if (OwnsDecoration(p, slot, id, kitPrice) || !PayTyrium(p, TyriumPrice(kitPrice), "shop", Ownership.Cosmetic(Key(slot, id)))) return false;
        p.OwnedCosmetics.Add(Key(slot, id));
        Remember(p, Key(slot, id), TyriumPrice(kitPrice));
        return true;
    }

    /// <summary>'slot/item' key for the cosmetics the profile owns.</summary>
    public static string Key(string slot, string id) => slot + "/" + id;

    /// <summary>Resolves a renamed cosmetic to its current id (hook_rename); the safety net migrates owned
    /// content and history in place, so ownership checks can simply read it through.</summary>
    public static string Current(string key)
    {
        if (key == null) return null;
        // A colour key ("slot/id@3") is renamed by its plain part and keeps its colour.
        int at = key.IndexOf('@');
        string plain = at < 0 ? key : key.Substring(0, at);
        return Renamed.TryGetValue(plain, out var now) ? now + key.Substring(plain.Length) : key;
    }

    /// <summary>The safety net's rename step (hook_rename): owned ids, history and loadouts that carry a
    /// renamed cosmetic's previous name move to its new id. A new name the player already holds simply
    /// loses the old one: nothing is given back, nothing charged.</summary>
    public static bool MigrateRenamed(PlayerProfile p)
    {
        // Walks backwards because RemoveAt shifts later entries down.
        bool changed = false;
        if (p.OwnedCosmetics != null)
            for (int i = p.OwnedCosmetics.Count - 1; i >= 0; i--)
            {
                string now = Current(p.OwnedCosmetics[i]);
                if (now == p.OwnedCosmetics[i]) continue;
                // When the new id is already owned the old entry is dropped instead of duplicated.
                if (p.OwnedCosmetics.Contains(now)) p.OwnedCosmetics.RemoveAt(i);
                else p.OwnedCosmetics[i] = now;
                changed = true;
            }
        foreach (TyriumBuy b in p.TyriumBuys ?? new List<TyriumBuy>())
        {
            string now = Current(b.Key);
            if (now != b.Key) { b.Key = now; changed = true; }
        }
        foreach (OwnedTank t in p.Tanks ?? new List<OwnedTank>())
        {
            if (string.IsNullOrEmpty(t?.Projectile)) continue;
            // A tank stores the bare projectile id, so it is checked under the 'projectiel' slot
            // and stripped back after renaming.
            string now = Current(Key("projectiel", t.Projectile));
            if (now == Key("projectiel", t.Projectile)) continue;
            t.Projectile = now.Substring(now.IndexOf('/') + 1);
            changed = true;
        }
        return changed;
    }

    /// <summary>Every rarity but legendary can be bought with credits (hook_dubbele_uitgave); legendary
    /// stays tyrium-only.</summary>
    public static bool ForCredits(string rarity) => rarity != "legendarisch";

    /// <summary>An earned decoration to equip (hook_szarank_decoratie): a rank reward counts only when owned;
    /// any other decoration is owned when free or bought.</summary>
    public static bool OwnsDecoration(PlayerProfile p, string slot, string id, int kitPrice)
        => RankRewards.Contains(Key(slot, id)) ? p.OwnedCosmetics.Contains(Key(slot, id))
            : kitPrice <= 0 || p.OwnedCosmetics.Contains(Key(slot, id));

    /// <summary>
    /// A credit purchase, so it is not recorded for take-back.
    /// </summary>
    public static bool BuyDecoration(PlayerProfile p, string slot, string id, int kitPrice)
    {
        long price = CreditPrice(kitPrice);
        if (OwnsDecoration(p, slot, id, kitPrice) || p.Credits < price) return false;
        p.Credits -= price;
        ProgressOps.Record(p, ProgressOps.LookCreditsOp(Key(slot, id), price));
        p.OwnedCosmetics.Add(Key(slot, id));
        return true;
    }

    /// <summary>
    /// The colour-specific ownership key, e.g. 'vlag/x@3'.
    /// </summary>
    public static string ColorKey(string slot, string id, int color) => Key(slot, id) + "@" + color;

    /// <summary>
    /// Colour-agnostic: any owned colour, or the colourless key, counts as owning the item.
    /// </summary>
    public static bool Owns(PlayerProfile p, string slot, string id)
    {
        // Rank rewards ignore the free rules and any colour keys: only the plain key counts.
        if (RankRewards.Contains(Key(slot, id))) return p.OwnedCosmetics.Contains(Key(slot, id));
        if (IsFree(slot, id)) return true;
        if (p.OwnedCosmetics.Contains(Key(slot, id))) return true;
        string prefix = Key(slot, id) + "@";
        foreach (string k in p.OwnedCosmetics) if (k.StartsWith(prefix, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Colour-specific: the colourless key (skins, hair, eyes, set bundles) covers every colour.
    /// </summary>
    public static bool Owns(PlayerProfile p, string slot, string id, int color)
    {
        if (RankRewards.Contains(Key(slot, id))) return p.OwnedCosmetics.Contains(Key(slot, id));
        return IsFreeInColor(slot, id, color) || p.OwnedCosmetics.Contains(Key(slot, id))
            || p.OwnedCosmetics.Contains(ColorKey(slot, id, color));
    }

    /// <summary>The ownership key a purchase is recorded under.</summary>
    public static string OwnedKey(string slot, string id, int color)
        => IsFreeToChange(slot) ? Key(slot, id) : ColorKey(slot, id, color);

    /// <summary>Buys the item in this colour for credits (kitPrice × 250).</summary>
    public static bool Buy(PlayerProfile p, string slot, string id, int color, int kitPrice)
    {
        // Credits are not in the take-back window; only tyrium purchases are remembered.
        long price = CreditPrice(kitPrice);
        if (Owns(p, slot, id, color) || p.Credits < price) return false;
        p.Credits -= price;
        ProgressOps.Record(p, ProgressOps.LookCreditsOp(OwnedKey(slot, id, color), price));
        p.OwnedCosmetics.Add(OwnedKey(slot, id, color));
        return true;
    }

    /// <summary>Buys the item in this colour for exactly tyrium_ratio(price), open to take back.</summary>
    public static bool BuyWithTyrium(PlayerProfile p, string slot, string id, int color, int kitPrice)
    {
        if (Owns(p, slot, id, color)
            || !PayTyrium(p, TyriumPrice(kitPrice), "shop", Ownership.Cosmetic(OwnedKey(slot, id, color)))) return false;
        p.OwnedCosmetics.Add(OwnedKey(slot, id, color)); Remember(p, OwnedKey(slot, id, color), TyriumPrice(kitPrice));
        return true;
    }

    /// <summary>An item's palette entries a drop can distinguish (hook_drop_per_kleurstof): paintable
    /// items only - a non-tintable item drops in its default colour alone - and at most five, spread
    /// evenly over the palette.</summary>
    public static int[] DropColors(int defaultColor, int paletteSize, bool tintable)
    {
        // A negative default colour is clamped to 0.
        if (!tintable || paletteSize <= 1) return new[] { Math.Max(0, defaultColor) };
        int count = Math.Min(5, paletteSize);
        // Spreads the colours evenly. Example: palette 12, count 5, step 2, default 1 gives
        // colours 1, 3, 5, 7, 9.
        int step = Math.Max(1, paletteSize / count);
        var colors = new List<int>();
        // The index bound ends the loop if the modulo keeps hitting colours already picked.
        for (int i = 0; colors.Count < count && i < paletteSize; i++)
        {
            int c = (defaultColor + i * step) % paletteSize;
            if (!colors.Contains(c)) colors.Add(c);
        }
        return colors.ToArray();
    }

    /// <summary>The luck a worn item adds, by slot and rarity: skins none, charms the most (PLAN.md).</summary>
    public static int LuckPermille(string slot, string rarity) => slot == "huid" ? 0 : slot == "charm"
        ? (rarity == "legendarisch" ? 100 : rarity == "episch" ? 60 : rarity == "zeldzaam" ? 30 : 10)
        : (rarity == "legendarisch" ? 30 : rarity == "episch" ? 15 : rarity == "zeldzaam" ? 5 : 0);

    /// <summary>
    /// Negative luck never lowers the chance below BaseDropPermille.
    /// </summary>
    public static int DropPermille(int luckPermille) => Math.Min(MaxDropPermille, BaseDropPermille + Math.Max(0, luckPermille));

    /// <summary>hook_return_gift_win: the first ten matches always count for the guarantees; after that a
    /// match counts only when it is a real effort (CountsForStreak).</summary>
    public static bool CountsForGuarantees(PlayerProfile p, int damage, bool trainingGrounds, int difficulty)
        => p.CountedMatches < 10 || CountsForStreak(damage, trainingGrounds, difficulty);

    /// <summary>What counts against a losing streak (hook_drops_verlieslijn): a real effort by day one's rules.</summary>
    public static bool CountsForStreak(int damage, bool trainingGrounds, int difficulty)
        => damage >= StreakMinDamage && (!trainingGrounds || difficulty != 0);

    /// <summary>Records a match's outcome on the streak; matches that don't count leave it alone.</summary>
    public static void RecordStreak(PlayerProfile p, int outcome, bool counts)
    {
        // A draw (0) and a loss that doesn't count both leave the streak unchanged.
        if (outcome > 0) p.LossStreak = 0;
        else if (outcome < 0 && counts) p.LossStreak++;
    }

    /// <summary>The streak's drop chance for THIS match, in permille: nothing below two losses, then the
    /// base plus 10% per loss, capped at MaxDropPermille.</summary>
    public static int StreakDropPermille(int streak)
        => streak >= 2 ? Math.Min(MaxDropPermille, BaseDropPermille + 100 * streak) : 0;

    /// <summary>'hook_premiumfx' and 'hook_keur': premium cosmetics bypass the credit exchange entirely and
    /// cost the price in tyrium.</summary>
    public static bool BuyPremium(PlayerProfile p, string slot, string id, long tyrium = PremiumFxTyrium)
    {
        // BuyPremium is the only shop path that creates the list itself; the others assume it
        // exists.
        p.OwnedCosmetics ??= new List<string>();
        if (p.OwnedCosmetics.Contains(Key(slot, id))
            || !PayTyrium(p, tyrium, "shop", Ownership.Cosmetic(Key(slot, id)))) return false;
        p.OwnedCosmetics.Add(Key(slot, id)); return true;
    }

    /// <summary>hook_gift: what a guarantee has already paid out, from its append-only GiftsReceived#N log.</summary>
    public static int GuaranteeDone(PlayerProfile p, string id)
        => p.GiftsReceived?.Count(g => g.StartsWith(id + "#", StringComparison.Ordinal)) ?? 0;

    public static void MarkGuarantee(PlayerProfile p, string id)
    {
        p.GiftsReceived ??= new List<string>();
        // The suffix is the running count, so the log entries of one guarantee stay distinct.
        p.GiftsReceived.Add(id + "#" + (GuaranteeDone(p, id) + 1));
    }

    /// <summary>Which guarantee pays out after the player's counted matches, or null: windows are tried by
    /// their closing match, a window already passed pays out at once, a current one rolls.
    /// <paramref name="waiting"/> withholds guarantees the player has no slot for yet (hook_effect_win_wacht).</summary>
    public static string GuaranteeNow(PlayerProfile p, Func<double> roll, ICollection<string> waiting = null)
    {
        // Windows that close earliest are tried first, so an overdue one pays out before a current
        // one rolls.
        int counted = p.CountedMatches;
        foreach (var g in Guarantees.OrderBy(g => g.To))
        {
            int left = g.Count - GuaranteeDone(p, g.Id);
            // Larger per-roll chances for larger counts: every guaranteed gift by match 100.
            if (left <= 0 || counted < g.From || (waiting != null && waiting.Contains(g.Id))) continue;
            // The chance is remaining gifts over remaining matches. Example: 1 left, counted 8 in
            // window to 10 gives 1/3; at match 10 it is 1/1.
            if (counted > g.To || roll() < left / (double)(g.To - counted + 1)) return g.Id;
        }
        return null;
    }

    /// <summary>hook_gift_limieten, the repeating schedule (hook_gift_volgorde_limieten): from 101 counted
    /// matches, once every 30 to 35 matches. A late payout pushes the next limit up.</summary>
    public static bool RecurringRewardNow(PlayerProfile p, Func<int, int, int> range)
    {
        // Uses BaseDropPermille (100) as the threshold of 100 counted matches, so payouts start
        // from match 101.
        if (p.CountedMatches <= BaseDropPermille) return false;
        // range(30, 36) is read as 30 to 35 inclusive; the first limit lands at match 130 to 135.
        if (p.NextAvatarReward <= 0) p.NextAvatarReward = BaseDropPermille + range(30, 36);
        return p.CountedMatches >= p.NextAvatarReward;
    }
    /// <summary>Count on the payout: the next limit comes from now instead of stacking up a backlog.</summary>
    public static void RecurringRewardGiven(PlayerProfile p, Func<int, int, int> range) => p.NextAvatarReward = p.CountedMatches + range(30, 36);

    /// <summary>The legendary guarantee window a counted match falls in, or null: matches 41-70 and 71-100.</summary>
    public static string LegendWindowAt(int counted) => counted is >= 41 and <= 70 ? Legend70
        : counted is >= 71 and <= 100 ? Legend100 : null;

    /// <summary>hook_drops_verlieslijn: the minimum price a drop may have (0: cheaper accepted), raising
    /// rarity per band as the streak grows; the streak bonus applies only while losing.</summary>
    public static int StreakMinPrice(int streak) => streak >= 5 ? StreakEpicPrice : streak >= 3 ? StreakRarePrice : 0;

    /// <summary>
    /// What fell out of a win, if anything: null when the roll misses, otherwise one of the locked items,
    /// picked with weight 1/price², which is added to the player's cosmetics (PLAN.md).
    /// </summary>
    // minPrice raises the drop floor for a losing streak (hook_drops_verlieslijn): the poorest look items
    // are locked out, and the price-anchored weighting then favours the comparatively better ones; it
    // never forces a fall the player can't afford - an all-poorer list stays eligible.
    public static string RollDrop(PlayerProfile p, IList<(string Key, int Price)> locked, int luckPermille, int roll, double pick,
        int chancePermille = 0, int minPrice = 0)
    {
        // Filters only when at least one item meets the floor; otherwise the full list stays
        // eligible.
        if (minPrice > 0 && locked.Any(l => l.Price >= minPrice)) locked = locked.Where(l => l.Price >= minPrice).ToList(); // a streak never forces a fall you can't afford
        // So what people spend translates to chips: a PRICE-ANCHORED lottery (hook_dropkans_prijzen,
        // wat werkt): among the eligible items a drop falls with weight 1/price squared.
        double Weight(int price) => 1.0 / Math.Pow(Math.Max(Cosmetics.MinKitPrice, price), 2);
        // The higher of the luck chance and the caller's chance applies, with the latter capped at
        // MaxDropPermille.
        if (locked.Count == 0 || roll >= Math.Max(DropPermille(luckPermille), Math.Min(MaxDropPermille, chancePermille))) return null;
        double total = 0; foreach (var l in locked) { int price = l.Price; total += Weight(price); }
        // pick is expected in [0, 1); walking the list subtracts weights until the target is used
        // up.
        double target = pick * total;
        foreach (var l in locked)
        {
            string key = l.Key; int price = l.Price;
            target -= Weight(price);
            if (target <= 0) { p.OwnedCosmetics.Add(key); return key; }
        }
        // Fallback for floating-point rounding leaving target just above zero after the last item.
        p.OwnedCosmetics.Add(locked[locked.Count - 1].Key);
        return locked[locked.Count - 1].Key;
    }
}
