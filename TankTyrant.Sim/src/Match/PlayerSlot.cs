/*
 * The per-player description and the settings that a match is built from. MatchSettings starts
 * with standard-mode values, and several Mayhem fields start at −1 or 0 until a Mayhem builder
 * such as CreateMegaSettings overwrites them.
 */
using System.Collections.Generic;
using TankTyrant.Sim.Ballistics;
using TankTyrant.Sim.Math;
using TankTyrant.Sim.Stats;
using TankTyrant.Sim.Tanks;
using TankTyrant.Sim.Terrain;

namespace TankTyrant.Sim.Match
{
    /// <summary>One player's slot in a match (bots use it too).</summary>
    public sealed class PlayerSlot
    {
        /// <summary>
        /// MayhemRules.CreateSettings overwrites Team with the slot's position in the player list,
        /// so each Mayhem player is on a team of one.
        /// </summary>
        public int Team;
        public string TankId = "starter";
        public string Name = "";
        public bool IsBot;
        public int BotSkill = 50;
        /// <summary>Target-practice dummy.</summary>
        public bool IsDummy;
        public StatBlock Stats;
        public int[] Consumables;
        public UniqueEffect UniqueEffects;
        /// <summary>
        /// A null value leaves the role unset.
        /// </summary>
        public TankRole? Role;
    }

    public sealed class MatchSettings
    {
        public ulong Seed;
        public List<PlayerSlot> Players = new List<PlayerSlot>();
        public TerrainGenerator.Settings Map = new TerrainGenerator.Settings();
        public MatchMode Mode = MatchMode.Standard;
        public int TargetWindDegrees;
        public int TargetWindStrength = -1;
        public int[] TargetSpawnX;
        public int SpawnZonePercent = 60;
        public int TurnSeconds = 25;
        public int SuddenDeathSeconds = 420;
        public int HealWindowSeconds = 15;
        public int SuddenDeathRisePerRound = 60;
        public int MayhemAimSeconds = 15;
        public bool MayhemMega;
        public int MayhemCeilingStartSeconds = -1;
        public int MayhemCeilingFullSeconds;
        public int MayhemCeilingFinalPixel;
        public int MayhemCeilingFinalPerMinute;
        /// <summary>
        /// CreateMegaSettings replaces this 960 with 840 and sets the water start to 360 seconds.
        /// </summary>
        public int MayhemWaterStartSeconds = -1;
        public int MayhemWaterFullSeconds = 960;
        public int MayhemWaterFinalPixel = -1;
        public int MayhemZonePermillePerWave = 20;
        public int MayhemZoneMinPixels = 500;
        public int MayhemAimGraceTicks;
        public bool NoCrates;
    }

    /// <summary>
    /// Values are explicit and not in listed order: Mayhem is 1, TargetPractice is 2, and Standard,
    /// the default, is 0.
    /// </summary>
    public enum MatchMode : byte
    {
        Standard = 0,
        TargetPractice = 2,
        Mayhem = 1,
    }

    public enum MatchPhase : byte { Aiming, Flying, Settling, Finished }

    public enum DeathCause : byte
    {
        None,
        Destroyed,
        FellOffMap,
        Drowned,
        Left,
        /// <summary>Mayhem: the ceiling arrived.</summary>
        Ceiling,
    }

    public struct StatusEffect
    {
        public StatusKind Kind;
        /// <summary>Burn: flat damage per turn. Heal over time: flat heal per turn.</summary>
        public int PerTurn;
        public int TurnsLeft;
        public int Source;
    }
}
