using System;
using System.Globalization;
using System.Numerics;
using TankTyrant.Localization;
using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>De rangviseur: een icoon per spelmodus en rang.</summary>
    public static class RankBadge
    {
        /// <summary>Het icoon van een rang in een modus; gecachet.</summary>
        public static Texture2D Icon(int rank, RankMode mode)
        {
            // Ranks outside 1–10 are drawn as the nearest end. The cache arrays are 11 wide, so
            // index 0 is never used.
            rank = Mathf.Clamp(rank, 1, 10);
            var m = (int)mode;
            // A Unity object tests false when it is null or destroyed, so the texture is loaded
            // again in those cases. A failed load stores null, so it is retried on every call.
            return Icons[m, rank] ? Icons[m, rank] :
                Icons[m, rank] = Resources.Load<Texture2D>($"UI/Ranks/rank_{ModeIds[m]}_{rank}");
        }

        /// <summary>Het rangschildje; statisch zonder glans en puls.</summary>
        public static void Draw(Rect r, int rank, RankMode mode, bool own = false, bool still = false)
        {
            var icon = Icon(rank, mode);
            // The icon is fetched before the event check, so layout passes still fill the cache.
            // Only the repaint pass draws.
            if (icon == null || Event.current.type != EventType.Repaint) return;
            if (still) { GUI.DrawTexture(r, icon, ScaleMode.ScaleToFit, true); return; }
            // The rank is clamped again because the effect uses it as its strength, not only to
            // pick the icon.
            BadgeFx.Draw(r, icon, Mathf.Clamp(rank, 1, 10), own, BadgeFx.BadgeShape.Shield);
        }

        /// <summary>Het icoon van een clanrang 1–10. Groot en klein.</summary>
        public static Texture2D ClanIcon(int rank, bool large = false)
        {
            rank = Mathf.Clamp(rank, 1, 10);
            int i = large ? 1 : 0;
            return ClanIcons[i, rank] ? ClanIcons[i, rank] :
                ClanIcons[i, rank] = Resources.Load<Texture2D>((large ? "UI/Ranks/Large/rank_clan_"
                                                                      : "UI/Ranks/rank_clan_") + rank);
        }

        /// <summary>Het clan-rangschildje; zelfde glans en puls als een ranging.</summary>
        public static void DrawClan(Rect r, int rank, bool own = false)
        {
            // This returns before loading, so layout passes never touch the clan cache.
            if (Event.current.type != EventType.Repaint) return;
            // de grootte op het echte scherm, met de schaal van de GUI-matrix meegerekend
            float scale = Mathf.Min(r.width, r.height) * Mathf.Abs(GUI.matrix.lossyScale.x);
            // The large icon is used from 100 screen pixels up. For example, a 64×64 rect under a
            // matrix scale of 2 gives 128, so the large icon is chosen.
            BadgeFx.Draw(r, ClanIcon(rank, scale >= 100f), Mathf.Clamp(rank, 1, 10), own, BadgeFx.BadgeShape.Shield);
        }

        /// <summary>De naam van een ranging, in de taal van de speler.</summary>
        public static string ModeName(RankMode mode) => GameText.Get("rank.mode." + ModeIds[(int)mode]);

        /// <summary>De zijlijst: drie schildjes — Gerangschikt, PvP en Arena.</summary>
        public static void Card(Rect r, PlayerProfile p, Action changed = null)
        {
            UiKit.Card(r);
            // 8 pixels are reserved for padding, 4 at the top and 4 at the bottom. The rest is
            // split into three equal rows.
            float row = (r.height - 8f) / 3f;
            var shown = RankedRanks.ShownMode(p);
            var modes = new[] { RankMode.Ranked, RankMode.PvP, RankMode.PvE };
            for (int j = 0; j < modes.Length; j++)
                Row(new Rect(r.x + 6f, r.y + 4f + j * row, r.width - 12f, row),
                    p, modes[j], modes[j] == shown);
        }

        /// <summary>De spelgids: de drie rangen in één regel — een schildje en de rangnaam. De voortgang
        /// staat in de zijlijst; hier telt het overzicht.</summary>
        public static void Strip(Rect r, PlayerProfile p)
        {
            NeonGui.Fill(r, new Color(0.05f, 0.04f, 0.08f, 0.72f));
            var shown = RankedRanks.ShownMode(p);
            var modes = new[] { RankMode.Ranked, RankMode.PvP, RankMode.PvE };
            var nameStyle = UiKit.TextStyle(14, TextAnchor.MiddleLeft, UiKit.Body);
            // Each cell wants a square icon (the strip height), a 2 px gap, the rank name's width
            // and 8 px of slack. TextFit.Share fits these wants into the strip width.
            var cells = Array.ConvertAll(modes, m => r.height + 2f + nameStyle.CalcSize(new GUIContent(
                GameText.Get(RankedRanks.NameKey(RankedRanks.RankOf(RankedRanks.Points(p, m)))))).x + 8f);
            var widths = TextFit.Share(r.width, cells);
            float x = r.x;
            for (int j = 0; j < modes.Length; j++)
            {
                var mode = modes[j];
                var c = new Rect(x, r.y, widths[j], r.height);
                x += widths[j];
                int points = RankedRanks.Points(p, mode), rank = RankedRanks.RankOf(points);
                var tint = GUI.color;
                // A mode that has not been played is drawn at half alpha. The colour is restored
                // at the end of each cell so the next cell starts undimmed.
                if (!RankedRanks.Played(p, mode)) GUI.color = new Color(1, 1, 1, 0.5f);
                Draw(new Rect(c.x + 4f, c.y + 2f, c.height - 4f, c.height - 4f), rank, mode,
                    own: mode == shown && RankedRanks.Played(p, mode));
                UiKit.Text(new Rect(c.x + c.height + 2f, c.y, c.width - c.height - 4f, c.height),
                    GameText.Get(RankedRanks.NameKey(rank)), 14, TextAnchor.MiddleLeft,
                    mode == shown ? UiKit.Gold : Color.white, font: UiKit.Body);
                // de modus, de rangnaam en de punten als tip
                HoverText.Request(c, ModeName(mode) +
                    $": {GameText.Get(RankedRanks.NameKey(rank))} · {points:N0}");
                GUI.color = tint;
            }
        }

        /// <summary>Eén rij in de zijlijst: een schildje, de rangnaam en de voortgang naar de volgende
        /// rang in die ranging.</summary>
        static void Row(Rect r, PlayerProfile p, RankMode mode, bool shown)
        {
            // The rank comes from the points, so the bar and the label below always agree with the
            // badge.
            int points = RankedRanks.Points(p, mode), rank = RankedRanks.RankOf(points);
            bool played = RankedRanks.Played(p, mode);
            var saved = GUI.color;
            // The colour saved here is restored on the last line. Any early return in between
            // would leave the dimmed tint active.
            if (!played) GUI.color = new Color(1, 1, 1, 0.45f);
            Draw(new Rect(r.x, r.y + 1f, r.height - 2f, r.height - 2f), rank, mode,
                own: shown && played);
            float tx = r.x + r.height + 4f;
            // The name column takes at most 170 px, or 45% of the space beside the badge. The bar
            // fills the rest.
            float bar = Mathf.Min(170f, (r.width - r.height) * 0.45f);
            string tip = ModeName(mode) + ": " + GameText.Get(RankedRanks.NameKey(rank)) +
                         (shown ? "\n" + GameText.Get("rank.shown_tip") : "");
            UiKit.Text(new Rect(tx, r.y, bar, r.height), GameText.Get(RankedRanks.NameKey(rank)), 14,
                TextAnchor.MiddleLeft, shown ? UiKit.Gold : Color.white, font: UiKit.Body);
            var area = new Rect(tx + bar + 6f, r.y + r.height / 2f - 9f, r.xMax - tx - bar - 6f, 18f);
            UiKit.Bar(area, RankedRanks.Progress(points), shown ? UiKit.Gold : new Color(0.75f, 0.78f, 0.85f));
            // With ranks 1–10, Thresholds[rank] is the points needed for the next rank. At rank 10
            // there is no next rank, so "top" is shown instead.
            int next = rank < 10 ? RankedRanks.Thresholds[rank] : points;
            UiKit.BarLabel(area, rank < 10 ? $"{points} / {next}" : GameText.Get("rank.top"), 10);
            HoverText.Request(r, tip);
            GUI.color = saved;
        }

        /// <summary>
        /// The first index is (int)mode, so ModeIds must stay in the same order as the RankMode
        /// values.
        /// </summary>
        static readonly Texture2D[,] Icons = new Texture2D[3, 11];
        static readonly string[] ModeIds = { "pve", "pvp", "ranked" };

        /// <summary>De iconen per clanrang 1–10, klein en groot.</summary>
        static readonly Texture2D[,] ClanIcons = new Texture2D[2, 11];
}
    /// <summary>Een groot getal voor de winstanimatie: het getal telt op en de macht van duizend staat
    /// eronder als woord (THOUSAND, MILLION, BILLION…).</summary>
    public static class ReelNumber
    {
        /// <summary>Het afgeronde getal als BigInteger.</summary>
        public static BigInteger Exact(double value) => new(Math.Round(value));

        /// <summary>Het getal dat je ziet en op welke macht het valt.</summary>
        public static (string number, string name) Words(BigInteger value, float k)
        {
            string s = value.ToString(CultureInfo.InvariantCulture);
            // Each group of three digits raises the power. For example, 1234567 has 7 digits,
            // (7−1)/3 = 2, so it shows 1 MILLION.
            int power = Math.Max(0, (s.Length - 1) / 3);
            // Past TRIGINTILLION the power stays fixed, and the leading number keeps growing past
            // 999.
            power = Math.Min(power, Names.Length - 1);
            // The cap keeps the later cast to long in range. Math.Pow(k, 2.2) eases the count in:
            // at k = 0.5 it shows about 22% of the final number.
            double shown = (double)BigInteger.Min(value / BigInteger.Pow(1000, power),
                                                  new BigInteger(long.MaxValue / 2)) *
                           Math.Pow(k, 2.2);
            // The shown number is never below 1, even for a value of 0 or at the first frame.
            return (Math.Max(1L, (long)Math.Round(shown)).ToString("N0",
                    CultureInfo.InvariantCulture), Names[power]);
        }

        public static void Draw(Rect area, BigInteger value, float since, string line, string tagline)
        {
            // The count runs for 1.6 s and then holds at the final number.
            float k = Mathf.Clamp01(since / 1.6f);
            var (digits, word) = Words(value, k);
            UiKit.Text(new Rect(area.x, area.y, area.width, 110f), digits, 110,
                       TextAnchor.MiddleLeft, UiKit.Gold);
            UiKit.Text(new Rect(area.x, area.y + 104f, area.width, 60f), word, 54, TextAnchor.MiddleLeft,
                       UiKit.Gold);
            if (k >= 1f)
            {
                // het exacte getal zodra de telling klaar is
                UiKit.Text(new Rect(area.x, area.y + 166f, area.width, 26f),
                           value.ToString("N0", CultureInfo.InvariantCulture), 14, TextAnchor.MiddleLeft,
                           UiKit.Muted, font: UiKit.Body);
            }
            // The line and tagline fade in from 1.7 s to 2.1 s, after the count has finished.
            float a = Mathf.Clamp01((since - 1.7f) / .4f);
            if (a <= 0f) return;
            var saved = GUI.color;
            GUI.color = new Color(1, 1, 1, a);
            UiKit.Text(new Rect(area.x, area.y + 204f, area.width, 50f), line, 38,
                       TextAnchor.MiddleLeft, Color.white);
            UiKit.Text(new Rect(area.x, area.y + 256f, area.width, 40f), tagline, 26,
                       TextAnchor.MiddleLeft, UiKit.Muted, font: UiKit.Body);
            GUI.color = saved;
        }

        /// <summary>De namen van de machten van duizend (korte schaal), tot en met TRIGINTILLION.</summary>
        static readonly string[] Names =
        {
            "", "THOUSAND", "MILLION", "BILLION", "TRILLION", "QUADRILLION", "QUINTILLION", "SEXTILLION",
            "SEPTILLION", "OCTILLION", "NONILLION", "DECILLION", "UNDECILLION", "DUODECILLION",
            "TREDECILLION", "QUATTUORDECILLION", "QUINDECILLION", "SEXDECILLION", "SEPTENDECILLION",
            "OCTODECILLION", "NOVEMDECILLION", "VIGINTILLION", "UNVIGINTILLION", "DUOVIGINTILLION",
            "TREVIGINTILLION", "QUATTUORVIGINTILLION", "QUINVIGINTILLION", "SEXVIGINTILLION",
            "SEPTENVIGINTILLION", "OCTOVIGINTILLION", "NOVEMVIGINTILLION", "TRIGINTILLION"
        };
    }
}
