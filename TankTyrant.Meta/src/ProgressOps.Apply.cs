using System;
using TankTyrant.Sim.Match;

namespace TankTyrant.Meta
{
    public static partial class ProgressOps
    {
        /// <summary>Applies one operation to the profile: the client through <see cref="Run"/>, the
        /// server with its own context. Each kind goes through the same method the screens use, so
        /// both sides reach the same profile. False when the operation is refused; a refused
        /// operation leaves the profile as it was.</summary>
        public static bool Apply(PlayerProfile p, ProgressOp op, ProgressContext ctx)
        {
            OwnedTank tank;
            DateTime? local;
            switch (op.Kind)
            {
                case BuyModule:
                {
                    var item = ItemCatalog.Item(op.A);
                    return item != null && (op.F ? Economy.BuyWithTokens(p, item) : Economy.BuyWithCredits(p, item));
                }
                case BuyKit:
                {
                    var gem = ItemCatalog.Gem(op.A);
                    return gem != null && Economy.BuyGem(p, gem);
                }
                case Sell: return Economy.Sell(p, op.N);
                // The pack's looks are granted by the game itself; the profile records the purchase.
                case FounderPack: return Cosmetics.BuyFounderPack(p, Array.Empty<string>());
                case LookCredits:
                    // The claimed price must be the key's own credit price.
                    if (!LookPriceFits(op.A, op.N) || p.OwnedCosmetics.Contains(op.A) || p.Credits < op.N) return false;
                    p.Credits -= op.N;
                    p.OwnedCosmetics.Add(op.A);
                    return true;
                case RankPiece: return Cosmetics.BuyRankPiece(p, op.A, false);
                case SetCredits:
                    // The claim names the missing pieces and their price; a profile that differs
                    // would buy other pieces at another price, so it is refused.
                    return SetPrices.Missing(p, op.A, false) == op.I && SetPrices.PriceOf(op.A, false, op.I) == op.N
                        && SetPrices.Buy(p, op.A, false);
                case Equip: return (tank = TankAt(p, op.I)) != null && Economy.Equip(p, tank, op.N);
                case Unequip:
                    if ((tank = TankAt(p, op.I)) == null || op.J < 0 || op.J >= tank.Equipped.Length) return false;
                    Economy.Unequip(tank, (ItemSlot)op.J);
                    return true;
                case Socket: return Economy.SocketGem(p, op.N, op.I, op.A);
                case DestroyKit: return Economy.DestroyKit(p, op.N, op.I);
                case Reforge: return Economy.Reforge(p, op.N, op.I);
                case UpgradeModule: return Economy.UpgradeItem(p, op.N, op.F);
                case Specialty:
                    return op.I >= 0 && op.I < (int)PrimaryStat.Universal && Economy.BuySpecialty(p, op.N, (PrimaryStat)op.I);
                case TankRank: return (tank = TankAt(p, op.I)) != null && Economy.UpgradeTank(p, tank);
                case BuyTank: return Economy.BuyTank(p, op.A);
                case ChooseClass: return (tank = TankAt(p, op.I)) != null && Economy.ChooseClass(p, tank, op.A);
                case SwitchClass: return (tank = TankAt(p, op.I)) != null && Economy.SwitchClass(p, tank, op.A);
                case Select:
                    if (TankAt(p, op.I) == null) return false;
                    p.SelectedTank = op.I;
                    return true;
                case EasyUpgrade:
                    return op.I >= 0 && op.I < 18 && Economy.EasyUpgrade(p, (ItemSlot)op.I, op.F);
                case ToEasy:
                    Economy.SwitchToEasy(p, op.F);
                    return true;
                case SetEasy:
                    // Turning casual on keeps the beginner rules as they are; off leaves both.
                    if (op.F) Economy.SwitchToEasy(p, p.NoobMode);
                    else p.EasyMode = p.NoobMode = false;
                    return true;
                case ToGamer:
                {
                    var styles = Styles(op.A);
                    return styles != null && (tank = TankAt(p, op.I)) != null && Economy.SwitchToGamer(p, tank, styles);
                }
                case StartNoob:
                    Economy.StartNoob(p);
                    return true;
                case NoobUpgrade: return Economy.NoobUpgrade(p);
                case NoobCatchUp:
                    Economy.NoobCatchUpRank(p);
                    return true;
                case Medal: return Medals.Toggle(p, op.A);
                case Chest:
                    if ((local = LocalOf(op, ctx)) == null) return false;
                    return (op.F ? Chests.OpenWeekly(p, local.Value) : Chests.OpenDaily(p, local.Value)) != null;
                case Streak:
                    // F tells whether the game handed out the day's decoration; without one the
                    // day pays its fallback credits.
                    if ((local = LocalOf(op, ctx)) == null) return false;
                    return LoginStreak.Claim(p, local.Value, null, _ => op.F).HasValue;
                case DayTwo:
                    if ((local = LocalOf(op, ctx)) == null) return false;
                    return Onboarding.ClaimDayTwo(p, local.Value, op.N > 0 ? op.N : (long?)null) > 0;
                case Task: return Onboarding.Report(p, op.A) != null;
                case DailySwap:
                    if ((local = LocalOf(op, ctx)) == null) return false;
                    return DailyMissions.Swap(p, op.I, MatchSettle.Day(local.Value));
                case WeeklySwap:
                    if ((local = LocalOf(op, ctx)) == null) return false;
                    return DailyMissions.SwapWeekly(p, MatchSettle.Day(local.Value));
                case Match:
                {
                    // Only the authority knows the ticket's match; without its facts nothing settles.
                    var facts = ctx.MatchFacts?.Invoke(op);
                    if (facts == null) return false;
                    MatchSettle.Apply(p, facts);
                    return true;
                }
                case Mayhem: return ApplyMayhem(p, op, ctx);
                case Feats:
                    if (ctx.FeatsAllowed == null || !ctx.FeatsAllowed(op)) return false;
                    foreach (string feat in MatchSettle.LimitFeats((op.A ?? "").Split(',')))
                        Medals.AddFeat(p, feat);
                    return true;
                case Desert:
                {
                    var facts = ctx.MatchFacts?.Invoke(op);
                    if (facts == null) return false;
                    RankedRanks.Desert(p, RankedRanks.ModeOf(facts.TrainingGrounds, facts.Ranked));
                    return true;
                }
                case DevMoney:
                    // The server tops up testers only.
                    if (ctx.Server && !ctx.Tester) return false;
                    p.Credits += 100_000;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>A Mayhem finish from its claims, capped before any reward is computed.</summary>
        private static bool ApplyMayhem(PlayerProfile p, ProgressOp op, ProgressContext ctx)
        {
            var c = op.Claims;
            DateTime? local = LocalOf(op, ctx);
            if (c == null || local == null || ctx.MayhemAllowed == null || !ctx.MayhemAllowed(op)) return false;
            if (TankAt(p, c.Tank) != null) p.SelectedTank = c.Tank;
            var me = new TankState
            {
                DamageDealt = Math.Max(0, Math.Min(MayhemMaxDamage, c.Damage)),
                HealingDone = Math.Max(0, Math.Min(MayhemMaxHealing, c.Healing)),
                Alive = c.Alive,
            };
            MatchSettle.ApplyMayhem(p, me, c.Place, c.PaidAs, MatchSettle.LimitSetCredits(c.SetCredit),
                MatchSettle.LimitTitles(c.Titles, MayhemMaxKills, MayhemMaxKills), MatchSettle.LimitFeats(c.Feats),
                local.Value, ctx.UtcNow);
            return true;
        }
    }
}
