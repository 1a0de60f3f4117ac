/*
 * Draws the game's immediate-mode UI: nine-sliced kit textures, text with shadows, outlines and
 * inline currency icons, themed buttons and tabs, panels, cards, bars, generated fade textures,
 * and a scroll view that can be dragged by touch. Kit textures are loaded once per piece name into
 * a cache, and each cached GUIStyle carries the slice border of the name's family; Draw, Glint and
 * ButtonCore all read from that cache. Text styles and their shadow copies are also cached, per
 * size, font and anchor, and TextCore rewrites their colours on every draw. Most texture drawing
 * is skipped outside the Repaint event, while ButtonCore and TouchScroll also react to mouse
 * events. Drag and glide state lives in static fields that every scroll view shares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Drawing primitives for the neon-glass UI pack. Each control is one texture drawn through a GUIStyle,
    /// nine-sliced by the border of its sheet family.
    /// </summary>
    public static class UiKit
    {
        /// <summary>
        /// The same colour as Soft, since 168, 174 and 194 are A8, AE and C2 in hex, so both must
        /// change together.
        /// </summary>
        public const string SoftHex = "#A8AEC2";

        /// <summary>
        /// Dark ink for shadows, outline rings, dot rims and the arrow shadow; every use replaces
        /// its alpha.
        /// </summary>
        public static readonly Color Outline = new Color32(30, 22, 38, 255);
        public static readonly Color TextColor = Color.white;
        public static readonly Color Muted = new Color32(190, 184, 205, 255);
        public static readonly Color Gold = new Color32(255, 210, 74, 255);
        public static readonly Color Orange = new Color32(252, 140, 70, 255);
        /// <summary>
        /// Used by Green only while colour-vision mode is off.
        /// </summary>
        private static readonly Color OwnGreen = new Color32(124, 198, 164, 255);
        public static readonly Color Purple = new Color32(176, 124, 242, 255);
        public static readonly Color Blue = new Color32(91, 168, 217, 255);
        /// <summary>
        /// Used by Red only while colour-vision mode is off.
        /// </summary>
        private static readonly Color OwnRed = new Color32(232, 84, 72, 255);
        public static readonly Color Highlight = new Color32(255, 176, 92, 255);
        /// <summary>Secondary / hint text.</summary>
        public static readonly Color Soft = new Color32(168, 174, 194, 255);

        /// <summary>
        /// Secondary has the value 0, the same as Plate, so the two compare equal and draw
        /// identically. ButtonCore turns Streamer and Tyrium into Plate for choosing the plate
        /// form, but keeps flags that still tell them apart.
        /// </summary>
        public enum Kind { Plate = 0, Primary = 1, Danger = 2, Streamer = 3, Tyrium = 4, Secondary = 0 }

        /// <summary>
        /// Filled by Piece and never emptied. A failed load stores a null texture, so a missing
        /// piece is not looked up again, and Draw and Glint then draw nothing for it.
        /// </summary>
        private static readonly Dictionary<string, (Texture2D Tex, GUIStyle Style)> Pieces = new Dictionary<string, (Texture2D, GUIStyle)>();

        // Pieces loaded from the high-resolution folder record how their pixels map back to sheet pixels
        private static readonly Dictionary<string, float> Density = new Dictionary<string, float>();

        // Slice border of each sheet family, in stored pixels
        private static readonly Dictionary<string, RectOffset> Borders = new Dictionary<string, RectOffset>
        {
            ["plate"] = new RectOffset(20, 20, 18, 22),
            ["primary"] = new RectOffset(20, 20, 18, 22),
            ["panel"] = new RectOffset(28, 28, 28, 32),
            ["danger"] = new RectOffset(20, 20, 18, 22),
            ["tyrium"] = new RectOffset(20, 20, 18, 22),
            ["pill"] = new RectOffset(14, 14, 13, 15),
            ["card"] = new RectOffset(12, 12, 12, 14),
            ["inset"] = new RectOffset(10, 10, 10, 10),
            ["small"] = new RectOffset(10, 10, 9, 12),
            ["round"] = new RectOffset(9, 9, 9, 9),
        };

        // Shared text styles, so every label of a size, font and anchor is the same GUIStyle
        private static readonly Dictionary<(int Size, Font Font, TextAnchor Anchor), GUIStyle> TextStyles = new Dictionary<(int, Font, TextAnchor), GUIStyle>();

        /// <summary>
        /// State of the single drag in progress, shared by all scroll views; TouchScroll tells
        /// views apart by comparing their rects with Same.
        /// </summary>
        private static Rect _touchView;
        private static bool _touchActive;
        private static bool _touchDragging;
        private static float _touchStartY;
        private static float _touchStartScroll;
        private static float _touchVelocity;
        private static float _touchLastY;
        private static float _touchLastTime;
        /// <summary>
        /// Kept apart from the drag state so a released view can go on gliding during Repaint; a
        /// new press anywhere inside a scrollable view resets it.
        /// </summary>
        private static Rect _glideView;
        private static float _glideVelocity;

        /// <summary>
        /// Base label lift in ButtonLabelLift, before it is scaled by button height.
        /// </summary>
        private const float FaceLift = 2f;

        /// <summary>
        /// NoGlint turns off the tyrium shine. GlintOverride pins the sweep to a fixed travel
        /// between 0 and 1, and a negative value hides it.
        /// </summary>
        internal static bool NoGlint;
        internal static float? GlintOverride;
        /// <summary>
        /// Set once the shine shader is found missing or unsupported, so Glint stops trying to load
        /// it.
        /// </summary>
        private static Material _glintMat;
        private static bool _glintMissing;

        private static Texture2D _upArrow;
        /// <summary>
        /// Read together with the skin's font in ApplySkin to decide whether the skin needs
        /// restyling again.
        /// </summary>
        private static bool _skinned;

        /// <summary>
        /// Looked up on every access, so switching colour-vision mode in settings recolours the
        /// next frame without any reload.
        /// </summary>
        public static Color Green => GameSettings.ColorBlind != ColorVisionMode.Off ? Palette.Of(ColorRole.Good) : OwnGreen;

        public static Color Red => GameSettings.ColorBlind != ColorVisionMode.Off ? Palette.Of(ColorRole.Bad) : OwnRed;

        /// <summary>Titles, button labels, badges.</summary>
        public static Font Heading => _heading
            ? _heading
            : (_heading = Resources.Load<Font>("UI/Fonts/BarlowCondensed-ExtraBold"));
        /// <summary>
        /// Heading tests this field with Unity object truthiness, so a null or destroyed font
        /// triggers a fresh load.
        /// </summary>
        private static Font _heading;

        /// <summary>Rules, stats, body copy.</summary>
        public static Font Body => _body
            ? _body
            : (_body = Resources.Load<Font>("UI/Fonts/Barlow-SemiBold"));
        private static Font _body;

        /// <summary>
        /// Font used for labels made only of arrow glyphs, which the text fonts lack. Loaded lazily.
        /// </summary>
        private static Font _symbols;
        private static bool _symbolsLoaded;
        /// <summary>
        /// The load is tried once only: _symbolsLoaded is set even when the font is missing, and
        /// TextCore then keeps its normal font for arrow labels.
        /// </summary>
        private static Font Symbols
        {
            get
            {
                if (!_symbolsLoaded) { _symbolsLoaded = true; _symbols = Resources.Load<Font>("UI/Fonts/DejaVuSans"); }
                return _symbols;
            }
        }

        /// <summary>True when every non-blank character is an arrow.</summary>
        private static bool ArrowsOnly(string text)
        {
            // A label must contain at least one arrow, so an empty or all-space string returns
            // false. For example, "← →" passes, while "←a" fails, and so does an arrow next to a
            // tab character, because only the plain space is allowed.
            bool any = false;
            foreach (char c in text)
            {
                if (c >= '\u2190' && c <= '\u21FF') { any = true; continue; }
                if (c != ' ') return false;
            }
            return any;
        }

        /// <summary>A white rounded square, anti-aliased by 4x4 supersampling.</summary>
        private static Texture2D RoundTexture()
        {
            // The shape is the set of points within 7 px of the box from 7 to 25 on both axes,
            // which makes a 32 px square with corners of radius 7. Each pixel's alpha is the share
            // of its 16 subsamples that land inside. The centre pixel scores 16/16 = 1, and pixel
            // (0,0) scores 0, because its nearest subsample at (0.125, 0.125) lies about 9.7 px
            // from the box.
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    int inside = 0;
                    for (int sy = 0; sy < 4; sy++)
                        for (int sx = 0; sx < 4; sx++)
                        {
                            float px = x + (sx + 0.5f) / 4f;
                            float py = y + (sy + 0.5f) / 4f;
                            float dx = Mathf.Max(0f, Mathf.Max(7f - px, px - 25f));
                            float dy = Mathf.Max(0f, Mathf.Max(7f - py, py - 25f));
                            if (dx * dx + dy * dy <= 49f) inside++;
                        }
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, inside / 16f));
                }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Goes through the "round" piece, whose family border of 9 exceeds the 7 px corner radius,
        /// so the corners never stretch.
        /// </summary>
        public static void Round(Rect r, Color c)
        {
            Draw(r, "round", c);
        }

        /// <summary>The cached style of a kit piece, loading its texture on first use.</summary>
        private static GUIStyle Piece(string name)
        {
            // Returns the cached style on a hit; on a miss it loads the texture, builds the style
            // and stores both.
            if (Pieces.TryGetValue(name, out var cached)) return cached.Style;
            Texture2D tex;
            // The "round" piece is generated rather than loaded. Otherwise the high-resolution
            // folder is tried first, and a hit gets density 2, so Draw and Glint read twice as
            // many texture pixels for each border unit.
            if (name == "round") tex = RoundTexture();
            else if ((tex = Resources.Load<Texture2D>("UI/Kit/hd/" + name)) != null) Density[name] = 2f;
            else tex = Resources.Load<Texture2D>("UI/Kit/" + name);
            // The family is the text before the first underscore. So "small_primary_hover" takes
            // small's (10,10,9,12), and "card_ring3" takes card's border. A name with no entry in
            // Borders gets 16 on every side.
            string family = name.Split('_')[0];
            var style = new GUIStyle { border = Borders.TryGetValue(family, out var border) ? border : new RectOffset(16, 16, 16, 16) };
            style.normal.background = tex;
            Pieces[name] = (tex, style);
            return style;
        }

        /// <summary>Draws a kit piece nine-sliced into the rect, optionally tinted.</summary>
        public static void Draw(Rect r, string piece, Color? tint = null)
        {
            // The texture loads on the first Repaint that draws this piece, not during layout.
            if (Event.current.type != EventType.Repaint) return;
            var style = Piece(piece);
            var tex = style.normal.background;
            float sliceDensity = Density.TryGetValue(piece, out float dens) ? dens : 1f;
            if (tex == null) return;
            var save = GUI.color;
            // The tint is multiplied into the current GUI colour, so an enclosing fade still
            // lowers the piece's alpha.
            if (tint.HasValue) GUI.color = tint.Value * save;
            var b = style.border;
            // Shrinks the borders when the rect cannot hold both of them plus a 2 px centre, and
            // never enlarges them. For example, a plate 30 px tall with borders 18 and 22 gets f =
            // 30/42 ≈ 0.714, so its borders become about 12.9 and 15.7 px, leaving a 1.4 px
            // middle.
            float f = Mathf.Min(1f, r.height / (b.top + b.bottom + 2f), r.width / (b.left + b.right + 2f));
            float tw = tex.width, th = tex.height;
            // The slice edges are snapped to device pixels so neighbouring slices meet without
            // seams or blur.
            float[] xs = { Snap(r.x), Snap(r.x + b.left * f), Snap(r.xMax - b.right * f), Snap(r.xMax) };
            float[] ys = { Snap(r.y), Snap(r.y + b.top * f), Snap(r.yMax - b.bottom * f), Snap(r.yMax) };
            // Texture u coordinates of the slice lines, in texture fractions. A high-resolution
            // piece doubles the border pixels it covers in the texture, while its on-screen border
            // stays the same.
            float[] us = { 0f, b.left * sliceDensity / tw, 1f - b.right * sliceDensity / tw, 1f };
            // Listed from top to bottom, because a texture's v runs upward while GUI y runs down,
            // so vs[0] = 1 is the top edge.
            float[] vs = { 1f, 1f - b.top * sliceDensity / th, b.bottom * sliceDensity / th, 0f };
            for (int y = 0; y < 3; y++)
            for (int x = 0; x < 3; x++)
            {
                var v = Rect.MinMaxRect(xs[x], ys[y], xs[x + 1], ys[y + 1]);
                // Skips slices that snapping or shrinking has left with no area.
                if (v.width <= 0f || v.height <= 0f) continue;
                // Because vs decreases, the texture rect's lower v comes from vs[y+1] and its
                // upper v from vs[y].
                GUI.DrawTextureWithTexCoords(v, tex, Rect.MinMaxRect(us[x], vs[y + 1], us[x + 1], vs[y]), true);
            }
            GUI.color = save;
        }

        /// <summary>Upper-cases the text outside rich-text tags.</summary>
        internal static string UpperOutsideTags(string text)
        {
            // Text between matches of AllTags is upper-cased, while the tags are copied as they
            // are, so colour values keep their case. For example, "<b>go</b> now" becomes "<B>"…
            // no: it becomes "<b>GO</b> NOW". Angle-bracket text that does not match AllTags is
            // upper-cased like normal text.
            var sb = new StringBuilder(text.Length);
            int at = 0;
            foreach (Match m in AllTags.Matches(text))
            {
                sb.Append(text.Substring(at, m.Index - at).ToUpperInvariant()).Append(m.Value);
                at = m.Index + m.Length;
            }
            return sb.Append(text.Substring(at).ToUpperInvariant()).ToString();
        }

        public static GUIStyle TextStyle(int size, TextAnchor anchor = TextAnchor.MiddleCenter, Font font = null)
        {
            font ??= Heading;
            // On phones no text goes below 14 px, and the raised size is the one used in the cache
            // key.
            if (NeonGui.Phone) size = Mathf.Max(size, 14);
            var key = (size, font, anchor);
            if (!TextStyles.TryGetValue(key, out var style))
            {
                // Copies the skin label as it is at first use, so a later ApplySkin does not reach
                // styles already cached. Text colour is not part of the key: TextCore sets it
                // before each draw, so the style holds whatever colour was written last.
                TextStyles[key] = style = new GUIStyle(GUI.skin.label)
                {
                    font = font,
                    fontSize = size,
                    alignment = anchor,
                    richText = true,
                    wordWrap = false,
                    clipping = TextClipping.Overflow,
                    padding = new RectOffset(0, 0, 0, 0)
                };
            }
            return style;
        }

        /// <summary>
        /// One shadow copy per fill style, made once. Shadow passes rewrite its colour, which
        /// leaves the fill style's colour alone. Cached text styles never change font or size, so
        /// the copy stays in step with its fill style.
        /// </summary>
        private static GUIStyle ShadowOf(GUIStyle style)
        {
            if (!Shadows.TryGetValue(style, out var shadow)) Shadows[style] = shadow = new GUIStyle(style);
            return shadow;
        }

        private static Texture2D _coin;
        private static Texture2D _tyrium;

        /// <summary>
        /// Each icon is loaded on first access. A failed load leaves the field null, so the next
        /// access tries again.
        /// </summary>
        private static Texture2D CoinIcon => _coin ?? (_coin = Resources.Load<Texture2D>("UI/Currency/icon_credits_64"));
        private static Texture2D TyriumIcon => _tyrium ?? (_tyrium = Resources.Load<Texture2D>("UI/Currency/icon_tyrium_64"));

        /// <summary>
        /// Six spaces. Their measured width is the slot an icon fills, and DrawIcons centres the
        /// icon in it.
        /// </summary>
        private const string IconGap = "      ";

        /// <summary>True when a label carries an icon placeholder.</summary>
        public static bool HasIcons(string text)
            => text != null && (text.IndexOf('\uE000') >= 0 || text.IndexOf('\uE001') >= 0);

        /// <summary>The same label with each icon placeholder replaced by a reserved gap.</summary>
        public static string ReserveIcons(string text)
            => text.Replace('\uE000'.ToString(), IconGap).Replace('\uE001'.ToString(), IconGap);

        /// <summary>
        /// Draws a label whose text may carry icon placeholders; the icons are drawn over the reserved gaps.
        /// </summary>
        public static void Label(Rect r, string text, GUIStyle style)
        {
            // Labels without placeholders go straight to GUI.Label. Otherwise the label is drawn
            // with gaps first, and the icons are painted over the gaps afterwards.
            if (TextFit.On) TextFit.Check(r, text, style);
            if (!HasIcons(text)) { GUI.Label(r, text, style); return; }
            GUI.Label(r, ReserveIcons(text), style);
            DrawIcons(r, text, style);
        }

        /// <summary>Which character indices of a marked-up string fall inside <c>&lt;b&gt;...&lt;/b&gt;</c>.</summary>
        private static bool[] BoldMask(string marked)
        {
            // Builds one entry per character of the tag-free text, which lines up with the plain
            // string in DrawIcons because both drop the same AllTags matches. For example,
            // "a<b>bc</b>d" gives plain "abcd" and the mask [false, true, true, false]. Nested <b>
            // tags are counted by depth, and a stray </b> at depth 0 is ignored.
            var bold = new List<bool>(marked.Length);
            int depth = 0;
            for (int i = 0; i < marked.Length; i++)
            {
                if (marked[i] == '<')
                {
                    // The search starts at i but may match further along, so the match only counts
                    // when it begins exactly at this '<'; otherwise the '<' is an ordinary
                    // character.
                    var tag = AllTags.Match(marked, i);
                    if (tag.Success && tag.Index == i)
                    {
                        if (tag.Value == "<b>") depth++;
                        else if (tag.Value == "</b>" && depth > 0) depth--;
                        // Moves past the rest of the tag; the minus one makes up for the loop's
                        // own increment.
                        i += tag.Length - 1;
                        continue;
                    }
                }
                bold.Add(depth > 0);
            }
            return bold.ToArray();
        }

        /// <summary>
        /// Only the first size tag is read, and DrawIcons measures the whole label at that size.
        /// </summary>
        private static readonly Regex SizeTag = new Regex(@"<size=(\d+)>", RegexOptions.Compiled);

        /// <summary>
        /// Places the placeholder icons. A single-line label is measured run by run so bold words keep their
        /// width; a wrapping label draws one icon left of the rect.
        /// </summary>
        private static void DrawIcons(Rect r, string marked, GUIStyle style)
        {
            // Icons are textures, so nothing is done outside Repaint.
            if (Event.current.type != EventType.Repaint) return;
            var sized = SizeTag.Match(marked);
            var plain = marked.IndexOf('<') >= 0 ? AllTags.Replace(marked, "") : marked;
            // A copy with rich text off, so CalcSize measures the visible characters rather than
            // tag text. The font size of the first size tag, if there is one, replaces the style's
            // size for every measurement.
            style = new GUIStyle(style) { richText = false };
            if (sized.Success) style.fontSize = int.Parse(sized.Groups[1].Value);
            bool[] bold = BoldMask(marked);
            var boldStyle = new GUIStyle(style) { fontStyle = FontStyle.Bold };

            // Adds up the widths of runs that share one bold flag, each measured in its own style
            // with icons as gaps. Padding is taken off every run, so only glyph width is counted.
            float Width(int from, int to)
            {
                float w = 0f;
                for (int i = from; i < to;)
                {
                    int j = i;
                    while (j < to && bold[j] == bold[i]) j++;
                    var s = bold[i] ? boldStyle : style;
                    w += s.CalcSize(new GUIContent(ReserveIcons(plain.Substring(i, j - i)))).x - s.padding.horizontal;
                    i = j;
                }
                return w;
            }

            // Icons are 1.1 times the font size, with 14 used when the style's size is 0. For
            // example, size 20 gives 22 px icons.
            float icon = (style.fontSize > 0 ? style.fontSize : 14) * 1.1f;
            var drawn = ReserveIcons(plain);
            // A newline always counts as wrapping. Width only counts when the style wraps words,
            // and styles from TextStyle never do.
            bool wraps = plain.IndexOf('\n') >= 0 || (style.wordWrap && style.CalcSize(new GUIContent(drawn)).x > r.width);
            float lineHeight = style.lineHeight > 0 ? style.lineHeight : icon;
            float width = wraps ? 0f : Width(0, plain.Length);
            // TextAnchor runs from UpperLeft at 0 to LowerRight at 8, three to a row. So value % 3
            // is the column and value / 3 is the row; for example, MiddleRight (5) gives column 2,
            // row 1.
            int column = (int)style.alignment % 3;
            int row = (int)style.alignment / 3;
            // The x where the text's ink begins. A centred label starts half its measured width
            // left of the centre.
            float left = column == 0 ? r.x + style.padding.left
                : column == 1 ? r.center.x - width / 2f
                : r.xMax - style.padding.right - width;
            // The vertical centre of the single line, which is where every icon is centred.
            float top = row == 0 ? r.y + style.padding.top + lineHeight / 2f
                : row == 1 ? r.center.y
                : r.yMax - style.padding.bottom - lineHeight / 2f;

            // A wrapping label gets a single icon, outside the rect's left edge with a 4 px gap
            // and beside the first line. It is the coin when any coin placeholder appears, and
            // tyrium otherwise.
            if (wraps)
            {
                var icon1 = plain.IndexOf('\uE000') >= 0 ? CoinIcon : TyriumIcon;
                if (icon1 != null)
                    GUI.DrawTexture(new Rect(r.x - icon - 4f, r.y + style.padding.top + (lineHeight - icon) / 2f, icon, icon), icon1, ScaleMode.ScaleToFit);
                return;
            }
            for (int i = 0; i < plain.Length; i++)
            {
                char c = plain[i];
                if (c != '\uE000' && c != '\uE001') continue;
                // Measures all the text before the placeholder, so bold runs ahead of it move the
                // icon by their real width.
                float x = left + Width(0, i);
                var s = bold[i] ? boldStyle : style;
                // The gap is measured in this character's own style, and the icon is centred in
                // it. For example, a 30 px gap with a 22 px icon starts the icon 4 px in.
                float gap = s.CalcSize(new GUIContent(IconGap)).x - s.padding.horizontal;
                var icon2 = c == '\uE000' ? CoinIcon : TyriumIcon;
                if (icon2 != null)
                    GUI.DrawTexture(new Rect(x + (gap - icon) / 2f, top - icon / 2f, icon, icon), icon2, ScaleMode.ScaleToFit);
            }
        }

        /// <summary>Colour tags, stripped from the shadow passes.</summary>
        private static readonly Regex Tags = new Regex(@"<color=[^>]*>|</color>", RegexOptions.Compiled);

        /// <summary>Every rich-text tag the UI uses.</summary>
        private static readonly Regex AllTags = new Regex(@"</?(color|size|b|i)(=[^>]*)?>", RegexOptions.Compiled);

        /// <summary>
        /// Keyed by the fill style object; filled by ShadowOf and never emptied.
        /// </summary>
        private static readonly Dictionary<GUIStyle, GUIStyle> Shadows = new Dictionary<GUIStyle, GUIStyle>();

        private static readonly Dictionary<int, float> HoverSince = new Dictionary<int, float>();

        // Arcade mode raises small text to a readable minimum. Read at draw time so Settings can flip it mid-scene
        public static int Kid(int size) => GameApp.Arcade ? Mathf.Max(size, 20) : size;

        /// <summary>
        /// Anchored text with a drop shadow and, for large or explicitly edged text, a dark outline ring.
        /// </summary>
        public static void Text(Rect r, string text, int size, TextAnchor anchor = TextAnchor.MiddleCenter,
            Color? color = null, float edge = -1f, Font font = null)
            => TextCore(r, text, size, anchor, color, edge, font, false);

        /// <summary>A gold section heading across a sheet, from its text key; 28 px tall.</summary>
        public static void SectionHead(float y, float x, float width, string key)
            => Text(new Rect(x, y, width, 28f), GameText.Get(key), 19, TextAnchor.MiddleLeft, Gold);

        /// <summary>
        /// Works in order: choose the font, shrink the text to fit, swap icons for gaps, draw the
        /// shadow and outline passes on Repaint, draw the fill, then draw the icons. When button is
        /// true, the single drop shadow becomes three faint offset copies.
        /// </summary>
        private static void TextCore(Rect r, string text, int size, TextAnchor anchor, Color? color,
            float edge, Font font, bool button)
        {
            // Nothing is drawn for null or empty text, icons included.
            if (string.IsNullOrEmpty(text)) return;
            // Arrow-only labels use the symbol font, since the text fonts have no arrow glyphs
            if (font == null && Symbols != null && ArrowsOnly(text)) font = Symbols;
            var style = TextStyle(size, anchor, font);

            // A single line that does not fit shrinks, down to three quarters of its size
            if (r.width >= 4f && text.IndexOf('\n') < 0)
            {
                // Only single-line text in a rect at least 4 px wide is shrunk, and never below
                // the larger of 10 and three quarters of the size. For example, size 24 may drop
                // to 18, and size 12 to 10.
                int best = TextFit.Shrink(text, r.width, size, Mathf.Max(10, Mathf.RoundToInt(size * 0.75f)), s => TextStyle(s, anchor, font));
                if (best != size)
                {
                    // The default outline comes from the size before shrinking. So a 28 px label
                    // shrunk to 22 still gets 28 × 0.05 = 1.4 px of outline.
                    if (edge < 0f) edge = size >= 26 ? size * 0.05f : 0f;
                    size = best;
                    style = TextStyle(size, anchor, font);
                }
            }

            // The icons become reserved gaps and are drawn on top afterwards
            string iconText = HasIcons(text) ? text : null;
            if (iconText != null) text = ReserveIcons(text);
            var fill = GUI.color;
            // Without an explicit edge, text of 26 px and up gets an outline of 5% of its size (30
            // px gives 1.5), and smaller text gets none. An explicit 0 also means no outline.
            if (edge < 0f) edge = size >= 26 ? size * 0.05f : 0f;

            if (Event.current.type == EventType.Repaint)
            {
                // Colour tags are removed so every shadow copy takes the outline colour. Size and
                // bold tags stay, so the shadows lay out exactly like the fill.
                var draw = text.IndexOf('<') >= 0 ? Tags.Replace(text, "") : text;
                // GUI.color is set to white so the style colour alone carries alpha; the outer
                // alpha is multiplied into each textColor instead.
                GUI.color = Color.white;
                var base_ = ShadowOf(style);

                base_.normal.textColor = new Color(Outline.r, Outline.g, Outline.b, fill.a * 0.55f);
                if (button)
                {
                    // The gap is 3.5% of the size, at least 0.75. At size 24 that is 0.84, so the
                    // three copies sit at offsets (0, 0.50), (−0.34, 0.92) and (0.34, 0.92), each
                    // at 20% alpha.
                    float gap = Mathf.Max(0.75f, size * 0.035f);
                    base_.normal.textColor = new Color(Outline.r, Outline.g, Outline.b, fill.a * 0.2f);
                    GUI.Label(new Rect(r.x, r.y + gap * 0.6f, r.width, r.height), draw, base_);
                    GUI.Label(new Rect(r.x - gap * 0.4f, r.y + gap * 1.1f, r.width, r.height), draw, base_);
                    GUI.Label(new Rect(r.x + gap * 0.4f, r.y + gap * 1.1f, r.width, r.height), draw, base_);
                }
                else
                {
                    // Plain text gets one copy shifted down by 6% of its size, at least 1 px: 1.8
                    // px at size 30.
                    float o = Mathf.Max(1f, size * 0.06f);
                    GUI.Label(new Rect(r.x, r.y + o, r.width, r.height), draw, base_);
                }
                if (edge > 0f)
                {
                    // Copies are spread evenly round a circle of radius edge, offset half a step
                    // from the axes: 12 of them below 1.5 px and 16 from 1.5 px up, at 50% alpha.
                    int dirs = edge < 1.5f ? 12 : 16;
                    base_.normal.textColor = new Color(Outline.r, Outline.g, Outline.b, fill.a * 0.5f);
                    for (int i = 0; i < dirs; i++)
                    {
                        float a = (i + 0.5f) * Mathf.PI * 2f / dirs;
                        GUI.Label(new Rect(r.x + Mathf.Cos(a) * edge, r.y + Mathf.Sin(a) * edge,
                            r.width, r.height), draw, base_);
                    }
                    // Thick outlines get an inner ring so the outline has no gaps
                    if (edge >= 1.5f)
                        for (int i = 0; i < 8; i++)
                        {
                            // Eight extra copies at half the radius fill the space between the
                            // outer ring and the glyph.
                            float a = i * Mathf.PI / 4f;
                            GUI.Label(new Rect(r.x + Mathf.Cos(a) * edge * 0.5f, r.y + Mathf.Sin(a) * edge * 0.5f,
                                r.width, r.height), draw, base_);
                        }
                }
            }
            // The fill alpha is the colour's own alpha times the outer GUI alpha, which is how a
            // disabled button's 0.55 dims its label.
            var c = color ?? TextColor;
            style.normal.textColor = new Color(c.r, c.g, c.b, c.a * fill.a);
            GUI.color = Color.white;
            if (TextFit.On) TextFit.Check(r, text, style);
            // The fill is drawn with rich text on every event, not only Repaint, so GUI.Label also
            // sees layout events.
            GUI.Label(r, text, style);
            GUI.color = fill;

            // Icons are placed from the text that still has its tags, so bold runs and size tags
            // are measured the way they are drawn.
            if (iconText != null) DrawIcons(r, iconText, style);
        }

        /// <summary>A scroll view that also scrolls by touch drag when touch controls are on.</summary>
        public static Vector2 BeginScroll(Rect view, Vector2 scroll, Rect content, bool alwaysH = false,
            bool alwaysV = false, GUIStyle hBar = null, GUIStyle vBar = null)
        {
            // The touch adjustment runs before the view begins, so it is the adjusted offset that
            // the scroll view uses. As with any GUI.BeginScrollView, a matching GUI.EndScrollView
            // has to follow.
            if (TouchControls.On) scroll = TouchScroll(view, scroll, content);
            // Supplying just one bar style fills in the other from the current skin.
            if (hBar == null && vBar == null)
                return GUI.BeginScrollView(view, scroll, content, alwaysH, alwaysV);
            return GUI.BeginScrollView(view, scroll, content, alwaysH, alwaysV,
                hBar ?? GUI.skin.horizontalScrollbar, vBar ?? GUI.skin.verticalScrollbar);
        }

        /// <summary>
        /// Drag-to-scroll: a drag past a small threshold takes over from the controls under it, and a fast
        /// release keeps gliding with decaying speed.
        /// </summary>
        private static Vector2 TouchScroll(Rect view, Vector2 scroll, Rect content)
        {
            // Only vertical scrolling is handled; scroll.x is returned unchanged.
            float max = Mathf.Max(0f, content.height - view.height);
            var e = Event.current;
            // Layouts rebuild their rects each frame, so the pressed view is recognised by
            // near-equal position and width.
            bool mine = _touchActive && Same(_touchView, view);
            switch (e.type)
            {
                case EventType.MouseDown:
                    // A press only arms a drag in a view that can scroll, and the event is left
                    // unused so the control under the finger still receives it. The press also
                    // stops any glide.
                    if (view.Contains(e.mousePosition) && max > 0f)
                    {
                        _touchActive = true;
                        _touchDragging = false;
                        _touchView = view;
                        _touchStartY = _touchLastY = e.mousePosition.y;
                        _touchStartScroll = scroll.y;
                        _touchVelocity = 0f;
                        _touchLastTime = Time.unscaledTime;
                        _glideVelocity = 0f;
                    }
                    break;
                case EventType.MouseDrag:
                    if (mine)
                    {
                        // After 12 px of vertical travel the drag takes over and clears the hot
                        // control, so a button pressed under the finger will not fire on release.
                        if (!_touchDragging && Mathf.Abs(e.mousePosition.y - _touchStartY) > 12f)
                        {
                            _touchDragging = true;
                            GUIUtility.hotControl = 0;
                        }
                        if (_touchDragging)
                        {
                            // The time step is floored at 1 ms, so two drags with the same
                            // timestamp cannot divide by zero.
                            float dt = Mathf.Max(0.001f, Time.unscaledTime - _touchLastTime);
                            // Velocity is in pixels per second, blended half and half with the
                            // previous value; it is positive when the finger moves up.
                            _touchVelocity = Mathf.Lerp(_touchVelocity, (_touchLastY - e.mousePosition.y) / dt, 0.5f);
                            _touchLastY = e.mousePosition.y;
                            _touchLastTime = Time.unscaledTime;
                            // The offset is computed from the start of the drag rather than added
                            // up. Starting at 100 and dragging 50 px up gives 150, clamped to the
                            // range from 0 to max.
                            scroll.y = Mathf.Clamp(_touchStartScroll + _touchStartY - e.mousePosition.y, 0f, max);
                            e.Use();
                        }
                    }
                    break;
                case EventType.MouseUp:
                    if (mine)
                    {
                        if (_touchDragging)
                        {
                            _glideView = view;
                            // A glide starts only if the finger was still moving within 0.1 s of
                            // release; a finger held still and then lifted stops dead.
                            _glideVelocity = Time.unscaledTime - _touchLastTime < 0.1f ? _touchVelocity : 0f;
                            e.Use();
                        }
                        // Release always ends the drag. A tap below the threshold is not used, so
                        // the button under it still gets its MouseUp.
                        _touchActive = _touchDragging = false;
                    }
                    break;
                case EventType.Repaint:
                    // The glide only moves during Repaint, and only for the view released last.
                    if (!_touchActive && _glideVelocity != 0f && Same(_glideView, view))
                    {
                        scroll.y = Mathf.Clamp(scroll.y + _glideVelocity * Time.unscaledDeltaTime, 0f, max);
                        // Speed falls to 5% per second whatever the frame rate. At 60 fps the
                        // factor is about 0.951 per frame.
                        _glideVelocity *= Mathf.Pow(0.05f, Time.unscaledDeltaTime);
                        // The glide ends below 20 px/s or when it reaches either end.
                        if (Mathf.Abs(_glideVelocity) < 20f || scroll.y <= 0f || scroll.y >= max) _glideVelocity = 0f;
                    }
                    break;
            }
            return scroll;
        }

        /// <summary>
        /// Height is not compared, so a view whose only change is its height still counts as the
        /// same view.
        /// </summary>
        private static bool Same(Rect a, Rect b)
            => Mathf.Abs(a.x - b.x) < 1f && Mathf.Abs(a.y - b.y) < 1f && Mathf.Abs(a.width - b.width) < 1f;

        /// <summary>How far a button's label sits above the button's centre.</summary>
        public static float ButtonLabelLift(Rect button, int size)
        {
            // Uses the same scale as ButtonCore. A 64 px button has scale 1, so size 28 lifts by 2
            // + 3.36 = 5.36. A 34 px small button has scale 0.55, giving 1.1 + 0.12 × size.
            bool small = button.height < 44f;
            float scale = Mathf.Clamp(button.height / (small ? 34f : 64f), 0.5f, 2f) * (small ? 0.55f : 1f);
            return FaceLift * scale + 0.12f * size;
        }

        /// <summary>
        /// A themed button: outlined text over the pack's plate. Hover swaps in the hover plate, press the
        /// pressed plate, and a disabled button is dimmed.
        /// </summary>
        public static bool Button(Rect r, string text, Kind kind = Kind.Plate, Color? accent = null, int size = 0,
            bool lit = false)
            => ButtonCore(r, text, kind, accent, size, lit, false);

        private static bool ButtonCore(Rect r, string text, Kind kind, Color? accent, int size, bool lit,
            bool tab)
        {
            var e = Event.current;
            // Control ids come from call order, so the button has to be reached in the same order
            // on every event for clicks to land on it.
            int id = GUIUtility.GetControlID(FocusType.Passive, r);
            bool primary = kind == Kind.Primary;
            bool toggled = lit;
            // Disabled buttons never hover. While UiNav.Visible is true, hover comes from
            // UiNav.Focused instead of the mouse.
            bool hover = GUI.enabled && (UiNav.Visible ? UiNav.Focused(r, text) : r.Contains(e.mousePosition));
            // The button only looks pressed while it holds the hot control and the pointer is over
            // it, so dragging off shows it raised.
            bool down = hover && GUIUtility.hotControl == id;
            bool small = r.height < 44f;
            bool danger = kind == Kind.Danger;
            // The streamer and tyrium kinds draw on plate forms of their own or a tinted plain plate
            bool stream = kind == Kind.Streamer, tyrium = kind == Kind.Tyrium;
            // After this line kind is Plate, and only the stream and tyrium flags still tell these
            // two kinds apart.
            if (stream || tyrium) kind = Kind.Plate;
            // For example, a Primary button 40 px tall uses "small_primary", a Danger button 50 px
            // tall uses "danger", and a Streamer button uses "plate" or "small".
            string form = kind == Kind.Primary ? small ? "small_primary" : "primary" : danger ? small ? "small_danger" : "danger" : tyrium ? small ? "small_tyrium" : "tyrium" : small ? "small" : "plate";
            bool selected = tab && toggled && kind == Kind.Plate && !stream && !tyrium;
            // Disabled Primary and Danger buttons keep their normal form and are greyed by the
            // tint, disabled tyrium uses its "_off" form, and the rest use "plate_off" or
            // "small_off". Enabled buttons follow this order of priority: pressed, then selected
            // tab, then hover or lit, then the base form. For example, a small tyrium button under
            // hover uses "small_tyrium_hover".
            string piece = !GUI.enabled ? kind == Kind.Primary || danger ? form : tyrium ? form + "_off" : small ? "small_off" : "plate_off"
                : down ? form + "_down" : selected ? (small ? "small_sel" : "plate_sel") : hover || lit ? form + "_hover" : form;
            // Streamer plates are always tinted purple: brighter when lit or hovered, grey-purple
            // when disabled. Other kinds are greyed only when disabled and not Plate, since Plate
            // has its own "_off" art.
            Color? tint = stream
                ? (GUI.enabled ? (lit || hover ? new Color(0.78f, 0.55f, 1f) : new Color(0.62f, 0.4f, 1f)) : new Color(0.45f, 0.4f, 0.55f))
                : GUI.enabled || kind == Kind.Plate ? (Color?)null : new Color(0.55f, 0.55f, 0.6f);

            // A pressed face shrinks slightly and sinks; a hovered one lifts
            var face = r;
            // A pressed face is 97% of the size, centred and 1 px lower: a 200×60 button draws at
            // 194×58.2. A hovered face rises 1 px.
            if (down) face = new Rect(r.center.x - r.width * 0.97f / 2f, r.center.y - r.height * 0.97f / 2f + 1f, r.width * 0.97f, r.height * 0.97f);
            else if (hover && GUI.enabled) face = new Rect(r.x, r.y - 1f, r.width, r.height);
            Draw(face, piece, tint);
            // The shine only runs on enabled tyrium buttons that are not pressed.
            if (tyrium && GUI.enabled && !down && !NoGlint && e.type == EventType.Repaint) Glint(face, piece);

            // Large buttons scale against 64 px and small ones against 34 px times 0.55. A 50 px
            // button gets 0.78, and a 30 px one gets about 0.49.
            float scale = Mathf.Clamp(r.height / (small ? 34f : 64f), 0.5f, 2f) * (small ? 0.55f : 1f);
            if (accent.HasValue)
                Edge(new Rect(face.x, face.y, face.width, face.height - 2f * scale), GUI.enabled ? accent.Value : accent.Value * 0.6f);
            if (size <= 0)
                size = Mathf.RoundToInt(Mathf.Clamp(r.height * (kind == Kind.Primary ? 0.5f : 0.44f), 12f, 56f));
            if (text != null)
                text = text.IndexOf('<') < 0 ? text.ToUpperInvariant() : UpperOutsideTags(text);

            // The label area rises by half the scale and loses 3 × scale pixels at the bottom,
            // which keeps the text off the plate's deeper lower border.
            var rect = new Rect(face.x, face.y - 0.5f * scale, face.width, face.height - 3f * scale);
            var savedCol = GUI.color;
            // This alpha is multiplied into every text pass by TextCore.
            if (!GUI.enabled) GUI.color = new Color(1f, 1f, 1f, 0.55f);
            if (!string.IsNullOrEmpty(text) && text.IndexOf('\n') < 0)
            {
                var full = text;
                // Single-line labels are fitted to the face width, less padding of at least 8 px.
                // When the fit's third item is true, the full label is passed to HoverText.Request
                // for this button.
                var fit = TextFit.Line(text, rect.width - Mathf.Max(8f, 12f * scale), size, Mathf.Max(12, Mathf.RoundToInt(size * 0.75f)),
                    s => TextStyle(s));
                size = fit.Item1;
                text = fit.Item2;
                if (fit.Item3) HoverText.Request(r, full);
            }
            // Only enabled Primary and Danger labels of 24 px and up get an outline, 3.5% of the
            // size: about 0.98 px at 28, which is the 12-direction ring. Passing 0 rules out
            // TextCore's own default outline.
            bool puncture = (primary || danger) && GUI.enabled && size >= 24;
            TextCore(new Rect(rect.x, rect.y - 0.12f * size, rect.width, rect.height), text,
                size, TextAnchor.MiddleCenter, null, puncture ? size * 0.035f : 0f, null, true);
            GUI.color = savedCol;

            // GetTypeForControl filters events so the button only sees those meant for it while
            // another control holds the hot control.
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    // Only the left button arms the button.
                    if (hover && e.button == 0) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        // A click counts only if the pointer is released inside the full rect;
                        // releasing elsewhere just drops the hot control.
                        if (r.Contains(e.mousePosition)) { GameAudio.Play("klik", 0.6f); return true; }
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
            }

            // UiNav.Item offers a second way to activate the button, with the same sound; tabs
            // register as tabs and pass their selected state.
            if (UiNav.Item(r, text, tab ? UiNav.Kind.Tab : UiNav.Kind.Button, primary, tab && toggled)) { GameAudio.Play("klik", 0.6f); return true; }
            return false;
        }

        /// <summary>
        /// A diagonal shine sweeping across a plate now and then, with a rhythm derived from the plate's position.
        /// </summary>
        private static void Glint(Rect r, string piece)
        {
            // Stops when shine effects are off or the shader has failed to load.
            if (!BadgeFx.Enabled || _glintMissing) return;
            // Both values are pseudo-random in [0, 1), taken from the fractional part of a scaled
            // sine of the rounded position. Each button gets its own rhythm, which stays stable
            // while it does not move.
            float amount = Mathf.Repeat(Mathf.Sin(Mathf.Round(r.x) * 12.9898f + Mathf.Round(r.y) * 78.233f) * 43758.547f, 1f);
            float phase = Mathf.Repeat(Mathf.Sin(Mathf.Round(r.x) * 39.346f + Mathf.Round(r.y) * 11.135f) * 24634.633f, 1f);

            float travel;
            if (GlintOverride is float fixedT)
            {
                if (fixedT < 0f) return;
                travel = fixedT;
            }
            else
            {
                // Each button repeats every 6 to 12 s and shines for the first 0.6 s of each
                // cycle. With amount 0.5 the cycle is 9 s: 0.6 s of sweep, then 8.4 s of rest.
                var window = 6f + 6f * amount;
                var elapsed = Mathf.Repeat(Time.unscaledTime + phase * window, window);
                if (elapsed > 0.6f) return;
                travel = elapsed / 0.6f;
            }

            if (_glintMat == null)
            {
                // The shader is loaded once, and the material is hidden and not saved with the
                // scene.
                var sh = Resources.Load<Shader>("Shaders/BadgeShine");
                if (sh == null || !sh.isSupported) { _glintMissing = true; return; }
                _glintMat = new Material(sh) { name = "Button glint", hideFlags = HideFlags.HideAndDontSave };
            }
            var style = Piece(piece);
            var tex = style.normal.background;
            if (tex == null) return;

            var mat = _glintMat;
            // The eased travel moves _Phase from −0.25 to 1.25. _Strength follows a sine that is 0
            // at both ends and 0.5 at mid-travel.
            float e = Mathf.SmoothStep(0f, 1f, travel);
            mat.SetFloat("_Phase", Mathf.Lerp(-0.25f, 1.25f, e));
            mat.SetFloat("_Width", 0.09f);
            // Based on height over width, kept between 0.15 and 0.75, then times 1.6: a 200×50
            // plate gives 0.4.
            mat.SetFloat("_Slant", Mathf.Clamp(r.height / Mathf.Max(1f, r.width), 0.15f, 0.75f) * 1.6f);
            mat.SetFloat("_Strength", 0.5f * Mathf.Sin(Mathf.PI * Mathf.Clamp01(travel)));
            mat.SetColor("_Tint", new Color(0.96f, 0.92f, 1f, 1f));

            // Drawn slice by slice, each told where it lies in the whole button so the sweep crosses it evenly
            var sliceDensity = Density.TryGetValue(piece, out float dens) ? dens : 1f;
            var b = style.border;
            float f = Mathf.Min(1f, r.height / (b.top + b.bottom + 2f), r.width / (b.left + b.right + 2f));
            float tw = tex.width, th = tex.height;
            float[] xs = { Snap(r.x), Snap(r.x + b.left * f), Snap(r.xMax - b.right * f), Snap(r.xMax) };
            float[] ys = { Snap(r.y), Snap(r.y + b.top * f), Snap(r.yMax - b.bottom * f), Snap(r.yMax) };
            float[] us = { 0f, b.left * sliceDensity / tw, 1f - b.right * sliceDensity / tw, 1f };
            float[] vs = { 1f, 1f - b.top * sliceDensity / th, b.bottom * sliceDensity / th, 0f };
            float spanX = xs[3] - xs[0], spanY = ys[3] - ys[0];
            if (spanX <= 0f || spanY <= 0f) return;

            for (int y = 0; y < 3; y++)
            for (int x = 0; x < 3; x++)
            {
                var v = Rect.MinMaxRect(xs[x], ys[y], xs[x + 1], ys[y + 1]);
                if (v.width <= 0f || v.height <= 0f) continue;
                var uv = Rect.MinMaxRect(us[x], vs[y + 1], us[x + 1], vs[y]);

                // Each slice learns its start and width as fractions of the whole button, along
                // with its own texture rect, so the sweep runs across the slices as one band.
                mat.SetVector("_Piece", new Vector4((xs[x] - xs[0]) / spanX, v.width / spanX, uv.x, uv.width));
                mat.SetVector("_PieceY", new Vector4((ys[y] - ys[0]) / spanY, v.height / spanY, uv.y, uv.height));
                Graphics.DrawTexture(v, tex, uv, 0, 0, 0, 0, mat);
            }
        }

        /// <summary>
        /// A selectable tab on the plain plate; the selected tab uses the plate's selected form.
        /// </summary>
        public static bool Tab(Rect r, string text, bool selected, int size = 0)
        {
            // Without a size, the label is 44% of the height, kept between 12 and 22. The tab flag
            // makes a selected Plate draw with the "_sel" form.
            return ButtonCore(r, text, Kind.Plate, null,
                size > 0 ? size : Mathf.RoundToInt(Mathf.Clamp(r.height * 0.44f, 12f, 22f)), selected, true);
        }

        /// <summary>The width a tab label needs at the given tab height, including the plate's padding.</summary>
        public static float TabNeed(string label, float height)
        {
            // Null counts as empty. The label is upper-cased the same way ButtonCore does it, so
            // the measured width matches what is drawn.
            label ??= "";
            label = label.IndexOf('<') < 0 ? label.ToUpperInvariant() : UpperOutsideTags(label);
            var tabs = TextFit.Width(label, TextStyle(
                Mathf.RoundToInt(Mathf.Clamp(height * 0.44f, 12f, 22f))));
            // Padding is at least 20 px, or 60% of the height. A 40 px tab measures its label at
            // size 18 and adds 24 px. This matches Tab only when Tab chooses its own size.
            return tabs + Mathf.Max(20f, height * 0.6f);
        }

        /// <summary>True when a row's tabs fit in the given width at their given height.</summary>
        public static bool TabsFit(IList<string> labels, float total, float gap, float height)
            => labels.Sum(l => TabNeed(l, height)) <= total - gap * (labels.Count - 1);

        /// <summary>
        /// The widths a row of tabs is drawn at: equal widths when every label fits, proportional shares when
        /// the labels outweigh the row, and otherwise the wide labels get what they need and the rest share
        /// what remains, each at most <paramref name="maxEach"/>.
        /// </summary>
        public static float[] TabWidths(IList<string> labels, float total, float gap, float height,
            float maxEach = float.MaxValue)
        {
            int n = labels.Count;
            var widths = new float[n];
            // An empty list gives an empty array.
            if (n == 0) return widths;
            float room = total - gap * (n - 1);
            float even = Mathf.Min(maxEach, room / n);
            var need = new float[n];
            for (int i = 0; i < n; i++) need[i] = TabNeed(labels[i], height);
            // When every label fits the equal share, all tabs get it, even if maxEach leaves part
            // of the row empty.
            if (need.All(w => w <= even)) { for (int i = 0; i < n; i++) widths[i] = even; return widths; }
            // When the labels need at least the whole row, each tab gets room × need / total need,
            // with no maxEach cap. For example, room 300 with needs of 200 and 200 gives 150 each.
            if (need.Sum() >= room) { for (int i = 0; i < n; i++) widths[i] = room * need[i] / need.Sum(); return widths; }
            var fixedTab = new bool[n];
            float share;
            bool raised;
            // Tabs that need more than the current share are fixed at their need, and the rest
            // split what is left, until no tab is newly fixed. Each pass fixes at least one tab or
            // ends, so there are at most n passes. For example, room 400 with needs 250, 60 and
            // 60: pass one fixes 250 and pass two gives 75 each, so the widths are 250, 75, 75.
            do
            {
                float left = room;
                int open = 0;
                for (int i = 0; i < n; i++) if (fixedTab[i]) left -= need[i]; else open++;
                share = open > 0 ? Mathf.Min(maxEach, left / open) : 0f;
                raised = false;
                for (int i = 0; i < n; i++)
                    if (!fixedTab[i] && need[i] > share) { fixedTab[i] = true; raised = true; }
            } while (raised);
            for (int i = 0; i < n; i++) widths[i] = fixedTab[i] ? need[i] : share;
            return widths;
        }

        /// <summary>
        /// A panel, with a header bar when titled. Returns the content area below it.
        /// </summary>
        public static Rect Panel(Rect r, string title = null, Color? accent = null)
        {
            // An untitled panel returns its area inset 16 px at the sides, 14 px at the top and 18
            // px at the bottom. A titled one puts a 38 px header 3 px from the top, and its
            // content starts 44 px down, still 18 px above the bottom.
            Draw(r, "panel", null);
            if (string.IsNullOrEmpty(title)) return new Rect(r.x + 16f, r.y + 14f, r.width - 32f, r.height - 32f);
            var head = new Rect(r.x + 4f, r.y + 3f, r.width - 8f, 38f);
            Header(head, title, accent ?? Highlight);
            return new Rect(r.x + 16f, r.y + 44f, r.width - 32f, r.height - 62f);
        }

        /// <summary>A header bar: a faded accent wash, an underline and the title aligned by its ink.</summary>
        public static void Header(Rect r, string title, Color accent, int size = 20)
        {
            // The wash and underline only draw on Repaint; the title goes through Text on every
            // event.
            if (Event.current.type == EventType.Repaint)
            {
                var save = GUI.color;
                GUI.color = new Color(accent.r, accent.g, accent.b, 0.14f * save.a);
                // The accent wash is at 14% of the outer alpha, and the underline below it at 85%.
                GUI.DrawTexture(new Rect(r.x + 4f, r.y + 3f, r.width - 8f, r.height - 4f), FadeRightSoft, ScaleMode.StretchToFill, true);
                GUI.color = new Color(accent.r, accent.g, accent.b, 0.85f * save.a);
                float lx = Snap(r.x + 12f);
                GUI.DrawTexture(new Rect(lx, Snap(r.yMax - 2f), Snap(r.xMax - 12f) - lx, 2f), LineEnd, ScaleMode.StretchToFill, true);
                GUI.color = save;
            }
            // The title moves left by its first glyph's bearing, so its ink rather than its glyph
            // box lines up 12 px in.
            float left = r.x + 12f - LeadingBearing(title, size, Heading);
            Text(new Rect(left, r.y + 2f, r.xMax - 12f - left, r.height - 4f), title,
                size, TextAnchor.MiddleLeft, Gold);
        }

        /// <summary>Leftmost ink of the first drawn character, for aligning by ink</summary>
        public static float LeadingBearing(string text, int size, Font font)
        {
            // Empty text or a missing font gives 0.
            if (string.IsNullOrEmpty(text) || font == null) return 0f;
            char c = text[0];
            // When the text opens with a tag, every tag is stripped and the first visible
            // character is used; a string made only of tags gives 0.
            if (c == '<')
            {
                var plain = AllTags.Replace(text, "");
                if (plain.Length == 0) return 0f;
                c = plain[0];
            }
            // Dynamic fonts have to rasterise the glyph at this size before GetCharacterInfo can
            // report it.
            if (font.dynamic) font.RequestCharactersInTexture(c.ToString(), size);
            // A negative minX is clamped to 0, so a glyph that overhangs to the left is never
            // pushed right.
            return font.GetCharacterInfo(c, out var info, size) ? Mathf.Max(0f, info.minX) : 0f;
        }

        private static Texture2D _lineEnd;

        /// <summary>
        /// Horizontal rule: fully opaque over its first two thirds, then easing out to the right end.
        /// </summary>
        public static Texture2D LineEnd
        {
            get
            {
                if (_lineEnd != null) return _lineEnd;
                _lineEnd = new Texture2D(64, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                for (int x = 0; x < 64; x++)
                {
                    // Alpha stays 1 until about two thirds of the way across, then eases to 0 with
                    // a smoothstep. At x = 52, t ≈ 0.49 and the alpha is about 0.52; at x = 63 it
                    // is 0.
                    float t = Mathf.Clamp01((x / 63f - 0.66f) / 0.34f);
                    _lineEnd.SetPixel(x, 0, new Color(1f, 1f, 1f, 1f - t * t * (3f - 2f * t)));
                }
                _lineEnd.Apply();
                return _lineEnd;
            }
        }

        private static Texture2D _fadeDown;

        /// <summary>Vertical fade.</summary>
        public static Texture2D FadeDown
        {
            get
            {
                if (_fadeDown != null) return _fadeDown;
                _fadeDown = new Texture2D(1, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                for (int y = 0; y < 64; y++)
                    _fadeDown.SetPixel(0, y, new Color(1f, 1f, 1f, Mathf.Pow(y / 63f, 1.6f)));
                _fadeDown.Apply();
                return _fadeDown;
            }
        }

        private static Texture2D _fadeRightSoft;

        /// <summary>
        /// A wash fading out to the right whose top and bottom edges also ease to nothing.
        /// </summary>
        public static Texture2D FadeRightSoft
        {
            get
            {
                if (_fadeRightSoft != null) return _fadeRightSoft;
                _fadeRightSoft = new Texture2D(64, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                for (int y = 0; y < 32; y++)
                {
                    // Rows 0 and 31 are transparent and rows 11.2 or more from both edges are
                    // full, with a smoothstep between. At row 5 the factor is about 0.42. That
                    // factor multiplies a horizontal fade of (1 − x/63) to the power 1.6.
                    float edge = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Min(y, 31 - y) / 11.2f));
                    for (int x = 0; x < 64; x++)
                        _fadeRightSoft.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Pow(1f - x / 63f, 1.6f) * edge));
                }
                _fadeRightSoft.Apply();
                return _fadeRightSoft;
            }
        }

        private static Texture2D _fadeRight;

        /// <summary>Horizontal fade out to the right.</summary>
        public static Texture2D FadeRight
        {
            get
            {
                if (_fadeRight != null) return _fadeRight;
                _fadeRight = new Texture2D(64, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                for (int x = 0; x < 64; x++)
                    _fadeRight.SetPixel(x, 0, new Color(1f, 1f, 1f, Mathf.Pow(1f - x / 63f, 1.6f)));
                _fadeRight.Apply();
                return _fadeRight;
            }
        }

        /// <summary>A panel, optionally ringed</summary>
        public static void Window(Rect r, Color? ring = null)
        {
            // The ring is a "panel" family piece, so it slices with the same border as the panel
            // beneath it.
            Draw(r, "panel", null);
            if (ring != null) Draw(r, "panel_ring", ring.Value);
        }

        /// <summary>A badge, chip or fact line's background</summary>
        public static void Pill(Rect r, Color? tint = null)
        {
            Draw(r, "pill", tint);
        }

        /// <summary>
        /// A dashed outline along the rect's edges.
        /// </summary>
        public static void DashedFrame(Rect r, Color c, float t = 1.5f, float dash = 7f, float gap = 5f)
        {
            if (Event.current.type != EventType.Repaint) return;
            // Dashes start 4 px in from each corner, and the last one is cut to stop 4 px short.
            // On a 40 px edge, dashes run 4–11, 16–23 and 28–35. The opposite edges are drawn in
            // the same pass.
            for (float x = r.x + 4f; x < r.xMax - 4f; x += dash + gap)
            {
                float w = Mathf.Min(dash, r.xMax - 4f - x);
                Fill(new Rect(x, r.y, w, t), c);
                Fill(new Rect(x, r.yMax - t, w, t), c);
            }
            for (float y = r.y + 4f; y < r.yMax - 4f; y += dash + gap)
            {
                float h = Mathf.Min(dash, r.yMax - 4f - y);
                Fill(new Rect(r.x, y, t, h), c);
                Fill(new Rect(r.xMax - t, y, t, h), c);
            }
        }

        /// <summary>
        /// A ring of dots: lit for the filled fraction, dim over the remainder, starting at 12 o'clock and
        /// running clockwise.
        /// </summary>
        public static void Ring(Vector2 centre, float radius, float fraction, Color color,
            int dots = 36, float dot = 5f)
        {
            if (Event.current.type != EventType.Repaint) return;
            var tex = SpriteFactory.Circle.texture;
            var fill = GUI.color;
            // The lit count is rounded, so 0.49 of 36 dots lights 18.
            int lit = Mathf.RoundToInt(Mathf.Clamp01(fraction) * dots);
            for (int i = 0; i < dots; i++)
            {
                // Starts at −π/2, which is straight up because GUI y points down; rising angles
                // then run clockwise on screen.
                float a = -Mathf.PI / 2f + i * Mathf.PI * 2f / dots;
                var p = centre + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius;
                // Outlined so the dots read on any background
                GUI.color = new Color(Outline.r, Outline.g, Outline.b, 0.85f * fill.a);
                // Each dot sits on a dark disc 1 px larger, and unlit dots are 16% white.
                GUI.DrawTexture(new Rect(p.x - dot / 2f - 1f, p.y - dot / 2f - 1f, dot + 2f, dot + 2f), tex);
                GUI.color = i < lit ? new Color(color.r, color.g, color.b, fill.a)
                    : new Color(1f, 1f, 1f, 0.16f * fill.a);
                GUI.DrawTexture(new Rect(p.x - dot / 2f, p.y - dot / 2f, dot, dot), tex);
            }
            GUI.color = fill;
        }

        /// <summary>
        /// A rim stroke: a card's thin or thick ring, or a panel's ring.
        /// </summary>
        public static void Edge(Rect r, Color color, bool thick = false, bool panel = false)
        {
            // Thick and thin card rings both belong to the card family; the panel ring uses the
            // panel border.
            Draw(r, panel ? "panel_ring" : thick ? "card_ring3" : "card_ring", color);
        }

        /// <summary>The recessed panel behind a resource group</summary>
        public static void Inset(Rect r)
        {
            Draw(r, "inset", null);
        }

        /// <summary>
        /// Text over a coloured bar. Text containing letters drops one pixel and shrinks one step.
        /// </summary>
        public static void BarLabel(Rect bar, string text, int size)
        {
            // Null text counts as having no letters, and Text then draws nothing. The label is
            // always white and in the body font, with a 1.2 px, 12-direction outline.
            bool hasLetters = false;
            foreach (char c in text ?? "")
                if (char.IsLetter(c)) { hasLetters = true; break; }
            Text(hasLetters ? new Rect(bar.x, bar.y + 1f, bar.width, bar.height) : bar,
                text, hasLetters ? size - 1 : size, TextAnchor.MiddleCenter,
                Color.white, 1.2f, Body);
        }

        /// <summary>An inset bar, filled by a fraction</summary>
        public static void Bar(Rect r, float fraction, Color color)
        {
            Inset(r);
            // The fill sits 3 px inside the inset, and the fraction is clamped to the range 0 to
            // 1. At width 106 and fraction 0.5, the fill is 50 px.
            var fillRect = new Rect(r.x + 3f, r.y + 3f, (r.width - 6f) * Mathf.Clamp01(fraction), r.height - 6f);
            Fill(fillRect, color);
            // The top 30% of the fill, at least 1 px, is drawn again 35% closer to white.
            Fill(new Rect(fillRect.x, fillRect.y, fillRect.width, Mathf.Max(1f, fillRect.height * 0.3f)),
                Color.Lerp(color, Color.white, 0.35f));
        }

        /// <summary>A flat colour fill.</summary>
        public static void Fill(Rect r, Color c) => NeonGui.Fill(r, c);

        /// <summary>An outline of the given thickness.</summary>
        public static void Frame(Rect r, Color c, float t = 2f) => NeonGui.Frame(r, c, t);

        /// <summary>Pixel-snapped position under the current GUI scale, so edges stay crisp</summary>
        private static float Snap(float v)
        {
            // The horizontal scale m00 is used for both axes, and a scale that is not positive
            // counts as 1. At scale 1.5, 10.3 becomes round(15.45) / 1.5 = 10.
            float scale = GUI.matrix.m00 > 0f ? GUI.matrix.m00 : 1f;
            return Mathf.Round(v * scale) / scale;
        }

        public static void Card(Rect r, bool selected = false, Color? edge = null)
        {
            // With an edge colour, a 20% wash fades down over the top 40%. A selected card gets
            // the thick ring, an edged card the thin ring, and a selected card with no edge colour
            // is ringed in Highlight.
            Draw(r, "card", null);
            if (edge != null && Event.current.type == EventType.Repaint)
            {
                var save = GUI.color;
                // A tint of the edge colour fading down from the card's top
                GUI.color = new Color(edge.Value.r, edge.Value.g, edge.Value.b, 0.20f * save.a);
                GUI.DrawTexture(new Rect(r.x + 5f, r.y + 3f, r.width - 10f, r.height * 0.4f), FadeDown, ScaleMode.StretchToFill, true);
                GUI.color = save;
            }
            if (selected || edge != null)
                Draw(r, selected ? "card_ring3" : "card_ring", edge ?? Highlight);
        }

        private static Texture2D _glow;

        /// <summary>A soft circular texture for halos</summary>
        public static Texture2D GlowTexture
        {
            get
            {
                if (_glow != null) return _glow;
                _glow = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        // The distance from the centre is divided by 32 px, and alpha is the
                        // smoothstep of 1 − d: 1 at the centre, 0 at the inscribed circle and
                        // beyond, so the corners are clear.
                        float d = new Vector2(x - 31.5f, y - 31.5f).magnitude / 32f;
                        float a = Mathf.Clamp01(1f - d);
                        _glow.SetPixel(x, y, new Color(1f, 1f, 1f, a * a * (3f - 2f * a)));
                    }
                _glow.Apply();
                return _glow;
            }
        }

        public static void Glow(Rect r, Color c)
        {
            // The colour's alpha is multiplied by the outer GUI alpha.
            if (Event.current.type != EventType.Repaint) return;
            var save = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, c.a * save.a);
            GUI.DrawTexture(r, GlowTexture, ScaleMode.StretchToFill, true);
            GUI.color = save;
        }

        /// <summary>
        /// An equipment slot: a tier-coloured card when filled, a dark dashed hollow when empty.
        /// </summary>
        public static void Slot(Rect r, Color? tier, bool hover = false)
        {
            // A filled slot is a card with a tier wash over its left 45% (15%, or 24% on hover)
            // and a tier ring at 95%. An empty slot is a dark rounded fill with a faint ring and
            // dashes, all brighter on hover.
            if (tier != null)
            {
                var t = tier.Value;
                Draw(r, "card", null);
                if (Event.current.type == EventType.Repaint)
                {
                    var save = GUI.color;
                    GUI.color = new Color(t.r, t.g, t.b, (hover ? 0.24f : 0.15f) * save.a);
                    GUI.DrawTexture(new Rect(r.x + 3f, r.y + 3f, r.width * 0.45f, r.height - 7f), FadeRightSoft, ScaleMode.StretchToFill, true);
                    GUI.color = save;
                }
                Draw(r, "card_ring", new Color(t.r, t.g, t.b, 0.95f));
            }
            else
            {
                Round(r, new Color(0.05f, 0.04f, 0.08f, hover ? 0.4f : 0.55f));
                Draw(r, "card_ring", new Color(1f, 1f, 1f, hover ? 0.22f : 0.12f));
                RoundDashes(r, new Color(1f, 1f, 1f, hover ? 0.45f : 0.26f));
            }
        }

        /// <summary>The dash trace inside an empty slot</summary>
        private static void RoundDashes(Rect r, Color c, float dash = 7f, float gap = 5f)
        {
            if (Event.current.type != EventType.Repaint) return;
            // Inset, thickness and corner skip shrink with rects smaller than 26px
            var scale = Mathf.Min(1f, r.height / 26f, r.width / 26f);
            float o = 2f * scale, th = Mathf.Max(1f, 2f * scale), skip = 10f * scale;
            for (float x = r.x + skip; x < r.xMax - skip - 1f; x += dash + gap)
            {
                float w = Mathf.Min(dash, r.xMax - skip - x);
                Fill(new Rect(x, r.y + o, w, th), c);
                Fill(new Rect(x, r.yMax - o - th, w, th), c);
            }
            for (float y = r.y + skip; y < r.yMax - skip - 1f; y += dash + gap)
            {
                float h = Mathf.Min(dash, r.yMax - skip - y);
                Fill(new Rect(r.x + o, y, th, h), c);
                Fill(new Rect(r.xMax - o - th, y, th, h), c);
            }
        }

        /// <summary>
        /// An upward arrow (triangle head over a shaft), generated once with 4x4 supersampling and drawn with
        /// a dark shadow below it.
        /// </summary>
        public static void UpArrow(Rect r, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            // The texture is generated on first use and reused after that.
            if (_upArrow == null)
            {
                _upArrow = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        int inside = 0;
                        for (int sy = 0; sy < 4; sy++)
                            for (int sx = 0; sx < 4; sx++)
                            {
                                float u = (x + (sx + 0.5f) / 4f) / 32f;
                                // v is flipped so that v = 0 is the arrow's drawn top. The head is
                                // a triangle from its apex at v 0.06, widening to half-width 0.44
                                // at v 0.58; the shaft, half-width 0.15, runs from v 0.5 to 0.94
                                // and overlaps the head.
                                float v = 1f - (y + (sy + 0.5f) / 4f) / 32f;
                                bool head = v >= 0.06f && v <= 0.58f && Mathf.Abs(u - 0.5f) <= (v - 0.06f) / 0.52f * 0.44f;
                                bool shaft = v > 0.5f && v <= 0.94f && Mathf.Abs(u - 0.5f) <= 0.15f;
                                if (head || shaft) inside++;
                            }
                        _upArrow.SetPixel(x, y, new Color(1f, 1f, 1f, inside / 16f));
                    }
                _upArrow.Apply();
            }
            var save = GUI.color;
            GUI.color = new Color(Outline.r, Outline.g, Outline.b, 0.85f * save.a);
            // The shadow copy sits 1.5 px lower, at 85% of the outer alpha.
            GUI.DrawTexture(new Rect(r.x, r.y + 1.5f, r.width, r.height), _upArrow, ScaleMode.ScaleToFit, true);
            GUI.color = new Color(c.r, c.g, c.b, c.a * save.a);
            GUI.DrawTexture(r, _upArrow, ScaleMode.ScaleToFit, true);
            GUI.color = save;
        }

        /// <summary>
        /// Restyles the default IMGUI skin with the kit's fonts and textures: text fields, sliders,
        /// scrollbars, buttons, boxes and windows.
        /// </summary>
        public static void ApplySkin()
        {
            // Skips the work only when the skin was already styled and still uses the body font,
            // so a newly swapped-in skin gets restyled. GUI.skin can only be used during OnGUI.
            if (_skinned && GUI.skin.font == Body) return;
            _skinned = true;
            var skin = GUI.skin;
            skin.font = Body;
            // These textures are loaded directly from the base folder rather than through Piece,
            // so high-resolution pieces and their density do not apply. Their borders are set by
            // hand below.
            var inset = Resources.Load<Texture2D>("UI/Kit/inset");
            var plate = Resources.Load<Texture2D>("UI/Kit/plate");
            var plateHover = Resources.Load<Texture2D>("UI/Kit/plate_hover");

            foreach (var field in new[] { skin.textField, skin.textArea })
            {
                // Every state uses the inset texture, so fields look the same while hovered or
                // focused.
                field.normal.background = field.hover.background = field.active.background = field.focused.background = inset;
                field.onNormal.background = field.onHover.background = field.onFocused.background = inset;
                field.border = new RectOffset(10, 10, 10, 10);
                field.padding = new RectOffset(10, 10, 6, 6);
                field.normal.textColor = field.hover.textColor = field.focused.textColor = Color.white;
                field.fontSize = 16;
                field.alignment = TextAnchor.MiddleLeft;
            }
            skin.settings.cursorColor = Gold;
            skin.settings.selectionColor = new Color(1f, 0.6f, 0.2f, 0.45f);

            skin.horizontalSlider.normal.background = inset;
            skin.horizontalSlider.border = new RectOffset(8, 8, 8, 8);
            skin.horizontalSlider.fixedHeight = 14f;
            var thumb = Resources.Load<Texture2D>("UI/Kit/small_primary");
            skin.horizontalSliderThumb.normal.background = skin.horizontalSliderThumb.hover.background = skin.horizontalSliderThumb.active.background = thumb;
            skin.horizontalSliderThumb.border = new RectOffset(10, 10, 9, 12);
            skin.horizontalSliderThumb.fixedWidth = 26f;
            skin.horizontalSliderThumb.fixedHeight = 26f;
            // The 26 px thumb is 12 px taller than the 14 px track, and the −6 top margin centres
            // it on the track.
            skin.horizontalSliderThumb.margin = new RectOffset(0, 0, -6, 0);

            foreach (var bar in new[] { skin.verticalScrollbar, skin.horizontalScrollbar })
            {
                bar.normal.background = inset;
                bar.border = new RectOffset(8, 8, 8, 8);
            }
            foreach (var barThumb in new[] { skin.verticalScrollbarThumb, skin.horizontalScrollbarThumb })
            {
                barThumb.normal.background = plate;
                barThumb.hover.background = barThumb.active.background = plateHover;
                barThumb.border = new RectOffset(10, 10, 10, 12);
            }
            skin.verticalScrollbar.fixedWidth = 16f;
            skin.verticalScrollbarThumb.fixedWidth = 16f;

            skin.button.normal.background = Resources.Load<Texture2D>("UI/Kit/small");
            skin.button.hover.background = Resources.Load<Texture2D>("UI/Kit/small_hover");
            skin.button.active.background = Resources.Load<Texture2D>("UI/Kit/small_down");
            // Toggled buttons use the small primary plate.
            skin.button.onNormal.background = Resources.Load<Texture2D>("UI/Kit/small_primary");
            skin.button.onHover.background = Resources.Load<Texture2D>("UI/Kit/small_primary_hover");
            skin.button.border = new RectOffset(10, 10, 9, 12);
            skin.button.font = Heading;
            skin.button.normal.textColor = skin.button.hover.textColor = skin.button.active.textColor = Color.white;
            skin.button.onNormal.textColor = skin.button.onHover.textColor = Color.white;
            // The extra 5 px of bottom padding keeps button text above the plate's lower border.
            skin.button.padding = new RectOffset(8, 8, 0, 5);

            skin.toggle.font = Body;
            skin.label.font = Body;
            skin.box.normal.background = Resources.Load<Texture2D>("UI/Kit/card");
            skin.box.border = new RectOffset(12, 12, 12, 14);
            skin.window.normal.background = Resources.Load<Texture2D>("UI/Kit/panel");
            skin.window.border = new RectOffset(28, 28, 28, 32);
        }
    }
}
