/*
 * Draws the shop screen in an immediate-mode Unity GUI pass. DrawShop lays out the tab strip and
 * the optional noob and dev-money buttons, then hands the body rectangle to the page chosen by
 * _tab. Dialogs run through shared fields (_specialtyFor, _specialtyItem, _confirmBuy,
 * _confirmKit, _pendingLook). Page code sets one of these fields, DrawShopWindows shows the
 * matching dialog, and the field is cleared once the dialog is answered. While any of them is set,
 * DrawShop feeds input to the windows first and consumes it, then paints the windows again on
 * Repaint so they sit above the page. The item page filters and sorts the catalog once per filter
 * and loadout key and reuses that cached list on later frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Localization;
using UnityEngine;
using TankTyrant.Meta;
using TankTyrant.Pad;
using TankTyrant.Sim;
using TankTyrant.Sim.Stats;
using TankTyrant.Sim.Tanks;
using TankTyrant.Presentation;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class MetaScreens
    {
        /// <summary>The shop screen: tabs, the active page and any open window on top.</summary>
        public void DrawShop(float w, float h)
        {
            UiMenuArt.Backdrop(w, h, 0.5f, false);

            Header(w, "shop");
            // Modals: any OPEN window claims the whole screen (ONE SwallowAll for them all).
            bool modal = _specialtyFor >= 0 || _confirmBuy.HasValue || _confirmKit != null || _pendingLook != null;
            // Input events go to the windows before any page control sees them; Repaint and Layout
            // are excluded here. Use() then marks mouse, key and scroll events as used, so the
            // page drawn later in this same pass does not react to a click meant for the dialog.
            if (modal && Event.current.type != EventType.Repaint && Event.current.type != EventType.Layout)
            {
                DrawShopWindows(w, h);
                if (Event.current.isMouse || Event.current.isKey || Event.current.type == EventType.ScrollWheel)
                {
                    Event.current.Use();
                }
            }
            // Disabled controls still draw but ignore input, which also greys the page behind an
            // open window.
            GUI.enabled = !modal;
            (int, string)[] tabs = _profile.EasyMode
                ? new[]
                {
                    (9, "noob.sets"),
                    (3, "shop.avatar"),
                    (4, "shop.tanklook")
                }
                : new[]
                {
                    (9, "noob.sets"),
                    (3, "shop.avatar"),
                    (4, "shop.tanklook"),
                    (0, "shop.items"),
                    (1, "shop.gems")
                };
            // Easy mode has no items or gems tab, so a stored _tab of 0 or 1 moves to the sets tab
            // (9) before anything is drawn.
            if (_profile.EasyMode)
            {
                if (_tab == 0 || _tab == 1)
                {
                    _tab = 9;
                }
            }
            // Tabs share what is left after the margins, a 300-unit reserve and the 8-unit gaps,
            // and each is capped at 200. Example: w = 1280 with five tabs gives (1280 − 40 − 300 −
            // 40) / 5 = 180; three easy-mode tabs give 305.3, which is capped to 200.
            float tabW = UnityEngine.Mathf.Min(200f, (w - 40f - 300f - (float)tabs.Length * 8f) / (float)tabs.Length);
            bool kitsLocked = TankTyrant.Meta.Onboarding.IsLocked(_profile, "kits");
            bool shopLocked = TankTyrant.Meta.Onboarding.IsLocked(_profile, "shop");
            // A locked items (0) or kits (1) tab cannot stay selected, so the avatar tab (3) takes
            // over.
            if ((kitsLocked && _tab == 1) || (shopLocked && _tab == 0))
            {
                _tab = 3;
            }
            for (int t = 0; t < tabs.Length; t++)
            {
                // Locked tabs show their real name greyed +
                // what they are — the tooltip is the explanation, not the label.
                UnityEngine.Rect rTab = new UnityEngine.Rect(20f + (float)t * (tabW + 8f), 72f, tabW, 34f);
                // Only tabs 0 and 1 can be locked. The lock narrows GUI.enabled for this one tab
                // and the previous value is restored right after, so an outer modal disable is
                // kept.
                bool locked = (tabs[t].Item1 == 1 && kitsLocked) || (tabs[t].Item1 == 0 && shopLocked);
                bool wasEnabled = GUI.enabled;
                GUI.enabled = wasEnabled && !locked;
                // A tab reads as selected only while neither noob list view is open, because those
                // views replace the page.
                if (NeonGui.Choice(rTab, T(tabs[t].Item2, Array.Empty<object>()), _tab == tabs[t].Item1 && !_noobWishView && !_noobWardrobeView))
                {
                    // Clicking the already active tab does nothing unless a noob view is open, in
                    // which case the view closes. A real switch also resets the page index and,
                    // for the items tab, the level filter.
                    if (_tab != tabs[t].Item1 || _noobWishView || _noobWardrobeView)
                    {
                        _noobWishView = false;
                        _noobWardrobeView = false;
                        _tab = tabs[t].Item1;
                        _page = 0;
                        if (_tab == 0)
                        {
                            _shopTier = DefaultShopTier();
                        }
                    }
                }
                GUI.enabled = wasEnabled;
                if (locked)
                {
                    HoverText.Request(rTab, OnboardingUi.LockedText(_profile, (tabs[t].Item1 == 0) ? "shop" : "kits"));
                }
                else if (tabs[t].Item1 == 1)
                {
                    OnboardingUi.NewDot(rTab, _profile, "kits");
                }
            }
            // The kits visit is recorded with onboarding on every frame the kits tab is shown.
            if (_tab == 1)
            {
                OnboardingUi.Visit(_profile, "kits");
            }
            UiMarks.Mark("shop.tabs", new UnityEngine.Rect(16f, 68f, (float)tabs.Length * (tabW + 8f), 42f));
            // The three noob buttons sit right-aligned on the tab row, except on the items and
            // gems tabs. Afterwards noobButtonW holds their total span including gaps, so the
            // money button can be placed to their left. Example: w = 1280 puts them at x = 1214,
            // 1160 and 1106, a span of 154.
            float noobButtonW = (_tab == 0 || _tab == 1) ? 0f : 46f;
            if (noobButtonW > 0f)
            {
                float nx = w - 20f - noobButtonW;
                NoobOutfitButton(new UnityEngine.Rect(nx, 72f, noobButtonW, 34f));
                nx -= 8f + noobButtonW;
                NoobWishButton(new UnityEngine.Rect(nx, 72f, noobButtonW, 34f));
                nx -= 8f + noobButtonW;
                NoobWardrobeButton(new UnityEngine.Rect(nx, 72f, noobButtonW, 34f));
                noobButtonW = w - 20f - nx;
            }
            // The noob box floats over the page: everything behind goes dead.
            if (_noobOutfitOpen) { GUI.enabled = false; }
            // The money button gets whatever remains right of the tabs and noob buttons, capped at
            // 400, and is hidden below 70. Example: w = 1280 with five 180-wide tabs and the 154
            // span gives 1280 − 40 − 940 − 164 = 136, so it shows the short "+100k" label. On the
            // items tab the span is 0, so the width is 300 and the full label is used.
            float moneyW = UnityEngine.Mathf.Min(400f, w - 40f - (float)tabs.Length * (tabW + 8f) - (noobButtonW > 0f ? noobButtonW + 10f : 0f));
            if (GameSettings.DevMode && moneyW >= 70f)
            {
                UnityEngine.Rect rMoney = new UnityEngine.Rect(w - 20f - ((noobButtonW > 0f) ? (noobButtonW + 10f) : 0f) - moneyW, 72f, moneyW, 34f);
                if (NavGui.Button(rMoney, (moneyW < 260f) ? "+100k" : T("shop.test_money", Array.Empty<object>()), new UnityEngine.GUIStyle(NeonGui.Button)
                {
                    clipping = UnityEngine.TextClipping.Clip
                }))
                {
                    TankTyrant.Meta.ProgressOps.Run(_profile, TankTyrant.Meta.ProgressOp.Of("dev_money"));
                    Changed();
                }
            }
            // The body starts below the header and tab row at y = 116 and ends 16 units above the
            // bottom edge.
            UnityEngine.Rect body = new UnityEngine.Rect(20f, 116f, w - 40f, h - 132f);
            float panelW = 0f;
            // With panelW at 0, inner covers the whole body. A positive width would reserve a
            // right-hand showcase column plus a 14-unit gap.
            UnityEngine.Rect inner = new UnityEngine.Rect(body.x, body.y, body.width - ((panelW > 0f) ? (panelW + 14f) : 0f), body.height);
            if (panelW > 0f)
            {
                DrawShowcasePanel(new UnityEngine.Rect(inner.xMax + 14f, body.y, panelW, body.height));
            }
            // On the non-shop tabs, a noob list view replaces the page and is drawn with the noob
            // outfit box. The early return also skips the GUI.enabled reset, the tooltips,
            // windows, heart and undo button for that frame.
            if (_noobWishView || _noobWardrobeView)
            {
                if (_tab != 0 && _tab != 1)
                {
                    DrawNoobItems(body, false, _noobWishView, _noobWardrobeView);
                    DrawNoobOutfit(body);
                    return;
                }
            }
            // The items and gems pages get the inner rectangle, while the noob pages get the full
            // body. DrawNoobItems receives true only for tab 4, whose label key is the tank look.
            switch (_tab)
            {
                case 0:
                    DrawItemShop(inner);
                    break;
                case 1:
                    DrawGemShop(inner);
                    break;
                case 3:
                case 4:
                    DrawNoobItems(body, _tab == 4, false, false);
                    break;
                case 9:
                    DrawNoobShop(body);
                    break;
                default:
                    // Any other tab falls back to the items.
                    _tab = 0;
                    DrawItemShop(inner);
                    break;
            }
            // The noob outfit box is drawn after the page so it layers on top of any noob page.
            if (_tab != 0 && _tab != 1)
            {
                DrawNoobOutfit(body);
            }
            // Re-enabling here lets the overlays below respond even when a modal or the outfit box
            // disabled the page.
            GUI.enabled = true;
            // Tooltips queued by the page appear only when no window is open.
            if (!modal)
            {
                ItemTooltip.DrawPending(w, h);
                HoverText.DrawPending(w, h);
            }
            // With a window open, its input was already handled at the top, so this Repaint pass
            // paints the windows last to cover the page. Without a window, this is their only
            // call, and each one returns at once when its field is unset.
            if (!modal || Event.current.type == EventType.Repaint)
            {
                DrawShopWindows(w, h);
            }
            DrawHeart(w, h);
            // The undo control is hidden while any window is open.
            if (!modal) { DrawUndoBuy(w, h); }
        }

        /// <summary>The floating windows (buy/specialty/etc).</summary>
        private void DrawShopWindows(float w, float h)
        {
            DrawSpecialtyPicker(w, h);
            // Each window follows the same contract. ConfirmDialog returns 0 while unanswered and
            // 1 on confirm. Any nonzero answer closes the window, but only 1 buys.
            if (_pendingLook != null)
            {
                TankTyrant.Presentation.Game.MetaScreens.PendingLook look = _pendingLook;
                string price = look.Price;
                // The real-money note is added only when the look costs Tyrium and the profile is
                // in noob mode.
                int pick = ConfirmDialog(w, h, look.Picture, T("shop.buy_confirm", new object[]
                {
                    "<b>" + look.Name + "</b>",
                    price
                }), T("shop.buy", Array.Empty<object>()), true, (look.Tyrium > 0L && _profile.NoobMode) ? RealMoneyNote() : null, null);
                // Buy() is called only on confirm. The After callback and Changed() run only when
                // Buy() reports success, while the window closes either way.
                if (pick == 1 && look.Buy())
                {
                    if (look.After != null)
                    {
                        look.After();
                    }
                    Changed();
                }
                if (pick != 0)
                {
                    _pendingLook = null;
                }
            }
            if (_confirmBuy != null)
            {
                // The queued tuple holds an item id and whether to pay with tokens. An id the
                // catalog no longer resolves just closes the window without a dialog.
                ItemDefinition confirmItem = ItemCatalog.Item(_confirmBuy.Value.Item1);
                if (confirmItem == null)
                {
                    _confirmBuy = null;
                }
                else
                {
                    bool withTokens = _confirmBuy.Value.Item2;
                    // The token price is shown with the item level's name, and the credit price
                    // with thousands separators.
                    string price = withTokens
                        ? T("shop.price_tokens", new object[]
                        {
                            Economy.TokenPrice(confirmItem),
                            T(ItemLevels.NameKeys[confirmItem.Level], Array.Empty<object>())
                        })
                        : T("shop.price_credits", new object[]
                        {
                            Economy.CreditPrice(confirmItem).ToString("N0")
                        });
                    int pick = ConfirmDialog(w, h, delegate (Rect icon)
                    {
                        ItemIcon.Draw(icon, confirmItem);
                    }, T("shop.buy_confirm", new object[]
                        {
                        StatFormat.ItemName(confirmItem),
                        price
                        }), T("shop.buy", Array.Empty<object>()), true, null, null);
                    if (pick == 1)
                    {
                        // The onboarding step is reported only when the purchase op succeeds, but
                        // Changed() runs on every confirm.
                        if (ProgressOps.Run(_profile, ProgressOps.BuyModuleOp(confirmItem.Id, withTokens)))
                        {
                            OnboardingUi.Report(_profile, "buy_module");
                        }
                        Changed();
                    }
                    if (pick != 0)
                    {
                        _confirmBuy = null;
                    }
                }
            }
            if (_confirmKit != null)
            {
                // Same flow as the module purchase, keyed by the gem id in _confirmKit and always
                // paid in credits.
                GemDefinition confirmGem = ItemCatalog.Gem(_confirmKit);
                if (confirmGem == null)
                {
                    _confirmKit = null;
                }
                else
                {
                    int pick = ConfirmDialog(w, h, delegate (Rect icon)
                    {
                        MetaScreens.KitBadge(icon, confirmGem);
                    }, T("shop.buy_confirm", new object[]
                        {
                        "<b>" + T("stat." + confirmGem.Stat.ToString(), Array.Empty<object>()) + "</b>",
                        T("shop.price_credits", new object[]
                        {
                            Economy.GemPrice(confirmGem).ToString("N0")
                        })
                        }), T("shop.buy", Array.Empty<object>()), true, null, null);
                    if (pick == 1)
                    {
                        if (ProgressOps.Run(_profile, ProgressOps.BuyKitOp(confirmGem.Id)))
                        {
                            OnboardingUi.Report(_profile, "buy_kit");
                        }
                        Changed();
                    }
                    if (pick != 0)
                    {
                        _confirmKit = null;
                    }
                }
            }
        }

        /// <summary>The kit's colour: the anti-air kit warm, the reflect-dome kit blue, anything else white.</summary>
        internal static Color KitColor(GemDefinition gem)
        {
            if (gem == null)
            {
                return Color.white;
            }
            if (gem.Stat == StatId.ReflectDome)
            {
                // Reflect dome is blue and anti-air warm; other stats and a null kit are white.
                return new Color(0.45f, 0.85f, 1f);
            }
            if (gem.Stat == StatId.AntiAir)
            {
                return new Color(1f, 0.8f, 0.2f);
            }
            return Color.white;
        }

        /// <summary>Generic kit button icon for modal buttons: flat and readable at any size.</summary>
        private static void KitBadge(UnityEngine.Rect r, GemDefinition gem)
        {
            // The badge fills with the kit colour at a quarter strength, frames it 3 units thick,
            // and puts a full-colour centre square 40% of the rectangle's size.
            Color c = KitColor(gem);
            NeonGui.Fill(r, new Color(c.r * 0.25f, c.g * 0.25f, c.b * 0.25f, 1f));
            NeonGui.Frame(r, c, 3f);
            NeonGui.Fill(new UnityEngine.Rect(r.center.x - r.width * 0.20f, r.center.y - r.height * 0.20f, r.width * 0.40f, r.height * 0.40f), c);
        }

        /// <summary>Specialty picker: pick an item, confirm (100k credits), then the specialty is baked into it.</summary>
        private void DrawSpecialtyPicker(float w, float h)
        {
            // _specialtyFor holds the PrimaryStat to bake in, stored as an int.
            if (_specialtyFor < 0)
            {
                return;
            }
            PrimaryStat tag = (PrimaryStat)_specialtyFor;
            string tagName = T("stat." + tag.ToString(), Array.Empty<object>());
            // Dims the whole screen behind the picker.
            NeonGui.Fill(new UnityEngine.Rect(0f, 0f, w, h), new Color(0f, 0f, 0f, 0.6f));
            // Both steps of the picker share this method. If _specialtyItem holds a uid that still
            // resolves to a catalog item, the confirm card is drawn; otherwise the item list is
            // drawn.
            ItemInstance chosenForSpec = ((_specialtyItem != 0L) ? _profile.Find(_specialtyItem) : null);
            ItemDefinition chosenDef = ((chosenForSpec != null) ? ItemCatalog.Item(chosenForSpec.DefinitionId) : null);
            if (chosenDef != null)
            {
                UnityEngine.Rect cr = new UnityEngine.Rect(w / 2f - 300f, h / 2f - 100f, 600f, 200f);
                NeonGui.Fill(cr, new Color(0.05f, 0.05f, 0.12f, 0.98f));
                NeonGui.Frame(cr, Palette.Gold, 3f);
                TextFit.Label(new UnityEngine.Rect(cr.x + 20f, cr.y + 16f, cr.width - 40f, 110f), T("kit.specialty_confirm", new object[]
                {
                            StatFormat.ItemName(chosenDef),
                            "<color=#FFB347>" + tagName + "</color>",
                            100000L.ToString("N0")
                }), new UnityEngine.GUIStyle(NeonGui.Label)
                {
                    wordWrap = true,
                    fontSize = 17
                });
                // Below 100,000 credits the hold button is drawn disabled and cannot fire. The
                // same cost appears as a literal both here and in the message text above.
                GUI.enabled = _profile.Credits >= 100000L;
                if (HoldConfirm.Button(new UnityEngine.Rect(cr.x + 20f, cr.yMax - 54f, 260f, 38f), T("garage.yes_plain", Array.Empty<object>()), NeonGui.Button, null))
                {
                    // After the op runs, the picker closes completely and both fields reset.
                    ProgressOps.Run(_profile, ProgressOps.SpecialtyOp(chosenForSpec.Uid, tag));
                    _specialtyFor = -1;
                    _specialtyItem = 0L;
                    Changed();
                }
                GUI.enabled = true;
                // "No" only drops the chosen item, so the next frame shows the list again while
                // the picker stays open.
                if (NavGui.Button(new UnityEngine.Rect(cr.xMax - 280f, cr.yMax - 54f, 260f, 38f), T("garage.no", Array.Empty<object>()), NeonGui.Button))
                {
                    _specialtyItem = 0L;
                }
                return;
            }
            UnityEngine.Rect r = new UnityEngine.Rect(w / 2f - 360f, h / 2f - 260f, 720f, 520f);
            NeonGui.Fill(r, new Color(0.05f, 0.05f, 0.12f, 0.98f));
            NeonGui.Frame(r, Palette.Gold, 3f);
            TextFit.Label(new UnityEngine.Rect(r.x + 20f, r.y + 14f, r.width - 40f, 26f), "<b>" + T("kit.specialty_pick", new object[]
            {
                        "<color=#FFB347>" + tagName + "</color>"
            }) + "</b>", new UnityEngine.GUIStyle(NeonGui.Label)
            {
                fontSize = 18
            });
            // Candidates are inventory items that Economy.CanTakeSpecialty accepts. Equipped items
            // come first, then higher levels, then slot order.
            List<(ItemInstance Inst, ItemDefinition Def)> pool = ((IEnumerable<(ItemInstance, ItemDefinition)>)(from i in _profile.Inventory
                                                                                                                select (Inst: i, Def: ItemCatalog.Item(i.DefinitionId)) into x
                                                                                                                where Economy.CanTakeSpecialty(x.Def, x.Inst)
                                                                                                                orderby Economy.IsEquipped(_profile, x.Inst.Uid) descending, x.Def.Level descending, x.Def.Slot
                                                                                                                select x)).ToList();
            UnityEngine.Rect list = new UnityEngine.Rect(r.x + 12f, r.y + 50f, r.width - 24f, r.height - 110f);
            // An empty pool shows a message. The scroll view below still opens with zero-height
            // content, so Begin and End stay paired.
            if (pool.Count == 0)
            {
                TextFit.Label(list, T("kit.specialty_none", Array.Empty<object>()), new UnityEngine.GUIStyle(NeonGui.Label)
                {
                    wordWrap = true,
                    alignment = TextAnchor.MiddleCenter
                });
            }
            // Content height is 48 per row. Rows are 44 tall, which leaves a 4-unit gap, and 18
            // units stay free for the scrollbar.
            _specialtyScroll = UiKit.BeginScroll(list, _specialtyScroll, new UnityEngine.Rect(0f, 0f, list.width - 18f, (float)pool.Count * 48f), false, false, null, null);
            for (int si = 0; si < pool.Count; si++)
            {
                (ItemInstance, ItemDefinition) item = pool[si];
                ItemInstance inst = item.Item1;
                ItemDefinition def = item.Item2;
                UnityEngine.Rect row = new UnityEngine.Rect(0f, (float)si * 48f, list.width - 18f, 44f);
                // Alternating row shading, 4% and 7% white.
                NeonGui.Fill(row, new Color(1f, 1f, 1f, (si % 2 == 0) ? 0.04f : 0.07f));
                ItemIcon.DrawSlot(new UnityEngine.Rect(row.x + 4f, row.y + 3f, 38f, 38f), def.Slot, false, def.Level);
                string eq = Economy.IsEquipped(_profile, inst.Uid) ? ("  <color=" + Palette.Good("#7CFF8C") + ">● " + T("tip.equipped", Array.Empty<object>()) + "</color>") : "";
                TextFit.Label(new UnityEngine.Rect(row.x + 50f, row.y, row.width - 60f, row.height), StatFormat.ItemName(def) + eq, new UnityEngine.GUIStyle(NeonGui.Label)
                {
                    fontSize = 15
                });
                // An invisible button over the whole row selects the item. The confirm card
                // appears from the next frame, because the uid is read at the top of this method.
                if (NavGui.Button(row, UnityEngine.GUIContent.none, UnityEngine.GUIStyle.none))
                {
                    _specialtyItem = inst.Uid;
                }
            }
            GUI.EndScrollView();
            // Back closes the whole picker.
            if (NavGui.Button(new UnityEngine.Rect(r.center.x - 110f, r.yMax - 50f, 220f, 36f), T("menu.back", Array.Empty<object>()), NeonGui.Button))
            {
                _specialtyFor = -1;
            }
        }

        /// <summary>Side nav layout: the section buttons live in a LEFT sidebar and everything else moves right.</summary>
        private UnityEngine.Rect ShopSidebar(UnityEngine.Rect area, out UnityEngine.Rect side)
        {
            // The sidebar is a fixed ShopSideW-wide strip on the left edge. The returned rectangle
            // is the rest of the area after a 12-unit gap.
            side = new UnityEngine.Rect(area.x, area.y, ShopSideW, area.height);
            UiKit.Draw(side, "panel", null);
            return new UnityEngine.Rect(side.xMax + 12f, area.y, area.width - ShopSideW - 12f, area.height);
        }

        /// <summary>
        /// Draws a bold 20-tall heading and returns the y for the next line, 22 lower, so callers
        /// can chain headings and rows down the sidebar.
        /// </summary>
        private static float SideHead(UnityEngine.Rect side, float y, string text)
        {
            TextFit.Label(new UnityEngine.Rect(side.x + 10f, y, side.width - 20f, 20f), "<b>" + text + "</b>", NeonGui.Small);
            return y + 22f;
        }

        /// <summary>
        /// Three equal-width choosers filter by slot, level and style. The filtered, sorted catalog
        /// is rebuilt only when the key made from those filters and the current tank's loadout
        /// changes, and is then drawn as a grid.
        /// </summary>
        private void DrawItemShop(UnityEngine.Rect area)
        {
            OwnedTank own = _profile.Current;
            // This is null when the tank's role has no primary stat. In that case every item
            // counts as matching in the sort below.
            PrimaryStat? myPrimary = PrimaryOfRole(TankCatalog.Get(own.TankId).Role);
            float fw = (area.width - 20f) / 3f;
            // The slot filter runs from -1 (all) to the last index, so it assumes ItemSlot values
            // are 0..n-1 because the index is cast back to the enum.
            int slotN = Enum.GetValues(typeof(ItemSlot)).Length;
            _shopSlot = Chooser(new UnityEngine.Rect(area.x, area.y, fw, 30f), T("shop.filter_module", Array.Empty<object>()), _shopSlot, -1, slotN - 1, delegate (int v)
            {
                return (v < 0) ? T("shop.kind.all", Array.Empty<object>()) : T("slot." + ((ItemSlot)v).ToString(), Array.Empty<object>());
            });
            // Level 0 means all levels, and 1 to 8 select a single level.
            _shopTier = Chooser(new UnityEngine.Rect(area.x + fw + 10f, area.y, fw, 30f), T("shop.filter_level", Array.Empty<object>()), _shopTier, 0, 8, delegate (int v)
            {
                return (v == 0) ? T("shop.kind.all", Array.Empty<object>()) : ("<color=" + StatFormat.LevelColor(v) + ">" + T(ItemLevels.NameKeys[v], Array.Empty<object>()) + "</color>");
            });
            UnityEngine.Rect rStyle = new UnityEngine.Rect(area.x + fw * 2f + 20f, area.y, fw, 30f);
            int lastStyle = _shopStyle;
            _shopStyle = Chooser(rStyle, T("shop.stream", Array.Empty<object>()), _shopStyle, -1, ItemCatalog.Streams.Length - 1, delegate (int v)
            {
                return (v < 0) ? T("shop.kind.all", Array.Empty<object>()) : T("stream." + ItemCatalog.Streams[v].ToString(), Array.Empty<object>());
            });
            UiMarks.Mark("shop.style", rStyle);
            // Stepping to a specific style reports the onboarding style step, but wrapping back to
            // "all" does not.
            if (_shopStyle != lastStyle && _shopStyle >= 0)
            {
                OnboardingUi.Visit(_profile, "styles");
                OnboardingUi.Report(_profile, "pick_style");
            }
            bool setsLocked = TankTyrant.Meta.Onboarding.IsLocked(_profile, "sets");
            // The key covers every input the query reads. That includes the equipped uids, because
            // UpgradeGain compares against them, and the sets lock. Any change refilters the
            // catalog and scrolls the grid back to the top.
            string key = string.Format("{0}|{1}|{2}|{3}|{4}|{5}", new object[]
            {
                        _shopSlot,
                        _shopTier,
                        _shopStyle,
                        own.TankId,
                        string.Join<long>(",", own.Equipped),
                        setsLocked
            });
            if (key != _cacheKey)
            {
                _cacheKey = key;
                _gridScroll = UnityEngine.Vector2.zero;
                // The default style is used only when _shopStyle is negative, and the filter
                // ignores it in that case.
                TankTyrant.Meta.Stream style = ((_shopStyle >= 0) ? ItemCatalog.Streams[_shopStyle] : default(TankTyrant.Meta.Stream));
                // Set pieces are hidden while sets are locked. Items matching the tank's primary
                // stat or Universal sort first, and all items do when the role has no primary; then
                // by biggest upgrade gain, then by cheapest.
                var query = from i in ItemCatalog.Items
                            where (_shopSlot < 0 || (int)i.Slot == _shopSlot) && (_shopTier == 0 || i.Level == _shopTier) && (_shopStyle < 0 || i.Stream == style) && (!setsLocked || i.Kind != ItemKind.SetPiece)
                            orderby !myPrimary.HasValue || i.Primary == myPrimary.Value || i.Primary == PrimaryStat.Universal descending, UpgradeGain(i) descending, Economy.CreditPrice(i)
                            select i;
                _cache = query.ToList<ItemDefinition>();
            }
            float y0 = area.y + 40f;
            // While sets are locked, a notice with the required and remaining match counts pushes
            // the grid down 24 units.
            if (setsLocked)
            {
                TextFit.Label(new UnityEngine.Rect(area.x, y0, area.width, 20f), "<color=#AAB>" + T("onboarding.sets_locked", new object[]
                {
                            TankTyrant.Meta.Onboarding.Step("sets").Matches,
                            TankTyrant.Meta.Onboarding.MatchesToGo(_profile, "sets")
                }) + "</color>", new UnityEngine.GUIStyle(NeonGui.Small)
                {
                    fontSize = 13,
                    richText = true
                });
                y0 += 24f;
            }
            UnityEngine.Rect list = new UnityEngine.Rect(area.x, y0, area.width, area.yMax - y0);
            // Your tank's multiplier turns the level numbers into what THIS build gains.
            DrawItemGrid(list, _cache, LoadoutCalculator.TankMultiplier(_profile.Current.Level));
        }

        /// <summary>A left/right chooser that wraps around.</summary>
        private int Chooser(UnityEngine.Rect r, string label, int value, int min, int max, System.Func<int, string> text)
        {
            NeonGui.Fill(r, new Color(1f, 1f, 1f, 0.05f));
            // The frame is highlighted whenever the value is off its minimum, which for these
            // filters is the "all" setting.
            NeonGui.Frame(r, (value != min) ? UiKit.Highlight : new Color(1f, 1f, 1f, 0.15f), 1f);
            float labelW = UnityEngine.Mathf.Min(90f, r.width * 0.32f);
            TextFit.Fit(new UnityEngine.Rect(r.x + 8f, r.y, labelW, r.height), label, new UnityEngine.GUIStyle(NeonGui.Small)
            {
                wordWrap = false,
                fontSize = 12
            }, 0);
            // The value wraps at both ends. With min -1 and max 4, ◀ at -1 gives 4 and ▶ at 4
            // gives -1.
            if (NavGui.Button(new UnityEngine.Rect(r.x + labelW + 8f, r.y + 2f, 26f, r.height - 4f), "◀", MetaScreens.SmallButton))
            {
                value = ((value <= min) ? max : (value - 1));
            }
            if (NavGui.Button(new UnityEngine.Rect(r.xMax - 30f, r.y + 2f, 26f, r.height - 4f), "▶", MetaScreens.SmallButton))
            {
                value = ((value >= max) ? min : (value + 1));
            }
            // The value between the arrows; the text may carry its own colour.
            TextFit.Label(new UnityEngine.Rect(r.x + labelW + 36f, r.y, r.width - labelW - 70f, r.height), text(value), new UnityEngine.GUIStyle(NeonGui.Label)
            {
                fontSize = 14,
                alignment = TextAnchor.MiddleCenter,
                clipping = UnityEngine.TextClipping.Clip
            });
            // Returns the possibly changed value. Callers store it back, because the state lives
            // in their fields.
            return value;
        }

        private static PrimaryStat? PrimaryOfRole(TankRole role)
        {
            return Economy.PrimaryOfRole(role);
        }

        /// <summary>An item's specialty NAME (“DMG”, “HP”…) for this slot, coloured.</summary>
        internal static string SpecialtyText(ItemDefinition item, ItemInstance instance)
        {
            PrimaryStat p = item.PrimaryWith(instance);
            // Universal has no specialty and yields an empty string, so callers can append it
            // unconditionally.
            return (p == PrimaryStat.Universal) ? "" : ("<color=#FFB347>" + GameText.Get("tip.specialty", new object[]
            {
            GameText.Get("stat." + p.ToString(), Array.Empty<object>())
            }) + "</color>");
        }

        /// <summary>Score gain vs WHAT YOU REALLY HAVE in the slot — with your kits on both sides.</summary>
        private int UpgradeGain(ItemDefinition item)
        {
            // The current tank's Equipped array is indexed by slot. A uid that Find cannot resolve
            // counts as an empty slot with score 0, so the gain is then the candidate's full
            // score.
            ItemInstance currentInst = _profile.Find(_profile.Current.Equipped[(int)item.Slot]);
            int cur = ((currentInst != null) ? ItemLevels.Score(LoadoutCalculator.ItemPowerWithKits(currentInst)) : 0);
            // The equipped item is scored with its kits, while the candidate uses the bare power
            // of its level. Example: an equipped score of 30 and a candidate score of 45 give 15.
            // A weaker candidate goes negative and sorts later.
            return ItemLevels.Score(ItemLevels.BarePower(item.Level)) - cur;
        }
    }
}
