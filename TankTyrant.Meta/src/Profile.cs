using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Sim;

namespace TankTyrant.Meta;

/// <summary>One spend of the premium currency that is going out but not yet confirmed.</summary>
[Serializable]
public sealed class TyriumBuy
{
    public string Key;
    public long Units;
    public long At;
    public bool Used;
}

[Serializable]
public sealed class PlayerProfile
{
    public const int CurrentVersion = 2;

    /// <summary>Earned in matches and missions. The grind currency.</summary>
    public long Credits;
    /// <summary>The premium currency.</summary>
    public long Tyrium;
    /// <summary>Thousandths of a unit over the whole number.</summary>
    public int TyriumFraction;
    /// <summary>End of the boost; zero for none.</summary>
    public long BoostUntil;
    /// <summary>Tyrium for every spend still waiting on the server.</summary>
    public long PendingTyrium;
    public string PendingTicket;
    public string PendingProof;
    public string MapChoice;
    public string Clan;
    public string ClanTag;
    public int ClanRank;
    public int ClanId;
    public int ClanMembers;
    /// <summary>
    /// Tokens holds nine slots.
    /// </summary>
    public int[] Tokens = new int[9];

    public int RankPoints;
    public int PvPRankPoints;
    public int PvERankPoints;
    /// <summary>
    /// Computed from RankPoints alone, not from the PvP or PvE points.
    /// </summary>
    public int RankedRank => RankedRanks.RankOf(RankPoints);
    public int RankedMatches, PvPMatches, PvEMatches;
    public bool RanksSplit;
    public int RankShownInBattle;

    /// <summary>What the player is called, or null before they have been asked.</summary>
    public string PlayerName;
    /// <summary>The last name the client sent was not allowed, so it needs asking for again.</summary>
    public bool NameRejected;
    /// <summary>The server's id for this player.</summary>
    public string ServerPlayerId;
    /// <summary>What a friend types to find this player.</summary>
    public string FriendCode;
    /// <summary>New accounts get a short walk through what the menus are for. Offered once,
    /// whether or not anyone takes it.</summary>
    public bool TutorialOffered;
    /// <summary>The short guided walk through the game. Kept apart from
    /// <see cref="TutorialOffered"/>.</summary>
    public bool TutorialDone;
    /// <summary>This player's number in the game's numbering, minted by the server.</summary>
    public int PilotNumber;

    public string ServerSecret;
    public long CloudVersion;
    public bool CloudDirty;
    public long ClanTyriumDonated;

    /// <summary>
    /// Version starts at the current value, so a fresh profile needs no migration.
    /// </summary>
    public int Version = CurrentVersion;
    public string ClanFlag = "";
    public List<string> ClanHonours = new();
    public List<ClassXpEntry> ClassXp = new();
    public ClanTogether ClanTogether = new();
    public List<string> EventSets = new();
    public List<string> GiftedCosmetics = new();
    public List<string> GiftsReceived = new();
    /// <summary>
    /// -1 means no match is underway.
    /// </summary>
    public int MatchUnderway = -1;
    public string LeftMatch = "";
    public int SelectedTank;

    public List<ItemInstance> Inventory = new();
    public List<string> GemInventory = new();
    public List<OwnedTank> Tanks = new();
    /// <summary>The bag starts at 25 slots.</summary>
    public const int StartInventorySlots = 25;
    public int InventorySlots = StartInventorySlots;
    public int InventorySlotsBought;
    /// <summary>Tank slots bought on top of the two a pilot starts with.</summary>
    public int TankSlotsBought;
    /// <summary>Recon flags owned, how many the pilot takes into a match, and whether the ones
    /// not owned are paid in Tyrium instead of credits (see <see cref="Meta.Flags"/>).</summary>
    public int Flags, FlagsToUse;
    public bool FlagsPayWithTyrium;
    public int SpendLimitCents;
    public bool BlackTyrant;
    public bool Founder;
    public bool TessIntroSeen;
    /// <summary>Progress through the getting-started tour.</summary>
    public int OnboardingState;
    /// <summary>Turns the pilot's hints off.</summary>
    public bool HintsOff;
    /// <summary>When the guided tour started, zero when not.</summary>
    public long OnboardingStartedAt;
    /// <summary>One-time migration flag for clearing cosmetic ownership once.</summary>
    public bool CosmeticsRelocked;
    public List<string> HintsSeen = new();
    public AvatarLook Avatar = AvatarLook.Default(AvatarBody.Male);
    public List<string> OwnedCosmetics = new();
    /// <summary>Every Tyrium purchase that the server has not confirmed yet.</summary>
    public List<TyriumBuy> TyriumBuys = new();
    public int PendingBatchCount;
    public bool EasyMode;
    public bool NoobMode;
    public int NoobFreeUps;
    public List<string> Backdrops = new();
    /// <summary>The backdrop drawn behind the tank, empty for none.</summary>
    public string Backdrop = "";
    public List<string> Wishlist = new();
    public List<string> WishColors = new();
    public List<string> RankPieces = new();
    public List<string> TasksDone = new();
    public List<string> Visited = new();
    /// <summary>Which welcome reward has been put up for this save.</summary>
    public string WelcomeSeen = "";
    public string OnboardingDay = "";
    public List<MatchRecord> RecentMatches = new();
    public List<long> RecentCredits = new();
    /// <summary>Damage in recent battles, which sets the daily damage target.</summary>
    public List<int> RecentDamage = new();
    public List<ProgressOp> PendingOps = new();
    public string PendingBatch = "";
    /// <summary>What the server last said our profile was, raw.</summary>
    public string AuthorityLast = "";
    public int[] EasyTiers = new int[18];
    public string DailyDay = "";
    public List<DailyMission> Daily = new();
    public bool DailyBonusPaid;
    public long DailyReward;
    public string WeeklyWeek = "";
    public DailyMission Weekly;
    public long WeeklyReward;
    public int LastDailyChest;
    public int LastWeeklyChest;
    public long NextUid = 1;

    /// <summary>
    /// Returns null when no item has this uid.
    /// </summary>
    public ItemInstance Find(long uid) => Inventory.Find(i => i.Uid == uid);

    // Lifetime totals.
    public long TotalDamage, TotalHealing;
    public int WinsAlive, HardWins, BigDamageMatches, AbilitiesUsedTotal, BigBattles;
    public int MatchesPlayed, MatchesWon;
    public long CreditsEarned;
    public List<FeatCount> Feats = new();
    /// <summary>Earned feats the player chose to display, by Feat id.</summary>
    public List<string> ActiveMedals = new();

    /// <summary>The signature hook set. Empty means no set chosen yet.</summary>
    public string HookSet = "";

    /// <summary>Consecutive days played.</summary>
    public int StreakDay;
    /// <summary>The date the streak was last counted on, yyyy-MM-dd.</summary>
    public string StreakDate = "";
    public int LossStreak;
    public int StreakMatches;
    public string StreakMatchesDate = "";
    public int CountedMatches;
    public int NextAvatarReward;

    /// <summary>The authority's deterministic stream for what it draws on the pilot's behalf.</summary>
    public long RngState = 12345;

    /// <summary>A new pilot: the starter tank with four ability items equipped, three of level one
    /// and one of level two, each in a different slot.</summary>
    public static PlayerProfile CreateNew(int? seed = null)
    {
        var p = new PlayerProfile { RanksSplit = true };
        // Uses the local clock, so the onboarding start depends on the machine's time zone.
        Onboarding.Start(p, System.DateTime.Now);
        p.Tanks.Add(new OwnedTank { TankId = "starter", Level = 1 });
        // A seed makes the starter loadout repeatable; without one every new pilot can differ.
        var rng = seed.HasValue ? new Random(seed.Value) : new Random();
        var used = new HashSet<ItemSlot>();
        foreach (var level in new[] { 1, 1, 1, 2 })
        {
            // The slot filter keeps the four items in different slots; if a level has no free
            // slot, that item is skipped and the pilot starts with fewer.
            var options = ItemCatalog.Items.Where(i => i.Level == level && i.Kind == ItemKind.Stream && !used.Contains(i.Slot)).ToList();
            if (options.Count == 0) continue;
            var def = options[rng.Next(options.Count)];
            used.Add(def.Slot);
            var inst = Economy.Grant(p, def);
            // Each grant is equipped straight onto the starter tank, which is always Tanks[0] at
            // this point.
            Economy.Equip(p, p.Tanks[0], inst.Uid);
        }
        return p;
    }

    /// <summary>
    /// Every pilot starts with two tank slots.
    /// </summary>
    public int TankSlots => 2 + TankSlotsBought;
    public OwnedTank Current =>
        Tanks.Count == 0 ? null : Tanks[Math.Max(0, Math.Min(SelectedTank, Tanks.Count - 1))];
}
