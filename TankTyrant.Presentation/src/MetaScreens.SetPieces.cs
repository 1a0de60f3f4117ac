using System;
using System.Linq;
using System.Text;
using TankTyrant.Localization;
using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class MetaScreens
    {
        /// <summary>A heart that drops in over the screen, beats twice and fades, with its caption under it.</summary>
        void DrawHeart(float w, float h)
        {
            // A negative _heartAt means no heart is showing; any other value is the unscaled time
            // it started.
            if (_heartAt < 0) return;
            float age = Time.unscaledTime - _heartAt;
            // The whole animation runs 3.6 s; past that the heart switches itself off so later
            // frames return at once.
            if (age > 3.6f) { _heartAt = -1; return; }
            // Both textures are built on first use and cached, since MakeHeart walks every pixel
            // with 16 samples each.
            _heart ??= MakeHeart(256, false);
            _heartGlow ??= MakeHeart(128, true);
            // Fades in over the first 0.2 s (age*5 reaches 1) and out over the last 0.4 s
            // ((3.6-age)*2.5 reaches 1), so at age 1.0 stay is 1.
            float stay = Mathf.Clamp01(age * 5f) * Mathf.Clamp01((3.6f - age) * 2.5f);
            // The dimming backdrop is drawn outside the Repaint check so it still fills on every
            // GUI pass.
            NeonGui.Fill(new Rect(0, 0, w, h), new Color(0.04f, 0, 0.03f, 0.6f * stay));
            // Everything below only paints, so it is skipped on layout and input passes.
            if (Event.current.type != EventType.Repaint) return;
            // Falls and lands with a bounce...
            float scale = age < 0.35f ? Mathf.Sin(age / 0.35f * Mathf.PI * 0.5f) * 1.12f
                : 1f + 0.12f * Mathf.Exp(-(age - 0.35f) * 6);
            // ...then gives two heavy thumps, as if someone were pressing it with both hands.
            float phase = Mathf.Repeat(age - 0.35f, 0.9f);
            // One beat lasts 0.9 s: a strong pulse of up to 6% over the first 0.12 s, then a
            // weaker one of 3.5% from 0.18 s to 0.3 s, then rest.
            float beat = phase < 0.12f ? Mathf.Sin(phase / 0.12f * Mathf.PI) * 0.06f
                : phase > 0.18f && phase < 0.3f ? Mathf.Sin((phase - 0.18f) / 0.12f * Mathf.PI) * 0.035f : 0f;
            // The beat only applies after the 0.35 s landing, so the drop-in and the thumps never
            // stack.
            float size = Mathf.Min(w, h) * 0.42f * scale * (age > 0.35f ? 1f + beat : 1f);
            var c = new Vector2(w / 2, h / 2 - 40);
            // GUI.color is global IMGUI state; it is saved here and put back after drawing so
            // later controls keep their tint.
            var tint = GUI.color;
            GUI.color = new Color(1f, 0.3f, 0.45f, 0.55f * stay);
            // The glow texture is drawn 1.5 times the heart's size, and its heart shape sits
            // smaller inside it, so the halo rings the heart.
            float gs = size * 1.5f;
            GUI.DrawTexture(new Rect(c.x - gs / 2, c.y - gs / 2, gs, gs), _heartGlow, ScaleMode.ScaleToFit, true);
            for (int i = 0; i < 14; i++)
            {
                // A ring of sparkles bursting outward and thinning away.
                float off = i * 37.13f, t = i * 0.21f % 1.6f, a = age - t;
                if (a < 0 || a > 2) continue;
                float dx = c.x + Mathf.Sin(off) * size * 0.75f + Mathf.Sin(a * 3 + off) * 14;
                // Sparkles rise a quarter of the screen height per second from just below the
                // heart's centre.
                float dy = c.y + size * 0.35f - a * h * 0.25f;
                float sp = size * (0.08f + 0.05f * Mathf.Abs(Mathf.Cos(off)));
                // Each sparkle fades linearly over its 2 s life, on top of the overall stay fade.
                GUI.color = new Color(1f, 1f, 1f, stay * Mathf.Clamp01(1 - a / 2));
                GUI.DrawTexture(new Rect(dx - sp / 2, dy - sp / 2, sp, sp), _heart, ScaleMode.ScaleToFit, true);
            }
            GUI.color = new Color(1f, 1f, 1f, stay);
            GUI.DrawTexture(new Rect(c.x - size / 2, c.y - size / 2, size, size), _heart, ScaleMode.ScaleToFit, true);
            GUI.color = tint;
            UiKit.Text(new Rect(0, c.y + size * 0.55f, w, 54), T(_heartText), 40, TextAnchor.MiddleCenter,
                new Color(1f, 0.86f, 0.42f, stay), 2.5f);
        }

        /// <summary>
        /// The heart drawn like the heart emoji: two round lobes at the top sloping to a point, lit from
        /// above, so it reads as one object rather than a Unicode glyph (which ships no simple heart).
        /// With <paramref name="glow"/> it is a soft white halo instead.
        /// </summary>
        static Texture2D MakeHeart(int size, bool glow)
        {
            // Clamp wrap stops bilinear filtering from bleeding the opposite edge into the border
            // pixels.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color32[size * size];

            // The heart curve as a cubic: ((x²+y²-1)³ - x²y³) = 0. The glow samples it at a larger
            // scale, so its shape sits smaller in its texture. Sampled over a 4×4 jitter grid and the
            // coverage kept as alpha, so the edge is smooth at any resolution.
            float ew = glow ? 3.6f : 2.7f;
            // The point is inside when (x²+y²-1)³ - x²y³ is at most 0. y grows downward in texture
            // rows, but Unity textures start at the bottom, so the lobes end up on top.
            bool Inside(float dx, float dy) { float a = dx * dx + dy * dy - 1; return a * a * a - dx * dx * dy * dy * dy <= 0; }
            var cov = new float[size * size];
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
                {
                    int hit = 0;
                    for (int j = 0; j < 4; j++) for (int i = 0; i < 4; i++)
                        {
                            // The centre is offset to 0.45 rather than 0.5 so the shape, which is
                            // taller above its origin, fits vertically; ew then stretches these
                            // offsets into curve space.
                            float dx = (x + (i + 0.5f) / 4f) / size - 0.5f, dy = (y + (j + 0.5f) / 4f) / size - 0.45f;
                            if (Inside(dx * ew, dy * ew)) hit++;
                        }
                    // Coverage is the share of the 16 samples inside, so alpha steps by 1/16.
                    cov[y * size + x] = hit / 16f;
                }

            if (glow)
            {
                // The glyph pushed out by a few pixels and washed soft — a halo, not the heart itself.
                // Radius kept a fixed few pixels (not scaled with size) so it reads as a glow, not a puff.
                var spread = (float[])cov.Clone();
                var blurred = new float[spread.Length];
                const int rad = 4;
                for (int pass = 0; pass < 4; pass++)
                {
                    for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
                        {
                            float sum = 0; int n = 0;
                            // Columns are sampled every other pixel (dx steps by 2) to halve the
                            // cost while keeping the 4-pixel reach.
                            for (int dy = -rad; dy <= rad; dy++) for (int dx = -rad; dx <= rad; dx += 2)
                                {
                                    int nx = x + dx, ny = y + dy;
                                    if (nx < 0 || ny < 0 || nx >= size || ny >= size) continue;
                                    sum += spread[ny * size + nx]; n++;
                                }
                            // n is never 0, because the centre sample (dx = 0, dy = 0) is always
                            // in range.
                            blurred[y * size + x] = sum / n;
                        }
                }
                for (int i = 0; i < px.Length; i++)
                    px[i] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(blurred[i] * 1.4f) * 210));
                tex.SetPixels32(px); tex.Apply(); return tex;
            }

            // Each pixel picks its color by how deep inside it sits and by where it sits vertically.
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
                {
                    float a = cov[y * size + x];
                    // Pixels fully outside stay transparent and skip the costly edge search.
                    if (a <= 0) { px[y * size + x] = new Color32(0, 0, 0, 0); continue; }

                    // Distance to the nearest cut edge (where coverage falls under half), up to the
                    // brightest step the shading uses.
                    const int maxBand = 7;
                    float band = maxBand;
                    // The edge search runs only for pixels at least half covered; thinner edge
                    // pixels count as sitting on the edge (band 0).
                    if (a >= 0.5f)
                        for (int dy = -maxBand; dy <= maxBand; dy++) for (int dx = -maxBand; dx <= maxBand; dx++)
                            {
                                var r = Mathf.Sqrt(dy * dy + dx * dx);
                                // Skipping anything at or beyond the current best keeps the
                                // nearest outside pixel. Off-texture samples count as outside.
                                if (r >= band) continue;
                                int nx = x + dx, ny = y + dy;
                                if (nx < 0 || ny < 0 || nx >= size || ny >= size || cov[ny * size + nx] < 0.5f) band = r;
                            }
                    else
                        band = 0;
                    float fy = (float)y / size;
                    var c = Color.Lerp(new Color(0.78f, 0.05f, 0.2f), new Color(1f, 0.38f, 0.55f), fy); // lit from above

                    // Glossy highlight, centred where the emoji puts its top-left shine.
                    float gx = ((float)x / size - 0.5f) * ew, gy = ((float)y / size - 0.45f) * ew;
                    float gloss = Mathf.Clamp01(1 - Vector2.Distance(new Vector2(gx, gy), new Vector2(-0.55f, 0.72f)) / 0.45f);
                    c = Color.Lerp(c, Color.white, gloss * 0.55f);

                    // And a deep-red rim where it bites, so the perimeter reads rather than fades.
                    float rim = Mathf.Clamp01(1 - (band - 1) / 4f);
                    c = Color.Lerp(c, new Color(0.35f, 0.02f, 0.1f), rim * 0.85f);
                    // Alpha comes from coverage, not from the shading, so the anti-aliased edge
                    // survives.
                    px[y * size + x] = new Color32((byte)(c.r * 255), (byte)(c.g * 255), (byte)(c.b * 255), (byte)(a * 255));
                }
            tex.SetPixels32(px); tex.Apply(); return tex;
        }

        /// <summary>The set's pieces worn together: the chibi beside the tank carrying the set's flag,
        /// sticker, deck and pet.</summary>
        void DrawSetPreview(Rect r, ChibiSets.Set set)
        {
            // A snapshot of the loadout, fully owned — so it's the set's own pieces shown, not whatever
            // subset already is.
            var look = AvatarLook.Default(_profile.Avatar.Body);
            foreach (var ch in _profile.Avatar.Chibi)
                if (AvatarLook.IsFreeSlot(ch.Slot)) look.Set(ch.Slot, ch.Item, ch.Color);
            string flag = null, sticker = null, deck = null, pet = null;
            foreach (var k in set.items)
            {
                // Set items are "type/id" keys. A key with no id is skipped here, while
                // SetPieceInfo reads its id as "".
                var p = k.Split('/');
                if (p.Length < 2) continue;
                switch (p[0])
                {
                    case "vlag": flag = p[1]; break;
                    case "sticker": sticker = p[1]; break;
                    // A "div" entry is a pet when its art says so, and a deck otherwise. An
                    // unknown div id falls through to deck.
                    case "div" when BrulArt.FindDiv(p[1])?.IsPet == true: pet = p[1]; break;
                    case "div": deck = p[1]; break;
                    default:
                        var it = ChibiCatalog.Get(p[0], p[1]);
                        // Chibi pieces missing from the catalog are left out instead of set with
                        // no colour.
                        if (it != null) look.Set(p[0], p[1], it.defaultColor);
                        break;
                }
            }
            var chibiR = new Rect(r.x + 4, r.y + 4, r.width * 0.34f, r.height - 8);
            ChibiPainter.Draw(chibiR, look);
            // The showcase takes three flag slots and two sticker slots; only the first is filled
            // and the rest are null.
            TankShowcase.Draw(new Rect(chibiR.xMax, r.y, r.xMax - chibiR.xMax, r.height), look, Palette.Player,
                Time.unscaledTime, flag != null ? new string[] { flag, null, null } : null, sticker != null ? new string[] { sticker, null } : null,
                deck, pet, null);
        }

        /// <summary>A set's hover tip: its progress, each piece marked worn, owned or missing, and the bonus.</summary>
        string SetPiecesText(ChibiSets.Set set)
        {
            var worn = ChibiSets.Worn(_profile);
            var (have, total, bonus) = ChibiSets.Progress(set, worn);
            var sb = new StringBuilder();
            sb.Append($"<b>{ChibiSets.Name(set)}</b> ({have}/{total})\n");
            foreach (var key in set.items)
            {
                var (name, category, owned) = SetPieceInfo(key);
                // Worn takes priority over owned, so a worn piece shows ✓ even though it is also
                // owned.
                var mark = worn.Contains(key) ? "<color=" + Palette.Good("#7CFF8C") + ">✓</color>"
                    : owned ? "<color=#FFFFFF>○</color>" : "<color=" + Palette.Bad("#FF6A6A") + ">✗</color>";
                sb.Append(mark + " " + name + " <color=#A8AEC2>· " + T(category) + "</color>\n");
            }
            sb.Append("<color=#AAB>" + T("sets.legend") + "</color>\n");
            // The bonus is stored in tenths, so a stored 25 reads as 2.5.
            sb.Append(set.IsCredits
                ? "<color=#FFD24A>" + T("shop.set_tip_credits", ChibiSets.Name(set), have, total, bonus / 10f, ChibiSets.Steps(set, " · ")) + "</color>"
                : T("shop.set_tip", ChibiSets.Name(set), have, total, bonus / 10f, ChibiSets.Steps(set, " · ")));
            return sb.ToString();
        }

        /// <summary>A set piece's name, the category it opens, and whether it's owned.</summary>
        (string name, string category, bool owned) SetPieceInfo(string key)
        {
            var p = key.Split('/');
            var type = p[0];
            var id = p.Length > 1 ? p[1] : "";
            switch (type)
            {
                case "vlag":
                {
                    var f = BrulArt.FindFlag(id);
                    // Ownership of decorations is checked against their price, so an unknown flag
                    // always reads as not owned.
                    return (BrulArt.FlagName(id), "look.flags", f != null && Cosmetics.OwnsDecoration(_profile, type, id, f.price));
                }
                case "sticker":
                {
                    var s = BrulArt.FindSticker(id);
                    return (s != null ? BrulArt.StickerName(s) : id, "look.stickers", s != null && Cosmetics.OwnsDecoration(_profile, type, id, s.price));
                }
                case "div":
                {
                    var d = BrulArt.FindDiv(id);
                    return (d != null ? BrulArt.DivName(d) : id, d != null && d.IsPet ? "look.pets" : "look.deck", d != null && Cosmetics.OwnsDecoration(_profile, type, id, d.price));
                }
                default:
                    var ch = ChibiCatalog.Get(type, id);
                    return (ch != null ? ChibiName(ch) : id, "chibi.slot." + type, ch != null && Cosmetics.Owns(_profile, type, id));
            }
        }

        /// <summary>
        /// One piece of a set as big as it deserves: the real art, lit when owned, grey while still
        /// locked, framed green when worn. Everything else (category, owned or not) goes to the hover
        /// tip and the click.
        /// </summary>
        void DrawSetPiece(Rect r, string key, bool isWorn)
        {
            var p = key.Split('/');
            var type = p[0];
            var id = p.Length > 1 ? p[1] : "";
            var box = new Rect(r.x, r.y, r.width, r.width);
            // For chibi pieces, pic stays null because ChibiPainter draws them itself. For every
            // other type, chibi stays null, and that is what the click branch below checks.
            Texture2D pic = null; string name, openCategory; bool owned; ChibiCatalog.Item chibi = null;
            if (type == "vlag")
            {
                var f = BrulArt.FindFlag(id);
                pic = f != null ? BrulArt.Texture(f.icon) : null;
                name = BrulArt.FlagName(id);
                owned = f != null && Cosmetics.OwnsDecoration(_profile, type, id, f.price);
                openCategory = "look.flags";
            }
            else if (type == "sticker")
            {
                var s = BrulArt.FindSticker(id);
                pic = s != null ? BrulArt.Texture(s.file) : null;
                name = s != null ? BrulArt.StickerName(s) : id;
                owned = s != null && Cosmetics.OwnsDecoration(_profile, type, id, s.price);
                openCategory = "look.stickers";
            }
            else if (type == "div")
            {
                var d = BrulArt.FindDiv(id);
                pic = d != null ? BrulArt.Texture(d.icon) : null;
                name = d != null ? BrulArt.DivName(d) : id;
                owned = d != null && Cosmetics.OwnsDecoration(_profile, type, id, d.price);
                openCategory = d != null && d.IsPet ? "look.pets" : "look.deck";
            }
            else
            {
                chibi = ChibiCatalog.Get(type, id);
                name = chibi != null ? ChibiName(chibi) : id;
                owned = chibi != null && Cosmetics.Owns(_profile, type, id);
                openCategory = "chibi.slot." + type;
            }
            // The box is square, with the piece's width as its height, so the caller's rect must
            // be at least as tall as it is wide.
            NeonGui.Fill(box, isWorn ? UiKit.Green * new Color(1, 1, 1, 0.18f) : new Color(0, 0, 0, 0.25f));
            NeonGui.Frame(box, isWorn ? UiKit.Green : (owned ? new Color(1, 1, 1, 0.5f) : new Color(1, 1, 1, 0.12f)), isWorn ? 2 : 1);
            var tint = GUI.color;
            GUI.color = owned ? Color.white : new Color(1, 1, 1, 0.35f);
            float pad = Mathf.Max(3, box.width * 0.05f);
            var picR = new Rect(box.x + pad, box.y + pad, box.width - 2 * pad, box.height - 2 * pad);
            // A piece with no art found shows an empty frame, still clickable.
            if (chibi != null) ChibiPainter.Icon(picR, chibi);
            else if (pic != null && Event.current.type == EventType.Repaint)
                GUI.DrawTexture(picR, pic, ScaleMode.ScaleToFit, true);
            GUI.color = tint;
            if (isWorn)
                UiKit.Text(new Rect(box.xMax - 22, box.y + 2, 20, 18), "✓", 14, TextAnchor.MiddleCenter, UiKit.Green);
            HoverText.Request(box, "<b>" + name + "</b> · " + T(openCategory) + "\n"
                + T(isWorn ? "sets.piece_worn" : owned ? "sets.piece_owned" : "sets.piece_missing"));
            // Clicking opens the piece's page: chibi pieces in the customizer, decorations on the look
            // tab. The rank set's generated pieces aren't in either catalog, so `_focusKey` pointing at
            // one would only ever mean a ring circling a card that never shows up.
            if (NavGui.Button(box, GUIContent.none, GUIStyle.none))
            {
                // The scroll and start time are set even when there is no key to focus, so these
                // fields are always reset together.
                _focusKey = RankSets.IsRankReward(key) ? null : key;
                _focusScroll = true;
                _focusAt = Time.unscaledTime;
                // Tab 3 is the customizer. Its wardrobe and wishlist views are turned off so the
                // slot list holding the piece is what shows.
                if (chibi != null) { _tab = 3; _avatarSlot = type; _wardrobe = false; _wishlistView = false; _avatarScroll = Vector2.zero; }
                else
                {
                    _tab = 4;
                    // The _lookKind order is 0 flag, 1 sticker, 2 deck, 3 pet. ShowcaseDecorations
                    // and ShowcasePaint read the same numbering, and 4 is paint.
                    _lookKind = type == "vlag" ? 0 : type == "sticker" ? 1 : openCategory == "look.pets" ? 3 : 2;
                    var fl = type == "vlag" ? BrulArt.FindFlag(id) : null; var st = type == "sticker" ? BrulArt.FindSticker(id) : null;
                    // Country flags and country stickers sit under a separate listing, so the
                    // countries toggle follows the item's category. Search and filters are cleared
                    // so the focused card is not hidden.
                    _lookCountries = (fl?.category) == "land" || (st?.category) == "vlag"; _divCategory = null; _lookSearch = "";
                    _onlySets = false; _lookTarget = 0; _lookScroll = Vector2.zero;
                }
            }
        }

        /// <summary>A soft ring circling a card until the clock runs out — where the set finder sent you.</summary>
        void FocusCard(Rect card, string key, ref Vector2 scroll, float viewHeight)
        {
            // Only the card whose key matches draws a ring; every other card returns here.
            if (_focusKey == null || key != _focusKey) return;
            if (_focusScroll)
            {
                // Scrolls once so the card sits centred in the view, never above the top. For
                // example, a card at y 900, height 100, in a 500-high view gives a scroll of 700.
                scroll.y = Mathf.Max(0, card.y - (viewHeight - card.height) / 2);
                _focusScroll = false;
            }
            float t = Time.unscaledTime - _focusAt;
            // The ring lasts 2.5 s, then the focus clears itself so no card rings again.
            if (t > 2.5f) { _focusKey = null; return; }
            // Full strength until 1.5 s, then it fades to 0 at 2.5 s, with a pulse between 60% and
            // 100%.
            float a = Mathf.Clamp01(2.5f - t) * (0.6f + 0.4f * Mathf.Sin(t * 10));
            NeonGui.Frame(new Rect(card.x - 3, card.y - 3, card.width + 6, card.height + 6),
                new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, a), 4);
        }

        /// <summary>The localized name of a deck or pet id, or the id itself when it's unknown.</summary>
        static string DivNameOf(string id) { var d = BrulArt.FindDiv(id); return d != null ? BrulArt.DivName(d) : id; }

        /// <summary>
        /// Draws one rank piece on its own over the default look for the body, not over the
        /// player's loadout.
        /// </summary>
        void RankPiecePicture(Rect area, ChibiCatalog.Item piece)
        {
            // Unlike DrawSetPreview, this copes with a null Avatar by drawing on the default body.
            var look = AvatarLook.Default(_profile.Avatar?.Body ?? default(AvatarBody));
            look.Set(piece.slot, piece.id, piece.defaultColor);
            ChibiPainter.Draw(area, look);
        }

        /// <summary>A rank-set piece's card: the piece previewed in a chosen color mode and rank, with
        /// its buy buttons, or a greyed 'in battle' button once owned. The preview can be scrubbed
        /// before owning, so what you'd buy isn't a surprise.</summary>
        void RankCard(Rect r, string type)
        {
            // A type without a price entry draws no card at all.
            if (!Cosmetics.RankPiecePrices.TryGetValue(type, out (string rarity, int kit) price)) return;
            // Until the player picks one, the preview uses colour mode 0 and the player's standard
            // rank, at least 1.
            var preview = _rankPreview.TryGetValue(type, out var prev) ? prev : (0, Mathf.Max(1, RankedRanks.RankOf(_profile, RankMode.PvE)));
            var key = RankSets.PreviewKey(type, preview.Item1, preview.Item2);
            var owned = Cosmetics.OwnsRankPiece(_profile, type);
            UiKit.Card(r, owned);
            UiKit.Edge(r, RankSetRed, true, false);
            var ribbon = new Rect(r.x + 4, r.y + 4, 74, 18);
            NeonGui.Fill(ribbon, RankSetRed);
            UiKit.Text(ribbon, T("rankset.ribbon"), 12, TextAnchor.MiddleCenter, Color.white, 0, UiKit.Heading);
            RarityCorner(r, ChibiCatalog.RarityHex(price.rarity), T("chibi.rarity." + price.rarity));
            // The piece itself in the chosen color mode.
            var pic = new Rect(r.x + 8f, r.y + 24, 72f, 98f);
            // The preview key is "slot/id". There is no check that it holds a slash, so a key
            // without one would throw.
            var slash = key.IndexOf('/');
            var pieceSlot = key.Substring(0, slash);
            var pieceId = key.Substring(slash + 1);
            var chibiPiece = ChibiCatalog.Items.FirstOrDefault(it => it.slot == pieceSlot && it.id == pieceId);
            if (chibiPiece != null)
            {
                RankPiecePicture(pic, chibiPiece);
                // Hovering tries the piece on in the customizer's preview before buying.
                if (UiNav.Hover(r)) { _tryOnNext = chibiPiece; _tryOnColorNext = chibiPiece.defaultColor; }
            }
            else
            {
                // Chibiless slots have no draw path to shrink-to-fit, so use the decoration's icon art
                // as-is, same as every other non-chibi tile.
                var art = pieceSlot == "vlag" ? BrulArt.FindFlag(pieceId)?.icon
                    : pieceSlot == "sticker" ? BrulArt.FindSticker(pieceId)?.file
                    : BrulArt.FindDiv(pieceId)?.icon;
                var tex = string.IsNullOrEmpty(art) ? null : BrulArt.Texture(art);
                if (tex != null && Event.current.type == EventType.Repaint)
                    GUI.DrawTexture(pic, tex, ScaleMode.ScaleToFit, true);
            }
            var tx = r.x + 88;
            var w = r.width - 96;
            FitLine(new Rect(tx, r.y + 26, w, 24f), "<b>" + T("rankset.piece." + type) + "</b>", 15);
            TextFit.Label(new Rect(tx, r.y + 50, w, 20), "<color=#AAB>" + T(owned ? "rankset.owned" : "rankset.hint") + "</color>",
                new GUIStyle(NeonGui.Small) { fontSize = 11, clipping = TextClipping.Clip });
            for (int i = 0; i < RankSets.PreviewColors.Length; i++)
            {
                var chip = new Rect(r.x + 11 + i * 24, r.y + 126, StatRowH, StatRowH);
                NeonGui.Fill(chip, RankSets.PreviewColors[i]);
                NeonGui.Frame(chip, preview.Item1 == i ? Color.white : new Color(0, 0, 0, 0.6f), preview.Item1 == i ? 2 : 1);
                HoverText.Request(chip, RankSets.PreviewModeName(i));
                if (NavGui.Button(chip, GUIContent.none, GUIStyle.none))
                    preview = (i, preview.Item2);
            }
            var sliderL = r.x + 11 + RankSets.PreviewColors.Length * 24 + 6;
            var rank = RankSlider(new Rect(sliderL, r.y + 129, r.xMax - 11 - sliderL, 14f), preview.Item2);
            // Clamped again so a stored preview never leaves the 1 to 10 range the slider covers.
            preview = (preview.Item1, Mathf.Clamp(rank, 1, 10));
            TextFit.Label(new Rect(tx, r.y + 70, w, 20), "<color=#FFD24A>" + RankSets.PreviewRankName(preview.Item1, preview.Item2) + "</color>",
                new GUIStyle(NeonGui.Small) { fontSize = 12 });
            // The choice is written back every frame, so a colour or rank change survives to the
            // next one.
            _rankPreview[type] = preview;
            var act = new Rect(r.x + 8f, r.yMax - 40, r.width - 16f, 32f);
            if (owned)
            {
                var wasEnabled = GUI.enabled;
                // When owned, the disabled button only reads as a label; GUI.enabled is put back
                // before returning.
                GUI.enabled = false;
                NavGui.Button(act, T("rankset.in_battle"), SmallButton);
                GUI.enabled = wasEnabled;
                return;
            }
            // A purchase counts as done only if the buy succeeds and RankSets.Grant returns 0 or
            // more afterwards.
            BuyButtons(act, price.kit, price.rarity, () => Cosmetics.BuyRankPiece(_profile, type, false) && RankSets.Grant(_profile) >= 0,
                () => Cosmetics.BuyRankPiece(_profile, type, true) && RankSets.Grant(_profile) >= 0, T("rankset.piece." + type),
                pic =>
                {
                    if (chibiPiece != null) RankPiecePicture(pic, chibiPiece);
                }, null);
        }

        /// <summary>Rank slider for the card above, 1 to 10: returns the rank picked. Hand-built in
        /// NeonGui colors, since the stock slider's look clashes.</summary>
        static int RankSlider(Rect r, int rank)
        {
            _sliderTrack ??= new GUIStyle { fixedHeight = 12 };
            _sliderThumb ??= new GUIStyle { fixedWidth = 12, fixedHeight = 12 };
            // The slider's value is rounded and clamped so it always snaps to a whole rank from 1
            // to 10.
            var idx = Mathf.Clamp(Mathf.RoundToInt(NavGui.HorizontalSlider(new Rect(r.x, r.y, r.width, 12), rank, 1, 10, _sliderTrack, _sliderThumb)), 1, 10);
            if (Event.current.type == EventType.Repaint)
            {
                float y = r.y + 6;
                NeonGui.Fill(new Rect(r.x + 6, y - 1.5f, r.width - 12, 3), new Color(1f, 1f, 1f, 0.25f));
                for (int i = 0; i < 10; i++)
                    NeonGui.Fill(new Rect(r.x + 6 + i * (r.width - 12) / 9 - 1, y - 3, 2, 6), new Color(1, 1, 1, 0.3f));
                // Ten ticks over the track make nine gaps, so rank 1 sits at the left and rank 10
                // at the right.
                float x = r.x + (idx - 1) * (r.width - 12) / 9;
                NeonGui.Fill(new Rect(x, r.y, 12, 12), new Color(1f, 0.82f, 0.29f));
                NeonGui.Frame(new Rect(x, r.y, 12, 12), new Color(0, 0, 0, 0.6f));
            }
            return idx;
        }

        /// <summary>The buy buttons: the credit price beside the tyrium price when the rarity sells for
        /// credits, otherwise tyrium alone. Either one opens the purchase screen rather than buying at
        /// once.</summary>
        /// <param name="premiumTyrium">A fixed tyrium price that replaces the kit's and drops the credit
        /// button.</param>
        void BuyButtons(Rect r, int kitPrice, string rarity, Func<bool> withCredits, Func<bool> withTyrium, string name,
            Action<Rect> picture, Action after, long premiumTyrium = 0)
        {
            // A fixed premium price always means tyrium only, even for a rarity that sells for
            // credits.
            var both = premiumTyrium <= 0 && Cosmetics.ForCredits(rarity);
            var half = both ? (r.width - 6) / 2 : 0;
            long credits = Cosmetics.CreditPrice(kitPrice);
            long tyrium = premiumTyrium > 0 ? premiumTyrium : Cosmetics.TyriumPrice(kitPrice);
            var keep = GUI.enabled; // the set finder's nothing-loaded state greys the whole page
            if (both)
            {
                // The credit button is disabled, not hidden, when the player can't afford it.
                GUI.enabled = keep && _profile.Credits >= credits;
                if (NavGui.Button(new Rect(r.x, r.y, half, r.height), ShortNumber(credits) + " Cr", SmallButton))
                    _pendingLook = new PendingLook
                    {
                        Name = name, Price = T("shop.price_credits", credits.ToString("N0")), Picture = picture,
                        Buy = withCredits, After = after
                    };
            }
            // Short of tyrium or not, the button stays clickable: EnoughTyrium decides what a click
            // leads to.
            var brassy = Tyrium.Units(_profile) < tyrium * 10000;
            // When short, the button stays clickable even on a greyed page, so a click can lead to
            // EnoughTyrium.
            GUI.enabled = keep || brassy;
            // A purchase is queued only when EnoughTyrium passes and the page was enabled to begin
            // with.
            if (NavGui.Button(both ? new Rect(r.x + half + 6, r.y, half, r.height) : r, $"<color=#D2BFFF>{tyrium} ◆</color>", SmallButton)
                && EnoughTyrium(tyrium * 10000) && keep)
                _pendingLook = new PendingLook
                {
                    Name = name, Price = $"<color=#D2BFFF>{tyrium} ◆</color>", Tyrium = tyrium, Picture = picture,
                    Buy = withTyrium, After = after
                };
            // Restores the page's enabled state, whichever branch ran.
            GUI.enabled = keep;
        }

        static string StickerName(string id)
        {
            var s = BrulArt.FindSticker(id);
            return s != null ? BrulArt.StickerName(s) : id;
        }

        /// <summary>
        /// The decorations actually hanging off the stern right now: what's worn, except on the look tab
        /// where one has just been picked — trying one on before buying must read as trying one on, so
        /// the picked one replaces whatever's in its slot.
        /// </summary>
        (string[] flags, string[] stickers, string deck, string pet) ShowcaseDecorations()
        {
            var tank = _profile.Current;
            // The arrays are copied so tried-on pieces never write into the saved tank. Missing
            // arrays default to three flag slots and two sticker slots.
            var flags = (string[])(tank.Flags ?? new string[3]).Clone();
            var stickers = (string[])(tank.Stickers ?? new string[2]).Clone();
            var deck = tank.Deck;
            var pet = tank.Pet;
            if (_tab == 4 && _tryDecoration != null)
            {
                if (_lookKind == 2) deck = _tryDecoration;
                else if (_lookKind == 3) pet = _tryDecoration;
                else if (_lookKind == 0 || _lookKind == 1)
                {
                    var row = _lookKind == 0 ? flags : stickers;
                    // The target index is clamped, so a stale _lookTarget can never index past the
                    // row.
                    row[Mathf.Clamp(_lookTarget, 0, row.Length - 1)] = _tryDecoration;
                }
            }
            return (ClanFlagArt.Resolve(flags, _profile.ClanFlag), ClanFlagArt.Resolve(stickers, _profile.ClanFlag), deck, pet);
        }

        /// <summary>
        /// Tints the browsing tank's hull or barrel with a paint picked on the look tab — not saved,
        /// like every other tried-on decoration.
        /// </summary>
        (string hull, string barrel) ShowcasePaint()
        {
            var tank = _profile.Current;
            var hull = tank.HullPaint;
            var barrel = tank.BarrelPaint;
            if (_tab == 4 && _lookKind == 4 && _tryDecoration != null)
            {
                if (_lookTarget == 0) hull = _tryDecoration;
                else barrel = _tryDecoration;
            }
            return (hull, barrel);
        }

        /// <summary>
        /// What the showcase renders — the customizer tries the looks on by drawing them different
        /// without saving anything; every other screen shows the equipped loadout exactly as worn.
        /// </summary>
        AvatarLook ShowcaseLook()
        {
            // Outside the customizer, or when nothing is held or tried, the saved avatar itself is
            // returned uncopied. Callers must not change it.
            if (_tab != 3 || _tryOn == null && _held.Count == 0) return _profile.Avatar;
            // The look is cloned so tried-on pieces never reach the profile.
            var look = _profile.Avatar.Clone();
            foreach (var held in _held)
                look.Set(held.Key, held.Value.Item1, held.Value.Item2);
            // The hovered try-on goes last, so it overrides a held piece in the same slot.
            if (_tryOn != null)
                look.Set(_tryOn.slot, _tryOn.id, _tryOnColor >= 0 ? _tryOnColor : _tryOn.defaultColor);
            return look;
        }
    }
}
