/*
 * Runs a deterministic, tick-by-tick artillery match in one of three modes: team turns ordered by
 * accumulated delay, Mayhem waves in which several tanks lock in shots that launch together, and
 * target practice against dummy tanks. The constructor seeds separate Pcg32 streams from one seed,
 * builds the terrain, spawns tanks and opens the first turn or wave; after that each Step applies
 * only the inputs stamped with the current Tick, advances the Aiming, Flying and Settling cycle,
 * moves crates and then increments Tick. A shell impact flows through Explode into modifiers, Hurt
 * and Kill, and every visible change is appended to an event list that Step clears on entry.
 * Per-shot state (_shotInFlight, _shotIsSpecial, _shotDoubled) is set by Fire, or per shell by
 * UseShotOf in Mayhem, and read during the explosion. Pixel rows count upward: tanks drown below
 * WaterLevelPixel and a Mayhem ceiling descends from Terrain.Height.
 */
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Sim.Ballistics;
using TankTyrant.Sim.Math;
using TankTyrant.Sim.Stats;
using TankTyrant.Sim.Tanks;
using TankTyrant.Sim.Terrain;

namespace TankTyrant.Sim.Match;

public sealed class Match
{
    /// <summary>
    /// A tank dies to the ceiling once its pixel row plus this reach meets CeilingPixel, so with
    /// the ceiling at row 900 any tank standing at row 852 or higher is crushed; TeleportSpot and
    /// ZoneSpotMega keep the same margin.
    /// </summary>
    public const int CeilingTankReach = 48;
    /// <summary>
    /// Permille constants scale a value by n/1000. Here 300 turns 200 HP of enemy damage from a
    /// shield shot into a 60-point shield in ShieldFromShot, and SteepArmourPermille 150 trims a
    /// steep 200-damage hit on a bulwark to 170.
    /// </summary>
    public const int ShieldShotPermille = 300;
    public const int SteepArmourPermille = 150;
    /// <summary>
    /// Hammer quake reach is radius × permille / 1000 + 12, so a radius-40 blast reaches 72 with
    /// the first shot, 92 with the second and 112 with the special; the push values are the most
    /// units a tank can be shoved.
    /// </summary>
    public const int QuakeShot1ReachPermille = 1500;
    public const int QuakeShot1Push = 12;
    public const int QuakeShot2ReachPermille = 2000;
    public const int QuakeShot2Push = 48;
    public const int QuakeSpecialReachPermille = 2500;
    public const int QuakeSpecialPush = 84;
    /// <summary>
    /// Poison stacks are stored in the effect's TurnsLeft, capped at PoisonMaxStacks; each bite
    /// deals PoisonPerStack times the current stacks, so a full stack of 5 bites for 100, then 80,
    /// 60, 40 and 20.
    /// </summary>
    public const int PoisonPerStack = 20;
    public const int PoisonMaxStacks = 5;
    /// <summary>
    /// Hawk shots count as critical for the tank hit directly and for any tank within this share of
    /// the radius: a radius of 30 gives 30 × 333 / 1000 = 9 units.
    /// </summary>
    public const int HawkDirectPermille = 333;
    public const int SmallClusterFragments = 6;
    /// <summary>
    /// Cluster fragments explode with 444/1000 of the computed radius, never below 1, so a 45
    /// radius becomes 19.
    /// </summary>
    public const int FragmentRadiusPermille = 444;
    /// <summary>
    /// Added straight to the target's Delay, pushing its next turn back; ChainParalyzeDelay is the
    /// smaller amount used for chain lightning hits.
    /// </summary>
    public const int ParalyzeDelay = 120;
    public const int ChainParalyzeDelay = 80;
    public const int ParalyzedBonusPermille = 150;
    /// <summary>
    /// Mole crater shaping: the first shot digs 1.6 times deeper, an Undermine shot twice as deep,
    /// and the ImpactCrater special three times wider than a normal crater.
    /// </summary>
    public const int BurrowShot1DepthPermille = 1600;
    public const int UndermineDepthPermille = 2000;
    public const int ImpactCraterWidthPermille = 3000;
    /// <summary>
    /// A hurt anchor heals 20/1000 of its max HP at each of its turn starts, e.g. 20 HP on a 1000
    /// HP tank.
    /// </summary>
    public const int MedicSelfHealPermille = 20;
    /// <summary>
    /// From the second Mayhem wave on, launch speed, blast radius and damage grow by this many
    /// percent per extra wave; wave 6 adds 10 percent. LaunchFactor stops at +100 percent, while
    /// the radius and damage growth have no cap.
    /// </summary>
    public const int MayhemGrowthPercent = 2;
    /// <summary>
    /// The Mayhem heal window can hold the wave this many ticks past SettleTicks; the wave pause
    /// runs after it.
    /// </summary>
    public const int MayhemHealWindowTicks = 300;
    public const int MayhemWavePauseTicks = 180;
    private const int MayhemCrateWaterMargin = 120;
    public const int MayhemMaxCrates = 10;
    public const int ClimbPixels = 14;
    /// <summary>
    /// MoveDelay is the floor of units driven this turn times this factor, so 37.5 units cost 75
    /// delay.
    /// </summary>
    private const int DelayPerUnitMoved = 2;
    /// <summary>
    /// Extra delay charged to a tank whose aim timer runs out without a decision.
    /// </summary>
    private const int TimeoutPenalty = 100;
    /// <summary>
    /// A shot still charging at time-out gets this many extra seconds, once per turn.
    /// </summary>
    public const int ChargeGraceSeconds = 3;
    /// <summary>
    /// Minimum ticks spent in Settling before a turn or wave may end, even when nothing is moving.
    /// </summary>
    public const int SettleTicks = 130;
    private const int InitialWater = 20;
    /// <summary>
    /// Shells after the first in one volley wait n × 9 ticks in _salvo, so a three-shell shot
    /// releases at 0, 9 and 18 ticks.
    /// </summary>
    public const int SalvoGapTicks = 9;
    public const int MaxCrates = 1;
    public const int CrateFallSpeed = 80;
    public const int CratePickupUnits = 18;
    /// <summary>
    /// A heal crate restores 250/1000 of max HP, at least 1.
    /// </summary>
    public const int CrateHealPermille = 250;
    /// <summary>
    /// Chance out of 100 that both teams share one wide spawn zone when the spawn band is narrowed:
    /// MixedSpawn5v5Percent with five or more tanks per team, MixedSpawn4v4Percent with exactly
    /// four.
    /// </summary>
    public const int MixedSpawn5v5Percent = 65;
    public const int MixedSpawn4v4Percent = 35;
    /// <summary>
    /// For each tank beyond two per team, spawn zones reach this percent of map width further
    /// toward the outer edges; SpawnEdgeMargin limits how much of the margin that can use.
    /// </summary>
    public const int SpawnBackPercent = 5;
    public const int SpawnEdgeMargin = 120;
    private const int MinSpawnGap = 90;
    /// <summary>
    /// SpawnTanks keeps at least this many pixels between team zones, or a third of the spawn band
    /// when that is wider.
    /// </summary>
    public const int SpawnMiddleGap = 150;
    public const int SpawnGapDivisor = 3;
    private const int PoolMargin = 120;
    private const int SpawnRoom = 80;
    private const int HighSpotGap = 220;
    /// <summary>
    /// Hull tilt from SlopeDegrees is clamped to plus or minus this many degrees.
    /// </summary>
    public const int MaxTilt = 30;
    /// <summary>
    /// A tank is covered by a teammate's dome when its center lies within this many units of the
    /// dome center.
    /// </summary>
    public const int DomeRadius = 48;
    /// <summary>
    /// Anti-air: a guard's roll hits with (300 + its AntiAir stat) in 1000, and the interception
    /// happens AntiAirTicks after the shell comes within AntiAirRange of any living tank on the
    /// guard's team.
    /// </summary>
    public const int AntiAirRange = 320;
    public const int AntiAirPermille = 300;
    public const int AntiAirTicks = 10;
    private const int DomePermille = 150;
    /// <summary>
    /// Fast shots fly 1.5 times faster and feel 0.4 of the tank's gravity.
    /// </summary>
    public const int FastSpeedPermille = 1500;
    public const int FastGravityPermille = 400;
    /// <summary>
    /// Split count used by a cluster shell whose own SplitCount is zero.
    /// </summary>
    public const int ClusterFragments = 44;
    /// <summary>
    /// Chain lightning jumps to at most ChainTargets enemies closer than ChainReach but outside the
    /// blast, each taking 500/1000 of the shot's base damage.
    /// </summary>
    private const int ChainReach = 140;
    private const int ChainTargets = 2;
    private const int ChainPermille = 500;
    /// <summary>
    /// Healing wave: each living teammate gets 100/1000 of max HP at once plus 30/1000 per turn for
    /// WaveHotTurns turns, both raised by the caster's ClassSpecial.
    /// </summary>
    private const int WavePermille = 100;
    private const int WaveHotPermille = 30;
    private const int WaveHotTurns = 3;
    /// <summary>
    /// A skip sets RestedTurns to SkipTurns; each later delay charge that goes through Rested is
    /// cut by SkipDiscountPermille, so 200 becomes 160.
    /// </summary>
    public const int SkipTurns = 3;
    public const int SkipDiscountPermille = 200;
    public const int SkipsPerMatch = 2;
    /// <summary>
    /// Knockback at the blast center is this many units, falling linearly to zero at the damage
    /// reach.
    /// </summary>
    public const int BlastPushUnits = 16;
    /// <summary>
    /// At 0, both SuddenDeathBonusPercent and the sudden-death factor in ApplyModifiers leave
    /// damage unchanged.
    /// </summary>
    public const int SuddenDeathDamagePerMinute = 0;
    /// <summary>
    /// Fall damage: a drop of 50 units with no stability costs (50 − 30) × 4 = 80 HP, scaled by
    /// (1000 − Stability) / 1000.
    /// </summary>
    private const int SafeFallUnits = 30;
    private const int FallDamagePerUnit = 4;
    /// <summary>
    /// Outside Mayhem DropCrate draws a kind index below CrateKinds; FromMystery and FromShot are
    /// flags added to a CratePicked event's Amount.
    /// </summary>
    public const int CrateKinds = 6;
    public const int FromMystery = 16;
    public const int FromShot = 32;
    /// <summary>
    /// A shield crate grants a 400-point absorb that lasts CrateBuffTurns of the holder's turn
    /// starts; fuel and teleport buffs use the same count.
    /// </summary>
    public const int CrateShieldMax = 400;
    public const int CrateBuffTurns = 2;

    public MatchSettings Settings { get; }
    public TerrainMap Terrain { get; }
    public List<TankState> Tanks { get; } = new();
    public IReadOnlyList<Projectile> Projectiles => _projectiles;
    public IReadOnlyList<BarrierDome> Domes => _domes;
    public IReadOnlyList<Zone> Zones => _zones;
    public IReadOnlyList<Crate> Crates => _crates;
    /// <summary>
    /// Turns until the next crate drop, drawn from the crate stream between max(10, 3 × living) and
    /// max(14, 4 × living); with six tanks alive the bounds are 18 and 24.
    /// </summary>
    int CrateGap()
    {
        int alive = 0;
        foreach (TankState t in Tanks) if (t.Alive) alive++;
        return _crateRng.NextInt(System.Math.Max(10, alive * 3), System.Math.Max(14, alive * 4));
    }
    /// <summary>
    /// Step clears this list on entry, so it holds what happened during the latest tick, or what
    /// the constructor emitted before the first Step.
    /// </summary>
    public IReadOnlyList<MatchEvent> Events => _events;
    public int Tick { get; private set; }
    public MatchPhase Phase { get; private set; } = MatchPhase.Aiming;
    /// <summary>
    /// Index of the tank whose turn it is, or -1 once the match is finished; in Mayhem it is the
    /// first tank of the current wave.
    /// </summary>
    public int ActiveTank { get; private set; } = -1;
    public int TurnNumber { get; private set; }
    public int TurnTicksLeft { get; private set; }
    public int WindStrength { get; private set; }
    public Angle WindDirection { get; private set; }
    /// <summary>
    /// Tanks whose pixel row falls below this level drown; the map setting can replace the starting
    /// value, and sudden death or the Mayhem flood raise it.
    /// </summary>
    public int WaterLevelPixel { get; private set; } = 20;
    /// <summary>
    /// -1 while the match runs, -2 when no tank survives, otherwise the winning team.
    /// </summary>
    public int WinnerTeam { get; private set; } = -1;

    /// <summary>
    /// Drive moves DriveSpeed × Dt per tick.
    /// </summary>
    private static readonly Fix64 DriveSpeed = Fix64.FromInt(30);

    // First tries demand a level footing with room around it and a wide gap
    // to the other tanks; later ones relax both.
    private static readonly (bool Level, int Gap)[] SpawnTries =
    {
        (true, 90), (true, 60), (true, 40),
        (false, 90), (false, 60), (false, 40),
        (true, 24), (false, 24),
    };
    /// <summary>
    /// Chance out of 1000 that the wind rerolls at a turn start, indexed by the number of living
    /// tanks clamped to 1..16; with three alive the entry is 91, about a 9 percent chance.
    /// </summary>
    private static readonly int[] WindChangePermille =
        { 0, 250, 400, 91, 69, 56, 47, 40, 35, 31, 28, 26, 24, 22, 20, 19, 18 };

    /// <summary>
    /// Velocity of the shell at impact, read by ClassDamage to decide whether a shell fell steeply
    /// onto a bulwark.
    /// </summary>
    private FixVec2 _impactVelocity;
    /// <summary>
    /// Mayhem-only wave seats, indexed by tank index.
    /// </summary>
    private WaveSeat[] _seats;
    /// <summary>
    /// Mayhem tie-breaker: each tank's position in a seeded shuffle; lower ranks act first on equal
    /// delay and place higher on equal starting HP.
    /// </summary>
    private int[] _tieRank;
    /// <summary>
    /// The Mayhem flood rises from _waterBase to _waterTop; both are fixed during setup.
    /// </summary>
    private int _waterBase;
    private int _waterTop;
    /// <summary>
    /// Wave number from which the next Mayhem crate may drop.
    /// </summary>
    private int _nextCrateWave;
    /// <summary>
    /// _charging follows the Charge input; _chargeGraceUsed lets the charge extension in StepAiming
    /// happen once per turn.
    /// </summary>
    private bool _charging;
    private bool _chargeGraceUsed;
    /// <summary>
    /// Set by a Pass during flight or settling; closes the heal window for the active tank.
    /// </summary>
    private bool _healWindowSkipped;
    private bool _firedThisTurn;
    /// <summary>
    /// Projectile ids only grow, so sorting by Id in Mayhem gives a fixed processing order.
    /// </summary>
    private int _nextProjectileId;
    /// <summary>
    /// Separate Pcg32 streams per concern, each seeded from the match seed with its own stream
    /// number, so crate or combat rolls do not shift wind or turn rolls.
    /// </summary>
    private Pcg32 _crateRng;
    private int _nextCrateId;
    private bool _shotDoubled;
    private Pcg32 _windRng;
    private Pcg32 _turnRng;
    private Pcg32 _combatRng;
    private Pcg32 _zoneRng;
    /// <summary>
    /// Shot definition used by the next explosion; set by Fire, or per shell by UseShotOf in
    /// Mayhem, and read throughout Explode.
    /// </summary>
    private ShotDefinition _shotInFlight;
    private bool _shotIsSpecial;
    /// <summary>
    /// Ticks spent in Settling since BeginSettling reset it.
    /// </summary>
    private int _settleTicks;
    /// <summary>
    /// Per-column pool flags built once in the constructor; null when the terrain has no pools,
    /// which NearPool treats as no pool anywhere.
    /// </summary>
    private readonly bool[] _poolColumns;
    private readonly List<HitCircle> _hitCircles = new();
    private readonly List<Projectile> _projectiles = new();
    /// <summary>
    /// Shells waiting to launch, each with its remaining tick countdown.
    /// </summary>
    private readonly List<(Projectile, int)> _salvo = new();
    private readonly List<BarrierDome> _domes = new();
    private readonly List<MatchEvent> _events = new();
    private readonly List<Zone> _zones = new();
    private readonly List<Crate> _crates = new();
    /// <summary>
    /// -1 until the first turn start draws a gap with CrateGap.
    /// </summary>
    private int _nextCrateTurn = -1;

    /// <summary>
    /// Current ceiling row; int.MaxValue until Mayhem setup sets it to Terrain.Height.
    /// </summary>
    public int CeilingPixel { get; private set; } = int.MaxValue;
    public bool HasCeiling => IsMayhem && Settings.MayhemCeilingStartSeconds >= 0;
    /// <summary>
    /// The ceiling row at a given tick: it stays at Terrain.Height until the start time, descends
    /// linearly to MayhemCeilingFinalPixel (capped at the map height) by the full time, then keeps
    /// dropping by MayhemCeilingFinalPerMinute every 3600 ticks, never below 0. Example: height
    /// 1000, final 600, start 60 s and full 120 s give row 800 at tick 5400.
    /// </summary>
    public int CeilingAt(int tick)
    {
        if (!HasCeiling) return Terrain.Height;
        int s = Settings.MayhemCeilingStartSeconds * 60;
        int f = Settings.MayhemCeilingFullSeconds * 60;
        int floorTop = System.Math.Min(Terrain.Height, Settings.MayhemCeilingFinalPixel);
        if (tick <= s) return Terrain.Height;
        long top;
        // When the full time does not come after the start time, the linear part is skipped and
        // the steady descent continues from floorTop at once.
        if (tick <= f && f > s)
            top = Terrain.Height - (long)(Terrain.Height - floorTop) * (tick - s) / (f - s);
        else
            top = floorTop - (long)(tick - System.Math.Max(f, s))
                * Settings.MayhemCeilingFinalPerMinute / 3600L;
        // The long arithmetic keeps large tick counts from overflowing before the clamp to 0.
        return (int)System.Math.Max(0L, top);
    }
    /// <summary>
    /// Ticks left before the ceiling begins to move; 0 without a ceiling or once it has started.
    /// </summary>
    public int CeilingStartsInTicks => HasCeiling
        ? System.Math.Max(0, Settings.MayhemCeilingStartSeconds * 60 - Tick) : 0;
    /// <summary>
    /// -1 means no inter-wave pause is running; StepSettlingMayhem loads it with
    /// MayhemWavePauseTicks.
    /// </summary>
    int _pauseLeft = -1;
    readonly System.Collections.Generic.List<int> _wave = new();
    /// <summary>
    /// Indices of Mayhem tanks killed during the current Step, ranked later by ResolvePlacements.
    /// </summary>
    readonly System.Collections.Generic.List<int> _diedThisStep = new();
    /// <summary>
    /// Mayhem keeps hit circles in this grid instead of _hitCircles.
    /// </summary>
    readonly HitCircleGrid _grid = new();
    /// <summary>
    /// Aim grace countdown; -1 while the grace beat is not running.
    /// </summary>
    int _graceLeft = -1;
    public int ZoneLeft { get; private set; }
    public int ZoneRight { get; private set; } = int.MaxValue;
    /// <summary>
    /// Moves the ceiling to its row for the current Tick. CeilingMoving is reported only on the
    /// step the ceiling first leaves the map height. Every living tank whose row plus
    /// CeilingTankReach reaches the new row is killed, and crates at or above it are destroyed; the
    /// crate loop runs backwards so RemoveAt does not skip an entry.
    /// </summary>
    private void StepCeiling()
    {
        int top = CeilingAt(Tick);
        if (top == CeilingPixel) return;
        if (CeilingPixel >= Terrain.Height && top < Terrain.Height)
            _events.Add(new MatchEvent { Kind = MatchEventKind.CeilingMoving, Amount = top });
        CeilingPixel = top;
        foreach (TankState t in Tanks)
            if (t.Alive && TerrainMap.ToPixel(t.Position.Y) + CeilingTankReach >= top)
                Kill(t, DeathCause.Ceiling);
        for (int i = _crates.Count - 1; i >= 0; i--)
            if (TerrainMap.ToPixel(_crates[i].Position.Y) >= top)
            {
                _events.Add(new MatchEvent { Kind = MatchEventKind.CrateDestroyed,
                    Point = _crates[i].Position, Amount = (byte)_crates[i].Kind });
                _crates.RemoveAt(i);
            }
    }
    private bool InCeiling(FixVec2 point)
        => HasCeiling && TerrainMap.ToPixel(point.Y) >= CeilingPixel;
    public bool MayhemZoneShrinks => Settings.MayhemZonePermillePerWave > 0;
    // The arena band after `waves` shrinking waves.
    public (int Left, int Right) MayhemZoneAfter(int waves)
    {
        // Example: width 2000, 50 permille per wave and 4 waves lose 400 pixels, so each edge
        // moves 200; with MayhemZoneMinPixels 600 the cap per edge is (2000 − 600) / 2 = 700,
        // leaving the band (200, 1800). The minimum width is at least 96 and at most the map
        // width.
        int w = Terrain.Width;
        if (!MayhemZoneShrinks || waves <= 0) return (0, w);
        int minWide = System.Math.Max(96, System.Math.Min(w, Settings.MayhemZoneMinPixels));
        long loss = (long)w * Settings.MayhemZonePermillePerWave * waves / 1000;
        int edge = (int)System.Math.Min((w - minWide) / 2, loss / 2);
        return (edge, w - edge);
    }
    /// <summary>
    /// Applies the zone for the current WaveNumber. Any living tank within 24 pixels of an edge or
    /// outside the band is moved: first to a free standing spot from ZoneSpot, otherwise onto the
    /// top surface of the column just inside the nearer edge. Falling is updated once after all
    /// moves, so a relocated tank can land, take fall damage or drown within this call.
    /// </summary>
    private void ShrinkZone()
    {
        (int zl, int zr) = MayhemZoneAfter(WaveNumber);
        // Unchanged bounds mean nobody needs moving.
        if (zl == ZoneLeft && zr == ZoneRight) return;
        ZoneLeft = zl; ZoneRight = zr;
        int margin = 24;
        bool pushed = false;
        foreach (TankState t in Tanks)
        {
            if (!t.Alive) continue;
            int x = TerrainMap.ToPixel(t.Position.X);
            if (x >= zl + margin && x < zr - margin) continue;
            FixVec2 formerCenter = t.Center;
            FixVec2? spot = ZoneSpot(t, zl, zr);
            if (spot != null)
            {
                t.Position = spot.Value; t.Grounded = true; t.Falling = false;
                t.FallSpeed = Fix64.Zero;
            }
            else
            {
                // Fallback column is zl + margin for a tank on the left side and zr − margin − 1
                // otherwise. A column with no surface keeps the tank's height and leaves it
                // ungrounded, so it falls.
                int sx = x < zl + margin ? zl + margin : zr - margin - 1;
                int top = Terrain.TopSurface(sx);
                t.Position = new FixVec2(TerrainMap.ToWorld(sx),
                    top >= 0 ? TerrainMap.ToWorld(top + 1) : t.Position.Y);
                t.Grounded = top >= 0;
            }
            t.MoveDirection = 0;
            pushed = true;
            _events.Add(new MatchEvent { Kind = MatchEventKind.ZonePushed,
                Tank = t.Index, Point = formerCenter });
        }
        if (pushed) UpdateFalling();
    }
    public bool MayhemWaterRises => Settings.MayhemWaterStartSeconds >= 0;
    public int MayhemWaterTop => _waterTop;
    /// <summary>
    /// Water row at a tick: _waterBase up to the start time, then linear toward _waterTop by the
    /// full time, capped at Terrain.Height + 1. If the full time does not come after the start, the
    /// water stays at the base. Example: base 20, top 420, start 0 s and full 100 s give 220 at
    /// tick 3000.
    /// </summary>
    public int MayhemWaterLevelAt(int tick)
    {
        int s = Settings.MayhemWaterStartSeconds * 60;
        int f = Settings.MayhemWaterFullSeconds * 60;
        if (!MayhemWaterRises || tick <= s || f <= s) return _waterBase;
        return (int)System.Math.Min(_waterBase
            + (long)(_waterTop - _waterBase) * (tick - s) / (f - s), Terrain.Height + 1);
    }
    /// <summary>
    /// Prepares the Mayhem free-for-all: tanks, a seeded tie rank, wave seats and placement arrays,
    /// then spawn points. Both shuffles draw from the same stream (11) in this order, so changing
    /// either one moves every later roll. Tall maps with MayhemMega go to SpawnMega; otherwise each
    /// tank gets a striding column with jitter, and the flood and ceiling limits are set last.
    /// </summary>
    private void SetUpMayhem()
    {
        ZoneLeft = 0; ZoneRight = Terrain.Width;
        int k = Settings.Players.Count;
        for (int i = 0; i < k; i++) Tanks.Add(NewTank(i, i)); // team == index
        var tie = new Pcg32(Settings.Seed, 11);
        var order = new int[k];
        for (int i = 0; i < k; i++) order[i] = i;
        // Fisher–Yates shuffle over tank indices.
        for (int i = k - 1; i > 0; i--) { int j = tie.NextInt(i + 1); (order[i], order[j]) = (order[j], order[i]); }
        _tieRank = new int[k];
        // Inverts the shuffle: _tieRank[tank] is the tank's position in the shuffled order.
        for (int i = 0; i < k; i++) _tieRank[order[i]] = i;
        _seats = new WaveSeat[k];
        for (int i = 0; i < k; i++) _seats[i] = new WaveSeat();
        _waveStartHp = new int[k];
        _placement = new int[k];
        // A shuffled seat sequence decides who spawns where.
        var spawn = new int[k];
        for (int i = 0; i < k; i++) spawn[i] = i;
        for (int i = k - 1; i > 0; i--) { int j = tie.NextInt(i + 1); (spawn[i], spawn[j]) = (spawn[j], spawn[i]); }
        if (Settings.MayhemMega && Terrain.Height > 3070)
        {
            SpawnMega(spawn, ref tie);
            _waterBase = WaterLevelPixel;
            _waterTop = System.Math.Max(_waterBase, Settings.MayhemWaterFinalPixel);
            CeilingPixel = Terrain.Height;
            _nextCrateWave = 3;
            return;
        }
        // Stride, then jitter inside the slice: spread without being a grid.
        int left = System.Math.Min(300, Settings.Map.Width / 8);
        int stride = System.Math.Max(1, (Settings.Map.Width - 2 * left) / k);
        var taken = new System.Collections.Generic.List<int>();
        var stands = new System.Collections.Generic.List<(int X, int ZPixel)>();
        const int Apart = 48;
        for (int seat = 0; seat < k; seat++)
        {
            TankState tank = Tanks[spawn[seat]];
            int xp = left + stride * seat + stride / 2 + tie.NextInt(-stride / 5, stride / 5);
            xp = System.Math.Max(40, System.Math.Min(Settings.Map.Width - 41, xp));
            // SolidGroundNear moves the column onto spawnable ground away from earlier picks;
            // every column goes into taken so later seats keep their distance.
            int near = SolidGroundNear(xp, taken);
            taken.Add(near);
            // Prefer a standing level at least Apart from every earlier stand.
            var surfaces = StandingLevels(near);
            // Distances are squared in long arithmetic and compared with Apart squared, so no
            // square root is needed.
            var apartSurfaces = surfaces.FindAll(ly => stands.TrueForAll(o =>
                (long)(o.X - near) * (o.X - near) + (long)(o.ZPixel - ly) * (o.ZPixel - ly)
                    >= (long)Apart * Apart));
            if (apartSurfaces.Count > 0) surfaces = apartSurfaces;
            // With no standing level in the column the tank goes onto the top surface.
            int top = surfaces.Count > 0
                ? surfaces[tie.NextInt(surfaces.Count)] : Terrain.TopSurface(near);
            stands.Add((near, top));
            tank.Position = new FixVec2(TerrainMap.ToWorld(near), TerrainMap.ToWorld(top + 1));
            tank.Grounded = true;
            tank.Facing = near < Settings.Map.Width / 2 ? 1 : -1;
        }
        _waterBase = WaterLevelPixel;
        // Without a configured final row the flood aims 20 rows above HighestSolidRow; it never
        // ends below its start.
        _waterTop = Settings.MayhemWaterFinalPixel >= 0
            ? System.Math.Max(_waterBase, Settings.MayhemWaterFinalPixel)
            : System.Math.Max(_waterBase, Terrain.HighestSolidRow() + 20);
        CeilingPixel = Terrain.Height;
        _nextCrateWave = 3;
    }
    // Tall maps: the players are spread over height bands as well as across.
    void SpawnMega(int[] spawn, ref Pcg32 rng)
    {
        // Spreads tanks over height bands as well as columns. Seats go round-robin over bands
        // (seat % nBands) and share column slots by seat / nBands. Example: height 6140 gives
        // (6140 + 1535) / 3070 = 2 bands of 3070 rows; five players need 3 slots per band, and
        // seat 3 lands in band 1, slot 1.
        int k = spawn.Length;
        int w = Settings.Map.Width;
        int nBands = System.Math.Max(1, (Terrain.Height + 1535) / 3070);
        int band = Terrain.Height / nBands;
        int perBand = (k + nBands - 1) / nBands;
        int left = System.Math.Min(300, w / 8);
        int stride = System.Math.Max(1, (w - 2 * left) / perBand);
        const int Apart = 48;
        var standsByBand = new System.Collections.Generic.List<(int X, int ZPixel)>[nBands];
        for (int b = 0; b < nBands; b++)
            standsByBand[b] = new System.Collections.Generic.List<(int, int)>();
        for (int seat = 0; seat < k; seat++)
        {
            TankState tank = Tanks[spawn[seat]];
            int band_ = seat % nBands;
            int zMin = band_ * band;
            // Each band's upper limit stays at least 240 rows under the map top.
            int zMax = System.Math.Min(Terrain.Height - 240, (band_ + 1) * band - 1);
            int slot = seat / nBands;
            int xp = left + stride * slot + stride / 2 + rng.NextInt(-stride / 5, stride / 5 + 1);
            xp = System.Math.Max(40, System.Math.Min(w - 41, xp));
            bool standing = false;
            var allStands = standsByBand[band_];
            // The slot column, then fan out from it; the first column with a
            // free footing in the band wins.
            for (int step = 0; step < w && !standing; step += 6)
                for (int dir = 0; dir < 2 && !standing; dir++)
                {
                    // Step 0 is tried once; later steps test xp + step, then xp − step, six pixels
                    // apart.
                    if (step == 0 && dir == 1) continue;
                    int x = dir == 0 ? xp + step : xp - step;
                    if (x < 40 || x >= w - 40) continue;
                    // Levels come from StandingLevels limited to the band, and only those at least
                    // Apart from earlier stands in the same band count.
                    var cols = StandingLevels(x, zMin, zMax);
                    if (cols.Count == 0) continue;
                    var apart = cols.FindAll(ly => allStands.TrueForAll(o =>
                        (long)(o.X - x) * (o.X - x) + (long)(o.ZPixel - ly) * (o.ZPixel - ly)
                            >= (long)Apart * Apart));
                    if (apart.Count == 0) continue;
                    int stand = apart[rng.NextInt(apart.Count)];
                    allStands.Add((x, stand));
                    tank.Position = new FixVec2(
                        TerrainMap.ToWorld(x), TerrainMap.ToWorld(stand + 1));
                    standing = true;
                }
            // With no free footing anywhere, the tank goes one row above the first surface below
            // the band's upper limit at its slot column, never lower than the water row. Grounded
            // is set regardless; later UpdateFalling calls work from the real terrain.
            if (!standing)
            {
                int xs = xp;
                int top = Terrain.SurfaceBelow(xs, zMax);
                tank.Position = new FixVec2(TerrainMap.ToWorld(xs),
                    TerrainMap.ToWorld(System.Math.Max(top, WaterLevelPixel) + 1));
            }
            tank.Grounded = true;
            tank.Facing = TerrainMap.ToPixel(tank.Position.X) < w / 2 ? 1 : -1;
        }
    }
    // Zone push under a ceiling: a random standing level inside the shrunken
    // band, nearest the tank's own height and off every other tank; null
    // lets the caller fall back to the outward push.
    FixVec2? ZoneSpotMega(TankState tank, int left, int right)
    {
        // Example: band 200..1800 gives centerX 1000 and reach 200. zCap keeps a spot
        // CeilingTankReach plus 120 rows below the ceiling or map top. The first 30 tries accept
        // only levels from 1380 rows below to 920 rows above the tank; later tries allow any level
        // up to zCap. The column's level nearest the tank's row wins, and it must be 24 units from
        // every other living tank.
        int centerX = (left + right) / 2;
        int reach = System.Math.Max(40, (right - left) / 8);
        Fix64 clearNeed = Fix64.FromInt(24);
        int yp = TerrainMap.ToPixel(tank.Position.Y);
        int zCap = System.Math.Min(Terrain.Height, CeilingPixel) - CeilingTankReach - 120;
        for (int attempt = 0; attempt < 60; attempt++)
        {
            int x = System.Math.Max(40, System.Math.Min(Terrain.Width - 41,
                centerX + _zoneRng.NextInt(-reach, reach + 1)));
            bool wantLevel = attempt < 30;
            var levels = StandingLevels(x, wantLevel ? yp - 1380 : int.MinValue,
                wantLevel ? System.Math.Min(zCap, yp + 920) : zCap);
            if (levels.Count == 0) continue;
            int z = levels[0];
            foreach (int level in levels)
                if (System.Math.Abs(level - yp) < System.Math.Abs(z - yp)) z = level;
            var spot = new FixVec2(TerrainMap.ToWorld(x), TerrainMap.ToWorld(z + 1));
            bool clear = true;
            foreach (TankState o in Tanks)
                if (!ReferenceEquals(o, tank) && o.Alive
                    && (o.Position - spot).Length < clearNeed)
                {
                    clear = false;
                    break;
                }
            if (clear) return spot;
        }
        return null;
    }
    /// <summary>
    /// Zero in Mayhem and before sudden death; otherwise the minutes since sudden death began times
    /// SuddenDeathDamagePerMinute.
    /// </summary>
    public int SuddenDeathBonusPercent
        => IsMayhem || !SuddenDeath ? 0
           : (int)((Tick - Settings.SuddenDeathSeconds * 60L) * SuddenDeathDamagePerMinute
                   / 3600L);
    /// <summary>
    /// A Mayhem finishing place; 0 for a tank not yet placed, an index out of range, or a mode
    /// without placements.
    /// </summary>
    public int PlacementOf(int tank)
        => _placement != null && (uint)tank < _placement.Length ? _placement[tank] : 0;
    public int MayhemWinner
    {
        get
        {
            // -1 until a Mayhem match has finished, then the tank holding place 1.
            if (_placement == null || Phase != MatchPhase.Finished) return -1;
            for (int i = 0; i < _placement.Length; i++)
                if (_placement[i] == 1) return i;
            return -1;
        }
    }
    // Everyone who died this step places below the survivors, ordered by HP
    // at the wave's start, then by the seeded tie rank.
    int[] _waveStartHp;
    int[] _placement;
    /// <summary>
    /// Deaths of this step take the places just below the current survivors. Example: five tanks
    /// alive and two deaths with wave-start HP 500 and 300 give places 6 and 7 in that order; equal
    /// HP falls back to the tie rank. Runs at the end of every Mayhem Step and again from
    /// CheckFinishedMayhem.
    /// </summary>
    void ResolvePlacements()
    {
        if (_diedThisStep.Count == 0) return;
        int alive = AliveCount;
        _diedThisStep.Sort((a, b) => _waveStartHp[a] != _waveStartHp[b]
            ? _waveStartHp[b].CompareTo(_waveStartHp[a]) : _tieRank[a].CompareTo(_tieRank[b]));
        for (int i = 0; i < _diedThisStep.Count; i++)
            _placement[_diedThisStep[i]] = alive + 1 + i;
        _diedThisStep.Clear();
    }
    /// <summary>
    /// Ends Mayhem when at most one tank lives. A lone survivor takes place 1; if the last tanks
    /// died together, ResolvePlacements has already given place 1 to the one with the most HP at
    /// the wave's start. WinnerTeam becomes that tank's team, or -2 when no tank holds place 1.
    /// </summary>
    bool CheckFinishedMayhem()
    {
        ResolvePlacements();
        int lone = -1, alive = 0;
        foreach (TankState t in Tanks)
            if (t.Alive) { alive++; lone = t.Index; }
        if (alive > 1) return false;
        if (alive == 1) _placement[lone] = 1;
        int winner = -1;
        for (int i = 0; i < _placement.Length; i++)
            if (_placement[i] == 1) winner = i;
        WinnerTeam = winner >= 0 ? Tanks[winner].Team : -2;
        Phase = MatchPhase.Finished;
        ActiveTank = -1;
        _wave.Clear();
        _events.Add(new MatchEvent { Kind = MatchEventKind.MatchFinished, Amount = WinnerTeam });
        return true;
    }
    /// <summary>
    /// Adds the Mayhem-only state: wave members with their seats, each tank's rank, HP snapshot and
    /// place, flood bounds, crate schedule, pause and zone. The ceiling and grace counters are
    /// added only when those features are on, and each queued or flying shell adds its shot kind
    /// and doubled flag because its owner decides them.
    /// </summary>
    private void WriteMayhemHash(ref StateHasher h)
    {
        h.Add(WaveNumber);
        h.Add(_wave.Count);
        foreach (int i in _wave)
        {
            h.Add(i);
            WaveSeat s = _seats[i];
            h.Add(s.Locked); h.Add(s.Fires); h.Add(s.Power); h.Add((int)s.Shot);
            h.Add(s.Fired); h.Add(s.HealDone);
        }
        for (int i = 0; i < Tanks.Count; i++)
        {
            h.Add(_tieRank[i]); h.Add(_waveStartHp[i]); h.Add(_placement[i]);
        }
        h.Add(_waterBase); h.Add(_waterTop); h.Add(_nextCrateWave);
        h.Add(_pauseLeft); h.Add(ZoneLeft); h.Add(ZoneRight);
        if (HasCeiling) h.Add(CeilingPixel);
        if (Settings.MayhemAimGraceTicks > 0) h.Add(_graceLeft);
        // Per-shell shot selection in flight: several owners fire at once.
        foreach (Projectile p in _projectiles) { h.Add(p.Shot); h.Add(p.Doubled); }
        foreach ((Projectile p, int _) in _salvo) { h.Add(p.Shot); h.Add(p.Doubled); }
    }

    public bool IsTargetPractice => Settings.Mode == MatchMode.TargetPractice;
    public int TargetsDown { get; private set; }
    public int RoundsCleared { get; private set; }
    public int TargetWindStrength { get; private set; } = -1;
    public int TargetWindDegrees { get; private set; }

    private void SpawnTargetPractice()
    {
        // Copies the configured wind into state that SetWind can change later. Every tank starts
        // with zero delay, so StartNextTurn picks the first non-dummy tank in list order.
        TargetWindStrength = Settings.TargetWindStrength;
        TargetWindDegrees = Settings.TargetWindDegrees;
        for (int i = 0; i < Settings.Players.Count; i++)
            Tanks.Add(NewTank(i, Settings.Players[i].Team));
        foreach (TankState t in Tanks)
        {
            t.Delay = 0;
            PlaceOnSpawn(t);
        }
    }

    private void PlaceOnSpawn(TankState tank)
    {
        // The spawn column comes from TargetSpawnX by tank index, or 80 when no entry exists,
        // clamped to 20..width − 21; the tank stands one row above that column's top surface.
        int[] spawns = Settings.TargetSpawnX;
        int wx = spawns is not null && tank.Index < spawns.Length
            ? spawns[tank.Index] : 80;
        wx = System.Math.Max(20, System.Math.Min(Settings.Map.Width - 21, wx));
        int top = Terrain.TopSurface(wx);
        tank.Position = new FixVec2(TerrainMap.ToWorld(wx), TerrainMap.ToWorld(top + 1));
        tank.FallSpeed = Fix64.Zero;
        tank.Falling = false;
        tank.Grounded = true;
        tank.Facing = wx < Settings.Map.Width / 2 ? 1 : -1;
        if (tank.IsDummy) tank.Facing = -1; // targets watch their owners come
    }

    /// <summary>
    /// Restores a dead tank to full HP and its base shield, clears effects and kill credit, and
    /// puts it back on its spawn column.
    /// </summary>
    private void Revive(TankState tank)
    {
        tank.Alive = true;
        tank.Death = DeathCause.None;
        tank.Hp = tank.MaxHp;
        tank.ShieldHp = tank.Stats.Shield;
        tank.Effects.Clear();
        tank.KilledBy = -1;
        tank.LastHitBy = -1;
        PlaceOnSpawn(tank);
    }

    private void TargetDowned(TankState dummy)
    {
        // Counts a downed dummy; the event's Amount carries the running total.
        TargetsDown++;
        _events.Add(new MatchEvent { Kind = MatchEventKind.TargetDown, Tank = dummy.Index,
            Point = dummy.Center, Amount = TargetsDown });
    }

    /// <summary>
    /// At each target-practice turn start dead players come back, then every player's item charges,
    /// abilities and skips are refilled, so they cannot run out.
    /// </summary>
    private void TargetPracticeTurnStart()
    {
        foreach (TankState t in Tanks)
            if (!t.IsDummy && !t.Alive)
            {
                Revive(t);
                _events.Add(new MatchEvent { Kind = MatchEventKind.PlayerRespawned,
                    Tank = t.Index, Point = t.Center });
            }
        foreach (TankState t in Tanks)
        {
            if (t.IsDummy) continue;
            t.Charges = Consumables.DefaultCharges(t.Definition.TeamHealCharges);
            t.AbilitiesUsed = 0;
            t.Skips = 0;
        }
    }

    /// <summary>
    /// True only when at least one dummy exists and none is alive.
    /// </summary>
    private bool AllTargetsDown()
    {
        bool any = false;
        foreach (TankState t in Tanks)
            if (t.IsDummy)
            {
                if (t.Alive) return false;
                any = true;
            }
        return any;
    }

    /// <summary>
    /// Ends target practice once every dummy is down; the winner is the first non-dummy tank's
    /// team, or -2 when every tank is a dummy.
    /// </summary>
    private bool FinishTargetPractice()
    {
        if (!AllTargetsDown()) return false;
        RoundsCleared = 1;
        int player = -2;
        foreach (TankState t in Tanks)
            if (!t.IsDummy) { player = t.Team; break; }
        WinnerTeam = player;
        Phase = MatchPhase.Finished;
        ActiveTank = -1;
        _events.Add(new MatchEvent { Kind = MatchEventKind.MatchFinished, Amount = WinnerTeam });
        return true;
    }

    /// <summary>
    /// A negative stored strength asks for a seeded random wind; otherwise the strength is clamped
    /// to 0..20 and the angle normalised into 0..359, so −30 becomes 330.
    /// </summary>
    private void TargetPracticeWind()
    {
        if (TargetWindStrength < 0)
        {
            RollWind();
            return;
        }
        WindStrength = System.Math.Max(0, System.Math.Min(20, TargetWindStrength));
        WindDirection = Angle.FromDegrees(((TargetWindDegrees % 360) + 360) % 360);
    }

    /// <summary>
    /// Handles practice-only inputs from any non-dummy tank; other kinds return false so Apply
    /// treats them as normal turn inputs. A new wind setting only takes effect at the next turn
    /// start, where TargetPracticeWind reads it.
    /// </summary>
    private bool ApplyTargetPractice(MatchInput input)
    {
        if (input.Tank < 0 || input.Tank >= Tanks.Count || Tanks[input.Tank].IsDummy)
            return false;
        switch (input.Kind)
        {
            case InputKind.SetWind:
                // A negative value switches back to random wind.
                TargetWindStrength = input.Value < 0 ? -1
                    : System.Math.Min(20, input.Value);
                TargetWindDegrees = ((input.Value2 % 360) + 360) % 360;
                return true;
            case InputKind.ResetTargets:
                return true; // the client builds the fresh match from its toggles
            default:
                return false;
        }
    }

    /// <summary>
    /// Target-practice counters, the wind setting and the dummy flags go into the hash.
    /// </summary>
    private void HashTargetPractice(ref StateHasher h)
    {
        h.Add(TargetsDown); h.Add(RoundsCleared);
        h.Add(TargetWindStrength); h.Add(TargetWindDegrees);
        foreach (TankState t in Tanks) h.Add(t.IsDummy);
    }
    public IReadOnlyList<int> Wave => _wave;
    public int WaveNumber { get; private set; }
    /// <summary>
    /// Ticks left in the pause between Mayhem waves, 0 when none runs.
    /// </summary>
    public int NextWaveInTicks => _pauseLeft > 0 ? _pauseLeft : 0;
    public bool IsMayhem => Settings.Mode == MatchMode.Mayhem;
    public int AliveCount { get { int n = 0; foreach (TankState t in Tanks) if (t.Alive) n++; return n; } }
    /// <summary>
    /// Wave n launches at (100 + min(100, 2 × (n − 1))) percent: wave 11 gives 1.2, and from wave
    /// 51 on it stays at 2.
    /// </summary>
    public Fix64 LaunchFactor => IsMayhem && WaveNumber > 1
        ? Fix64.FromRatio(100 + System.Math.Min(100, MayhemGrowthPercent * (WaveNumber - 1)), 100)
        : Fix64.One;
    public bool InWave(int tank) => _wave.Contains(tank);
    /// <summary>
    /// True only for a Mayhem wave member whose seat is locked.
    /// </summary>
    public bool HasLocked(int tank) => _seats != null
        && (uint)tank < _seats.Length && InWave(tank) && _seats[tank].Locked;
    /// <summary>
    /// Outside Mayhem only the active tank acts. In Mayhem a living wave member acts while Aiming
    /// if it has not locked in and no grace beat runs, and while Flying or Settling until it has
    /// closed its heal window.
    /// </summary>
    public bool IsTurnOf(int tank)
    {
        if (!IsMayhem) return tank == ActiveTank;
        if ((uint)tank >= Tanks.Count || !Tanks[tank].Alive || !InWave(tank)) return false;
        WaveSeat s = _seats[tank];
        if (Phase == MatchPhase.Aiming) return !s.Locked && !InAimGrace;
        return (Phase == MatchPhase.Flying || Phase == MatchPhase.Settling)
            && !s.HealDone;
    }
    public bool InAimGrace => _graceLeft >= 0 && Phase == MatchPhase.Aiming;
    int _reactionTicks;
    /// <summary>
    /// Every read rebuilds the circles from current tank centers, dead tanks included as inactive,
    /// and returns the grid in Mayhem.
    /// </summary>
    public IReadOnlyList<HitCircle> HitCircles
    {
        get { RebuildHitCircles(); return IsMayhem ? _grid : _hitCircles; }
    }

    private int HealWindowTicks => Settings.HealWindowSeconds * 60;

    /// <summary>
    /// Mayhem counts sudden death from the flood's start time and never has it when the flood is
    /// off; other modes start it at SuddenDeathSeconds, and target practice never does.
    /// </summary>
    public bool SuddenDeath => IsMayhem
        ? MayhemWaterRises && Tick >= Settings.MayhemWaterStartSeconds * 60
        : !IsTargetPractice && Tick >= Settings.SuddenDeathSeconds * 60;

    public FixVec2 Acceleration => BallisticsSolver.Acceleration(WindStrength, WindDirection);

    public FixVec2 AccelerationFor(Projectile p) => AccelerationFor(p.OwnerTank);

    /// <summary>
    /// Wind acceleration is scaled by the owner's WindFactor permille, and gravity is subtracted
    /// from Y; a negative owner gets the unscaled Acceleration.
    /// </summary>
    public FixVec2 AccelerationFor(int tankIndex)
    {
        if (tankIndex < 0) return Acceleration;
        FixVec2 wind = FixVec2.FromAngle(WindDirection,
            SimConstants.WindAccelerationPerPoint * WindStrength * Tanks[tankIndex].Stats.WindFactor / 1000);
        return new FixVec2(wind.X, wind.Y - SimConstants.Gravity);
    }

    /// <summary>
    /// Seeds each random stream from settings.Seed with a fixed stream number, generates the
    /// terrain from its own stream, then sets up the mode. Pool columns are cached before spawning
    /// because the spawn checks read them through NearPool. The first turn or wave is opened here,
    /// so the match is already aiming before the first Step.
    /// </summary>
    public Match(MatchSettings settings)
    {
        Settings = settings;
        var terrainRng = new Pcg32(settings.Seed, 1);
        _windRng = new Pcg32(settings.Seed, 2);
        _turnRng = new Pcg32(settings.Seed, 3);
        _crateRng = new Pcg32(settings.Seed, 7);
        _combatRng = new Pcg32(settings.Seed, 4);
        _zoneRng = new Pcg32(settings.Seed, 29);
        Terrain = TerrainGenerator.Generate(settings.Map, ref terrainRng);
        // A negative StartWater keeps the default of 20.
        if (settings.Map.StartWater >= 0) WaterLevelPixel = settings.Map.StartWater;
        if (Terrain.HasPools)
        {
            _poolColumns = new bool[Terrain.Width];
            for (int x = 0; x < Terrain.Width; x++)
                _poolColumns[x] = Terrain.PoolInColumns(x, x + 1);
        }
        if (IsMayhem)
        {
            SetUpMayhem();
            StartNextWave();
            return;
        }
        if (IsTargetPractice)
        {
            SpawnTargetPractice();
            StartNextTurn();
            return;
        }
        SpawnTanks();
        StartNextTurn();
    }

    // ---- Class powers ----

    private int CrateStartPixel(TankState near)
    {
        // Without a ceiling crates start on the top row. With one, a crate starts 460 rows above
        // the chosen tank, but no higher than 40 rows below the ceiling or the map's top row, and
        // not below 0.
        if (!HasCeiling) return Terrain.Height - 1;
        int start = near != null
            ? TerrainMap.ToPixel(near.Position.Y) + 460 : Terrain.Height - 1;
        return System.Math.Max(0, System.Math.Min(
            System.Math.Min(Terrain.Height - 1, CeilingPixel - 40), start));
    }

    private void ClassFx(ClassFxKind kind, FixVec2 point, int tank = -1, int value = 0)
    {
        _events.Add(new MatchEvent { Kind = MatchEventKind.ClassFx, Amount = (int)kind,
            Point = point, Tank = tank, Value = value });
    }

    /// <summary>
    /// Class checks compare the definition Id; a null tank never matches.
    /// </summary>
    private static bool Is(TankState tank, string classId)
        => tank != null && tank.Definition.Id == classId;

    private static ShotKind KindOf(TankState tank, ShotDefinition shot)
    {
        // Reference equality against the tank's own definitions; any other shot counts as the
        // special.
        if (ReferenceEquals(shot, tank.Definition.Shot1)) return ShotKind.Shot1;
        if (ReferenceEquals(shot, tank.Definition.Shot2)) return ShotKind.Shot2;
        return ShotKind.Special;
    }

    // Solid ground in the map's collapse zones that is no longer connected to
    // the zone's first row drops away after a blast nearby.
    private void CollapseLoose(FixVec2 point, int craterPixels, int owner)
    {
        // Zones come as flat groups of four values, x0, y0, x1, y1, with x1 and y1 clamped into
        // the map. Maps without an entry return at once.
        int[] zones = CollapseZones.For(Settings.Map.MapId);
        if (zones == null) return;
        int px = TerrainMap.ToPixel(point.X);
        int py = TerrainMap.ToPixel(point.Y);
        for (int z = 0; z + 3 < zones.Length; z += 4)
        {
            int x0 = zones[z];
            int y0 = zones[z + 1];
            int x1 = System.Math.Min(zones[z + 2], Terrain.Width - 1);
            int y1 = System.Math.Min(zones[z + 3], Terrain.Height - 1);
            // Zones not touched by the square within craterPixels of the blast on both axes are
            // skipped.
            if (px + craterPixels < x0 || px - craterPixels > x1
                || py + craterPixels < y0 || py - craterPixels > y1) continue;
            int w = x1 - x0 + 1;
            var seen = new bool[w * (y1 - y0 + 1)];
            var queue = new Queue<int>();
            // Marks an in-zone solid cell as reached and queues it; cells are indexed row by row
            // relative to x0 and y0.
            void Try(int nx, int ny)
            {
                if (nx < x0 || nx > x1 || ny < y0 || ny > y1) return;
                int index = (ny - y0) * w + (nx - x0);
                if (!seen[index] && Terrain.IsSolid(nx, ny))
                {
                    seen[index] = true;
                    queue.Enqueue(index);
                }
            }
            // The flood fill starts from every solid cell of the zone's first row.
            for (int x = x0; x <= x1; x++)
                if (Terrain.IsSolid(x, y0))
                {
                    seen[x - x0] = true;
                    queue.Enqueue(x - x0);
                }
            // Breadth-first search through four-neighbour solid cells marks everything still
            // connected to that row.
            while (queue.Count > 0)
            {
                int cell = queue.Dequeue();
                int cx = cell % w + x0;
                int cy = cell / w + y0;
                Try(cx + 1, cy);
                Try(cx - 1, cy);
                Try(cx, cy + 1);
                Try(cx, cy - 1);
            }
            int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
            // Every solid cell above the first row that was not reached is removed, one horizontal
            // run at a time. The scan runs one column past x1 so a run touching the right edge is
            // still flushed.
            for (int y = y0 + 1; y <= y1; y++)
            {
                int runStart = -1;
                for (int x = x0; x <= x1 + 1; x++)
                {
                    bool loose = x <= x1 && !seen[(y - y0) * w + (x - x0)] && Terrain.IsSolid(x, y);
                    if (loose && runStart < 0) runStart = x;
                    else if (!loose && runStart >= 0)
                    {
                        // SetSpan receives the first column after the run as its end.
                        Terrain.SetSpan(y, runStart, x, false);
                        minX = System.Math.Min(minX, runStart);
                        maxX = System.Math.Max(maxX, x - 1);
                        minY = System.Math.Min(minY, y);
                        maxY = System.Math.Max(maxY, y);
                        runStart = -1;
                    }
                }
            }
            // One Collapse event covers the bounding box of all runs removed in this zone: Amount
            // is its width and Value its height.
            if (maxX >= 0)
                _events.Add(new MatchEvent { Kind = MatchEventKind.Collapse, Tank = owner,
                    Point = new FixVec2(TerrainMap.ToWorld(minX), TerrainMap.ToWorld(minY)),
                    Amount = maxX - minX + 1, Value = maxY - minY + 1 });
        }
    }

    /// <summary>
    /// Ordinary craters have equal width and depth of craterPixels. A mole's own non-fragment shots
    /// reshape them; a 60-pixel crater from its first shot is 96 deep. The carve leaves ground
    /// protected by domes alone.
    /// </summary>
    private void CarveCrater(FixVec2 point, int craterPixels, TankState attacker, ShotDefinition shot, bool fragment)
    {
        int width = craterPixels;
        int depth = craterPixels;
        if (Is(attacker, "mole") && !fragment)
        {
            ShotKind kind = KindOf(attacker, shot);
            int half = craterPixels / 2;
            if (kind == ShotKind.Shot1)
            {
                depth = craterPixels * BurrowShot1DepthPermille / 1000;
                ClassFx(ClassFxKind.BurrowCrater, point, attacker.Index, half);
            }
            else if (shot.Trait == ShotTrait.Undermine)
            {
                depth = craterPixels * UndermineDepthPermille / 1000;
                ClassFx(ClassFxKind.Undermine, point, attacker.Index, half);
            }
            else if (shot.Effect == SpecialKind.ImpactCrater)
            {
                width = craterPixels * ImpactCraterWidthPermille / 1000;
                ClassFx(ClassFxKind.ImpactCrater, point, attacker.Index, width / 2);
            }
        }
        Terrain.CarveEllipseExcept(TerrainMap.ToPixel(point.X), TerrainMap.ToPixel(point.Y),
            width, depth, DomeGround());
    }

    /// <summary>
    /// Hawk-only: the directly hit tank, or any tank within a third of the radius.
    /// </summary>
    private static bool HawkDirect(TankState attacker, TankState target, int directHitTank, Fix64 distance, int radius)
        => Is(attacker, "hawk") && (target.Index == directHitTank
            || distance <= Fix64.FromInt(radius * HawkDirectPermille / 1000));

    /// <summary>
    /// Class adjustments applied after all generic modifiers. A bulwark loses 15 percent when the
    /// impact velocity is more than twice as vertical as horizontal, so 200 becomes 170; a tempest
    /// adds 15 percent against paralysed targets.
    /// </summary>
    private int ClassDamage(int damage, TankState attacker, TankState target, bool fragment, FixVec2 point)
    {
        // Shells dropping steeply on a bulwark glance off its armour.
        if (Is(target, "bulwark")
            && Fix64.Abs(_impactVelocity.Y) > Fix64.Abs(_impactVelocity.X) * Fix64.FromInt(2))
        {
            damage = damage * (1000 - SteepArmourPermille) / 1000;
            ClassFx(ClassFxKind.TopGuard, target.Center, target.Index, 0);
        }
        if (Is(attacker, "tempest") && target.Effects.Exists(e => e.Kind == StatusKind.Paralyzed))
            damage = damage * (1000 + ParalyzedBonusPermille) / 1000;
        return damage;
    }

    private void OnEnemyHurt(TankState attacker, TankState target, ShotDefinition shot)
    {
        // Friendly hits and hits without an attacker trigger nothing.
        if (attacker == null || target.Team == attacker.Team) return;
        if (Is(attacker, "viper"))
        {
            ShotKind kind = KindOf(attacker, shot);
            // Viper poison grows by 1, 2 or 3 stacks for the first, second and special shot.
            int stacks = kind == ShotKind.Shot1 ? 1 : kind == ShotKind.Shot2 ? 2 : 3;
            AddPoison(target, attacker, stacks);
        }
        if (Is(attacker, "tempest") && target.Alive)
        {
            // A Paralyze-trait hit stops here, so the same hit never also applies the chain
            // paralysis.
            if (shot.Trait == ShotTrait.Paralyze)
            {
                Paralyze(target, attacker, ParalyzeDelay);
                return;
            }
            if (_shotIsSpecial && shot.Effect == SpecialKind.ChainLightning)
                Paralyze(target, attacker, ChainParalyzeDelay);
        }
    }

    private void AddPoison(TankState target, TankState source, int stacks)
    {
        // Dead targets get nothing. Stacks add to the current count and cap at PoisonMaxStacks: 4
        // stacks plus 3 become 5, biting for 100. The latest attacker becomes the source credited
        // for later bites.
        if (!target.Alive) return;
        int at = target.Effects.FindIndex(e => e.Kind == StatusKind.Poison);
        int current = at >= 0 ? target.Effects[at].TurnsLeft : 0;
        var poison = new StatusEffect
        {
            Kind = StatusKind.Poison,
            TurnsLeft = System.Math.Min(PoisonMaxStacks, current + stacks),
            Source = source.Index,
        };
        poison.PerTurn = PoisonPerStack * poison.TurnsLeft;
        if (at >= 0) target.Effects[at] = poison;
        else target.Effects.Add(poison);
        _events.Add(new MatchEvent { Kind = MatchEventKind.StatusApplied, Tank = target.Index,
            Point = target.Center, Amount = 4 });
    }

    private void Paralyze(TankState target, TankState source, int delay)
    {
        // The delay stacks with every paralysing hit, while the Paralyzed marker is added only
        // once; ClassTurnStart clears it when the target's turn begins.
        target.Delay += delay;
        ClassFx(ClassFxKind.Paralyzed, target.Center, target.Index, delay);
        if (!target.Effects.Exists(e => e.Kind == StatusKind.Paralyzed))
            target.Effects.Add(new StatusEffect { Kind = StatusKind.Paralyzed, TurnsLeft = 1,
                Source = source.Index });
        _events.Add(new MatchEvent { Kind = MatchEventKind.StatusApplied, Tank = target.Index,
            Point = target.Center, Amount = 5 });
    }

    // Part of the damage dealt becomes a shield on the nearest living teammate,
    // or on the shooter when it fights alone.
    private void ShieldFromShot(TankState bastion, int dealt, FixVec2 from)
    {
        // Only ShieldShotPermille of the HP dealt becomes shield, so 150 dealt gives 45. The
        // receiver is the nearest living teammate, the first in list order on equal distance; a
        // shooter alone shields itself if it is alive.
        int shield = dealt * ShieldShotPermille / 1000;
        if (shield <= 0 || bastion == null) return;
        TankState receiver = null;
        Fix64 best = Fix64.MaxValue;
        foreach (TankState t in Tanks)
        {
            if (!t.Alive || t.Team != bastion.Team || ReferenceEquals(t, bastion)) continue;
            Fix64 distance = (t.Center - bastion.Center).Length;
            if (distance < best)
            {
                best = distance;
                receiver = t;
            }
        }
        if (receiver == null) receiver = bastion.Alive ? bastion : null;
        if (receiver == null) return;
        // The shield is also recorded as a Dome effect sourced by the bastion, so EndDomes can
        // take back up to this amount when the bastion's next turn begins.
        receiver.ShieldHp += shield;
        receiver.Effects.Add(new StatusEffect { Kind = StatusKind.Dome, PerTurn = shield,
            TurnsLeft = int.MaxValue, Source = bastion.Index });
        ClassFx(ClassFxKind.ShieldShot, from, receiver.Index, shield);
    }

    private void Earthquake(FixVec2 point, int radius, TankState attacker, ShotDefinition shot)
    {
        // Only hammer shots shake. The first shot shoves every tank in reach by a flat amount,
        // airborne ones too; the second shot and the special move only grounded tanks and fall off
        // linearly. Example: radius 40, second shot, reach 92; a tank 46 away gets 48 × 0.5 = 24
        // units, 18 with 250 stability. The attacker, other hammers and domed tanks are never
        // moved.
        if (!Is(attacker, "hammer")) return;
        ShotKind kind = KindOf(attacker, shot);
        int reachPermille, push;
        bool groundedOnly, falloff;
        switch (kind)
        {
            case ShotKind.Shot1:
                reachPermille = QuakeShot1ReachPermille;
                push = QuakeShot1Push;
                groundedOnly = false;
                falloff = false;
                break;
            case ShotKind.Shot2:
                reachPermille = QuakeShot2ReachPermille;
                push = QuakeShot2Push;
                groundedOnly = true;
                falloff = true;
                break;
            default:
                reachPermille = QuakeSpecialReachPermille;
                push = QuakeSpecialPush;
                groundedOnly = true;
                falloff = true;
                break;
        }
        Fix64 reach = Fix64.FromInt(radius * reachPermille / 1000 + 12);
        ClassFx(ClassFxKind.Earthquake, point, attacker.Index, reach.FloorToInt());
        if (kind != ShotKind.Shot1)
            _events.Add(new MatchEvent { Kind = MatchEventKind.SpecialEffect, Tank = attacker.Index,
                Point = point, Amount = 102 });
        foreach (TankState t in Tanks)
        {
            if (!t.Alive || ReferenceEquals(t, attacker) || Is(t, "hammer") || InDome(t)) continue;
            if (groundedOnly && !t.Grounded) continue;
            Fix64 distance = (t.Center - point).Length;
            if (distance >= reach) continue;
            int units = falloff
                ? (Fix64.FromInt(push) * (Fix64.One - distance / reach)).FloorToInt() : push;
            units = units * (1000 - t.Stats.Stability) / 1000;
            // Pushes away from the blast along X; a tank exactly level with it goes right.
            if (units > 0) Shove(t, (t.Position.X >= point.X ? 1 : -1) * units);
        }
    }

    private void BurstSmallCluster(Projectile p, FixVec2 point, int index)
    {
        // Six fragments fan out with horizontal speed of offset × 9 plus 4 against the shell's
        // travel, for offsets −5, −3, −1, 1, 3, 5. Vertical speed is 70 plus (f × 37 mod 5) × 6,
        // e.g. 82 for the second fragment. Each is inserted at the parent's old index, so the
        // caller can step past all six without moving them this tick.
        int back = p.Velocity.X < Fix64.Zero ? 1 : -1;
        for (int f = 0; f < SmallClusterFragments; f++)
        {
            int offset = 2 * f - 5;
            _projectiles.Insert(index, new Projectile
            {
                Id = _nextProjectileId++,
                Position = new FixVec2(point.X, point.Y + Fix64.FromInt(3)),
                Velocity = new FixVec2(Fix64.FromInt(offset * 9 + back * 4),
                    Fix64.FromInt(70 + f * 37 % 5 * 6)),
                AgeTicks = 13,
                OwnerTank = p.OwnerTank,
                Shot = p.Shot,
                Doubled = p.Doubled,
                Fragment = true,
                GravityPermille = p.GravityPermille,
            });
        }
        _events.Add(new MatchEvent { Kind = MatchEventKind.SpecialEffect, Tank = p.OwnerTank,
            Point = point, Amount = 5 });
    }

    /// <summary>
    /// Runs one explosion outside of flight with the shot state Fire would set, then rebuilds hit
    /// circles. The default impact velocity (40, −40) is not steep enough for the bulwark glance,
    /// and double damage is off.
    /// </summary>
    public void TestExplode(int owner, ShotKind kind, FixVec2 point, int directHitTank = -1,
        FixVec2? velocity = null, bool fragment = false)
    {
        ShotDefinition shot = Tanks[owner].Definition.GetShot(kind);
        _shotInFlight = shot;
        _shotIsSpecial = kind == ShotKind.Special;
        _shotDoubled = false;
        _impactVelocity = velocity ?? new FixVec2(Fix64.FromInt(40), Fix64.FromInt(-40));
        Explode(point, shot, directHitTank, owner, fragment);
        RebuildHitCircles();
    }

    private bool PoisonBites(TankState tank)
    {
        // Without poison there is no bite and the tank's Alive state is returned. Otherwise the
        // effect is replaced by one with a stack less, and the tank takes PoisonPerStack × current
        // stacks, bypassing ShieldHp and credited to the poisoner: 3 stacks bite for 60 and leave
        // 2.
        int at = tank.Effects.FindIndex(e => e.Kind == StatusKind.Poison);
        if (at < 0) return tank.Alive;
        StatusEffect poison = tank.Effects[at];
        tank.Effects.RemoveAt(at);
        if (poison.TurnsLeft > 1)
            tank.Effects.Add(new StatusEffect { Kind = StatusKind.Poison,
                TurnsLeft = poison.TurnsLeft - 1,
                PerTurn = PoisonPerStack * (poison.TurnsLeft - 1), Source = poison.Source });
        ClassFx(ClassFxKind.PoisonTick, tank.Center, tank.Index, poison.TurnsLeft);
        DirectDamage(tank, PoisonPerStack * poison.TurnsLeft, Tanks[poison.Source], true);
        return tank.Alive;
    }

    private void ClassTurnStart(TankState tank)
    {
        // Paralysis ends when the tank's own turn starts; a hurt anchor then heals
        // MedicSelfHealPermille of its max HP.
        tank.Effects.RemoveAll(e => e.Kind == StatusKind.Paralyzed);
        if (tank.Alive && Is(tank, "anchor") && tank.Hp < tank.MaxHp)
        {
            ClassFx(ClassFxKind.MedicSelfHeal, tank.Center, tank.Index, 0);
            Heal(tank, tank.MaxHp * MedicSelfHealPermille / 1000, tank);
        }
    }

    // ---- Mayhem placement helpers ----

    // Standing levels in a column, highest first: solid with air above, solid
    // ten pixels to either side, and a clear tank-sized space overhead.
    private List<int> StandingLevels(int x, int yMin = int.MinValue, int yMax = int.MaxValue)
    {
        // Levels stay more than 40 rows above the water and at or above yMin; the scan starts at
        // the lower of Terrain.Height − 61 and yMax and walks down, so levels come out highest
        // first.
        var levels = new List<int>();
        int low = yMin == int.MinValue
            ? WaterLevelPixel + 40 : System.Math.Max(WaterLevelPixel + 40, yMin - 1);
        for (int y = System.Math.Min(Terrain.Height - 60 - 1, yMax); y > low; y--)
        {
            // A level needs solid ground at y, with open, non-pool space at y + 1.
            if (!Terrain.IsSolid(x, y) || Terrain.IsSolid(x, y + 1) || Terrain.IsPool(x, y + 1)) continue;
            bool clear = true;
            // Headroom is sampled every 4 rows up to 60 above, in the column and 10 pixels to each
            // side.
            for (int up = 2; up <= 60 && clear; up += 4)
                clear = !Terrain.IsSolid(x, y + up) && !Terrain.IsSolid(x - 10, y + up)
                    && !Terrain.IsSolid(x + 10, y + up);
            if (clear && Terrain.IsSolid(x - 10, y) && Terrain.IsSolid(x + 10, y))
                levels.Add(y);
        }
        return levels;
    }

    private FixVec2? ZoneSpot(TankState tank, int left, int right)
    {
        // Under a ceiling the band-aware search is used. Otherwise up to 60 seeded columns within
        // max(40, width / 8) of the band center are tried; a column must pass CanSpawnAt with room
        // and be at least 24 units from every other living tank. Null sends the caller to its
        // fallback.
        if (HasCeiling) return ZoneSpotMega(tank, left, right);
        int centerX = (left + right) / 2;
        int reach = System.Math.Max(40, (right - left) / 8);
        Fix64 clearNeed = Fix64.FromInt(24);
        for (int attempt = 0; attempt < 60; attempt++)
        {
            int x = System.Math.Max(40, System.Math.Min(Terrain.Width - 41,
                centerX + _zoneRng.NextInt(-reach, reach + 1)));
            if (!CanSpawnAt(x, true)) continue;
            var spot = new FixVec2(TerrainMap.ToWorld(x), TerrainMap.ToWorld(Terrain.TopSurface(x) + 1));
            bool clear = true;
            foreach (TankState o in Tanks)
                if (!ReferenceEquals(o, tank) && o.Alive && (o.Position - spot).Length < clearNeed)
                {
                    clear = false;
                    break;
                }
            if (clear) return spot;
        }
        return null;
    }

    // ---- Mayhem waves ----

    /// Inputs of the current tick, ordered by tank.
    private readonly List<MatchInput> _tickInputs = new();
    /// Applies this tick's inputs in tank order.
    private void ApplyMayhemInputs(IReadOnlyList<MatchInput>? inputs)
    {
        // A null list leaves the tick without inputs. Insertion keeps tanks in ascending index and
        // equal indices in arrival order, so the result does not depend on how inputs from
        // different tanks were interleaved.
        if (inputs == null) return;
        _tickInputs.Clear();
        for (int i = 0; i < inputs.Count; i++)
            if (inputs[i].Tick == Tick)
            {
                MatchInput m = inputs[i];
                int at = _tickInputs.Count;
                while (at > 0 && _tickInputs[at - 1].Tank > m.Tank) at--;
                _tickInputs.Insert(at, m);
            }
        for (int i = 0; i < _tickInputs.Count; i++) ApplyMayhem(_tickInputs[i]);
    }

    private void ApplyMayhem(MatchInput input)
    {
        // Finished matches and unknown tanks are ignored; any input but Drop from a wave member
        // marks it active this turn.
        if (input.Tank < 0 || input.Tank >= Tanks.Count || Phase == MatchPhase.Finished) return;
        TankState tank = Tanks[input.Tank];
        if (input.Kind != InputKind.Drop && InWave(input.Tank))
        {
            tank.InputThisTurn = true;
            tank.IdleTurns = 0;
        }
        if (input.Kind == InputKind.Drop)
        {
            // Drop kills a living tank as having left, with no kill credit, and locks its seat and
            // heal window so the wave does not wait for it.
            if (tank.Alive)
            {
                tank.LastHitBy = -1;
                Kill(tank, DeathCause.Left);
                _seats[tank.Index].Locked = true;
                _seats[tank.Index].HealDone = true;
            }
            return;
        }
        if (!tank.Alive || !InWave(tank.Index)) return;
        WaveSeat s = _seats[tank.Index];
        if (Phase == MatchPhase.Aiming)
        {
            // Once a seat is locked, further aiming inputs from that tank are ignored until the
            // next wave.
            if (s.Locked) return;
            // During the grace beat no driving and no abilities.
            if (InAimGrace && (input.Kind == InputKind.Move
                || input.Kind == InputKind.Ability)) return;
            switch (input.Kind)
            {
                case InputKind.Move:
                    tank.MoveDirection = input.Value < 0 ? -1 : input.Value > 0 ? 1 : 0;
                    if (tank.MoveDirection != 0) tank.Facing = tank.MoveDirection;
                    break;
                case InputKind.Aim:
                    tank.AimDegrees = Clamp(input.Value, tank.Definition.MinAngle,
                        tank.Definition.MaxAngle);
                    break;
                // Firing only records the choice; every Mayhem shot is the special, and it
                // launches in the shared salvo.
                case InputKind.Fire:
                    s.Locked = true;
                    s.Fires = true;
                    s.Power = Clamp(input.Value, 0, 100);
                    s.Shot = ShotKind.Special;
                    tank.MoveDirection = 0;
                    break;
                case InputKind.Pass:
                    // A skip, when UsedSkip is false, costs half the base delay plus movement and
                    // earns RestedTurns; a plain pass costs the full base delay plus movement,
                    // discounted if rested.
                    if (input.Value == 1 && !tank.UsedSkip)
                    {
                        tank.Skips++;
                        tank.Delay += tank.Definition.BaseDelay / 2 + MoveDelay(tank);
                        tank.RestedTurns = SkipTurns;
                        _events.Add(new MatchEvent { Kind = MatchEventKind.Skipped,
                            Tank = tank.Index, Point = tank.Center });
                    }
                    else
                    {
                        tank.Delay += Rested(tank, tank.Definition.BaseDelay + MoveDelay(tank));
                    }
                    // MoveDelayCharged records the movement delay billed now, so StartNextWave
                    // only adds driving done later.
                    tank.MoveDelayCharged = MoveDelay(tank);
                    tank.MoveDirection = 0;
                    s.Locked = true;
                    break;
                case InputKind.UseItem:
                    UseItem(tank, input);
                    break;
                case InputKind.Ability:
                    if (input.Value == 0) UseAbility(tank, input);
                    break;
            }
            return;
        }
        // Flying / Settling: items and the heal click, like every other mode.
        if ((Phase != MatchPhase.Flying && Phase != MatchPhase.Settling) || s.HealDone) return;
        // Pass closes only this tank's heal window; driving needs a shell that already launched.
        if (input.Kind == InputKind.UseItem) { UseItem(tank, input); return; }
        if (input.Kind == InputKind.Pass) { s.HealDone = true; tank.MoveDirection = 0; return; }
        if (input.Kind == InputKind.Move && s.Fired)
        {
            tank.MoveDirection = input.Value < 0 ? -1 : input.Value > 0 ? 1 : 0;
            if (tank.MoveDirection != 0) tank.Facing = tank.MoveDirection;
        }
    }

    private void StepAimingMayhem()
    {
        // Each living wave member drives on its own, then falling is resolved for all tanks.
        foreach (int i in _wave)
        {
            TankState t = Tanks[i];
            if (t.Alive && t.MoveDirection != 0) Drive(t);
        }
        UpdateFalling();
        if (Phase != MatchPhase.Aiming) return;
        if (AimTimeUp())
        {
            // Time's up: every tank still undecided passes with the timeout penalty.
            foreach (int i in _wave)
            {
                // Undecided tanks pass with TimeoutPenalty added; IdleTurns counts those that sent
                // no input this turn.
                TankState t = Tanks[i];
                if (!t.Alive || _seats[i].Locked) continue;
                if (!t.InputThisTurn) t.IdleTurns++;
                t.Delay += Rested(t, t.Definition.BaseDelay + TimeoutPenalty + MoveDelay(t));
                t.MoveDelayCharged = MoveDelay(t);
                t.MoveDirection = 0;
                _seats[i].Locked = true;
            }
        }
        // The salvo goes once every living tank of the wave has locked in.
        foreach (int i in _wave) if (Tanks[i].Alive && !_seats[i].Locked) return;
        // Reached only when every living wave member has locked in.
        Salvo();
    }

    /// <summary>
    /// One shared countdown for the wave, then an optional grace beat with
    /// driving stopped. Returns true once both have run out.
    /// </summary>
    private bool AimTimeUp()
    {
        // Once the grace beat runs, this returns true on its last tick: a grace of 30 returns true
        // on the 30th call after the main timer ran out. The call on which the main timer reaches
        // zero starts the beat, stops all driving and returns false.
        if (_graceLeft >= 0) return --_graceLeft <= 0;
        if (--TurnTicksLeft > 0) return false;
        TurnTicksLeft = 0;
        if (Settings.MayhemAimGraceTicks <= 0) return true;
        _graceLeft = Settings.MayhemAimGraceTicks;
        foreach (int i in _wave) Tanks[i].MoveDirection = 0;
        return false;
    }

    /// <summary>Fires every locked-in shot of the wave at once.</summary>
    private void Salvo()
    {
        // Fire switches the match to Flying; when no seat fires the phase stays Aiming, so
        // settling is started here instead.
        int fired = 0;
        foreach (int i in _wave)
        {
            TankState t = Tanks[i];
            WaveSeat s = _seats[i];
            if (!t.Alive || !s.Fires) continue;
            Fire(t, s.Power, s.Shot);
            s.Fired = true;
            fired++;
        }
        // The event's Tank is the wave's first tank and Amount the number of tanks that fired.
        _events.Add(new MatchEvent { Kind = MatchEventKind.Salvo, Tank = ActiveTank, Amount = fired });
        if (fired == 0) BeginSettling();
    }

    // Several owners' shells fly at once: load the shot of the one that hit.
    private void UseShotOf(Projectile p)
    {
        // p.Shot holds the ShotKind as an int and Doubled was captured at launch, so the owner's
        // current DoubleDamage does not matter.
        if (p.OwnerTank < 0 || p.OwnerTank >= Tanks.Count) return;
        var kind = (ShotKind)p.Shot;
        _shotInFlight = Tanks[p.OwnerTank].Definition.GetShot(kind);
        _shotIsSpecial = kind == ShotKind.Special;
        _shotDoubled = p.Doubled;
    }

    private void StepSettlingMayhem()
    {
        // Only tanks that fired and have not closed their heal window may drive.
        foreach (int i in _wave)
        {
            TankState t = Tanks[i];
            if (t.Alive && _seats[i].Fired && !_seats[i].HealDone && t.MoveDirection != 0)
                Drive(t);
        }
        UpdateFalling();
        _settleTicks++;
        if (_settleTicks < SettleTicks) return;
        // The heal window stays open while a player can still drive or use an
        // item, up to its cap; then every tank must have landed, and a short
        // pause leads into the next wave.
        if (_settleTicks < SettleTicks + MayhemHealWindowTicks && AnyWaitingForHealMayhem()) return;
        foreach (TankState t in Tanks) if (t.Alive && !t.Grounded) return;
        // The first tick that passes every check starts a pause of MayhemWavePauseTicks; the next
        // wave begins on the 180th tick of that pause.
        if (_pauseLeft < 0) _pauseLeft = MayhemWavePauseTicks;
        if (--_pauseLeft > 0) return;
        _pauseLeft = -1;
        StartNextWave();
    }

    private bool AnyWaitingForHealMayhem()
    {
        // Bots never hold the window. A human holds it while it fired, stands on ground and has
        // move range left, or while it used no item this turn and still owns a charge.
        foreach (int i in _wave)
        {
            TankState t = Tanks[i];
            WaveSeat s = _seats[i];
            if (!t.Alive || t.IsBot || s.HealDone) continue;
            if (s.Fired && t.Grounded
                && t.MovedThisTurn < Fix64.FromInt(MoveRangeOf(t))) return true;
            if (!t.UsedItemThisTurn)
                foreach (int c in t.Charges) if (c > 0) return true;
        }
        return false;
    }

    private void StartNextWave()
    {
        // From the second wave on, turn effects tick and each previous member is billed for
        // driving done after its shot.
        if (WaveNumber > 0)
        {
            TickEffects();
            foreach (int i in _wave)
            {
                TankState t = Tanks[i];
                t.Delay += MoveDelay(t) - t.MoveDelayCharged;
                t.MoveDelayCharged = MoveDelay(t);
                t.MoveDirection = 0;
            }
        }
        // The water rises before this wave's eliminations are counted.
        int iceTarget = MayhemWaterLevelAt(Tick);
        // The flood only ever rises here; falling is resolved at once so drowned tanks count
        // before the finish check.
        if (iceTarget > WaterLevelPixel)
        {
            WaterLevelPixel = iceTarget;
            UpdateFalling();
        }
        ShrinkZone();
        // Deaths from effects, water or the zone are ranked and checked before a new wave forms.
        if (CheckFinishedMayhem()) return;
        // Delays shift so the smallest living delay is 0: 130, 90 and 200 become 40, 0 and 110.
        int minD = int.MaxValue;
        foreach (TankState t in Tanks) if (t.Alive) minD = System.Math.Min(minD, t.Delay);
        foreach (TankState t in Tanks) if (t.Alive) t.Delay -= minD;

        var live = new System.Collections.Generic.List<int>();
        foreach (TankState t in Tanks) if (t.Alive) live.Add(t.Index);
        // Lowest delay first, tie rank on equal delay; the first MayhemRules.WaveSize(living
        // count) tanks form the wave.
        live.Sort((a, b) => Tanks[a].Delay != Tanks[b].Delay
            ? Tanks[a].Delay.CompareTo(Tanks[b].Delay) : _tieRank[a].CompareTo(_tieRank[b]));
        _wave.Clear();
        for (int n = 0; n < MayhemRules.WaveSize(live.Count) && n < live.Count; n++) _wave.Add(live[n]);
        WaveNumber++;
        TurnNumber++;
        ActiveTank = _wave[0];
        RollWind();
        // Wave-start HP used to rank tanks that die during this wave; dead tanks record 0. Deaths
        // while the wave was being prepared were already ranked by the previous snapshot inside
        // CheckFinishedMayhem.
        foreach (TankState t in Tanks) _waveStartHp[t.Index] = t.Alive ? t.Hp : 0;
        // Heal-over-time and "last turn" power-up timers tick once per wave
        // roll, as in a turn start.
        foreach (int i in _wave)
        {
            TankState t = Tanks[i];
            // For each member, dome shields it cast end, per-turn flags reset, fuel and crate
            // shield buffs count down, heal-over-time ticks, and the seat clears to unlocked with
            // the first shot selected.
            EndDomes(i);
            t.MovedThisTurn = Fix64.Zero;
            t.MoveDirection = 0;
            t.UsedItemThisTurn = false;
            t.UsedAbilityThisTurn = false;
            t.MoveDelayCharged = 0;
            if (t.FuelTurns > 0) t.FuelTurns--;
            if (t.CrateShieldTurns > 0 && --t.CrateShieldTurns == 0) t.CrateShield = 0;
            TickHealOverTime(t);
            t.InputThisTurn = false;
            WaveSeat s = _seats[i];
            s.Locked = s.Fires = s.Fired = s.HealDone = false;
            s.Power = 0; s.Shot = ShotKind.Shot1;
        }
        // The aim timer restarts at MayhemAimSeconds and the grace beat is reset.
        TurnTicksLeft = Settings.MayhemAimSeconds * 60;
        _graceLeft = -1;
        Phase = MatchPhase.Aiming;
        _events.Add(new MatchEvent { Kind = MatchEventKind.WaveStarted,
            Tank = ActiveTank, Amount = WaveNumber });
        foreach (int i in _wave)
            _events.Add(new MatchEvent { Kind = MatchEventKind.TurnStarted, Tank = i,
                Point = Tanks[i].Center });
        // Crates start at wave three, then come every two or three waves.
        int cap = System.Math.Min(MayhemMaxCrates, MayhemRules.WaveSize(live.Count));
        if (WaveNumber >= _nextCrateWave && _crates.Count < cap)
        {
            DropCrate();
            _nextCrateWave = WaveNumber + _crateRng.NextInt(2, 4);
        }
    }

    // ---- Spawning ----

    private void SpawnTanks()
    {
        // Team spawning. Teams are sorted so zones go in team order across the map. With a
        // narrowed band each side keeps a margin and teams are separated by middleGap. Example:
        // width 3000 at 60 percent with two teams gives margin 600, gap max(150, 600) = 600 and
        // zones of (1800 − 600) / 2 = 600, i.e. 600..1200 and 1800..2400.
        var teams = new List<int>();
        foreach (PlayerSlot slot in Settings.Players)
            if (!teams.Contains(slot.Team)) teams.Add(slot.Team);
        teams.Sort();
        int zoneWidth = Settings.Map.Width / teams.Count;
        for (int i = 0; i < Settings.Players.Count; i++)
            Tanks.Add(NewTank(i, Settings.Players[i].Team));
        int spawnPercent = System.Math.Max(10, System.Math.Min(100, Settings.SpawnZonePercent));
        int margin = 0;
        int middleGap = 0;
        if (spawnPercent < 100 && teams.Count > 1)
        {
            margin = Settings.Map.Width * (100 - spawnPercent) / 200;
            middleGap = System.Math.Max(SpawnMiddleGap,
                Settings.Map.Width * spawnPercent / 100 / SpawnGapDivisor);
            zoneWidth = (Settings.Map.Width * spawnPercent / 100 - middleGap * (teams.Count - 1)) / teams.Count;
        }
        // perTeam is only set for exactly two teams, so other team counts never mix or push back.
        int perTeam = teams.Count == 2 ? Tanks.Count / 2 : 0;
        int mixedPercent = spawnPercent < 100 && perTeam >= 5 ? MixedSpawn5v5Percent
            : spawnPercent < 100 && perTeam == 4 ? MixedSpawn4v4Percent : 0;
        bool mixed = mixedPercent > 0 && _turnRng.NextInt(0, 100) < mixedPercent;
        // Larger teams widen their zones toward the edges by 5 percent of width per tank above
        // two: 4v4 on width 3000 gives 300, capped at margin − SpawnEdgeMargin.
        int back = spawnPercent < 100 && perTeam > 2
            ? Settings.Map.Width * SpawnBackPercent * (perTeam - 2) / 100 : 0;
        back = System.Math.Min(back, System.Math.Max(0, margin - SpawnEdgeMargin));
        var groups = new List<List<TankState>>();
        // A mixed spawn puts everyone into one zone widened by back on both sides.
        if (mixed)
        {
            // Both teams share one wide zone.
            groups.Add(new List<TankState>(Tanks));
            zoneWidth = Settings.Map.Width * spawnPercent / 100 + 2 * back;
            margin -= back;
            middleGap = 0;
        }
        else
        {
            foreach (int team in teams)
                groups.Add(Tanks.FindAll(t => t.Team == team));
        }
        var taken = new List<int>();
        for (int g = 0; g < groups.Count; g++)
        {
            List<TankState> group = groups[g];
            int start = margin + g * (zoneWidth + middleGap);
            int width = zoneWidth;
            // With two separate zones and back > 0 the first zone grows left and the second right,
            // giving 300..1200 and 1800..2700 in the 4v4 example.
            if (!mixed && groups.Count == 2 && back > 0)
            {
                width += back;
                if (g == 0) start -= back;
            }
            // Half the group, at least one, gets the highest spawnable spots in its zone; if there
            // are none and margins apply, the team's half of the map is searched.
            List<int> high = HighSpots(start, start + width, System.Math.Max(1, group.Count / 2), taken);
            int half = Settings.Map.Width / groups.Count;
            if (high.Count == 0 && margin > 0)
                high = HighSpots(g * half, (g + 1) * half, System.Math.Max(1, group.Count / 2), taken);
            var order = new List<int>();
            // Builds a seeded random order by insertion; a tank whose position in it is below the
            // number of high spots takes that spot.
            for (int i = 0; i < group.Count; i++) order.Insert(_turnRng.NextInt(0, order.Count), i);
            var xs = new int[group.Count];
            for (int i = 0; i < group.Count; i++)
                if (order.IndexOf(i) < high.Count)
                {
                    xs[i] = high[order.IndexOf(i)];
                    taken.Add(xs[i]);
                }
            for (int i = 0; i < group.Count; i++)
                if (order.IndexOf(i) >= high.Count)
                {
                    // Remaining tanks aim at their own slice of the zone with jitter up to a fifth
                    // of a slice, then SolidGroundNear searches the zone first and the team's half
                    // after.
                    int slice = width / group.Count;
                    int x = start + slice * i + slice / 2 + _turnRng.NextInt(-slice / 5, slice / 5);
                    x = System.Math.Max(40, System.Math.Min(Settings.Map.Width - 41, x));
                    xs[i] = SolidGroundNear(x, taken, start, start + width, g * half, (g + 1) * half);
                    taken.Add(xs[i]);
                }
            for (int i = 0; i < group.Count; i++)
            {
                int x = xs[i];
                int top = Terrain.TopSurface(x);
                TankState tank = group[i];
                tank.Position = new FixVec2(TerrainMap.ToWorld(x), TerrainMap.ToWorld(top + 1));
                tank.Grounded = true;
                tank.Facing = x < Settings.Map.Width / 2 ? 1 : -1;
            }
        }
        // In a mixed spawn each tank faces the nearest enemy along X instead of the map center.
        if (mixed)
            foreach (TankState tank in Tanks)
            {
                TankState nearest = null;
                foreach (TankState other in Tanks)
                    if (other.Team != tank.Team && (nearest == null
                        || Fix64.Abs(other.Position.X - tank.Position.X) < Fix64.Abs(nearest.Position.X - tank.Position.X)))
                        nearest = other;
                if (nearest != null) tank.Facing = nearest.Position.X >= tank.Position.X ? 1 : -1;
            }
    }

    private TankState NewTank(int i, int team)
    {
        // In Mayhem an anchor is replaced by the starter definition and tanks start with two empty
        // item slots; elsewhere the slot's consumables are cloned so spending them does not touch
        // the settings. The random starting Delay is drawn from the turn stream in creation order
        // and decides who acts first.
        PlayerSlot slot = Settings.Players[i];
        TankDefinition definition = TankCatalog.Get(IsMayhem && slot.TankId == "anchor" ? "starter" : slot.TankId);
        CombatStats stats = CombatStats.Compute(definition, slot.Stats, slot.Role);
        return new TankState
        {
            Index = i,
            Team = team,
            Definition = definition,
            AimDegrees = (definition.MinAngle + definition.MaxAngle) / 2,
            Stats = stats,
            IsBot = slot.IsBot || slot.IsDummy,
            IsDummy = slot.IsDummy,
            BotSkill = slot.BotSkill,
            Hp = stats.MaxHp,
            MaxHp = stats.MaxHp,
            ShieldHp = stats.Shield,
            Charges = IsMayhem ? new int[2]
                : slot.Consumables != null ? (int[])slot.Consumables.Clone()
                : Consumables.DefaultCharges(definition.TeamHealCharges),
            UniqueEffects = slot.UniqueEffects,
            Delay = _turnRng.NextInt(0, 120),
            FriendlyDamage = new int[Settings.Players.Count],
        };
    }

    /// <summary>
    /// Finds a spawn column near px that keeps each SpawnTries gap from every taken column,
    /// scanning outward 4 pixels at a time, right before left. A region narrower than the team's
    /// half is searched first; a spot that only passes without the room check ends that search. If
    /// that search returns nothing, the half is scanned for a room-checked column MinSpawnGap from
    /// others, then the half and the whole map are tried entry by entry; last comes any
    /// room-checked column, else px.
    /// </summary>
    private int SolidGroundNear(int px, List<int> taken, int regionStart = 0, int regionEnd = int.MaxValue,
        int halfStart = 0, int halfEnd = int.MaxValue)
    {
        if (regionStart > halfStart || regionEnd < halfEnd)
        {
            // Inside the team's own band only a level footing will do; a rough
            // one there sends the search to the team's half instead.
            bool roughOnly = false;
            foreach ((bool level, int gap) in SpawnTries)
            {
                for (int step = 0; step < Settings.Map.Width && !roughOnly; step += 4)
                    foreach (int x in new[] { px + step, px - step })
                        if (x >= regionStart && x < regionEnd && CanSpawnAt(x, level)
                            && taken.TrueForAll(o => System.Math.Abs(o - x) >= gap))
                        {
                            // Here level means the room check passed.
                            if (level) return x;
                            roughOnly = true;
                            break;
                        }
                if (roughOnly) break;
            }
            for (int step = 0; step < Settings.Map.Width; step += 4)
                foreach (int x in new[] { px + step, px - step })
                    if (x >= halfStart && x < halfEnd && CanSpawnAt(x, true)
                        && taken.TrueForAll(o => System.Math.Abs(o - x) >= MinSpawnGap))
                        return x;
            regionStart = halfStart;
            regionEnd = halfEnd;
        }
        foreach (bool inRegion in new[] { true, false })
            foreach ((bool level, int gap) in SpawnTries)
                for (int step = 0; step < Settings.Map.Width; step += 4)
                    foreach (int x in new[] { px + step, px - step })
                    {
                        if (inRegion && (x < regionStart || x >= regionEnd)) continue;
                        if (CanSpawnAt(x, level) && taken.TrueForAll(o => System.Math.Abs(o - x) >= gap))
                            return x;
                    }
        for (int step = 0; step < Settings.Map.Width; step += 4)
            foreach (int x in new[] { px + step, px - step })
                if (CanSpawnAt(x, true)) return x;
        return px;
    }

    private bool CanSpawnAt(int x, bool room = true)
    {
        // A column fails within 40 of the map sides, within PoolMargin of a pool or in the map's
        // no-spawn list. Its top must lie at least 40 rows above the water and below
        // Terrain.Height − 60, and the columns 10 pixels aside may not be more than 12 rows lower.
        if (x < 40 || x >= Settings.Map.Width - 40 || NearPool(x)
            || NoSpawnZones.Contains(Settings.Map.MapId, x)) return false;
        int top = Terrain.TopSurface(x);
        if (top < WaterLevelPixel + 40 || top >= Terrain.Height - 60
            || Terrain.TopSurface(x - 10) < top - 12 || Terrain.TopSurface(x + 10) < top - 12)
            return false;
        // The room check also rejects drops of more than 60 rows at 20, 40, 60 and 80 pixels to
        // either side; higher neighbours are accepted.
        if (!room) return true;
        for (int d = 20; d <= SpawnRoom; d += 20)
            if (Terrain.TopSurface(x - d) < top - 60 || Terrain.TopSurface(x + d) < top - 60)
                return false;
        return true;
    }

    private bool NearPool(int x)
    {
        // Looks at every column within PoolMargin of x, clipped to the map.
        if (_poolColumns == null) return false;
        for (int c = System.Math.Max(0, x - PoolMargin); c <= System.Math.Min(Terrain.Width - 1, x + PoolMargin); c++)
            if (_poolColumns[c]) return true;
        return false;
    }

    // The highest spawnable columns in a range, kept apart from each other.
    private List<int> HighSpots(int start, int end, int count, List<int> taken)
    {
        // Candidates are taken every 8 pixels, 40 inside each end, and must be spawnable with room
        // and MinSpawnGap from taken columns. They are sorted highest top first, then lowest x,
        // and picked greedily while each pick stays HighSpotGap from earlier picks.
        var candidates = new List<(int X, int Top)>();
        for (int x = start + 40; x < end - 40; x += 8)
            if (CanSpawnAt(x, true) && taken.TrueForAll(o => System.Math.Abs(o - x) >= MinSpawnGap))
                candidates.Add((x, Terrain.TopSurface(x)));
        candidates.Sort((a, b) => a.Top != b.Top ? b.Top.CompareTo(a.Top) : a.X.CompareTo(b.X));
        var spots = new List<int>();
        foreach ((int x, int _) in candidates)
        {
            if (spots.Count >= count) break;
            if (spots.TrueForAll(s => System.Math.Abs(s - x) >= HighSpotGap)
                && taken.TrueForAll(o => System.Math.Abs(o - x) >= MinSpawnGap))
                spots.Add(x);
        }
        return spots;
    }

    /// <summary>
    /// Tilt from the ground ClimbPixels to each side: each side's surface is looked up from
    /// ClimbPixels above the feet, and one more than 28 rows below is treated as level with the
    /// feet. The angle is atan2 of the height difference over 28, wrapped to ±180 and clamped to
    /// ±MaxTilt; a right side 10 rows higher tilts roughly 20 degrees.
    /// </summary>
    public static int SlopeDegrees(TerrainMap terrain, Fix64 x, Fix64 feetY)
    {
        int px = TerrainMap.ToPixel(x);
        int feet = TerrainMap.ToPixel(feetY);
        int Side(int column)
        {
            int top = terrain.SurfaceBelow(column, feet + ClimbPixels);
            return top >= feet - 28 ? top : feet - 1;
        }
        int left = Side(System.Math.Max(0, px - ClimbPixels));
        int right = Side(System.Math.Min(terrain.Width - 1, px + ClimbPixels));
        if (left < 0 || right < 0) return 0;
        int degrees = Trig.Atan2(Fix64.FromInt(right - left), Fix64.FromInt(28)).Degrees;
        if (degrees > 180) degrees -= 360;
        return System.Math.Max(-MaxTilt, System.Math.Min(MaxTilt, degrees));
    }

    // ---- Stepping ----

    public void Step(IReadOnlyList<MatchInput> inputs)
    {
        // Events describe only this Step; a finished match returns before Tick advances.
        _events.Clear();
        if (Phase == MatchPhase.Finished) return;
        // Only inputs stamped with the current Tick are applied; Mayhem orders them by tank first.
        if (IsMayhem)
            ApplyMayhemInputs(inputs);
        else if (inputs != null)
            for (int i = 0; i < inputs.Count; i++)
                if (inputs[i].Tick == Tick) Apply(inputs[i]);
        // The ceiling moves before tilts and phases, so crushed tanks are already dead this tick.
        if (HasCeiling) StepCeiling();
        // Grounded tanks re-read their tilt every tick.
        foreach (TankState t in Tanks)
            if (t.Alive && t.Grounded)
                t.TiltDegrees = SlopeDegrees(Terrain, t.Position.X, t.Position.Y);
        switch (Phase)
        {
            case MatchPhase.Aiming:
                if (IsMayhem) StepAimingMayhem();
                else StepAiming();
                break;
            case MatchPhase.Flying:
                StepFlying();
                break;
            case MatchPhase.Settling:
                if (IsMayhem) StepSettlingMayhem();
                else StepSettling();
                break;
        }
        // Crates keep falling in every phase until the match ends.
        if (Phase != MatchPhase.Finished) StepCrates();
        // Mayhem deaths of this tick are ranked before Tick advances.
        if (IsMayhem) ResolvePlacements();
        Tick++;
    }

    private void Apply(MatchInput input)
    {
        // Target-practice controls are handled first; everything else must come from the active
        // tank.
        if (IsTargetPractice && ApplyTargetPractice(input)) return;
        if (input.Tank != ActiveTank || ActiveTank < 0) return;
        if (input.Kind != InputKind.Drop)
        {
            Tanks[ActiveTank].InputThisTurn = true;
            Tanks[ActiveTank].IdleTurns = 0;
        }
        // While shells fly or settle, the active tank may still use an item, an ability with a
        // nonzero value, close its heal window with Pass, or drive once it has fired.
        if (Phase == MatchPhase.Flying || Phase == MatchPhase.Settling)
        {
            TankState active = Tanks[ActiveTank];
            if (input.Kind == InputKind.UseItem)
            {
                UseItem(active, input);
                return;
            }
            if (input.Kind == InputKind.Ability && input.Value != 0)
            {
                UseAbility(active, input);
                return;
            }
            if (input.Kind == InputKind.Pass)
            {
                _healWindowSkipped = true;
                active.MoveDirection = 0;
                return;
            }
            if (input.Kind == InputKind.Move && _firedThisTurn)
            {
                active.MoveDirection = input.Value < 0 ? -1 : input.Value > 0 ? 1 : 0;
                if (active.MoveDirection != 0) active.Facing = active.MoveDirection;
            }
            return;
        }
        if (Phase != MatchPhase.Aiming) return;
        TankState tank = Tanks[ActiveTank];
        switch (input.Kind)
        {
            case InputKind.Move:
                tank.MoveDirection = input.Value < 0 ? -1 : input.Value > 0 ? 1 : 0;
                if (tank.MoveDirection != 0) tank.Facing = tank.MoveDirection;
                break;
            case InputKind.Charge:
                _charging = input.Value == 1;
                break;
            case InputKind.Aim:
                tank.AimDegrees = Clamp(input.Value, tank.Definition.MinAngle, tank.Definition.MaxAngle);
                break;
            case InputKind.Fire:
                // Power is clamped to 0..100 and the shot kind from Value2 to the three kinds.
                Fire(tank, Clamp(input.Value, 0, 100), (ShotKind)Clamp(input.Value2, 0, 2));
                break;
            case InputKind.Pass:
                // A skip requested with Value 1 is taken only when UsedSkip is false; otherwise
                // the turn ends with a plain pass.
                if (input.Value == 1 && !tank.UsedSkip) Skip(tank);
                else EndTurnWithoutShot(tank, 0);
                break;
            case InputKind.UseItem:
                UseItem(tank, input);
                break;
            case InputKind.Ability:
                if (input.Value == 0) UseAbility(tank, input);
                break;
        }
    }

    private void StepAiming()
    {
        // A dead active tank, e.g. one drowned while driving, goes straight to settling.
        TankState tank = Tanks[ActiveTank];
        if (tank.MoveDirection != 0) Drive(tank);
        UpdateFalling();
        if (Phase != MatchPhase.Aiming) return;
        if (!tank.Alive)
        {
            BeginSettling();
            return;
        }
        // Target practice has no turn timer.
        if (IsTargetPractice || --TurnTicksLeft > 0) return;
        // A shot still charging gets one short extension.
        if (_charging && !_chargeGraceUsed)
        {
            _chargeGraceUsed = true;
            TurnTicksLeft = ChargeGraceSeconds * 60;
            return;
        }
        // A time-out counts as idle when no input came; an unused skip is spent before the timeout
        // penalty applies.
        if (!tank.InputThisTurn) tank.IdleTurns++;
        if (!tank.UsedSkip && !IsMayhem)
        {
            Skip(tank);
            return;
        }
        EndTurnWithoutShot(tank, TimeoutPenalty);
    }

    private void StepFlying()
    {
        // Circles are rebuilt first so shells test against current tank positions.
        RebuildHitCircles();
        for (int i = 0; i < _salvo.Count; i++)
        {
            (Projectile shell, int wait) = _salvo[i];
            // A queued shell joins the flight when its countdown reaches 0, so a wait of 18
            // launches on the 18th flying tick.
            if (--wait > 0)
                _salvo[i] = (shell, wait);
            else
            {
                _projectiles.Add(shell);
                _salvo.RemoveAt(i--);
            }
        }
        // Mayhem processes shells by id, so launch order rather than insertion order decides which
        // hits first.
        if (IsMayhem) _projectiles.Sort((a, b) => a.Id.CompareTo(b.Id));
        for (int i = 0; i < _projectiles.Count; i++)
        {
            Projectile p = _projectiles[i];
            // A cluster shell splits once it is older than 6 ticks and no longer rising.
            if (p.SplitsAtTop && p.AgeTicks > 6 && p.Velocity.Y <= Fix64.Zero)
            {
                // Cluster shells burst at the top of their arc.
                _projectiles.RemoveAt(i);
                // With 44 fragments spread is max(4, 40 / 44) = 4. With more than two fragments,
                // horizontal speed runs from 0.6 to 1.4 times the parent's, plus up to 20 units of
                // drift along its travel and jitter f × 37 mod 11 − 5; vertical speed adds (f × 53
                // mod 9) × 4 − 16. Two fragments just fan apart by ±spread.
                int count = p.SplitCount > 0 ? p.SplitCount : ClusterFragments;
                int spread = System.Math.Max(4, 40 / count);
                int dir = p.Velocity.X < Fix64.Zero ? -1 : 1;
                for (int f = 0; f < count; f++)
                {
                    int offset = 2 * f - (count - 1);
                    int jitter = count > 2 ? f * 37 % 11 - 5 : 0;
                    Fix64 vx = count > 2
                        ? p.Velocity.X * Fix64.FromRatio(600 + 800 * f / (count - 1), 1000)
                            + Fix64.FromInt(dir * (20 * f / (count - 1) + jitter))
                        : p.Velocity.X + Fix64.FromInt(offset * spread + jitter);
                    // Fragments inherit owner, shot, doubling, gravity and anti-air history; only
                    // splits into more than two are flagged as fragments and get the smaller
                    // radius.
                    _projectiles.Insert(i, new Projectile
                    {
                        Id = _nextProjectileId++,
                        AntiAirTried = p.AntiAirTried,
                        Position = p.Position,
                        Velocity = new FixVec2(vx,
                            p.Velocity.Y + Fix64.FromInt(count > 2 ? f * 53 % 9 * 4 - 16 : 0)),
                        AgeTicks = 13,
                        OwnerTank = p.OwnerTank,
                        Shot = p.Shot,
                        Doubled = p.Doubled,
                        GravityPermille = p.GravityPermille,
                        DiveGravityPermille = p.DiveGravityPermille,
                        Fragment = count > 2,
                    });
                }
                if (count > 2)
                    _events.Add(new MatchEvent { Kind = MatchEventKind.SpecialEffect, Tank = p.OwnerTank,
                        Point = p.Position, Amount = 5 });
                // Skips the fragments just inserted, so they first move next tick.
                i += count - 1;
                continue;
            }
            // Anti-air applies only outside Mayhem.
            if (!IsMayhem) TryAntiAir(ref p);
            FixVec2 before = p.Position;
            IReadOnlyList<HitCircle> circles = IsMayhem ? _grid : _hitCircles;
            Impact impact = BallisticsSolver.Step(ref p, AccelerationFor(p), Terrain, circles, WaterLevelPixel);
            // A shell scheduled for interception is removed at that age or on any impact. A shell
            // still waiting to come within the guard team's range (a negative value) counts as
            // intercepted if it hits something, so it never explodes.
            if (p.InterceptAtAge > 0 && (p.AgeTicks >= p.InterceptAtAge || impact.Kind != ImpactKind.None)
                || p.InterceptAtAge < 0 && impact.Kind != ImpactKind.None)
            {
                // With an impact the event uses the position before this step.
                FixVec2 at = impact.Kind == ImpactKind.None ? p.Position : before;
                _events.Add(new MatchEvent { Kind = MatchEventKind.Intercepted, Tank = p.OwnerTank,
                    Point = at, Amount = p.Id });
                _projectiles.RemoveAt(i--);
            }
            else if (impact.Kind == ImpactKind.None)
            {
                // A shell entering the ceiling vanishes without exploding.
                if (InCeiling(p.Position))
                {
                    _events.Add(new MatchEvent { Kind = MatchEventKind.ShellVanished, Tank = p.OwnerTank,
                        Point = p.Position, Amount = p.Id });
                    _projectiles.RemoveAt(i--);
                }
                else
                {
                    // Storing p back keeps the advanced position, velocity and age.
                    _projectiles[i] = p;
                }
            }
            else
            {
                if (IsMayhem) UseShotOf(p);
                // Pool impacts only report and remove the shell.
                if (impact.Kind == ImpactKind.Pool)
                    _events.Add(new MatchEvent { Kind = MatchEventKind.ShellInPool, Tank = p.OwnerTank,
                        Point = impact.Point });
                if (impact.Kind == ImpactKind.Terrain || impact.Kind == ImpactKind.Tank)
                {
                    FixVec2 point = impact.Point;
                    _impactVelocity = p.Velocity;
                    // A small-cluster shell bursts into fragments on its first impact instead of
                    // exploding; the fragments themselves explode.
                    if (!p.Fragment && _shotInFlight != null && _shotInFlight.Trait == ShotTrait.SmallCluster)
                    {
                        _projectiles.RemoveAt(i);
                        BurstSmallCluster(p, point, i);
                        i += SmallClusterFragments - 1;
                        continue;
                    }
                    Explode(point, _shotInFlight, impact.TankIndex, p.OwnerTank, p.Fragment);
                    // Rebuilding after each blast lets later shells this tick see tanks moved or
                    // killed by it.
                    RebuildHitCircles();
                }
                else if (impact.Kind == ImpactKind.Water)
                {
                    // Water swallows the shell; Amount carries the loaded shot's radius, or 0 when
                    // none is loaded.
                    _events.Add(new MatchEvent { Kind = MatchEventKind.ShellInWater, Tank = p.OwnerTank,
                        Point = impact.Point, Amount = _shotInFlight?.Radius ?? 0 });
                }
                _projectiles.RemoveAt(i--);
            }
        }
        // Knockback and craters can leave tanks airborne, so falling runs before the phase check.
        UpdateFalling();
        // Settling starts only when nothing is in flight or queued.
        if (_projectiles.Count == 0 && _salvo.Count == 0) BeginSettling();
    }

    private void StepSettling()
    {
        // After firing, the active tank may drive until it passes.
        if (ActiveTank >= 0 && _firedThisTurn && !_healWindowSkipped)
        {
            TankState tank = Tanks[ActiveTank];
            if (tank.Alive && tank.MoveDirection != 0) Drive(tank);
        }
        UpdateFalling();
        _settleTicks++;
        if (_settleTicks < SettleTicks) return;
        // The heal window holds up to HealWindowTicks past SettleTicks, but not once only one team
        // remains.
        if (_settleTicks < SettleTicks + HealWindowTicks && WaitingForHeal() && !Decided()) return;
        // A turn never starts while a living tank is airborne.
        foreach (TankState t in Tanks) if (t.Alive && !t.Grounded) return;
        StartNextTurn();
    }

    // ---- Shooting ----

    public Projectile MakeProjectile(TankState tank, ShotKind kind, Angle aim, int power, FixVec2? center = null)
    {
        // Example: SpeedPermille 1000 with a Fast shot gives 1500 speed and 400 gravity permille.
        // Gravity of exactly 1000 is stored as 0. The shell starts 16 units out from the center
        // along the aim.
        TankDefinition definition = tank.Definition;
        ShotDefinition shot = definition.GetShot(kind);
        int speed = definition.SpeedPermille * (shot.Trait == ShotTrait.Fast ? FastSpeedPermille : 1000) / 1000;
        int gravity = definition.GravityPermille * (shot.Trait == ShotTrait.Fast ? FastGravityPermille : 1000) / 1000;
        FixVec2 velocity = BallisticsSolver.LaunchVelocity(aim, power) * LaunchFactor;
        if (speed != 1000) velocity *= Fix64.FromRatio(speed, 1000);
        return new Projectile
        {
            Position = (center ?? tank.Center) + FixVec2.FromAngle(aim, Fix64.FromInt(16)),
            Velocity = velocity,
            OwnerTank = tank.Index,
            Shot = (int)kind,
            SplitsAtTop = kind == ShotKind.Special && shot.Effect == SpecialKind.Cluster,
            GravityPermille = gravity == 1000 ? 0 : gravity,
            DiveGravityPermille = definition.DiveGravityPermille,
        };
    }

    /// <summary>
    /// Builds and queues the shells, applies team-wide special effects first, bills the delay, sets
    /// the shot state read by Explode and moves the match to Flying.
    /// </summary>
    private void Fire(TankState tank, int power, ShotKind kind)
    {
        ShotDefinition shot = tank.Definition.GetShot(kind);
        Angle aim = tank.AimDirection;
        FixVec2 muzzle = tank.Center + FixVec2.FromAngle(aim, Fix64.FromInt(16));
        tank.ShotsFired++;
        // Split shots launch two shells; DoubleTap doubles the count on every fourth shot the tank
        // fires.
        int count = shot.Trait == ShotTrait.Split ? 2 : shot.Count;
        if (tank.Has(UniqueEffect.DoubleTap) && tank.ShotsFired % 4 == 0)
        {
            count *= 2;
            _events.Add(new MatchEvent { Kind = MatchEventKind.UniqueEffectTriggered, Tank = tank.Index,
                Point = tank.Center, Amount = 16 });
        }
        SpecialKind special = kind == ShotKind.Special ? shot.Effect : SpecialKind.None;
        BeforeSpecial(tank, special);
        // A healing wave launches no shell; with nothing in flight the next StepFlying begins
        // settling.
        if (special == SpecialKind.HealingWave) count = 0;
        for (int n = 0; n < count; n++)
        {
            Projectile p = MakeProjectile(tank, kind, aim, power);
            p.Id = _nextProjectileId++;
            p.Doubled = tank.DoubleDamage;
            // The first shell flies at once; each later one waits n × SalvoGapTicks.
            if (n == 0) _projectiles.Add(p);
            else _salvo.Add((p, n * SalvoGapTicks));
        }
        // The delay is read before Overcharge and ColdStart are marked used, since ShotDelay
        // checks whether they are still unused.
        int delay = ShotDelay(tank, kind);
        if (kind == ShotKind.Special && tank.Unused(UniqueEffect.Overcharge))
            Trigger(tank, UniqueEffect.Overcharge);
        if (tank.Unused(UniqueEffect.ColdStart))
            Trigger(tank, UniqueEffect.ColdStart);
        // Movement delay is billed with the shot and remembered in MoveDelayCharged.
        tank.Delay += Rested(tank, delay + MoveDelay(tank));
        tank.MoveDelayCharged = MoveDelay(tank);
        tank.MoveDirection = 0;
        _firedThisTurn = true;
        _shotInFlight = shot;
        _shotIsSpecial = kind == ShotKind.Special;
        // Double damage is captured for this shot and consumed from the tank.
        _shotDoubled = tank.DoubleDamage;
        tank.DoubleDamage = false;
        Phase = MatchPhase.Flying;
        _events.Add(new MatchEvent { Kind = MatchEventKind.Fired, Tank = tank.Index, Point = muzzle,
            Amount = (int)kind });
    }

    private void UseAbility(TankState tank, MatchInput input)
    {
        // Values outside 0..2, a second ability in one turn, a dead tank, or an ability already
        // spent this match are ignored, except that a crate teleport may repeat the teleport.
        // Mayhem allows only teleporting.
        var ability = (AbilityKind)input.Value;
        bool crateTeleport = ability == AbilityKind.Teleport && tank.CrateTeleportTurns > 0;
        if (input.Value < 0 || input.Value > 2 || tank.UsedAbilityThisTurn
            || tank.HasUsed(ability) && !crateTeleport || !tank.Alive) return;
        if (IsMayhem && ability != AbilityKind.Teleport) return;
        FixVec2 from = tank.Center;
        if (ability == AbilityKind.Teleport)
        {
            FixVec2? spot = TeleportSpot(input.X, input.Y, tank);
            if (spot == null) return;
            tank.Position = spot.Value;
            tank.Grounded = true;
            tank.Falling = false;
            tank.FallSpeed = Fix64.Zero;
            tank.MoveDirection = 0;
        }
        else if (ability == AbilityKind.Dome)
        {
            _domes.Add(new BarrierDome { Center = tank.Center, Owner = tank.Index });
        }
        else
        {
            // Anti-air lasts until StartNextTurn clears it at the tank's next turn.
            tank.Effects.Add(new StatusEffect { Kind = StatusKind.AntiAir, TurnsLeft = int.MaxValue,
                Source = tank.Index });
        }
        tank.UsedAbilityThisTurn = true;
        // A crate teleport uses up the buff and costs no delay; other abilities are marked used
        // for the match and cost a fifth of the base delay.
        if (crateTeleport)
        {
            tank.CrateTeleportTurns = 0;
        }
        else
        {
            tank.AbilitiesUsed |= 1 << (int)ability;
            tank.Delay += tank.Definition.BaseDelay / 5;
        }
        _events.Add(new MatchEvent { Kind = MatchEventKind.AbilityUsed, Tank = tank.Index, Point = from,
            Amount = (int)ability });
    }

    public FixVec2? TeleportSpot(int x, int y, TankState tank)
    {
        // x and y are world units. The spot fails within 40 of the sides or of the Mayhem band
        // edges, with no ground below, with ground less than 20 rows above water or within 60 of
        // the map top, when row ground + 40 is solid, when the ceiling would come within
        // CeilingTankReach + 40, or over a pool. It must be 24 units from every other living tank,
        // and X keeps the requested world value.
        int px = TerrainMap.ToPixel(Fix64.FromInt(x));
        int py = System.Math.Min(TerrainMap.ToPixel(Fix64.FromInt(y)), Terrain.Height - 1);
        if (px < 40 || px >= Terrain.Width - 40 || py < 0) return null;
        if (IsMayhem && (px < ZoneLeft + 40 || px >= ZoneRight - 40)) return null;
        int ground = Terrain.SurfaceBelow(px, py);
        if (ground < 0 || ground < WaterLevelPixel + 20 || ground >= Terrain.Height - 60
            || Terrain.IsSolid(px, ground + 40)
            || HasCeiling && ground + CeilingTankReach + 40 >= CeilingPixel
            || Terrain.IsPool(px, ground + 1)) return null;
        var spot = new FixVec2(Fix64.FromInt(x), TerrainMap.ToWorld(ground + 1));
        foreach (TankState other in Tanks)
            if (!ReferenceEquals(other, tank) && other.Alive
                && (other.Position - spot).Length < Fix64.FromInt(24))
                return null;
        return spot;
    }

    public bool InDome(TankState tank) => DomeOver(tank) >= 0;

    // Domes keep the ground under them from being carved.
    private List<(int, int, int)> DomeGround()
    {
        // Null when no dome exists; each entry is a dome center in pixels with size DomeRadius ×
        // 2.
        if (_domes.Count == 0) return null;
        var ground = new List<(int, int, int)>(_domes.Count);
        foreach (BarrierDome dome in _domes)
            ground.Add((TerrainMap.ToPixel(dome.Center.X), TerrainMap.ToPixel(dome.Center.Y), DomeRadius * 2));
        return ground;
    }

    /// <summary>
    /// Returns the owner of the first dome of the tank's team that covers its center, or -1.
    /// </summary>
    private int DomeOver(TankState tank)
    {
        foreach (BarrierDome dome in _domes)
            if (Tanks[dome.Owner].Team == tank.Team
                && (tank.Center - dome.Center).Length <= Fix64.FromInt(DomeRadius))
                return dome.Owner;
        return -1;
    }

    /// <summary>
    /// Reports the block; a reflect dome also hits an enemy attacker that is alive and not under
    /// its own dome. Example: 200 damage and ReflectDome 250 reflect 50, capped at the attacker's
    /// HP. Reflected damage skips shields and is credited to the dome's owner.
    /// </summary>
    private void Blocked(TankState target, int damage, TankState attacker)
    {
        _events.Add(new MatchEvent { Kind = MatchEventKind.DomeBlocked, Tank = target.Index, Point = target.Center });
        TankState owner = Tanks[DomeOver(target)];
        if (owner.Stats.ReflectDome <= 0 || attacker == null || attacker.Team == target.Team
            || !attacker.Alive || InDome(attacker)) return;
        int reflected = System.Math.Min(damage * owner.Stats.ReflectDome / 1000, attacker.Hp);
        if (reflected <= 0) return;
        attacker.Hp -= reflected;
        owner.DamageDealt += reflected;
        _events.Add(new MatchEvent { Kind = MatchEventKind.Damaged, Tank = attacker.Index,
            Point = attacker.Center, Amount = reflected });
        if (attacker.Hp <= 0) Kill(attacker, DeathCause.Destroyed);
    }

    private bool NearTeam(FixVec2 point, int team)
    {
        foreach (TankState t in Tanks)
            if (t.Alive && t.Team == team && (point - t.Center).Length <= Fix64.FromInt(AntiAirRange))
                return true;
        return false;
    }

    // Each enemy with anti-air gets one roll at a shell; a hit intercepts it
    // once it comes within range of that enemy's team.
    private void TryAntiAir(ref Projectile p)
    {
        // InterceptAtAge encodes the state: 0 means no successful roll yet, a positive value the
        // age at which the shell is stopped, and −(guard + 1) a hit waiting for the shell to come
        // within range of that guard's team.
        if (p.InterceptAtAge > 0 || p.OwnerTank < 0 || p.OwnerTank >= Tanks.Count) return;
        if (p.InterceptAtAge < 0)
        {
            int guardIndex = -p.InterceptAtAge - 1;
            if (guardIndex < Tanks.Count && NearTeam(p.Position, Tanks[guardIndex].Team))
                p.InterceptAtAge = p.AgeTicks + AntiAirTicks;
            return;
        }
        int team = Tanks[p.OwnerTank].Team;
        foreach (TankState guard in Tanks)
        {
            // Each guard rolls at most once per shell, tracked by a bit per tank index in
            // AntiAirTried.
            if (!guard.Alive || guard.Team == team || (p.AntiAirTried & 1 << guard.Index) != 0) continue;
            if (!guard.Effects.Exists(e => e.Kind == StatusKind.AntiAir)) continue;
            p.AntiAirTried |= 1 << guard.Index;
            bool hit = _combatRng.NextInt(1000) < AntiAirPermille + guard.Stats.AntiAir;
            if (hit)
                p.InterceptAtAge = NearTeam(p.Position, guard.Team)
                    ? p.AgeTicks + AntiAirTicks : -(1 + guard.Index);
            // Amount is the shell id plus 1, negative for a miss, so id 0 stays distinguishable.
            _events.Add(new MatchEvent { Kind = MatchEventKind.AntiAirLaunch, Tank = guard.Index,
                Point = guard.Center, Amount = hit ? p.Id + 1 : -(p.Id + 1) });
            // After a hit no further guards roll at this shell.
            if (hit) return;
        }
    }

    private void BeforeSpecial(TankState tank, SpecialKind effect)
    {
        // Each living teammate, the caster included, gains 150/1000 of max HP times (1000 +
        // ClassSpecial) / 1000: 1000 max HP and ClassSpecial 200 give 180. The amount is also
        // stored as a Dome effect so EndDomes can take it back at the caster's next turn.
        if (effect == SpecialKind.ShieldDome)
        {
            foreach (TankState t in Tanks)
            {
                if (!t.Alive || t.Team != tank.Team) continue;
                int shield = t.MaxHp * DomePermille / 1000 * (1000 + tank.Stats.ClassSpecial) / 1000;
                t.ShieldHp += shield;
                t.Effects.Add(new StatusEffect { Kind = StatusKind.Dome, PerTurn = shield,
                    TurnsLeft = int.MaxValue, Source = tank.Index });
                _events.Add(new MatchEvent { Kind = MatchEventKind.SpecialEffect, Tank = t.Index,
                    Point = t.Center, Amount = 1 });
            }
        }
        else if (effect == SpecialKind.HealingWave)
        {
            // Healing is scaled twice, by ClassSpecial and by the caster's HealingPower through
            // HealAmount; the over-time part lasts WaveHotTurns and is credited to the caster.
            foreach (TankState t in Tanks)
            {
                if (!t.Alive || t.Team != tank.Team) continue;
                int boost = 1000 + tank.Stats.ClassSpecial;
                Heal(t, HealAmount(tank, t.MaxHp * WavePermille / 1000 * boost / 1000), tank);
                t.Effects.Add(new StatusEffect { Kind = StatusKind.HealOverTime,
                    PerTurn = HealAmount(tank, t.MaxHp * WaveHotPermille / 1000 * boost / 1000),
                    TurnsLeft = WaveHotTurns, Source = tank.Index });
                _events.Add(new MatchEvent { Kind = MatchEventKind.SpecialEffect, Tank = t.Index,
                    Point = t.Center, Amount = 7 });
            }
        }
        else if (effect == SpecialKind.Overpower || effect == SpecialKind.KeenEye)
        {
            _events.Add(new MatchEvent { Kind = MatchEventKind.SpecialEffect, Tank = tank.Index,
                Point = tank.Center, Amount = (int)effect });
        }
    }

    // Chain lightning jumps to the nearest enemies just outside the blast.
    private void AfterSpecialExplosion(FixVec2 point, int radius, TankState attacker, ShotDefinition shot)
    {
        // Only a chain lightning fired as the special, with an attacker, chains.
        if (!_shotIsSpecial || _shotInFlight == null
            || _shotInFlight.Effect != SpecialKind.ChainLightning || attacker == null) return;
        // Picks at most ChainTargets enemies, nearest first, whose distance lies from radius + 12
        // up to ChainReach; a blast whose radius + 12 reaches 140 finds nobody.
        Fix64 inner = Fix64.FromInt(radius + 12);
        Fix64 reach = Fix64.FromInt(ChainReach);
        var struck = new List<TankState>();
        for (int n = 0; n < ChainTargets; n++)
        {
            TankState next = null;
            Fix64 best = reach;
            foreach (TankState t in Tanks)
            {
                if (!t.Alive || t.Team == attacker.Team || struck.Contains(t)) continue;
                Fix64 distance = (t.Center - point).Length;
                if (distance >= inner && distance < best)
                {
                    next = t;
                    best = distance;
                }
            }
            if (next == null) break;
            struck.Add(next);
        }
        foreach (TankState t in struck)
        {
            _events.Add(new MatchEvent { Kind = MatchEventKind.SpecialEffect, Tank = t.Index,
                Point = point, Amount = 6 });
            // Chain damage is half the shot's base damage through the generic modifiers without a
            // critical, and skips double damage, Mayhem growth and class adjustments; OnEnemyHurt
            // then applies its follow-up effects.
            Hurt(t, ApplyModifiers(shot.Damage * ChainPermille / 1000, attacker, t, false), attacker);
            OnEnemyHurt(attacker, t, shot);
        }
    }

    // Pushes a tank sideways half a unit at a time, following the ground.
    private void Shove(TankState tank, int units)
    {
        // Each half-unit step is blocked by a wall taller than ClimbPixels and snaps to ground
        // within reach; a step off the map moves the tank out and stops, where UpdateFalling then
        // finds it off the map. Five units are ten steps.
        Fix64 stepX = Fix64.FromRatio(units > 0 ? 1 : -1, 2);
        for (int i = 0; i < System.Math.Abs(units) * 2; i++)
        {
            Fix64 nextX = tank.Position.X + stepX;
            int px = TerrainMap.ToPixel(nextX);
            int py = TerrainMap.ToPixel(tank.Position.Y);
            if (px < 0 || px >= Terrain.Width)
            {
                tank.Position = new FixVec2(nextX, tank.Position.Y);
                break;
            }
            if (Terrain.IsSolid(px, py + ClimbPixels + 1)) break;
            int ground = Terrain.SurfaceBelow(px, py + ClimbPixels);
            tank.Position = new FixVec2(nextX, ground >= 0 && ground + 1 >= py - ClimbPixels
                ? TerrainMap.ToWorld(ground + 1) : tank.Position.Y);
        }
        // The tank is left ungrounded so the next UpdateFalling settles it.
        tank.Grounded = false;
    }

    /// <summary>
    /// Removes every Dome effect sourced by the given tank, taking back up to its PerTurn from each
    /// holder's shield, never below zero.
    /// </summary>
    private void EndDomes(int bulwark)
    {
        foreach (TankState t in Tanks)
            for (int i = 0; i < t.Effects.Count; i++)
            {
                StatusEffect e = t.Effects[i];
                if (e.Kind != StatusKind.Dome || e.Source != bulwark) continue;
                t.ShieldHp -= System.Math.Min(t.ShieldHp, e.PerTurn);
                t.Effects.RemoveAt(i--);
            }
    }

    /// <summary>
    /// Costs half the base delay plus movement without the rested discount, then settles at once.
    /// </summary>
    private void Skip(TankState tank)
    {
        tank.Skips++;
        tank.Delay += tank.Definition.BaseDelay / 2 + MoveDelay(tank);
        tank.MoveDelayCharged = MoveDelay(tank);
        tank.MoveDirection = 0;
        tank.RestedTurns = SkipTurns;
        _events.Add(new MatchEvent { Kind = MatchEventKind.Skipped, Tank = tank.Index, Point = tank.Center });
        BeginSettling();
    }

    /// <summary>
    /// Example: a delay of 200 while rested becomes 160 and uses up one rested turn.
    /// </summary>
    private static int Rested(TankState tank, int delay)
    {
        if (tank.RestedTurns <= 0) return delay;
        tank.RestedTurns--;
        return delay * (1000 - SkipDiscountPermille) / 1000;
    }

    /// <summary>
    /// Ending a turn without firing still bills the base delay, any penalty and movement.
    /// </summary>
    private void EndTurnWithoutShot(TankState tank, int penalty)
    {
        tank.Delay += Rested(tank, tank.Definition.BaseDelay + penalty + MoveDelay(tank));
        tank.MoveDelayCharged = MoveDelay(tank);
        tank.MoveDirection = 0;
        BeginSettling();
    }

    /// <summary>
    /// Integer part of twice the units driven this turn; the turn and wave starts compare it with
    /// MoveDelayCharged.
    /// </summary>
    private static int MoveDelay(TankState tank)
        => (tank.MovedThisTurn * DelayPerUnitMoved).FloorToInt();

    /// <summary>
    /// Example: base 100, a special extra of 60 after SpecialCharge and Haste 250 give 160 × 1000 /
    /// 1250 = 128. An unused Overcharge drops the special's extra, and an unused ColdStart makes
    /// the whole shot free.
    /// </summary>
    private static int ShotDelay(TankState tank, ShotKind kind)
    {
        ShotDefinition shot = tank.Definition.GetShot(kind);
        int extra = kind == ShotKind.Special
            ? shot.ExtraDelay * (1000 - tank.Stats.SpecialCharge) / 1000 : shot.ExtraDelay;
        if (kind == ShotKind.Special && tank.Unused(UniqueEffect.Overcharge)) extra = 0;
        int delay = (tank.Definition.BaseDelay + extra) * 1000 / (1000 + tank.Stats.Haste);
        return tank.Unused(UniqueEffect.ColdStart) ? 0 : delay;
    }

    /// <summary>
    /// Builds the shell the tank would launch at this aim, without firing.
    /// </summary>
    public Projectile PreviewShell(int tankIndex, ShotKind kind, int aimDegrees, int power)
    {
        TankState tank = Tanks[tankIndex];
        return MakeProjectile(tank, kind, TankState.AimDirectionAt(aimDegrees, tank.Facing, tank.TiltDegrees), power);
    }

    /// <summary>
    /// Steps a preview shell under gravity alone for up to 720 ticks and returns where it first
    /// hits terrain, a tank, water or a pool; any other impact kind or no impact gives null.
    /// Reading HitCircles rebuilds the circles.
    /// </summary>
    public FixVec2? LandingWithoutWind(int tankIndex, ShotKind kind, int aimDegrees, int power)
    {
        TankState tank = Tanks[tankIndex];
        Projectile shell = MakeProjectile(tank, kind,
            TankState.AimDirectionAt(aimDegrees, tank.Facing, tank.TiltDegrees), power);
        var gravityOnly = new FixVec2(Fix64.Zero, -SimConstants.Gravity);
        for (int t = 0; t < 720; t++)
        {
            Impact impact = BallisticsSolver.Step(ref shell, gravityOnly, Terrain, HitCircles, WaterLevelPixel);
            if (impact.Kind == ImpactKind.Terrain || impact.Kind == ImpactKind.Tank
                || impact.Kind == ImpactKind.Water || impact.Kind == ImpactKind.Pool)
                return impact.Point;
            if (impact.Kind != ImpactKind.None) return null;
        }
        return null;
    }

    /// <summary>
    /// Predicts Delay after firing, with the rested discount applied but not consumed.
    /// </summary>
    public int DelayAfterShot(int tankIndex, ShotKind kind)
    {
        TankState tank = Tanks[tankIndex];
        int delay = ShotDelay(tank, kind) + MoveDelay(tank);
        if (tank.RestedTurns > 0) delay = delay * (1000 - SkipDiscountPermille) / 1000;
        return tank.Delay + delay;
    }

    /// <summary>
    /// Mirrors Skip's cost.
    /// </summary>
    public int DelayAfterSkip(int tankIndex)
    {
        TankState tank = Tanks[tankIndex];
        return tank.Delay + tank.Definition.BaseDelay / 2 + MoveDelay(tank);
    }

    private void Drive(TankState tank)
    {
        // Stops when airborne or when the move range is used up.
        int range = MoveRangeOf(tank);
        if (!tank.Grounded || tank.MovedThisTurn >= Fix64.FromInt(range))
        {
            tank.MoveDirection = 0;
            return;
        }
        Fix64 step = DriveSpeed * SimConstants.Dt;
        Fix64 nextX = tank.Position.X + step * tank.MoveDirection;
        int px = TerrainMap.ToPixel(nextX);
        int py = TerrainMap.ToPixel(tank.Position.Y);
        // Mayhem tanks cannot leave the band, and no tank drives within 24 pixels of the sides.
        if (IsMayhem && (px < ZoneLeft || px >= ZoneRight))
        {
            tank.MoveDirection = 0;
            return;
        }
        int edge = 24;
        if (px < edge || px >= Terrain.Width - edge)
        {
            tank.MoveDirection = 0;
            return;
        }
        // A wall taller than ClimbPixels stops the tank without using range.
        if (Terrain.IsSolid(px, py + ClimbPixels + 1))
        {
            tank.MoveDirection = 0;
            return;
        }
        int ground = Terrain.SurfaceBelow(px, py + ClimbPixels);
        // Range is spent once the step is taken, even when it drives off a ledge.
        tank.MovedThisTurn += step;
        // Ground found from ClimbPixels above the feet down to 15 rows below is followed; deeper
        // drops leave the tank in the air at its old height.
        if (ground >= 0 && ground + 1 >= py - ClimbPixels)
        {
            tank.Position = new FixVec2(nextX, TerrainMap.ToWorld(ground + 1));
            return;
        }
        tank.Position = new FixVec2(nextX, tank.Position.Y);
        tank.Grounded = false;
    }

    // ---- Damage ----

    private void Explode(FixVec2 point, ShotDefinition shot, int directHitTank, int owner, bool fragment = false)
    {
        // A blast with a negative owner has no attacker, stats or zone.
        TankState attacker = owner >= 0 ? Tanks[owner] : null;
        CombatStats stats = attacker?.Stats;
        if (attacker != null && shot.Zone != null) CreateZone(point, shot.Zone, attacker);
        // Example: radius 30 with BlastRadius 100 becomes 33, Mayhem wave 6 raises it 10 percent
        // to 36, and as a fragment it becomes 15.
        int radius = shot.Radius * (1000 + (stats != null ? stats.BlastRadius : 0)) / 1000;
        if (IsMayhem && WaveNumber > 1)
            radius = radius * (100 + MayhemGrowthPercent * (WaveNumber - 1)) / 100;
        if (fragment) radius = System.Math.Max(1, radius * FragmentRadiusPermille / 1000);
        // The crater uses the diameter.
        int crater = radius * 2;
        CarveCrater(point, crater, attacker, shot, fragment);
        CollapseLoose(point, crater, owner);
        _events.Add(new MatchEvent { Kind = MatchEventKind.Explosion, Point = point, Tank = owner, Amount = radius });
        // The crit roll draws from the combat stream only for attackers with a positive
        // CritChance; KeenEye specials are always critical.
        bool critical = stats != null && stats.CritChance > 0 && _combatRng.NextInt(1000) < stats.CritChance;
        if (_shotIsSpecial && shot.Effect == SpecialKind.KeenEye) critical = true;
        if (critical)
            _events.Add(new MatchEvent { Kind = MatchEventKind.CriticalHit, Point = point, Tank = owner });
        // Damage reaches radius + 12 units, with a weaker fringe out to 1.25 times that.
        Fix64 reach = Fix64.FromInt(radius + 12);
        Fix64 outer = reach * Fix64.FromInt(5) / Fix64.FromInt(4);
        int shieldDealt = 0;
        foreach (TankState t in Tanks)
        {
            if (!t.Alive) continue;
            Fix64 distance = (t.Center - point).Length;
            if (distance >= outer) continue;
            // Falloff is the larger of 1 − (d / reach)² and (outer − d) / (2 × reach). With reach
            // 40 and outer 50, a tank 20 away takes 0.75 of the damage and one 45 away only the
            // fringe 5/80.
            Fix64 ratio = distance < reach ? distance / reach : Fix64.One;
            Fix64 falloff = Fix64.One - ratio * ratio;
            Fix64 fringe = (outer - distance) / (reach * Fix64.FromInt(2));
            if (fringe > falloff) falloff = fringe;
            int damage = (Fix64.FromInt(shot.Damage) * falloff).FloorToInt();
            // A direct hit ignores falloff: full damage times 1 + DirectHitBonus / 1000, with 200
            // when there are no attacker stats.
            if (t.Index == directHitTank)
                damage = shot.Damage * (1000 + (stats != null ? stats.DirectHitBonus : 200)) / 1000;
            // Heal blasts heal teammates for half the computed damage outside Mayhem and skip
            // them; enemies take half.
            if (shot.Trait == ShotTrait.HealBlast && attacker != null)
            {
                if (t.Team == attacker.Team)
                {
                    if (!IsMayhem) Heal(t, HealAmount(attacker, damage / 2), attacker);
                    continue;
                }
                damage /= 2;
            }
            // Hawk criticals only apply when the shot was not already critical.
            bool hawk = !critical && HawkDirect(attacker, t, directHitTank, distance, radius);
            if (hawk)
                _events.Add(new MatchEvent { Kind = MatchEventKind.CriticalHit, Point = t.Center, Tank = owner });
            damage = ApplyModifiers(damage, attacker, t, critical || hawk);
            if (_shotDoubled) damage *= 2;
            // Order: generic modifiers, double damage, Mayhem growth, then class adjustments.
            if (IsMayhem && WaveNumber > 1)
                damage = (int)((long)damage * (100 + MayhemGrowthPercent * (WaveNumber - 1)) / 100);
            damage = ClassDamage(damage, attacker, t, fragment, point);
            if (damage <= 0) continue;
            int dealt = Hurt(t, damage, attacker);
            if (attacker != null && t.Team != attacker.Team)
            {
                // Only HP actually lost by enemies feeds the shield shot.
                if (shot.Trait == ShotTrait.ShieldShot) shieldDealt += dealt;
                OnEnemyHurt(attacker, t, shot);
            }
        }
        // Follow-ups run after every tank was hit, in this order: shield, quake, knockback,
        // crates, chain.
        if (shot.Trait == ShotTrait.ShieldShot) ShieldFromShot(attacker, shieldDealt, point);
        Earthquake(point, radius, attacker, shot);
        Knockback(point, reach, attacker, shot);
        DestroyCrates(point, radius, attacker);
        AfterSpecialExplosion(point, radius, attacker, shot);
    }

    private void Knockback(FixVec2 point, Fix64 reach, TankState attacker, ShotDefinition shot)
    {
        foreach (TankState t in Tanks)
        {
            // Domed tanks, the attacker, hammers and teammates of a heal blast are not pushed.
            if (!t.Alive || InDome(t) || ReferenceEquals(t, attacker) || t.Definition.Id == "hammer") continue;
            if (shot.Trait == ShotTrait.HealBlast && attacker != null && t.Team == attacker.Team) continue;
            Fix64 distance = (t.Center - point).Length;
            if (distance >= reach) continue;
            // Example: a tank 10 units from the center with reach 40 is pushed floor(16 × 0.75) =
            // 12 units before stability.
            int units = (Fix64.FromInt(BlastPushUnits) * (Fix64.One - distance / reach)).FloorToInt()
                * (1000 - t.Stats.Stability) / 1000;
            if (units > 0) Shove(t, (t.Position.X >= point.X ? 1 : -1) * units);
        }
    }

    private int ApplyModifiers(int damage, TankState attacker, TankState target, bool critical)
    {
        // Outside Mayhem, sudden death scales the result by (100 + minutes ×
        // SuddenDeathDamagePerMinute) / 100, counting minutes in hundredths.
        int modified = CombatStats.ModifyDamage(damage, attacker?.Stats, target.Stats, critical, _shotIsSpecial);
        if (IsMayhem || !SuddenDeath) return modified;
        long minutes100 = (Tick - Settings.SuddenDeathSeconds * 60) * 100L / 3600L;
        return (int)(modified * (100L + minutes100 * SuddenDeathDamagePerMinute / 100L) / 100L);
    }

    private int Hurt(TankState target, int damage, TankState attacker, bool fall = false)
    {
        // Falls bypass domes and crate shields.
        if (!fall && InDome(target))
        {
            Blocked(target, damage, attacker);
            return 0;
        }
        // An unused Untouchable cancels the first enemy hit completely.
        if (target.Unused(UniqueEffect.Untouchable) && attacker != null && attacker.Team != target.Team)
        {
            Trigger(target, UniqueEffect.Untouchable);
            return 0;
        }
        // Friendly hits are split between target and shooter by FriendlyFire.Split.
        if (IsFriendly(attacker, target))
        {
            (int kept, int backfire) = FriendlyFire.Split(attacker, target, damage);
            BackfireOnShooter(attacker, backfire);
            damage = kept;
            if (damage <= 0) return 0;
        }
        int crateAbsorbed = 0;
        // A crate shield absorbs up to its value and is then gone, even when the hit was smaller.
        if (!fall && target.CrateShield > 0)
        {
            crateAbsorbed = System.Math.Min(target.CrateShield, damage);
            damage -= crateAbsorbed;
            target.CrateShield = 0;
            target.CrateShieldTurns = 0;
        }
        // Example: 500 damage against a 400 crate shield and 50 ShieldHp costs 50 HP.
        int shieldAbsorbed = System.Math.Min(target.ShieldHp, damage);
        target.ShieldHp -= shieldAbsorbed;
        int absorbed = shieldAbsorbed + crateAbsorbed;
        // HP loss is capped at current HP; an unused LastStand may set HP back to 1.
        int hpLost = System.Math.Min(damage - shieldAbsorbed, target.Hp);
        target.Hp -= hpLost;
        SurviveIfLastStand(target);
        // Only enemy hits count as damage dealt and mark the last hitter for kill credit.
        if (attacker != null && attacker.Team != target.Team)
        {
            attacker.DamageDealt += hpLost + absorbed;
            target.LastHitBy = attacker.Index;
            target.LastHitTurn = TurnNumber;
        }
        _events.Add(new MatchEvent { Kind = MatchEventKind.Damaged, Tank = target.Index, Point = target.Center,
            Amount = hpLost + absorbed, Value = attacker != null ? attacker.Index + 1 : 0 });
        if (target.Hp <= 0) Kill(target, DeathCause.Destroyed);
        // Returns HP lost, absorbed damage excluded.
        return hpLost;
    }

    private void UseItem(TankState tank, MatchInput input)
    {
        // Slot 0 or 1 selects the consumable kind; a tank uses one item per turn and needs a
        // charge in that slot.
        int slot = input.Value;
        if (slot < 0 || slot >= 2 || tank.UsedItemThisTurn || tank.Charges[slot] <= 0) return;
        var kind = (ConsumableKind)slot;
        var targets = new List<TankState>();
        if (kind == ConsumableKind.Repair)
            targets.Add(tank);
        else
            foreach (TankState t in Tanks)
                if (t.Alive && t.Team == tank.Team) targets.Add(t);
        tank.Charges[slot]--;
        tank.UsedItemThisTurn = true;
        // Any item costs 80 delay.
        tank.Delay += 80;
        // Amount is base × (1000 + GearPower) / 1000, then raised by HealingPower through
        // HealAmount; a team repair is further scaled by TeamHealPermille and reaches every living
        // teammate.
        int amount = HealAmount(tank, Consumables.BaseAmount(kind) * (1000 + tank.Stats.GearPower) / 1000);
        if (kind == ConsumableKind.TeamRepair) amount = amount * tank.Definition.TeamHealPermille / 1000;
        foreach (TankState t in targets)
        {
            Heal(t, amount, tank);
            // HealOverTime permille of the amount is spread over 3 turns: 300 healed with
            // HealOverTime 300 adds 30 per turn.
            int perTurn = amount * tank.Stats.HealOverTime / 1000 / 3;
            if (perTurn > 0 && t.Alive)
                t.Effects.Add(new StatusEffect { Kind = StatusKind.HealOverTime, PerTurn = perTurn,
                    TurnsLeft = 3, Source = tank.Index });
        }
        _events.Add(new MatchEvent { Kind = MatchEventKind.ItemUsed, Tank = tank.Index, Point = tank.Center,
            Amount = slot });
    }

    /// <summary>
    /// Example: 100 with HealingPower 250 becomes 125.
    /// </summary>
    private static int HealAmount(TankState healer, int amount)
        => amount * (1000 + healer.Stats.HealingPower) / 1000;

    /// <summary>
    /// Keeps a tank at 1 HP the first time it would die, while LastStand is unused.
    /// </summary>
    private void SurviveIfLastStand(TankState tank)
    {
        if (tank.Hp > 0 || !tank.Unused(UniqueEffect.LastStand)) return;
        tank.Hp = 1;
        Trigger(tank, UniqueEffect.LastStand);
    }

    /// <summary>
    /// UniqueUsed is a flag set; a triggered effect no longer counts as unused.
    /// </summary>
    private void Trigger(TankState tank, UniqueEffect effect)
    {
        tank.UniqueUsed |= effect;
        _events.Add(new MatchEvent { Kind = MatchEventKind.UniqueEffectTriggered, Tank = tank.Index,
            Point = tank.Center, Amount = (int)effect });
    }

    /// <summary>
    /// Runs at the tank's own turn or wave start; each heal-over-time effect heals once, is
    /// credited to its source and expires after its last turn.
    /// </summary>
    private void TickHealOverTime(TankState tank)
    {
        for (int i = 0; i < tank.Effects.Count; i++)
        {
            StatusEffect e = tank.Effects[i];
            if (e.Kind != StatusKind.HealOverTime) continue;
            Heal(tank, e.PerTurn, Tanks[e.Source]);
            e.TurnsLeft--;
            if (e.TurnsLeft <= 0) tank.Effects.RemoveAt(i--);
            else tank.Effects[i] = e;
        }
    }

    /// <summary>
    /// Heals at most the missing HP; dead or full tanks get nothing. Credit goes to the healer, or
    /// to the tank itself.
    /// </summary>
    private void Heal(TankState tank, int amount, TankState healer = null)
    {
        int gained = System.Math.Min(amount, tank.MaxHp - tank.Hp);
        if (gained <= 0 || !tank.Alive) return;
        tank.Hp += gained;
        TankState credited = healer ?? tank;
        credited.HealingDone += gained;
        _events.Add(new MatchEvent { Kind = MatchEventKind.Healed, Tank = tank.Index, Point = tank.Center,
            Amount = gained });
    }

    /// <summary>
    /// Zones hurt other teams at each TickEffects, for zone.Turns calls.
    /// </summary>
    private void CreateZone(FixVec2 point, ZoneDefinition zone, TankState owner)
    {
        _zones.Add(new Zone { Center = point, Radius = zone.Radius, Amount = zone.Amount, TurnsLeft = zone.Turns,
            Owner = owner.Index, Team = owner.Team, Kind = zone.Kind });
        _events.Add(new MatchEvent { Kind = MatchEventKind.ZoneCreated, Point = point, Tank = owner.Index,
            Amount = zone.Radius });
    }

    // A weaker effect of the same kind never replaces a stronger one.
    private void AddEffect(TankState tank, StatusEffect effect)
    {
        // An effect with equal PerTurn replaces the old one.
        int at = tank.Effects.FindIndex(e => e.Kind == effect.Kind);
        if (at >= 0)
        {
            if (tank.Effects[at].PerTurn > effect.PerTurn) return;
            tank.Effects.RemoveAt(at);
        }
        tank.Effects.Add(effect);
        _events.Add(new MatchEvent { Kind = MatchEventKind.StatusApplied, Tank = tank.Index, Point = tank.Center,
            Amount = (int)effect.Kind });
    }

    /// <summary>
    /// Runs before every turn after the first and before every Mayhem wave after the first. Zones
    /// damage living enemies within radius + 12 and count down; burns deal their PerTurn; remaining
    /// timed effects count down.
    /// </summary>
    private void TickEffects()
    {
        _events.Add(new MatchEvent { Kind = MatchEventKind.TurnEffects, Tank = -1 });
        for (int i = 0; i < _zones.Count; i++)
        {
            Zone zone = _zones[i];
            Fix64 reach = Fix64.FromInt(zone.Radius + 12);
            TankState owner = Tanks[zone.Owner];
            foreach (TankState t in Tanks)
                if (t.Alive && (t.Center - zone.Center).Length < reach && t.Team != zone.Team)
                    DirectDamage(t, zone.Amount, owner);
            zone.TurnsLeft--;
            if (zone.TurnsLeft <= 0) _zones.RemoveAt(i--);
            else _zones[i] = zone;
        }
        foreach (TankState t in Tanks)
            for (int i = 0; i < t.Effects.Count; i++)
            {
                StatusEffect e = t.Effects[i];
                // These effects run on their own clocks.
                if (e.Kind == StatusKind.HealOverTime || e.Kind == StatusKind.Dome || e.Kind == StatusKind.AntiAir
                    || e.Kind == StatusKind.Poison || e.Kind == StatusKind.Paralyzed) continue;
                if (t.Alive && e.Kind == StatusKind.Burn) DirectDamage(t, e.PerTurn, Tanks[e.Source]);
                e.TurnsLeft--;
                if (e.TurnsLeft <= 0) t.Effects.RemoveAt(i--);
                else t.Effects[i] = e;
            }
    }

    /// <summary>
    /// A tank is never friendly to itself, so self-damage is not split.
    /// </summary>
    private static bool IsFriendly(TankState shooter, TankState target)
        => shooter != null && !ReferenceEquals(shooter, target) && shooter.Team == target.Team;

    /// <summary>
    /// Backfire goes straight to HP, skipping shields.
    /// </summary>
    private void BackfireOnShooter(TankState shooter, int amount)
    {
        if (amount <= 0 || !shooter.Alive) return;
        int lost = System.Math.Min(amount, shooter.Hp);
        shooter.Hp -= lost;
        _events.Add(new MatchEvent { Kind = MatchEventKind.Damaged, Tank = shooter.Index, Point = shooter.Center,
            Amount = lost });
        if (shooter.Hp <= 0) Kill(shooter, DeathCause.Destroyed);
    }

    /// <summary>
    /// Used by zones, burns and poison. A domed target blocks it, and bypassShield skips ShieldHp.
    /// The source is read for team and credit, so it must be a tank.
    /// </summary>
    private void DirectDamage(TankState target, int amount, TankState source, bool bypassShield = false)
    {
        if (InDome(target))
        {
            Blocked(target, amount, source);
            return;
        }
        if (amount <= 0) return;
        if (IsFriendly(source, target))
        {
            (int kept, int backfire) = FriendlyFire.Split(source, target, amount);
            BackfireOnShooter(source, backfire);
            amount = kept;
            if (amount <= 0) return;
        }
        int absorbed = bypassShield ? 0 : System.Math.Min(target.ShieldHp, amount);
        target.ShieldHp -= absorbed;
        int hpLost = System.Math.Min(amount - absorbed, target.Hp);
        target.Hp -= hpLost;
        SurviveIfLastStand(target);
        if (source.Team != target.Team)
        {
            source.DamageDealt += hpLost + absorbed;
            target.LastHitBy = source.Index;
            target.LastHitTurn = TurnNumber;
        }
        _events.Add(new MatchEvent { Kind = MatchEventKind.Damaged, Tank = target.Index, Point = target.Center,
            Amount = hpLost + absorbed, Value = source.Index + 1 });
        if (target.Hp <= 0) Kill(target, DeathCause.Destroyed);
    }

    // ---- Falling and death ----

    private void UpdateFalling()
    {
        // Ground under each living tank is the highest surface across 13 columns spanning ±12
        // pixels, searched from one row under the feet.
        foreach (TankState t in Tanks)
        {
            if (!t.Alive) continue;
            int py = TerrainMap.ToPixel(t.Position.Y);
            int ground = HighestGroundUnder(t, py - 1);
            // A surface exactly one row below the feet means the tank stands.
            if (ground == py - 1)
            {
                t.Grounded = true;
                t.FallSpeed = Fix64.Zero;
                Landed(t);
            }
            else
            {
                // The start height of a fall is recorded once, for fall damage on landing.
                if (!t.Falling)
                {
                    t.Falling = true;
                    t.FallStartY = t.Position.Y;
                }
                t.Grounded = false;
                t.FallSpeed += SimConstants.Gravity * SimConstants.Dt;
                Fix64 nextY = t.Position.Y - t.FallSpeed * SimConstants.Dt;
                // Landing snaps to the ground when the next position would pass it.
                if (ground >= 0 && ground >= TerrainMap.ToPixel(nextY))
                {
                    t.Position = new FixVec2(t.Position.X, TerrainMap.ToWorld(ground + 1));
                    t.Grounded = true;
                    t.FallSpeed = Fix64.Zero;
                    Landed(t);
                }
                else
                {
                    t.Position = new FixVec2(t.Position.X, nextY);
                }
            }
            int x = TerrainMap.ToPixel(t.Position.X);
            int y = TerrainMap.ToPixel(t.Position.Y);
            // After moving, a tank outside the map sides or below row 0 falls off, one below the
            // water drowns, and one touching a pool drowns too.
            if (x < 0 || x >= Terrain.Width || y < 0) Kill(t, DeathCause.FellOffMap);
            else if (y < WaterLevelPixel) Kill(t, DeathCause.Drowned);
            else if (Terrain.HasPools && TouchesPool(t)) Kill(t, DeathCause.Drowned);
        }
    }

    /// <summary>
    /// Checks the feet row and the row below across ±12 pixels, every second column.
    /// </summary>
    private bool TouchesPool(TankState tank)
    {
        int px = TerrainMap.ToPixel(tank.Position.X);
        int py = TerrainMap.ToPixel(tank.Position.Y);
        int half = 12;
        for (int x = px - half; x <= px + half; x += 2)
            if (Terrain.IsPool(x, py) || Terrain.IsPool(x, py - 1)) return true;
        return false;
    }

    /// <summary>
    /// Only a tank that was falling can take damage, and moles take none.
    /// </summary>
    private void Landed(TankState tank)
    {
        if (!tank.Falling) return;
        tank.Falling = false;
        // The first SafeFallUnits of a drop are free.
        int drop = (tank.FallStartY - tank.Position.Y).FloorToInt() - SafeFallUnits;
        if (drop <= 0 || tank.Definition.Id == "mole") return;
        int damage = drop * FallDamagePerUnit * (1000 - tank.Stats.Stability) / 1000;
        if (damage > 0) Hurt(tank, damage, null, true);
    }

    private int HighestGroundUnder(TankState tank, int fromY)
    {
        int px = TerrainMap.ToPixel(tank.Position.X);
        int half = 12;
        int highest = -1;
        for (int x = px - half; x <= px + half; x += 2)
            highest = System.Math.Max(highest, Terrain.SurfaceBelow(x, fromY));
        return highest;
    }

    /// <summary>
    /// Dead tanks are ignored, so each death is reported once. Credit goes to the last enemy hitter
    /// if that hit came this turn or the one before, never for a tank that left. Mayhem deaths are
    /// queued for placement.
    /// </summary>
    private void Kill(TankState tank, DeathCause cause)
    {
        if (!tank.Alive) return;
        tank.Alive = false;
        tank.Death = cause;
        if (tank.IsDummy) TargetDowned(tank);
        tank.Grounded = true;
        tank.MoveDirection = 0;
        tank.KilledBy = cause != DeathCause.Left && tank.LastHitBy >= 0 && TurnNumber - tank.LastHitTurn <= 1
            ? tank.LastHitBy : -1;
        if (IsMayhem) _diedThisStep.Add(tank.Index);
        _events.Add(new MatchEvent { Kind = MatchEventKind.TankDied, Tank = tank.Index, Point = tank.Center,
            Amount = (int)cause });
    }

    /// <summary>
    /// One circle of radius 12 per tank in tank order; dead tanks stay as inactive circles.
    /// </summary>
    private void RebuildHitCircles()
    {
        if (IsMayhem)
        {
            _grid.Clear(Terrain.Width);
            foreach (TankState t in Tanks)
                _grid.Add(new HitCircle { Center = t.Center, Radius = Fix64.FromInt(12), Active = t.Alive });
            return;
        }
        _hitCircles.Clear();
        foreach (TankState t in Tanks)
            _hitCircles.Add(new HitCircle { Center = t.Center, Radius = Fix64.FromInt(12), Active = t.Alive });
    }

    // ---- Turns ----

    public int HealWindowTicksLeft
    {
        get
        {
            // Nonzero only while settling past SettleTicks with someone still able to act; then
            // the ticks left in that mode's window.
            if (Phase != MatchPhase.Settling || _settleTicks < SettleTicks
                || !(IsMayhem ? AnyWaitingForHealMayhem() : WaitingForHeal())) return 0;
            return System.Math.Max(0,
                SettleTicks + (IsMayhem ? MayhemHealWindowTicks : HealWindowTicks) - _settleTicks);
        }
    }

    /// <summary>
    /// Bots never hold the window. A human holds it while it can still drive after firing, while it
    /// used no ability this turn and Dome or AntiAir is still unspent, or, if it used no item,
    /// while it has a charge.
    /// </summary>
    private bool WaitingForHeal()
    {
        if (_healWindowSkipped || ActiveTank < 0) return false;
        TankState tank = Tanks[ActiveTank];
        if (!tank.Alive || tank.IsBot) return false;
        if (_firedThisTurn && tank.Grounded && tank.MovedThisTurn < Fix64.FromInt(MoveRangeOf(tank))) return true;
        if (!tank.UsedAbilityThisTurn
            && (!tank.HasUsed(AbilityKind.Dome) || !tank.HasUsed(AbilityKind.AntiAir))) return true;
        if (tank.UsedItemThisTurn) return false;
        foreach (int charges in tank.Charges)
            if (charges > 0) return true;
        return false;
    }

    /// <summary>
    /// Resets the settle clock that both settling steps count from.
    /// </summary>
    private void BeginSettling()
    {
        Phase = MatchPhase.Settling;
        _settleTicks = 0;
    }

    /// <summary>
    /// Effects, target-practice refills, sudden-death flooding and the previous tank's late driving
    /// charge all come before the finish check, so deaths they cause decide the match first.
    /// </summary>
    private void StartNextTurn()
    {
        if (TurnNumber > 0) TickEffects();
        if (IsTargetPractice) TargetPracticeTurnStart();
        if (SuddenDeath)
        {
            int alive = 0;
            foreach (TankState t in Tanks) if (t.Alive) alive++;
            // Example: a rise of 60 per round with 4 tanks alive lifts the water 15 rows this
            // turn; the rise is at least 3 and the level never passes the map height.
            int rise = System.Math.Max(3, Settings.SuddenDeathRisePerRound / System.Math.Max(1, alive));
            WaterLevelPixel = System.Math.Min(WaterLevelPixel + rise, Terrain.Height);
            UpdateFalling();
        }
        if (ActiveTank >= 0)
        {
            TankState last = Tanks[ActiveTank];
            // Driving after the shot is billed now: 20 units at firing charged 40, and 30 units in
            // total mean 60, so 20 more.
            last.Delay += MoveDelay(last) - last.MoveDelayCharged;
            last.MoveDelayCharged = MoveDelay(last);
            last.MoveDirection = 0;
        }
        if (CheckFinished()) return;
        int minDelay = int.MaxValue;
        foreach (TankState t in Tanks) if (t.Alive) minDelay = System.Math.Min(minDelay, t.Delay);
        // Delays shift so the lowest living delay is 0.
        foreach (TankState t in Tanks) if (t.Alive) t.Delay -= minDelay;
        // Lowest delay acts next; poison may kill it before its turn starts.
        while (true)
        {
            // The lowest delay acts, equal delays go to the lowest index, and dummies never act.
            // Poison bites first; if it kills, the finish check runs and the choice repeats.
            ActiveTank = -1;
            foreach (TankState t in Tanks)
                if (t.Alive && !t.IsDummy && (ActiveTank < 0 || t.Delay < Tanks[ActiveTank].Delay))
                    ActiveTank = t.Index;
            if (PoisonBites(Tanks[ActiveTank])) break;
            if (CheckFinished()) return;
        }
        TurnNumber++;
        if (IsTargetPractice) TargetPracticeWind();
        else if (TurnNumber == 1 || WindChanges()) RollWind();
        // Dome shields and domes of the new active tank end now, as do those of dead tanks; its
        // own anti-air ends too.
        EndDomes(ActiveTank);
        foreach (TankState t in Tanks)
            if (!t.Alive) EndDomes(t.Index);
        _domes.RemoveAll(d => d.Owner == ActiveTank || !Tanks[d.Owner].Alive);
        Tanks[ActiveTank].Effects.RemoveAll(e => e.Kind == StatusKind.AntiAir);
        TankState tank = Tanks[ActiveTank];
        tank.InputThisTurn = false;
        tank.MovedThisTurn = Fix64.Zero;
        tank.MoveDirection = 0;
        tank.UsedItemThisTurn = false;
        tank.UsedAbilityThisTurn = false;
        _healWindowSkipped = false;
        _firedThisTurn = false;
        tank.MoveDelayCharged = 0;
        if (tank.FuelTurns > 0) tank.FuelTurns--;
        if (tank.CrateTeleportTurns > 0) tank.CrateTeleportTurns--;
        if (tank.CrateShieldTurns > 0 && --tank.CrateShieldTurns == 0) tank.CrateShield = 0;
        TickHealOverTime(tank);
        ClassTurnStart(tank);
        TurnTicksLeft = Settings.TurnSeconds * 60;
        _charging = false;
        _chargeGraceUsed = false;
        Phase = MatchPhase.Aiming;
        _events.Add(new MatchEvent { Kind = MatchEventKind.TurnStarted, Tank = ActiveTank, Point = tank.Center });
        // The crate schedule is drawn on the first turn start; at most MaxCrates lie at once, and
        // none drop in target practice or with NoCrates.
        if (_nextCrateTurn < 0) _nextCrateTurn = CrateGap();
        if (TurnNumber >= _nextCrateTurn && _crates.Count < MaxCrates && !IsTargetPractice && !Settings.NoCrates)
        {
            DropCrate();
            _nextCrateTurn = TurnNumber + CrateGap();
        }
    }

    public static int MoveRangeOf(TankState tank)
        => tank.Stats.MoveRange * (tank.FuelTurns > 0 ? 2 : 1);

    // ---- Crates ----

    private void DropCrate()
    {
        // Up to 12 tries. The first 8, with at least two living tanks, aim between a random tank
        // and a random enemy of it, ±160 around their midpoint. The first x roll is drawn on every
        // try, so the stream advances the same way whether or not a pair replaces it.
        List<TankState> alive = Tanks.Where(t => t.Alive).ToList();
        for (int attempt = 0; attempt < 12; attempt++)
        {
            int x = _crateRng.NextInt(60, Settings.Map.Width - 60);
            TankState near = null;
            // Early tries drop between two tanks of different teams.
            if (attempt < 8 && alive.Count >= 2)
            {
                TankState first = alive[_crateRng.NextInt(alive.Count)];
                List<TankState> foes = alive.Where(t => t.Team != first.Team).ToList();
                if (foes.Count > 0)
                {
                    TankState second = foes[_crateRng.NextInt(foes.Count)];
                    near = first;
                    int mid = (TerrainMap.ToPixel(first.Position.X) + TerrainMap.ToPixel(second.Position.X)) / 2;
                    x = System.Math.Max(60, System.Math.Min(Settings.Map.Width - 60, mid + _crateRng.NextInt(-160, 160)));
                }
            }
            // Mayhem crates must land 60 pixels inside the band.
            if (IsMayhem && (x < ZoneLeft + 60 || x >= ZoneRight - 60)) continue;
            int startY = HasCeiling ? CrateStartPixel(near) : Terrain.Height - 1;
            int ground = HasCeiling ? Terrain.SurfaceBelow(x, startY) : Terrain.TopSurface(x);
            // Ground must lie MayhemCrateWaterMargin above water in Mayhem and 20 elsewhere; if
            // every try fails, no crate drops.
            if (ground < WaterLevelPixel + (IsMayhem ? MayhemCrateWaterMargin : 20)) continue;
            var crate = new Crate { Id = _nextCrateId++ };
            // Mayhem crates are teleport crates; elsewhere any of CrateKinds kinds.
            crate.Kind = IsMayhem ? CrateKind.Teleport : (CrateKind)_crateRng.NextInt(CrateKinds);
            // The crate starts at startY and falls in StepCrates.
            crate.Position = new FixVec2(TerrainMap.ToWorld(x), TerrainMap.ToWorld(startY));
            _crates.Add(crate);
            _events.Add(new MatchEvent { Kind = MatchEventKind.CrateDropped, Point = crate.Position,
                Amount = (int)crate.Kind });
            return;
        }
    }

    /// <summary>
    /// Each crate falls CrateFallSpeed units per second until it reaches ground, and falls again if
    /// the ground under it is carved away. A crate at or below the water, below row 0 or in a pool
    /// is removed silently. The first living tank in list order within CratePickupUnits picks it
    /// up. Iterating backwards keeps RemoveAt from skipping a crate.
    /// </summary>
    private void StepCrates()
    {
        for (int i = _crates.Count - 1; i >= 0; i--)
        {
            Crate crate = _crates[i];
            int px = TerrainMap.ToPixel(crate.Position.X);
            int py = TerrainMap.ToPixel(crate.Position.Y);
            int ground = Terrain.SurfaceBelow(px, py);
            if (crate.Landed && ground + 1 < py) crate.Landed = false;
            if (!crate.Landed)
            {
                Fix64 nextY = crate.Position.Y - Fix64.FromInt(CrateFallSpeed) * SimConstants.Dt;
                if (ground >= 0 && TerrainMap.ToPixel(nextY) <= ground + 1)
                {
                    crate.Position = new FixVec2(crate.Position.X, TerrainMap.ToWorld(ground + 1));
                    crate.Landed = true;
                }
                else
                {
                    crate.Position = new FixVec2(crate.Position.X, nextY);
                }
            }
            if (TerrainMap.ToPixel(crate.Position.Y) <= WaterLevelPixel || crate.Position.Y < Fix64.Zero
                || Terrain.IsPool(px, TerrainMap.ToPixel(crate.Position.Y)))
            {
                _crates.RemoveAt(i);
                continue;
            }
            foreach (TankState t in Tanks)
                if (t.Alive && (t.Center - crate.Position).Length < Fix64.FromInt(CratePickupUnits))
                {
                    GiveCrate(t, crate);
                    _crates.RemoveAt(i);
                    break;
                }
        }
    }

    /// <summary>
    /// A mystery crate draws its real kind with NextInt(5) from the crate stream. Amount encodes
    /// the kind plus FromMystery and FromShot, so a mystery crate claimed by a blast adds 48 to its
    /// kind.
    /// </summary>
    private void GiveCrate(TankState tank, Crate crate, bool shot = false)
    {
        CrateKind kind = crate.Kind == CrateKind.Mystery ? (CrateKind)_crateRng.NextInt(5) : crate.Kind;
        switch (kind)
        {
            case CrateKind.Heal:
                Heal(tank, System.Math.Max(1, tank.MaxHp * CrateHealPermille / 1000));
                break;
            case CrateKind.DoubleDamage:
                tank.DoubleDamage = true;
                break;
            case CrateKind.Shield:
                tank.CrateShield = CrateShieldMax;
                tank.CrateShieldTurns = CrateBuffTurns;
                break;
            case CrateKind.Fuel:
                tank.FuelTurns = CrateBuffTurns;
                break;
            case CrateKind.Teleport:
                tank.CrateTeleportTurns = CrateBuffTurns;
                break;
        }
        _events.Add(new MatchEvent { Kind = MatchEventKind.CratePicked, Tank = tank.Index, Point = crate.Position,
            Amount = (int)kind + (crate.Kind == CrateKind.Mystery ? FromMystery : 0) + (shot ? FromShot : 0) });
    }

    // A blast on a crate hands it to the shooter, or destroys it.
    private void DestroyCrates(FixVec2 point, int radius, TankState shooter)
    {
        // Crates within radius + 6 of the blast go to a living shooter as if picked up; otherwise
        // they are destroyed.
        Fix64 reach = Fix64.FromInt(radius + 6);
        for (int i = _crates.Count - 1; i >= 0; i--)
        {
            if ((_crates[i].Position - point).Length >= reach) continue;
            if (shooter != null && shooter.Alive)
                GiveCrate(shooter, _crates[i], true);
            else
                _events.Add(new MatchEvent { Kind = MatchEventKind.CrateDestroyed, Point = _crates[i].Position,
                    Amount = (int)_crates[i].Kind });
            _crates.RemoveAt(i);
        }
    }

    // ---- Wind and outcome ----

    private bool WindChanges()
    {
        // The living-tank count selects the chance from WindChangePermille.
        int alive = 0;
        foreach (TankState t in Tanks) if (t.Alive) alive++;
        return _windRng.NextInt(1000)
            < WindChangePermille[System.Math.Max(1, System.Math.Min(alive, WindChangePermille.Length - 1))];
    }

    /// <summary>
    /// 30 percent of rolls draw the strength from the low band, 50 percent from the middle band and
    /// 20 percent from the high band; the direction is any whole degree.
    /// </summary>
    private void RollWind()
    {
        int roll = _windRng.NextInt(100);
        WindStrength = roll < 30 ? _windRng.NextInt(0, 4)
            : roll < 80 ? _windRng.NextInt(5, 11)
            : _windRng.NextInt(12, 20);
        WindDirection = Angle.FromDegrees(_windRng.NextInt(360));
    }

    /// <summary>
    /// True when at most one team has living tanks; target practice asks whether all dummies are
    /// down.
    /// </summary>
    private bool Decided()
    {
        if (IsTargetPractice) return AllTargetsDown();
        int team = -1;
        foreach (TankState t in Tanks)
        {
            if (!t.Alive) continue;
            if (team < 0) team = t.Team;
            else if (t.Team != team) return false;
        }
        return true;
    }

    /// <summary>
    /// Same test as Decided, but it also ends the match; WinnerTeam is -2 when no tank lives.
    /// </summary>
    private bool CheckFinished()
    {
        if (IsTargetPractice) return FinishTargetPractice();
        int team = -1;
        foreach (TankState t in Tanks)
        {
            if (!t.Alive) continue;
            if (team < 0) team = t.Team;
            else if (t.Team != team) return false;
        }
        WinnerTeam = team >= 0 ? team : -2;
        Phase = MatchPhase.Finished;
        ActiveTank = -1;
        _events.Add(new MatchEvent { Kind = MatchEventKind.MatchFinished, Amount = WinnerTeam });
        return true;
    }

    /// <summary>
    /// Fields are added in a fixed order, most lists preceded by their count, so equal states give
    /// equal values; mode-specific parts follow the common ones and the terrain comes last.
    /// </summary>
    public ulong ComputeHash()
    {
        StateHasher h = default;
        h.Add(100);
        h.Add(Tick);
        h.Add((int)Phase);
        h.Add(ActiveTank);
        h.Add(TurnNumber);
        h.Add(TurnTicksLeft);
        h.Add(WindStrength);
        h.Add(WindDirection);
        if (IsTargetPractice) HashTargetPractice(ref h);
        h.Add(WaterLevelPixel);
        h.Add(_healWindowSkipped);
        h.Add(_charging);
        h.Add(_chargeGraceUsed);
        h.Add(WinnerTeam);
        h.Add(_settleTicks);
        h.Add(_reactionTicks);
        h.Add(_windRng.State);
        h.Add(_turnRng.State);
        h.Add(_combatRng.State);
        foreach (TankState t in Tanks) t.WriteHash(ref h);
        h.Add(_crates.Count);
        foreach (Crate crate in _crates)
        {
            h.Add(crate.Id);
            h.Add((int)crate.Kind);
            h.Add(crate.Position);
            h.Add(crate.Landed);
        }
        h.Add(_crateRng.State);
        h.Add(_nextCrateId);
        h.Add(_nextCrateTurn);
        h.Add(_shotDoubled);
        h.Add(_salvo.Count);
        foreach ((Projectile shell, int wait) in _salvo)
        {
            h.Add(shell.Id);
            h.Add(wait);
        }
        h.Add(_projectiles.Count);
        foreach (Projectile p in _projectiles)
        {
            h.Add(p.Position);
            h.Add(p.Velocity);
            h.Add(p.AgeTicks);
            h.Add(p.OwnerTank);
            h.Add(p.SplitsAtTop);
            h.Add(p.SplitCount);
            h.Add(p.Fragment);
            h.Add(p.GravityPermille);
            h.Add(p.DiveGravityPermille);
            h.Add(p.Id);
            h.Add(p.AntiAirTried);
            h.Add(p.InterceptAtAge);
        }
        h.Add(_nextProjectileId);
        h.Add(_domes.Count);
        foreach (BarrierDome dome in _domes)
        {
            h.Add(dome.Center);
            h.Add(dome.Owner);
        }
        h.Add(_zones.Count);
        foreach (Zone zone in _zones)
        {
            h.Add(zone.Center);
            h.Add(zone.Radius);
            h.Add(zone.Amount);
            h.Add(zone.TurnsLeft);
            h.Add(zone.Owner);
        }
        if (IsMayhem) WriteMayhemHash(ref h);
        Terrain.WriteHash(ref h);
        return h.Value;
    }

    private static int Clamp(int v, int min, int max)
        => v < min ? min : v > max ? max : v;

    /// <summary>
    /// One tank's decision state for the current Mayhem wave: Locked once it fired, passed, timed
    /// out or dropped; Fires, Power and Shot for the salvo; Fired once its shell launched; HealDone
    /// once it may no longer act after the salvo.
    /// </summary>
    private sealed class WaveSeat
    {
        public bool Locked;
        public bool Fires;
        public int Power;
        public ShotKind Shot;
        public bool Fired;
        public bool HealDone;
    }
}
