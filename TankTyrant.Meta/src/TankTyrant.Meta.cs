/*
 * Rate-limits questions to an AI, queues them for retry, picks one automatic upgrade purchase, and
 * stores a chibi avatar's per-slot choices. AskAllowance decides whether one question may go now,
 * using a five-second gap, a rolling hour window and a per-calendar-day counter. Its Result
 * carries an error key that AskQueue's Done and RefusalText understand. AskQueue merges typed
 * lines into blocks and hands out only the head block; Done then removes it, reschedules it with
 * backoff, or drops blocks depending on the error key. AutoContinue gates auto-continue and picks
 * an Upgrade that Buy can then attempt, and AvatarLook keeps slot choices that Default fills and
 * Normalize repairs.
 */
using System;
using System.Collections.Generic;

namespace TankTyrant.Meta
{
    /// <summary>
    /// Limits are checked in a fixed order: cooldown, then day, then hour. A refused call never
    /// records the question; it can only reset the day counter or drop hour entries older than an
    /// hour.
    /// </summary>
    public sealed class AskAllowance
    {
        public static readonly TimeSpan Cooldown = TimeSpan.FromSeconds(5);
        public const int PerDay = 80;
        public const int PerHour = 20;
        /// <summary>
        /// MinValue lets the first call pass the cooldown, because now minus MinValue is far above
        /// five seconds.
        /// </summary>
        private DateTime _last = DateTime.MinValue;
        /// <summary>
        /// Accept times, oldest first. Entries an hour old or more are dropped on each Take that
        /// gets past the day check, so the window is a rolling hour rather than a clock hour.
        /// </summary>
        private readonly Queue<DateTime> _hour = new Queue<DateTime>();
        /// <summary>
        /// Starts as default(DateTime), so the first Take with any later date resets _today to
        /// zero.
        /// </summary>
        private DateTime _day;
        private int _today;

        public DateTime Last => _last;
        public int Today => _today;

        public enum Verdict { Ok, Wait, Hour, Day }
        public readonly struct Result
        {
            public readonly Verdict Verdict;
            // Minimaal een seconde.
            public readonly TimeSpan RetryAfter;
            internal readonly DateTime At, PreviousLast;

            internal Result(Verdict verdict, TimeSpan retryAfter, DateTime at = default, DateTime previousLast = default)
            {
                Verdict = verdict;
                // Example: a Wait computed as 0.3 seconds is reported as one second, so a caller
                // never gets a zero retry.
                RetryAfter = retryAfter < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : retryAfter;
                At = at;
                PreviousLast = previousLast;
            }

            // De sleutel naar de boodschap; null als de vraag door mag.
            public string Error => Verdict switch
            {
                Verdict.Wait => "ask_wait",
                Verdict.Hour => "ask_hour",
                Verdict.Day => "ask_day",
                _ => null
            };
        }

        public Result Take(DateTime now)
        {
            // Example: accepted at 10:00:00 and asked again at 10:00:02 gives Wait with three
            // seconds left.
            if (now - _last < Cooldown)
            {
                DateTime wait = _last + Cooldown;
                return new Result(Verdict.Wait, wait - now);
            }

            if (_day != now.Date) { _day = now.Date; _today = 0; }
            // Example: at 22:00 with 80 accepted today, Day waits the two hours until midnight.
            if (_today >= PerDay)
                return new Result(Verdict.Day, now.Date.AddDays(1) - now);
            while (_hour.Count > 0 && now - _hour.Peek() >= TimeSpan.FromHours(1)) _hour.Dequeue();
            // Example: with 20 entries in the past hour, the oldest at 09:10, a call at 10:00 gets
            // Hour with ten minutes until that entry expires.
            if (_hour.Count >= PerHour)
                return new Result(Verdict.Hour, _hour.Peek().AddHours(1) - now);

            // The Ok result carries the accept time and the previous _last, both in internal
            // fields.
            DateTime previous = _last;
            _hour.Enqueue(now);
            _last = now;
            _today++;
            return new Result(Verdict.Ok, TimeSpan.Zero, at: now, previousLast: previous);
        }
    }

    // Vraag-tikjes aan de AI laten wachten tot ze door kunnen — in plaats van ze te weigeren.
    public sealed class AskQueue
    {
        /// <summary>
        /// Measured in seconds from when a block was first queued (Since). If a transient failure's
        /// next retry would land past this, every queued block is given up.
        /// </summary>
        public const double GiveUpAfter = 150.0;
        public const int MaxQuestion = 600;
        private const double LongestWait = 60.0; // de langste je bij een weigering wacht
        private const double BackoffCap = 30.0;

        private sealed class Item
        {
            public string Text;
            public double Since;
            public double NextTry;
            public int Tries;
            public bool InFlight;
            /// <summary>
            /// Count of Add calls merged into this block; replies report it so the caller knows how
            /// many typed lines an answer or refusal covers.
            /// </summary>
            public int Lines = 1;
        }

        private readonly List<Item> _items = new List<Item>();

        public bool Pending => _items.Count > 0;
        /// <summary>
        /// Set by Done when a transient failure is retried, and cleared by Done's answer, give-up
        /// and refusal outcomes.
        /// </summary>
        public bool Held { get; private set; }
        public int HeadLines => _items.Count > 0 ? _items[0].Lines : 0;
        public int WaitingLines
        {
            get { int n = 0; foreach (var i in _items) n += i.Lines; return n; }
        }

        // Tikjes in hetzelfde gat vormen een vraag; een blok dat onderweg is kan niet aangevuld worden.
        public void Add(string text, double now)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0) return;
            var last = _items.Count > 0 ? _items[_items.Count - 1] : null;
            // Example: a 590-character block plus a 9-character line gives 590 + 1 + 9 = 600,
            // which still merges; one more character starts a new block. A single line longer than
            // MaxQuestion is kept whole as its own block.
            if (last != null && !last.InFlight && last.Text.Length + 1 + text.Length <= MaxQuestion)
            { last.Text += "\n" + text; last.Lines++; return; }
            // NextTry equal to now makes a fresh head available to Next at once.
            _items.Add(new Item { Text = text, Since = now, NextTry = now });
        }

        // Het blok dat nu aan de beurt is (en niet al onderweg is/nog wacht).
        public string Next(double now)
        {
            if (_items.Count == 0) return null;
            var it = _items[0];
            // Only the head is ever handed out, so blocks go strictly in order with at most one in
            // flight. Tries counts every hand-out and drives Delay.
            if (it.InFlight || now < it.NextTry) return null;
            it.InFlight = true;
            it.Tries++;
            return it.Text;
        }

        // Het eerstvolgende moment waarop `Next` iets kan geven.
        public double? DueAt
            => _items.Count > 0 && !_items[0].InFlight ? _items[0].NextTry : (double?)null;

        public readonly struct Reply
        {
            public readonly Kind Kind;
            public readonly string Text;
            public readonly int Lines;       // hoeveel tikjes dit met zich meebracht
            public readonly double RetryAfter;
            public Reply(Kind kind, string text = null, int lines = 0, double retryAfter = 0)
                { Kind = kind; Text = text; Lines = lines; RetryAfter = retryAfter; }
        }
        public enum Kind { None, Answer, Refused, GaveUp }

        public Reply Done(double now, string answer, string error, double retryAfter)
        {
            // A reply with no head in flight is ignored, so a late or repeated Done cannot remove
            // a block that was never sent.
            if (_items.Count == 0 || !_items[0].InFlight) return new Reply(Kind.None);
            var it = _items[0];
            it.InFlight = false;

            if (answer != null) { _items.RemoveAt(0); Held = false; return new Reply(Kind.Answer, answer, it.Lines); }
            if (IsTransient(error))
            {
                double d = Delay(it.Tries, retryAfter);
                // Example: a block queued at 0 fails at 140 with retryAfter 20; the next try would
                // be at 160.25, which is past 150, so every waiting block is dropped and their
                // line total is reported as GaveUp.
                if (now + d - it.Since > GiveUpAfter)
                {
                    int lines = WaitingLines;
                    _items.Clear(); Held = false;
                    return new Reply(Kind.GaveUp, null, lines);
                }
                it.NextTry = now + d; Held = true;
                return new Reply(Kind.None);
            }
            // Hour and day limits drop every waiting block and report all their lines. Any other
            // non-transient error drops only the head, and a null error is reported as "error".
            Held = false;
            // Bij een uur- of daglimiet de rest óók niet bewaren.
            if (error == "ask_day" || error == "ask_hour")
            { var la = WaitingLines; _items.Clear(); return new Reply(Kind.Refused, error, la, retryAfter); }
            _items.RemoveAt(0);
            return new Reply(Kind.Refused, error ?? "error", it.Lines, retryAfter);
        }

        // Alleen kortstondige weigeringen tellen als “probeer het zo opnieuw”.
        public static bool IsTransient(string error) => error switch
        {
            "timeout" => true,
            "offline" => true,
            "ask_offline" => true,
            "error" => true,
            "too_many" or "ask_busy" or "ask_wait" => true,
            _ => false
        };

        // De wachttijd na een onsuccesvolle poging.
        public static double Delay(int tries, double retryAfter)
        {
            // Example: retryAfter 0.4 gives 1.25 seconds and 90 gives 60.25, since a quarter
            // second is added after clamping to the 1 to 60 range.
            if (retryAfter > 0) return Math.Min(LongestWait, Math.Max(1, retryAfter)) + 0.25;
            double d = 2.0;
            // Without a server hint the delay doubles per try from 2: tries 1, 2, 3 and 4 give 2,
            // 4, 8 and 16 seconds, and from try 5 on the cap of 30 applies.
            for (int i = 1; i < tries && d < BackoffCap; i++) d *= 2.0;
            return Math.Min(BackoffCap, d);
        }

        // De sleutel + een evt. getal; het spel zet ‘m in de taal van de speler.
        public static (string, string) RefusalText(string error, double retryAfter, DateTime localNow)
        {
            if (error == "ask_hour" && retryAfter > 0)
            {
                // Seconds divided by 60 and rounded up give minutes: 61 seconds shows as 2, and
                // anything up to 60 seconds shows as at least 1.
                int mins = (int)Math.Ceiling(retryAfter / LongestWait);
                return ("ask.error.ask_hour_in", Math.Max(1, mins).ToString());
            }
            if (error == "ask_day" && retryAfter > 0)
            {
                DateTime reset = localNow.AddSeconds(retryAfter);
                var nextMinute = new DateTime(reset.Year, reset.Month, reset.Day, reset.Hour, reset.Minute, 0, reset.Kind);
                // Rounds the reset time up to a whole minute so the shown time is never before the
                // reset. Example: 21:59:30 plus 45 seconds is 22:00:15, which shows as 22:01,
                // while an exact 22:00:00 stays 22:00.
                if (nextMinute < reset) nextMinute = nextMinute.AddMinutes(1);
                return ("ask.error.ask_day_at", nextMinute.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture));
            }
            // Gast in een chat-aanvraag is dezelfde gebruikerservaring als geen verbinding,
            // maar een aparte backendstatus; niet naar "error" normaliseren.
            if (error == "guest") return ("ask.error.offline", null);
            // Other errors, and hour or day refusals without a positive retryAfter, map directly
            // to "ask.error." plus the key, with null becoming "error".
            return ("ask.error." + (error ?? "error"), null);
        }
    }

    public static class AutoContinue
    {
        public const float Seconds = 15f;
        public const int StandInMatches = 3;

        /// <summary>
        /// Every flag must allow it, and a streak count of StandInMatches (3) or more blocks
        /// auto-continue.
        /// </summary>
        public static bool Allowed(bool setting, bool tutorial, bool firstMatch, bool deserted,
            bool mayhem, bool hadInput, int autoStreak)
            => setting && !tutorial && !firstMatch && !deserted && !mayhem && hadInput
               && autoStreak < StandInMatches;

        public enum Kind { None, Rank, ArcadeLevel, CasualTier, GamerTier }
        public readonly struct Upgrade
        {
            public readonly Kind Kind;
            public readonly long Price;
            public readonly int Slot;       // anders -1
            public readonly bool Tokens;
            public Upgrade(Kind kind, long price, int slot = -1, bool tokens = false)
                { Kind = kind; Price = price; Slot = slot; Tokens = tokens; }
            /// <summary>
            /// Identifies an offer by kind, slot and price; for example, a rank costing 500 gives
            /// "Rank:-1:500".
            /// </summary>
            public string Key => $"{Kind}:{Slot}:{Price}";
        }

        // De rang eerst, anders een betaalbare upgrade; `default` als er niets te kopen valt.
        public static Upgrade Best(PlayerProfile p, OwnedTank tank)
        {
            if (p == null || tank == null) return default;
            // A class rank comes first when not in noob mode and the tank is not a recruit;
            // otherwise the mode's own path is used, and only one Upgrade is ever returned.
            if (!p.NoobMode && !Economy.IsRecruit(tank))
            {
                long rank = Economy.ClassRankPrice(p, tank);
                if (rank > 0 && p.Credits >= rank) return new Upgrade(Kind.Rank, rank);
            }
            // In noob mode the arcade level is the only option, and a negative price means none is
            // left.
            if (p.NoobMode)
            {
                long next = Economy.NoobUpgradePrice(p);
                if (next < 0 || p.Credits < next) return default;
                return new Upgrade(Kind.ArcadeLevel, next);
            }
            if (p.EasyMode)
            {
                // Met tokens meteen; anders de goedkoopste die met credits te betalen is.
                Upgrade best = default;
                // Scans ItemSlot values 0 to 17. The first slot payable in tokens wins outright;
                // otherwise the strictly cheapest affordable credit price wins, so a tie keeps the
                // lower slot.
                for (int i = 0; i < 18; i++)
                {
                    int next = Economy.EasyNextTier(p, (ItemSlot)i);
                    if (next < 0) continue;
                    if (p.Tokens[next] >= next)
                    {
                        return new Upgrade(Kind.CasualTier, next, (int)((ItemSlot)i), tokens: true);
                    }
                    long price = Economy.CreditPrice(next);
                    if (p.Credits >= price
                        && (best.Kind == Kind.None || price < best.Price))
                        best = new Upgrade(Kind.CasualTier, price, (int)((ItemSlot)i));
                }
                return best;
            }
            // Equipped items are scanned in slot order, and the first with a next level that
            // tokens or credits can cover is returned, with tokens tried first per slot. This
            // picks the first affordable upgrade, not the cheapest, and slots where a lookup gives
            // null are skipped.
            for (int slot = 0; slot < tank.Equipped.Length; slot++)
            {
                var inst = p.Find(tank.Equipped[slot]);
                var def = inst != null ? ItemCatalog.Item(inst.DefinitionId) : null;
                var next = def != null ? Economy.NextLevel(def) : null;
                if (next == null) continue;
                if (p.Tokens[next.Level] >= Economy.UpgradeTokenPrice(next))
                {
                    return new Upgrade(Kind.GamerTier, Economy.UpgradeTokenPrice(next), slot,
                        tokens: true);
                }
                if (p.Credits >= Economy.UpgradeCreditPrice(next))
                {
                    return new Upgrade(Kind.GamerTier, Economy.UpgradeCreditPrice(next), slot);
                }
            }
            return default;
        }

        /// <summary>
        /// Carries out an Upgrade for rank, arcade level or casual tier; any other kind, including
        /// default, returns false without buying.
        /// </summary>
        public static bool Buy(PlayerProfile p, OwnedTank tank, Upgrade u)
        {
            switch (u.Kind)
            {
                case Kind.Rank: return Economy.UpgradeTank(p, tank);
                case Kind.ArcadeLevel: return Economy.NoobUpgrade(p);
                case Kind.CasualTier: return Economy.EasyUpgrade(p, (ItemSlot)u.Slot, u.Tokens);
                default: return false;
            }
        }
    }
}
namespace TankTyrant.Meta
{
    [Serializable]
    public sealed class ChibiChoice { public string Slot; public string Item; public int Color; }

    [Serializable]
    public sealed class AvatarLook
    {
        // De logische slot-sleutels.
        public static readonly string[] Slots =
            { "huid", "haar", "ogen", "mond", "tattoo",
              "hoofddeksel", "gezicht", "oren", "hals", "boven", "pols", "charm", "rug", "onder", "sokken", "schoenen" };

        public const int WardrobeSlots = 8;

        /// <summary>
        /// Maps Hat, Face, Top, Back, Pants, Socks and Shoes to their slot keys; any other value
        /// gives null.
        /// </summary>
        public static string KitSlot(WardrobeSlot slot) => slot switch
        {
            WardrobeSlot.Hat => "hoofddeksel", WardrobeSlot.Face => "gezicht",
            WardrobeSlot.Top => "boven", WardrobeSlot.Back => "rug",
            WardrobeSlot.Pants => "onder", WardrobeSlot.Socks => "sokken",
            WardrobeSlot.Shoes => "schoenen",
            _ => null
        };
        public AvatarBody Body;
        public List<ChibiChoice> Chibi = new List<ChibiChoice>();

        public ChibiChoice Get(string slot)
            => Chibi.Find(c => c.Slot == slot);

        /// <summary>
        /// Adds or updates the first choice for the slot. A negative color leaves an existing color
        /// unchanged, and a newly created choice then keeps color 0.
        /// </summary>
        public void Set(string slot, string item, int color = -1)
        {
            var c = Get(slot);
            if (c == null) { c = new ChibiChoice { Slot = slot }; Chibi.Add(c); }
            c.Item = item;
            if (color >= 0) c.Color = color;
        }

        public static bool IsFreeSlot(string slot)
            => slot == "huid" || slot == "haar" || slot == "ogen" || slot == "mond";

        public void Remove(string slot) => Chibi.RemoveAll(c => c.Slot == slot);

        // De standaard-set van de body.
        public static AvatarLook Default(AvatarBody body)
        {
            // Hair and mouth depend on the body, and hair color is 3 only for Female; every other
            // choice is fixed.
            var l = new AvatarLook { Body = body };
            l.Set("huid", "standaard", 1);
            l.Set("haar", body == AvatarBody.X ? "bob" : body == AvatarBody.Male ? "stekels" : "knot",
                  body == AvatarBody.Female ? 3 : 1);
            l.Set("ogen", "rond", 2);
            l.Set("mond", body == AvatarBody.X ? "kat" : "glimlach", 0);
            l.Set("boven", "hemdje", 10);
            l.Set("onder", "onderbroek", 10);
            l.Set("sokken", "geen", 0);
            l.Set("hoofddeksel", "geen", 0);
            l.Set("gezicht", "geen", 0);
            l.Set("rug", "geen", 0);
            foreach (string s in new[] { "tattoo", "oren", "hals", "pols", "charm" }) l.Set(s, "geen", 0);
            return l;
        }

        // Ontbrekende vrije sloten, boven en onder aanvullen met de standaard-set van de body.
        public void Normalize()
        {
            // A null or empty list is replaced by the defaults. The loop then fills only missing
            // free slots plus boven and onder, leaving other absent slots without a choice.
            if (Chibi == null || Chibi.Count == 0) Chibi = Default(Body).Chibi;
            foreach (var d in Default(Body).Chibi)
                if (Get(d.Slot) == null && (IsFreeSlot(d.Slot) || d.Slot == "boven" || d.Slot == "onder"))
                    Set(d.Slot, d.Item, d.Color);
        }

        /// <summary>
        /// Each choice is copied into a new object, so editing the clone leaves this look
        /// untouched.
        /// </summary>
        public AvatarLook Clone()
        {
            var l = new AvatarLook { Body = Body };
            foreach (var c in Chibi)
                l.Chibi.Add(new ChibiChoice { Slot = c.Slot, Item = c.Item, Color = c.Color });
            return l;
        }
    }
}
