/*
 * Draws an animated end-of-match report with Unity's immediate-mode GUI: a title with a counting
 * credit total, a reward breakdown panel and a scoreboard under it. Draw turns the reward summary
 * into labelled lines via Lines, sizes the breakdown from them, and shrinks its row height when
 * needed so the scoreboard keeps room. It then hands each panel its rectangle. Every animated
 * value is a function of the caller's time argument, so calling these each frame with a rising
 * time replays the reveal, and DoneAt says when it ends. Draw stores the finds flag, the tyrium
 * callback and the fitted row height in static fields that DrawBreakdown reads during the same
 * call. Finds go through Resolve, which maps a reward key to a name, rarity, kind and icon-drawing
 * closure for DrawFind.
 */
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Meta;
using TankTyrant.Sim.Tanks;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// The match report: title and credits, the reward breakdown, the
    /// scoreboard and the finds (token, cosmetics, new medals).
    public static class MatchReportView
    {
        /// <summary>
        /// Each breakdown line starts LineDelay seconds after the previous one and takes CountTime
        /// seconds to fade and count up. LineProgress, DoneAt and the title animation all derive
        /// from these, so changing either shifts the whole reveal.
        /// </summary>
        const float LineDelay = 0.45f;
        const float CountTime = 0.5f;
        /// <summary>
        /// The unfitted row height; Draw may lower the live value (_lineH) to as little as 15 so
        /// the scoreboard still fits.
        /// </summary>
        const float LineH = 19f;      // per-line height before fitting the card
        const float TotalH = 28f;     // total / scoreboard header rows
        const float ExtraH = 24f;     // tyrium / rank-points / token rows

        static string T(string key, params object[] args) => GameText.Get(key, args);

        /// <summary>
        /// Smoothstep on a clamped input, so times before the start hold at 0 and times after the
        /// end hold at 1. For example, 0.25 gives 0.0625 × 2.5 = 0.156, and 0.5 gives 0.5.
        /// </summary>
        static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// The title word follows the outcome's sign unless titleKey overrides it. The colour
        /// always follows the outcome, even with an override. The font starts 25% larger and eases
        /// to its normal size over CountTime, while the credit figure counts up from zero.
        /// </summary>
        public static void DrawTitle(Rect r, int outcome, long credits, float time, string titleKey = null)
        {
            string text = T(titleKey ??
                (outcome > 0 ? "result.victory" : outcome < 0 ? "result.defeat" : "result.draw"));
            var style = new GUIStyle(NeonGui.Title);
            style.normal.textColor = outcome > 0 ? Palette.Gold
                : outcome < 0 ? Palette.Magenta : Palette.Muted;
            // At time 0 the factor is 1.25. By time 0.5 (CountTime) Smooth reaches 1, so the
            // factor is 1 and the style's own size holds from then on.
            style.fontSize = Mathf.RoundToInt(style.fontSize * (1f + 0.25f * (1f - Smooth(time / CountTime))));
            TextFit.Label(new Rect(r.x, r.y, r.width, r.height * 0.62f), text, style);
            // The credits count in from 0.3 s over 1.6 s. For example, at time 1.1 the input is
            // 0.8 / 1.6 = 0.5, Smooth gives 0.5, and 1000 credits show as 500.
            long shown = (long)Mathf.Round(credits * Smooth((time - 0.3f) / 1.6f));
            UiKit.Label(new Rect(r.x, r.y + r.height * 0.6f, r.width, r.height * 0.4f),
                "<b><size=30><color=#FFD700>" + T("result.credits_earned", KidAmount.Cr(shown)) + "</color></size></b>",
                NeonGui.Center);
        }

        /// <summary>
        /// Builds the mode caption. A mayhem match uses its own caption with the player count and
        /// ignores the other fields. Otherwise the text is the kind plus "NvN", with a difficulty
        /// suffix only for training grounds with a non-negative difficulty.
        /// </summary>
        public static string ModeText(MatchRecord m)
        {
            if (m.MayhemPlayers > 0) return T("mayhem.result_title", m.MayhemPlayers);
            string kind = m.TrainingGrounds ? T("menu.training_grounds") : T("battle.pvp");
            // Difficulty is clamped into 0..2 before indexing, so 5 shows as hard and the negative
            // case never reaches the array.
            string diff = m.TrainingGrounds && m.Difficulty >= 0
                ? " · " + T((new[] { "menu.easy", "menu.normal", "menu.hard" })[Mathf.Clamp(m.Difficulty, 0, 2)]) : "";
            return $"{kind} {m.PlayersPerTeam}v{m.PlayersPerTeam}{diff}";
        }

        /// <summary>
        /// Splits the area between breakdown and scoreboard. The breakdown height is estimated from
        /// the same row counts and sizes DrawBreakdown advances by, and the scoreboard gets
        /// whatever is left below a 10 px gap.
        /// </summary>
        public static void Draw(Rect area, MatchRecord record, PlayerProfile profile, float time,
            bool showFinds = true, System.Action<Rect> tyriumAction = null)
        {
            // DrawBreakdown reads these statics rather than parameters, so they must be set before
            // it runs; each Draw call overwrites the previous values.
            _showFinds = showFinds;
            _tyriumAction = tyriumAction;
            var breakLines = Lines(record.Rewards);
            // Only new medals are counted here, at 22 px each. When finds are hidden they add
            // nothing, just as DrawBreakdown stops before drawing them.
            int finds = showFinds ? record.Rewards?.NewMedals?.Count ?? 0 : 0;
            _lineH = LineH;
            // Header, total row and padding are fixed, plus one row per line. For example, 5 lines
            // and no medals give 40 + 95 + 28 + 10 + 14 = 187 px before the optional rows.
            float breakdownH = 40f + breakLines.Count * LineH + TotalH + 10f + 14f + finds * 22;
            // One extra row when tyrium was won, or on a loss, where DrawBreakdown shows the
            // wins-only note instead.
            if (record.Rewards != null && (record.Rewards.TyriumWon > 0 || record.Outcome < 0)) breakdownH += ExtraH;
            if (record.Rewards != null && record.Rewards.RankPointsDelta != 0) breakdownH += TotalH;
            // Each cosmetic find takes 52 px, matching the 52 px DrawBreakdown advances per find.
            if (showFinds && !string.IsNullOrEmpty(record.CosmeticFound)) breakdownH += 52f;
            if (showFinds && !string.IsNullOrEmpty(record.CosmeticFound2)) breakdownH += 52f;
            if (showFinds && record.TokenLevel > 0) breakdownH += ExtraH;

            var players = record.Players ?? new List<ScoreLine>();
            // most is the size of the largest team. The scoreboard minimum is a 48 px header plus
            // that team's member rows and its team header at 27 px each. For a 3v3 that is 48 + 4
            // × 27 = 156.
            int most = players.Count == 0 ? 0 : players.GroupBy(pl => pl.Team).Max(g => g.Count());
            float minSb = players.Count == 0 ? 0f : 48f + (most + 1) * 27f;
            // Room left for the breakdown after the scoreboard minimum and the 10 px gap between
            // the two panels.
            float room = area.height - 10f - minSb;
            if (breakdownH > room && breakLines.Count > 0)
            {
                // The overflow is spread evenly over the line rows, but a row never drops under 15
                // px. For example, with 250 needed, 200 room and 10 lines, 19 − 5 = 14 is clamped
                // to 15, and the height drops by 4 × 10 = 40 to 210.
                _lineH = Mathf.Max(15f, LineH - (breakdownH - room) / breakLines.Count);
                breakdownH -= (LineH - _lineH) * breakLines.Count;
            }
            // Final cap. The breakdown never exceeds the room left, except that when the room is
            // under half the area it may still take up to half, and the scoreboard is squeezed
            // instead.
            breakdownH = Mathf.Min(breakdownH, Mathf.Max(room, area.height * 0.5f));

            DrawBreakdown(new Rect(area.x, area.y, area.width, breakdownH), record, breakLines, profile, time);
            DrawScoreboard(new Rect(area.x, area.y + breakdownH + 10f, area.width,
                area.height - breakdownH - 10f), players, time);
        }

        /// When the whole report has finished appearing.
        public static float DoneAt(MatchRecord record)
        {
            // Without rewards there are no lines to reveal, so the report counts as done after one
            // second.
            if (record?.Rewards == null) return 1f;
            // The 0.6 s start delay, one LineDelay slot per line plus two more for the total and
            // the rows after it, CountTime for the last one to finish, and a 1.2 s margin. For
            // example, 5 lines give 0.6 + 7 × 0.45 + 0.5 + 1.2 = 5.45 s.
            return 0.6f + (Lines(record.Rewards).Count + 2) * LineDelay + CountTime + 1.2f;
        }

        /// <summary>
        /// Builds the breakdown as (label, amount) pairs. Most amounts are the difference between
        /// two consecutive stage totals in the summary (the After fields), so each line shows what
        /// that step added or removed. A stage with a zero total falls back to the previous one so
        /// differences chain correctly. The order of team, medal and gear lines depends on Order.
        /// </summary>
        static List<(string, long)> Lines(MatchRewards.Summary r)
        {
            // A multiplier counts as applied only when it is positive and not exactly 1000, the
            // neutral value; 0 is treated as unset.
            bool Set(int permille) => permille > 0 && permille != 1000;
            // Shows the permille as a signed percent with one optional decimal. For example, 1150
            // gives "+15%", 900 gives "−10%" (a U+2212 minus) and 1005 gives "+0.5%".
            string PctText(int permille) => string.Format("<color=#C9C0DD>{0}{1:0.#}%</color>",
                permille >= 1000 ? "+" : "−", Mathf.Abs(permille - 1000) / 10f);

            var lines = new List<(string, long)>();
            if (r == null) return lines;
            // An Outcome of −2 means it is not recorded, so it is inferred from ResultCredits:
            // 1500 is a win, 1000 a draw and anything else a loss.
            int outcome = r.Outcome != -2 ? r.Outcome
                : r.ResultCredits == 1500 ? 1 : r.ResultCredits == 1000 ? 0 : -1;
            lines.Add((T(outcome > 0 ? "result.line_win" : outcome == 0 ? "result.line_draw" : "result.line_loss"),
                r.ResultCredits));
            // The difficulty line appears when its multiplier is not neutral or a difficulty was
            // recorded at all; the amount is the change from base credits to the post-difficulty
            // total.
            if (r.DifficultyPermille != 1000 || r.Difficulty >= 0)
            {
                long dLoss = r.AfterDifficulty - r.BaseCredits;
                if (r.AfterDifficulty == 0 && r.BaseCredits > 0) dLoss = 0; // very first ever match: no stamp yet.
                lines.Add((T("result.line_difficulty",
                        T(r.Difficulty == 0 ? "menu.easy" : r.Difficulty == 2 ? "menu.hard" : "menu.normal"))
                    + " " + PctText(r.DifficultyPermille), dLoss));
            }
            // The total the next multipliers build on; it falls back to BaseCredits when no
            // difficulty stage was stamped.
            long start = r.AfterDifficulty > 0 ? r.AfterDifficulty : r.BaseCredits;
            // With Order ≥ 1 the team bonus comes straight after difficulty, so medals later start
            // from AfterTeam. Otherwise the team bonus follows gear in the else branch.
            if (r.Order >= 1 && Set(r.TeamPermille))
                lines.Add((T("result.line_team_short", r.PlayersPerTeam) + " " + PctText(r.TeamPermille),
                    r.AfterTeam - start));
            lines.Add((T("result.line_damage", r.Damage.ToString("N0")), r.Damage));
            // Healing pays half, rounded up: 5 healing gives 3 credits.
            if (r.Healing > 0) lines.Add((T("result.line_healing", r.Healing.ToString("N0")), (r.Healing + 1) / 2));
            if (r.TitleCredits > 0)
            {
                // DrawBreakdown finds this row by comparing its label with the same translated
                // text, to draw the title emblems beside it.
                lines.Add((T("result.line_specials"), r.TitleCredits));
            }
            if (r.FriendlyFirePenalty)
                lines.Add((string.Concat("<color=", Palette.Bad("#FF6A6A"), ">",
                        T("result.friendly_fire"), "</color>"),
                    -(r.Damage + (r.Healing + 1) / 2 + r.ResultCredits)));
            if (r.Order >= 1)
            {
                if (Set(r.MedalPermille))
                    lines.Add((T("result.line_medals") + " " + PctText(r.MedalPermille), r.AfterMedals - r.AfterTeam));
                if (Set(r.GearBonusPermille))
                    lines.Add((T("result.line_gear") + " " + PctText(r.GearBonusPermille), r.AfterGear - r.AfterMedals));
                // Without a tank-rank stage the total stays at AfterGear, so the clan line below
                // still subtracts the right prior stage.
                long ranked = r.AfterTankRank > 0 ? r.AfterTankRank : r.AfterGear;
                if (Set(r.TankRankPermille))
                    lines.Add((T("result.line_tank_rank") + " " + PctText(r.TankRankPermille), ranked - r.AfterGear));
                if (Set(r.ClanPermille))
                    lines.Add((T("result.line_clan") + " " + PctText(r.ClanPermille), r.AfterClan - ranked));
            }
            else
            {
                if (Set(r.MedalPermille))
                    lines.Add((T("result.line_medals") + " " + PctText(r.MedalPermille), r.AfterMedals - start));
                if (Set(r.GearBonusPermille))
                    lines.Add((T("result.line_gear") + " " + PctText(r.GearBonusPermille), r.AfterGear - r.AfterMedals));
                if (Set(r.TeamPermille))
                    lines.Add((T("result.line_team_short", r.PlayersPerTeam) + " " + PctText(r.TeamPermille),
                        r.AfterTeam - r.AfterGear));
                if (Set(r.ClanPermille))
                    lines.Add((T("result.line_clan") + " " + PctText(r.ClanPermille), r.AfterClan - r.AfterTeam));
            }
            // after tracks the latest stage total so the clan-rank and rank lines chain their
            // differences.
            long after = r.AfterClan;
            if (r.ClanRank > 0)
            {
                // Basis points are divided by 100, so 250 shows "+2.5%". When positive, a second
                // diamond-marked copy of the same percentage follows.
                string bonus = "<color=#C9C0DD>+" + (r.ClanRankBp / 100f).ToString("0.##") + "%</color>"
                    + (r.ClanRankBp > 0 ? " <color=#D2BFFF>◆ +" + (r.ClanRankBp / 100f).ToString("0.##") + "%</color>" : "");
                lines.Add((T("result.line_clan_rank", T("clan.rank." + r.ClanRank)) + " " + bonus,
                    r.AfterClanRank - after));
                after = r.AfterClanRank;
            }
            // The rank line shows basis points when present and otherwise the permille; either way
            // its amount is measured from the latest total before it.
            if (r.RankBp > 0 || r.RankPermille > 1000)
            {
                string bonus = r.RankBp > 0 ? "<color=#C9C0DD>+" + (r.RankBp / 100f).ToString("0.##") + "%</color>"
                    : PctText(r.RankPermille);
                string boost = r.TyriumRankBp > 0
                    ? " <color=#D2BFFF>◆ +" + (r.TyriumRankBp / 100f).ToString("0.##") + "%</color>" : "";
                lines.Add((T("result.line_rank", T(RankedRanks.NameKey(r.Rank))) + " " + bonus + boost, r.AfterRank - after));
            }
            // The last stage before the map bonus: rank if stamped, else clan rank if the player
            // has one, else clan.
            long mapFrom = r.AfterRank > 0 ? r.AfterRank : r.ClanRank > 0 ? r.AfterClanRank : r.AfterClan;
            // Map, sets and booster only list gains (above 1000), unlike Set, which also lists
            // reductions.
            if (r.MapPermille > 1000)
                lines.Add((T("result.line_random_map") + " " + PctText(r.MapPermille), r.AfterMap - mapFrom));
            if (r.SetPermille > 1000)
                lines.Add((T("result.line_sets") + " " + PctText(r.SetPermille),
                    r.AfterSets - (r.AfterMap > 0 ? r.AfterMap : mapFrom)));
            if (r.BoostPermille > 1000)
                lines.Add((T("result.line_booster") + " " + PctText(r.BoostPermille), r.AfterBoost - r.AfterSets));
            // The training line is measured from the latest stamped stage among booster, sets and
            // the pre-map total.
            if (r.TrainingGrounds)
                lines.Add((T("result.line_training"),
                    r.AfterMode - (r.AfterBoost > 0 ? r.AfterBoost : r.AfterSets > 0 ? r.AfterSets : mapFrom)));
            return lines;
        }

        /// <summary>
        /// Cache of emblem textures by key. A failed Resources.Load stores null, so TryGetValue
        /// still succeeds next time and the load is not repeated.
        /// </summary>
        static readonly Dictionary<string, Texture2D> Emblems = new Dictionary<string, Texture2D>();
        public static Texture2D Emblem(string key)
        {
            if (!Emblems.TryGetValue(key, out var tex))
                Emblems[key] = tex = Resources.Load<Texture2D>("UI/Titles/" + key);
            return tex;
        }

        /// <summary>
        /// Progress of line index at the given time. For example, index 2 at time 1.7 gives (1.7 −
        /// 0.6 − 0.9) / 0.5 = 0.4. The total row uses index lines.Count, one slot after the last
        /// line.
        /// </summary>
        static float LineProgress(float time, int index) =>
            Mathf.Clamp01((time - 0.6f - index * LineDelay) / CountTime);

        /// <summary>
        /// Draws the breakdown panel from top to bottom, with a running y in top. The rows are the
        /// reward lines, then the total, tyrium, rank points, token, cosmetic finds and new medals.
        /// Everything after the lines appears only once the slot after the last line has started.
        /// </summary>
        static void DrawBreakdown(Rect area, MatchRecord record, List<(string label, long amount)> lines,
            PlayerProfile profile, float time)
        {
            MatchRewards.Summary reward = record.Rewards;
            UiKit.Draw(area, "panel");
            TextFit.Label(new Rect(area.x + 16f, area.y + 6f, area.width - 32f, 26f),
                "<b>" + T("result.breakdown") + "</b>", NeonGui.Label);
            // Daily and weekly credits share the header row, right-aligned against the title, and
            // appear after the first second.
            if (record.DailyCredits > 0 || record.WeeklyCredits > 0)
            {
                // One line, at its moment among the other payouts.
                if (time > 1.0f)
                {
                    var parts = new List<string>();
                    if (record.DailyCredits > 0) parts.Add(T("daily.done_line", KidAmount.Cr(record.DailyCredits)));
                    if (record.WeeklyCredits > 0) parts.Add(T("daily.week_line", KidAmount.Cr(record.WeeklyCredits)));
                    UiKit.Label(new Rect(area.x + 16f, area.y + 6f, area.width - 32f, 26f),
                        "<b><color=#FFD24A>" + string.Join("  ·  ", parts) + "</color></b>",
                        new GUIStyle(NeonGui.Label) { alignment = TextAnchor.MiddleRight });
                }
            }
            // Without a reward summary only the header and the daily/weekly note are drawn.
            if (reward == null) return;
            float top = area.y + 36f;
            for (int i = 0; i < lines.Count; i++)
            {
                float p = LineProgress(time, i);
                // Later lines start later, so the first line at zero progress means none after it
                // has started either.
                if (p <= 0f) break;
                var (label, amount) = lines[i];
                // Uses the row height Draw fitted, not LineH, so the rows fill the height Draw
                // reserved.
                Rect row = new Rect(area.x + 10f, top, area.width - 20f, _lineH - 2f);
                // Alternating stripe strength, faded in with the row's progress.
                NeonGui.Fill(row, new Color(1f, 1f, 1f, (i % 2 == 0 ? 0.03f : 0.06f) * p));
                var labelStyle = new GUIStyle(NeonGui.Label) { fontSize = 14, alignment = TextAnchor.MiddleLeft,
                    clipping = TextClipping.Overflow, padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0) };
                labelStyle.normal.textColor = new Color(1f, 1f, 1f, p);
                // The label slides in from 30 px to the right and settles as progress reaches 1.
                float slide = (1f - Smooth(p)) * 30f;
                TextFit.Label(new Rect(row.x + 8f + slide, row.y, row.width - 180f, row.height), label, labelStyle);
                if (label == T("result.line_specials"))
                {
                    // The titles themselves: their emblems with counts, and a
                    // tooltip listing each with the credits it brought in.
                    if (reward?.Titles != null)
                    {
                        // Emblems start 14 px after the measured label width, following the same
                        // slide.
                        float cx = row.x + 8f + slide + labelStyle.CalcSize(new GUIContent(label)).x + 14f;
                        var sorted = new List<TitleCount>(reward.Titles);
                        // Sorted by credits, highest first, so the most valuable titles get the
                        // emblem slots and lead the tooltip.
                        sorted.Sort((a, b) => b.Credits.CompareTo(a.Credits));
                        string tip = T("result.specials_tip");
                        // The tooltip lists titles with a positive count, with trailing '!', space
                        // and '¡' trimmed from their names.
                        foreach (var t in sorted) if (t.Count > 0)
                            tip += "\n" + (t.Key == "kill" ? T("result.line_kills")
                                : T("title." + t.Key).TrimEnd('!', ' ', '¡'))
                                + $" ×{t.Count}: +{t.Credits:N0} Cr";
                        HoverText.Request(new Rect(row.x, row.y, row.width - 180f, row.height), tip);
                        foreach (TitleCount t in sorted)
                        {
                            // Emblems stop once the cursor is within 230 px of the row's right
                            // edge, keeping the amount column clear. Later entries are still
                            // visited but skipped.
                            if (t.Count <= 0 || cx > row.xMax - 230f) continue;
                            var tex = Emblem(t.Key);
                            var r = new Rect(cx, row.y + 1f, row.height - 2f, row.height - 2f);
                            // Textures are drawn only on Repaint events, tinted to the row's fade;
                            // GUI.color is restored so later controls are not tinted.
                            if (tex != null && Event.current.type == EventType.Repaint)
                            {
                                var col = GUI.color;
                                GUI.color = new Color(1f, 1f, 1f, p);
                                GUI.DrawTexture(r, tex, ScaleMode.ScaleToFit, true);
                                GUI.color = col;
                            }
                            HoverText.Request(r, (t.Key == "kill" ? T("result.line_kills") : T("title." + t.Key).TrimEnd('!'))
                                + $" ×{t.Count}");
                            TextFit.Label(new Rect(r.xMax + 1, row.y, 40f, row.height),
                                $"<color=#FFD24A>×{t.Count}</color>", labelStyle);
                            // The next emblem starts 34 px past this icon, leaving room for its
                            // count label.
                            cx = r.xMax + 34f;
                        }
                    }
                }
                // The amount counts up with the same eased progress as the fade.
                long shown = (long)Mathf.Round(amount * Smooth(p));
                string color = amount > 0 ? Palette.Good("#7CFF8C") : amount < 0 ? Palette.Bad("#FF6A6A") : "#AAAAAA";
                // The sign is written separately and the figure uses its absolute value, so
                // negatives show the U+2212 minus rather than a hyphen.
                string sign = amount > 0 ? "+" : amount < 0 ? "−" : "";
                TextFit.Label(new Rect(row.xMax - 170f, row.y, 160f, row.height),
                    $"<b><color={color}>{sign}{System.Math.Abs(shown):N0}</color></b>",
                    new GUIStyle(labelStyle) { alignment = TextAnchor.MiddleRight });
                top += _lineH;
            }
            if (LineProgress(time, lines.Count) > 0f)
            {
                NeonGui.Fill(new Rect(area.x + 18f, top + 2f, area.width - 36f, 2f), new Color(1f, 0.84f, 0.2f, 0.6f));
                TextFit.Label(new Rect(area.x + 18f, top + 4f, area.width - 200f, TotalH),
                    "<b>" + T("result.total") + "</b>", NeonGui.Label);
                // The total shows reward.Credits directly, not a sum of the line amounts.
                TextFit.Label(new Rect(area.xMax - 180f, top + 4f, 160f, TotalH),
                    $"<b><color=#FFD700>+{reward.Credits:N0}</color></b>",
                    new GUIStyle(NeonGui.Label) { alignment = TextAnchor.MiddleRight, fontSize = 18,
                        clipping = TextClipping.Overflow });
                top += TotalH + 8f;
                if (reward.TyriumWon > 0)
                {
                    // TyriumChoice 2 reads as given away, 1 as kept, and any other value leaves
                    // the note empty.
                    string choice = record.TyriumChoice == 2 ? T("history.tyrium_given")
                        : record.TyriumChoice == 1 ? T("history.tyrium_kept") : "";
                    TextFit.Label(new Rect(area.x + 18f, top, area.width - 200f, ExtraH),
                        "<color=#D2BFFF>" + T("history.tyrium") + "</color>  <color=#A8AEC2>" + choice + "</color>",
                        NeonGui.Label);
                    TextFit.Label(new Rect(area.xMax - 180f, top, 160f, ExtraH),
                        "<b><color=#D2BFFF>◆ " + Tyrium.FormatEarned(reward.TyriumWon) + "</color></b>",
                        new GUIStyle(NeonGui.Label) { alignment = TextAnchor.MiddleRight });
                    // The caller's callback gets a slot just left of the amount column to draw its
                    // own control there.
                    _tyriumAction?.Invoke(new Rect(area.xMax - 356f, top, 170f, ExtraH));
                    top += ExtraH;
                }
                else if (record.Outcome < 0)
                {
                    TextFit.Label(new Rect(area.x + 18f, top, area.width - 36f, ExtraH),
                        "<color=#A8AEC2>" + T("result.tyrium_wins_only") + "</color>", NeonGui.Small);
                    top += ExtraH;
                }
                if (reward.RankPointsDelta != 0)
                {
                    // Ranked only: the points won or lost, with both sides'
                    // ratings when they are known.
                    int rank = reward.PointsRank > 0 ? reward.PointsRank : reward.Rank;
                    RankMode pointsMode = reward.PointsRank > 0 ? (RankMode)reward.PointsMode : (RankMode)reward.RankMode;
                    RankBadge.Draw(new Rect(area.x + 18f, top + 2f, 20f, 20f), rank, pointsMode);
                    // Both ratings appear only when both are positive.
                    string rating = reward.TeamRating > 0 && reward.EnemyRating > 0
                        ? "  <size=13><color=#C9C0DD>" + T("result.strength",
                            reward.EnemyRating.ToString("N0"), reward.TeamRating.ToString("N0")) + "</color></size>" : "";
                    TextFit.Label(new Rect(area.x + 18f + ExtraH, top, area.width - 200f - ExtraH, ExtraH),
                        T("result.rank_points", RankBadge.ModeName(pointsMode) + " " + T(RankedRanks.NameKey(rank))) + rating,
                        new GUIStyle(NeonGui.Label) { richText = true, wordWrap = false });
                    TextFit.Label(new Rect(area.xMax - 180f, top, 160f, ExtraH),
                        "<b><color=" + (reward.RankPointsDelta > 0 ? Palette.Good("#7CFF8C") : Palette.Bad("#FF8A6A")) + ">" + (reward.RankPointsDelta > 0 ? "+" : "") + reward.RankPointsDelta + "</color></b>",
                        new GUIStyle(NeonGui.Label) { alignment = TextAnchor.MiddleRight });
                    top += ExtraH;
                }
                // Hidden finds end the panel here: no token, cosmetics or medals, matching Draw
                // not reserving their height.
                if (!_showFinds) return;
                if (record.TokenLevel > 0)
                {
                    TextFit.Label(new Rect(area.x + 18f, top, area.width - 36f, ExtraH),
                        "<b><color=" + StatFormat.LevelColor(record.TokenLevel) + ">◈ "
                        + T("result.token_won", T(ItemLevels.NameKeys[record.TokenLevel])) + "</color></b>", NeonGui.Label);
                    top += ExtraH;
                }
                // found is set only when the first key is a chibi item; that case is drawn last,
                // below the other finds.
                ChibiCatalog.Item found = string.IsNullOrEmpty(record.CosmeticFound) ? null : ChibiCatalog.ByKey(record.CosmeticFound);
                if (!string.IsNullOrEmpty(record.CosmeticFound2))
                {
                    // The second find always goes through DrawFind and sits above the first.
                    DrawFind(new Rect(area.x + 10f, top, area.width - 20f, 48f), record.CosmeticFound2);
                    top += 52f;
                }
                // A first key that is a shot effect also goes through DrawFind.
                if (found == null && ShotFxArt.FromKey(record.CosmeticFound) != null)
                {
                    DrawFind(new Rect(area.x + 10f, top, area.width - 20f, 48f), record.CosmeticFound);
                    top += 52f;
                }
                else if (found == null && !string.IsNullOrEmpty(record.CosmeticFound))
                {
                    // Other first keys are read as "kind/id" and drawn inline: paint, "vlag" flag
                    // or sticker.
                    var pp = record.CosmeticFound.Split('/');
                    PaintArt.Paint paint = pp[0] == "paint" ? PaintArt.Find(pp[1]) : null;
                    if (paint != null)
                    {
                        // A paint shows its swatch stretched into the icon square, and only a
                        // paint advances the row here.
                        if (Event.current.type == EventType.Repaint)
                            GUI.DrawTexture(new Rect(area.x + 18f, top + 2f, 44f, 44f), PaintArt.Swatch(paint.Id),
                                ScaleMode.StretchToFill, false);
                        TextFit.Label(new Rect(area.x + 70f, top + 2f, area.width - 90f, 44f),
                            "<b><color=" + ChibiCatalog.RarityTextHex(paint.Rarity) + ">" + T("result.cosmetic_found", paint.Name, T("look.paint")) + "</color></b>",
                            new GUIStyle(NeonGui.Label) { fontSize = 16 });
                        top += 52f;
                    }
                    var flag = pp[0] == "vlag" ? BrulArt.FindFlag(pp[1]) : null;
                    var sticker = pp[0] == "sticker" ? BrulArt.FindSticker(pp[1]) : null;
                    // When neither a flag nor a sticker matches, the raw id stands as the name.
                    string cname = flag != null ? BrulArt.FlagName(flag.id) : sticker != null ? BrulArt.StickerName(sticker) : pp[1];
                    var ftex = paint != null ? null : BrulArt.Texture(flag != null ? flag.icon : sticker != null ? sticker.file : null);
                    if (ftex != null && Event.current.type == EventType.Repaint)
                        GUI.DrawTexture(new Rect(area.x + 18f, top + 2f, 44f, 44f), ftex, ScaleMode.ScaleToFit, true);
                    if (paint == null)
                    {
                        var fr = new Rect(area.x + 70f, top + 2f, area.width - 90f, 44f);
                        TextFit.Label(fr,
                            "<b><color=" + ChibiCatalog.RarityTextHex((flag != null ? flag.rarity : sticker != null ? sticker.rarity : null))
                            + ">" + T("result.cosmetic_found", cname, T(flag != null ? "look.flags" : "look.stickers")) + "</color></b>",
                            new GUIStyle(NeonGui.Label) { fontSize = 16 });
                    }
                    // Paint already advanced top above, so this row only advances for the flag or
                    // sticker case.
                    if (paint == null) top += 52f;
                }
                if (found != null)
                {
                    ChibiPainter.Icon(new Rect(area.x + 18f, top + 2f, 44f, 44f), found);
                    TextFit.Label(new Rect(area.x + 70f, top + 2f, area.width - 90f, 44f),
                        "<b><color=" + ChibiCatalog.RarityTextHex(found.rarity) + ">"
                        + T("result.cosmetic_found", T("chibi.item." + found.slot + "." + found.id), T("chibi.slot." + found.slot)) + "</color></b>",
                        new GUIStyle(NeonGui.Label) { fontSize = 16 });
                    top += 52f;
                }
            }
            // New medals get 24 px rows; each name carries a tier suffix when the player's profile
            // has a tier for it.
            if (reward.NewMedals == null || !_showFinds) return;
            for (int i = 0; i < reward.NewMedals.Count; i++)
                TextFit.Label(new Rect(area.x + 18f, top + i * 24f, area.width - 36f, 22f),
                    "<b><color=#FFD700>" + T("result.new_medal",
                        T("medal." + reward.NewMedals[i] + ".name") + MedalTierSuffix(profile, reward.NewMedals[i])) + "</color></b>",
                    NeonGui.Small);
        }

        /// <summary>
        /// Lays out the scoreboard. A free-for-all goes to DrawFreeForAll. Otherwise the teams are
        /// spread over one or two columns balanced by row count. Scores grow from zero with the
        /// shared grow factor.
        /// </summary>
        static void DrawScoreboard(Rect area, List<ScoreLine> players, float time)
        {
            UiKit.Draw(area, "panel");
            TextFit.Label(new Rect(area.x + 16f, area.y + 8f, area.width - 32f, TotalH),
                "<b>" + T("result.scoreboard") + "</b>", NeonGui.Label);
            var head = new GUIStyle(NeonGui.Small) { fontSize = 12 };
            // The local player's team comes first and the rest follow in ascending order. With no
            // local player, team 0 counts as yours.
            int myTeam = players.Find(p => p.You)?.Team ?? 0;
            var teams = players.Select(p => p.Team).Distinct()
                .OrderBy(t => t == myTeam ? 0 : 1).ThenBy(t => t).ToList();
            // The best damage sets the crown and the full length of the damage bars.
            int bestDamage = players.Count > 0 ? players.Max(p => p.Damage) : 0;
            // Scores count up from 0.4 s over 1.4 s.
            float grow = Smooth((time - 0.4f) / 1.4f);
            // A free-for-all (3+ sides, one ship each) sorts by damage instead of
            // being chopped into three teams of one.
            if (teams.Count > 2 && teams.All(t => players.Count(p => p.Team == t) == 1))
            {
                DrawFreeForAll(area, players, bestDamage, grow, head);
                return;
            }
            // Any second team means two columns; a lone team uses one.
            bool duel = teams.Count > 1;
            var sides = new List<List<int>> { new List<int>() };
            if (duel)
            {
                sides.Add(new List<int>());
                int[] counts = { 0, 0 };
                foreach (int team in teams)
                {
                    // Each team goes to the column with fewer rows so far (header plus members),
                    // ties to the left. For example, teams of 2, 2 and 1 give left 3, then right
                    // 3, then the third on the left for 5 against 3.
                    int s = counts[0] <= counts[1] ? 0 : 1;
                    sides[s].Add(team);
                    counts[s] += 1 + players.Count(p => p.Team == team);
                }
            }
            else sides[0].AddRange(teams);
            // The taller column sets the row height, capped at 32. For example, a height of 300
            // with 10 rows gives 256 / 10 = 25.6.
            int rows = sides.Max(c => c.Sum(t => 1 + players.Count(p => p.Team == t)));
            float rowH = Mathf.Min(32f, (area.height - 44f) / Mathf.Max(1, rows));
            // Column width after the 8 px gaps between columns.
            float columnWidth = (area.width - (sides.Count - 1) * 8f) / sides.Count;
            for (int s = 0; s < sides.Count; s++)
            {
                Rect column = new Rect(area.x + s * (columnWidth + 8f), area.y, columnWidth, area.height);
                TextFit.Label(new Rect(column.xMax - 200f, column.y + 12f, 90f, 20f),
                    T("result.col_damage"), new GUIStyle(head) { alignment = TextAnchor.MiddleRight });
                TextFit.Label(new Rect(column.xMax - 100f, column.y + 12f, 84f, 20f),
                    T("result.col_healing"), new GUIStyle(head) { alignment = TextAnchor.MiddleRight });
                DrawTeams(column, sides[s], players, myTeam, bestDamage, grow, rowH);
            }
        }

        /// Free-for-all: every combatant ranked by damage over the card's two
        /// columns; if you'd fall off the board, you take the last slot.
        static void DrawFreeForAll(Rect area, List<ScoreLine> players, int bestDamage, float grow, GUIStyle head)
        {
            // Ranked by damage, with healing breaking ties.
            var combatants = players.OrderByDescending(p => p.Damage).ThenByDescending(p => p.Healing).ToList();
            // Rows per column: half the combatants rounded up, capped by how many 24 px rows fit,
            // and at least 1. For example, 7 players at height 200 give min(4, floor(152 / 24) =
            // 6) = 4, and rowH = min(32, 38) = 32.
            int half = Mathf.Max(1, Mathf.Min(Mathf.CeilToInt(combatants.Count / 2f),
                Mathf.FloorToInt((area.height - 48f) / ExtraH)));
            float rowH = Mathf.Min(32f, (area.height - 48f) / half);
            int shown = Mathf.Min(combatants.Count, half * 2);
            var order = Enumerable.Range(0, shown).ToList();
            // A missing local player gives −1, which never exceeds shown, so the order is left as
            // is.
            int you = combatants.FindIndex(p => p.You);
            if (you >= shown) order[shown - 1] = you; // you ride at the foot of the second column
            var column = (area.width - 8f) / 2f;
            int damageMax = Mathf.Max(1, bestDamage);
            for (int c = 0; c < 2; c++)
            {
                Rect col = new Rect(area.x + c * (column + 8f), area.y, column, area.height);
                TextFit.Label(new Rect(col.xMax - 200f, col.y + 12f, 90f, 20f),
                    T("result.col_damage"), new GUIStyle(head) { alignment = TextAnchor.MiddleRight });
                TextFit.Label(new Rect(col.xMax - 100f, col.y + 12f, 84f, 20f),
                    T("result.col_healing"), new GUIStyle(head) { alignment = TextAnchor.MiddleRight });
            }
            for (int i = 0; i < order.Count; i++)
            {
                int index = order[i];
                var p = combatants[index];
                // The first half of the slots fill the left column and the rest the right.
                int s = i / half;
                var row = new Rect(area.x + s * (column + 8f) + 10f, area.y + 40f + (i % half) * rowH, column - 20f, rowH - 4f);
                Color tc = Palette.Team(p.Team);
                NeonGui.Fill(row, p.You ? new Color(1f, 1f, 1f, 0.12f) : new Color(1f, 1f, 1f, 0.03f));
                // The bar length scales damage against the best, times grow; damageMax of at least
                // 1 avoids a zero divisor.
                NeonGui.Fill(new Rect(row.x, row.yMax - 3f, row.width * grow * p.Damage / damageMax, 2f),
                    new Color(tc.r, tc.g, tc.b, 0.8f));
                NeonGui.Fill(new Rect(row.x, row.y, 4f, row.height), tc);
                string crown = (p.Damage == bestDamage && p.Damage > 0) ? "<color=#FFD700>★</color> " : "";
                string tank = string.IsNullOrEmpty(p.TankId) ? ""
                    : MetaScreens.TankName(TankCatalog.Get(p.TankId));
                string identity = p.Bot && !p.You ? "<color=#8EE6D0>" + p.Name + "</color>" : p.Name;
                // The rank number is the sorted index plus one, so a local player moved into the
                // last slot still shows their true place.
                string label = "<color=#AAB>" + (index + 1) + ".</color> " + crown + (p.You ? "<b>" : "") + identity
                    + (p.You ? "</b>" : "") + "  <size=11><color=#AAB>" + tank + "</color></size>";
                // The report flag appears only when a callback is set and the row is another
                // player with an id; the name area narrows by 26 px to fit it.
                bool flag = ReportFlag != null && !p.You && !string.IsNullOrEmpty(p.PlayerId);
                Rect nameRow = new Rect(row.x + 12f, row.y, row.width - 220f - (flag ? 26 : 0), row.height);
                var nameStyle = new GUIStyle(NeonGui.Label) { fontSize = 15, wordWrap = false,
                    clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft };
                // The font shrinks one step at a time from 15 to no less than 11 until the label
                // fits.
                while (nameStyle.fontSize > 11 && nameStyle.CalcSize(new GUIContent(label)).x > nameRow.width)
                    nameStyle.fontSize--;
                TextFit.Label(nameRow, label, nameStyle);
                if (flag)
                    ReportFlag(new Rect(nameRow.xMax + 2f, row.y, ExtraH, row.height), p);
                TextFit.Label(new Rect(row.xMax - 190f, row.y, 90f, row.height), Mathf.RoundToInt(p.Damage * grow).ToString("N0"),
                    new GUIStyle(NeonGui.Label) { alignment = TextAnchor.MiddleRight, fontSize = 15 });
                TextFit.Label(new Rect(row.xMax - 90f, row.y, 84f, row.height), Mathf.RoundToInt(p.Healing * grow).ToString("N0"),
                    new GUIStyle(NeonGui.Small) { alignment = TextAnchor.MiddleRight });
            }
        }

        /// <summary>
        /// Draws each team in the column as a tinted header with that team's summed damage and
        /// healing, then its members by damage and healing. Every row advances by the shared rowH.
        /// </summary>
        static void DrawTeams(Rect area, List<int> teams, List<ScoreLine> players, int myTeam, int bestDamage,
            float grow, float rowH)
        {
            int damageMax = Mathf.Max(1, bestDamage);
            float top = area.y + 40f;
            foreach (int team in teams)
            {
                var rows = players.Where(p => p.Team == team)
                    .OrderByDescending(p => p.Damage).ThenByDescending(p => p.Healing).ToList();
                Color tc = Palette.Team(team);
                Rect head = new Rect(area.x + 10f, top, area.width - 20f, rowH - 4f);
                NeonGui.Fill(head, new Color(tc.r, tc.g, tc.b, 0.15f));
                // The header reads as your team or the enemy's only by comparing with myTeam, so
                // every other team is labelled enemy.
                TextFit.Label(new Rect(head.x + 10f, head.y, head.width - 220f, head.height),
                    "<b>" + T(team == myTeam ? "hud.team_mine" : "hud.team_enemy") + "</b>",
                    new GUIStyle(NeonGui.Label) { fontSize = 14 });
                TextFit.Label(new Rect(head.xMax - 190f, head.y, 90f, head.height),
                    $"<b>{Mathf.RoundToInt(rows.Sum(m => m.Damage) * grow):N0}</b>",
                    new GUIStyle(NeonGui.Label) { alignment = TextAnchor.MiddleRight, fontSize = 14 });
                TextFit.Label(new Rect(head.xMax - 90f, head.y, 84f, head.height),
                    $"<b>{Mathf.RoundToInt(rows.Sum(m => m.Healing) * grow):N0}</b>",
                    new GUIStyle(NeonGui.Small) { alignment = TextAnchor.MiddleRight });
                top += rowH;
                foreach (var p in rows)
                {
                    Rect row = new Rect(area.x + 10f, top, area.width - 20f, rowH - 4f);
                    NeonGui.Fill(row, p.You ? new Color(1f, 1f, 1f, 0.1f) : new Color(1f, 1f, 1f, 0.03f));
                    NeonGui.Fill(new Rect(row.x, row.yMax - 3f, row.width * grow * p.Damage / damageMax, 2f),
                        new Color(tc.r, tc.g, tc.b, 0.8f));
                    NeonGui.Fill(new Rect(row.x, row.y, 4f, row.height), tc);
                    string crown = (p.Damage == bestDamage && p.Damage > 0) ? "<color=#FFD700>★</color> " : "";
                    // SMALL is a placeholder size tag that Sized replaces once the font size is
                    // known.
                    string alive = p.Alive ? "" : " <size=SMALL><color=#E39A90>KO</color></size>";
                    string tank = string.IsNullOrEmpty(p.TankId) ? ""
                        : MetaScreens.TankName(TankCatalog.Get(p.TankId));
                    string identity = p.Bot && !p.You ? "<color=#8EE6D0>" + p.Name + "</color>" : p.Name;
                    string label = crown + (p.You ? "<b>" : "") + identity + (p.You ? "</b>" : "") + alive
                        + "  <size=SMALL><color=#AAB>" + tank + "</color></size>";
                    // The KO mark and tank name run a few points under the name's own size.
                    string Sized(int size) => label.Replace("<size=SMALL>", $"<size={Mathf.Min(11, size - 4)}>");
                    bool flag = ReportFlag != null && !p.You && !string.IsNullOrEmpty(p.PlayerId);
                    Rect nameRow = new Rect(row.x + 22f, row.y, row.width - 230f - (flag ? 26 : 0), row.height);
                    var nameStyle = new GUIStyle(NeonGui.Label) { fontSize = 15, wordWrap = false,
                        clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft };
                    // Measures the label with its size tags already swapped for the size being
                    // tried, so the smaller tags count in the fit.
                    while (nameStyle.fontSize > 11 && nameStyle.CalcSize(new GUIContent(Sized(nameStyle.fontSize))).x > nameRow.width)
                        nameStyle.fontSize--;
                    TextFit.Fit(nameRow, Sized(nameStyle.fontSize), nameStyle, nameStyle.fontSize);
                    if (flag) ReportFlag(new Rect(nameRow.xMax + 2f, row.y, ExtraH, row.height), p);
                    TextFit.Label(new Rect(row.xMax - 190f, row.y, 90f, row.height), (Mathf.RoundToInt(p.Damage * grow)).ToString("N0"),
                        new GUIStyle(NeonGui.Label) { alignment = TextAnchor.MiddleRight, fontSize = 15 });
                    TextFit.Label(new Rect(row.xMax - 90f, row.y, 84f, row.height), (Mathf.RoundToInt(p.Healing * grow)).ToString("N0"),
                        new GUIStyle(NeonGui.Small) { alignment = TextAnchor.MiddleRight });
                    top += rowH;
                }
            }
        }

        /// Draws a match find — a chibi item, shot effect, paint, flag, sticker
        /// or deck piece — as its icon, its name in its rarity colour and its
        /// kind: as a row, or as a larger card.
        public static void DrawFind(Rect row, string key) =>
            DrawFind(row, key, false);
        /// <summary>
        /// Draws a find either as a compact row (icon left, one wrapped line) or as a centred card
        /// with a glow, a larger icon and two lines of text. Both take their name, rarity, kind and
        /// icon from Resolve.
        /// </summary>
        public static void DrawFind(Rect row, string key, bool card)
        {
            if (!Resolve(key, out string name, out string rarity, out string kind, out var drawIcon)) return;
            string rarityHex = ChibiCatalog.RarityTextHex(rarity);
            if (!card)
            {
                // The icon square is the row height less 8, capped at 56, and centred vertically.
                // For example, a 48 px row gives a 40 px icon 4 px from the top.
                Rect icon = new Rect(row.x + 8f, row.y + (row.height - Mathf.Min(row.height - 8f, 56f)) / 2f,
                    Mathf.Min(row.height - 8f, 56f), Mathf.Min(row.height - 8f, 56f));
                drawIcon(icon);
                TextFit.Label(new Rect(icon.xMax + 14f, row.y, row.xMax - icon.xMax - 22f, row.height),
                    "<b><color=" + rarityHex + ">" + T("result.cosmetic_found", name, kind) + "</color></b>",
                    new GUIStyle(NeonGui.Label) { fontSize = 16, wordWrap = true });
                return;
            }
            // The moment, not just a receipt: a halo of the item's own colour
            // behind a big icon, the name in its rarity, and the word "NEW" under it.
            float size = Mathf.Min(row.height - 12f, 84f);
            // Icon and text are centred as one block; the text is as wide as its
            // longer line, capped so it stays on the card.
            var nameStyle = new GUIStyle(NeonGui.Label) { fontSize = 22, richText = true, alignment = TextAnchor.MiddleLeft };
            // The kind line adds the translated "new" word after the find's kind.
            var kindStyle = new GUIStyle(NeonGui.Small) { fontSize = 15, richText = true, alignment = TextAnchor.MiddleLeft };
            string nameText = "<b><color=" + rarityHex + ">" + name + "</color></b>";
            string kindText = "<color=#C9C3D9>" + kind + " · " + T("result.find_new") + "</color>";
            const float gap = 18f;
            // The text block is as wide as the longer of the two lines, but no wider than the row
            // minus the icon and 60 px of margin.
            float textWidth = Mathf.Min(row.width - size - 60f, Mathf.Max(nameStyle.CalcSize(new GUIContent(nameText)).x,
                kindStyle.CalcSize(new GUIContent(kindText)).x));
            float blockW = size + gap + textWidth;
            // Icon and text are centred together on the row.
            float startX = row.center.x - blockW / 2f;
            Rect iconRect = new Rect(startX, row.center.y - size / 2f, size, size);
            // The glow extends 10 px beyond the icon on each side, in the rarity colour at 35% of
            // the current GUI alpha.
            if (Event.current.type == EventType.Repaint)
            {
                Color burst = RarityColor(rarityHex);
                Color prev = GUI.color;
                GUI.color = new Color(burst.r, burst.g, burst.b, 0.35f * prev.a);
                GUI.DrawTexture(new Rect(iconRect.x - 10f, iconRect.y - 10f, iconRect.width + 20f, iconRect.height + 20f),
                    Glow, ScaleMode.StretchToFill, true);
                GUI.color = prev;
            }
            drawIcon(iconRect);
            TextFit.Label(new Rect(iconRect.xMax + gap, row.center.y - 30f, textWidth + 4, 32f), nameText, nameStyle);
            TextFit.Label(new Rect(iconRect.xMax + gap, row.center.y + 2f, textWidth + 4, ExtraH), kindText, kindStyle);
        }

        /// <summary>
        /// An unparsable colour string falls back to white.
        /// </summary>
        static Color RarityColor(string hex)
            => ColorUtility.TryParseHtmlString(hex, out Color c) ? c : Color.white;

        static Texture2D _glow;
        /// <summary>
        /// A 64 × 64 radial fade built on first use and kept in _glow. Alpha is (1 − d)², with d
        /// the distance from the centre over 32, clamped. The centre gives 1, halfway out gives
        /// 0.25, and the edge and corners give 0.
        /// </summary>
        static Texture2D Glow
        {
            get
            {
                if (_glow != null) return _glow;
                const int size = 64;
                var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                _glow = tex;
                for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
                {
                    // A centre of 31.5 keeps the fade symmetric on an even pixel grid.
                    float d = Mathf.Clamp01(Vector2.Distance(new Vector2(x, y), new Vector2(size / 2f - 0.5f, size / 2f - 0.5f)) / (size / 2f));
                    _glow.SetPixel(x, y, new Color(1f, 1f, 1f, (1f - d) * (1f - d)));
                }
                _glow.Apply();
                return _glow;
            }
        }

        /// Resolves a match-reward key to its own name, rarity, word and icon-draw,
        /// without knowing which type it is — a chibi item, a shot effect, a paint
        /// (`"paint/<id>"`), a flag, a sticker or a deck piece. Icon-drawing is returned as
        /// a closure over that one resource, so each branch fetches its own texture
        /// and the caller just draws.
        static bool Resolve(string key, out string name, out string rarity, out string kind,
            out System.Action<Rect> drawIcon)
        {
            // Lookups run in order: chibi item, shot effect, "paint/" key, then flag, sticker or
            // deck prefixes, with the raw id as the last resort.
            var chibi = ChibiCatalog.ByKey(key);
            if (chibi != null)
            {
                string chibiName = T("chibi.item." + chibi.slot + "." + chibi.id), chibiRarity = chibi.rarity, chibiKind = T("chibi.slot." + chibi.slot);
                name = chibiName; rarity = chibiRarity; kind = chibiKind;
                // The closure captures the item itself, so each draw paints the current icon for
                // it.
                drawIcon = r => ChibiPainter.Icon(r, chibi);
                return true;
            }
            var fx = ShotFxArt.FromKey(key);
            if (fx != null)
            {
                string fxName = ShotFxArt.Name(fx), fxRarity = fx.rarity, fxKind = T("look.fx_" + fx.kind);
                name = fxName; rarity = fxRarity; kind = fxKind;
                // The effect texture is fetched once here and reused by every call of the closure.
                Texture2D fxIcon = BrulArt.Texture(fx.icon);
                drawIcon = r => { if (fxIcon != null && Event.current.type == EventType.Repaint) GUI.DrawTexture(r, fxIcon, ScaleMode.ScaleToFit, true); };
                return true;
            }
            string[] parts = key.Split('/');
            // A key without a slash leaves id empty, and parts[0] is then the whole key.
            string id = parts.Length > 1 ? parts[1] : "";
            if (parts[0] == "paint")
            {
                var paint = PaintArt.Find(id);
                if (paint != null)
                {
                    string paintName = paint.Name, paintRarity = paint.Rarity, paintKind = T("look.paint");
                    name = paintName; rarity = paintRarity; kind = paintKind;
                    drawIcon = r => { if (Event.current.type == EventType.Repaint) GUI.DrawTexture(r, PaintArt.Swatch(paint.Id), ScaleMode.StretchToFill, false); };
                    return true;
                }
            }
            // An unknown key still renders as the raw id on a flag-style card —
            // never throws, never renders blank.
            name = id; rarity = "gewoon"; string kindKey = "look.flags"; string icon = null;
            if (parts[0] == "vlag")
            {
                var flag = BrulArt.FindFlag(id);
                if (flag != null)
                {
                    name = BrulArt.FlagName(flag.id); rarity = flag.rarity; icon = flag.icon;
                }
            }
            else if (parts[0] == "sticker")
            {
                var sticker = BrulArt.FindSticker(id);
                if (sticker != null)
                {
                    name = BrulArt.StickerName(sticker); rarity = sticker.rarity; kindKey = "look.stickers"; icon = sticker.file;
                }
            }
            else if (parts[0] == "div")
            {
                var deck = BrulArt.FindDiv(id);
                if (deck != null)
                {
                    // Deck pieces marked as pets report the pets kind instead of the deck kind.
                    name = BrulArt.DivName(deck); rarity = deck.rarity; kindKey = deck.IsPet ? "look.pets" : "look.deck"; icon = deck.icon;
                }
            }
            kind = T(kindKey);
            // With no icon found the closure draws nothing, but the name and kind are still
            // returned.
            Texture2D tex = BrulArt.Texture(icon);
            drawIcon = r => { if (tex != null && Event.current.type == EventType.Repaint) GUI.DrawTexture(r, tex, ScaleMode.ScaleToFit, true); };
            return true;
        }
        /// <summary>
        /// Gives " · " plus the tier name when the profile holds a positive tier of this medal. An
        /// unknown medal or a tier of 0 adds nothing.
        /// </summary>
        static string MedalTierSuffix(PlayerProfile profile, string id)
        {
            var award = Medals.Get(id);
            int tier = award != null ? Medals.Tier(profile, award) : 0;
            return tier <= 0 ? "" : " · " + T("medal.tier." + tier);
        }

        /// <summary>
        /// Row height of the breakdown lines, fitted by Draw on each call and read by
        /// DrawBreakdown.
        /// </summary>
        static float _lineH = LineH;
        /// <summary>
        /// Optional callback for a control beside the tyrium row; Draw replaces it on every call,
        /// null included.
        /// </summary>
        static System.Action<Rect> _tyriumAction;
        /// Set by callers that support it to add a flag button to a remote
        /// player's scoreboard row; called per row.
        public static System.Action<Rect, ScoreLine> ReportFlag;
        /// <summary>
        /// Whether the current report shows finds; Draw sets it from its argument and DrawBreakdown
        /// stops before the finds when it is false.
        /// </summary>
        static bool _showFinds = true;
    }
}
