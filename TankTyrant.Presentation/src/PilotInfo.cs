/*
 * Carries what a match needs to show and equip one pilot: identity, ranks, cosmetic choices and 18
 * equipment slots holding item ids, kit counts and item scores. Of fills it from a player profile
 * and its current tank, falling back to empty strings for unset cosmetics. Bot fills it from a
 * seed, so with unchanged catalogues the same seed, score, rank and difficulty always give the
 * same bot. Empty strings and null item ids stand for nothing chosen or equipped.
 */
using System;
using System.Linq;
using TankTyrant.Meta;
using TankTyrant.Sim;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// L'identité et l'aspect de chaque pilote.
    /// </summary>
    public sealed class PilotInfo
    {
        public bool Human;
        public string Name;
        public string ClanTag = "";
        public int PilotNumber;
        public int ClassLevel;
        public int GearScore = 1;
        public bool Incognito;
        public AvatarLook Look;
        /// <summary>
        /// Kits, ItemScores and Items are parallel arrays indexed by the same 18 equipment slots.
        /// </summary>
        public (int Uses, int Repairs)[] Kits = new (int, int)[18];
        public RankMode RankMode;
        public int TankRank = 1;

        public int[] ItemScores = new int[18];
        public string[] Items = new string[18];
        public int Rank = 1;
        /// <summary>Porte l'exploit living_legend.</summary>
        public bool Legend;
        /// <summary>
        /// Three flag slots and two sticker slots; Of and Bot both keep these sizes.
        /// </summary>
        public string[] Flags = new string[3];
        public string[] Stickers = new string[2];
        public string Deck = "";
        public string Pet = "";
        /// <summary>Identifiants du catalogue PaintArt.</summary>
        public string HullPaint = "";
        public string BarrelPaint = "";
        public string Trail = "";
        public string Impact = "";
        public string Kill = "";
        public string Projectile = "";
        public string Sign = "";
        /// <summary>La première distinction du clan.</summary>
        public string Honour = "";

        /// <summary>Le pilote d'un compte, vu du dehors.</summary>
        public static PilotInfo Of(PlayerProfile p)
        {
            // Only the currently selected tank is described.
            var tank = p.Current;
            var info = new PilotInfo
            {
                Name = p.PlayerName,
                ClanTag = p.ClanTag ?? "",
                PilotNumber = p.PilotNumber,
                Legend = Medals.FeatCount(p, "living_legend") > 0,
                Honour = p.ClanHonours != null && p.ClanHonours.Count > 0 ? p.ClanHonours[0] : "",
                ClassLevel = ClassXp.Shown(ClassXp.Of(p, tank.TankId)),
                GearScore = LoadoutCalculator.Compute(p, tank).GearScore,
                TankRank = tank.Level,
                Rank = RankedRanks.ShownRank(p),
                RankMode = RankedRanks.ShownMode(p),
                Flags = ClanFlagArt.Resolve(tank.Flags ?? new string[3], p.ClanFlag),
                Stickers = ClanFlagArt.Resolve(tank.Stickers ?? new string[2], p.ClanFlag),
                Deck = tank.Deck ?? "",
                Pet = tank.Pet ?? "",
                HullPaint = tank.HullPaint ?? "",
                BarrelPaint = tank.BarrelPaint ?? "",
                Trail = tank.Trail ?? "",
                Impact = tank.Impact ?? "",
                Kill = tank.Kill ?? "",
                Projectile = tank.Projectile ?? "",
                Sign = tank.Sign ?? "",
                Look = RankSets.BattleLook(p)
            };
            // Assumes tank.Equipped has at least 18 entries. An empty or unknown slot leaves a
            // null item id with kits of (0, 0) and a score of 0.
            for (int i = 0; i < 18; i++)
            {
                var item = p.Find(tank.Equipped[i]);
                info.Items[i] = item?.DefinitionId;
                if (item != null)
                {
                    info.Kits[i] = LoadoutCalculator.Kits(item);
                    info.ItemScores[i] = LoadoutCalculator.ItemPowerWithKits(item);
                }
            }
            return info;
        }

        /// <summary>Un bot à l'équipement proche du score visé.</summary>
        public static PilotInfo Bot(int seed, int targetScore, int tankRank = 1, int difficulty = 1)
        {
            // System.Random with a fixed seed repeats its sequence, so the order of draws below
            // decides what each seed produces. Inserting a draw changes every later result.
            var rng = new Random(seed);
            // Name stays null and Human stays false for bots.
            var bot = new PilotInfo { Look = ChibiCatalog.Random(seed) };
            // Next excludes its upper bound, so difficulty 0 or below gives rank 1 to 3,
            // difficulty 1 gives 3 to 6, and higher gives 5 to 9.
            bot.Rank = difficulty <= 0 ? rng.Next(1, 4)
                : (difficulty == 1 ? rng.Next(3, 7) : rng.Next(5, 10));
            // Un drapeau une fois sur deux, un autocollant une fois sur trois.
            if (rng.Next(2) == 0 && BrulArt.Flags.Count > 0)
                bot.Flags[0] = BrulArt.Flags[rng.Next(BrulArt.Flags.Count)].id;
            if (rng.Next(3) == 0 && BrulArt.Stickers.Count > 0)
                bot.Stickers[0] = BrulArt.Stickers[rng.Next(BrulArt.Stickers.Count)].id;

            // Pets and decks come from the same list, split by IsPet.
            var decks = BrulArt.Diversen.Where(d => !d.IsPet).ToList();
            var pets = BrulArt.Diversen.Where(d => d.IsPet).ToList();
            if (rng.Next(3) == 0 && decks.Count > 0)
                bot.Deck = decks[rng.Next(decks.Count)].id;
            if (rng.Next(3) == 0 && pets.Count > 0)
                bot.Pet = pets[rng.Next(pets.Count)].id;

            // Les effets se tirent avec un dé à part.
            var fxRng = new Random(seed ^ 0x5F3759DF);
            // Trail and impact each appear one time in four.
            if (fxRng.Next(4) == 0 && ShotFxArt.Trails.Count > 0)
                bot.Trail = ShotFxArt.Trails[fxRng.Next(ShotFxArt.Trails.Count)].id;
            if (fxRng.Next(4) == 0 && ShotFxArt.Impacts.Count > 0)
                bot.Impact = ShotFxArt.Impacts[fxRng.Next(ShotFxArt.Impacts.Count)].id;
            // Un effet d'élimination une fois sur dix, un projectile une fois sur cinq.
            var killPool = ShotFxArt.PlayableOfKind(2);
            if (fxRng.Next(10) == 0 && killPool.Count > 0)
                bot.Kill = killPool[fxRng.Next(killPool.Count)].id;
            var projPool = ShotFxArt.PlayableOfKind(3);
            if (fxRng.Next(5) == 0 && projPool.Count > 0)
                bot.Projectile = projPool[fxRng.Next(projPool.Count)].id;

            // The loadout uses the same seed, so equipment is reproducible too; its arrays are
            // copied element by element into the bot's own arrays.
            var loadout = BotLoadout.For(seed, targetScore, tankRank);
            for (int i = 0; i < 18; i++)
            {
                bot.Items[i] = loadout.Items[i];
                bot.Kits[i] = loadout.Kits[i];
                bot.ItemScores[i] = loadout.ItemScores[i];
            }
            bot.GearScore = loadout.GearScore;
            bot.TankRank = tankRank;
            return bot;
        }
    }
}
