/*
 * Chooses which chatter line key, if any, a bot says at a game moment. Say checks Personal first,
 * which always speaks when the bot's exact name lists the moment. Otherwise a generic variant is
 * said only when a hashed roll falls under the moment's chance. Rolls depend only on the seed,
 * tick, tank and moment, while _hadTurn limits first-turn lines to one per tank for this instance.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TankTyrant.Presentation.Game
{
    // Incidental banter: a bot's own line where it has one for the moment,
    // otherwise a generic line by chance; salts keep concurrent matches distinct.
    public sealed class BotChatter
    {
        public enum Moment : int
        {
            Start,
            Kill,
            Miss,
            Oops,
            FirstTurn,
            FriendlyFire,
        }

        public readonly struct Line
        {
            public readonly int Tank;
            public readonly string Key;
            public readonly float Delay;
            public Line(int tank, string key, float delay)
            {
                Tank = tank;
                Key = key;
                Delay = delay;
            }
        }

        /// <summary>
        /// Number of generic variants per moment. FirstTurn has no entry, so it can only get a
        /// personal line.
        /// </summary>
        static readonly Dictionary<Moment, int> Generic =
            new Dictionary<Moment, int>
            {
                { Moment.Start, 5 },
                { Moment.Kill, 6 },
                { Moment.Miss, 6 },
                { Moment.Oops, 4 },
                { Moment.FriendlyFire, 20 },
            };

        /// <summary>
        /// Names are matched exactly, including case; a listed moment always speaks, with no chance
        /// roll.
        /// </summary>
        static readonly Dictionary<string, Moment[]> Personal =
            new Dictionary<string, Moment[]>
            {
                { "GG_EZ", new[] { Moment.Start, Moment.Kill, Moment.Miss } },
                { Late, new[] { Moment.FirstTurn, Moment.Kill } },
                { "Rage_Quitter", new[] { Moment.Miss, Moment.Oops } },
                { "AFK_Andy", new[] { Moment.Start, Moment.Kill } },
                { "WindWhisperer", new[] { Moment.Kill, Moment.Miss } },
                { "KillStealer", new[] { Moment.Kill } },
                { "LagSwitch", new[] { Moment.Miss } },
                { "TankYouVeryMuch", new[] { Moment.Kill } },
                { "1HP_Hero", new[] { Moment.Start } },
                { "Mr_Ricochet", new[] { Moment.Miss } },
                { "Dr_Delay", new[] { Moment.FirstTurn } },
                { "Sir Splashalot", new[] { Moment.Kill } },
            };

        // Clyde is the frozen joke: his line lands after the moment has passed.
        const string Late = "Clyde";
        const float LateBy = 2.5f;

        readonly ulong _seed;
        /// <summary>
        /// Percent chance of a generic line, compared with a window of 0 to 99: Kill speaks on
        /// windows 0 to 69. The default case applies to Miss, since FirstTurn stops at its missing
        /// Generic entry first.
        /// </summary>
        static int Chance(Moment m)
        {
            switch (m)
            {
                case Moment.Kill:
                    return 70;
                case Moment.Oops:
                    return 80;
                case Moment.FriendlyFire:
                    return 90;
                case Moment.Start:
                    return 35;
                default:
                    return 30;
            }
        }
        /// <summary>
        /// Tanks whose FirstTurn has been asked for; an entry is added even when no line results.
        /// </summary>
        readonly HashSet<int> _hadTurn = new HashSet<int>();

        public BotChatter(ulong seed)
        {
            _seed = seed;
        }

        int Roll(int tick, int tank, Moment moment, int salt)
        {
            // fmix64-style mix: concurrent matches keep distinct streams.
            long h = (long)_seed
                ^ ((long)(uint)tick << 20)
                ^ ((long)(uint)tank << 8)
                ^ ((long)moment << 4)
                ^ salt;
            unchecked
            {
                h = (h ^ (long)((ulong)h >> 33)) * unchecked((long)0xff51afd7ed558ccd);
                h = (h ^ (long)((ulong)h >> 33)) * unchecked((long)0xc4ceb9fe1a85ec53);
                h = h ^ (long)((ulong)h >> 33);
            }
            // Read as unsigned, the result runs from 0 to 999.
            return (int)((ulong)h % 1000ul);
        }

        public static string Id(string name)
        {
            // Keeps only letters and digits, lowercased: "Sir Splashalot" becomes "sirsplashalot".
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (char.IsLetterOrDigit(c))
                    b.Append(char.ToLowerInvariant(c));
            }
            return b.ToString();
        }

        public Line? Say(int tick, int tank, string name, Moment moment)
        {
            // Salts 1 and 2 give two separate draws from the same inputs: one for whether to
            // speak, one for which variant.
            int window = Roll(tick, tank, moment, 1) / 10; // 0..99
            int pick = Roll(tick, tank, moment, 2);
            if (moment == Moment.FirstTurn && !_hadTurn.Add(tank))
                return null;
            // Only the Late name is delayed by LateBy; every other bot speaks after 0.4.
            float delay = name == Late ? LateBy : 0.4f;
            Moment[] mine;
            if (Personal.TryGetValue(name, out mine) && Array.IndexOf(mine, moment) >= 0)
                return new Line(tank, "bot.say." + Id(name) + "." + Key(moment), delay);
            int count;
            if (!Generic.TryGetValue(moment, out count) || window >= Chance(moment))
                return null;
            // For example, a Kill with window 42 (under 70) and pick 537 gives 537 % 6 = 3, so the
            // key is bot.say.kill.4.
            return new Line(tank, "bot.say." + Key(moment) + "." + (1 + pick % count), delay);
        }

        static string Key(Moment m)
        {
            switch (m)
            {
                case Moment.Start:
                    return "start";
                case Moment.Kill:
                    return "kill";
                case Moment.Miss:
                    return "miss";
                case Moment.Oops:
                    return "oops";
                case Moment.FriendlyFire:
                    return "friendly";
                default:
                    // FirstTurn falls through to "turn", giving personal keys of the form
                    // bot.say.<id>.turn.
                    return "turn";
            }
        }
    }
}
