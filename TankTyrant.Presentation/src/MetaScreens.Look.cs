/*
 * Builds the shop's cosmetic previews and controls: a chibi look and a tank made from what is
 * worn, what is held for try-on and the entry being previewed, plus wishlist and hold toggles, buy
 * and wear buttons, an outfit popup and a rarity legend. Avatar pieces held for try-on live in
 * _held, keyed by slot with an id and colour; tank decorations live in _noobHeldDeco, keyed by
 * HoldKind. NoobLook and NoobTank read both sets each frame, while NoobHeartAndGlasses and the
 * outfit popup change them. Wishlist colour picks sit in _noobColor for the session and are
 * mirrored into the profile's WishColors for wishlisted keys.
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
        // On-me preview: worn + held + the item being previewed.
        private AvatarLook NoobLook(LookEntry e, bool bare = false)
        {
            AvatarLook look = _profile.Avatar.Clone();
            // With bare set, every chibi piece whose slot AvatarLook.IsFreeSlot rejects is dropped
            // before held and previewed pieces go on.
            if (bare) look.Chibi.RemoveAll(c => !AvatarLook.IsFreeSlot(c.Slot));
            // Held pieces are set after the worn ones, and the previewed piece after both, so a
            // later Set on the same slot wins.
            foreach (KeyValuePair<string, ValueTuple<string, int>> kv in _held)
                look.Set(kv.Key, kv.Value.Item1, kv.Value.Item2);
            // Only entries with an Item are avatar pieces; decoration entries reach the tank
            // through NoobTank instead, and a null entry adds nothing.
            if (e?.Item != null) look.Set(e.Slot, e.Id, e.Color);
            return look;
        }

        // On-tank preview with the held items and the previewed tank-kind item.
        private void NoobTank(Rect r, LookEntry e, Dictionary<string, string> extra = null, AvatarLook pilot = null)
        {
            OwnedTank tank = _profile.Current;
            // The arrays are cloned before any slot is overwritten, so the preview writes never
            // touch the owned tank's arrays; a tank without them gets three empty flag mounts and
            // two empty sticker slots.
            string[] flags = (string[])(tank.Flags ?? new string[3]).Clone();
            string[] stickers = (string[])(tank.Stickers ?? new string[2]).Clone();
            string deck = tank.Deck, pet = tank.Pet, hull = tank.HullPaint, barrel = tank.BarrelPaint;
            // Precedence is held, then the previewed decoration, then extra; for example held pet
            // "A" while previewing pet "B" shows "B". The copy keeps these one-frame additions out
            // of _noobHeldDeco.
            Dictionary<string, string> held = new Dictionary<string, string>(_noobHeldDeco);
            if (e != null && e.Item == null) held[HoldKind(e)] = e.Id;
            if (extra != null) foreach (KeyValuePair<string, string> kv in extra) held[kv.Key] = kv.Value;
            // Only the first flag mount and the front sticker are replaced, "paint" colours hull
            // and barrel alike, and any other key is ignored.
            foreach (KeyValuePair<string, string> kv in held)
                switch (kv.Key)
                {
                    case "vlag": flags[0] = kv.Value; break;
                    case "sticker": stickers[0] = kv.Value; break;
                    case "pet": pet = kv.Value; break;
                    case "div": deck = kv.Value; break;
                    case "paint": hull = barrel = kv.Value; break;
                }
            // Without a given pilot, the tank carries the worn look plus every held avatar piece,
            // but no previewed one.
            TankShowcase.Draw(r, pilot ?? NoobLook(null), Palette.Player, Time.unscaledTime,
                ClanFlagArt.Resolve(flags, _profile.ClanFlag), ClanFlagArt.Resolve(stickers, _profile.ClanFlag),
                deck, pet, hull, barrel, false, _profile.PilotNumber);
        }

        // The wishlist heart and the held marker.
        private void NoobHeartAndGlasses(Rect r, LookEntry e, float size = 20f)
        {
            string key = KeyOf(e);
            bool on = _profile.Wishlist.Contains(key);
            bool held = NoobHeld(e);
            Rect hr = new Rect(r.x, r.y, size, size);
            Rect gr = new Rect(r.x + size + 6f, r.y, size * 1.3f, size);
            // Shot effects cannot be held, so their glasses rect moves off-screen with zero size
            // and nothing can hover or click it.
            if (e.Fx != null) gr = new Rect(-1000f, -1000f, 0f, 0f);

            // Icons are painted only on Repaint, while the hover requests and buttons below run on
            // every event so clicks and tooltips still register.
            if (Event.current.type == EventType.Repaint)
            {
                Color keep = GUI.color;
                GUI.color = on ? new Color(1f, 0.33f, 0.52f) : new Color(1f, 1f, 1f, UiNav.Hover(hr) ? 0.75f : 0.35f);
                GUI.DrawTexture(new Rect(hr.x - 2f, hr.y - 2f, hr.width + 4f, hr.height + 4f), UiIcons.Get(UiIcons.Icon.Heart), ScaleMode.ScaleToFit, true);
                GUI.color = held ? new Color(0.45f, 0.85f, 1f) : new Color(1f, 1f, 1f, UiNav.Hover(gr) ? 0.75f : 0.35f);
                // The glasses icon is a square of the rect's width centred on it, so at size 20 a
                // 26 by 20 rect draws a 26 by 26 icon.
                GUI.DrawTexture(new Rect(gr.center.x - gr.width / 2f, gr.center.y - gr.width / 2f, gr.width, gr.width), UiIcons.Get(UiIcons.Icon.Glasses), ScaleMode.ScaleToFit, true);
                GUI.color = keep;
            }
            HoverText.Request(hr, T(on ? "shop.wish_remove" : "shop.wish_add"));
            HoverText.Request(gr, T(held ? "shop.hold_release" : "shop.hold"));

            if (NavGui.Button(hr, GUIContent.none, GUIStyle.none))
            {
                if (on) _profile.Wishlist.Remove(key);
                else _profile.Wishlist.Add(key);
                // On removal the key is already gone from the wishlist, so SaveNoobPick only keeps
                // the colour in _noobColor and writes nothing to WishColors.
                if (e.Item != null) SaveNoobPick(key, e.Color);
                GameAudio.Play("klik", 0.5f);
                Changed();
            }
            if (NavGui.Button(gr, GUIContent.none, GUIStyle.none))
            {
                if (e.Item != null)
                {
                    // Holding is one item per slot: holding a new piece in an occupied slot
                    // replaces the earlier one, and decorations likewise replace by HoldKind.
                    if (held) _held.Remove(e.Slot); else _held[e.Slot] = (e.Id, e.Color);
                }
                else if (held) _noobHeldDeco.Remove(HoldKind(e)); else _noobHeldDeco[HoldKind(e)] = e.Id;
                GameAudio.Play("klik", 0.5f);
            }
        }

        // Buy and wear as real buttons: you cannot wear what you do not own.
        private void NoobLookButtons(Rect r, LookEntry e, int size = 15, bool oneLine = false)
        {
            // Checks run in order: worn offers Take off, owned offers Wear, a shot effect is
            // either unavailable or bought with tyrium, and anything else gets credit and gold
            // prices.
            bool owned = NoobOwns(e);
            if (owned && NoobWorn(e))
            {
                // Worn: the slot offers only Take off, and it says exactly that when
                // the slot is not free - there being nothing to put on instead.
                if (!NoobTakeOff(e, true))
                {
                    // When the true-flagged NoobTakeOff call returns false, the slot shows a gold
                    // label instead of a button.
                    UiKit.Text(r, T("noob.worn"), 16, TextAnchor.MiddleCenter, UiKit.Gold);
                    return;
                }
                if (UiKit.Button(r, "<color=#FFB028>" + T("noob.worn").ToUpperInvariant() + "</color>",
                    UiKit.Kind.Plate, UiKit.Gold, size)) { NoobTakeOff(e, false); }
                HoverText.Request(r, T("noob.take_off_tip"));
                return;
            }
            if (owned)
            {
                // Flags pick one of three mounts and stickers pick front or back; the chosen index
                // goes to NoobWear, and every other slot wears at index 0.
                string[] slots = e.Slot == "vlag" ? new[] { "1", "2", "3" }
                    : e.Slot == "sticker" ? new[] { T("look.slot_front"), T("look.slot_back") } : null;
                if (slots == null)
                {
                    if (UiKit.Button(r, T("noob.wear_set"), UiKit.Kind.Plate, null, size)) NoobWear(e, 0);
                    return;
                }
                // The two-line layout keeps 22 pixels on top for the "where" label, while oneLine
                // moves that text into a hover tip.
                float top = oneLine ? 0f : 22f;
                if (oneLine) HoverText.Request(r, T("noob.wear_where"));
                else UiKit.Text(new Rect(r.x, r.y, r.width, 20f), T("noob.wear_where"), 13, TextAnchor.MiddleCenter, UiKit.Soft, 0f, UiKit.Body);
                float pad = 6f;
                // Buttons share the width minus gaps; for a 300-wide rect with three flag mounts,
                // w is (300 - 12) / 3 = 96, and the buttons start at 0, 102 and 204.
                float w = (r.width - pad * (slots.Length - 1)) / slots.Length;
                for (int i = 0; i < slots.Length; i++)
                {
                    Rect br = new Rect(r.x + i * (w + pad), r.y + top, w, r.height - top);
                    if (UiKit.Button(br, slots[i], UiKit.Kind.Plate, null, size)) NoobWear(e, i);
                    if (e.Slot == "vlag") HoverText.Request(br, T("look.mount", i + 1));
                }
                return;
            }
            if (e.Fx != null)
            {
                // Not made yet: dimmed and dead. It says so where the price goes.
                if (!ShotFxArt.Playable(e.Fx))
                {
                    bool was = GUI.enabled;
                    GUI.enabled = false;
                    UiKit.Button(r, T("look.coming_soon"), UiKit.Kind.Plate, null, size);
                    GUI.enabled = was;
                    return;
                }
                // NoobBuy runs only after a click, and Bought only when NoobBuy returns true.
                if (NoobBuyButton(r, FxTyrium(e), true, size) && NoobBuy(e)) Bought(e);
                return;
            }
            // Credits first, gold below it.
            bool hasCredits = Cosmetics.ForCredits(e.Rarity);
            long gold = Cosmetics.TyriumPrice(e.Price);
            if (hasCredits && oneLine)
            {
                // Side by side, credits take 55 percent of the width left after the 6-pixel gap; a
                // 206-wide rect gives 110 for credits and 90 for gold.
                Rect cl = new Rect(r.x, r.y, (r.width - 6f) * 0.55f, r.height);
                Rect gr = new Rect(cl.xMax + 6f, r.y, r.width - cl.width - 6f, r.height);
                if (NoobBuyButton(cl, Cosmetics.CreditPrice(e.Price), false, size, true) && NoobBuy(e, false)) Bought(e);
                if (NoobBuyButton(gr, gold, true, size, true) && NoobBuy(e)) Bought(e);
            }
            else if (hasCredits)
            {
                // Stacked, credits get the top 55 percent of the height and gold the rest below a
                // 4-pixel gap, drawn two points smaller.
                Rect cr = new Rect(r.x, r.y, r.width, r.height * 0.55f);
                Rect gr = new Rect(r.x, cr.yMax + 4f, r.width, r.height - cr.height - 4f);
                if (NoobBuyButton(cr, Cosmetics.CreditPrice(e.Price), false, size) && NoobBuy(e, false)) Bought(e);
                if (NoobBuyButton(gr, gold, true, size - 2) && NoobBuy(e)) Bought(e);
            }
            else if (NoobBuyButton(r, gold, true, size) && NoobBuy(e)) Bought(e);
        }

        private void Bought(LookEntry e)
        {
            // A purchase is worn at once in slot index 0, which is the first flag mount or the
            // front sticker.
            NoobWear(e, 0);
            GameAudio.Play("charm_rinkel", 0.6f);
        }

        // Whether a popup is up.
        public bool NoobPopupOpen => _noobPopup != null || _noobSetPopup.Item1 != null || _rankSetPopup != null || _noobOutfitOpen;
        private int? NoobPickOf(string key)
        {
            // The session pick comes before the saved one; saved picks are "key=number" strings,
            // so key "k" with entry "k=5" gives 5, and a non-numeric tail gives null.
            if (_noobColor.TryGetValue(key, out int c)) return c;
            List<string> wc = _profile.WishColors;
            string e = wc?.FirstOrDefault(x => x.StartsWith(key + "="));
            return e != null && int.TryParse(e.Substring(key.Length + 1), out int v) ? (int?)v : null;
        }
        private void SaveNoobPick(string key, int color)
        {
            _noobColor[key] = color;
            // Colours are saved only for wishlisted keys; the old entry is removed first so each
            // key keeps one "key=" string.
            if (!_profile.Wishlist.Contains(key)) return;
            _profile.WishColors ??= new List<string>();
            _profile.WishColors.RemoveAll(x => x.StartsWith(key + "="));
            _profile.WishColors.Add(key + "=" + color);
            Changed();
        }
        private void NoobWardrobeButton(Rect r)
        {
            if (UiIcons.Button(r, UiIcons.Icon.Hanger, _noobWardrobeView, UiKit.Gold, T("shop.wardrobe_tip")))
            {
                // Wardrobe and wishlist views exclude each other, and each toggle resets the item
                // scroll and closes the item popup.
                _noobWardrobeView = !_noobWardrobeView;
                _noobWishView = false;
                _noobItemsScroll = Vector2.zero;
                _noobPopup = null;
            }
        }

        private int NoobHeldCount => _held.Count + _noobHeldDeco.Count;

        private void NoobOutfitButton(Rect r)
        {
            bool keep = GUI.enabled;
            // GUI.enabled is forced on so the outfit button works even inside a disabled area,
            // then restored to its earlier value.
            GUI.enabled = true;
            // The glasses lit up whenever something is being tried on.
            if (UiIcons.Button(r, UiIcons.Icon.Glasses, _noobOutfitOpen, GlassesBlue, T("noob.outfit_tip"),
                NoobHeldCount > 0 ? (Color?)GlassesBlue : null))
            {
                _noobOutfitOpen = !_noobOutfitOpen;
                _noobPopup = null;
                GameAudio.Play("klik", 0.5f);
            }
            GUI.enabled = keep;
        }

        // Everything a pilot is trying on, all at once, on the one real tank -
        // and a single button puts all of it back.
        private void DrawNoobOutfit(Rect area)
        {
            if (!_noobOutfitOpen) return;
            // The outfit popup forces controls on and darkens the whole area behind its centred
            // 920 by 540 box.
            GUI.enabled = true;
            NeonGui.Fill(area, new Color(0.03f, 0.02f, 0.05f, 0.7f));
            Rect box = new Rect(area.center.x - 460f, area.center.y - 270f, 920f, 540f);
            UiKit.Draw(box, "panel");
            UiKit.Text(new Rect(box.x, box.y + 14f, box.width, 34f), T("noob.outfit_title"), 24, TextAnchor.MiddleCenter, UiKit.Gold);
            // Escape closes the popup unless a video preview is open; the early return skips the
            // rest of the popup's drawing on that event.
            if (UiKit.Button(new Rect(box.xMax - 50f, box.y + 12f, 38f, 34f), "×", UiKit.Kind.Plate, null, 18) ||
                (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape && !VideoPreview.Open))
            {
                _noobOutfitOpen = false;
                return;
            }
            // Chibi and tank, side by side.
            Rect left = new Rect(box.x + 20f, box.y + 60f, 300f, box.height - 140f);
            // The tank pane takes what remains of the box: 920 - 20 - 300 - 16 - 20 = 564 pixels
            // wide.
            Rect right = new Rect(left.xMax + 16f, left.y, box.xMax - 20f - left.xMax - 16f, left.height);
            UiKit.Inset(left);
            UiKit.Inset(right);
            ChibiPainter.Draw(new Rect(left.x + 20f, left.y + 10f, left.width - 40f, left.height - 20f), NoobLook(null), false, true);
            // With no previewed entry, the tank shows only held decorations, on the pilot from
            // NoobLook(null).
            NoobTank(new Rect(right.x + 8f, right.y + 8f, right.width - 16f, right.height - 16f), null);
            if (NoobHeldCount > 0 && UiKit.Button(new Rect(box.center.x - 130f, box.yMax - 64f, 260f, 44f),
                T("noob.outfit_clear"), UiKit.Kind.Plate, null, 16))
            {
                // Clearing empties both the avatar holds and the decoration holds, then closes the
                // popup.
                _held.Clear(); _noobHeldDeco.Clear();
                _noobOutfitOpen = false;
            }
        }

        private void NoobWishButton(Rect r)
        {
            if (UiIcons.Button(r, UiIcons.Icon.Heart, _noobWishView, HeartPink, T("shop.wishlist_tip"),
                _profile.Wishlist.Count > 0 ? (Color?)HeartPink : null))
            {
                _noobWishView = !_noobWishView;
                _noobWardrobeView = false;
                _noobItemsScroll = Vector2.zero;
                _noobPopup = null;
            }
        }
        private List<LookEntry> NoobAllEntries()
        {
            List<LookEntry> all = new List<LookEntry>();
            // Avatar categories are collected first and misc kinds second, so the list follows
            // that catalogue order.
            for (int i = 0; i < AvatarCategories.Count(); i++) all.AddRange(NoobEntries(false, i, true));
            for (int i = 0; i < MiscKinds.Length; i++) all.AddRange(NoobEntries(true, i, true));
            return all;
        }
        private List<LookEntry> NoobWishEntries()
        {
            // The result keeps catalogue order, not the order in which keys were added to the
            // wishlist.
            return NoobAllEntries().Where(e => _profile.Wishlist.Contains(KeyOf(e))).ToList();
        }

        private static float RarityLegend(Rect row)
        {
            // Five colours and what each of them means. Returns where the legend
            // starts; a row too narrow for it gets none, and gets the whole row.
            GUIStyle small = UiKit.TextStyle(13, TextAnchor.MiddleLeft, UiKit.Body);
            // Each label's width gets 26 more for its 12-pixel swatch, the 5-pixel gap and
            // spacing; total adds 16 for padding, so the pill is right-aligned.
            float[] w = Rarities.Select(k => small.CalcSize(new GUIContent(T("chibi.rarity." + k))).x + 26f).ToArray();
            float total = w.Sum() + 16f;
            // Returning row.xMax tells the caller the legend used no space.
            if (total > row.width) return row.xMax;
            float x = row.xMax - total;
            Rect box = new Rect(x, row.y + 1f, total, row.height - 2f);
            UiKit.Pill(box);
            x += 10f;
            for (int i = 0; i < Rarities.Length; i++)
            {
                Color c = Palette.Hex(ChibiCatalog.RarityHex(Rarities[i]));
                Rect sw = new Rect(x, box.center.y - 6f, 12f, 12f);
                NeonGui.Fill(new Rect(sw.x - 1f, sw.y - 1f, sw.width + 2f, sw.height + 2f), UiKit.Outline);
                NeonGui.Fill(sw, c);
                UiKit.Text(new Rect(sw.xMax + 5f, box.y, w[i], box.height - 2f), T("chibi.rarity." + Rarities[i]), 13,
                    TextAnchor.MiddleLeft, Palette.Hex(ChibiCatalog.RarityTextHex(Rarities[i])), 0f, UiKit.Body);
                x += w[i];
            }
            // The caller gets the legend's left edge, so other content can end before it.
            return box.x;
        }
    }
}
