/*
 * Loads the chibi set definitions once from a JSON resource and turns worn cosmetics into set
 * bonuses. Worn gathers every worn key as "slot/item"; Progress counts how many of a set's items
 * are in that collection and picks the best step reached; Luck, Tyrium and Credits add those
 * results per bonus type. Each step's percentage is stored as a float and scored as a whole number
 * ten times as large. Event sets score twice: once on their own steps and once on the shared
 * credit steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>De sets uit Resources/Chibi/sets.</summary>
    public static class ChibiSets
    {
        /// <summary>
        /// One bonus step of a set, reached either at a piece count or only when the whole set is
        /// worn.
        /// </summary>
        [Serializable] public sealed class Step
        {
            public int vanaf;           // aantal stukken; heleSet = de hele set
            public bool heleSet;
            /// <summary>
            /// Progress scores this as round(value × 10), so 0.5 gives 5 points.
            /// </summary>
            public float gelukProcent;  // 0.5 betekent vijf
        }

        [Serializable] public sealed class Set
        {
            public string id, naam, kleur;
            public string bonusType, unlock;
            public List<string> items;
            public List<Step> trappen;   // eigen trappen; anders de standaard van het bonustype

            /// <summary>
            /// Any bonusType other than "credits", "tyrium" or "geen", including null, counts as a
            /// Luck set through IsLuck; the event and rank checks go by id instead.
            /// </summary>
            public bool IsEvent { get { return id != null && id.StartsWith("event_"); } }
            /// <summary>Credits in plaats van Geluk.</summary>
            public bool IsCredits { get { return bonusType == "credits"; } }
            /// <summary>Tyrium in plaats van Geluk.</summary>
            public bool IsTyrium { get { return bonusType == "tyrium"; } }
            /// <summary>Alleen voor de verzameling — telt nergens mee.</summary>
            public bool IsCollection { get { return bonusType == "geen"; } }
            /// <summary>Alles wat geen credits, tyrium of collectie is geeft Geluk.</summary>
            public bool IsLuck { get { return !IsCredits && !IsTyrium && !IsCollection; } }
            /// <summary>De supporterset.</summary>
            public bool IsSupporter { get { return id == "rang_black_tyrant"; } }
            /// <summary>De Founderspack.</summary>
            public bool IsFounder { get { return id == "pack_founder"; } }
            /// <summary>Hoort bij een rang; de supporterset niet.</summary>
            public bool IsRankSet { get { return id != null && id.StartsWith("rang_") && !IsSupporter; } }
        }

        /// <summary>
        /// Shape of the JSON: three default step lists, one per bonus family, and the sets
        /// themselves.
        /// </summary>
        [Serializable] private sealed class Root
        {
            public List<Step> bonus;
            public List<Step> bonusCredits;
            public List<Step> bonusTyrium;
            public List<Set> sets;
        }

        private static Root _root;
        private static Root Data
        {
            get
            {
                // The parse runs only on the first access; after that, every caller shares this
                // same instance.
                if (_root != null) return _root;
                var text = Resources.Load<TextAsset>("Chibi/sets");
                // A missing asset gives an empty Root rather than null, and the checks below
                // replace absent lists with empty ones, so callers never need null checks on these
                // lists.
                _root = text != null ? JsonUtility.FromJson<Root>(text.text) : new Root();
                if (_root.bonus == null) _root.bonus = new List<Step>();
                if (_root.bonusCredits == null) _root.bonusCredits = new List<Step>();
                if (_root.bonusTyrium == null) _root.bonusTyrium = new List<Step>();
                if (_root.sets == null) _root.sets = new List<Set>();
                // haarstukken uit een set worden als setstuk gemarkeerd.
                foreach (var set in _root.sets)
                    foreach (var item in set.items)
                        if (item.StartsWith("haar/")) Cosmetics.SetPieces.Add(item);
                return _root;
            }
        }

        public static IReadOnlyList<Set> Sets => Data.sets;

        /// <summary>Laadt de sets alvast.</summary>
        public static void Load()
        {
            _ = Data;
        }

        /// <summary>
        /// Returns the first set that lists the key, or null when no set contains it.
        /// </summary>
        public static Set SetOf(string key) => Data.sets.FirstOrDefault(s => s.items.Contains(key));

        /// <summary>De naam van de set.</summary>
        public static string Name(Set set) => GameText.Get("set." + set.id);

        /// <summary>The set's pieces (slot/item keys) the player does not own yet.</summary>
        public static List<string> Missing(PlayerProfile p, Set set) =>
            set.items.Where(key =>
            {
                // A key such as "haar/kort" splits into slot "haar" and item "kort"; a key without
                // a slash is always reported as missing.
                int cut = key.IndexOf('/');
                return cut < 0 || !Cosmetics.Owns(p, key.Substring(0, cut), key.Substring(cut + 1));
            }).ToList();

        /// <summary>Hoort dit stuk bij een credits-set?</summary>
        public static bool IsCreditsPiece(string key)
        {
            var set = SetOf(key);
            return set != null && set.IsCredits;
        }

        /// <summary>De beloning voor een credits-stuk: van de laagste tot de hoogste trap.</summary>
        public static string CreditsPieceText()
        {
            var steps = Data.bonusCredits;
            // With no credit steps defined, the text is still built, using 0 as both the lowest
            // and highest value.
            if (steps.Count == 0) return GameText.Get("chibi.credits_piece", 0, 0);
            return GameText.Get("chibi.credits_piece",
                steps.Min(s => s.gelukProcent), steps.Max(s => s.gelukProcent));
        }

        /// <summary>De luck van een div; nul voor credits-stukken.</summary>
        public static int DivLuck(BrulArt.Div d) => (d == null || IsCreditsPiece("div/" + d.id)) ? 0 : d.luck;

        // --- We kijken wat op het lijf zit ---

        /// <summary>Alles wat gedragen wordt: uiterlijk, de huidige tank en rangtekens.</summary>
        public static HashSet<string> Worn(PlayerProfile p)
        {
            var worn = new HashSet<string>();
            // Every entry is stored as "slot/item", the same form the sets use in their item
            // lists.
            foreach (var c in p.Avatar.Chibi) worn.Add(c.Slot + "/" + c.Item);
            var t = p.Current;
            if (t != null)
            {
                foreach (var k in t.Flags ?? new string[0]) if (!string.IsNullOrEmpty(k)) worn.Add("vlag/" + k);
                foreach (var k in t.Stickers ?? new string[0]) if (!string.IsNullOrEmpty(k)) worn.Add("sticker/" + k);
                if (!string.IsNullOrEmpty(t.Deck)) worn.Add("div/" + t.Deck);
                if (!string.IsNullOrEmpty(t.Pet)) worn.Add("div/" + t.Pet);
            }
            // Rangtekens tellen mee als ze in bezit zijn.
            var mode = RankedRanks.BattleMode(p);
            int owned = RankedRanks.RankOf(p, mode);
            foreach (var id in p.RankPieces)
            {
                var key = RankSets.KeyOf(id, mode, owned);
                if (key != null && p.OwnedCosmetics.Contains(key)) worn.Add(key);
            }
            return worn;
        }

        /// <summary>Hoever zijn we in deze set, en welke trap hebben we behaald?</summary>
        public static ValueTuple<int, int, int> Progress(Set set, HashSet<string> worn)
            => Progress(set, worn, StepsOf(set));

        private static ValueTuple<int, int, int> Progress(Set set, HashSet<string> worn, List<Step> steps)
        {
            // Example: a set of 6 items, 3 of them worn, with steps (2, 0.4), (3, 0.6) and
            // whole-set 1.5 gives n = 3. Both count steps are reached, so the score is the
            // maximum, 6, not the sum.
            int n = set.items.Count(worn.Contains);
            int pros = 0;
            foreach (var step in steps)
                if ((step.heleSet && n == set.items.Count) || (!step.heleSet && step.vanaf > 0 && n >= step.vanaf))
                    pros = Math.Max(pros, Mathf.RoundToInt(step.gelukProcent * 10));
            return (n, set.items.Count, pros);
        }

        /// <summary>Eén set helemaal — voor de collectiekaart.</summary>
        public static ValueTuple<int, int> WholeSet(Set set)
        {
            var all = new HashSet<string>(set.items);
            // Treats every item as worn. The second value is the credit score, and it applies only
            // to event sets.
            return (Progress(set, all).Item3, set.IsEvent ? Progress(set, all, Data.bonusCredits).Item3 : 0);
        }

        public static string Steps(Set set, string separator = " · ")
        {
            string unit = GameText.Get(set.IsCredits ? "sets.unit_credits" : set.IsTyrium ? "sets.unit_tyrium" : "sets.unit_luck");
            var steps = StepsOf(set);
            if (set.IsEvent)
            {
                var credits = Data.bonusCredits;
                string credit = GameText.Get("sets.unit_credits");
                return string.Join(separator, steps.Select((step, i) =>
                {
                    // Credit steps are paired with the set's own steps by position. Steps beyond
                    // the end of the credit list get no extra text.
                    string extra = i < credits.Count ? $" +{credits[i].gelukProcent}% {credit}" : "";
                    return (step.heleSet ? GameText.Get("sets.step_whole", step.gelukProcent, unit) : GameText.Get("sets.step", step.vanaf, step.gelukProcent, unit)) + extra;
                }));
            }
            return string.Join(separator, steps.Select(
                step => step.heleSet ? GameText.Get("sets.step_whole", step.gelukProcent, unit)
                                     : GameText.Get("sets.step", step.vanaf, step.gelukProcent, unit)));
        }

        /// <summary>Iets als "2 / 3 / 6 / 9 / 15" en "+4% / +5% / ...".</summary>
        public static string StepsCompact(Set set)
        {
            string unit = GameText.Get(set.IsCredits ? "sets.unit_credits" : set.IsTyrium ? "sets.unit_tyrium" : "sets.unit_luck");
            string Line(List<Step> steps, string lineUnit) => GameText.Get("sets.compact",
                string.Join(" / ", steps.Select(s => s.heleSet ? set.items.Count : s.vanaf)),
                string.Join(" / ", steps.Select(s => s.gelukProcent.ToString("0.##"))), lineUnit);
            string text = Line(StepsOf(set), unit);
            if (set.IsEvent) text += "\n" + Line(Data.bonusCredits, GameText.Get("sets.unit_credits"));
            return text;
        }

        /// <summary>
        /// A set's own non-empty step list takes precedence; otherwise it uses the default list for
        /// its bonus type.
        /// </summary>
        private static List<Step> StepsOf(Set set) => (set.trappen != null && set.trappen.Count > 0) ? set.trappen
            : (set.IsCredits ? Data.bonusCredits : set.IsTyrium ? Data.bonusTyrium : Data.bonus);

        public static int Luck(PlayerProfile p)
        {
            var worn = Worn(p);
            return Data.sets.Where(s => s.IsLuck).Sum(s => Progress(s, worn).Item3);
        }

        /// <summary>De Tyrium-sets — geen Luck.</summary>
        public static int Tyrium(PlayerProfile p)
        {
            var worn = Worn(p);
            return Data.sets.Where(s => s.IsTyrium).Sum(s => Progress(s, worn).Item3);
        }

        /// <summary>Credits — van de borden, de Credits-sets
        /// en wat de event-sets erbij geven.</summary>
        public static int Credits(PlayerProfile p)
        {
            var worn = Worn(p);
            // An event set whose bonus type is credits is counted twice here: once through its own
            // steps and once through the shared credit steps.
            return SignArt.Credits(p)
                 + Data.sets.Where(s => s.IsCredits).Sum(s => Progress(s, worn).Item3)
                 + Data.sets.Where(s => s.IsEvent).Sum(s => Progress(s, worn, Data.bonusCredits).Item3);
        }

        public static Set EventSet(string eventId) => Data.sets.FirstOrDefault(s => s.id == "event_" + eventId);

        /// <summary>Geluk van uiterlijk, sets, borden en wat op de tank zit.</summary>
        public static int TotalLuck(PlayerProfile p)
        {
            int luck = ChibiCatalog.Luck(p.Avatar) + Luck(p) + SignArt.Luck(p);
            var t = p.Current;
            if (t != null)
            {
                // Deck, pet and sticker luck is multiplied by 10, the same factor Progress applies
                // to step percentages, before it is added to the other sources.
                foreach (var id in new[] { t.Deck, t.Pet })
                    luck += DivLuck(BrulArt.FindDiv(id)) * 10;
                foreach (var id in t.Stickers ?? new string[0])
                    luck += BrulArt.StickerLuck(id) * 10;
            }
            return luck;
        }
    }
}
