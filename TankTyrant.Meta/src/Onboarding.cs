using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TankTyrant.Meta;

// Onboarding is a stream of short, mostly one-off helper texts. Each one explains a screen that the
// new player has just opened; a few of them also stand for a chore that pays credits once it is done.
// A text shows one time only.
//
// What this file decides:
//   - which helpers a screen may still show (`HintOn`),
//   - what counts as a chore that has just been done (`Report`, called by the screen),
//   - which steps and pages are still locked (`IsUnlocked`/`IsLocked`/`IsPageLocked`),
//   - when the tour is finished and which gifts are due.
public static partial class Onboarding
{
    // Tour state (OnboardingState on the profile).
    public const int Unknown = 0; // not decided yet: a profile that existed before this rule
    public const int Active  = 1; // tour + chores + helpers
    public const int Done    = 2; // plain game, no tour and no chores

    // Chore ids (one per auto-detected chore).
    public const string OpenHistory  = "open_history";
    public const string EquipModule  = "equip_module";
    public const string BuyModule    = "buy_module";
    public const string FinishDaily  = "finish_daily";
    public const string OpenTree     = "open_tree";
    public const string BuyKit       = "buy_kit";
    public const string PickStyle    = "pick_style";
    public const string ViewSet      = "view_set";
    public const string OpenRanks    = "open_ranks";

    // Helper ids (one per screen; a few chores double as their screens' helpers).
    public const string Credits    = "credits";
    public const string Modules    = "modules";
    public const string Shop       = "shop";
    public const string Daily      = "daily";
    public const string Class      = "class";
    public const string Kits       = "kits";
    public const string Styles     = "styles";
    public const string Sets       = "sets";
    public const string PvP        = "pvp";         // the ranked screen (chore too)
    public const string Open       = "open";
    public const string Tank       = "tank";
    public const string NoobGrow   = "noob_grow";
    public const string NoobMedals = "noob_medals"; // medals, when a first medal is there
    public const string NoobDaily  = "noob_daily";
    public const string NoobRating = "noob_rating";
    public const string NoobLayout = "noob_layout";
    public const string NoobRecord = "noob_record"; // the private record (NoobRecordOpen)
    public const string ClassLevels = "class_levels"; // the upgrade screen of the recruits
    const int NoobFriendsMatches = 3;                // from the third battle on (NoobFriendsOpen)
    public const string NoobUpgraded = "noob_upgraded"; // the stamp that the first recruit has been upgraded
    // The helpers a New player gets (Applies).
    static readonly HashSet<string> NoobSteps = new HashSet<string>
    {
        Result, NoobGrow, Modes, Avatar, NoobRating, Friends, Board, NoobMedals, NoobDaily, NoobLayout, NoobRecord, ClassLevels,
        TessAgain,
    };
    public const string Modes  = "modes";
    public const string Result = "result";
    public const string Replays = "replays";
    public const string Avatar = "avatar";
    public const string Friends = "friends";
    public const string TessAgain = "tess_again";
    public const string Board  = "leaderboard"; // the one leaderboard

    // The clan page's helper.
    public const string ClanHint = "clan";

    // The pages that open with the first match (StepOfPage).
    public const string FirstMatch = "first_match";

    // Every helper and chore, in the order they are suggested.
    public static readonly OnboardingStep[] Steps =
    {
        new OnboardingStep { Id = Result, Matches = 1, Page = Result, Mark = "result.report" },
        new OnboardingStep { Id = Replays, Matches = 1, Page = Result, Mark = "result.replays" },
        new OnboardingStep { Id = NoobGrow, Matches = 1, NoobOnly = true, Page = "hub", Mark = "hub.level|hub.tank" },
        new OnboardingStep { Id = Tank, Matches = 1, Page = "hub", Mark = "hub.tank" },
        new OnboardingStep { Id = Daily, Matches = 1, Silent = true, Task = FinishDaily, Reward = 750, Page = "hub", Mark = "hub.daily" },
        new OnboardingStep { Id = Credits, Matches = 1, Silent = true, Task = OpenHistory, Reward = 500, Page = "history", Mark = "nav.hub" },
        new OnboardingStep { Id = Modes, Matches = 1, Page = "battle", Mark = "battle.modes" },
        new OnboardingStep { Id = Avatar, Matches = 1, Page = Shop, Mark = "shop.basic|shop.sets|shop.tabs" },
        new OnboardingStep { Id = Modules, Matches = 1, Task = EquipModule, Reward = 750, Page = "garage", Mark = "garage.slots" },
        new OnboardingStep { Id = Class, Matches = 1, Task = OpenTree, Reward = 1000, CasualOnly = true, Page = "tree", Mark = "garage.tabs" },
        new OnboardingStep { Id = ClassLevels, Matches = 1, CasualOnly = true, Page = "garage", Mark = "garage.tabs" },
        new OnboardingStep { Id = NoobRating, Matches = 1, NoobOnly = true, Page = "hub", Mark = "hub.rating" },
        new OnboardingStep { Id = Friends, Matches = 1, CasualOnly = true, Page = "hub", Mark = "hub.social|hub.identity" },
        new OnboardingStep { Id = Shop, Matches = 2, Silent = true, Task = BuyModule, Reward = 1000, Page = "shop-modules", Mark = "shop.tabs" },
        new OnboardingStep { Id = Kits, Matches = 2, Silent = true, Task = BuyKit, Reward = 1000, GamerOnly = true, Page = "shop-kits", Mark = "shop.tabs" },
        new OnboardingStep { Id = Styles, Matches = 2, Silent = true, Task = PickStyle, Reward = 750, GamerOnly = true, Page = "shop-modules", Mark = "shop.style" },
        new OnboardingStep { Id = PvP, Matches = 3, Silent = true, Task = OpenRanks, Reward = 750, Page = "ranks", Mark = "nav.ranks" },
        new OnboardingStep { Id = Board, Matches = 3, CasualOnly = true, Page = "ranks", Mark = "board.list|ranks.columns" },
        new OnboardingStep { Id = NoobMedals, Matches = 1, NoobOnly = true, Page = "medals", Mark = "nav.medals" },
        new OnboardingStep { Id = NoobDaily, Matches = 1, NoobOnly = true, Page = "hub", Mark = "hub.daily" },
        new OnboardingStep { Id = NoobLayout, Matches = 1, NoobOnly = true, Page = "hub", Mark = "hub.tank" },
        new OnboardingStep { Id = NoobRecord, Matches = 1, NoobOnly = true, Page = "hub", Mark = "hub.record" },
        new OnboardingStep { Id = Open, Matches = 3, Silent = true, Page = "hub", Mark = "hub.battle" },
        new OnboardingStep { Id = ClanHint, Matches = 3, CasualOnly = true, Page = ClanHint, Mark = "nav.clan" },
        new OnboardingStep { Id = TessAgain, Matches = 3, CasualOnly = true, Page = "hub", Mark = "nav.gear" },
    };

    // Old hint ids and the helpers they are merged into (Migrate). Merging never drops a flag a
    // player has already seen.
    static readonly (string Old, string New)[] Merged =
    {
        ("hp", Tank),
        ("rank", Tank),
        ("maps", Modes),
        ("combine", Avatar),
        ("noob_premium", Avatar),
        ("garage", Modules),
        ("party", Friends),
        ("noob_friends", Friends),
        ("noob_party", Friends),
        ("noob_local", Friends),
        ("noob_ranks", Board),
        ("noob_board", Board),
        ("noob_rank_ladder", Board),
        ("noob_class_levels", ClassLevels),
    };

    // --- Classic tour ---
    public const string TourGift = "onboarding_tyrium"; // the one-time gift for finishing the tour
    public const int TourGiftTyrium = 100;              // its size
    public const string DayTwoGift = "onboarding_day2"; // the gift for the second game day
    public const int DayTwoHours = 12;                  // hours after the tour start before the day-two gift is due
    public const string TourDone = "onboarding_done";   // the stamp Finish() makes whatever the tour path was
    // While it is on, every step counts as unlocked.
    public static bool AllUnlocked = false;

    // Whether a helper applies to this player at all: New player gets its own set of helpers;
    // the others skip New-player-only helpers, Gamer-only ones in easy mode and casual-only ones outside it.
    public static bool Applies(PlayerProfile p, OnboardingStep step)
        => step != null && (p.NoobMode
            ? NoobSteps.Contains(step.Id)
            : !step.NoobOnly && (!step.GamerOnly || !p.EasyMode) && (!step.CasualOnly || p.EasyMode));
    // Is this step open yet? Chores wait for the first match; other steps wait for their match count.
    public static bool IsUnlocked(PlayerProfile p, string id)
    {
        // FirstMatch is not in Steps, so it is handled before the lookup; an id that is not in
        // Steps always counts as unlocked.
        if (id == FirstMatch) return !BeforeFirstMatch(p);
        OnboardingStep s = Step(id);
        // Chores stay shut before the first match, even when AllUnlocked would open the step.
        if (s != null && s.Task != null && BeforeFirstMatch(p)) return false;
        // Outside an active tour every step is open; inside it a step opens once MatchesPlayed
        // reaches its Matches.
        return s == null || AllUnlocked || !IsActive(p) || !(p.MatchesPlayed < s.Matches);
    }
    public static bool IsLocked(PlayerProfile p, string id) => !GamerAllOpen(p) && !IsUnlocked(p, id);
    // A classic player who has played a match has everything open.
    public static bool GamerAllOpen(PlayerProfile p) => !p.EasyMode && !p.NoobMode && p.MatchesPlayed >= 1;
    /// <summary>
    /// Gives 0 for unknown or open steps; for example a step at 3 matches gives 2 after one match.
    /// </summary>
    public static int MatchesToGo(PlayerProfile p, string id) { OnboardingStep s = Step(id); return s != null && !IsUnlocked(p, id) ? s.Matches - p.MatchesPlayed : 0; }

    // The New-player ladder: its stages and their gates, one source of truth.
    public static bool NoobBoardOpen(PlayerProfile p) => p.NoobMode && p.MatchesPlayed >= 6 && (RankedRanks.RankOf(p, RankMode.PvE) > 1 || RankedRanks.RankOf(p, RankMode.PvP) > 1);
    public static bool NoobRanksOpen(PlayerProfile p) => NoobBoardOpen(p);
    public static bool NoobDailyOpen(PlayerProfile p) => p.NoobMode && p.MatchesPlayed >= 8;
    public static bool NoobLayoutDue(PlayerProfile p) => p.NoobMode && p.MatchesPlayed >= 10;
    /// <summary>
    /// The record needs 15 matches and the layout helper already seen, so it always comes after the
    /// layout helper.
    /// </summary>
    public static bool NoobRecordOpen(PlayerProfile p) => NoobLayoutDue(p) && p.MatchesPlayed >= 15 && p.HintsSeen != null && p.HintsSeen.Contains(NoobLayout); // the private stats list, once the layout helper was shown
    public static bool NoobFriendsOpen(PlayerProfile p) => p.NoobMode && p.MatchesPlayed >= NoobFriendsMatches; // from the third battle

    // Whether the New-player Medals card has anything in it.
    public static bool NoobMedalsOpen(PlayerProfile p) => p.NoobMode && Medals.All.Any(m => Medals.Tier(p, m) > 0);

    // The New-player hub shows the recruit levels and the leaderboard helpers itself.
    public static string HintPage(PlayerProfile p, OnboardingStep step)
        => p.NoobMode && (step.Id == ClassLevels || step.Id == Board) ? "hub" : step.Page;
    /// <summary>
    /// The tutorial flag or any played match ends this early state, as does AllUnlocked or a tour
    /// that is not running.
    /// </summary>
    public static bool BeforeFirstMatch(PlayerProfile p)
        => !AllUnlocked && IsActive(p) && p.MatchesPlayed == 0 && !p.TutorialDone;
    // The New-player leaderboard pages open on the ladder's own gate.
    public static bool NoobPageOpen(PlayerProfile p, string page)
        => (page == Board || page == "ranks") && NoobBoardOpen(p);
    // The step that gates a page, or null when the page is never locked by a step.
    public static string StepOfPage(string page)
    {
        switch (page)
        {
            case "garage":
            case "planner":
                return Modules;
            case Shop:
            case "shop-avatar":
                return Avatar;
            case "shop-modules":
                return Shop;
            case "tree":
                return Class;
            case "shop-kits":
                return Kits;
            case "ranks":
            case Board:
                return PvP;
            case ClanHint:
                return Open;
            case "medals":
            case "history":
                return FirstMatch;
            default:
                return null;
        }
    }
    public static bool IsPageLocked(PlayerProfile p, string page)
    {
        string id = StepOfPage(page);
        // A page is locked by its step unless the New-player ladder opens it, and before the first
        // match every page but hub, battle, guide and settings is locked.
        return false
            || (id != null && IsLocked(p, id) && !NoobPageOpen(p, page))
            || (BeforeFirstMatch(p) && page != "hub" && page != "battle" && page != "guide" && page != "settings");
    }

    // --- lookup/active state ---
    public static OnboardingStep Step(string id) => Steps.FirstOrDefault(s => s.Id == id);

    static string Day(DateTime local) => local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    // The tour starts at the first login.
    public static void Start(PlayerProfile p, DateTime nowLocal)
    {
        p.OnboardingState = Active;
        p.OnboardingDay = Day(nowLocal);
        // The DateTime's Kind decides the offset used here; an unspecified Kind is read as local
        // time.
        p.OnboardingStartedAt = new DateTimeOffset(nowLocal).ToUnixTimeSeconds();
    }

    // Move an older profile forward without losing anything: a profile from before the tour is Done
    // with every helper seen; otherwise old hint ids are merged into their current helpers.
    // Safe to call every time; true when something changed.
    public static bool Migrate(PlayerProfile p)
    {
        p.HintsSeen ??= new List<string>();
        p.TasksDone ??= new List<string>();
        p.Visited ??= new List<string>();
        // Unknown is only left here, and Done is final, so later calls run only the merge below.
        if (p.OnboardingState == Unknown)
        {
            // A profile that existed before this rule: nothing may be shown ever again.
            p.OnboardingState = Done;
            foreach (var s in Steps)
                if (!p.HintsSeen.Contains(s.Id))
                    p.HintsSeen.Add(s.Id);
            return true;
        }
        bool changed = false;
        // A merged helper is added only when an old id was seen; old ids are kept, and nothing is
        // ever removed.
        foreach (var (f, n) in Merged)
            if (p.HintsSeen.Contains(f) && !p.HintsSeen.Contains(n)) { p.HintsSeen.Add(n); changed = true; }
        return changed;
    }

    // Is the classic tour running right now?
    public static bool IsActive(PlayerProfile p) => p.OnboardingState == Active;

    // --- helper lines + chores ---
    public static bool TaskDone(PlayerProfile p, string id) => p.TasksDone != null && p.TasksDone.Contains(id);

    // The next helper to suggest on any page: the first unseen one in Steps.
    public static OnboardingStep NextHint(PlayerProfile p) => HintOn(p, null);

    // The next helper one of these pages may still show.
    public static OnboardingStep HintOn(PlayerProfile p, params string[] pages)
    {
        // HintsOff wins over everything, and HintsSeen is created first so the Contains checks
        // below never see null.
        if (p.HintsOff) return null;
        p.HintsSeen ??= new List<string>();
        foreach (var s in Steps)
        {
            // Silent steps are chores with no helper text, so they are never suggested here even
            // when unseen.
            if (s.Silent || !Applies(p, s) || !IsUnlocked(p, s.Id)) continue;
            // A null pages array means any page; otherwise the helper's page, as moved by HintPage
            // for New players, must be in the list.
            if (!p.HintsSeen.Contains(s.Id) && HintReady(p, s) && (pages == null || Array.IndexOf(pages, HintPage(p, s)) >= 0))
                return s;
        }
        return null;
    }

    // The open chores the player may still do while the tour runs.
    public static List<OnboardingStep> Tasks(PlayerProfile p)
    {
        var hot = new List<OnboardingStep>();
        if (!IsActive(p) || p.HintsOff) return hot;
        foreach (var s in Steps)
            if (s.Task != null && Applies(p, s) && Pays(p, s) && IsUnlocked(p, s.Id))
                hot.Add(s);
        return hot;
    }

    // A classic player is paid only for the chores up to the module one.
    static bool Pays(PlayerProfile p, OnboardingStep step)
        => p.EasyMode || p.NoobMode || Array.IndexOf(Steps, step) <= Array.IndexOf(Steps, Step(Modules));

    // A suggestion is ready when the screen has something to show: New-player helpers follow the
    // ladder's gates, plain helpers fade out ten matches after they open.
    static bool HintReady(PlayerProfile p, OnboardingStep step)
    {
        if (step.Id == Board && p.NoobMode) return NoobBoardOpen(p);
        if (step.Id == Friends && p.NoobMode) return NoobFriendsOpen(p);
        if (step.Id == NoobMedals) return NoobMedalsOpen(p); // any top tier at all
        if (step.Id == NoobRecord) return NoobRecordOpen(p);
        if (step.Id == NoobLayout) return NoobLayoutDue(p);
        if (step.Id == NoobRating) return p.Visited != null && p.Visited.Contains(NoobUpgraded); // upgrading the first recruit shows it once
        if (step.Id == NoobDaily) return NoobDailyOpen(p);
        if (step.Id == ClassLevels) return (p.Tanks != null) && p.Tanks.Any(t => !Economy.IsRecruit(t));
        // A plain helper stops being suggested ten matches after its gate: one that opens at 1
        // match is offered through match 10.
        if (step.Task == null) return p.MatchesPlayed < step.Matches + 10;
        // In classic mode the tree helper waits until the player has no upgraded tank yet and can
        // pay for the first upgrade.
        if (step.Id == Class && !p.EasyMode)
            return !(p.Tanks != null && p.Tanks.Any(t => !Economy.IsRecruit(t))) && p.Credits >= Economy.TankUpgradePrice(1);
        return true;
    }

    // Skip the tutorial: chores and helpers end together, and no helper comes back.
    public static void Skip(PlayerProfile p)
    {
        p.OnboardingState = Done;
        p.HintsOff = true;
        p.HintsSeen ??= new List<string>();
        foreach (var s in Steps) if (!p.HintsSeen.Contains(s.Id)) p.HintsSeen.Add(s.Id);
    }

    // Marks one helper as seen, so it is not suggested again.
    public static void SeeHint(PlayerProfile p, string id)
    {
        p.HintsSeen ??= new List<string>();
        if (id != null && !p.HintsSeen.Contains(id)) p.HintsSeen.Add(id);
    }

    // "Run the tour again": forget which helpers were seen, but keep the chore marks.
    public static void ShowHintsAgain(PlayerProfile p)
    {
        p.HintsSeen ??= new List<string>();
        p.HintsSeen.Clear();
        p.HintsOff = false;
    }

    // "New" stays on an open step until the player has visited it.
    public static bool IsNew(PlayerProfile p, string id)
    {
        OnboardingStep s = Step(id);
        p.Visited ??= new List<string>();
        return s != null && IsActive(p) && Applies(p, s) && !IsLocked(p, id) && !p.Visited.Contains(id);
    }

    // Marks a step as visited. No credits, no chore marks.
    public static bool Visit(PlayerProfile p, string id)
    {
        p.Visited ??= new List<string>();
        if (id == null || p.Visited.Contains(id) || !IsActive(p) || IsLocked(p, id)) return false;
        p.Visited.Add(id);
        return true;
    }

    // Report finished work; returns the chore paid with its credits, or null (not tracked, already
    // done, not paid for this player, not unlocked yet).
    public static OnboardingStep Report(PlayerProfile p, string task)
    {
        p.TasksDone ??= new List<string>();
        OnboardingStep step = Steps.FirstOrDefault(s => s.Task == task);
        // A chore pays once: its step id is checked in TasksDone, and a locked, inapplicable or
        // unpaid step gives no credits and no mark.
        if (step == null || !IsActive(p) || !Applies(p, step) || !Pays(p, step) || !IsUnlocked(p, step.Id) || p.TasksDone.Contains(step.Id)) return null;
        p.TasksDone.Add(step.Id);
        p.Credits += step.Reward;
        // Opening a screen does not count as having seen its helper.
        if (task != OpenTree && task != OpenHistory && task != OpenRanks)
            SeeHint(p, step.Id);
        return step;
    }

    // The credits the chain pays out once.
    public static long TotalRewards(bool easyMode)
    {
        // Easy and New players sum every non-Gamer reward, whether or not their mode gets the
        // chore.
        if (easyMode) return Steps.Where(s => !s.GamerOnly).Sum(s => s.Reward);
        // For classic players this must match Pays: the sum of the rewards of the first Steps up
        // to and including Modules.
        return Steps.Take(Array.IndexOf(Steps, Step(Modules)) + 1).Sum(s => s.Reward);
    }

    // The tour is finished once a New player has seen the layout helper, a classic player has seen
    // or done the Open step, or the tour has been finished before.
    public static bool TourFinished(PlayerProfile p)
        => (p.NoobMode && p.HintsSeen != null && p.HintsSeen.Contains(NoobLayout))
            || (IsActive(p) && ((p.HintsSeen != null && p.HintsSeen.Contains(Open)) || TaskDone(p, Open)))
            || (p.GiftsReceived != null && p.GiftsReceived.Contains(TourDone));

    // Ends the tour for good and stamps it.
    public static void Finish(PlayerProfile p)
    {
        // Every step is also marked seen, so no helper returns even when the tour path never
        // showed them.
        p.OnboardingState = Done;     // the tour ended: helpers and chores stop for good
        p.HintsSeen ??= new List<string>();
        foreach (var s in Steps) if (!p.HintsSeen.Contains(s.Id)) p.HintsSeen.Add(s.Id);
        p.GiftsReceived ??= new List<string>();
        if (!p.GiftsReceived.Contains(TourDone)) p.GiftsReceived.Add(TourDone);
    }

    // The gift for finishing the tour is due right away, once.
    public static bool TourGiftDue(PlayerProfile p) => TourFinished(p) && (p.GiftsReceived == null || !p.GiftsReceived.Contains(TourGift));
    public static void TourGiftReceived(PlayerProfile p)
    {
        p.GiftsReceived ??= new List<string>();
        if (!p.GiftsReceived.Contains(TourGift)) p.GiftsReceived.Add(TourGift);
    }

    // The second-day gift: due on a later calendar day, at least DayTwoHours after the tour start.
    public static bool DayTwoDue(PlayerProfile p, DateTime nowLocal, long? nowUnix = null)
    {
        if (!IsActive(p) || (p.GiftsReceived != null && p.GiftsReceived.Contains(DayTwoGift))) return false;
        if (string.IsNullOrEmpty(p.OnboardingDay) || p.OnboardingStartedAt <= 0)
        {
            // A running tour with no anchor is stamped with the current time, so the 12 hours
            // count from this call and the first check never pays.
            Start(p, nowLocal);   // anchors now
            return false;
        }
        long unix = nowUnix ?? new DateTimeOffset(nowLocal).ToUnixTimeSeconds();
        // Integer division floors to whole hours: 43,199 seconds after the start is 11 hours,
        // which is not yet due.
        long hours = (unix - p.OnboardingStartedAt) / 3600;
        // Both rules must hold: starting at 23:00 and asking at 01:00 the next day is a new day
        // but only 2 hours, so the gift is not due yet.
        return Day(nowLocal) != p.OnboardingDay && hours >= DayTwoHours;
    }

    // Hands out the second-day gift once: one token at the level at stake for the current tank
    // (level 1 without one). Returns the token level, or 0 when nothing was due.
    public static int ClaimDayTwo(PlayerProfile p, DateTime nowLocal, long? nowUnix = null)
    {
        if (!DayTwoDue(p, nowLocal, nowUnix)) return 0;
        p.GiftsReceived ??= new List<string>();
        // The gift is stamped before the level is worked out, so it is never claimed twice even if
        // the lookup below throws.
        p.GiftsReceived.Add(DayTwoGift); // claimed once, whatever lands below
        // The level is clamped to 1..8; for example a stake of 0 gives 1 and a stake of 12 gives
        // 8.
        int level = p.Current != null
            ? Math.Max(1, Math.Min(8, Economy.TokenLevelAtStake(p.Current, p)))
            : 1;
        // The array is indexed by level directly, so it holds slots 0 to 8; a missing or shorter
        // array is replaced by a new zeroed one, and any tokens it held are not carried over.
        if (p.Tokens == null || p.Tokens.Length < 9) p.Tokens = new int[9];
        p.Tokens[level]++;
        return level;
    }
}
