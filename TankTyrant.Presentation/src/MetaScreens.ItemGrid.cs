namespace TankTyrant.Presentation.Game;

using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Bots;
using TankTyrant.Meta;
using TankTyrant.Pad;
using TankTyrant.Sim;
using TankTyrant.Sim.Stats;
using UnityEngine;

public sealed partial class MetaScreens
{
    private void DrawItemGrid(Rect view, List<ItemDefinition> items, int tankBonus)
    {
        // Each column needs 244px, the card plus its 8px gap. Adding 8 back lets the last column
        // go without a trailing gap. Max(1) keeps at least one column even in a narrow view, so
        // the divisions below never divide by zero.
        var cols = Mathf.Max(1, Mathf.FloorToInt((view.width - GroupGap + 8f) / 244f));
        // The cards share the width left after cols-1 gaps of 8px, so they stretch to fill the row
        // exactly.
        var cellW = (view.width - GroupGap - 8f * (cols - 1)) / cols;
        // This is ceiling division, so a partly filled last row still counts. For example, 10
        // items in 4 columns give 3 rows, and an empty list gives 0 rows.
        var rows = (items.Count + cols - 1) / cols;
        var content = new Rect(0f, 0f, view.width - GroupGap, rows * (CardH + 8f));

        // Wheel scroll for grids, off touch — but the scrollbar / a thin right
        // strip moves it directly.
        var ev = Event.current;
        // A press in the right 20px strip is taken as grabbing the scrollbar. The flag stays as
        // set until the next press inside the view.
        if (ev.type == EventType.MouseDown && view.Contains(ev.mousePosition))
            _dragFromScrollbar = ev.mousePosition.x >= view.xMax - 20f;
        // The wheel is ignored on touch and while the scrollbar strip holds the drag, so the two
        // never move the grid against each other.
        if (!TouchControls.On && ev.type == EventType.ScrollWheel && !_dragFromScrollbar
            && view.Contains(ev.mousePosition))
        {
            // The offset is clamped to 0..(content height - view height). Max(0) stops a grid
            // shorter than the view from getting a negative limit.
            _gridScroll.y = Mathf.Clamp(_gridScroll.y - ev.delta.y, 0f, Mathf.Max(0f, content.height - view.height));
            // Using the event keeps the scroll view from applying the same wheel step a second
            // time.
            ev.Use();
        }
        // BeginScroll returns the new offset, which has to be stored or the drag would be lost on
        // the next frame.
        _gridScroll = UiKit.BeginScroll(view, _gridScroll, content, false);
        // Only the rows that overlap the visible band are drawn, so a long catalogue costs only
        // about one screen of cards.
        var first = Mathf.Max(0, Mathf.FloorToInt(_gridScroll.y / (CardH + 8f)));
        // last is clamped to rows-1. With no items it is -1, and the loop below never runs.
        var last = Mathf.Min(rows - 1, Mathf.CeilToInt((_gridScroll.y + view.height) / (CardH + 8f)));
        for (var r = first; r <= last; r++)
            for (var c = 0; c < cols; c++)
            {
                var i = r * cols + c;
                // This break handles the partly filled last row.
                if (i >= items.Count) break;
                DrawItemCard(new Rect(c * (cellW + 8f), r * (CardH + 8f), cellW, CardH), items[i], tankBonus);
            }
        GUI.EndScrollView();
    }

    /// The four pieces a set needs — which are worn and which you own — for the
    /// piece-pips on a set item's shop card.
    private List<(ItemSlot Slot, bool Equipped, bool Owned)> ModuleSetPieces(SetDefinition set)
    {
        var tank = _profile.Current;
        var list = new List<(ItemSlot, bool, bool)>();
        foreach (ItemSlot slot in Enum.GetValues(typeof(ItemSlot)))
        {
            // A piece of this set made for this slot.
            bool IsModuleMember(ItemInstance instance)
            {
                var def = instance == null ? null : ItemCatalog.Item(instance.DefinitionId);
                return def != null && def.Set == set.Id && def.Slot == slot;
            }
            // With no current tank nothing counts as worn, and the owned flag then rests on the
            // inventory alone.
            var worn = tank != null && IsModuleMember(_profile.Find(tank.Equipped[(int)slot]));
            list.Add((slot, worn, worn || _profile.Inventory.Any(IsModuleMember)));
        }
        return list;
    }

    /// The item-level (gain) as a trend chip: ▲ +N green / ▼ N red / — in
    /// neutral ink.
    private static void GainPill(Rect r, int gain)
    {
        // Zero gain gets a faint white fill and an "=" label with no outline, so a neutral chip
        // reads quieter than a change.
        var fill = gain > 0 ? Palette.GoodColor(new Color(0.16f, 0.62f, 0.30f))
            : gain < 0 ? Palette.BadColor(new Color(0.72f, 0.20f, 0.20f)) : new Color(1f, 1f, 1f, 0.10f);
        UiKit.Round(r, fill);
        UiKit.Text(r, gain > 0 ? $"▲ +{gain}" : gain < 0 ? $"▼ {gain}" : "=", 13, TextAnchor.MiddleCenter, Color.white,
            gain != 0 ? 1.2f : 0f, UiKit.Heading);
    }

    private void DrawItemCard(Rect r, ItemDefinition item, int tankBonus)
    {
        var lvl = HexColor(StatFormat.LevelColor(item.Level));
        var selected = item.Id == _shopSelected;
        // A selected card drops the level-colour tint and uses the selected look.
        UiKit.Card(r, selected, selected ? null : new Color(lvl.r, lvl.g, lvl.b, 0.75f));
        if (item.Kind == ItemKind.SetPiece)
        {
            var ribbon = new Rect(r.xMax - 46f, r.y + 4f, 42f, 18f);
            NeonGui.Fill(ribbon, Palette.GoodColor(new Color(0.48f, 1f, 0.55f)));
            UiKit.Text(ribbon, T("shop.set_ribbon"), 12, TextAnchor.MiddleCenter, Color.black, 0f, UiKit.Heading);
        }

        var icon = new Rect(r.x + 6f, r.y + 6f, 56f, 56f);
        ItemIcon.Draw(icon, item);
        if (UiNav.Hover(icon))
        {
            ItemTooltip.Request(item, null, _profile, _profile.Current);
            // This is gated on Repaint so the onboarding visit is reported once per frame rather
            // than once for every IMGUI event pass.
            if (item.Kind == ItemKind.SetPiece && Event.current.type == EventType.Repaint)
            {
                OnboardingUi.Visit(_profile, "sets");
                OnboardingUi.Report(_profile, "view_set");
            }
        }
        var gain = UpgradeGain(item);
        var gainChip = new Rect(r.x + 6f, r.y + 67f, 56f, 18f);
        GainPill(gainChip, gain);
        HoverText.Request(gainChip, T("shop.gain_tip"));

        // Set-piece cards give up 48px of name width so the name does not run under the set ribbon at
        // the top right.
        var tx = r.width - 72f - (item.Kind == ItemKind.SetPiece ? 48 : 0);
        TextFit.Label(new Rect(r.x + 68f, r.y + 4f, tx, 20f),
            StatFormat.ItemName(item), new GUIStyle(NeonGui.Label) { fontSize = 13, clipping = TextClipping.Clip });
        var specialty = SpecialtyText(item, null);
        TextFit.Label(new Rect(r.x + 68f, r.y + 22f, r.width - 72f, 16f), specialty,
            new GUIStyle(NeonGui.Small) { fontSize = 11 });
        TextFit.Label(new Rect(r.x + 68f, r.y + 38f, r.width - 72f, 16f),
            ItemLevelText(null, item), new GUIStyle(NeonGui.Small) { fontSize = 11, clipping = TextClipping.Clip });

        // Under the level, each stat's preview roll (the middle of its range),
        // one line apiece — two for a set piece, three otherwise.
        var preview = LoadoutCalculator.PreviewValues(item, 0, tankBonus);
        // A set piece shows one stat line fewer, leaving room for the set board drawn at y+90.
        var statLines = item.Set == null ? 3 : 2;
        for (var k = 0; k < preview.Count && k < statLines; k++)
        {
            (StatId Stat, int Min, int Max) pv = preview[k];
            TextFit.Label(new Rect(r.x + 68f, r.y + SlotStep + k * 15, r.width - 72f, 15f),
                "<color=" + Palette.Good("#3CFF5A") + ">" + T("stat." + pv.Stat) + " " + StatFormat.Value(pv.Stat, (pv.Min + pv.Max) / 2) + "</color>",
                new GUIStyle(NeonGui.Small) { fontSize = 10, clipping = TextClipping.Clip });
        }

        var set = ItemCatalog.Set(item.Set);
        if (set != null)
        {
            var board = new Rect(r.x + 6f, r.y + 90f, r.width - 12f, 20f);
            var setGreen = Palette.GoodColor(new Color(0.48f, 1f, 0.55f));
            const float badge = 20f;
            var worn = ModuleSetPieces(set).Count(p => p.Equipped);
            NeonGui.Fill(board, new Color(setGreen.r, setGreen.g, setGreen.b, 0.18f));
            NeonGui.Fill(new Rect(board.x, board.y, 3f, board.height), setGreen);
            ClassLogo.Draw(new Rect(board.x + 6f, board.y, badge, badge), set.TankId, 0);
            TextFit.Label(new Rect(board.x + 10f + badge, board.y, board.width - 14f - badge, board.height), T("shop.set_piece", set.Name, worn, 18),
                new GUIStyle(NeonGui.Small) { fontSize = 12, wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft });
        }

        // Every item can be bought with its level's Tokens or with Credits.
        var tokenPrice = Economy.TokenPrice(item);
        var creditPrice = Economy.CreditPrice(item);
        var actionW = (r.width - GroupGap) / 2f;
        var full = Economy.InventoryFull(_profile);
        // Tokens are kept per level, so only tokens of the item's own level pay for it. A full
        // inventory disables both buy buttons.
        GUI.enabled = !full && !(_profile.Tokens[item.Level] < tokenPrice);
        // The buttons only record a pending confirmation, and nothing is spent here.
        if (NavGui.Button(new Rect(r.x + 6f, r.yMax - 34f, actionW, 28f),
            T("shop.buy_tokens", tokenPrice, T(ItemLevels.NameKeys[item.Level])) ?? "", new GUIStyle(NeonGui.Button) { fontSize = 11 }))
            _confirmBuy = (item.Id, true);
        GUI.enabled = !full && !(_profile.Credits < creditPrice);
        if (NavGui.Button(new Rect(r.x + 12f + actionW, r.yMax - 34f, actionW, 28f),
            T("shop.buy_credits", ShortNumber(creditPrice)), new GUIStyle(NeonGui.Button) { fontSize = 11 }))
            _confirmBuy = (item.Id, false);
        // This restores GUI.enabled so controls drawn after this card are not left greyed out.
        GUI.enabled = true;

        // Select by clicking the card's body (not the buttons inside it).
        if (NavGui.Button(new Rect(r.x, r.y, r.width, r.height - 38f), GUIContent.none, GUIStyle.none))
            _shopSelected = item.Id;
    }

    /// <summary>
    /// The style is created once, on first use, and reused after that.
    /// </summary>
    private static GUIStyle SmallButton => _smallButton ??= new GUIStyle(NeonGui.Button)
    {
        fontSize = 12,
        clipping = TextClipping.Clip,
        padding = new RectOffset(8, 8, 2, 6),
    };

    /// Credit figure with thousands / K / M suffixes so the shop cards stay uniform.
    private static string ShortNumber(long n)
    {
        // For example, 1,500,000 becomes "1.5M".
        if (n >= 1_000_000) return $"{n / 1_000_000f:0.##}M";
        // Integer division truncates, so 12,999 shows as "12k". Figures under 10,000 keep group
        // separators, such as "9,999".
        return n >= 10_000 ? $"{n / 1000}k" : n.ToString("N0");
    }

    /// The gem shop: an explainer sidebar, the special gems on top, a specialty
    /// card per primary stat, then the stat gems' grid, each row previewing its
    /// value at your tier.
    private void DrawGemShop(Rect area)
    {
        var shop = ShopSidebar(area, out var side);
        var expl = new GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 13, alignment = TextAnchor.UpperLeft };
        var yexp = side.y + 10f;
        foreach (var (head, hex, body) in new[] { (T("stat.AntiAir"), "#73D9FF", T("kit.explain_aa")), (T("stat.ReflectDome"), "#FFD24A", T("kit.explain_reflect")), (T("kit.specialty_title"), "#FFB347", T("kit.specialty_about")), (T("kit.explain_stats_title"), "#FFFFFF", T("kit.about")) })
        {
            TextFit.Label(new Rect(side.x + 10f, yexp, side.width - 20f, 22f), $"<b><color={hex}>{head}</color></b>", new GUIStyle(NeonGui.Label) { fontSize = 15 });
            var h = expl.CalcHeight(new GUIContent(body), side.width - 20f);
            TextFit.Label(new Rect(side.x + 10f, yexp + 22f, side.width - 20f, h), body, expl);
            yexp += 22f + h + 14f;
        }
        // The special gems in one strip at the top.
        var special = ItemCatalog.Gems.Where(g => g.Special).ToList();
        // Max(1) avoids a division by zero when no gems are special. In that case the loop draws
        // nothing.
        var specialW = (shop.width - 8 * (special.Count - 1)) / Mathf.Max(1, special.Count);
        for (var i = 0; i < special.Count; i++)
        {
            var gem = special[i];
            var row = new Rect(shop.x + i * (specialW + 8f), shop.y, specialW, 92f);
            var energyGem = gem.Stat == StatId.AntiAir;
            UiKit.Card(row, false, energyGem ? new Color(1f, 0.78f, 0.10f, 0.9f) : new Color(0.45f, 0.85f, 1f, 0.9f));
            HoverText.Request(row, HoverText.Describe(gem.Stat) + "\n" + T("kit.special_hint." + gem.Stat));
            var owned = _profile.GemInventory.Count(id => id == gem.Id);
            // A fixed 28px title above a wrapped note, the pair measured and
            // centred on the card as one block.
            var descW = row.width - 130f;
            var note = "<color=#AAB>" + T("kit.special_hint." + gem.Stat) + "</color>";
            var noteStyle = new GUIStyle(NeonGui.Small) { wordWrap = true, alignment = TextAnchor.UpperLeft };
            // The note is capped at 48px so it fits inside the 92px card.
            var noteH = Mathf.Min(48f, noteStyle.CalcHeight(new GUIContent(note), descW));
            var blockH = 28f + noteH;
            // The block is centred but kept at least 6px below the card's top edge.
            var blockY = row.y + Mathf.Max(6f, (row.height - 2f - blockH) / 2f) - 1.5f;
            UiKit.Text(new Rect(row.x + 16f, blockY, descW, 26f), T("stat." + gem.Stat) + (owned > 0 ? $"  <color={Palette.Good("#7CFF8C")}>×{owned}</color>" : ""), 18, TextAnchor.MiddleLeft, energyGem ? UiKit.Gold : new Color(0.55f, 0.9f, 1f), 0f, UiKit.Body);
            TextFit.Label(new Rect(row.x + 16f, blockY + 28f, descW, noteH), note, noteStyle);
            // This disables the buy plate when Credits fall short, and is reset right after so
            // later controls stay enabled.
            GUI.enabled = _profile.Credits >= Economy.GemPrice(gem);
            // Vertically centred on the card.
            if (UiKit.Button(new Rect(row.xMax - 112f, row.center.y - 17f, 104f, 34f),
                ShortNumber(Economy.GemPrice(gem)) + " Cr", UiKit.Kind.Plate, null, 14, false))
                _confirmKit = gem.Id;
            GUI.enabled = true;
        }

        // Below the special strip: one specialty card per primary stat.
        var primArea = new Rect(shop.x, shop.y + 92f + 12f, shop.width, shop.height - 92f - 12f);
        // Four cards share the width, with three 8px gaps between them.
        var inShopW = (primArea.width - 24f) / 4f;
        for (var pi = 0; pi < ItemCatalog.Primaries.Length; pi++)
        {
            var prim = ItemCatalog.Primaries[pi];
            var card = new Rect(primArea.x + pi * (inShopW + 8f), primArea.y, inShopW, 104f);
            var orange = SpecialtyOrange;
            UiKit.Card(card, false);
            UiKit.Edge(card, orange, false, false);
            HoverText.Request(card, HoverText.Describe(BaseValues.StatOf(prim)) + "\n" + T("kit.specialty_about"));
            UiKit.Text(new Rect(card.x + 14f, card.y + 8f, card.width - 28f, 26f), T("stat." + prim), 18, TextAnchor.MiddleLeft, orange, 0f, UiKit.Body);
            TextFit.Label(new Rect(card.x + 14f, card.y + 34f, card.width - 28f, 18f), "<color=#AAB>" + T("kit.specialty_card") + "</color>",
                new GUIStyle(NeonGui.Small) { fontSize = PageSize, clipping = TextClipping.Clip });
            // A specialty costs a flat 100k Credits and stays locked until the
            // "styles" onboarding step opens.
            var locked = Onboarding.IsLocked(_profile, "styles");
            // The specialty needs both the 100k Credits and the unlocked "styles" step.
            GUI.enabled = _profile.Credits >= 100_000 && !locked;
            var tokenRect = new Rect(card.x + 12f, card.yMax - 38f, card.width - 24f, 30f);
            // The tooltip on the locked plate explains how the step opens.
            if (locked) HoverText.Request(tokenRect, OnboardingUi.LockedText(_profile, "styles"));
            if (UiKit.Button(tokenRect, locked ? T("onboarding.locked_short", Onboarding.MatchesToGo(_profile, "styles")) : ShortNumber(100_000) + " Cr", UiKit.Kind.Plate, null, 14, false))
            {
                // Picking a specialty resets its item choice and scroll so the picker opens fresh.
                _specialtyFor = (int)prim;
                _specialtyItem = 0;
                _specialtyScroll = Vector2.zero;
            }
            GUI.enabled = true;
        }

        // The rest of the shop's area — below the specialty cards — so the stat
        // gems' grid fills the panel.
        var gemArea = new Rect(primArea.x, primArea.y + 104f + 12f, primArea.width, primArea.height - 104f - 12f);
        // The gems fill the whole remaining panel — the widest even grid whose
        // rows still fit its height.
        var gems = ItemCatalog.Gems.Where(g => !g.Special).OrderBy(g => g.Stat).ToList();
        // This is the widest column count whose 288px slots fit. The loop below may narrow it.
        var gemCols = Mathf.Max(1, (int)((gemArea.width + 8f) / 288f));
        // The search goes from widest to narrowest for a count that splits the gems evenly and
        // whose rows, at 52px plus 8px gaps, fit the height. For example, 12 gems with room for 5
        // columns settle on 4 columns of 3 rows. If none fits, the first width is kept.
        for (var gc = gemCols; gc >= 1; gc--)
            if (gems.Count % gc == 0 && gems.Count / gc * 52f + 8f * (gems.Count / gc - 1) <= gemArea.height) { gemCols = gc; break; }
        var gemRows = (gems.Count + gemCols - 1) / gemCols;
        var gemW = (gemArea.width - 8f * (gemCols - 1)) / gemCols;
        // Rows stretch to share the height but are capped at 64px.
        var gemH = Mathf.Min(64f, (gemArea.height - 8f * (gemRows - 1)) / gemRows);
        var kitList = gems;
        // The rows preview each gem's value at your tank's token tier (at least
        // tier 4).
        var yourTier = _profile.Current == null ? 1 : Mathf.Clamp(Economy.TokenLevelAtStake(_profile.Current, _profile) - 1, 1, 8);
        // The preview never drops below tier 4, the lowest tier the tooltip lists.
        var previewTier = Mathf.Max(yourTier, 4);
        for (var gi2 = 0; gi2 < kitList.Count; gi2++)
        {
            var gem = kitList[gi2];
            var row = new Rect(gemArea.x + gi2 % gemCols * (gemW + 8f), gemArea.y + gi2 / gemCols * (gemH + 8f), gemW, gemH);
            UiKit.Card(row, false);
            var desc = T("stat." + gem.Stat);
            // Two rows, vertically centred on the card beside the cost button.
            var rowTop = row.y + Mathf.Max(0f, (row.height - 2f - SlotRowH) / 2f) - 1.5f;
            UiKit.Text(new Rect(row.x + 14f, rowTop, row.width - 130f, 24f), desc, 16, TextAnchor.MiddleLeft, Color.white, 0f, UiKit.Body);
            var tip = new System.Text.StringBuilder(T("kit.tip_tiers", T("stat." + gem.Stat), HoverText.Describe(gem.Stat)));
            // The tooltip lists tiers 4 to 8 and marks the player's own tier when it falls in that
            // range.
            for (var tier = 4; tier <= 8; tier++)
                tip.Append($"\n<color={StatFormat.LevelColor(tier)}>{T(ItemLevels.NameKeys[tier])}</color>  {StatFormat.KitValue(gem.Stat, ItemLevels.KitStatHundredths(gem, tier))}{(tier == yourTier ? $"  <color=#FFD24A>◀ {T("kit.your_tier")}</color>" : "")}");
            // The share is in permille, so dividing by 10 gives a percent. For example, 750 shows
            // as "75".
            tip.Append($"\n{T("kit.share_note", (KitShareNow() / 10f).ToString("0"))}");
            HoverText.Request(row, tip.ToString());
            var owned = _profile.GemInventory.Count(id => id == gem.Id);
            // Below tier 4 the wording changes from "in yours" to "in a", since the preview tier
            // is then not the player's own.
            FitLine(new Rect(row.x + 14f, rowTop + 26f, row.width - 130f, 22f),
                "<color=#C8CCDA>" + T(yourTier >= 4 ? "kit.in_yours" : "kit.in_a", StatFormat.KitValue(gem.Stat, ItemLevels.KitStatHundredths(gem, previewTier)), "<color=" + StatFormat.LevelColor(previewTier) + ">" + T(ItemLevels.NameKeys[previewTier]) + "</color>") + "</color>" + (owned > 0 ? $"  ·  <color={Palette.Good("#7CFF8C")}>×{owned}</color>" : ""), 14);
            GUI.enabled = _profile.Credits >= Economy.GemPrice(gem);
            if (UiKit.Button(new Rect(row.xMax - 112f, row.center.y - 17f, 104f, 34f),
                ShortNumber(Economy.GemPrice(gem)) + " Cr", UiKit.Kind.Plate, null, 14, false))
                _confirmKit = gem.Id;
            GUI.enabled = true;
        }
    }

    /// The tank's kit share in permille, cached per frame; the gem-shop
    /// tooltips read it.
    private int KitShareNow(OwnedTank tank = null)
    {
        tank ??= _profile?.Current;
        // The cache is kept per frame and per tank, so the many tooltip rows trigger at most one
        // loadout computation each frame.
        if (_kitShareFrame != Time.frameCount || _kitShareTank != tank)
        {
            _kitShareFrame = Time.frameCount;
            _kitShareTank = tank;
            // Easy mode plays the kit at full strength.
            _kitShare = tank == null || _profile.EasyMode
                ? 1000
                : LoadoutCalculator.Compute(tank, _profile.Find).KitSharePermille;
        }
        return _kitShare;
    }

    /// <summary>
    /// A string that does not parse falls back to white rather than failing.
    /// </summary>
    private static Color ColorOf(string hex) => ColorUtility.TryParseHtmlString(hex, out var c) ? c : Color.white;

    /// Emblem tint — more than red vs blue: supporters recolour the emblem black,
    /// rank-set buyers red, credit-store chibis gold; base chibis sky blue.
    private static Color SetColor(ChibiSets.Set set) =>
        // Event-exclusives keep their own hue: yellow-orange ALPHA, cyan
        // closed beta, bright orange-red epic.
        set.IsEvent ? set.id == "event_alpha" ? new Color32(255, 210, 74, 255) // yellow-orange
            : set.id == "event_closed_beta" ? new Color32(0, 229, 255, 255)     // cyan
            : new Color32(255, 122, 26, 255) // bright orange-red — no colliding with Credits gold
        : set.IsFounder ? new Color32(30, 42, 74, 255) // navy founder tint
        : set.IsSupporter ? Color.black
        : set.IsRankSet ? RankSetRed
        : set.IsCredits ? new Color(1f, 0.824f, 0.29f) // Credits gold (mockup ffd24a)
        : new Color(0.529f, 0.808f, 0.922f); // base chibi, mockup 87CEEB — distinct from Alpha's ffd24a

    /// <summary>Draw the Tokens breakdown popup — the per-level counts and the
    /// explainer — over a full w×h overlay while it is open.</summary>
    public void DrawTokensPopup(float w, float h)
    {
        if (!TokensPopupOpen) return;
        // The popup draws on its own navigation layer above the shop.
        using var _layer = UiNav.Layer();
        NeonGui.Fill(new Rect(0f, 0f, w, h), new Color(0.03f, 0.02f, 0.05f, 0.75f));
        // Only tiers 1..8 that hold tokens are listed.
        var keys = Enumerable.Range(1, 8).Where(l => _profile.Tokens[l] > 0).ToList();
        var explain = new GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 14 };
        explain.normal.textColor = UiKit.Soft;
        var explainH = Mathf.Ceil(explain.CalcHeight(new GUIContent(T("shop.tokens_tip")), 412f));
        // At least one row of height is reserved so the "none" message has room when the list is
        // empty.
        var rowsH = Mathf.Max(1, keys.Count) * (SlotRowH - 8f) + 6f;
        // The panel height is a 96px header plus the rows, the explainer and 24px of padding, and
        // the panel is centred vertically on the overlay.
        var panel = new Rect(w / 2f - ShopSideW, h / 2f - (96f + rowsH + explainH + 24f) / 2f, 460f, 96f + rowsH + explainH + 24f);
        UiKit.Draw(panel, "panel");
        UiKit.Text(new Rect(panel.x, panel.y + 14f, panel.width, 40f), T("shop.tokens").ToUpperInvariant(), 28, TextAnchor.MiddleCenter, new Color32(160, 208, 250, 255), 1.5f);
        // The popup closes on ×, on a click outside the panel, or on Escape. Using the event stops
        // the screen underneath from reacting to that same click or key.
        if (UiKit.Button(new Rect(panel.xMax - 54f, panel.y + 12f, 40f, 36f), "×", UiKit.Kind.Plate, null, 18) || (Event.current.type == EventType.MouseDown && !panel.Contains(Event.current.mousePosition)) || (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape))
        {
            TokensPopupOpen = false;
            Event.current.Use();
            return;
        }
        var y = panel.y + 66f;
        if (keys.Count == 0)
            UiKit.Text(new Rect(panel.x + 24f, y, panel.width - 48f, 36f), T("tokens.none"), 16, TextAnchor.MiddleCenter, UiKit.Soft, 0f, UiKit.Body);
        // The token icon is loaded once and cached. If it is missing, the rows are drawn without
        // it.
        var tok = _iconTokens ??= Resources.Load<Texture2D>("UI/Currency/icon_tokens_64");
        foreach (var lvl in keys)
        {
            var row = new Rect(panel.x + 24f, y, panel.width - 48f, 36f);
            var tint = HexColor(StatFormat.LevelColor(lvl));
            UiKit.Inset(row);
            NeonGui.Fill(new Rect(row.x + 3f, row.y + 6f, 3f, row.height - 12f), tint);
            // The texture is drawn only on Repaint, because layout and input passes draw nothing.
            if (tok != null && Event.current.type == EventType.Repaint) GUI.DrawTexture(new Rect(row.x + 14f, row.center.y - 12f, 24f, 24f), tok, ScaleMode.ScaleToFit);
            UiKit.Text(new Rect(row.x + 48f, row.y, row.width - 130f, row.height), $"Tier {ItemLevels.Roman[lvl]}  ·  {T(ItemLevels.NameKeys[lvl])}", 16, TextAnchor.MiddleLeft, tint, 0f, UiKit.Body);
            UiKit.Text(new Rect(row.xMax - 84f, row.y, 70f, row.height), $"×{_profile.Tokens[lvl]}", 18, TextAnchor.MiddleRight, Color.white, 0f, UiKit.Heading);
            y += SlotRowH - 8f;
        }
        // This step moves past the "none" message so the explainer does not overlap it.
        if (keys.Count == 0) y += 40f;
        TextFit.Label(new Rect(panel.x + 24f, y + 12f, panel.width - 48f, explainH), T("shop.tokens_tip"), explain);
    }
}
