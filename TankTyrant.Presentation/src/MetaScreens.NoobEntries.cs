/*
 * Draws a modal rank-set popup and runs the shop side of the cosmetic screen: it lists entries,
 * reports whether they are owned, worn or held, and buys, wears and takes off pieces. NoobEntries
 * builds LookEntry lists per tab and category. NoobOwns, NoobWorn and NoobHeld read state from
 * those entries. NoobBuy, NoobWear, NoobTakeOff, BuySet and BuyRankSet change _profile and then
 * call Changed(). Purchase failures are reported through the shared _noobShopMessage, and
 * _noobTyriumTab picks between Tyrium and credit prices. Fx previews are animated from
 * Time.unscaledTime, so they keep moving even when game time is scaled.
 */
using System.Linq;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class MetaScreens
    {
        /// <summary>
        /// Draws only while _rankSetPopup holds the list of piece types; setting it to null closes
        /// the popup. GUI.enabled is forced on for the popup and put back on both exit paths.
        /// </summary>
        void DrawRankSetPopup(Rect area)
        {
            var items = _rankSetPopup;
            if (items == null) return;
            // Saved here so the close branch and the end of the method can both restore the
            // caller's enabled state.
            bool en = GUI.enabled;
            GUI.enabled = true;   // a modal popup still works over a TIER_LOCKED tile
            NeonGui.Fill(area, new Color(0.03f, 0.02f, 0.05f, 0.7f));
            float panelW = 860f, panelH = 560f;
            // Centres the fixed 860×560 panel in the area. For example, an area centred at (960,
            // 540) gives a box starting at x 530, y 260.
            var box = new Rect(area.center.x - panelW * 0.5f, area.center.y - panelH * 0.5f, panelW, panelH);
            UiKit.Draw(box, "panel");
            // The title key follows the current tab, and the shared rank_set text is passed in as
            // its argument.
            UiKit.Text(new Rect(box.x + 20f, box.y + 14f, box.width - 80f, 34f),
                T(_noobTyriumTab ? "noob.set_premium" : "noob.set_basic", T("noob.rank_set")),
                26, TextAnchor.MiddleLeft, UiKit.Gold, 1.5f);
            // Closes on the × button or on Escape. Escape is ignored while VideoPreview.Open is
            // true.
            if (UiKit.Button(new Rect(box.xMax - 50f, box.y + 12f, 38f, 34f), "×", UiKit.Kind.Plate, null, 18)
                || (UnityEngine.Event.current.type == EventType.KeyDown
                    && UnityEngine.Event.current.keyCode == KeyCode.Escape && !VideoPreview.Open))
            {
                _rankSetPopup = null;
                GUI.enabled = en;
                return;
            }
            var profile = _profile;
            // The preview starts at the profile's shown mode and rank. Once the player picks a
            // swatch or moves the slider, the "__noob" entry of _rankPreview keeps that choice
            // from frame to frame; it is written back further down.
            TankTyrant.Meta.RankMode mode = TankTyrant.Meta.RankedRanks.ShownMode(profile);
            int value = TankTyrant.Meta.RankedRanks.ShownRank(profile);
            var p = _rankPreview.TryGetValue("__noob", out var pv) ? pv : (mode: (int)mode, value);
            // The look is built in layers: the body's defaults first, then the player's own pieces
            // in free slots, then the previewed rank pieces on top.
            var look = TankTyrant.Meta.AvatarLook.Default(profile.Avatar.Body);
            foreach (var c in profile.Avatar.Chibi)
                if (TankTyrant.Meta.AvatarLook.IsFreeSlot(c.Slot)) look.Set(c.Slot, c.Item, c.Color);
            foreach (var (s, piece) in RankSets.AvatarPieces)
            {
                // The catalog id is the part of the key after the first '/': a key "a/b" looks up
                // "b". A key with no slash is used whole, because IndexOf returns -1.
                var key = RankSets.PreviewKey(piece, p.mode, p.value);
                if (key == null) continue;
                var it = ChibiCatalog.Get(s, key[(key.IndexOf('/') + 1)..]);
                if (it != null) look.Set(it.slot, it.id, it.defaultColor);
            }
            // --- LEFT: the chibi showcase + the per-level live preview ---
            var model = new Rect(box.x + 20f, box.y + NavHeight, 330f, box.height - 80f);
            UiKit.Inset(model);
            ChibiPainter.Draw(new Rect(model.x + 20f, model.y + 10f, model.width - 40f, model.height - 20f),
                look, false, true);
            // --- RIGHT: the mode swatches, the rank slider + the description ---
            float rx = model.xMax + 24f, rw = box.xMax - 24f - rx;
            UiKit.Text(new Rect(rx, model.y, rw, 22f), T("rankset.hint"), 14, TextAnchor.MiddleLeft, UiKit.Muted, 0f, UiKit.Body);
            // One 30-pixel swatch per preview colour, spaced 40 pixels apart. Clicking a swatch
            // changes only the mode and keeps the previewed rank.
            for (int s = 0; s < RankSets.PreviewColors.Length; s++)
            {
                var cell = new Rect(rx + s * 40f, model.y + 30f, 30f, 30f);
                NeonGui.Fill(cell, RankSets.PreviewColors[s]);
                NeonGui.Frame(cell, p.mode == s ? Color.white : new Color(0, 0, 0, 0.6f), p.mode == s ? 3f : 1f);
                HoverText.Request(cell, RankSets.PreviewModeName(s));
                if (NavGui.Button(cell, GUIContent.none, GUIStyle.none))
                    p = (s, p.value);
            }
            // The slider replaces only the rank value and keeps the chosen mode.
            p = (p.mode, RankSlider(new Rect(rx, model.y + 80f, rw, 18f), p.value));
            UiKit.Text(new Rect(rx, model.y + 102f, rw, 24f),
                RankSets.PreviewRankName(p.mode, p.value), 18, TextAnchor.MiddleLeft, UiKit.Gold, 1f);
            _rankPreview["__noob"] = p;
            // The pieces' own names as a checklist (✔ = already yours), scaled down with
            // the piece count so the buy/wear button always fits.
            float rowH = Mathf.Clamp((box.yMax - 80f - 10f - 38f - (model.y + 144f)) / Mathf.Max(1, items.Count), 20f, 30f);
            for (int i = 0; i < items.Count; i++)
            {
                bool owned = TankTyrant.Meta.Cosmetics.OwnsRankPiece(profile, items[i]);
                // Rows shorter than 26 pixels switch to the smaller 14-point font.
                UiKit.Text(new Rect(rx, model.y + 144f + i * rowH, rw, rowH - 2f),
                    (owned ? $"<color={Palette.Good("#7CFF8C")}>✔</color> " : "• ")
                        + T("rankset.piece." + items[i]),
                    rowH < 26f ? 14 : 16, TextAnchor.MiddleLeft, Color.white, 0f, UiKit.Body);
            }
            // Sits just below the last row. It names the player's real rank (value), not the
            // previewed one.
            TextFit.Label(new Rect(rx, model.y + 148f + items.Count * rowH, rw, 38f),
                T("noob.rank_set_text", items.Count, GameText.Get(TankTyrant.Meta.RankedRanks.NameKey(value))),
                new UnityEngine.GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 13 });
            if (_noobShopMessage != null)
                UiKit.Text(new Rect(rx, box.yMax - 112f, rw, 22f), _noobShopMessage, 15, TextAnchor.MiddleLeft, UiKit.Gold, 0f, UiKit.Body);
            var buyRect = new Rect(rx, box.yMax - 80f, rw, SlotRowH);
            // When every piece is owned the button wears the set instead of buying it. Wearing
            // uses the real mode and rank through KeyOf, not the preview.
            if (items.All(t => TankTyrant.Meta.Cosmetics.OwnsRankPiece(profile, t)))
            {
                if (UiKit.Button(buyRect, T("noob.wear_set"), UiKit.Kind.Plate, null, 18))
                {
                    foreach (var (s, piece) in RankSets.AvatarPieces)
                    {
                        var key = RankSets.KeyOf(piece, mode, value);
                        if (key == null) continue;
                        var it = ChibiCatalog.Get(s, key[(key.IndexOf('/') + 1)..]);
                        if (it != null) profile.Avatar.Set(it.slot, it.id, it.defaultColor);
                    }
                    Changed();
                }
            }
            else
            {
                var missing = items.Where(t => !TankTyrant.Meta.Cosmetics.OwnsRankPiece(profile, t)).ToList();
                // On the Tyrium tab the whole set has one price taken from the profile. With
                // credits the price is the sum of CreditPrice over the missing pieces only; two
                // missing pieces listed at 100 and 200 cost CreditPrice(100) + CreditPrice(200).
                long price = _noobTyriumTab
                    ? TankTyrant.Meta.Cosmetics.RankSetTyriumFor(profile)
                    : missing.Sum(t => TankTyrant.Meta.Cosmetics.CreditPrice(TankTyrant.Meta.Cosmetics.RankPiecePrices[t].Price));
                if (NoobBuyButton(buyRect, price, _noobTyriumTab, size: 18))
                    BuyRankSet(items);
            }
            // Restores the enabled state saved at the top.
            GUI.enabled = en;
        }

        /// <summary>Buys the rank set: piece by piece with credits, or as a whole with
        /// Tyrium on the Tyrium tab.</summary>
        void BuyRankSet(System.Collections.Generic.List<string> types, bool confirmed = false)
        {
            // The Tyrium tab pays for the whole set in one call. If that fails, the message is
            // set, the Tyrium popup is opened, and nothing is granted.
            if (_noobTyriumTab)
            {
                if (!TankTyrant.Meta.Cosmetics.BuyRankSetWithTyrium(_profile))
                {
                    _noobShopMessage = T("noob.set_short_tyrium");
                    TyriumPopupOpen = true;   // open the tyrium popup instead
                    return;
                }
                RankSets.Grant(_profile);
                Changed();
                return;
            }
            // The credit path buys each unowned piece in list order and stops at the first
            // purchase that fails. Pieces bought before the failure stay bought, the set is
            // granted only if every purchase succeeded, and Changed() runs in either case.
            bool paid = true;
            foreach (var t in types)
                if (!TankTyrant.Meta.Cosmetics.OwnsRankPiece(_profile, t)
                    && !TankTyrant.Meta.Cosmetics.BuyRankPiece(_profile, t, _noobTyriumTab))
                {
                    paid = false;
                    _noobShopMessage = T(_noobTyriumTab ? "noob.set_short_tyrium" : "noob.set_short_credits"); if (!_noobTyriumTab) break; TyriumPopupOpen = true; break;
                }
            if (paid)
                RankSets.Grant(_profile);
            Changed();
        }

        /// <summary>Buys a chibi set with credits or Tyrium and puts it on.  Paying with
        /// Tyrium while credit-buyable pieces are still unowned asks for confirmation
        /// first.</summary>
        void BuySet(ChibiSets.Set set, System.Collections.Generic.List<SetPiece> pieces, bool tyrium, bool confirmed = false)
        {
            // A Tyrium purchase that is not confirmed, while some credit-rarity pieces of the set
            // are still unowned, only stores the set and pieces in _premiumAsk and returns. Only a
            // call with confirmed true gets past this check.
            if (tyrium && !confirmed)
            {
                var premium = PiecesOf(set).Where(x => TankTyrant.Meta.Cosmetics.ForCredits(x.Rarity));
                if (premium.Any(x => !OwnsPiece(x)))
                {
                    _premiumAsk = (set, pieces);
                    return;
                }
            }
            // Affordability is checked before buying. For Tyrium, Units is compared against the
            // price times 10,000, so a price of 3 needs 30,000 units. For credits the balance is
            // compared directly.
            var price = SetPrice(set, tyrium);
            if (tyrium
                ? TankTyrant.Meta.Tyrium.Units(_profile) < price * 10_000L
                : _profile.Credits < price)
            {
                _noobShopMessage = T(tyrium ? "noob.set_short_tyrium" : "noob.set_short_credits");
                if (tyrium)
                    TyriumPopupOpen = true;  // the player can fix it on the spot
                return;
            }
            // If SetPrices.Buy refuses, the method returns without wearing anything and without
            // setting a message.
            if (!TankTyrant.Meta.SetPrices.Buy(_profile, set.id, tyrium)) return;
            // After a successful purchase the set is put on, a sound plays and the set's name is
            // shown.
            WearSet(pieces);
            GameAudio.Play("charm_rinkel", 0.7f);
            _noobShopMessage = T("noob.set_bought", ChibiSets.Name(set));
        }

        /// <summary>Puts a set on: chibi pieces into their slots, the flag, sticker and
        /// div onto the tank (flag and sticker into the first spot).</summary>
        void WearSet(System.Collections.Generic.List<SetPiece> pieces)
        {
            // The flag and sticker arrays are created here if missing (3 and 2 places), so the
            // writes to index 0 cannot hit a null array. Pieces the player does not own are
            // skipped.
            var tank = _profile.Current;
            tank.Flags ??= new string[3];
            tank.Stickers ??= new string[2];
            foreach (var p in pieces)
            {
                if (!OwnsPiece(p)) continue;
                if (p.Slot == "vlag") tank.Flags[0] = p.Id;
                else if (p.Slot == "sticker") tank.Stickers[0] = p.Id;
                else if (p.Slot == "div")
                {
                    // A div is a pet only when FindDiv finds it and marks it IsPet. An unknown id
                    // goes to Deck.
                    if (BrulArt.FindDiv(p.Id)?.IsPet == true) tank.Pet = p.Id;
                    else tank.Deck = p.Id;
                }
                else _profile.Avatar.Set(p.Slot, p.Id, p.Color);
            }
            Changed();
        }

        /// <summary>
        /// Visible look kinds in order. The category index of the misc strip indexes into this
        /// array, and MiscKinds maps each kind to its key.
        /// </summary>
        static int[] MiscKindIds => LookKindsVisible.ToArray();

        static string[] MiscKinds => MiscKindIds.Select(k => LookKindKeys[k]).ToArray();

        /// <summary>Tyrium price of an fx: kind 4 costs 2,500 for the streamer pack and
        /// 1,000 otherwise; every other kind costs 400.</summary>
        static long FxTyrium(LookEntry e) => e.FxKind == 4
            ? (e.Id == "streamer-pack" ? 2500 : 1000) : 400;

        /// <summary>Draws an fx preview: the streamer pack loops each of its signs in its
        /// own row; any other fx shows its current animation frame.</summary>
        static void DrawFx(Rect area, ShotFxArt.Fx fx)
        {
            // Draws only on Repaint events, so layout and input events add nothing.
            if (UnityEngine.Event.current.type != EventType.Repaint) return;
            if (fx.id == "streamer-pack")
            {
                var group = System.Linq.Enumerable.ToList(SignArt.Showable(fx.id));
                // The streamer pack shares the height among its signs, one row each. Max(1, …)
                // guards an empty group.
                float rowH = area.height / UnityEngine.Mathf.Max(1, group.Count);
                for (int j = 0; j < group.Count; j++)
                {
                    var frames = group[j].loop;
                    // The frame index is unscaled time × max(6, fps), wrapped by the frame count.
                    // At fps 4 and t = 2.5 s that is 15 mod 8 = frame 7. A sign with an empty loop
                    // shows its icon.
                    var frame = BrulArt.Texture(frames.Count > 0
                        ? frames[(int)(Time.unscaledTime * Mathf.Max(6f, group[j].fps)) % frames.Count]
                        : group[j].icon);
                    if (frame != null)
                        GUI.DrawTexture(new Rect(area.x, area.y + j * rowH + 2f, area.width, rowH - 4f),
                            frame, ScaleMode.ScaleToFit);
                }
                return;
            }
            var t = FxFrame(fx);
            if (t != null) GUI.DrawTexture(area, t, ScaleMode.ScaleToFit);
        }

        /// <summary>
        /// Picks one texture file for an fx. A sign uses its looping frames; the streamer pack uses
        /// its first showable sign. Any other fx uses its own frames, or all particle frames joined
        /// when it has none. The icon is the fallback whenever no frames exist.
        /// </summary>
        static UnityEngine.Texture2D FxFrame(ShotFxArt.Fx fx)
        {
            string file = fx.icon;
            if (fx.kind == "sign")
            {
                var s = fx.id == "streamer-pack"
                    ? System.Linq.Enumerable.FirstOrDefault(SignArt.Showable(fx.id))
                    : SignArt.Find(fx.id);
                if (s != null && s.loop.Count > 0)
                    file = s.loop[(int)(Time.unscaledTime * Mathf.Max(6f, s.fps)) % s.loop.Count];
            }
            else
            {
                var frames = fx.frames.Count > 0
                    ? fx.frames : System.Linq.Enumerable.ToList(
                        System.Linq.Enumerable.SelectMany(fx.particles, pt => pt.frames));
                if (frames.Count > 0)
                    file = frames[(int)(Time.unscaledTime * Mathf.Max(6, fx.fps)) % frames.Count];
            }
            return BrulArt.Texture(file);
        }
        /// <summary>
        /// Avatar slots that have at least one catalog item. The category index of the avatar tabs
        /// indexes into this order.
        /// </summary>
        static System.Collections.Generic.IEnumerable<string> AvatarCategories
            => TankTyrant.Meta.AvatarLook.Slots
                .Where(s => ChibiCatalog.InSlot(s).Any());
        /// <summary>
        /// An avatar category out of range returns an empty list. Listed items exclude body slots,
        /// keep only items whose blobEye matches the current body's avatar id, apply the owned
        /// filter and Listed, and are sorted by price, cheapest first.
        /// </summary>
        System.Collections.Generic.List<LookEntry> NoobEntries(bool misc, int category, bool owned = false)        {
            if (!misc)
            {
                var slot = AvatarCategories.ElementAtOrDefault(category);
                if (slot == null)
                    return new System.Collections.Generic.List<LookEntry>();
                return ChibiCatalog.InSlot(slot)
                    .Where(it => !slot.StartsWith("body")
                                 && it.blobEye == TankTyrant.Meta.LookPacks.AvatarId(_profile.Avatar.Body, false)
                                 && (!owned || NoobOwns(new LookEntry { Slot = slot, Id = it.id, Color = it.defaultColor })))
                    .Where(it => Listed(slot, it.id))
                    .Select(it => new LookEntry { Slot = slot, Id = it.id, Name = ChibiName(it),
                        Rarity = it.rarity, Price = it.price, Item = it, Color = it.defaultColor })
                    .OrderBy(e => e.Price).ToList();
            }
            // ElementAtOrDefault gives 0 for a category out of range, so such a category lists
            // flags.
            int kind = MiscKindIds.ElementAtOrDefault(category);   // the 'Eigen look' strip
            if (kind == 6) return new System.Collections.Generic.List<LookEntry>();
            switch (kind)
            {
                case 0:
                    return BrulArt.Flags.Where(f => (!owned || NoobOwns(new LookEntry { Slot = "vlag", Id = f.id })) && Listed("vlag", f.id))
                        .Select(f => new LookEntry { Slot = "vlag", Id = f.id, Name = BrulArt.FlagName(f.id),
                            Rarity = f.rarity, Price = f.price, Picture = BrulArt.Texture(f.icon) })
                        .ToList();
                case 1:
                    return BrulArt.Stickers.Where(s => (!owned || NoobOwns(new LookEntry { Slot = "sticker", Id = s.id })) && Listed("sticker", s.id))
                        .Select(s => new LookEntry { Slot = "sticker", Id = s.id, Name = BrulArt.StickerName(s),
                            Rarity = s.rarity, Price = s.price, Picture = BrulArt.Texture(s.file) })
                        .ToList();
                // Kinds 2 and 3 produce the same div list; Pet on each entry tells the two kinds
                // of div apart.
                case 2: case 3:
                    return BrulArt.Diversen.Where(d => (!owned || NoobOwns(new LookEntry { Slot = "div", Id = d.id })) && Listed("div", d.id))
                        .Select(d => new LookEntry { Slot = "div", Id = d.id, Name = BrulArt.DivName(d),
                            Rarity = d.rarity, Price = d.price, Picture = BrulArt.Texture(d.icon), Pet = d.IsPet })
                        .ToList();
                case 5:
                    // Fx are grouped in FxKindOrder and sorted by price within each group. The
                    // owned filter runs after the entries are built because NoobOwns needs Fx set.
                    // Listed is not applied to fx.
                    return FxKindOrder.SelectMany(k => ShotFxArt.OfKind(k)
                        .OrderBy(f => f.price)
                        .Select(f => new LookEntry { Slot = ShotFxArt.Slot(k), Id = f.id, Name = ShotFxArt.Name(f),
                            Rarity = f.rarity, Price = f.price, Fx = f, FxKind = k }))
                        .Where(e => !owned || NoobOwns(e))
                        .ToList();
            }
            // Paint shades.
            return PaintArt.All.Where(pa => !owned || NoobOwns(new LookEntry { Slot = "paint", Id = pa.Id }))
                .Select(pa => new LookEntry { Slot = "paint", Id = pa.Id, Name = GameText.Get("paint." + pa.Id),
                    Rarity = pa.Rarity, Price = pa.Price, Picture = PaintArt.Swatch(pa.Id) })
                .ToList();
        }

        /// <summary>
        /// An explicit Key wins; otherwise the key is "slot/id".
        /// </summary>
        static string KeyOf(LookEntry e) => e.Key ?? e.Slot + "/" + e.Id;
        static string BonusText(LookEntry e)
        {
            // Fx get no bonus text, and credits pieces get their own text instead of luck.
            if (e == null || e.Fx != null) return "";
            if (ChibiSets.IsCreditsPiece(KeyOf(e)))
                return ChibiSets.CreditsPieceText();
            // Luck is counted in tenths. Catalog luck is already in tenths, while div luck is
            // multiplied by 10: DivLuck 2 gives 20 and shows "2", and catalog luck 15 shows "1.5".
            // A value of zero or less shows nothing.
            int tenths = 0;
            if (e.Item != null) tenths = ChibiCatalog.Luck(e.Item);
            else if (e.Slot == "div" || e.Pet) tenths = ChibiSets.DivLuck(BrulArt.FindDiv(e.Id)) * 10;
            return tenths <= 0 ? "" : T("chibi.luck", (tenths / 10f).ToString("0.#"));
        }
        /// <summary>
        /// One colour for credits pieces and another for everything else, matching the two kinds of
        /// text BonusText returns.
        /// </summary>
        static string BonusHex(LookEntry e) => e != null && ChibiSets.IsCreditsPiece(KeyOf(e))
            ? "#FFD24A" : "#87CEEB";

        /// <summary>Rank, clan, event, training, founder and supporter pieces are earned, never sold one by
        /// one: the shop lists them only once owned.</summary>
        bool Listed(string slot, string id)
            => !TankTyrant.Meta.Cosmetics.RankRewards.Contains(TankTyrant.Meta.Cosmetics.Key(slot, id))
               || TankTyrant.Meta.Cosmetics.Owns(_profile, slot, id);

        /// <summary>Whether the player owns this shop entry.</summary>
        bool NoobOwns(LookEntry e)
        {
            // Decorations (fx, vlag, sticker, div, paint) are checked with their price. Tintable
            // avatar items that are not free to change are owned per colour; every other avatar
            // item is owned per slot and id.
            if (e.Fx != null || e.Slot == "vlag" || e.Slot == "sticker" || e.Slot == "div" || e.Slot == "paint")
                return TankTyrant.Meta.Cosmetics.OwnsDecoration(_profile, e.Slot, e.Id, e.Price);
            return e.Item != null && e.Item.tintable && !TankTyrant.Meta.Cosmetics.IsFreeToChange(e.Slot)
                ? TankTyrant.Meta.Cosmetics.Owns(_profile, e.Slot, e.Id, e.Color)
                : TankTyrant.Meta.Cosmetics.Owns(_profile, e.Slot, e.Id);
        }

        /// <summary>Whether an entry is currently worn on the avatar or the tank.</summary>
        bool NoobWorn(LookEntry e)
        {
            var tank = _profile.Current;
            // FxKind 0–3 map to Trail, Impact, Kill and Projectile, and any other value maps to
            // Sign. NoobTakeOff and NoobWear use the same mapping.
            if (e.Fx != null)
                return (e.FxKind == 0 ? tank.Trail : e.FxKind == 1 ? tank.Impact
                        : e.FxKind == 2 ? tank.Kill : e.FxKind == 3 ? tank.Projectile : tank.Sign)
                    == e.Id;
            // A flag or sticker counts as worn in any of its places.
            if (e.Slot == "vlag") return tank.Flags != null && tank.Flags.Contains(e.Id);
            if (e.Slot == "sticker") return tank.Stickers != null && tank.Stickers.Contains(e.Id);
            if (e.Slot == "div") return e.Pet ? tank.Pet == e.Id : tank.Deck == e.Id;
            if (e.Slot == "paint") return tank.HullPaint == e.Id;
            var w = _profile.Avatar.Get(e.Slot);
            return (w?.Item ?? null) == e.Id;
        }

        /// <summary>Takes an entry off: fx and tank decorations are cleared, an avatar
        /// slot falls back to its default item or is emptied.  Returns false when the
        /// item is the slot's default; a dry run changes nothing.</summary>
        bool NoobTakeOff(LookEntry e, bool dryRun = false)
        {
            // Tank-side cases return true on a dry run before touching anything. Only the avatar
            // default case can return false.
            var tank = _profile.Current;
            if (e.Fx != null)
            {
                if (dryRun) return true;
                if (e.FxKind == 0) tank.Trail = "";
                else if (e.FxKind == 1) tank.Impact = "";
                else if (e.FxKind == 2) tank.Kill = "";
                else if (e.FxKind == 3) tank.Projectile = "";
                else tank.Sign = "";
                Changed();
                return true;
            }
            switch (e.Slot)
            {
                case "vlag":
                case "sticker":
                    if (dryRun) return true;
                    // Every place holding this id is cleared, so a copy in a second place is
                    // removed too.
                    var slots = e.Slot == "vlag" ? tank.Flags : tank.Stickers;
                    if (slots != null)
                        for (int i = 0; i < slots.Length; i++)
                            if (slots[i] == e.Id) slots[i] = null;
                    break;
                case "div":
                    if (dryRun) return true;
                    if (e.Pet) tank.Pet = null; else tank.Deck = null;
                    break;
                case "paint":
                    // hull and barrel back to the plain tank colours.
                    if (dryRun) return true;
                    // Clearing paint resets both hull and barrel, because NoobWear always sets
                    // them together.
                    tank.HullPaint = tank.BarrelPaint = "";
                    break;
                default:
                    // The item is compared with the body's default look. Taking off the default
                    // item changes nothing and returns false, even on a dry run. Otherwise the
                    // slot gets the default item and colour back, or is emptied when the slot has
                    // no default.
                    var w = TankTyrant.Meta.AvatarLook.Default(_profile.Avatar.Body).Get(e.Slot);
                    if (w != null && w.Item == e.Id) return false;
                    if (dryRun) return true;
                    if (w != null) _profile.Avatar.Set(e.Slot, w.Item, w.Color);
                    else _profile.Avatar.Remove(e.Slot);
                    break;
            }
            Changed();
            return true;
        }

        /// <summary>Puts the item on the player's avatar or tank; a flag or sticker moves
        /// to the given place.</summary>
        void NoobWear(LookEntry e, int place = 0)
        {
            var tank = _profile.Current;
            // Created lazily here as well, so the place loops below never see null.
            tank.Flags ??= new string[3];
            tank.Stickers ??= new string[2];
            if (e.Fx != null)
            {
                if (e.FxKind == 0) tank.Trail = e.Id;
                else if (e.FxKind == 1) tank.Impact = e.Id;
                else if (e.FxKind == 2) tank.Kill = e.Id;
                else if (e.FxKind == 3) tank.Projectile = e.Id;
                else tank.Sign = e.Id;
                Changed();
                return;
            }
            switch (e.Slot)
            {
                case "vlag":
                    // Any existing copy is removed first so the flag appears once. It then goes to
                    // the place clamped to the array, so place 5 with 3 places writes index 2 and
                    // overwrites whatever is there.
                    for (int i = 0; i < tank.Flags.Length; i++)
                        if (tank.Flags[i] == e.Id) tank.Flags[i] = null;
                    tank.Flags[Mathf.Clamp(place, 0, tank.Flags.Length - 1)] = e.Id;
                    break;
                case "sticker":
                    for (int i = 0; i < tank.Stickers.Length; i++)
                        if (tank.Stickers[i] == e.Id) tank.Stickers[i] = null;
                    tank.Stickers[Mathf.Clamp(place, 0, tank.Stickers.Length - 1)] = e.Id;
                    break;
                case "div":
                    if (e.Pet) tank.Pet = e.Id; else tank.Deck = e.Id;
                    break;
                case "paint":
                    tank.HullPaint = tank.BarrelPaint = e.Id;   // hull and barrel together — no half-and-half
                    break;
                default:
                    _profile.Avatar.Set(e.Slot, e.Id, e.Color);
                    break;
            }
            Changed();
        }

        /// <summary>Buys the entry with credits or Tyrium.  Fx are always paid in
        /// Tyrium.</summary>
        bool NoobBuy(LookEntry e, bool tyrium = true)
        {
            if (e.Fx != null)
            {
                // Fx ignore the tyrium argument and always check Tyrium. The price is scaled by
                // 10,000 as in BuySet: a kind-4 fx other than the streamer pack costs 1,000, so
                // 10,000,000 units are needed. This method sets no message when that check fails.
                if (!EnoughTyrium(FxTyrium(e) * 10_000L)) return false;
                bool fxBought = TankTyrant.Meta.Cosmetics.BuyPremium(_profile, e.Slot, e.Id, FxTyrium(e));
                if (!fxBought) _noobShopMessage = T("noob.set_short_tyrium");
                return fxBought;
            }
            // Tank decorations are bought without a colour. Avatar items are bought with their
            // colour.
            bool free = e.Slot == "vlag" || e.Slot == "sticker" || e.Slot == "div" || e.Slot == "paint";
            // Only Tyrium is checked up front. A credit purchase that fails is reported by the
            // message below.
            if (tyrium && !EnoughTyrium(TankTyrant.Meta.Cosmetics.TyriumPrice(e.Price) * 10_000L)) return false;
            bool bought = free
                ? (tyrium ? TankTyrant.Meta.Cosmetics.BuyDecorationWithTyrium(_profile, e.Slot, e.Id, e.Price)
                          : TankTyrant.Meta.Cosmetics.BuyDecoration(_profile, e.Slot, e.Id, e.Price))
                : (tyrium ? TankTyrant.Meta.Cosmetics.BuyWithTyrium(_profile, e.Slot, e.Id, e.Color, e.Price)
                          : TankTyrant.Meta.Cosmetics.Buy(_profile, e.Slot, e.Id, e.Color, e.Price));
            if (!bought) _noobShopMessage = T(tyrium ? "noob.set_short_tyrium" : "noob.set_short_credits");
            return bought;
        }
        /// <summary>
        /// Pets are held under their own "pet" key, so a held pet and a held deck div do not
        /// replace each other.
        /// </summary>
        static string HoldKind(LookEntry e) => e.Pet ? "pet" : e.Slot;

        /// <summary>Div preview: draws the decoration's animated life inside the picture
        /// box.</summary>
        static bool DrawDivLife(Rect pic, LookEntry e, int index)
        {
            // An unknown div draws nothing and returns false. The index is doubled before it is
            // passed to DeckLife.Draw.
            var d = BrulArt.FindDiv(e.Id);
            if (d == null) return false;
            return DeckLife.Draw(new Rect(pic.x + 6f, pic.y, pic.width - 12f, pic.height), d, index * 2);
        }

        /// <summary>Whether this entry is the one held for preview in its slot.</summary>
        bool NoobHeld(LookEntry e) => e.Item != null
            ? _held.TryGetValue(e.Slot, out var hv) && hv.id == e.Id
            : _noobHeldDeco.TryGetValue(HoldKind(e), out var hk) && hk == e.Id;
    }
}
