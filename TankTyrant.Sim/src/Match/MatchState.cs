using System;
using System.Collections.Generic;
using TankTyrant.Sim.Ballistics;
using TankTyrant.Sim.Math;
using TankTyrant.Sim.Stats;
using TankTyrant.Sim.Tanks;
using TankTyrant.Sim.Terrain;

namespace TankTyrant.Sim.Match
{
    /// <summary>Friendly fire: once a shooter has put this share of their target's max HP into them, further
    /// damage to that target is blocked; crossing half the target's max HP flags the shooter.</summary>
    public static class FriendlyFire
    {
        /// <summary>The protected share of the target's max HP (200 permille = 1/5).</summary>
        public const int CapPermille = 200;

        /// <summary>Crossing this share of the target's max HP flags the shooter for the rest of the match.</summary>
        public const int PenaltyPermille = 500;

        /// <summary>(damageDone, blocked) for one hit; bumps the shooter's tally and flags the penalty.</summary>
        public static (int Done, int Blocked) Split(TankState shooter, TankState target, int damage)
        {
            // The tally grows by the full requested damage, not only the part let through, so
            // blocked damage still counts toward the penalty. Example: MaxHp 1000 gives cap 200;
            // with 150 already dealt, a 100 hit does 50, blocks 50 and leaves the tally at 250.
            int already = shooter.FriendlyDamage[target.Index];
            int cap = target.MaxHp * CapPermille / 1000;
            // Once the tally is past the cap, cap - already is negative and the clamp makes every
            // later hit fully blocked.
            int done = System.Math.Max(0, System.Math.Min(damage, cap - already));
            shooter.FriendlyDamage[target.Index] = already + damage;
            // The 500 here is the penalty share in permille; the long casts keep the products from
            // overflowing. Example: MaxHp 1000 flags the shooter once the tally passes 500.
            if ((long)shooter.FriendlyDamage[target.Index] * 1000 > (long)target.MaxHp * 500)
                shooter.FriendlyFirePenalty = true;
            return (done, damage - done);
        }
    }

    public sealed class TankState
    {
        public const int RadiusUnits = 12;
        public int Index;
        public int Team;
        public TankDefinition Definition;
        public CombatStats Stats;
        public bool IsBot;
        public int BotSkill;
        /// <summary>Feet position in world units.</summary>
        public FixVec2 Position;
        public Fix64 FallSpeed;
        public int Facing = 1;
        public bool Grounded;
        public bool Falling;
        /// <summary>The feet Y where the current fall began (undefined while grounded).</summary>
        public Fix64 FallStartY;
        public Fix64 MovedThisTurn;
        public int MoveDelayCharged;
        public int MoveDirection;
        public int Hp;
        public int MaxHp;
        public int ShieldHp;
        public int Delay;
        public bool IsDummy;
        public int IdleTurns;
        public bool InputThisTurn;

        // LastHitBy and KilledBy: -1 means none.
        public bool Alive = true;
        public int AimDegrees = 45;
        /// <summary>Climb angle from level in whole degrees.</summary>
        public int TiltDegrees;
        public DeathCause Death;
        public int DamageDealt;
        public int HealingDone;
        /// <summary>Damage this tank has dealt to each target under the friendly-fire cap, keyed by the target's tank index.</summary>
        public int[] FriendlyDamage = new int[0];
        public bool FriendlyFirePenalty;
        public int LastHitTurn;
        public int LastHitBy = -1;
        public int KilledBy = -1;

        public readonly List<StatusEffect> Effects = new List<StatusEffect>();
        /// <summary>
        /// One bit per AbilityKind value, so the enum must stay below 32 members to fit in the int.
        /// </summary>
        public bool HasUsed(AbilityKind kind) => (AbilitiesUsed & (1 << (byte)kind)) != 0;
        /// <summary>Skips taken this match; <see cref="UsedSkip"/> is <c>Skips &gt;= 2</c>.</summary>
        public int Skips;
        public bool DoubleDamage;
        public int CrateShield;
        /// <summary>Turns left on <see cref="CrateShield"/>.</summary>
        public int CrateShieldTurns;
        public int FuelTurns;
        public int CrateTeleportTurns;
        public int RestedTurns;

        /// <summary>Abilities already fired this match (bit per <see cref="AbilityKind"/>).</summary>
        public int AbilitiesUsed;
        public bool UsedAbilityThisTurn;
        public bool UsedItemThisTurn;
        public UniqueEffect UniqueEffects;
        public UniqueEffect UniqueUsed;
        public int ShotsFired;
        public int[] Charges = Consumables.DefaultCharges(1);

        public bool UsedSkip => Skips >= 2;

        public int SkipsLeft => System.Math.Max(0, 2 - Skips);

        public bool Has(UniqueEffect effect) => (UniqueEffects & effect) != 0;

        public bool Unused(UniqueEffect effect) => Has(effect) && (UniqueUsed & effect) == 0;

        public bool HasEffect(StatusKind kind) => Effects.Exists(e => e.Kind == kind);

        /// <summary>
        /// The hit centre sits one radius above the feet position.
        /// </summary>
        public FixVec2 Center => new FixVec2(Position.X, Position.Y + Fix64.FromInt(RadiusUnits));

        public Angle AimDirection => AimDirectionAt(AimDegrees, Facing, TiltDegrees);

        public static Angle AimDirectionAt(int aimDegrees, int facing, int tiltDegrees)
            => Angle.FromDegrees(tiltDegrees)
               + (facing > 0 ? Angle.FromDegrees(aimDegrees) : Angle.FromDegrees(aimDegrees).MirrorHorizontal());

        /// <summary>
        /// Every field that affects play is folded in a fixed order; reordering or adding fields
        /// changes every hash, and peers that hash differently disagree.
        /// </summary>
        public void WriteHash(ref StateHasher h)
        {
            h.Add(Position);
            h.Add(FallSpeed);
            h.Add(Grounded);
            h.Add(Falling);
            h.Add(FallStartY);
            h.Add(Facing);
            h.Add(MoveDirection);
            h.Add(MovedThisTurn);
            h.Add(Hp);
            h.Add(ShieldHp);
            h.Add(Delay);
            h.Add(AimDegrees);
            h.Add(TiltDegrees);
            h.Add(Alive);
            // DeathCause is hashed by its numeric value, so reordering that enum changes hashes.
            h.Add((int)Death);
            h.Add(DamageDealt);
            h.Add(HealingDone);
            foreach (int damage in FriendlyDamage)
                h.Add(damage);
            h.Add(FriendlyFirePenalty);
            Stats.WriteHash(ref h);
            foreach (int charge in Charges)
                h.Add(charge);
            h.Add((int)UniqueEffects);
            h.Add((int)UniqueUsed);
            h.Add(ShotsFired);
            h.Add(UsedItemThisTurn);
            h.Add(Skips);
            h.Add(DoubleDamage);
            h.Add(CrateShield);
            h.Add(CrateShieldTurns);
            h.Add(FuelTurns);
            h.Add(CrateTeleportTurns);
            h.Add(RestedTurns);
            h.Add(AbilitiesUsed);
            h.Add(IdleTurns);
            h.Add(InputThisTurn);
            h.Add(UsedAbilityThisTurn);
            // The count goes in before the entries so lists of different lengths cannot run
            // together into the same sequence.
            h.Add(Effects.Count);
            foreach (StatusEffect effect in Effects)
            {
                h.Add((int)effect.Kind);
                h.Add(effect.PerTurn);
                h.Add(effect.TurnsLeft);
                h.Add(effect.Source);
            }
        }
    }

    public sealed class Crate
    {
        public int Id;
        public CrateKind Kind;
        public FixVec2 Position;
        public bool Landed;
    }

    /// <summary>Mayhem: map sizing, themes and the rising ceiling and water.</summary>
    public static class MayhemRules
    {
        public const int ThemeCount = 4;
        /// <summary>The player cap of a standard Mayhem match.</summary>
        public const int MaxPlayers = 100;
        public const int MinPublicPlayers = 6;
        public const int PixelsPerPlayer = 80;
        /// <summary>Left and right forbidden margin each.</summary>
        public const int EdgeMargin = 300;
        public const int Levels = 10;
        public const int LevelGap = 230;
        public const int MinWidth = 3000;
        public const int MegaMaxPlayers = 1000;
        private const int FullPlayers = 100;
        public const int FullHeight = 3070;
        private const int SmallestPlayers = 10;
        private const int SmallestWidth = 2000;
        public const int MegaAimGraceTicks = 42;
        public const int CeilingStartSeconds = 60;
        public const int CeilingFullSeconds = 840;
        public const int CeilingFinalPerMinute = 120;
        public const int MegaWaterStartSeconds = 360;

        public static readonly string[] ThemeNames = { "Sky Harbor", "Sun Temples", "Starshard", "Cogworks" };

        /// <summary>Band index for a match: up to 20 → 0, 21–45 → 1, 46–75 → 2, 76+ → 3.</summary>
        public static int BandFor(int players)
            => players <= 20 ? 0 : players <= 45 ? 1 : players <= 75 ? 2 : 3;

        /// <summary>
        /// Example: 5 alive gives waves of 1, 6 gives 2, 20 gives 5.
        /// </summary>
        public static int WaveSize(int alive)
            => alive <= 5 ? 1 : (alive + 3) / 4;

        /// <summary>The AI mood roll cadence: every turn in Mayhem, every three turns otherwise.</summary>
        public static int WeatherMoodStepTurns(MatchMode mode)
            => mode == MatchMode.Mayhem ? 1 : 3;

        /// <summary>Map width scaled by the square root of the player count, never below 2 000 px.</summary>
        public static int MapWidth(int players)
        {
            int fullWidth = 8600;
            return System.Math.Max(SmallestWidth, (int)((long)fullWidth * Scale(players) / 1000));
        }

        /// <summary>Band → level count: 4, 6, 8, 10.</summary>
        private static readonly int[] BandLevels = { 4, 6, 8, 10 };
        public static int LevelsFor(int players) => BandLevels[BandFor(players)];
        /// <summary>
        /// Players are clamped to 10–100 before the square root, in thousandths. Example: 25
        /// players gives sqrt(250000) = 500, so MapWidth is 8600 * 500 / 1000 = 4300; 100 players
        /// gives the full 8600.
        /// </summary>
        private static int Scale(int players)
            => (int)System.Math.Min(1000, Fix64.IntegerSqrt((ulong)System.Math.Max(SmallestPlayers, System.Math.Min(players, FullPlayers)) * 10000));

        /// <summary>
        /// The theme depends on the seed alone, so every peer with the same seed picks the same
        /// theme.
        /// </summary>
        public static int ThemeFor(ulong seed)
            => new Pcg32(seed, 31).NextInt(ThemeCount);

        /// <summary>Builds Mayhem settings from a seed and the player list; each player gets a team of their own.</summary>
        public static MatchSettings CreateSettings(ulong seed, IEnumerable<PlayerSlot> players)
        {
            var settings = new MatchSettings { Seed = seed, Mode = MatchMode.Mayhem };
            foreach (var slot in players)
            {
                // This overwrites Team on the caller's slot objects, giving each player a team
                // equal to its list position.
                slot.Team = settings.Players.Count;
                settings.Players.Add(slot);
            }
            settings.Map.Width = MapWidth(settings.Players.Count);
            settings.Map.MinGround = 200;
            settings.Map.MaxGround = 420;
            int levels = LevelsFor(settings.Players.Count);
            int theme = ThemeFor(seed);
            settings.Map.Levels = levels;
            settings.Map.LevelGap = LevelGap;
            // Example: 10 levels give 420 + 11 * 230 + 120 = 3070, which matches FullHeight.
            settings.Map.Height = settings.Map.MaxGround + (levels + 1) * LevelGap + CeilingFinalPerMinute;
            settings.Map.Islands = 0;
            settings.Map.Theme = TerrainGenerator.ThemeShapes[theme];
            settings.Map.ThemeId = theme;
            return settings;
        }

        /// <summary>Mega Mayhem: Mayhem settings plus the rising ceiling and water; above 100 players the map
        /// grows in height instead of width.</summary>
        public static MatchSettings CreateMegaSettings(ulong seed, IEnumerable<PlayerSlot> players)
        {
            var settings = CreateSettings(seed, players);
            int n = settings.Players.Count;
            settings.MayhemMega = true;
            // Up to 100 players keep the plain Mayhem map; above that the width stays at its
            // 100-player value and the height and level count grow instead.
            if (n > MaxPlayers)
            {
                settings.Map.Width = MapWidth(MaxPlayers);
                settings.Map.Levels = MegaLevels(n);
                settings.Map.Height = MegaHeight(n);
            }
            settings.MayhemCeilingStartSeconds = CeilingStartSeconds;
            settings.MayhemCeilingFullSeconds = CeilingFullSeconds;
            // Example: MaxGround 420 gives a final ceiling of 1800, held at least one level gap
            // below the map top.
            int ceiling = System.Math.Min(FinalCeiling(settings.Map.MaxGround), settings.Map.Height - LevelGap);
            settings.MayhemCeilingFinalPixel = ceiling;
            settings.MayhemCeilingFinalPerMinute = CeilingFinalPerMinute;
            settings.MayhemWaterStartSeconds = MegaWaterStartSeconds;
            settings.MayhemWaterFullSeconds = CeilingFullSeconds;
            // The final water stays at least 460 px below the final ceiling. Example: min(880,
            // 1800 - 460) = 880.
            settings.MayhemWaterFinalPixel = System.Math.Min(FinalWater(settings.Map.MaxGround), ceiling - 460);
            settings.MayhemAimGraceTicks = MegaAimGraceTicks;
            return settings;
        }

        /// <summary>Mega's map height: 3 070 px per 100 players, clamped to 100–1000 players.</summary>
        public static int MegaHeight(int players)
            => (int)((long)FullHeight * System.Math.Max(FullPlayers, System.Math.Min(players, MegaMaxPlayers))
                / FullPlayers);

        /// <summary>
        /// Example: 100 players give (3070 - 420 - 120) / 230 - 1 = 10 levels, matching the plain
        /// Mayhem count.
        /// </summary>
        public static int MegaLevels(int players)
            => (MegaHeight(players) - 420 - CeilingFinalPerMinute) / LevelGap - 1;

        public static int FinalWater(int maxGround) => maxGround + 460;
        public static int FinalCeiling(int maxGround) => FinalWater(maxGround) + 920;
    }
}
