/*
 * Draws the cosmetics shop for the current tank: a sidebar with kind buttons, filters and the
 * pieces the tank now wears, next to a scrolling grid of cards to buy or place. DrawTankLookShop
 * is the entry point; it clamps the chosen kind and hands kinds 4, 5 and 6 to the paint, effects
 * and booster screens, and handles flags, stickers, deck pieces and pets itself. The effects and
 * booster screens also draw their kind buttons through LookKinds, and edits to the tank go through
 * Changed. Hover state crosses frames through _tryDecorationNext, which is copied into
 * _tryDecoration at the start of the next draw and cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class MetaScreens
    {
        // Soort per kind: 0 = vlaggen, 1 = stickers, 2 = diversen, 3 = huisdier, 4 = verf, 5 = effecten, 6 = boosters.
        private void DrawTankLookShop(Rect area)
        {
            // The grid loop below sets _tryDecorationNext when a card is hovered, so a preview
            // lasts one draw and drops once no card is under the mouse.
            _tryDecoration = _tryDecorationNext; _tryDecorationNext = null;        // nog-niet-gekochte preview alleen tijdens hover
            var tank = _profile.Current;
            // Missing arrays are created with three flag mounts and two sticker mounts, because
            // slots and _lookTarget index into them below.
            if (tank.Flags == null) tank.Flags = new string[3];
            if (tank.Stickers == null) tank.Stickers = new string[2];
            // Keeps an out-of-range tab valid, for example 9 becomes 6 and opens the booster shop.
            int kind = Mathf.Clamp(_lookKind, 0, 6);
            if (kind == 6) { DrawBoosterShop(area); return; }
            // Verf en effecten hebben een eigen etalage.
            if (kind == 4) { DrawPaintShop(area, tank); return; }
            if (kind == 5) { DrawEffectsShop(area, tank); return; }
            bool clan = kind >= 2;              // 2 diversen + 3 huisdier zijn tankonderdelen, geen vlag/sticker
            // Flags and stickers use the tank's own arrays, so edits land directly; deck and pet
            // are single strings wrapped in a one-element array, which is written back at the end
            // of the method.
            string[] slots = kind switch { 0 => tank.Flags, 1 => tank.Stickers, 2 => new[] { tank.Deck }, _ => new[] { tank.Pet } };
            // Switching from flags with mount 3 aimed (index 2) to stickers, which have two slots,
            // leaves index 1 aimed.
            _lookTarget = Mathf.Clamp(_lookTarget, 0, slots.Length - 1);
            var cards = ShopSidebar(area, out var card);
            // half is the width of one button in the two-column grids, leaving a 6-pixel gap
            // between them.
            float sx = card.x + 10, w = card.width - 20, half = (w - 6) / 2;
            float sy = SideHead(card, card.y + 8, T("shop.kind"));
            sy = LookKinds(sx, sy, half, kind);
            string[] wear = LookKindKeys;
            if (!clan)
            {
                // The country/fun toggle only appears for flags and stickers; switching resets the
                // scroll so the new list starts at the top.
                if (NeonGui.Choice(new Rect(sx, sy, half, 26), T("look.countries"), _lookCountries))
                { _lookCountries = true; _lookScroll = Vector2.zero; }
                if (NeonGui.Choice(new Rect(sx + half + 6, sy, half, 26), T("look.fun"), !_lookCountries))
                { _lookCountries = false; _lookScroll = Vector2.zero; }
                sy += 38f;
            }
            else if (kind == 2)
            {
                // Category choices for the deck tab: null first as the all option, then each
                // distinct category of the non-pet pieces.
                var cats = new List<string> { null };                                // null = iedereen
                cats.AddRange(BrulArt.Diversen.Where(d => !d.IsPet).Select(d => d.category).Distinct());
                // Buttons fill a two-column grid of 28-pixel rows, placed by index: ci 3 lands in
                // the right column of the second row.
                for (int ci = 0; ci < cats.Count; ci++)
                    if (NeonGui.Choice(new Rect(sx + ci % 2 * (half + 6), sy + ci / 2 * 28, half, 24), cats[ci] == null ? T("shop.all") : T("div.cat." + cats[ci]), _divCategory == cats[ci]))
                    { _divCategory = cats[ci]; _lookScroll = Vector2.zero; }
                // Rounds the row count up, so five categories take three rows: 3 * 28 + 10 = 94
                // pixels.
                sy += (cats.Count + 1) / 2 * 28 + 10;
            }
            sy = SideHead(card, sy, T("look.search"));
            _lookSearch = NavGui.TextField(new Rect(sx, sy, w, 26), _lookSearch ?? "", 30);
            sy += 38f;
            sy = SideHead(card, sy, T("look.on_tank"));
            for (int si = 0; si < slots.Length; si++)
            {
                // Flag mounts are numbered from 1, stickers are front and back, and deck and pet
                // take their label from LookKindKeys at the kind's index.
                string where = kind == 0 ? T("look.mount", si + 1)
                    : kind == 1 ? T(si == 0 ? "look.slot_front" : "look.slot_back")    // vooraan / achteraan
                    : T(wear[kind]);
                // The id "clan" marks the player's own clan flag, which is shown with the clan tag
                // instead of a catalogue name.
                string name = string.IsNullOrEmpty(slots[si]) ? "—"
                    : slots[si] == "clan" ? T("look.clan_flag", _profile.ClanTag)
                    : kind == 0 ? BrulArt.FlagName(slots[si])
                    : kind == 1 ? StickerName(slots[si])
                    : DivNameOf(slots[si]);
                if (NeonGui.Choice(new Rect(sx, sy, w, 28), where + ": " + name, _lookTarget == si)) _lookTarget = si;
                sy += 32f;
            }
            // Remove is only enabled when the aimed slot holds something; GUI.enabled is reset
            // afterwards so later controls are not greyed out.
            GUI.enabled = !string.IsNullOrEmpty(slots[_lookTarget]);
            if (NavGui.Button(new Rect(sx, sy, w, 28), T("look.remove"), SmallButton)) { slots[_lookTarget] = null; Changed(); }
            GUI.enabled = true;
            sy += 38f;
            if (CheckBox(new Rect(sx, sy, w, 26), T("shop.only_sets"), _onlySets)) { _onlySets = !_onlySets; _lookScroll = Vector2.zero; }
            sy += 34f;
            string filter = (_lookSearch ?? "").Trim();
            // Each tab yields the same tuple shape so one filter and card path serves all of them;
            // flags have no luck value, and clan-category pieces are left out because the clan
            // flag gets its own card below.
            IEnumerable<(string id, string name, string icon, string rarity, int price, int luck)> content = kind switch
            {
                0 => BrulArt.Flags.Where(f => f.category != "clan").Select(f => (f.id, BrulArt.FlagName(f.id), f.icon, f.rarity, f.price, 0)),
                1 => BrulArt.Stickers.Where(s => s.category != "clan").Select(st => (st.id, BrulArt.StickerName(st), st.file, st.rarity, st.price, BrulArt.StickerLuck(st.id))),
                _ => BrulArt.Diversen.Where(d => kind == 3 ? d.IsPet : !d.IsPet).Select(d => (d.id, BrulArt.DivName(d), d.icon, d.rarity, d.price, ChibiSets.DivLuck(d))),
            };
            // The prefix builds the keys, such as "vlag/" plus the id, that ChibiSets and
            // DivisionKind look pieces up by.
            string setSlot = kind == 0 ? "vlag"
                     : kind == 1 ? "sticker" : "div";
            // Filters run in order: set pieces only, then the chosen category on the deck tab,
            // then country vs fun for flags and stickers (the content already splits deck from
            // pet), then a case-insensitive name search. The result is sorted by price, then by
            // name in the current culture.
            var entries = content
                .Where(c => !_onlySets || ChibiSets.SetOf(setSlot + "/" + c.id) != null)   // alleen setstukken
                .Where(c => kind != 2 || _divCategory == null || BrulArt.FindDiv(c.id)?.category == _divCategory)
                .Where(c => clan || BrulArt.DivisionKind(setSlot + "/" + c.id) == _lookCountries)   // lokaal: land vs. fun
                .Where(c => filter.Length == 0 || c.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(c => c.price).ThenBy(c => c.name, StringComparer.CurrentCulture).ToList();
            // Eigen clanvlag als eerste stuk op het vlaggen- en stickertabblad.
            if (!clan && !_lookCountries && ClanFlagDesign.Decode(_profile.ClanFlag) != null)
            {
                // The clan card keeps the id "clan" for placing, while its art is fetched under
                // "clan:" plus the encoded design; it appears only on the fun side, when the
                // design decodes, costs 0 and is always legendarisch.
                string cf = "clan:" + _profile.ClanFlag;
                entries.Insert(0, ("clan", T("look.clan_flag", _profile.ClanTag),
                    kind == 0 ? BrulArt.FindFlag(cf).icon : BrulArt.FindSticker(cf).file,
                    "legendarisch", 0, 0));
            }
            // Columns aim at about 220 pixels each with at least one; with a width of 700 and a
            // gap of 20, (700 - 20 + 10) / 220 gives 3 columns of (680 - 20) / 3 = 220 pixels.
            var area2 = cards; int cols = Mathf.Max(1, (int)((area2.width - GroupGap + 10) / 220f));
            float cw = (area2.width - GroupGap - 10 * (cols - 1)) / cols;
            const float rowH = CardH + 10;
            // The leading rank card is only shown on the fun side, never for pets or in sets-only
            // mode, and the deck tab asks for the trophy rank.
            string pieceSlot = _lookCountries || kind == 3 || _onlySets ? null
                : kind == 0 ? "vlag"
                : kind == 1 ? "sticker" : "trofee";
            int lead = pieceSlot == null ? 0 : 1;                                     // "clan (stuk)" kaart vooraan
            // The lead card shifts every entry one cell, and the division rounds up: 7 entries
            // plus the lead in 3 columns need 3 rows.
            int rows = (entries.Count + lead + cols - 1) / cols;
            _lookScroll = UiKit.BeginScroll(cards, _lookScroll, new Rect(0f, 0f, cards.width - GroupGap, rows * rowH), false, false);
            string slotKey = kind == 0 ? "vlag"
                             : kind == 1 ? "sticker" : "div";
            // The rank card sits in the first cell and is only drawn while the first row is still
            // in view.
            if (pieceSlot != null && _lookScroll.y < rowH)
                RankCard(new Rect(0f, 0f, cw, CardH), pieceSlot);
            // Centres a focused card once, then clears the flag so the user can scroll freely
            // again.
            if (_focusScroll && _focusKey != null && _focusKey.StartsWith(slotKey + "/"))
            {
                int fi = entries.FindIndex(c => _focusKey == slotKey + "/" + c.id);
                // With fi 7, lead 1 and 3 columns the card is in row 8 / 3 = 2, so the view moves
                // to 2 * rowH minus half the space left beside one card, never above 0.
                if (fi >= 0) _lookScroll.y = Mathf.Max(0f, (fi + lead) / cols * rowH - (cards.height - CardH) / 2f);
                _focusScroll = false;
            }
            // Only rows in view are drawn; at a scroll of 2.5 rows with 3 columns and a lead card,
            // drawing starts at entry 2 * 3 - 1 = 5.
            int first = Mathf.Max(0, (int)(_lookScroll.y / rowH) * cols - lead);
            // One extra row is taken below the view so a partly visible row is drawn, capped at
            // the entry count.
            int last = Mathf.Min(entries.Count, (int)((_lookScroll.y + cards.height) / rowH + 1) * cols - lead);
            for (int i = first; i < last; i++)
            {
                var c = entries[i]; int idx = i + lead;
                // The lead offset places the card in the grid cell after the rank card.
                var card2 = new Rect(idx % cols * (cw + 10), idx / cols * rowH, cw, CardH);
                FocusCard(card2, slotKey + "/" + c.id, ref _lookScroll, cards.height);
                string hex = ChibiCatalog.RarityHex(c.rarity);
                ColorUtility.TryParseHtmlString(hex, out Color rc);
                bool owned = Cosmetics.OwnsDecoration(_profile, slotKey, c.id, c.price);
                bool placed = slots[_lookTarget] == c.id;
                UiKit.Card(card2, placed, new Color(rc.r, rc.g, rc.b, 0.8f));
                if (UiNav.Hover(card2)) _tryDecorationNext = c.id;
                var tex = BrulArt.Texture(c.icon);
                // Textures are only drawn on repaint events, not on layout or input passes.
                if (tex != null && Event.current.type == EventType.Repaint)
                    GUI.DrawTexture(new Rect(card2.x + 8, card2.y + 26, 64f, 64f), tex, ScaleMode.ScaleToFit, true);
                // Verkleint de font tot de naam op één regel past.
                float htx = card2.width - 88f;
                // Shrinks the title from 15 down to at most 11 points; a name still too wide after
                // that is clipped.
                var title = new GUIStyle(NeonGui.Label) { fontSize = 15, wordWrap = false, clipping = TextClipping.Clip };
                while (title.fontSize > 11 && title.CalcSize(new GUIContent("<b>" + c.name + "</b>")).x > htx) title.fontSize--;
                TextFit.Label(new Rect(card2.x + 80f, card2.y + 26, htx, 24), "<b>" + c.name + "</b>", title);
                RarityCorner(card2, hex, T("chibi.rarity." + c.rarity));
                // Shows the luck bonus and the credits-piece note side by side; the line stays
                // empty when neither applies.
                FitLine(new Rect(card2.x + 80f, card2.y + 48, card2.width - 88f, 20),
                    (c.luck > 0 ? "<color=#87CEEB>" + T("chibi.luck", c.luck) + "</color>" : "")
                    + (ChibiSets.IsCreditsPiece(slotKey + "/" + c.id) ? "<color=#FFD24A>" + ChibiSets.CreditsPieceText() + "</color>" : ""), 0);
                var set = ChibiSets.SetOf(slotKey + "/" + c.id);
                if (set != null) SetMark(card2, new Rect(card2.x + 8, card2.y + 94, card2.width - 16, 20), set);
                // Owned pieces get a Place button, disabled while the piece already sits on the
                // aimed mount.
                if (owned)
                {
                    TextFit.Label(new Rect(card2.x + 80f, card2.y + 68, card2.width - 88f, 20), "<color=" + Palette.Good("#7CFF8C") + ">" + T("planner.owned") + "</color>", NeonGui.Small);
                    GUI.enabled = !placed;
                    if (NavGui.Button(new Rect(card2.x + 8, card2.yMax - 40, card2.width - 16, 32), placed ? T("look.placed") : T("look.place"), SmallButton))
                        UseInSlot(slots, c.id);
                    GUI.enabled = true;
                }
                else
                {
                    // The buy category is vlag or sticker for flags and stickers, and clan-deck or
                    // clan-pet by DivKind on the deck and pet tabs; after a buy, AutoAim puts the
                    // piece straight on the tank.
                    var setRect = new Rect(card2.x + 8, card2.yMax - 40, card2.width - 16, 32); var price = c.price; var id = c.id; var ico = BrulArt.Texture(c.icon);
                    BuyButtons(setRect, price, c.rarity, () => false, () => Cosmetics.BuyDecorationWithTyrium(_profile,
                        kind == 0 ? "vlag"
                        : kind == 1 ? "sticker"
                        : clan ? "clan-" + (BrulArt.DivKind(id) ? "deck" : "pet")
                        : "div", id, price), c.name, r =>
                    { if (ico != null) GUI.DrawTexture(new Rect(r.x, r.y + 2, 28, 28), ico, ScaleMode.ScaleToFit, true); }, () => AutoAim(id));
                }
            }
            // Closes the scroll view opened by UiKit.BeginScroll above.
            GUI.EndScrollView();
            // Deck en huisdier zijn één ID, geen vak-array: hier terugschrijven.
            if (kind == 2) tank.Deck = slots[0] ?? "";
            if (kind == 3) tank.Pet = slots[0] ?? "";
        }

        /// true als er effecten in de catalogus staan.
        private static bool EffectsShown => ShotFxArt.Trails.Count + ShotFxArt.Impacts.Count + ShotFxArt.Kills.Count > 0;

        /// De kindkeuzes die in de sidebar verschijnen; met verborgen effecten valt de 5 weg.
        private static IEnumerable<int> LookKindsVisible =>
            Enumerable.Range(0, LookKindKeys.Length).Where(k => k != 5 || EffectsShown);

        /// Effectenshop: per soort een keuze, plus wat je al hebt;
        /// alle content komt uit de catalogus (ShotFxArt).
        private void DrawEffectsShop(Rect area, OwnedTank tank)
        {
            // The effects screen reuses the shop layout, with the effect kinds in the sidebar
            // instead of slots.
            var cards = ShopSidebar(area, out var body);
            float sx = body.x + 10, w = body.width - 20, half = (w - 6) / 2;
            float sy = SideHead(body, body.y + 8, T("shop.kind"));
            sy = LookKinds(sx, sy, half, 5);
            sy = SideHead(body, sy, T("look.fx_kind"));
            foreach (int fk in FxKindOrder)
            {
                // A kind without assets gets no button; if it was selected, the choice moves to
                // the first kind in FxKindOrder that has assets.
                if (ShotFxArt.OfKind(fk).Count == 0) { if (_fxKind == fk) _fxKind = FxKindOrder.First(o => ShotFxArt.OfKind(o).Count > 0); continue; }  // soort zonder assets: verbergen
                if (NeonGui.Choice(new Rect(sx, sy, w, 28), T(FxKindKeys[fk]), _fxKind == fk)) { _fxKind = fk; _fxScroll = Vector2.zero; }
                sy += 32f;
            }
            sy += 6f;
            sy = SideHead(body, sy, T("look.on_tank"));
            foreach (int fk in FxKindOrder)
            {
                if (ShotFxArt.OfKind(fk).Count == 0) continue;
                // Looks the worn id up within this kind's catalogue; an empty or unknown id shows
                // a dash.
                string name = ShotFxArt.OfKind(fk).FirstOrDefault(f => EffectId(fk) == f.id) is { } fe ? ShotFxArt.Name(fe) : "—";
                TextFit.Label(new Rect(sx, sy, w, 22), T(FxKindKeys[fk]) + ": <b>" + name + "</b>", new GUIStyle(NeonGui.Small) { fontSize = 13, wordWrap = false, clipping = TextClipping.Clip });
                sy += 24f;
            }
            // Remove acts on the kind chosen in the sidebar; SetEffect stores it as an empty
            // string.
            GUI.enabled = !string.IsNullOrEmpty(EffectId(_fxKind));
            if (GUI.Button(new Rect(sx, sy + 4, w, 28), T("look.remove"), SmallButton)) SetEffect(_fxKind, null);
            GUI.enabled = true;
            sy += 44f;
            TextFit.Label(new Rect(sx, sy, w, 70), "<color=#AAB>" + T("look.fx_hint") + "</color>",
                new GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 12 });

            // Cards are shown cheapest first.
            var fxs = ShotFxArt.OfKind(_fxKind).OrderBy(f => f.price).ToList();     // op prijs, als op de vlaggenwinkel
            var fxSlot = ShotFxArt.Slot(_fxKind);
            var area2 = cards;
            int cols = Mathf.Max(1, (int)((area2.width - GroupGap + 10) / 240f));
            float cw = (area2.width - GroupGap - 10 * (cols - 1)) / cols;
            const float rowH = 168f + 10;
            // Het streamer-pakket neemt twee kolommen in als er ruimte is; past het niet meer op de rij, dan begint een nieuwe.
            var place = new List<(int col, int row, int w)>(); int rs = 0;
            foreach (var f in fxs)
            {
                // With a single column the pack takes one cell like any other card.
                int span = f.id == "streamer-pack" && cols >= 2 ? 2 : 1;
                if (rs % cols + span > cols) rs += cols - rs % cols;
                place.Add((rs % cols, rs / cols, span)); rs += span;
            }
            // rows is the last used row plus one, or 0 when the kind has no cards.
            int rows = place.Count == 0 ? 0 : place.Max(c => c.row) + 1;
            int scrollTo = _fxScrollTo == null ? -1 : fxs.FindIndex(f => f.id == _fxScrollTo);
            // The jump is only done on the layout event, before BeginScroll reads the position;
            // row 4 gives 4 * 178 - 89 = 623, leaving half a row above the card.
            if (scrollTo >= 0 && Event.current.type == EventType.Layout)
            { _fxScroll.y = Mathf.Max(0f, place[scrollTo].row * rowH - rowH / 2f); _fxScrollTo = null; }
            _fxScroll = UiKit.BeginScroll(cards, _fxScroll, new Rect(0f, 0f, cards.width - GroupGap, rows * rowH), false, false);
            for (int i = 0; i < fxs.Count; i++)
            {
                var f = fxs[i];
                // A two-cell card also spans the 10-pixel gap between its columns: 2 * cw + 10.
                var card = new Rect(place[i].col * (cw + 10), place[i].row * rowH, cw * place[i].w + 10 * (place[i].w - 1), 168f);
                string hex = ChibiCatalog.RarityHex(f.rarity);
                ColorUtility.TryParseHtmlString(hex, out Color rc);
                bool owned = Cosmetics.OwnsDecoration(_profile, fxSlot, f.id, f.price);
                bool placed = EffectId(_fxKind) == f.id;
                UiKit.Card(card, placed, new Color(rc.r, rc.g, rc.b, 0.8f));
                bool gkidsCombo = f.id == "streamer-pack" && place[i].w == 2;
                // The wide icon is 268 pixels so three signs of 84 pixels fit at offsets 0, 92 and
                // 184.
                var ico = new Rect(card.x + 8, card.y + 26, gkidsCombo ? 268 : 84, 84);
                NeonGui.Fill(ico, new Color(0, 0, 0, 0.25f));
                bool hover = card.Contains(Event.current.mousePosition) || f.kind == "sign";    // tekens animeren altijd, effecten alleen bij hover
                string key = f.icon;
                if (hover)
                {
                    // Effects without own frames use the frames of their particles; the frame
                    // follows unscaled time at the effect's fps, at least 6, so with fps 12 at 2.5
                    // seconds it picks frame 30 modulo the frame count.
                    var anim = f.frames.Count > 0 ? f.frames : f.particles.SelectMany(p => p.frames).ToList();
                    if (anim.Count > 0) key = anim[(int)(Time.unscaledTime * Mathf.Max(6, f.fps)) % anim.Count];
                }
                // Other signs animate from their own SignArt loop, which replaces the frame chosen
                // above.
                if (f.kind == "sign" && f.id != "streamer-pack")
                {
                    var ss = SignArt.Find(f.id);
                    if (ss != null && ss.loop.Count > 0)
                        key = ss.loop[(int)(Time.unscaledTime * Mathf.Max(6f, ss.fps)) % ss.loop.Count];
                }
                var tex = BrulArt.Texture(key);
                if (f.id == "streamer-pack")
                {
                    // naast elkaar (breed) of onder elkaar (smal); elk teken loopt zijn eigen animatie
                    var signs = SignArt.Showable(f.id).ToList();
                    // Side by side in the wide card, 92 pixels apart; in a narrow card the icon
                    // height is split evenly, one band per sign.
                    for (int si = 0; si < signs.Count && Event.current.type == EventType.Repaint; si++)
                    {
                        var loop = signs[si].loop;
                        var tx = BrulArt.Texture(loop.Count > 0 ? loop[(int)(Time.unscaledTime * Mathf.Max(6f, signs[si].fps)) % loop.Count] : signs[si].icon);
                        var r = gkidsCombo ? new Rect(ico.x + si * 92, ico.y, 84, 84)
                            : new Rect(ico.x, ico.y + si * ico.height / signs.Count, ico.width, ico.height / signs.Count);
                        if (tx != null) GUI.DrawTexture(r, tx, ScaleMode.ScaleToFit, true);
                    }
                }
                else if (tex != null && Event.current.type == EventType.Repaint)
                    GUI.DrawTexture(ico, tex, ScaleMode.ScaleToFit, true);
                // Text starts 16 pixels right of the icon, so it moves right when the pack's icon
                // is wide.
                float textX = ico.xMax + 16f;
                float htx = card.xMax - 8f - textX;
                FitLine(new Rect(textX, card.y + 28, htx, 24), "<b>" + ShotFxArt.Name(f) + "</b>", 15);
                RarityCorner(card, hex, T("chibi.rarity." + f.rarity));
                string desc = ShotFxArt.Description(f);
                if (!owned && desc.Length > 0)     // ongekocht: de tekst op de kaart; gekocht: als hovertekst
                    TextFit.Label(new Rect(textX, card.y + 54f, htx, card.height - 54f - 48), "<color=#BEB8CD>" + desc + "</color>", new GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 11 });
                else if (desc.Length > 0) HoverText.Request(card, desc);
                if (owned)
                    TextFit.Label(new Rect(textX, card.y + 54f, htx, 20), "<color=" + Palette.Good("#7CFF8C") + ">" + T("planner.owned") + "</color>", NeonGui.Small);
                var btn = new Rect(card.x + 8, card.yMax - 40, card.width - 16, 32);
                var vids = ShotFxArt.VideoNames(f);
                // When any preview video exists, a Watch button takes 96 pixels on the right plus
                // a 6-pixel gap from the main button.
                if (vids.Any(VideoPreview.Has))
                {
                    if (GUI.Button(new Rect(btn.xMax - 96, btn.y, 96, btn.height), T("look.watch"), SmallButton)) VideoPreview.Play(vids);
                    btn.width -= 102;
                }
                if (owned)
                {
                    // Owned effects can be worn; the button is disabled while this one is already
                    // on the tank.
                    GUI.enabled = !placed;
                    if (GUI.Button(btn, placed ? T("look.placed") : T("look.fx_use"), SmallButton)) SetEffect(_fxKind, f.id);
                    GUI.enabled = true;
                }
                else if (!ShotFxArt.Playable(f))    // nog niet speelbaar: grijs, nog niet verkoopbaar
                {
                    GUI.enabled = false; GUI.Button(btn, T("look.coming_soon"), SmallButton); GUI.enabled = true;
                }
                else
                {
                    // Kind and id are copied to locals so the buy lambda keeps this card's values.
                    var id = f.id; int kind = _fxKind; var ico2 = BrulArt.Texture(f.icon);
                    // Premium price is 400 for every kind except signs, 2500 for the streamer pack
                    // and 1000 for other signs.
                    long premium = kind != 4 ? 400L : id == "streamer-pack" ? 2500L : 1000L;
                    BuyButtons(btn, f.price, f.rarity, () => false, () => Cosmetics.BuyPremium(_profile, ShotFxArt.Slot(kind), id, premium), ShotFxArt.Name(f), r =>
                    { if (ico2 != null) GUI.DrawTexture(new Rect(r.x, r.y + 2, 28, 28), ico2, ScaleMode.ScaleToFit, true); },
                    null, premiumTyrium: premium);
                }
            }
            // Closes the scroll view of the effect cards.
            GUI.EndScrollView();
        }

        /// <summary>The effect of a kind (0 trail, 1 impact, 2 kill, 3 projectile, 4 sign) on the current tank.</summary>
        string EffectId(int kind)
        {
            var tank = _profile.Current;
            // Any kind above 3 falls through to the sign.
            return kind == 0 ? tank.Trail : kind == 1 ? tank.Impact : kind == 2 ? tank.Kill : kind == 3 ? tank.Projectile : tank.Sign;
        }

        /// <summary>Wears an effect of a kind on the current tank; null takes it off.</summary>
        void SetEffect(int kind, string id)
        {
            var tank = _profile.Current;
            // Null becomes an empty string so the tank never stores a null effect.
            id ??= "";
            if (kind == 0) tank.Trail = id;
            else if (kind == 1) tank.Impact = id;
            else if (kind == 2) tank.Kill = id;
            else if (kind == 3) tank.Projectile = id;
            else tank.Sign = id;
            Changed();
        }

        /// <summary>Places a piece on the aimed mount; it leaves any other mount it hung on, so it never shows twice.</summary>
        void UseInSlot(string[] slots, string id)
        {
            // Clearing the id from every mount first keeps one copy: flags [a, b, empty] with id a
            // placed on mount 3 become [empty, b, a].
            for (int i = 0; i < slots.Length; i++)
                if (slots[i] == id) slots[i] = null;
            // The aimed index is clamped so a stale _lookTarget still lands inside the array.
            slots[Mathf.Clamp(_lookTarget, 0, slots.Length - 1)] = id;
            Changed();
        }

        /// <summary>After a buy, the new piece goes straight onto the mount being aimed at.</summary>
        void AutoAim(string id)
        {
            var tank = _profile.Current;
            // Flags and stickers go through UseInSlot, which calls Changed itself; deck and pet
            // are set directly, any kind other than 2 counting as pet.
            if (_lookKind == 0 || _lookKind == 1) UseInSlot(_lookKind == 0 ? tank.Flags : tank.Stickers, id);
            else
            {
                if (_lookKind == 2) tank.Deck = id;
                else tank.Pet = id;
                Changed();
            }
        }

        /// <summary>
        /// Draws the kind buttons in a two-column grid and returns the y just below it.
        /// </summary>
        private float LookKinds(float sx, float sy, float half, int kind)
        {
            // When effects are hidden, kind 5 drops out and the buttons after it move up one cell,
            // because placement uses the list position ki, not the kind.
            var shown = LookKindsVisible.ToList();
            for (int ki = 0; ki < shown.Count; ki++)
            {
                int k = shown[ki];
                // Picking a kind aims the first mount again and scrolls the grid back to the top.
                if (NeonGui.Choice(new Rect(sx + ki % 2 * (half + 6), sy + ki / 2 * 30, half, 26), T(LookKindKeys[k]), kind == k))
                { _lookKind = k; _lookTarget = 0; _lookScroll = Vector2.zero; }
            }
            // The row count rounds up: 7 visible kinds take 4 rows, so the next heading starts at
            // sy + 120 + 8.
            return sy + (shown.Count + 1) / 2 * 30 + 8f;
        }

        /// Boosterwinkel: sidebar met soortkeuze en uitleg, daarnaast de boosterkaarten.
        private void DrawBoosterShop(Rect area)
        {
            // The sidebar holds only the kind buttons and a hint, with kind 6 highlighted.
            var cards = ShopSidebar(area, out var card);
            float sx = card.x + 10, w = card.width - 20, half = (w - 6) / 2;
            float sy = SideHead(card, card.y + 8, T("shop.kind"));
            sy = LookKinds(sx, sy, half, 6);
            TextFit.Label(new Rect(sx, sy, w, 140), "<color=#AAB>" + T("booster.hint", 25) + "</color>",
                new GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 13 });
            // The booster cards fill the area right of the sidebar.
            DrawBoosterCards(cards);
        }
    }
}
