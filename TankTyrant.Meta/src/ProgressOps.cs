using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TankTyrant.Meta
{
    /// <summary>Whitelisted profile-mutation operations — the ONE code path that changes
    /// progression for signed-in players, whether the sim runs in the browser (predicted, then
    /// reconciled) or on the server (authoritative, then acknowledged). Identical code on both
    /// sides means prediction and settlement are the same transaction, never a second copy that
    /// drifts.</summary>
    public static partial class ProgressOps
    {
        public const string BuyModule = "buy_module";
        public const string BuyKit = "buy_kit";
        public const string Sell = "sell";
        public const string FounderPack = "founder_pack"; // confirm the paid pack into the profile

        public const string LookCredits = "look_credits";   // buy one credit-priced paint/texture
        public const string RankPiece = "rank_piece";       // buy one rank-gated purple rung with its own treasury
        public const string SetCredits = "set_credits";     // apply a credit-priced look set
        public const string Equip = "equip";
        public const string Unequip = "unequip";

        public const string Socket = "socket";
        public const string DestroyKit = "destroy_kit";
        public const string Reforge = "reforge";

        public const string UpgradeModule = "upgrade_module";
        public const string Specialty = "specialty";
        public const string TankRank = "tank_rank";
        public const string BuyTank = "buy_tank";
        public const string ChooseClass = "choose_class";
        /// <summary>
        /// The string values of these kinds are the wire format; renaming one breaks operations
        /// that are already queued or in flight.
        /// </summary>
        public const string SwitchClass = "switch_class";
        public const string Select = "select";
        public const string EasyUpgrade = "easy_upgrade";

        public const string ToEasy = "to_easy";
        public const string SetEasy = "set_easy";
        public const string ToGamer = "to_gamer";
        public const string StartNoob = "start_noob";
        public const string NoobUpgrade = "noob_upgrade";
        public const string NoobCatchUp = "noob_catch_up";

        public const string Medal = "medal";
        public const string Chest = "chest";
        public const string Streak = "streak";
        public const string DayTwo = "day_two";
        public const string Task = "task";
        public const string DailySwap = "daily_swap";
        public const string WeeklySwap = "weekly_swap";
        /// <summary>
        /// F is true for a win and false for a loss.
        /// </summary>
        public const string Match = "match"; // settle one match's results; F = win

        public const string Mayhem = "mayhem"; // changelog event claim (hardened: capped + clock-checked)
        public const string Feats = "feats";   // a sealed Desert result: award once on confirmation
        public const string Desert = "desert"; // sign a signed-out Desert result once a login exists

        public const string DevMoney = "dev_money"; // dev accounts never run short: top the wallet up on arrival

        /// <summary>Batch guardrails: a stuffed journal (client bypasses the per-flush cap
        /// by looping Apply(reconcile:false)) is rejected wholesale at validation time.</summary>
        public const int MaxMatchesPerBatch = 3;
        /// <summary>
        /// Both batch caps are enforced when a batch is validated; going over either one rejects
        /// the whole batch rather than trimming it.
        /// </summary>
        public const int MaxPerBatch = 200;
        /// <summary>Checkpoint 1 (dummy-op drain): the whole client→server path must never be
        /// flooded — beyond this many un-acked ops the oldest are dropped. The per-batch caps
        /// remain the per-request brake, this is the per-game one.</summary>
        public const int MaxPending = 400;

        /// <summary>When set, applied operations are queued for submission.</summary>
        public static bool Journal;

        /// <summary>Reported-once Mayhem rows are capped before they can influence balances.</summary>
        public const int MayhemMaxDamage = 12000;
        /// <summary>
        /// These caps limit the self-reported Mayhem figures before any reward is computed from
        /// them.
        /// </summary>
        public const int MayhemMaxHealing = 6000;
        public const int MayhemMaxKills = 15;

        /// <summary>Stamp, then apply: this is what makes an operation part of the committed
        /// timeline. The stamp is the device's reading at the moment of the tap (offline-correct,
        /// trivially forgeable — the server gates the dates that matter behind its own clock).</summary>
        public static bool Run(PlayerProfile p, ProgressOp op)
        {
            // Keeps a stamp the builder already set (Chest, Streak, DayTwo, swaps carry the tap's
            // own instant); only unstamped operations take the current device time.
            op.Local = (op.Local != 0 ? op.Local : DateTime.Now.Ticks);
            // Nothing is queued when the operation is refused, so the server only ever re-checks
            // operations that changed the local profile.
            if (!Apply(p, op, ProgressContext.Game)) return false;
            Record(p, op);
            return true;
        }

        /// <summary>Queue an already applied browser operation for submission.</summary>
        public static void Record(PlayerProfile p, ProgressOp op)
        {
            // With journaling off, applied operations stay local and nothing is sent.
            if (!Journal || p == null) return;
            // Record can be called without Run, so it stamps and identifies the operation itself.
            // The Id lets a resubmitted operation be recognised as the same one.
            if (op.Local == 0) op.Local = DateTime.Now.Ticks;
            if (string.IsNullOrEmpty(op.Id)) op.Id = Guid.NewGuid().ToString("N");
            (p.PendingOps ?? (p.PendingOps = new List<ProgressOp>())).Add(op);
            while (p.PendingOps.Count > MaxPending) p.PendingOps.RemoveAt(0); // bounded: oldest go first
        }

        /// <summary>The instant this operation belongs at. A missing or out-of-range stamp means the
        /// device's current time on the client and no instant at all on the server. On the server a
        /// stamp further than <see cref="MaxClockSkew"/> from the server clock is refused.</summary>
        public static DateTime? LocalOf(ProgressOp op, ProgressContext ctx)
        {
            // An unset (0) or out-of-range stamp gets no instant on the server, so stamp-dependent
            // operations cannot be dated by it; the client falls back to its own clock. The upper
            // bound also keeps the DateTime constructor below from throwing.
            if (op.Local <= 0 || op.Local >= DateTime.MaxValue.Ticks) return ctx.Server ? default(DateTime?) : DateTime.Now;
            var t = new DateTime(op.Local, DateTimeKind.Unspecified);
            // Compares a device-local stamp with server UTC, so the 16-hour window has to absorb
            // the device's time-zone offset as well as clock drift.
            if (ctx.Server && (t - ctx.UtcNow).Duration() > MaxClockSkew) return null;
            return t;
        }

        /// <summary>Largest accepted difference between a device stamp and the server clock.
        /// Beyond 16 hours either way cannot be a normal time-zone offset.</summary>
        public static readonly TimeSpan MaxClockSkew = TimeSpan.FromHours(16);

        private static OwnedTank TankAt(PlayerProfile p, int index)
        {
            // Returns null for an index outside the tank list so callers can refuse the operation
            // instead of throwing.
            return index >= 0 && index < p.Tanks.Count ? p.Tanks[index] : null;
        }

        public static bool LookPriceFits(string key, long credits)
        {
            long? price = LookPrices.Of(key);
            // A credit price is valid only as a whole multiple of 250 that converts back to the
            // catalogue tyrium price; for example, 5000 credits is 20 tyrium and fits only if
            // Cosmetics.TyriumPrice(20) equals the key's listed price. An unknown key never fits.
            if (price == null || credits % 250 != 0) return false;
            long tyrium = credits / 250;
            // The int.MaxValue bound comes before the cast so a huge credit figure cannot wrap
            // into a small tyrium count that happens to match.
            return tyrium >= 20 && tyrium <= int.MaxValue && Cosmetics.TyriumPrice((int)tyrium) == price;
        }

        /// <summary>Ordered, stable wire form for a partial look set. Slot values are
        /// over-the-wire protocol values and must never change once shipped.</summary>
        public static string StylesText(IDictionary<ItemSlot, Stream> styles)
        {
            // Sorting by slot number makes the text independent of dictionary order, so equal
            // style sets always produce identical strings, e.g. "2:5,7:1".
            return string.Join(",", styles.OrderBy(kv => (int)kv.Key).Select(kv => ((int)kv.Key) + ":" + ((int)kv.Value)));
        }

        private static Dictionary<ItemSlot, Stream> Styles(string text)
        {
            var result = new Dictionary<ItemSlot, Stream>();
            // Null or empty text gives an empty set rather than a failure; empty pieces such as a
            // trailing comma are skipped.
            foreach (string part in (text ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = part.Split(':');
                int slot, visual;
                if (kv.Length != 2 || !int.TryParse(kv[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out slot)
                    || !int.TryParse(kv[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out visual)
                    || slot < 0 || slot >= 18 || visual < 1 || visual > 8)
                    return null; // refuse an illegal enum value
                // A repeated slot keeps its last value instead of failing.
                result[(ItemSlot)slot] = (Stream)visual;
            }
            return result;
        }

        // -- builders the client uses: keep the wire shape in one place, not hand-typed at call sites --

        public static ProgressOp BuyModuleOp(string itemId, bool withTokens)
        {
            return new ProgressOp { Kind = BuyModule, A = itemId, F = withTokens };
        }

        public static ProgressOp BuyKitOp(string gemId)
        {
            return new ProgressOp { Kind = BuyKit, A = gemId };
        }

        public static ProgressOp SellOp(long uid)
        {
            return new ProgressOp { Kind = Sell, N = uid };
        }

        public static ProgressOp EquipOp(int tank, long uid)
        {
            return new ProgressOp { Kind = Equip, I = tank, N = uid };
        }

        public static ProgressOp UnequipOp(int tank, ItemSlot slot)
        {
            return new ProgressOp { Kind = Unequip, I = tank, J = (int)slot };
        }

        public static ProgressOp SocketOp(long uid, int socket, string gemId)
        {
            return new ProgressOp { Kind = Socket, N = uid, I = socket, A = gemId };
        }

        public static ProgressOp DestroyKitOp(long uid, int socket)
        {
            return new ProgressOp { Kind = DestroyKit, N = uid, I = socket };
        }

        public static ProgressOp ReforgeOp(long uid, int property)
        {
            return new ProgressOp { Kind = Reforge, N = uid, I = property };
        }

        public static ProgressOp UpgradeModuleOp(long uid, bool withTokens)
        {
            return new ProgressOp { Kind = UpgradeModule, N = uid, F = withTokens };
        }

        public static ProgressOp SpecialtyOp(long uid, PrimaryStat stat)
        {
            return new ProgressOp { Kind = Specialty, N = uid, I = (int)stat };
        }

        public static ProgressOp TankRankOp(int tank)
        {
            return new ProgressOp { Kind = TankRank, I = tank };
        }

        public static ProgressOp BuyTankOp(string tankId)
        {
            return new ProgressOp { Kind = BuyTank, A = tankId };
        }

        public static ProgressOp ChooseClassOp(int tank, string classId)
        {
            return new ProgressOp { Kind = ChooseClass, I = tank, A = classId };
        }

        /// <summary>Class swap: the client only reports the choice.</summary>
        public static ProgressOp SwitchClassOp(int tank, string classId)
        {
            return new ProgressOp { Kind = SwitchClass, I = tank, A = classId };
        }

        public static ProgressOp EasyUpgradeOp(ItemSlot slot, bool withTokens)
        {
            return new ProgressOp { Kind = EasyUpgrade, I = (int)slot, F = withTokens };
        }

        public static ProgressOp SetEasyOp(bool easy)
        {
            return new ProgressOp { Kind = SetEasy, F = easy };
        }

        public static ProgressOp ToEasyOp(bool noob)
        {
            return new ProgressOp { Kind = ToEasy, F = noob };
        }

        public static ProgressOp ToGamerOp(int tank, IDictionary<ItemSlot, Stream> styles)
        {
            return new ProgressOp { Kind = ToGamer, I = tank, A = StylesText(styles) };
        }

        public static ProgressOp MedalOp(string id)
        {
            return new ProgressOp { Kind = Medal, A = id };
        }

        public static ProgressOp ChestOp(bool weekly, DateTime local)
        {
            return new ProgressOp { Kind = Chest, F = weekly, Local = local.Ticks };
        }

        public static ProgressOp StreakOp(DateTime local, bool decorGiven)
        {
            return new ProgressOp { Kind = Streak, F = decorGiven, Local = local.Ticks };
        }

        public static ProgressOp DayTwoOp(DateTime local)
        {
            // Carries a second, UTC Unix-seconds clock reading next to the device-local stamp.
            return new ProgressOp { Kind = DayTwo, Local = local.Ticks, N = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
        }

        public static ProgressOp TaskOp(string task)
        {
            return new ProgressOp { Kind = Task, A = task };
        }

        public static ProgressOp DailySwapOp(int index, DateTime local)
        {
            return new ProgressOp { Kind = DailySwap, I = index, Local = local.Ticks }; // local-only panel state
        }

        public static ProgressOp WeeklySwapOp(DateTime local)
        {
            return new ProgressOp { Kind = WeeklySwap, Local = local.Ticks }; // local-only panel state
        }

        public static ProgressOp LookCreditsOp(string key, long price)
        {
            // A null key becomes "" so the operation always serialises with a string field;
            // LookPriceFits still refuses it because "" has no price.
            return new ProgressOp { Kind = LookCredits, A = key ?? "", N = price };
        }

        public static ProgressOp SetCreditsOp(string set, int mask, long price)
        {
            return new ProgressOp { Kind = SetCredits, A = set ?? "", I = mask, N = price };
        }

        public static ProgressOp RankPieceOp(string type)
        {
            return new ProgressOp { Kind = RankPiece, A = type };
        }

        public static ProgressOp DesertOp(string ticket)
        {
            // An empty ticket is sent rather than null.
            return new ProgressOp { Kind = Desert, Ticket = ticket ?? "" };
        }

        public static ProgressOp FeatsOp(string ticket, IEnumerable<string> feats)
        {
            // Feat ids are joined with commas, so an id containing a comma would split into two on
            // the other end. A null list yields an empty string.
            return new ProgressOp { Kind = Feats, Ticket = ticket ?? "", A = string.Join(",", feats ?? Array.Empty<string>()) };
        }
    }
}
