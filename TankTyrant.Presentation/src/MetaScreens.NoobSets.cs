/*
 * Draws and handles the modal sheet for one cosmetic set: a dimmed backdrop, a hero preview and a
 * tank preview dressed in the set, a list of pieces with ownership marks and per-piece buy
 * buttons, the bonus text, and a bottom button that wears the set, buys it, or buys a founder or
 * supporter package. The open sheet lives in the tuple _noobSetPopup, and resetting it to default
 * closes it. PiecesOf turns the set's "slot/id" codes into SetPiece records, OwnsPiece decides the
 * check marks, and NoobBuyButton draws the credit or tyrium price plate that reports a click. The
 * public Show methods jump into the shop tab (_tab 9) from outside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TankTyrant.Localization;
using TankTyrant.Meta;
using TankTyrant.Pad;
using TankTyrant.Sim;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.InputSystem;
using UnityEngine.Video;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering.Universal;

namespace TankTyrant.Presentation.Game;

public sealed partial class MetaScreens
{
    /// <summary>Sheet zestawu noob_shopa: kto nosi i do której kasy.</summary>
    private void DrawNoobSetPopup(Rect area)
    {
        var (set, pieces, addon) = _noobSetPopup;
        // A default tuple has a null set, which means no sheet is open; this returns before
        // GUI.enabled is touched.
        if (set == null) return;
        bool package = set.IsFounder || set.IsSupporter;
        // GUI.enabled is forced on so the sheet stays clickable even if the caller drew it
        // disabled; both exits (close and the end of the method) restore the saved value.
        bool oldEnabled = GUI.enabled;
        GUI.enabled = true;
        NeonGui.Fill(area, new Color(0.03f, 0.02f, 0.05f, .7f));
        var r = new Rect(area.center.x - 480f, area.center.y - 280f, 960f, 560f);
        UiKit.Draw(r, "panel");
        // Packages show only the set name; other sets wrap it in the basic or premium title
        // template, chosen by addon.
        UiKit.Text(new Rect(r.x + 20, r.y + 14, r.width - 80, 34), package ? ChibiSets.Name(set)
            : T(addon ? "noob.set_premium" : "noob.set_basic", ChibiSets.Name(set)), 26, TextAnchor.MiddleLeft,
            UiKit.Gold, 1.5f, null);
        // Escape closes the sheet only while no video preview is open.
        if (UiKit.Button(new Rect(r.xMax - 50f, r.y + 12, 38f, 34f), "×", UiKit.Kind.Plate, null, 18)
            || (UnityEngine.Event.current.type == EventType.KeyDown
                && UnityEngine.Event.current.keyCode == KeyCode.Escape && !VideoPreview.Open))
        {
            _noobSetPopup = default;
            GUI.enabled = oldEnabled;
            return;
        }
        // Bohater po lewej pokazuje skórkę zestawu; tank obok pokazuje ten sam zestaw.
        var model = AvatarLook.Default(_profile.Avatar.Body);
        foreach (var placed in _profile.Avatar.Chibi)
            if (AvatarLook.IsFreeSlot(placed.Slot)) model.Set(placed.Slot, placed.Item, placed.Color);
        // Pokaz bierze WŁAŚNIE TE sztuki, których pokazem jest (z worka albo spod
        // monety) — nie "jakąś z puli", bo obok danych przestałoby się zgadzać.
        foreach (var p in (addon ? PiecesOf(set) : pieces).Where(x => !x.Decoration))
            model.Set(p.Slot, p.Id, p.Color);
        // Decorations go to the tank preview keyed by slot, so a later piece with the same slot
        // replaces an earlier one.
        var wear = new Dictionary<string, string>();
        // Zwierzak zestawu (sztuka "div/…" będąca zwierzakiem) idzie do slotu "pet".
        foreach (var p in (addon ? PiecesOf(set) : pieces).Where(x => x.Decoration))
            wear[p.Slot == "div" && BrulArt.FindDiv(p.Id)?.IsPet == true ? "pet" : p.Slot] = p.Id;
        var bounds = new Rect(r.x + 20, r.y + 60, 260, r.height - 80);
        var tankBox = new Rect(bounds.xMax + 12, bounds.y, 400, 300);
        UiKit.Inset(bounds);
        UiKit.Inset(tankBox);
        ChibiPainter.Draw(new Rect(bounds.x + 14, bounds.y + 10, bounds.width - 28, bounds.height - 20), model,
            false, true);
        NoobTank(new Rect(tankBox.x + 8, tankBox.y + 8, tankBox.width - 16, tankBox.height - 16), null, wear, model);
        float piecesLeft = tankBox.xMax + 16f;
        float piecesWidth = r.xMax - 20 - piecesLeft;
        // The template's last argument is empty, so the trailing space and colon (ASCII or
        // full-width) it would leave are trimmed off.
        string owned = package ? T("noob.set_complete", pieces.Count)
            : T(addon ? "noob.set_addon" : "noob.set_items", pieces.Count, "").TrimEnd(' ', ':', '：');
        UiKit.Text(new Rect(piecesLeft, bounds.y, piecesWidth, 24),
            owned, 15, TextAnchor.MiddleLeft, UiKit.Muted, 0f, UiKit.Body);
        bool buyPieces = !package;
        if (buyPieces) UiKit.Text(new Rect(piecesLeft, bounds.y + 22, piecesWidth, 18),
            T("shop.buy_separately_hint"), 12, TextAnchor.MiddleLeft, UiKit.Muted, 0f, UiKit.Body);
        for (int i = 0; i < pieces.Count; i++)
        {
            var row = new Rect(piecesLeft, bounds.y + 46 + i * 34, piecesWidth, 30);
            bool owns = OwnsPiece(pieces[i]);
            // The buy button is only as wide as its uppercased label plus 24, capped at half the
            // row; owned pieces and packages get width 0, and the label then spans the whole row.
            float buyWidth = buyPieces && !owns
                ? Mathf.Min(row.width * .50f, UiKit.TextStyle(12, TextAnchor.MiddleCenter).CalcSize(
                    new GUIContent(T("shop.buy_separately").ToUpperInvariant())).x + 24f) : 0f;
            var label = new Rect(row.x, row.y, row.width - (buyWidth > 0f ? buyWidth + 8f : 0f), row.height);
            string text = (owns ? $"<color={Palette.Good("#7CFF8C")}>✔</color> " : "• ") + PieceName(pieces[i]);
            int pieceSize = 16;
            // The font shrinks from 16 toward 11 until the text fits; rich-text tags are stripped
            // before measuring because they take no space when drawn. At 11 it stops even if the
            // text is still too wide.
            while (pieceSize > 11 && UiKit.TextStyle(pieceSize, TextAnchor.MiddleLeft, UiKit.Body)
                .CalcSize(new GUIContent(Regex.Replace(text, "<.*?>", "")))
                .x > label.width)
                pieceSize--;
            UiKit.Text(label, text, pieceSize, TextAnchor.MiddleLeft, Color.white, 0f, UiKit.Body);
            if (buyWidth > 0f && UiKit.Button(new Rect(row.xMax - buyWidth, row.y + 2, buyWidth, 26f),
                T("shop.buy_separately"), UiKit.Kind.Plate, null, 12))
                OpenPieceCard(pieces[i]);
        }
        // Packages have no buy hint, so the short bonus takes that free row at y+22 and the full
        // bonus goes into the hover text.
        if (package)
        {
            var bonusRow = new Rect(piecesLeft, bounds.y + 22, piecesWidth, 18);
            UiKit.Text(bonusRow, SetBonusShort(set), 12, TextAnchor.MiddleLeft,
                Palette.Hex(BonusHex(set)), 0f, UiKit.Body);
            HoverText.Request(bonusRow, SetBonusLong(set));
        }
        else
        {
            // The bonus block starts under the last piece row: with 5 pieces it is at bounds.y +
            // 46 + 5·34 + 8 = bounds.y + 224.
            float bonusTop = bounds.y + 46 + pieces.Count * 34 + 8f;
            TextFit.Label(new Rect(piecesLeft, bonusTop, piecesWidth, 80),
                $"<color={BonusHex(set)}>{T("noob.set_bonus", ChibiSets.Steps(set, "\n"))}</color>\n" +
                $"<color=#BEB8CD>{T(set.IsCredits ? "sets.explain_credits" : set.IsTyrium ? "sets.explain_tyrium" : "sets.explain_luck")}</color>",
                new GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 13, richText = true });
        }
        // Only a supporter package (a package that is not the founder one) gets the thank-you note
        // under the tank box; other sets show the pending shop message there.
        if (package && !set.IsFounder)
        {
            var messageArea = new Rect(tankBox.x + 8f, tankBox.yMax + 14f,
                r.xMax - 28f - tankBox.x, r.yMax - 84f - (tankBox.yMax + 14f));
            var thanksStyle = new GUIStyle(NeonGui.Label)
            { wordWrap = true, fontSize = 15, fontStyle = FontStyle.Italic, alignment = TextAnchor.UpperLeft, richText = true };
            thanksStyle.normal.textColor = UiKit.Gold;
            string thanks = T("pack.thanks_note");
            // The note's font shrinks, down to 11 at the smallest, until its wrapped height fits
            // the area minus the 26 px kept for the signature line below it.
            while (thanksStyle.fontSize > 11
                && thanksStyle.CalcHeight(new GUIContent(thanks), messageArea.width) > messageArea.height - 26f)
                thanksStyle.fontSize--;
            TextFit.Label(new Rect(messageArea.x, messageArea.y,
                messageArea.width, messageArea.height - 26f), thanks, thanksStyle);
            var signStyle = new GUIStyle(thanksStyle) { fontSize = 20, alignment = TextAnchor.LowerRight,
                fontStyle = FontStyle.BoldAndItalic };
            signStyle.normal.textColor = UiKit.Gold;
            TextFit.Label(new Rect(messageArea.x, messageArea.yMax - 28f,
                messageArea.width - 10f, 28f), "Robin", signStyle);
        }
        else if (_noobShopMessage != null)
        {
            UiKit.Text(new Rect(tankBox.x, tankBox.yMax + 20, r.xMax - 20 - tankBox.x, 24), _noobShopMessage, 15,
                TextAnchor.MiddleLeft, UiKit.Gold, 0f, UiKit.Body);
        }
        // Przyciski przy dolnej krawędzi, na własnym rzędzie powyżej wspólnego
        // brzegu sheeta.
        var previewRow = new Rect(tankBox.x, r.yMax - 70, r.xMax - 20 - tankBox.x, SlotRowH);
        // Packages read the matching profile flag; other sets need every piece owned, and because
        // All is true on an empty list, a set with no resolvable pieces counts as owned.
        bool ownsSet = package ? (set.IsFounder ? _profile.Founder : _profile.BlackTyrant)
            : pieces.All(OwnsPiece);
        if (ownsSet)
        {
            if (UiKit.Button(previewRow, T("noob.wear_set"), UiKit.Kind.Plate, null, 18))
                WearSet(pieces);
        }
        else if (package)
        {
            // && binds tighter than ?:, so each branch pairs its own price plate with its own
            // balance check, and the balance is checked only after the plate reports a click.
            if (set.IsFounder ? NoobBuyButton(previewRow, 200_000, false, 18)
                    && _profile.Credits >= 200_000 : NoobBuyButton(previewRow, 2500, true, 18)
                    && EnoughTyrium(25_000_000))
                BuyPack(set);
        }
        else if (NoobBuyButton(previewRow, SetPrice(set, addon), addon, 18))
            BuySet(set, pieces, addon, false);
        GUI.enabled = oldEnabled;
    }

    /// <summary>Kolor kosztu/bonusu wg tego, czym płacisz: kredyty złoto, tyrium fiolet.</summary>
    private static string BonusHex(ChibiSets.Set set) =>
        set.IsCredits || set.IsEvent ? "#FFD24A" : set.IsTyrium ? "#D2BFFF" : "#87CEEB";

    /// <summary>
    /// The compact steps fit on the single bonus row of a package sheet.
    /// </summary>
    private static string SetBonusShort(ChibiSets.Set set) => ChibiSets.StepsCompact(set);

    /// <summary>
    /// Same content as the sheet's bonus block, but the steps are joined with " · " so the hover
    /// text stays short.
    /// </summary>
    private static string SetBonusLong(ChibiSets.Set set) =>
        $"{T("noob.set_bonus", ChibiSets.Steps(set, " · "))}\n" +
        $"{T(set.IsCredits ? "sets.explain_credits" : set.IsTyrium ? "sets.explain_tyrium" : "sets.explain_luck")}";

    /// <summary>Karta zakupu sztuki zestawu otwierana z sheeta zestawu.</summary>
    private void OpenPieceCard(SetPiece piece)
    {
        // The card is found among the shop entries by slot and id; if there is no match, nothing
        // changes and the set sheet stays open.
        var entry = NoobAllEntries().FirstOrDefault(e => e.Slot == piece.Slot && e.Id == piece.Id);
        if (entry == null) return;
        // The set sheet and the wish and wardrobe views close first, then the tab for the entry's
        // kind (3 when it has an Item, 4 otherwise) opens with the entry's card.
        _noobSetPopup = default;
        _noobWishView = _noobWardrobeView = false;
        _tab = entry.Item != null ? 3 : 4;
        _noobPopup = entry;
        GameAudio.Play("klik", 0.5f);
    }

    /// <summary>Kosmetyki zbudowane ze sztuk zestawu (slot + id + schowany
    /// domyślny kolor) w kolejności sheeta.</summary>
    private static List<SetPiece> PiecesOf(ChibiSets.Set set)
    {
        var pieces = new List<SetPiece>();
        foreach (var code in set.items)
        {
            // Codes are "slot/id" split at the first '/': "vlag/abc" gives slot "vlag" and id
            // "abc". A code without '/' (-1) or with an empty slot (0) is skipped.
            int split = code.IndexOf('/');
            if (split <= 0) continue;
            string slot = code[..split];
            string id = code[(split + 1)..];
            // Flags, stickers and divs are looked up first, then the chibi catalog. Unknown ids
            // are dropped, and only catalog items carry a default colour.
            if (slot == "vlag" && BrulArt.FindFlag(id) is { } flag)
                pieces.Add(new SetPiece { Slot = slot, Id = id, Rarity = flag.rarity, Price = flag.price });
            else if (slot == "sticker" && BrulArt.FindSticker(id) is { } sticker)
                pieces.Add(new SetPiece { Slot = slot, Id = id, Rarity = sticker.rarity, Price = sticker.price });
            else if (slot == "div" && BrulArt.FindDiv(id) is { } div)
                pieces.Add(new SetPiece { Slot = slot, Id = id, Rarity = div.rarity, Price = div.price });
            else if (ChibiCatalog.Get(slot, id) is { } item)
                pieces.Add(new SetPiece { Slot = slot, Id = id, Rarity = item.rarity, Price = item.price,
                    Color = item.defaultColor });
        }
        // The list keeps the order of set.items, which is also the order of the rows on the sheet.
        return pieces;
    }

    /// <summary>
    /// Mirrors the branches of PiecesOf; an unmatched sticker or div falls through to the chibi
    /// item text key.
    /// </summary>
    private static string PieceName(SetPiece piece) =>
        piece.Slot == "vlag" ? BrulArt.FlagName(piece.Id)
        : piece.Slot == "sticker" && BrulArt.FindSticker(piece.Id) is { } s ? BrulArt.StickerName(s)
        : piece.Slot == "div" && BrulArt.FindDiv(piece.Id) is { } div ? BrulArt.DivName(div)
        : GameText.Get($"chibi.item.{piece.Slot}.{piece.Id}");

    /// <summary>
    /// Decoration ownership also takes the piece price; other cosmetics are checked by slot and id
    /// alone.
    /// </summary>
    private bool OwnsPiece(SetPiece piece) => piece.Decoration
        ? Cosmetics.OwnsDecoration(_profile, piece.Slot, piece.Id, piece.Price)
        : Cosmetics.Owns(_profile, piece.Slot, piece.Id);

    /// <summary>
    /// The tyrium flag picks the tyrium price over the credit price.
    /// </summary>
    private long SetPrice(ChibiSets.Set set, bool tyrium) => SetPrices.PriceFor(_profile, set.id, tyrium);

    /// <summary>Zestawy ze sklepu Noob shopa — bez rankowych, eventowych,
    /// zbiorczych, wsparcia ani Founder packa.</summary>
    private static IEnumerable<ChibiSets.Set> NoobSets => ChibiSets.Sets.Where(s =>
        !s.IsRankSet && !s.IsEvent && !s.IsCollection && !s.IsSupporter && !s.IsFounder);

    /// <summary>Przejście z zewnątrz prosto w zakładkę tyrium Noob shopa.</summary>
    public void ShowNoobPremium() { _tab = 9; _noobTyriumTab = true; _noobShopMessage = null; }
    /// <summary>Czy widać właśnie zakładkę tyrium Noob shopa.</summary>
    public bool ViewingNoobPremium => _tab == 9 && _noobTyriumTab;
    /// <summary>Czy widać właśnie zakładkę podstawową Noob shopa.</summary>
    public bool ViewingNoobBasic => _tab == 9 && !_noobTyriumTab;
    /// <summary>Przejście prosto do zestawu w Noob shopie (zakładka tyrium
    /// albo podstawowa).</summary>
    public void ShowNoobSet(string id, bool premium)
    { _tab = 9; _noobTyriumTab = premium; _noobShopMessage = null; _noobScrollTo = id; }
    /// <summary>Zapamiętuje, czy okno stroju jest otwarte.</summary>
    public void ShotsOutfit(bool open) => _noobOutfitOpen = open;

    /// <summary>Przejście prosto w zakładkę podstawową Noob shopa.</summary>
    public void ShowNoobBasic()
    {
        // Clearing the message keeps a stale purchase note from showing on the tab.
        _tab = 9; _noobTyriumTab = false; _noobShopMessage = null;
    }

    /// <summary>
    /// The result is HoldPlate's click result: credits use the Primary plate, tyrium uses the
    /// Tyrium plate.
    /// </summary>
    private bool NoobBuyButton(Rect r, long price, bool tyrium, int size = 16, bool compact = false)
    {
        if (!tyrium)
        {
            // In compact mode the plate shows only the amount, and the full sentence moves to the
            // hover text.
            string creditLabel = T("noob.buy_set_credits", KidAmount.Cr(price, true));
            if (compact) HoverText.Request(r, creditLabel);
            return HoldPlate(r, compact ? KidAmount.Cr(price, true) : creditLabel, size,
                UiKit.Kind.Primary);
        }
        // The full tyrium label is uppercased and its "◆" is replaced with the same glyph the
        // compact label puts before the amount.
        string tyriumLabel = compact ? $"\uE001 {KidAmount.Format(price, true)}"
            : T("noob.buy_set_tyrium", KidAmount.Format(price, true))
                .ToUpperInvariant().Replace("◆", "\uE001".ToString());
        // The compact hover keeps the sentence in its normal case, without that replacement.
        if (compact) HoverText.Request(r, T("noob.buy_set_tyrium", KidAmount.Format(price, true)));
        return HoldPlate(r, tyriumLabel, size, UiKit.Kind.Tyrium);
    }
}
