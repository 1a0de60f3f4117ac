using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>Rangbeloningen: welke cosmetica vrijkomen bij een rang in een ranging, bij een clanrang,
    /// of via een evenement, training, pack of supporterschap.</summary>
    public static class RankSets
    {
        /// <summary>De preview-kleur die voor de clanrangen staat; de kleuren daaronder zijn de rangingen.</summary>
        public const int ClanPreview = 3;

        /// <summary>Welk type (avatar-stuk / "vlag" / "sticker" / "trofee") een vak-<c>key</c> (slot/id) heeft.</summary>
        public static string TypeOf(string key)
        {
            // Keys must have the form slot/id. The slot is everything before the first '/'.
            int i = key.IndexOf('/');
            string slot = key.Substring(0, i);
            if (slot == "vlag")    return "vlag";
            if (slot == "sticker") return "sticker";
            if (slot == "div")     return "trofee";
            // For avatar pieces, the type is the part after the last '_'. For example,
            // "boven/pvp_cadet_tuniek" gives "tuniek".
            return key.Substring(key.LastIndexOf('_') + 1);
        }

        public static string KeyOf(string type, RankMode mode, int rank)
        {
            // A mode outside ModeIds has no key and returns null.
            if ((int)mode < 0 || (int)mode >= ModeIds.Length) return null;
            string m = ModeIds[(int)mode];
            // The rank is clamped to 1–10 before it indexes RankIds.
            string r = RankIds[Math.Max(1, Math.Min(10, rank)) - 1];
            if (type == "vlag")    return $"vlag/fun_rang_{m}_{r}";
            if (type == "sticker") return $"sticker/stk_rang_{m}_{r}";
            if (type == "trofee")  return $"div/div_rang_{m}_{r}";
            foreach (var (slot, piece) in AvatarPieces)
                if (piece == type) return $"{slot}/{m}_{r}_{type}";
            return null;
        }

        /// <summary>De key van een stuk in de preview; <paramref name="colour"/> is de ranging, of
        /// <see cref="ClanPreview"/> voor de clanrangen.</summary>
        public static string PreviewKey(string type, int colour, int rank)
        {
            // Every colour except ClanPreview is treated as a RankMode value. This follows the
            // order of PreviewColors.
            if (colour != ClanPreview) return KeyOf(type, (RankMode)colour, rank);
            string r = ClanRankIds[Math.Max(1, Math.Min(10, rank)) - 1];
            if (type == "vlag")    return $"vlag/fun_rang_clan_{r}";
            if (type == "sticker") return $"sticker/stk_rang_clan_{r}";
            if (type == "trofee")  return $"div/div_rang_clan_{r}";
            foreach (var (slot, piece) in AvatarPieces)
                if (piece == type) return $"{slot}/clan_{r}_{type}";
            return null;
        }

        /// <summary>De rangnaam in de preview: een rang van een ranging of een clanrang.</summary>
        public static string PreviewRankName(int colour, int rank) => colour != ClanPreview
            ? GameText.Get(RankedRanks.NameKey(rank))
            : GameText.Get("clan.rank." + Math.Max(1, Math.Min(10, rank)));

        /// <summary>De naam van de ranging in de preview, of die van de clan.</summary>
        public static string PreviewModeName(int colour) => colour != ClanPreview
            ? RankBadge.ModeName((RankMode)colour)
            : GameText.Get("rank.mode.clan");

        /// <summary>De founder-keys, na het opbouwen van de tabel.</summary>
        public static IReadOnlyList<string> Founder
        {
            get
            {
                // Reading Unlocks forces the one-time build, so the key lists are filled before
                // they are read.
                _ = Unlocks;
                return FounderKeys;
            }
        }

        public static bool IsSupporterKey(string key)
        {
            _ = Unlocks;
            return SupporterKeys.Contains(key);
        }

        public static bool IsTrainingKey(string key)
        {
            _ = Unlocks;
            return TrainingKeys.Contains(key);
        }

        /// <summary>De rang-id's in een unlock of key; de index + 1 is de rang.</summary>
        public static readonly string[] RankIds =
            { "cadet", "private", "corporal", "sergeant", "lieutenant", "captain", "major", "colonel",
              "general", "tyrant" };

        public static readonly string[] ModeIds = { "pve", "pvp", "ranked" };

        /// <summary>De rangnormen van een clan; de index + 1 is de clanrang.</summary>
        public static readonly string[] ClanRankIds =
            { "squad", "platoon", "company", "battalion", "regiment", "brigade", "division", "corps",
              "army", "legion" };

        /// <summary>Key → de clanrang die hem vrijgeeft.</summary>
        public static readonly Dictionary<string, int> ClanKeys = new Dictionary<string, int>();

        /// <summary>De stukken die een rang deelt over alle modi heen: de avatar-slots van hoofd/boven/
        /// onder/schoenen en de rugvlag.</summary>
        public static readonly (string slot, string piece)[] AvatarPieces =
            { ("hoofddeksel", "helm"),
              ("boven", "tuniek"), ("onder", "broek"), ("schoenen", "laarzen"),
              ("rug", "vaandel") };

        /// <summary>De kleuren van de preview per ranging (Arena, PvP, Gerangschikt) en voor de clan.</summary>
        public static readonly Color[] PreviewColors =
        {
            new Color(0.93f, 0.94f, 0.96f),
            new Color(0.25f, 0.50f, 0.95f), new Color(0.85f, 0.15f, 0.15f), new Color(0.12f, 0.66f, 0.42f)
        };

        /// <summary>De keys met de unlock <c>all</c>: de supporterstukken.</summary>
        public static readonly List<string> SupporterKeys = new List<string>();

        /// <summary>De keys met de unlock <c>pack</c>: de founder packs.</summary>
        public static readonly List<string> FounderKeys = new List<string>();

        /// <summary>De keys met de unlock <c>training</c>.</summary>
        public static readonly HashSet<string> TrainingKeys = new HashSet<string>();

        /// <summary>De keys met de unlock <c>event</c>.</summary>
        public static readonly HashSet<string> EventKeys = new HashSet<string>();

        static Dictionary<string, (RankMode mode, int rank)> _unlocks;
        /// <summary>
        /// The table is built once, on first use. The key lists below are filled only as a side
        /// effect of that build.
        /// </summary>
        static Dictionary<string, (RankMode mode, int rank)> Unlocks => _unlocks ??= Build();

        static Dictionary<string, (RankMode mode, int rank)> Build()
        {
            // The field is set before Put runs, because Put writes rank unlocks straight into
            // _unlocks.
            _unlocks = new Dictionary<string, (RankMode mode, int rank)>();
            foreach (var c in ChibiCatalog.Items) Put(c.slot + "/" + c.id, c.unlock);
            foreach (var f in BrulArt.Flags)      Put("vlag/"    + f.id, f.unlock);
            foreach (var s in BrulArt.Stickers)   Put("sticker/" + s.id, s.unlock);
            foreach (var d in BrulArt.Diversen)   Put("div/"     + d.id, d.unlock);
            // Only paints that can be won are rank rewards. Other paints never enter the table.
            foreach (var paint in PaintArt.All.Where(p => p.OnlyWon))
                Put(Cosmetics.Key("paint", paint.Id), paint.Unlock);
            return _unlocks;
        }

        /// <summary>Bouwt de tabel van unlocks vooraf op.</summary>
        public static void Load() => _ = Unlocks;

        /// <summary>Of een key vrijkomt bij een rang in een ranging.</summary>
        public static bool IsRankReward(string key) => Unlocks.ContainsKey(key);

        /// <summary>Geeft de stukken die de speler met zijn rang per ranging heeft verdiend en werkt de
        /// clanstukken bij. Geeft het aantal nieuw verkregen stukken terug.</summary>
        public static int Grant(PlayerProfile p)
        {
            int granted = 0;
            // A piece is granted only when the player owns its piece type and has reached its rank
            // in that mode. Pieces already owned are skipped, so a key is never added twice.
            foreach (var (key, (mode, rank)) in Unlocks)
                if (Cosmetics.OwnsRankPiece(p, TypeOf(key)) &&
                    RankedRanks.RankOf(p, mode) >= rank &&
                    !p.OwnedCosmetics.Contains(key))
                {
                    p.OwnedCosmetics.Add(key);
                    granted++;
                }
            // Counting before the clan pass lets clan pieces gained there count as new. Net
            // removals are clamped to 0. For example, 2 added and 1 removed adds 1.
            int before = p.OwnedCosmetics.Count;
            TakeOffClanPieces(p);
            return granted + Math.Max(0, p.OwnedCosmetics.Count - before);
        }

        /// <summary>Houdt de clanstukken gelijk met de clanrang: wie de rang heeft krijgt ze, wie hem niet
        /// (meer) heeft verliest ze, en ze gaan dan van zijn avatar en zijn tanks af.</summary>
        public static void TakeOffClanPieces(PlayerProfile p)
        {
            _ = Unlocks;
            foreach (var (key, rank) in ClanKeys)
            {
                // Holding the clan rank grants the piece, on the same ownership rule as the rank
                // pieces.
                bool have = p.ClanRank >= rank;
                bool worn = p.OwnedCosmetics.Contains(key);
                if (have && !worn && Cosmetics.OwnsRankPiece(p, TypeOf(key)))
                    p.OwnedCosmetics.Add(key);
                // Only pieces that are held without the clan rank are taken away and stripped.
                if (have) continue;
                if (!worn) continue;
                p.OwnedCosmetics.Remove(key);
                int i = key.IndexOf('/');
                // The split is at the first '/', which matches the slot/id form that TypeOf
                // expects.
                string slot = key[..i], id = key[(i + 1)..];
                p.Avatar?.Chibi.RemoveAll(c => c.Slot == slot && c.Item == id);
                foreach (var t in p.Tanks)
                {
                    // Cleared flag and sticker slots become null, while the deck and pet become
                    // "".
                    for (int j = 0; t.Flags    != null && j < t.Flags.Length;    j++) if (t.Flags[j]    == id) t.Flags[j]    = null;
                    for (int j = 0; t.Stickers != null && j < t.Stickers.Length; j++) if (t.Stickers[j] == id) t.Stickers[j] = null;
                    if (t.Deck == id) t.Deck = "";
                    if (t.Pet  == id) t.Pet  = "";
                }
            }
        }

        /// <summary>De avatar in de strijd: de stukken van de huidige rang in de ranging van het gevecht
        /// worden aangetrokken, als de speler ze bezit. Legt geen keuze vast.</summary>
        public static AvatarLook BattleLook(PlayerProfile p)
        {
            var mode = RankedRanks.BattleMode(p);
            int rank = RankedRanks.RankOf(p, mode);
            // The profile avatar is cloned, so battle pieces never change the saved look.
            var look = p.Avatar.Clone();
            bool substituted = false;
            foreach (var item in ChibiCatalog.Items)
            {
                // Only pieces for exactly the current rank in the battle mode are put on, and only
                // if the player owns them.
                if (!Unlocks.TryGetValue(item.slot + "/" + item.id, out var u) ||
                    u.mode != mode || u.rank != rank ||
                    !p.OwnedCosmetics.Contains(item.slot + "/" + item.id)) continue;
                look.Set(item.slot, item.id, item.defaultColor);
                substituted = true;
            }
            // When nothing was swapped, the profile's own avatar object is returned, not the
            // clone.
            return substituted ? look : p.Avatar;
        }

    /// <summary>Of een key alleen getoond wordt aan wie hem bezit: supporter-, event-, founder-, clan- en
    /// trainingstukken.</summary>
    public static bool ShownOnlyWhenOwned(string key)
    {
        // Reading Unlocks builds the table first, so the key sets are filled.
        _ = Unlocks;
        return SupporterKeys.Contains(key) || EventKeys.Contains(key)
            || FounderKeys.Contains(key) || ClanKeys.ContainsKey(key) || TrainingKeys.Contains(key);
    }

    internal static void Put(string key, string unlock)
    {
        // A null or empty unlock means the item is not a reward and is left out of every list.
        if (string.IsNullOrEmpty(unlock)) return;
        // An unlock has the form "kind" or "kind:id". The first part picks event, training, pack,
        // all, clan or a mode.
        string[] p = unlock.Split(':');
        if (p[0] == "event")
        {
            EventKeys.Add(key);
            Cosmetics.RankRewards.Add(key);
            return;
        }
        if (p[0] == "training")
        {
            TrainingKeys.Add(key);
            Cosmetics.RankRewards.Add(key);
            return;
        }
        if (p[0] == "pack")
        {
            FounderKeys.Add(key);
            Cosmetics.RankRewards.Add(key);
            return;
        }
        if (p[0] == "all")
        {
            SupporterKeys.Add(key);
            Cosmetics.RankRewards.Add(key);
            return;
        }
        if (p[0] == "clan")
        {
            // An unknown or missing clan id gives IndexOf −1 + 1 = 0, and the key is ignored.
            int rank = p.Length > 1 ? Array.IndexOf(ClanRankIds, p[1]) + 1 : 0;
            if (rank > 0) { ClanKeys[key] = rank; Cosmetics.RankRewards.Add(key); }
            return;
        }
        // Anything else must be "mode:rank". For example, "pvp:sergeant" becomes ((RankMode)1, 4).
        // An unknown mode or rank drops the key.
        int mode = Array.IndexOf(ModeIds, p[0]);
        int r = p.Length > 1 ? Array.IndexOf(RankIds, p[1]) + 1 : 0;
        if (mode < 0 || r <= 0) return;
        // If a key appears twice, the later unlock overwrites the earlier one.
        _unlocks[key] = ((RankMode)mode, r);
        Cosmetics.RankRewards.Add(key);
    }
}
}
