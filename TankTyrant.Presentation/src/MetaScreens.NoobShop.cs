/*
 * Draws the shop tab of the meta screens, which switches between a credits tab and a tyrium tab.
 * Each tab shows a scrolling grid of cards: pack cards first, then one rank-set card, then one
 * card per cosmetic set that has pieces in the current currency. Clicking a card's preview opens a
 * popup by setting _noobSetPopup or _rankSetPopup, and while either is set the shelf is drawn
 * disabled. Two confirmation dialogs, driven by _rankPremiumAsk and _premiumAsk, are drawn last so
 * they cover the shelf and the popups. Purchase buttons call BuySet, BuyRankSet or BuyPack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Game;

public sealed partial class MetaScreens
{
    /// <summary>
    /// Immediate-mode drawing that runs on every GUI event, so anything that must last between
    /// frames (tab, scroll, popups, dialogs, message) is kept in fields.
    /// </summary>
    private void DrawNoobShop(Rect area)
    {
        // The previous enabled state is saved so it can be restored before the popups are drawn;
        // otherwise the popups would inherit the disabled state and could not be clicked.
        var wasEnabled = GUI.enabled;
        if (_noobSetPopup.Item1!=null || _rankSetPopup!=null)
            GUI.enabled = false;

        // Tab 0 is credits and tab 1 is tyrium, drawn as 220-wide buttons 228 apart. Choice
        // returns true on click and gets the current selection for highlighting.
        for (var t = 0; t < 2; t++)
        {
            var r = new Rect(area.x + t*228, area.y, 220, 36);
            UiMarks.Mark(t==1 ? "shop.premium" : "shop.basic", r);
            UiMarks.Mark("shop.sets", new Rect(area.x,area.y,448,36));
            if (NeonGui.Choice(r, T(t==0 ? "noob.shop_credits" : "noob.shop_tyrium"),
                _noobTyriumTab==(t==1)))
            {
                _noobTyriumTab = t==1;
                // The purchase message belongs to the tab it was shown on, so switching tabs
                // clears it.
                _noobShopMessage = null;
            }
        }

        if (_noobShopMessage!=null)
            UiKit.Text(new Rect(area.x+470, area.y, area.width-470, 36),
                _noobShopMessage,15,TextAnchor.MiddleLeft,UiKit.Gold,0f,UiKit.Body);

        // Each set keeps only the pieces sold in the current currency, and sets left with no
        // pieces are dropped. For example, a set with three credit pieces and one tyrium piece
        // shows three pieces on the credits tab and one on the tyrium tab.
        var sets = NoobSets.Select(s=>(
            Set:s,
            Pieces:PiecesOf(s).Where(x=>Cosmetics.ForCredits(x.Rarity)==!_noobTyriumTab).ToList()))
            .Where(x=>x.Pieces.Count>0).ToList();

        var shelf = new Rect(area.x, area.y+46, area.width, area.height-46);
        const int CellW = 230, CellGap = 14, CellH = 314, ShelfPad = 10;
        // An extra CellGap is added because n cells need only n-1 gaps. With a 1000-wide shelf,
        // (1000-20+14)/244 = 4.07, so perRow is 4 and cellW is (980-42)/4 = 234.5. Max keeps at
        // least one column on a narrow shelf.
        var perRow = Mathf.Max(1,Mathf.FloorToInt((shelf.width-ShelfPad*2+CellGap)/(CellW+CellGap)));
        var cellW = (shelf.width-ShelfPad*2-(perRow-1)*CellGap)/perRow;
        // The tyrium tab lists every rank piece type; the credits tab lists only types whose price
        // rarity can be bought with credits.
        var ranks = Cosmetics.RankPiecePrices.Where(kv=>_noobTyriumTab || Cosmetics.ForCredits(kv.Value.Item1))
            .Select(kv=>kv.Key).ToList();
        // Supporter packs show on the tyrium tab; founder packs show on the credits tab only while
        // FounderForSale is set.
        var super = _noobTyriumTab
            ? ChibiSets.Sets.Where(x=>x.IsSupporter).ToList()
            : ChibiSets.Sets.Where(x=>x.IsFounder && BetaSets.FounderForSale).ToList();
        // The pack cards plus the single rank-set card fill the first grid cells, and regular sets
        // start after them.
        var extra = super.Count+1;

        // Ceiling division over all cards: with 5 sets, extra 2 and perRow 4, (5+2+3)/4 gives 2
        // rows.
        var rows = (sets.Count+extra+perRow-1)/perRow;
        // One-shot scroll request: the set's grid cell is offset by extra and scrolled to the top
        // of its row. With at 5, extra 2 and perRow 4 it lands on row 1, so y is 314. The request
        // is cleared even when the id is not found.
        if (_noobScrollTo!=null)
        {
            var at = sets.FindIndex(x=>x.Set.id==_noobScrollTo);
            if (at>=0) _noobShopScroll.y = (at+extra)/perRow*CellH;
            _noobScrollTo = null;
        }
        // Cards below are placed in scroll-local coordinates starting at 0,0, and the content
        // height is the row count times CellH.
        _noobShopScroll = UiKit.BeginScroll(shelf, _noobShopScroll,
            new Rect(0,0, shelf.width-ShelfPad*2, rows*CellH));

        for (var k = 0; k < super.Count; k++)
            DrawPackCard(new Rect(k%perRow*(cellW+CellGap), k/perRow*CellH, cellW, 300), super[k]);

        DrawRankSetCard(new Rect(super.Count%perRow*(cellW+CellGap),
            super.Count/perRow*CellH, cellW, 300), ranks);

        for (var i = 0; i < sets.Count; i++)
        {
            var (set, pieces) = sets[i];
            // Shifted by extra so regular sets follow the pack and rank cards in the same grid.
            var c = i+extra;
            var r = new Rect(c%perRow*(cellW+CellGap),
                c/perRow*CellH, cellW, 300);
            // A set counts as bought when every piece shown on this tab is owned; the list is
            // never empty because empty sets were filtered out.
            var bought = pieces.All(OwnsPiece);
            UiKit.Card(r, bought);

            UiKit.Text(new Rect(r.x+10, r.y+6, r.width-20, 28),
                T(_noobTyriumTab ? "noob.set_premium" : "noob.set_basic", ChibiSets.Name(set)),
                20, TextAnchor.MiddleCenter, Color.white, 1f);

            // The preview starts from the default body and keeps the player's own items only in
            // free slots. Set pieces are then laid over it: the whole set on the tyrium tab, only
            // this tab's pieces on credits. Decorations are skipped here and drawn as icons
            // instead.
            var look = AvatarLook.Default(_profile.Avatar.Body);
            foreach (var c2 in _profile.Avatar.Chibi)
                if (AvatarLook.IsFreeSlot(c2.Slot)) look.Set(c2.Slot, c2.Item, c2.Color);
            foreach (var p in (_noobTyriumTab ? PiecesOf(set) : pieces).Where(x => !x.Decoration))
                look.Set(p.Slot, p.Id, p.Color);
            ChibiPainter.Draw(new Rect(r.center.x-70, r.y+36, 140, 170), look);
            // The popup gets the tab-filtered pieces and the tab flag, so it matches what the card
            // offers.
            if (_noobSetPopup.Item1==null && NavGui.Button(new Rect(
                    r.x,r.y+34,r.width- NavHeight,172),GUIContent.none,GUIStyle.none))
            {
                _noobSetPopup = (set, pieces, _noobTyriumTab);
                GameAudio.Play("klik",0.5f);
            }

            // Decoration pieces are stacked as 42-pixel icons down the card's right edge, 50
            // pixels apart.
            var deco = pieces.Where(x => x.Decoration).ToList();
            for (var i2 = 0; i2 < deco.Count; i2++)
            {
                var p = deco[i2];
                // Art is looked up by slot: a flag icon, a sticker file, or otherwise a div icon.
                // Any missing entry yields null and no texture is drawn.
                var art = p.Slot=="vlag" ? BrulArt.FindFlag(p.Id)?.icon
                    : p.Slot=="sticker" ? BrulArt.FindSticker(p.Id)?.file : BrulArt.FindDiv(p.Id)?.icon;
                var tex = art!=null ? BrulArt.Texture(art) : null;
                var cell = new Rect(r.xMax-52, r.y+44+i2*50, 42, 42);
                NeonGui.Fill(cell, new Color(0,0,0,0.30f));
                // Flags are drawn as cloth rather than as a flat texture.
                if (p.Slot=="vlag") FlagCloth.DrawCloth(new Rect(
                        cell.x+3,cell.y+3,cell.width-6,cell.height-6),
                    BrulArt.FindFlag(p.Id), i2*2);
                else if (tex!=null && Event.current.type==EventType.Repaint)
                    GUI.DrawTexture(new Rect(cell.x+3,cell.y+3,cell.width-6,cell.height-6),
                        tex, ScaleMode.ScaleToFit);
                // The hover label is requested for every decoration, including ones whose art was
                // not found.
                HoverText.Request(cell, PieceName(p));
            }

            var names = string.Join(", ",pieces.Select(PieceName));
            // The localized count text is built with an empty name argument, then trailing spaces
            // and colons (ASCII or full-width) are trimmed. The full list of piece names shows on
            // hover.
            var itemsKey = T(_noobTyriumTab ? "noob.set_addon" : "noob.set_items", pieces.Count, "")
                .TrimEnd(' ',':','：');
            var itemsRect = new Rect(r.x+10, r.y+208, r.width-20, 20);
            UiKit.Text(itemsRect, itemsKey, 12, TextAnchor.MiddleCenter, UiKit.Muted, 0f, UiKit.Body);
            HoverText.Request(itemsRect, names);

            var perk = new Rect(r.x+8, r.y+230, r.width-16, 20);
            UiKit.Text(perk, SetBonusShort(set), 13, TextAnchor.MiddleCenter,
                Palette.Hex(BonusHex(set)), 0f, UiKit.Body);
            HoverText.Request(perk, SetBonusLong(set));

            var btn = new Rect(r.x+14, r.yMax-48, r.width-28, 38);
            if (bought)
            {
                if (UiKit.Button(btn, T("noob.wear_set"), UiKit.Kind.Plate, size: 17))
                    WearSet(pieces);
            }
            else
            {
                // SetPrice gets the tab flag, so the same set is priced in the current currency.
                var price = SetPrice(set, _noobTyriumTab);
                if (NoobBuyButton(btn, price, _noobTyriumTab))
                    BuySet(set, pieces, _noobTyriumTab);
            }
        }

        // Closes the scroll view opened by BeginScroll; every card must be drawn between the two
        // calls.
        GUI.EndScrollView();
        GUI.enabled = wasEnabled;
        // Both popups are drawn after GUI.enabled is restored and after the shelf, so they sit on
        // top and stay clickable.
        DrawNoobSetPopup(area);
        DrawRankSetPopup(area);

        // A local copy is used because the field may be cleared partway through this block while
        // the list is still needed for BuyRankSet and the counts.
        var rankAsk = _rankPremiumAsk;
        if (rankAsk!=null)
        {
            var screen = new Rect(0,0,NeonGui.Width,NeonGui.Height);
            NeonGui.Fill(screen, new Color(0.03f,0.02f,0.05f,0.7f));
            var box = new Rect(screen.center.x-280, screen.center.y-120,
                560,240);
            UiKit.Draw(box, "panel");
            // Counts the credit rank pieces so the dialog can show how many of them the player
            // already owns out of the total.
            var creditPieces = Cosmetics.RankPiecePrices.Where(
                kv=>Cosmetics.ForCredits(kv.Value.Item1)).Select(kv=>kv.Key).ToList();
            // The dialog closes on the × button or on Escape.
            if (UiKit.Button(new Rect(box.xMax-50,box.y+12,38,34), "×", UiKit.Kind.Plate, size:18)
                || Event.current.type==EventType.KeyDown && Event.current.keyCode==KeyCode.Escape)
                _rankPremiumAsk = null;
            UiKit.Text(new Rect(box.x,box.y+16,box.width,34), T("noob.addon_title"), 24,
                TextAnchor.MiddleCenter, UiKit.Gold, -1f);

            TextFit.Label(new Rect(box.x+30,box.y+58,box.width-60,90),
                T("noob.addon_text",
                    T("noob.rank_set"),
                    creditPieces.Count(t => Cosmetics.OwnsRankPiece(_profile, t)),
                    creditPieces.Count,rankAsk.Count),
                new GUIStyle(NeonGui.Label){wordWrap=true,fontSize=16,
                    alignment=TextAnchor.MiddleCenter});

            if (HoldConfirm.Button(new Rect(box.center.x-230,box.yMax-64,220,44),
                T("noob.addon_buy"), UiKit.Kind.Tyrium,size:16))
            {
                _rankPremiumAsk = null;
                BuyRankSet(rankAsk,true);
            }
            // The alternative closes both the dialog and the rank popup and switches to the
            // credits tab.
            if (UiKit.Button(new Rect(box.center.x+10,box.yMax-64,220,44),
                T("noob.addon_basic_first"), UiKit.Kind.Plate,size:16))
            {
                _rankPremiumAsk = null; _rankSetPopup = null;
                _noobTyriumTab = false;
            }
        }

        // The same dialog for a regular set, where premium holds the set and the pieces still to
        // buy.
        if (_premiumAsk is { } premium)
        {
            var (preSet, preRest) = premium;
            var screen = new Rect(0,0,NeonGui.Width,NeonGui.Height);
            NeonGui.Fill(screen, new Color(0.03f,0.02f,0.05f,0.7f));
            var box = new Rect(screen.center.x-280, screen.center.y-120,
                560,240);
            UiKit.Draw(box, "panel");
            // prem counts the set's credit pieces and got counts the ones already owned; both fill
            // the dialog text.
            var prem = PiecesOf(preSet).Count(x=>Cosmetics.ForCredits(x.Rarity));
            var got = PiecesOf(preSet).Count(x=>Cosmetics.ForCredits(x.Rarity) && OwnsPiece(x));
            if (UiKit.Button(new Rect(box.xMax-50,box.y+12,38,34), "×", UiKit.Kind.Plate, size:18)
                || Event.current.type==EventType.KeyDown && Event.current.keyCode==KeyCode.Escape)
                _premiumAsk = null;
            UiKit.Text(new Rect(box.x,box.y+16,box.width,34), T("noob.addon_title"), 24,
                TextAnchor.MiddleCenter, UiKit.Gold, -1f);

            TextFit.Label(new Rect(box.x+30,box.y+58,box.width-60,90),
                T("noob.addon_text", ChibiSets.Name(preSet), got, prem, preRest.Count),
                new GUIStyle(NeonGui.Label){wordWrap=true,fontSize=16,
                    alignment=TextAnchor.MiddleCenter});

            if (HoldConfirm.Button(new Rect(box.center.x-230,box.yMax-64,220,44),
                T("noob.addon_buy"), UiKit.Kind.Tyrium,size:16))
            {
                _premiumAsk = null;
                // The second true flag is passed only from this dialog's confirm path.
                BuySet(preSet, preRest, true,true);
            }
            if (UiKit.Button(new Rect(box.center.x+10,box.yMax-64,220,44),
                T("noob.addon_basic_first"), UiKit.Kind.Plate,size:16))
                { _premiumAsk = null; _noobTyriumTab = false; }
        }
    }

    /// <summary>
    /// Pack ownership comes from the profile's Founder or BlackTyrant flag rather than from owned
    /// pieces.
    /// </summary>
    private void DrawPackCard(Rect r, ChibiSets.Set set)
    {
        var founder = set.IsFounder;
        var bought = founder ? _profile.Founder : _profile.BlackTyrant;
        UiKit.Card(r, bought);
        UiKit.Edge(r, UiKit.Gold);

        UiKit.Text(new Rect(r.x+10, r.y+6, r.width-20, 28),
            ChibiSets.Name(set), 20, TextAnchor.MiddleCenter, UiKit.Gold, 1f);

        var look = AvatarLook.Default(_profile.Avatar.Body);
        foreach (var c in _profile.Avatar.Chibi)
            if (AvatarLook.IsFreeSlot(c.Slot)) look.Set(c.Slot, c.Item, c.Color);
        foreach (var p in PiecesOf(set).Where(x=>!x.Decoration))
            look.Set(p.Slot,p.Id,p.Color);
        ChibiPainter.Draw(new Rect(r.center.x-70, r.y+36, 140, 170), look);
        // Clicks are ignored while either popup is open. The popup gets the full piece list and
        // the tyrium flag.
        if (_noobSetPopup.Item1==null && _rankSetPopup==null && NavGui.Button(
                new Rect(r.x,r.y+34,r.width,172),GUIContent.none,GUIStyle.none))
        {
            _noobSetPopup = (set, PiecesOf(set), true);
            GameAudio.Play("klik",0.5f);
        }
        HoverText.Request(new Rect(r.x,r.y+34,r.width,172), SetBonusLong(set));

        var thanks = founder
            ? T("founder.was_there") + "\n" + T("founder.thanks")
            : T("reel.supporter");
        TextFit.Label(new Rect(r.x+10, r.y+206, r.width-20, 44),
            "<color=#FFD24A>"+thanks+"</color>",
            new GUIStyle(NeonGui.Small){wordWrap=true, fontSize=13, richText=true,
                alignment=TextAnchor.UpperCenter});

        var btn = new Rect(r.x+14, r.yMax-48, r.width-28, 38);
        if (bought)
        {
            if (UiKit.Button(btn, T("noob.wear_set"), UiKit.Kind.Plate, size:17))
                WearSet(PiecesOf(set));
        }
        else if (founder ? NoobBuyButton(btn,200000, false)
            && _profile.Credits>=200000
            : NoobBuyButton(btn,2500,true) && EnoughTyrium(25000000))
        {
            BuyPack(set);
        }
    }

    /// <summary>
    /// Nothing changes if the purchase call reports failure. On success, a founder pack is also
    /// marked on the server, the pieces are worn, a thank-you message and heart timestamp are set,
    /// and the set popup is reset.
    /// </summary>
    private void BuyPack(ChibiSets.Set set)
    {
        var got = set.IsFounder
            ? Cosmetics.BuyFounderPack(_profile,RankSets.Founder)
            : Cosmetics.BuySupporterSet(_profile,RankSets.SupporterKeys);
        if (!got) return;
        if (set.IsFounder) GameServer.MarkFounder(_profile);
        WearSet(PiecesOf(set));
        _noobShopMessage = T("noob.set_bought", ChibiSets.Name(set));
        _heartAt = Time.unscaledTime;
        _heartText = set.IsFounder ? "founder.thanks" : "supporter.thanks";
        _noobSetPopup = default;
    }

    /// <summary>
    /// The rank-set card previews rank pieces at a chosen mode and rank, kept between frames in
    /// _rankPreview under "__noob".
    /// </summary>
    private void DrawRankSetCard(Rect r, List<string> types)
    {
        var mode = RankedRanks.ShownMode(_profile); var rank = RankedRanks.ShownRank(_profile);
        var mine = types.All(t => Cosmetics.OwnsRankPiece(_profile, t));
        UiKit.Card(r, mine);
        UiKit.Text(new Rect(r.x + 10, r.y + 6, r.width - 20, 28),
            T(_noobTyriumTab ? "noob.set_premium" : "noob.set_basic", T("noob.rank_set")),
            20, TextAnchor.MiddleCenter, Color.white, 1f);

        // Without a stored preview, the player's shown mode and rank are used.
        var pv = _rankPreview.TryGetValue("__noob", out var m) ? m : ((int)mode, rank);
        var look = AvatarLook.Default(_profile.Avatar.Body);
        foreach (var c2 in _profile.Avatar.Chibi)
            if (AvatarLook.IsFreeSlot(c2.Slot)) look.Set(c2.Slot, c2.Item, c2.Color);
        // A mode index outside the colour list, such as -1, is reset to the shown mode.
        if (pv.Item1 < 0 || pv.Item1 >= RankSets.PreviewColors.Length) pv = ((int)mode, rank);
        foreach (var (slot, dir) in RankSets.AvatarPieces)
        {
            var key = RankSets.PreviewKey(dir, pv.Item1, pv.Item2);
            if (key == null) continue;
            // Everything up to the first '/' is dropped, so "a/b" looks up "b"; a key without '/'
            // is used whole.
            var item = ChibiCatalog.Get(slot, key.Substring(key.IndexOf('/') + 1));
            if (item != null) look.Set(item.slot, item.id, item.defaultColor);
        }
        ChibiPainter.Draw(new Rect(r.center.x - 65, r.y + 34, 130, 158), look);

        HoverText.Request(new Rect(r.x,r.y+34,r.width,158),
            T("noob.rank_set_text",
                types.Count,
                GameText.Get(RankedRanks.NameKey(rank))));

        if (_noobSetPopup.Item1==null && _rankSetPopup==null && NavGui.Button(
            new Rect(r.x,r.y+34,r.width,158),GUIContent.none,GUIStyle.none))
        {
            _rankSetPopup = types;
            GameAudio.Play("klik",0.5f);
        }

        var swatches = RankSets.PreviewColors.Length;
        for (var i = 0; i < swatches; i++)
        {
            // Swatches are 20 pixels wide with 8-pixel gaps and centred as a group, so 4 swatches
            // take 104 pixels starting 52 left of centre.
            var sw = new Rect(r.center.x - (swatches * 28 - 8) / 2f + i * 28, r.y + 196, 20, 20);
            NeonGui.Fill(sw, RankSets.PreviewColors[i]);
            NeonGui.Frame(sw, pv.Item1 == i ? Color.white : new Color(0, 0, 0, 0.6f), pv.Item1 == i ? 2 : 1);
            HoverText.Request(sw, RankSets.PreviewModeName(i));
            // A click changes only the mode. The slider then changes the rank, and both are stored
            // for the next frame.
            if (NavGui.Button(sw, GUIContent.none, GUIStyle.none)) pv = (i, pv.Item2);
        }
        pv = (pv.Item1, RankSlider(new Rect(r.x + 20, r.y + 224, r.width - 40, 14), pv.Item2));
        UiKit.Text(new Rect(r.x, r.y + 236, r.width, 16),
            RankSets.PreviewRankName(pv.Item1, pv.Item2), 12,
            TextAnchor.MiddleCenter, UiKit.Gold, 0f, UiKit.Body);
        _rankPreview["__noob"] = pv;

        var btn = new Rect(r.x + 14, r.yMax - 48, r.width - 28, 38);
        if (mine)
        {
            // Wearing uses the player's real mode and rank, not the preview selection.
            if (UiKit.Button(btn, T("noob.wear_set"), UiKit.Kind.Plate, size: 17))
            {
                foreach (var (slot, dir) in RankSets.AvatarPieces)
                {
                    var key = RankSets.KeyOf(dir, mode, rank);
                    if (key == null) continue;
                    var item = ChibiCatalog.Get(slot, key.Substring(key.IndexOf('/') + 1));
                    if (item != null)
                        _profile.Avatar.Set(item.slot, item.id, item.defaultColor);
                }
                Changed();
            }
        }
        else
        {
            var left = types.Where(t => !Cosmetics.OwnsRankPiece(_profile, t)).ToList();
            // Tyrium uses a single profile-based price. Credits add up the credit prices of
            // unowned pieces only, so the cost drops as pieces are collected.
            var cost = _noobTyriumTab ? Cosmetics.RankSetTyriumFor(_profile)
                : left.Sum(t => Cosmetics.CreditPrice(Cosmetics.RankPiecePrices[t].Item2));
            if (NoobBuyButton(btn, cost, _noobTyriumTab))
                BuyRankSet(types, false);
        }
    }
}
