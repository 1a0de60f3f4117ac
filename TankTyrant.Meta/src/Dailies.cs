/*
 * Rolls, rerolls and scores the daily and weekly missions kept on a PlayerProfile. Today and
 * ThisWeek roll a new set only when the stored day or week key no longer matches. They seed Random
 * from the player and the date, so the same inputs give the same missions. Swap, SwapWeekly and
 * Record all call them first, so any of these can trigger a roll. Pick chooses for every path and
 * allows at most one mission per family. Record adds one match's progress, pays each mission's
 * reward once, and pays the daily reward again once all three dailies are done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Sim;

namespace TankTyrant.Meta;

/// <summary>A daily mission: something to do today for a little credit.</summary>
[Serializable]
public sealed class DailyMission
{
    public string Kind;
    public int Target;
    public int Progress;
    public bool Done;
    /// <summary>
    /// Set after a reroll; Swap and SwapWeekly refuse to reroll a mission that is swapped or done.
    /// </summary>
    public bool Swapped;
}

/// <summary>
/// Dailies are three missions a day, plus one for the week. Each set is rolled from a seed made
/// of the player and the day, so the same player gets the same missions on the same day.
/// </summary>
public static class DailyMissions
{
    public const int Count = 3;
    public const long MinReward = 1500;
    public const int WeeklyTimes = 7;

    /// <summary>
    /// The damage entry's target is never used, because Make replaces it with DamageTarget.
    /// </summary>
    private static readonly (string Kind, int Target)[] Kinds =
    {
        ("damage", 0), ("heal", 1500), ("play", 3), ("win", 2),
        ("survive", 2), ("hard_win", 1), ("pvp_play", 1), ("pvp_win", 1),
    };

    public static List<DailyMission> Today(PlayerProfile p, string today)
    {
        // A stored set that is short of Count is rolled again even on the same day, which also
        // clears DailyBonusPaid.
        if (p.DailyDay == today && p.Daily != null && p.Daily.Count == Count) return p.Daily;
        p.DailyDay = today;
        p.DailyBonusPaid = false;
        p.DailyReward = RewardFor(p);
        // These are the kinds of the previous stored set, and Pick avoids them where it can.
        var yesterday = (p.Daily ?? new List<DailyMission>()).Select(m => m.Kind).ToList();
        var rng = new Random(Seed(p, today));
        p.Daily = Pick(rng, Count, new List<string>(), yesterday)
            .Select(k => Make(p, k.Kind, k.Target)).ToList();
        return p.Daily;
    }

    public static string Family(string kind) => kind switch
    {
        "win" or "pvp_win" or "hard_win" => "win",
        "play" or "pvp_play" => "play",
        _ => kind,
    };

    private static List<(string Kind, int Target)> Pick(Random rng, int count, List<string> taken,
        List<string> yesterday)
    {
        // Sorting by random keys shuffles the pool. The first pass skips yesterday's kinds, and
        // the second pass lets them back in if the count is still short. Families in taken and
        // already chosen families are skipped, so "win" and "pvp_win" never appear together.
        var pool = Kinds.OrderBy(_ => rng.Next()).ToList();
        var got = new List<(string Kind, int Target)>();
        var used = new HashSet<string>(taken.Select(Family));
        foreach (var strict in new[] { false, true })
        {
            foreach (var (kindName, target) in pool)
            {
                if (got.Count >= count) return got;
                if (used.Contains(Family(kindName))) continue;
                if (!strict && yesterday.Contains(kindName)) continue;
                got.Add((kindName, target));
                used.Add(Family(kindName));
            }
        }
        return got;
    }

    private static int Seed(PlayerProfile p, string day)
    {
        // An empty string stands in when neither id is set. The hash arithmetic can overflow int,
        // which wraps unless the build checks overflow.
        var who = p.ServerPlayerId ?? p.PlayerName ?? "";
        return who.Aggregate(17, (h, c) => h * 31 + c) * 7 +
               day.Aggregate(3, (h, c) => h * 13 + c);
    }

    private static DailyMission Make(PlayerProfile p, string kind, int target) =>
        new() { Kind = kind, Target = kind == "damage" ? DamageTarget(p) : target };

    public static long RewardFor(PlayerProfile p)
    {
        var recent = (p.RecentCredits ?? new List<long>()).ToList();
        // This is half the average of recent credits, rounded to the nearest hundred, with a floor
        // of MinReward. An average of 9,000 gives 4,500. An average of 2,000 gives 1,000, which is
        // raised to 1,500.
        var avg = recent.Count == 0 ? 0 : (long)recent.Average() / 2;
        return Math.Max(MinReward, (avg + 50) / 100 * 100);
    }

    public static int DamageTarget(PlayerProfile p)
    {
        var recent = (p.RecentDamage ?? new List<int>()).ToList();
        var avg = recent.Count == 0 ? 0 : (int)recent.Average();
        // This is three times the average recent damage, rounded to the nearest hundred, with a
        // floor of 2,000. An average of 1,234 gives 3,702, which rounds to 3,700.
        return Math.Max(2000, (avg * 3 + 50) / 100 * 100);
    }

    public static bool Swap(PlayerProfile p, int index, string today)
    {
        var today3 = Today(p, today);
        if (index < 0 || index >= today3.Count || today3[index].Done || today3[index].Swapped) return false;
        // Each slot gets its own seed offset, so rerolling the same slot on the same day gives the
        // same result.
        var rng = new Random(Seed(p, today) + 101 * (index + 1));
        // All three current kinds count as taken, so the replacement's family differs from every
        // mission in the set, including the one it replaces.
        var next = Pick(rng, 1, today3.Select(m => m.Kind).ToList(), new List<string>());
        if (next.Count == 0) return false;
        today3[index] = Make(p, next[0].Kind, next[0].Target);
        today3[index].Swapped = true;
        return true;
    }

    public static string WeekOf(string today)
    {
        if (!DateTime.TryParse(today, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d)) return today;
        // The week starts on Monday. Sunday (0) steps back 6 days, and Wednesday (3) steps back 2.
        // A date that does not parse becomes the week key as given.
        int diff = ((int)d.DayOfWeek + 6) % 7;
        return d.AddDays(-diff).ToString("yyyy-MM-dd");
    }

    public static DailyMission ThisWeek(PlayerProfile p, string today)
    {
        var week = WeekOf(today);
        if (p.WeeklyWeek == week && p.Weekly != null) return p.Weekly;
        p.WeeklyWeek = week;
        p.WeeklyReward = RewardFor(p) * 7;
        // Last week's kind is skipped only on Pick's first pass.
        var taken = p.Weekly == null ? new List<string>() : new List<string> { p.Weekly.Kind };
        // With nothing taken, Pick always finds at least one kind, so [0] exists.
        var pick = Pick(new Random(Seed(p, "week" + week)), 1, new List<string>(), taken)[0];
        p.Weekly = MakeWeekly(p, pick.Kind, pick.Target);
        return p.Weekly;
    }

    private static DailyMission MakeWeekly(PlayerProfile p, string kind, int target)
    {
        var m = Make(p, kind, target);
        // A weekly damage mission needs seven times the daily damage target.
        m.Target *= WeeklyTimes;
        return m;
    }

    public static bool SwapWeekly(PlayerProfile p, string today)
    {
        var m = ThisWeek(p, today);
        if (m.Done || m.Swapped) return false;
        // A different seed from the week's own roll, so the swap does not land on the same order.
        var next = Pick(new Random(Seed(p, "week" + p.WeeklyWeek) + 977), 1,
            new List<string> { m.Kind }, new List<string>());
        if (next.Count == 0) return false;
        p.Weekly = MakeWeekly(p, next[0].Kind, next[0].Target);
        p.Weekly.Swapped = true;
        return true;
    }

    private static int ProgressOf(string kind, int damage, int healing, bool won, bool alive,
        bool pvp, bool hardTrainingGrounds) => kind switch
    {
        "damage" => damage,
        "heal" => healing,
        "play" => 1,
        "win" => won ? 1 : 0,
        "survive" => alive ? 1 : 0,
        "hard_win" => won && hardTrainingGrounds ? 1 : 0,
        "pvp_play" => pvp ? 1 : 0,
        "pvp_win" => pvp && won ? 1 : 0,
        _ => 0,
    };

    /// <summary>Credit owed for one finished match against the day's and the week's missions.
    /// Returns what closed and whether the full-dailies bonus landed too.</summary>
    public static (List<DailyMission> Closed, bool BonusPaid) Record(PlayerProfile p, string today,
        int damage, int healing, bool won, bool alive, bool pvp, bool hardTrainingGrounds)
    {
        var closed = new List<DailyMission>();
        foreach (var m in Today(p, today))
        {
            if (m.Done) continue;
            m.Progress += ProgressOf(m.Kind, damage, healing, won, alive, pvp, hardTrainingGrounds);
            if (m.Progress >= m.Target)
            {
                // Progress is clamped to Target, and Done marks it so the reward is paid only
                // once.
                m.Progress = m.Target;
                m.Done = true;
                p.Credits += p.DailyReward;
                p.CreditsEarned += p.DailyReward;
                closed.Add(m);
            }
        }
        var w = ThisWeek(p, today);
        if (!w.Done)
        {
            w.Progress += ProgressOf(w.Kind, damage, healing, won, alive, pvp, hardTrainingGrounds);
            if (w.Progress >= w.Target)
            {
                w.Progress = w.Target;
                w.Done = true;
                p.Credits += p.WeeklyReward;
                p.CreditsEarned += p.WeeklyReward;
                closed.Add(w);
            }
        }
        bool paid = false;
        // The bonus is paid once per rolled day, because only a new roll in Today clears
        // DailyBonusPaid.
        if (!p.DailyBonusPaid && p.Daily.All(m => m.Done))
        {
            p.DailyBonusPaid = true;
            p.Credits += p.DailyReward;
            p.CreditsEarned += p.DailyReward;
            paid = true;
        }
        return (closed, paid);
    }
}
