/*
 * Draws the hangar's look screens in Unity's immediate-mode GUI: the booster shop, the overview of
 * cosmetic sets with the rank, supporter and founder rows, the text card for a tank class, and the
 * paint shop. Every method redraws its part each frame, so state that must outlast a frame lives
 * in fields such as _setsScroll, _rankPreview, _held, _lookScroll, _lookTarget and _paintFilter.
 * Booster, supporter and founder clicks buy nothing themselves; they fill _pendingLook with a
 * name, a price and Buy and After delegates. Each UiKit.BeginScroll call is closed by
 * GUI.EndScrollView in the same method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Meta;
using TankTyrant.Sim.Tanks;
using UnityEngine;

namespace TankTyrant.Presentation.Game;

public sealed partial class MetaScreens
{
    /// <summary>Boostershop in de hangar.</summary>
    void DrawBoosterCards(Rect content)
    {
        var now = DateTime.UtcNow;
        // Left is computed from UTC time. When it is above zero the banner shows the gold active
        // text with the time from BoosterLeft; otherwise it shows the muted text.
        var left = Boosters.Left(_profile, now);
        var active = new Rect(content.x, content.y, content.width, 44);
        UiKit.Inset(active);
        UiKit.Text(new Rect(active.x + 16, active.y, active.width - 32, active.height),
            left > TimeSpan.Zero ? T("booster.active", 25, BoosterLeft(left)) : T("booster.none"),
            17, TextAnchor.MiddleLeft, left > TimeSpan.Zero ? UiKit.Gold : UiKit.Muted, 0, UiKit.Body);

        // Card width is half the content minus the 16 gap, capped at 360; for example 800 wide
        // gives 392, capped to 360, and 600 wide gives 292.
        var half = Mathf.Min(360f, (content.width - 16) / 2);
        foreach (var kind in new[] { Boosters.Kind.Weekend, Boosters.Kind.Month })
        {
            var idx = (int)kind;
            // The horizontal slot comes from the kind's integer value, so the two cards sit side
            // by side in the order of those values, each shifted by one card width plus 16.
            var card = new Rect(content.x + idx * (half + 16), active.yMax + 16, half, ShopSideW);
            UiKit.Card(card);
            var prefix = (int)kind == (int)Boosters.Kind.Weekend ? "booster.weekend" : "booster.month";
            UiKit.Text(new Rect(card.x + 16, card.y + 12, card.width - 32, 32), T(prefix), 24, TextAnchor.MiddleLeft, UiKit.Gold, 1);
            UiKit.Text(new Rect(card.x + 16, card.y + 48, card.width - 32, 28),
                string.Format("+{0}% Credits", 25), 20, TextAnchor.MiddleLeft, Color.white, 0, UiKit.Body);
            TextFit.Label(new Rect(card.x + 16, card.y + 80, card.width - 32, 70), T(prefix + "_text"),
                new GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 14 });

            // ForSale is asked with local time, and the Buy delegate below receives both the UTC
            // and the local time.
            var inShop = Boosters.ForSale(kind, DateTime.Now);
            var price = Boosters.Price(kind);
            var buy = new Rect(card.x + 16, card.yMax - 60, card.width - 32, 44);
            // GUI.enabled is saved and restored at the end of the loop body, so the disabled state
            // of an unavailable booster does not carry over to the next card or to later controls.
            var was = GUI.enabled;
            GUI.enabled = was && inShop;
            var clicked = UiKit.Button(buy, inShop ? "<color=#D2BFFF>" + price + " ◆</color>" : T("booster.weekend_only"), UiKit.Kind.Plate, null, 18);
            // The click only stores a pending purchase; Boosters.Buy runs later through the Buy
            // delegate, and Changed runs as its After step.
            if (clicked && inShop) _pendingLook = new PendingLook
            {
                Name = T(prefix), Price = "<color=#D2BFFF>" + price + " ◆</color>", Tyrium = price,
                Buy = () => Boosters.Buy(_profile, kind, DateTime.UtcNow, DateTime.Now), After = Changed,
            };
            GUI.enabled = was;
        }
    }

    /// <summary>Hoe lang de boost nog loopt, in eenheden die bij de lengte passen.</summary>
    public static string BoosterLeft(TimeSpan left)
    {
        // Picks units by size: 1 day 5 h 30 m gives "1d 5h", 2 h 5 m gives "2h 05m", and 30
        // seconds gives "1m" because minutes are raised to at least 1.
        if (left.TotalDays >= 1) return string.Format("{0}d {1}h", (int)left.TotalDays, left.Hours);
        if (left.TotalHours >= 1) return string.Format("{0}h {1:00}m", left.Hours, left.Minutes);
        return string.Format("{0}m", Math.Max(1, left.Minutes));
    }

    /// <summary>Het kaartje met de naam van een set en hoeveel stukken je ervan draagt.</summary>
    void SetMark(Rect card, Rect bar, ChibiSets.Set set)
    {
        var rarity = SetColor(set);
        NeonGui.Frame(card, rarity, 2);
        // have and total count how many of the set's pieces are among the pieces the profile
        // currently wears.
        var (have, total, _) = ChibiSets.Progress(set, ChibiSets.Worn(_profile));
        // The bar gets a 22% tint of the rarity color plus a solid 3-pixel strip in full color
        // along its left edge.
        NeonGui.Fill(bar, new Color(rarity.r, rarity.g, rarity.b, 0.22f));
        NeonGui.Fill(new Rect(bar.x, bar.y, 3, bar.height), rarity);
        TextFit.Label(new Rect(bar.x + 8, bar.y, bar.width - 12, bar.height), T("shop.set_piece", ChibiSets.Name(set), have, total),
            new GUIStyle(NeonGui.Small) { fontSize = 12, wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft });
        HoverText.Request(bar, SetPiecesText(set));
    }

    /// <summary>Overzicht van alle sets: per set info, stukken en een voorbeeld.</summary>
    void DrawSetsOverview(Rect area)
    {
        var owned = ChibiSets.Worn(_profile);
        TextFit.Label(new Rect(area.x, area.y, area.width, 40),
            T("sets.intro"),
            new GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 13 });
        var list = new Rect(area.x, area.y + 44, area.width, area.height - 44);

        // Links de info, in het midden de stukken, rechts een voorbeeld van de set.
        // Is er te weinig ruimte, dan gaan de stukken in twee rijen.
        var inner = list.width - 18;
        // Layout example for inner = 1000: infoW = clamp(270, 190, 250) = 250, previewW =
        // clamp(290, 200, 300) = 290, and freeW = 1000 − 250 − 290 − 24 = 436.
        var infoW = Mathf.Clamp(inner * 0.27f, 190, 250);
        var previewW = Mathf.Clamp(inner * 0.29f, 200, 300);
        var freeW = inner - infoW - previewW - 24;
        var perRow = 8;
        // With 8 per row the cell is (436 − 56) / 8 = 47.5, which is below 80. That switches to 4
        // per row, giving (436 − 24) / 4 = 103.
        var cell = Mathf.Min(104f, (freeW - 8 * (perRow - 1)) / perRow);
        if (cell < 80)
        {
            perRow = 4;
            cell = Mathf.Min(104f, (freeW - 8 * (perRow - 1)) / perRow);
        }
        var cellGap = cell + 4;
        // The row height assumes at most 8 pieces per set. In the example, ceil(8/4) = 2 rows of
        // 107 + 6 plus 10 gives 236, which is above the minimum of 132.
        var pieceH = Mathf.Max(132, 10 + Mathf.Ceil(8f / perRow) * (cellGap + 6));
        // Gewone sets, de geluksets eerst; Rang, Supporter en Founder krijgen een eigen rij.
        var sets = ChibiSets.Sets.Where(s =>
            !s.IsRankSet && !s.IsSupporter && !s.IsEvent && !s.IsCollection && !s.IsFounder)
            .OrderBy(s => s.IsLuck ? 0 : 1)
            .ToList();
        // The founder set is only looked up while BetaSets.FounderForSale is set; otherwise
        // founder stays null and no row or height is reserved for it.
        var supporter = ChibiSets.Sets.FirstOrDefault(s => s.IsSupporter);
        var founder = BetaSets.FounderForSale ? ChibiSets.Sets.FirstOrDefault(s => s.IsFounder) : null;
        var rankH = pieceH + 70;
        var rowH = pieceH + SlotRowH;
        // Vertical order is the founder row at the top when present, then the regular sets from
        // rankY, then the rank row, then the supporter row. The total height adds these parts in
        // the same order.
        var rankY = founder != null ? rowH + 10 : 0;
        var total = rankY + sets.Count * (pieceH + 10) + rankH + 10 + (supporter != null ? rowH + 10 : 0);
        _setsScroll = UiKit.BeginScroll(list, _setsScroll, new Rect(0, 0, inner, total));

        // The rank row sits directly below the last regular set and is drawn before the loop. The
        // supporter row is placed against its yMax.
        var row = new Rect(0, rankY + sets.Count * (pieceH + 10), inner, rankH);
        DrawRankSetRow(row, infoW, perRow, cell, 8, cellGap, previewW);

        // Supporter and founder are appended after the regular sets, so regular sets keep their
        // index i for the row position. These two get their positions from the special cases
        // below.
        if (supporter != null) sets.Add(supporter);
        if (founder != null) sets.Add(founder);
        for (var i = 0; i < sets.Count; i++)
        {
            var set = sets[i];
            var rarity = SetColor(set);
            // A founder row always goes to y 0 and a supporter row goes below the rank row, both
            // with the taller rowH. Every other row is stacked by index at pieceH + 10 per row.
            var row2 = set.IsFounder
                ? new Rect(0, 0, inner, rowH)
                : set.IsSupporter ? new Rect(0, row.yMax + 10, inner, rowH) : new Rect(0, rankY + i * (pieceH + 10), inner, pieceH);
            UiKit.Card(row2, false, rarity);
            NeonGui.Fill(new Rect(row2.x + 2, row2.y + 2, 6, row2.height - 4), rarity);

            var (have, total2, unlocked) = ChibiSets.Progress(set, owned);
            // Event sets use the Tyrium text and color, credit sets use the Credits ones, and
            // every other set falls back to the luck text and color.
            var unlockKey = set.IsEvent ? "sets.tyrium_now" : set.IsCredits ? "sets.credits_now" : "sets.luck_now";
            var unlockColor = set.IsEvent ? "#D2BFFF" : set.IsCredits ? "#FFD24A" : "#87CEEB";
            var tw = infoW - 24;
            UiKit.Text(new Rect(row2.x + 18, row2.y + 8, tw, 26), ChibiSets.Name(set),
                20, TextAnchor.MiddleLeft, Color.white, -1);
            if (set.IsEvent) HoverText.Request(new Rect(row2.x + 18, row2.y + 8, tw, 26), T("sets.event_how." + set.id));
            HoverText.Request(new Rect(row2.x + 18, row2.y + 8, tw, 46), SetPiecesText(set));
            TextFit.Label(new Rect(row2.x + 18, row2.y + 34, tw, 20), T("sets.progress", have, total2), NeonGui.Small);
            // The unlock line is only shown when Progress reports an unlocked value above zero;
            // that value is passed to the text divided by ten.
            if (unlocked > 0) TextFit.Label(new Rect(row2.x + 18, row2.y + 54, tw, 20),
                "<color=" + unlockColor + ">" + T(unlockKey, unlocked / 10f) + "</color>", NeonGui.Small);
            TextFit.Label(new Rect(row2.x + 18, row2.y + 76, tw, row2.height - 80),
                "<color=" + unlockColor + ">" + ChibiSets.Steps(set, "\n") + "</color>",
                new GUIStyle(NeonGui.Small) { fontSize = 11, wordWrap = true, alignment = TextAnchor.UpperLeft });

            for (var j = 0; j < set.items.Count; j++)
            {
                // Pieces fill a grid left to right. With perRow 4, piece 5 lands in column 1 of
                // row 1, offset by cell + 8 horizontally and cellGap + 6 vertically.
                var wedge = new Rect(row2.x + infoW + (j % perRow) * ((float)cell + 8), row2.y + 8 + (j / perRow) * (cellGap + 6), cell, cellGap);
                DrawSetPiece(wedge, set.items[j], owned.Contains(set.items[j]));
            }
            var peek = new Rect(row2.xMax - previewW - 10, row2.y + 6, previewW, row2.height - 12);
            NeonGui.Fill(peek, new Color(0, 0, 0, 0.18f));
            DrawSetPreview(peek, set);
            TryOnSet(peek, set);
            // These are drawn after the row's contents so their frames and buttons lie on top.
            // They only run at the list index where that set was appended.
            if (set.IsSupporter && i == sets.IndexOf(supporter)) SupporterRow(row2, infoW, set);
            if (set.IsFounder && i == sets.IndexOf(founder)) FounderRow(row2, infoW, set);
        }
        // Closes the scroll view opened by UiKit.BeginScroll above.
        GUI.EndScrollView();
    }


    /// <summary>De rij van de Rangset: kies een modus en een rang, en zie welke stukken
    /// daarbij horen en welke je al hebt.</summary>
    void DrawRankSetRow(Rect row, float infoW, int perRow, float cell, float cellGap, float pieceH, float previewW)
    {
        (int mode, int rank) preview = _rankPreview.TryGetValue("__set", out var p)
            ? p : (0, Mathf.Max(1, RankedRanks.RankOf(_profile, RankMode.Ranked)));

        // Fill colors for the three mode dots; index i is both the dot position and the RankMode
        // value cast from it.
        Color[] frame = { new(0.93f, 0.94f, 0.96f), new(0.25f, 0.50f, 0.95f), new(0.85f, 0.15f, 0.15f) };
        UiKit.Card(row, false, RankSetRed);
        UiKit.Edge(row, RankSetRed, true, false);
        NeonGui.Fill(new Rect(row.x + 2, row.y + 2, 6, row.height - 4), RankSetRed);
        var tx = row.x + 18;
        var tw = infoW - 24;
        UiKit.Text(new Rect(tx, row.y + 8, tw, 26), T("rankset.title"), 20,
            TextAnchor.MiddleLeft, Color.white, -1);
        // Counts how many keys of RankPiecePrices the profile owns, shown against the total number
        // of priced rank pieces.
        var bought = Cosmetics.RankPiecePrices.Keys.Count(t => Cosmetics.OwnsRankPiece(_profile, t));
        TextFit.Label(new Rect(tx, row.y + 34, tw, 20), T("rankset.bought", bought, Cosmetics.RankPiecePrices.Count), NeonGui.Small);

        // Modus en rang van het voorbeeld zelf uit te kiezen.
        for (var i = 0; i < 3; i++)
        {
            var dot = new Rect(tx + i * 26, row.y + 58, 20, 20);
            NeonGui.Fill(dot, frame[i]);
            NeonGui.Frame(dot, preview.mode == i ? Color.white : new Color(0, 0, 0, 0.6f), preview.mode == i ? 2 : 1);
            HoverText.Request(dot, RankBadge.ModeName((RankMode)i));
            // A click only changes the mode in the local tuple; the rank is kept and the tuple is
            // written back to _rankPreview further down.
            if (NavGui.Button(dot, GUIContent.none, GUIStyle.none)) preview = (i, preview.rank);
        }
        var slided = RankSlider(new Rect(tx, row.y + 86, tw, 14), preview.rank);
        // Whatever the slider returns is clamped to ranks 1 through 10.
        preview = (preview.mode, Mathf.Clamp(slided, 1, 10));
        TextFit.Label(new Rect(tx, row.y + 98, tw, 18),
            "<color=#FFD24A>" + T(RankedRanks.NameKey(preview.rank)) + "</color>", new GUIStyle(NeonGui.Small) { fontSize = 12 });
        TextFit.Label(new Rect(tx, row.y + 118, tw, row.height - 122),
            "<color=#AAB>" + T("rankset.how") + "</color>",
            new GUIStyle(NeonGui.Small) { fontSize = 11, wordWrap = true, alignment = TextAnchor.UpperLeft });

        // Saved every frame so the chosen mode and rank survive to the next frame; the first
        // default is mode 0 and the player's Ranked rank, at least 1.
        _rankPreview["__set"] = preview;

        // De avatarstukken, dan vlag, sticker en trofee, elk voor de gekozen modus en rang.
        var rankItems = RankSets.AvatarPieces.Select(pc => pc.Item2)
            .Concat(new[] { "vlag", "sticker", "trofee" })
            .Select(t => (key: t, slot: RankSets.KeyOf(t, (RankMode)preview.mode, preview.rank)))
            .ToList();
        for (var i = 0; i < rankItems.Count; i++)
        {
            // The same grid as the regular sets: column i % perRow, row i / perRow, using the
            // spacing and height passed in by the caller.
            var wedge = new Rect(row.x + infoW + (i % perRow) * ((float)cell + cellGap), row.y + 8 + (i / perRow) * (pieceH + 6), cell, pieceH);
            DrawSetPiece(wedge, rankItems[i].slot, Cosmetics.OwnsRankPiece(_profile, rankItems[i].key));
        }

        // Rechts het voorbeeld; wie het al past, ziet de gekozen rang direct mee wisselen.
        var peek = new Rect(row.xMax - previewW - 10, row.y + 6, previewW, row.height - 12);
        NeonGui.Fill(peek, new Color(0, 0, 0, 0.18f));
        // A temporary set is built from the slots for the chosen mode and rank, so the shared
        // preview and try-on code can show it like any other set.
        var look = new ChibiSets.Set { id = "rang_preview", items = rankItems.Select(k => k.slot).ToList() };
        DrawSetPreview(peek, look);

        // This only runs when the rank set was being tried on last frame. The held pieces are then
        // swapped for the current mode and rank, so the worn preview follows the dots and slider.
        if (_rankSetTried && _setHeldId == "rang_preview" && _setHeld.Count > 0)
        {
            foreach (var h in _setHeld)
            {
                var (slot, key) = h;
                // An entry is only removed when its held key still equals the one placed here, so
                // a piece the player has changed since is kept.
                if (_held.TryGetValue(slot, out var back) && back.Item1 == key) _held.Remove(slot);
            }
            _setHeld.Clear();
            foreach (var slot in look.items)
            {
                // Slot strings have the form part/key. Parts that are not in AvatarLook.Slots are
                // skipped, and the key is stored with the catalog's default color, or 0 when the
                // catalog has no entry.
                var cut = slot.IndexOf('/');
                var part = slot[..cut];
                if (System.Array.IndexOf(AvatarLook.Slots, part) < 0) continue;
                var key = slot[(cut + 1)..];
                _held[part] = (key, ChibiCatalog.Get(part, key)?.defaultColor ?? 0);
                _setHeld.Add((part, key));
            }
        }
        TryOnSet(peek, look);
        // Recomputed after TryOnSet, so it is true only while pieces are still held and the held
        // set is this rank preview.
        _rankSetTried = _setHeld.Count > 0 && _setHeldId == look.id;
    }

    /// <summary>De supporter-rij — met een eigen rand en de koopknop voor het Black Tyrant-pakket.</summary>
    void SupporterRow(Rect row, float infoW, ChibiSets.Set set)
    {
        // A 5-pixel black frame with a thin gold line inside it marks the supporter row apart from
        // the regular rows.
        NeonGui.Frame(row, Color.black, 5);
        NeonGui.Frame(new Rect(row.x + 5, row.y + 5, row.width - 10, row.height - 10),
            new Color(1f, 0.82f, 0.29f, 0.6f), 1);
        FitLine(new Rect(row.x + 18, row.yMax - 66, infoW - 24, 22), "<b><color=#FFD24A>" + T("supporter.thanks") + "</color></b>", 14);
        var btn = new Rect(row.x + 18, row.yMax - 42, infoW - 24, 34);
        // Once the profile has BlackTyrant, only a disabled "owned" button is drawn; GUI.enabled
        // is restored right after it.
        if (_profile.BlackTyrant)
        {
            var was = GUI.enabled;
            GUI.enabled = false;
            NavGui.Button(btn, T("supporter.owned"), SmallButton);
            GUI.enabled = was;
        }
        else if (UiKit.Button(btn, "<color=#D2BFFF>" + string.Format("{0:N0} ◆", 2500L) + "</color>", UiKit.Kind.Plate, null, 15) && EnoughTyrium(25000000L))
            _pendingLook = new PendingLook
            {
                Name = ChibiSets.Name(set),
                Price = "<color=#D2BFFF>" + string.Format("{0:N0} ◆", 2500L) + "</color>",
                Tyrium = 2500L,
                Picture = pic =>
                {
                    // The picture is loaded on each call, and it is drawn only during Repaint and
                    // only when the resource was found.
                    var tex = Resources.Load<Texture2D>("UI/black_tyrant_emblem");
                    if (tex != null && Event.current.type == EventType.Repaint) GUI.DrawTexture(pic, tex, ScaleMode.ScaleToFit, true);
                },
                Buy = () => Cosmetics.BuySupporterSet(_profile, RankSets.SupporterKeys),
                After = () => { _heartAt = Time.unscaledTime; _heartText = "supporter.thanks"; },
            };
    }

    /// <summary>De Founders-rij — met een eigen rand en de koopknop voor credits.</summary>
    void FounderRow(Rect row, float infoW, ChibiSets.Set set)
    {
        NeonGui.Frame(row, Color.black, 5);
        NeonGui.Frame(new Rect(row.x + 5, row.y + 5, row.width - 10, row.height - 10),
            new Color(1f, 0.82f, 0.29f, 0.8f), 2);
        var thanks = new Rect(row.x + 18, row.yMax - 82, infoW - 24, 38);
        TextFit.Label(thanks, "<b><color=#FFD24A>" + T("founder.thanks") + "</color></b>",
            new GUIStyle(NeonGui.Label) { fontSize = 14, wordWrap = true, alignment = TextAnchor.LowerLeft });
        HoverText.Request(thanks, T("founder.about"));
        var btn = new Rect(row.x + 18, row.yMax - 42, infoW - 24, 34);
        // Owners get a disabled "owned" button and the method returns before the purchase button
        // is drawn.
        if (_profile.Founder)
        {
            var was = GUI.enabled;
            GUI.enabled = false;
            NavGui.Button(btn, T("founder.owned"), SmallButton);
            GUI.enabled = was;
            return;
        }
        var enabled = GUI.enabled;
        // The button is only clickable with at least 200,000 credits. GUI.enabled is restored
        // before the click is handled, so the check does not affect later controls.
        GUI.enabled = enabled && _profile.Credits >= 200000L;
        var bought = UiKit.Button(btn, "<color=#FFD24A>" + string.Format("{0:N0} Credits", 200000L) + "</color>", UiKit.Kind.Plate, null, 15);
        GUI.enabled = enabled;
        if (bought) _pendingLook = new PendingLook
        {
            Name = ChibiSets.Name(set),
            Price = "<color=#FFD24A>" + string.Format("{0:N0} Credits", 200000L) + "</color>",
            Picture = pic => DrawSetPreview(pic, set),
            Buy = () =>
            {
                // Order matters here: if BuyFounderPack fails, the delegate returns false and
                // neither the server mark nor wearing the set happens. After a successful purchase
                // the profile is marked as founder and the set is put on.
                if (!Cosmetics.BuyFounderPack(_profile, RankSets.Founder)) return false;
                GameServer.MarkFounder(_profile);
                BetaSets.Wear(_profile, set);
                return true;
            },
            After = () => { _heartAt = Time.unscaledTime; _heartText = "founder.thanks"; },
        };
    }

    /// <summary>Tankkaart — naam, rol, beschrijving, de getallen en het special ervan.</summary>
    internal static string ClassInfo(TankDefinition def)
    {
        // A null definition gives an empty string rather than a card.
        if (def is null) return "";
        // The special line is only added when the effect is not None. The effect name is
        // lowercased to build the keys special.<effect> and special.desc.<effect>, and trailing
        // '!', '¡' and spaces are trimmed from the title.
        var special = def.Special.Effect == SpecialKind.None ? ""
            : "\n" + GameText.Get("class.special",
                GameText.Get("special." + def.Special.Effect.ToString().ToLowerInvariant()).TrimEnd('!', ' ', '¡'),
                GameText.Get("special.desc." + def.Special.Effect.ToString().ToLowerInvariant()));
        // Builds the card as a bold name with the role, then the description, then the numbers
        // line (hp, base delay, angle range, move range), then the optional special line.
        return "<b>" + TankName(def) + "</b> · " + GameText.Get("tank.role." + def.Role) + "\n" + GameText.Get("tank." + def.Id + ".desc") +
            "\n" + GameText.Get("class.numbers", def.Hp, def.BaseDelay, def.MinAngle, def.MaxAngle, def.MoveRange) + special;
    }
    
    /// <summary>De verfwinkel: kies romp of loop, filter op effen of patroon, en koop of breng aan.</summary>
    void DrawPaintShop(Rect area, OwnedTank tank)
    {
        var side = ShopSidebar(area, out var column);
        var left = column.x + 10;
        var wide = column.width - 20;
        var half = (wide - 6) / 2;
        var p = SideHead(column, column.y + 8, T("shop.kind"));
        p = LookKinds(left, p, half, 4);
        p = SideHead(column, p, T("look.on_tank"));

        // Target 0 is the hull and target 1 is the barrel. A paint id that PaintArt.Find does not
        // resolve is labeled as the team paint.
        var targets = new[] { ("look.paint_hull", tank.HullPaint), ("look.paint_barrel", tank.BarrelPaint) };
        for (var i = 0; i < targets.Length; i++)
        {
            var name = PaintArt.Find(targets[i].Item2)?.Name ?? T("look.paint_team");
            if (NeonGui.Choice(new Rect(left, p, wide, 28), T(targets[i].Item1) + ": " + name, _lookTarget == i)) _lookTarget = i;
            p += 32;
        }
        // Keeps _lookTarget within the two targets even if it held another value before this
        // screen.
        _lookTarget = Mathf.Clamp(_lookTarget, 0, targets.Length - 1);
        var current = _lookTarget == 0 ? tank.HullPaint : tank.BarrelPaint;

        // The team-paint button is disabled when the chosen target already has no paint, and
        // Wear("") clears it otherwise.
        GUI.enabled = !string.IsNullOrEmpty(current);
        if (NavGui.Button(new Rect(left, p, wide, 28), T("look.paint_team"), SmallButton)) Wear("");
        GUI.enabled = true;
        p += 40;

        p = SideHead(column, p, T("look.paint_kind"));
        var labels = new[] { "shop.all", "look.paint_plain", "look.paint_patterns" };
        for (int i = 0; i < labels.Length; i++)
            if (NeonGui.Choice(new Rect(left, p + i * 30, wide, 26), T(labels[i]), _paintFilter == i))
            {
                // Changing the filter resets the scroll position, because the shorter list may not
                // reach the old offset. Filter 0 shows every paint, 1 only plain ones and 2 only
                // patterns.
                _paintFilter = i;
                _lookScroll = Vector2.zero;
            }

        var shown = PaintArt.All.Where(x => _paintFilter == 0 || (_paintFilter == 1 ? !x.IsPattern : x.IsPattern)).ToList();
        var preview = side;
        // Columns are about 220 wide, at least one. For a usable width of 690, (690 + 10) / 220
        // gives 3 columns of (690 − 20) / 3 ≈ 223.
        var cols = Mathf.Max(1, (int)((preview.width - GroupGap + 10) / 220));
        var w = (preview.width - GroupGap - 10 * (cols - 1)) / cols;
        // Rounds up, so 7 paints in 3 columns need 3 rows, and each row takes 150 of the scroll
        // height.
        var rows = (shown.Count + cols - 1) / cols;
        _lookScroll = UiKit.BeginScroll(preview, _lookScroll, new Rect(0, 0, preview.width - GroupGap, rows * 150f));
        for (var i = 0; i < shown.Count; i++)
        {
            var paint = shown[i];
            // Each card is 140 high in a 150 slot, leaving a 10 gap between rows.
            var at = new Rect((i % cols) * (w + 10), (i / cols) * 150f, w, 140);
            var hex = ChibiCatalog.RarityHex(paint.Rarity);
            ColorUtility.TryParseHtmlString(hex, out var rarityColor);
            var ownIt = Cosmetics.OwnsDecoration(_profile, "paint", paint.Id, paint.Price);
            var wearing = current == paint.Id;
            UiKit.Card(at, wearing, new Color(rarityColor.r, rarityColor.g, rarityColor.b, 0.8f));
            // Hovering a card sets _tryDecorationNext to that paint's id.
            if (UiNav.Hover(at)) _tryDecorationNext = paint.Id;
            var ret = new Rect(at.x + 10, at.y + 10, 60, 60);
            var quote = new Rect(ret.x - 2, ret.y - 2, ret.width + 4, ret.height + 4);
            NeonGui.Fill(quote, UiKit.Outline);
            if (Event.current.type == EventType.Repaint) GUI.DrawTexture(ret, PaintArt.Swatch(paint.Id), ScaleMode.StretchToFill, false);
            TextFit.Label(new Rect(at.x + 80, at.y + 10, at.width - 88, 24), "<b>" + paint.Name + "</b>",
                new GUIStyle(NeonGui.Label) { fontSize = 15, wordWrap = false, clipping = TextClipping.Clip });
            TextFit.Label(new Rect(at.x + 80, at.y + 34, at.width - 88, 20), "<color=" + hex + ">" + T(paint.IsPattern ? "look.paint_pattern" : "look.paint_plain_one") + "</color>",
                new GUIStyle(NeonGui.Small) { wordWrap = false, clipping = TextClipping.Clip });
            if (ownIt)
            {
                TextFit.Label(new Rect(at.x + 80, at.y + 54, at.width - 88, 20), "<color=" + Palette.Good("#7CFF8C") + ">" + T("planner.owned") + "</color>", NeonGui.Small);
                // An owned paint that is already on the target shows a disabled "placed" button;
                // otherwise the button applies it.
                GUI.enabled = !wearing;
                if (NavGui.Button(new Rect(at.x + 8, at.yMax - 40, at.width - 16, 32), wearing ? T("look.placed") : T("look.paint_apply"), SmallButton)) Wear(paint.Id);
                GUI.enabled = true;
            }
            else BuyButtons(new Rect(at.x + 8, at.yMax - 40, at.width - 16, 32), paint.Price, paint.Rarity,
                () => Cosmetics.BuyDecoration(_profile, "paint", paint.Id, paint.Price),
                () => Cosmetics.BuyDecorationWithTyrium(_profile, "paint", paint.Id, paint.Price),
                paint.Name, pic => DrawSwatch(pic, paint), () => Wear(paint.Id));
        }
        GUI.EndScrollView();
    }

    /// <summary>Puts a paint on the chosen target (0 hull, 1 barrel); an empty id is the team paint.</summary>
    void Wear(string id)
    {
        // Writes to the profile's current tank and then calls Changed.
        var tank = _profile.Current;
        if (_lookTarget == 0) tank.HullPaint = id;
        else tank.BarrelPaint = id;
        Changed();
    }

    /// <summary>The paint's swatch as the picture of the purchase screen.</summary>
    static void DrawSwatch(Rect pic, PaintArt.Paint paint)
    {
        // Drawn only during Repaint, like the swatches in the shop grid.
        if (Event.current.type == EventType.Repaint) GUI.DrawTexture(pic, PaintArt.Swatch(paint.Id), ScaleMode.StretchToFill, false);
    }
}
