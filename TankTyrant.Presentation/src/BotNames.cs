/*
 * Supplies bot display names and their UI colour from a fixed pool of 100 names. Ordered builds a
 * per-match list: friends first, then the pool, each shuffled by one generator seeded from the
 * match seed, with names already in play removed. For returns a name by index from a pool shuffle
 * kept in static fields until the seed changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public static class BotNames
    {
        // UI tint for bot names.
        public static readonly Color Color = new Color32(0x8E, 0xE6, 0xD0, 0xFF);
        /// <summary>
        /// The same colour as Color, written as a hex string.
        /// </summary>
        public const string Hex = "#8EE6D0";

        static readonly string[] Names =
        {
            "HeadshotHarry", "NoScopeNancy", "CampingKing", "Rage_Quitter", "LagSwitch",
            "ProGamer1999", "Sir Splashalot", "GG_EZ", "AFK_Andy", "1HP_Hero",
            "WindWhisperer", "ArcLord", "Mr_Ricochet", "BoomBoomBetty", "QuickScope360",
            "Captain Crater", "TrajectoryTim", "SweatyTryhard", "TankYouVeryMuch", "ShellShocked",
            "MortarMaxxer", "L33tLobber", "Dr_Delay", "CritMachine", "GoldenTurret",
            "TurretTerror", "CraterMaker", "xXDarkLordXx", "BarrelRoll", "Kaboomer",
            "SplashZone", "Clyde", "xX_N00bHelper_Xx", "LootGoblin", "RainFromAbove",
            "ManagerKaren", "SkillIssueSteve", "TouchGrassTom", "CopiumCarl", "LetHimCook",
            "RizzlerRay", "SigmaGrindset", "NPC_Nick", "SheeshSheila", "RatioRandy",
            "W_Walter", "L_Lenny", "999Ping", "WifiWarrior", "LagSpikeLuke",
            "TryhardTina", "BotOrNot", "ChatIsThisReal", "AuraFarmer", "MewingMax",
            "DeluluDave", "NoCapNora", "BussinBob", "BigBrainBrenda", "MonkeMode",
            "KEKW_Kevin", "PogPete", "EzClapEddie", "OneMoreGame", "JustOneMoreTurn",
            "GoNextGary", "HopiumHank", "Cooked_Chris", "TacticalPause", "PressF_Fred",
            "StonksStan", "DogeTank", "ThisIsFine", "Nerf_Me_Pls", "PatchNotesPaul",
            "BuffMyBarrage", "SpawnSquatter", "ClutchOrKick", "MainCharacterMia", "SideQuestSam",
            "LowTaperFade", "Skibidi_Shell", "OhioOverlord", "UwU_Tank", "SpeedrunSally",
            "AnyPercentAl", "FramePerfect", "MashingMarvin", "WhoPingedMe", "GrassToucher",
            "NotABot_Honest", "BeepBoopBen", "BRB_Snacks", "MomSaysBedtime", "HardstuckHelen",
            "SmurfAccount", "TurboTurtle", "PotatoPC_Pete", "RTX_Off", "WindyWendy",
        };

        static List<string> _order;
        static ulong _orderSeed;

        public static List<string> Ordered(ulong seed, IEnumerable<string> friends,
            IEnumerable<string> taken)
        {
            // The 64-bit seed is folded to 32 bits by XORing its halves: 0x1_00000002 gives 3.
            System.Random rng = new System.Random((int)(seed ^ (seed >> 32)));
            // Taken names are matched ignoring case, while duplicates within a list are found with
            // List.Contains, which is case-sensitive.
            HashSet<string> playing = new HashSet<string>(taken ?? new string[0],
                StringComparer.OrdinalIgnoreCase);
            // The seed decides the order; the player's picks lead,
            // in the seed's order so picks stay reproducible too.
            // Names already playing leave the pool; no duplicate names.
            List<string> Shuffled(IEnumerable<string> names)
            {
                List<string> n = new List<string>();
                foreach (string f in names)
                    if (!string.IsNullOrWhiteSpace(f) && !playing.Contains(f) && !n.Contains(f))
                        n.Add(f);
                for (int i = n.Count - 1; i > 0; i--)
                {
                    // Fisher–Yates shuffle: slot i swaps with a random slot from 0 to i.
                    int j = rng.Next(i + 1);
                    (n[i], n[j]) = (n[j], n[i]);
                }
                return n;
            }
            // Friends draw from the shared generator first, so the pool's order depends on their
            // count. With no friends and nothing taken, the result matches For for the same seed.
            List<string> ordered = Shuffled(friends ?? new string[0]);
            // Pool names already present as friends are not added again.
            foreach (string n in Shuffled(Names))
                if (!ordered.Contains(n))
                    ordered.Add(n);
            return ordered;
        }

        // The shuffle is cached per seed and only redone when the seed changes.
        public static string For(ulong seed, int index)
        {
            // The null check covers the first call, when _orderSeed still holds its default of 0.
            if (_orderSeed != seed || _order == null)
            {
                _order = new List<string>(Names);
                System.Random rng = new System.Random((int)(seed ^ (seed >> 32)));
                for (int i = _order.Count - 1; i > 0; i--)
                {
                    int j = rng.Next(i + 1);
                    (_order[i], _order[j]) = (_order[j], _order[i]);
                }
                _orderSeed = seed;
            }
            // The index wraps around the 100 names, so index 103 gives the fourth name of the
            // shuffle.
            return _order[index % _order.Count];
        }
    }
}
