/*
 * Turns clan flag ids (the prefix plus a design code) into painted, cached textures for sheets,
 * icons, cells, stickers, plain designs and badges. Texture loads the pattern and emblem masks
 * into the Meta design codec once, reads the kind after the last '#', and asks one of two texture
 * LRUs, which call Paint on a miss. Every painter starts from Flat, which colours a cover: a
 * per-texel source map baked per pattern, emblem, size and aspect and held in its own
 * byte-budgeted LRU. Frame layers for icons and stickers are computed on first use and reused.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// The clan flag's codec lives in Meta; this paints its textures (sheet,
    /// icons, sticker, design and badge) from a design code and caches them.
    /// </summary>
    public static class ClanFlagArt
    {
        /// <summary>
        /// Placeholder entry in a flag id list; Resolve swaps each occurrence for a prefixed design
        /// id.
        /// </summary>
        public const string Id = "clan";
        /// <summary>
        /// Text after this prefix is the design code handed to Decode; Paint and DesignOf strip it
        /// by length.
        /// </summary>
        public const string Prefix = "clan:";

        /// <summary>
        /// The sheet is 6 frames of 120x88.
        /// </summary>
        public const int SheetScale = 3;
        /// <summary>
        /// Stickers are painted at 80x58 times 4, so 320x232 pixels.
        /// </summary>
        public const int StickerScale = 4;
        /// <summary>
        /// The icon is 128x78.
        /// </summary>
        public const int IconScale = 2;
        /// <summary>
        /// At SheetScale 3 each frame is 360x264 pixels, so the six-frame sheet is 2160x264.
        /// </summary>
        private const int FrameW = 120, FrameH = 88;
        /// <summary>
        /// Icons use scale 2 (256x156 pixels) and cells use scale 1 (128x78).
        /// </summary>
        private const int IconW = 128, IconH = 78;
        // The sticker is 80x58.
        private const int StickerW = 80, StickerH = 58;

        // ---- flat art ---------------------------------------------------
        // The design is baked down once per size and aspect; texels whose four
        // corners and centre agree keep one source color, boundary texels are
        // mixed out of all seven colors at 4x4 taps.

        private static bool _artLoaded;
        /// <summary>
        /// Marks a texel whose colour is held in Cover.Mix; 255 cannot clash with source indices,
        /// which run only 0 to 6.
        /// </summary>
        private const byte Mixed = 255;
        /// <summary>
        /// Boundary texels take 4x4 = 16 taps, so per-source byte counts sum to 16 and Flat divides
        /// by Sub * Sub.
        /// </summary>
        private const int Sub = 4;
        // Baked covers are kept up to 6 MB, least recently used out first.
        private static int _coverBytes;
        /// <summary>
        /// Eviction in CoverOf runs while the summed Cover.Bytes estimates exceed this.
        /// </summary>
        private const int CoverBudget = 6 * 1024 * 1024;

        /// <summary>
        /// Works on a copy, so the caller's array is untouched, and a null array gives an empty
        /// one. Each Id entry becomes Prefix + design if the code decodes, else null. Example:
        /// ["a", "clan"] with a valid code "X" gives ["a", "clan:X"].
        /// </summary>
        public static string[] Resolve(string[] ids, string design)
        {
            string[] o = (string[])(ids ?? new string[0]).Clone();
            for (int i = 0; i < o.Length; i++)
            {
                if (o[i] != Id) continue;
                o[i] = TankTyrant.Meta.ClanFlagDesign.Decode(design) != null ? Prefix + design : null;
            }
            return o;
        }

        /// <summary>
        /// Checks only the prefix; the design code after it may still fail to decode.
        /// </summary>
        public static bool IsClan(string id)
        {
            if (id == null || !id.StartsWith(Prefix)) return false;
            return true;
        }

        /// <summary>
        /// An undecodable code falls back to Default, so a prefixed id still paints a flag.
        /// </summary>
        private static TankTyrant.Meta.ClanFlagDesign DesignOf(string id)
        {
            return TankTyrant.Meta.ClanFlagDesign.Decode(id.Substring(Prefix.Length))
                   ?? TankTyrant.Meta.ClanFlagDesign.Default;
        }

        /// <summary>A flag entry whose sheet and icon are painted here.</summary>
        public static BrulArt.Flag Flag(string id) =>
            new BrulArt.Flag { id = id, category = "fun", rarity = "legendarisch",
                               sheet = id + "#sheet", icon = id + "#icon" };

        /// <summary>
        /// The "#sticker" suffix sends this file to Framed with StickerFrame; w and h give the
        /// unscaled 80x58 size.
        /// </summary>
        public static BrulArt.Sticker Sticker(string id) =>
            new BrulArt.Sticker { id = id, category = "fun", rarity = "legendarisch",
                                  file = id + "#sticker", w = StickerW, h = StickerH };

        /// <summary>The pixel scale a file is painted at: sheets 3, stickers 4,
        /// icons 2, anything else 1.</summary>
        public static int Scale(string file)
        {
            if (file == null) return 1;
            if (file.EndsWith("#sheet")) return SheetScale;
            if (file.EndsWith("#sticker")) return StickerScale;
            if (file.EndsWith("#icon")) return IconScale;
            return 1;
        }

        /// <summary>
        /// The flag is set before loading, so a missing asset is not looked up again. Its bytes go
        /// to ReadMasks as null.
        /// </summary>
        private static void LoadArt()
        {
            if (_artLoaded) return;
            _artLoaded = true;
            TextAsset p = Resources.Load<TextAsset>("Brul/vlaggen/clan/patterns");
            TextAsset e = Resources.Load<TextAsset>("Brul/vlaggen/clan/emblems");
            TankTyrant.Meta.ClanFlagDesign.SetArt(
                TankTyrant.Meta.ClanFlagDesign.ReadMasks(p != null ? p.bytes : null),
                TankTyrant.Meta.ClanFlagDesign.ReadMasks(e != null ? e.bytes : null));
        }

        /// <summary>
        /// Example: "clan:X#icon" gives kind "icon" and the small cache. A file with no '#' gives
        /// kind "", which Paint turns into null. The caches own their textures and destroy evicted
        /// ones, so a texture held past later calls may already be destroyed.
        /// </summary>
        public static Texture2D Texture(string file)
        {
            LoadArt();
            int split = file.LastIndexOf('#');
            string kind = split >= 0 ? file.Substring(split + 1) : "";
            var cache = kind == "icon" || kind == "cell" || kind == "badge" ? Small : Big;
            return cache.Get(file, delegate { return Paint(file, kind); });
        }

        private static Texture2D Paint(string file, string kind)
        {
            if (kind.Length == 0) return null;
            // Drops "#kind" and DesignOf drops the prefix: "clan:X#cell" becomes id "clan:X" and
            // then code "X".
            var d = DesignOf(file.Substring(0, file.Length - kind.Length - 1));
            switch (kind)
            {
                case "sheet": return Sheet(d);
                case "icon":
                // Icons and cells share the icon layout; icons use the scale-2 frame and cells the
                // scale-1 frame.
                case "cell": return Framed(d, IconFrame(kind == "icon" ? 2 : 1));
                case "sticker": return Framed(d, StickerFrame());
                case "design": return DesignTexture(d);
                case "badge": return Badge(d);
            }
            return null;
        }

        // ---- the cover ------------------------------------------------------
        //
        // Each texel holds one source index (0-2 the design's colors, 3-5 their
        // edges, 6 the emblem) where its four corners and centre agree, or
        // Mixed with a count of its 4x4 taps per source otherwise.

        private static Cover CoverOf(TankTyrant.Meta.ClanFlagDesign d, int w, int h, float aspect)
        {
            // Colours are not in the key; Flat applies them on each paint. Aspect is formatted to
            // three decimals, so aspects that round alike share a cover.
            string key = string.Format("{0}/{1}/{2}x{3}/{4:0.###}", d.Pattern, d.Emblem, w, h, aspect);
            Cover hit;
            if (Covers.TryGetValue(key, out hit))
            {
                // A hit moves to the end of the order list, which marks it as most recently used.
                CoverOrder.Remove(key);
                CoverOrder.AddLast(key);
                return hit;
            }
            hit = BakeCover(d, w, h, aspect);
            Covers[key] = hit;
            CoverOrder.AddLast(key);
            _coverBytes += hit.Bytes;
            // Oldest covers go first. Count > 1 keeps the cover just baked, even if it alone
            // exceeds the budget.
            while (_coverBytes > CoverBudget && CoverOrder.Count > 1)
            {
                string old = CoverOrder.First.Value;
                CoverOrder.RemoveFirst();
                _coverBytes -= Covers[old].Bytes;
                Covers.Remove(old);
            }
            return hit;
        }

        private static byte SourceAt(TankTyrant.Meta.ClanFlagDesign d, float u, float v, float aspect)
        {
            int kind, q;
            kind = d.Layer(u, v, aspect, out q);
            // Layer kind 2 maps to edge index 3 + q, kind 1 to the emblem index 6, and anything
            // else to colour q. Example: kind 2 with q = 1 gives 4.
            return (byte)(kind == 2 ? 3 + q : kind == 1 ? 6 : q);
        }

        private static Cover BakeCover(TankTyrant.Meta.ClanFlagDesign d, int w, int h, float aspect)
        {
            // Sources are sampled at texel corners (u = x / w) on a (w+1) by (h+1) grid, so
            // neighbouring texels share each corner sample.
            byte[] corners = new byte[(w + 1) * (h + 1)];
            for (int y = 0; y <= h; y++)
                for (int x = 0; x <= w; x++)
                    corners[y * (w + 1) + x] = SourceAt(d, x / (float)w, y / (float)h, aspect);
            // Mix holds entries only for boundary texels, keyed by texel index, which keeps
            // uniform areas to one byte each.
            Cover c = new Cover { Source = new byte[w * h], Mix = new Dictionary<int, byte[]>() };
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    byte q00 = corners[y * (w + 1) + x], q10 = corners[y * (w + 1) + x + 1];
                    byte q01 = corners[(y + 1) * (w + 1) + x], q11 = corners[(y + 1) * (w + 1) + x + 1];
                    // A texel counts as uniform when its four corners and its centre agree. A
                    // feature that touches none of these five points is not seen.
                    if (q00 == q10 && q00 == q01 && q00 == q11
                        && q00 == SourceAt(d, (x + 0.5f) / w, (y + 0.5f) / h, aspect))
                    {
                        c.Source[y * w + x] = q00;
                        continue;
                    }
                    // Taps sit at sub-texel centres. Example: a texel split evenly between colour
                    // 0 and the emblem gives counts[0] = 8 and counts[6] = 8.
                    byte[] counts = new byte[7];
                    for (int sy = 0; sy < Sub; sy++)
                        for (int sx = 0; sx < Sub; sx++)
                            counts[SourceAt(d, (x + (sx + 0.5f) / Sub) / w, (y + (sy + 0.5f) / Sub) / h, aspect)]++;
                    c.Source[y * w + x] = Mixed;
                    c.Mix[y * w + x] = counts;
                }
            return c;
        }

        /// <summary>The seven colors a cover indexes: the design's three
        /// colors, their edges and the emblem color.</summary>
        private static Color[] Sources(TankTyrant.Meta.ClanFlagDesign d)
        {
            // Entries follow SourceAt's index layout: colours at 0-2, their edge colours at 3-5,
            // the emblem colour at 6.
            var s = new Color[7];
            for (int q = 0; q < 3; q++)
            {
                s[q] = Rgb(d.Colors[q]);
                s[3 + q] = Rgb(TankTyrant.Meta.ClanFlagDesign.EdgeOver(d.Colors[q]));
            }
            s[6] = Rgb(d.EmblemColor);
            return s;
        }

        /// <summary>
        /// Returns a w*h grid with row 0 at v = 0, which is the top of the image, so painters flip
        /// rows when writing textures.
        /// </summary>
        private static Color[] Flat(TankTyrant.Meta.ClanFlagDesign d, int w, int h, float aspect)
        {
            Cover c = CoverOf(d, w, h, aspect);
            Color[] s = Sources(d);
            var px = new Color[w * h];
            for (int i = 0; i < px.Length; i++)
            {
                byte q = c.Source[i];
                if (q != Mixed) px[i] = s[q];
                else
                {
                    byte[] counts = c.Mix[i];
                    Color mix = new Color(0f, 0f, 0f, 0f);
                    for (int k = 0; k < 7; k++)
                        if (counts[k] > 0) mix += s[k] * counts[k];
                    // Counts sum to 16, so this is a count-weighted mean. With counts of 8 and 8
                    // each colour contributes half, and alpha stays 1.
                    px[i] = mix / (Sub * Sub);
                }
            }
            return px;
        }

        /// <summary>Bilinear over a tightly packed color grid, clamped at its
        /// edges.</summary>
        private static Color Sample(Color[] px, int w, int h, float u, float v)
        {
            // Texel centres sit at (i + 0.5) / w, so u * w - 0.5 gives grid coordinates. Clamping
            // repeats the border texels: u = 0 lands on column 0.
            float fx = Mathf.Clamp(u * w - 0.5f, 0, w - 1), fy = Mathf.Clamp(v * h - 0.5f, 0, h - 1);
            // x1 and y1 are clamped, so the last column or row interpolates with itself.
            int x0 = (int)fx, y0 = (int)fy, x1 = Mathf.Min(w - 1, x0 + 1), y1 = Mathf.Min(h - 1, y0 + 1);
            float dx = fx - x0, dy = fy - y0;
            Color bot = Color.LerpUnclamped(px[y0 * w + x0], px[y0 * w + x1], dx);
            Color top = Color.LerpUnclamped(px[y1 * w + x0], px[y1 * w + x1], dx);
            return Color.LerpUnclamped(bot, top, dy);
        }

        /// <summary>Coverage of a signed distance in pixels, cov = clamp01(0.5 + d).</summary>
        private static float Cov(float d) { return Mathf.Clamp01(0.5f + d); }

        /// <summary>
        /// Per-pixel coverage layers of a frame in top-down rows, W*H each. Inner is where the
        /// design goes, and InnerW and InnerH size its flat grid. Icons leave White and Shine at
        /// zero.
        /// </summary>
        private sealed class FrameLayers
        {
            public int W, H;
            public Rect Inner;
            public int InnerW, InnerH;
            public float[] Alpha, Design, White, Shine;
        }

        /// <summary>
        /// Built once per scale and cached in IconFrames. Example at scale 2: 256x156 pixels,
        /// margin 2 and border 9.2, so the inner rect starts at 11.2, is 233.6 wide, and InnerW
        /// becomes 234.
        /// </summary>
        private static FrameLayers IconFrame(int scale)
        {
            FrameLayers l;
            if (IconFrames.TryGetValue(scale, out l)) return l;
            float k = scale;
            float inset = 8 * k, border = 4.6f * k, margin = 1 * k;
            int w = IconW * scale, h = IconH * scale;
            l = NewFrame(w, h, new Rect(margin + border, margin + border,
                                        w - 2 * (margin + border), h - 2 * (margin + border)));
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float px = x + 0.5f, py = y + 0.5f;
                    int i = y * w + x;
                    l.Alpha[i] = Cov(RoundRect(px, py, margin, margin, w - margin, h - margin, inset));
                    // The inner corner radius is inset - 0.8 * border, so the design's corners
                    // follow the outer rounding.
                    l.Design[i] = Cov(RoundRect(px, py, l.Inner.x, l.Inner.y, l.Inner.xMax, l.Inner.yMax, inset - border * 0.8f));
                }
            return IconFrames[scale] = l;
        }

        /// <summary>
        /// Equals BadgeW / BadgeH, which is 120 / 84.
        /// </summary>
        public const float BadgeAspect = 1.4285715f;
        private const int BadgeW = 120, BadgeH = 84;

        /// <summary>Signed distance into a band of unit height, scaled by k,
        /// whose end lies qx away; the corner is rounded by rc.</summary>
        private static float RoundedBand(float qx, float t, float k, float rc)
        {
            // qv is the distance to the nearer band edge (t = 0 or 1), scaled by k. Example with
            // rc = 0.1 and qx = qv = 0.05: 0.1 - sqrt(0.005) ≈ 0.029.
            float qv = Mathf.Min(t, 1 - t) * k;
            if (qx < rc && qv < rc)
                return rc - Mathf.Sqrt((rc - qx) * (rc - qx) + (rc - qv) * (rc - qv));
            return Mathf.Min(qx, qv);
        }

        private static Texture2D DesignTexture(TankTyrant.Meta.ClanFlagDesign d)
        {
            // 512 / 301 matches the aspect passed to Flat. Rows are flipped because Flat runs
            // top-down and texture rows run bottom-up.
            const int w = 512, h = 301;
            Color[] g = Flat(d, w, h, 1.7009966f);
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[(h - 1 - y) * w + x] = g[y * w + x];
            return Make(w, h, px);
        }

        // ---- stickers -------------------------------------------------------

        private static FrameLayers StickerFrame()
        {
            // Computed once and shared by every sticker texture, since the layout does not depend
            // on the design.
            if (_stickerFrame != null) return _stickerFrame;
            int w = StickerW * StickerScale, h = StickerH * StickerScale;
            float x0 = 10, y0 = 8;
            float x1 = w - 10f, y1 = h - 12f;
            // The outer corner radius is 48, the ink band inside the outline is 14 pixels wide,
            // and the design sits 30 pixels in from the outer rect.
            float outer = 48, ring = 14, inset = ring + 16;
            FrameLayers l = NewFrame(w, h, new Rect(x0 + inset, y0 + inset, x1 - x0 - 2 * inset, y1 - y0 - 2 * inset));
            float drop = 4.8f, soft = 6.4f;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float px = x + 0.5f, py = y + 0.5f;
                    int i = y * w + x;
                    float dist = RoundRect(px, py, x0, y0, x1, y1, outer);
                    float cov = Cov(dist);
                    // The shadow is the same rounded rect moved down 4.8 pixels, softened over
                    // 12.8 pixels and capped at 0.34.
                    float shadow = 0.34f * Mathf.SmoothStep(0, 1, Mathf.Clamp01(0.5f + RoundRect(px, py - drop, x0, y0, x1, y1, outer) / (2 * soft)));
                    // The shadow is composited under the shape: alpha = cov + shadow * (1 - cov).
                    l.Alpha[i] = cov + shadow * (1 - cov);
                    // Everything more than ring pixels inside the outline is white, which leaves a
                    // 14-pixel ink border. Dividing by alpha gives shadow-only pixels White 0, so
                    // Framed keeps them ink.
                    l.White[i] = l.Alpha[i] > 0 ? Cov(dist - ring) * cov / l.Alpha[i] : 0;
                    l.Design[i] = Cov(RoundRect(px, py, l.Inner.x, l.Inner.y, l.Inner.xMax, l.Inner.yMax, outer - inset));
                    // A 42% white highlight: a capsule of radius 6 running from 20 to 64 pixels
                    // along the inner rect's top edge, 16 pixels down.
                    l.Shine[i] = 0.42f * Cov(Capsule(px, py, l.Inner.x + 20, l.Inner.y + 16, l.Inner.x + 64, l.Inner.y + 16, 6));
                }
            return _stickerFrame = l;
        }

        private static FrameLayers _stickerFrame;

        /// <summary>
        /// Inner sizes are rounded up so the flat grid covers a fractional inner rect.
        /// </summary>
        private static FrameLayers NewFrame(int w, int h, Rect inner)
        {
            int n = w * h;
            return new FrameLayers { W = w, H = h, Inner = inner,
                                     InnerW = Mathf.CeilToInt(inner.width), InnerH = Mathf.CeilToInt(inner.height),
                                     Alpha = new float[n], Design = new float[n], White = new float[n], Shine = new float[n] };
        }

        /// <summary>Paints the design into a frame's inner rect over its ink
        /// and white layers, flipped into texture rows.</summary>
        private static Texture2D Framed(TankTyrant.Meta.ClanFlagDesign d, FrameLayers f)
        {
            // Flat is baked at the inner rect's own aspect so the design is not stretched.
            Color[] src = Flat(d, f.InnerW, f.InnerH, f.Inner.width / f.Inner.height);
            var px = new Color32[f.W * f.H];
            Color ink = Ink, white = Color.white;
            for (int y = 0; y < f.H; y++)
                for (int x = 0; x < f.W; x++)
                {
                    int i = y * f.W + x, o = (f.H - 1 - y) * f.W + x;
                    float a = f.Alpha[i];
                    // Transparent pixels keep ink RGB, so filtering and mipmaps that blend them
                    // pull toward ink, not black.
                    if (a <= 0) { px[o] = new Color32(Ink.r, Ink.g, Ink.b, 0); continue; }
                    Color c = f.White[i] > 0 ? Color.Lerp(ink, white, f.White[i]) : ink;
                    if (f.Design[i] > 0)
                    {
                        // Coordinates are relative to the inner rect. Pixels that soft coverage
                        // reaches just outside it are clamped by Sample.
                        Color s = Sample(src, f.InnerW, f.InnerH, (x + 0.5f - f.Inner.x) / f.Inner.width, (y + 0.5f - f.Inner.y) / f.Inner.height);
                        if (f.Shine[i] > 0) s = Color.Lerp(s, white, f.Shine[i]);
                        c = Color.Lerp(c, s, f.Design[i]);
                    }
                    // The frame's alpha replaces the colour's alpha; the design has no
                    // transparency of its own.
                    c.a = a;
                    px[o] = c;
                }
            return Make(f.W, f.H, px);
        }

        // ---- badge ----------------------------------------------------------

        private static Texture2D Badge(TankTyrant.Meta.ClanFlagDesign d)
        {
            // unit is the band height in pixels. The cloth spans x from 3 to 3 + aspect * 66 and y
            // from 5 to 71, plus sag.
            const int FlatW = 200, FlatH = 116;
            const float aspect = 1.7272727f, unit = 66f;
            // 1.7 waves across the cloth.
            const float wave = 1.7f * 2 * Mathf.PI;
            Color[] g = Flat(d, FlatW, FlatH, aspect);
            Color ink = Ink;
            var px = new Color32[BadgeW * BadgeH];
            for (int x = 0; x < BadgeW; x++)
            {
                // The cloth's sag at u and its slope, which narrows the band.
                float q = (x + 0.5f - 3f) / unit;
                float u = Mathf.Clamp01(q / aspect);
                float sag = 0.045f * Mathf.Sin(wave * u + 0.5f) * u + 0.02f * u * u;
                // The derivative of sag with respect to u, term by term. Only the cosine term
                // carries wave.
                float slope = 0.045f * wave * Mathf.Cos(wave * u + 0.5f) * u + 0.045f * Mathf.Sin(wave * u + 0.5f) + 0.04f * u;
                // slope / aspect turns the u slope into band units, because q = u * aspect. norm
                // then approximates perpendicular distance across the tilted band.
                float norm = 1 / Mathf.Sqrt(1 + slope / aspect * (slope / aspect));
                for (int y = 0; y < BadgeH; y++)
                {
                    float t = (y + 0.5f - 5f) / unit - sag;
                    // Distance to the nearer end of the cloth, at q = 0 or q = aspect.
                    float side = Mathf.Min(q, aspect - q);
                    float shape = RoundedBand(side, t, norm, 5 / unit);
                    // shape is in band units, so dividing by 1/unit gives pixels and a one-pixel
                    // anti-aliased edge.
                    float cov = Mathf.Clamp01(0.5f + shape / (1 / unit));
                    // Shadow uses the same band moved down 3 pixels, softened over 8 pixels and
                    // capped at 0.32.
                    float sd = RoundedBand(side, t - 3 / unit, norm, 5 / unit);
                    float shadow = 0.32f * Mathf.SmoothStep(0, 1, Mathf.Clamp01(0.5f + sd / (8 / unit)));
                    Color c = ink;
                    if (cov > 0)
                    {
                        Color s = Sample(g, FlatW, FlatH, u, Mathf.Clamp01(t));
                        // Brightness runs 0.84 to 1.06 with the slope, darkens toward the bottom,
                        // and dims over about 4 pixels past 2.6 pixels in. The next step then inks
                        // the outer 2.6 pixels as an outline.
                        float light = Mathf.Clamp01(0.5f - slope * 1.4f);
                        float b = Mathf.Lerp(0.84f, 1.06f, Mathf.SmoothStep(0, 1, light));
                        b *= Mathf.Lerp(1.03f, 0.94f, Mathf.Clamp01(t));
                        b *= Mathf.Lerp(0.9f, 1f, Mathf.Clamp01((shape - 2.6f / unit) / 0.06f));
                        c = new Color(s.r * b, s.g * b, s.b * b, 1);
                        c = Color.Lerp(c, ink, Mathf.Clamp01(0.5f + (2.6f / unit - shape) / (1 / unit)));
                    }
                    float a = cov + shadow * (1 - cov);
                    c.a = a;
                    px[(BadgeH - 1 - y) * BadgeW + x] = a > 0 ? (Color32)c : new Color32(Ink.r, Ink.g, Ink.b, 0);
                }
            }
            return Make(BadgeW, BadgeH, px);
        }

        // ---- sheet ----------------------------------------------------------

        /// <summary>Six frames of the flag waving, the hoist on the right with
        /// its two rings and the cloth flying left.</summary>
        private static Texture2D Sheet(TankTyrant.Meta.ClanFlagDesign d)
        {
            // Each frame is 360 pixels wide, laid side by side in one 2160x264 texture.
            int fw = FrameW * SheetScale;
            int w = fw * 6;
            int h = FrameH * SheetScale;
            // The band is 52 logical pixels high, so the cloth is 1.9230769 * 52 = 100 pixels
            // long. texel is one output pixel in band units, which makes edges one pixel soft.
            const float aspect = 1.9230769f, texel = 1f / (52 * SheetScale);
            const float edge = 3f / 52, corner = 0.08f, ringOuter = 7.5f / 52, ringInner = 4.6f / 52;
            Color[] g = Flat(d, 300, 156, aspect);
            var px = new Color32[w * h];
            Color ink = Ink;
            Color32 clear = new Color32(Ink.r, Ink.g, Ink.b, 0);
            // Prefilled transparent with ink RGB so untouched pixels filter toward ink.
            for (int i = 0; i < px.Length; i++) px[i] = clear;
            var waves = new Vector2[fw];
            for (int frame = 0; frame < 6; frame++)
            {
                // Wave has period 1 in time, so frame times 0 to 5/6 loop seamlessly.
                float time = frame / 6f;
                for (int x = 0; x < fw; x++)
                    waves[x] = Wave(Mathf.Clamp01((108.5f - (x + 0.5f) / SheetScale) / 52f / aspect), time);
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < fw; x++)
                    {
                        // fu is 0 at logical x 108.5 and grows leftward, so the hoist is on the
                        // right. fv is 0 at logical y 17.5.
                        float fu = (108.5f - (x + 0.5f) / SheetScale) / 52f;
                        float fv = ((y + 0.5f) / SheetScale - 17.5f) / 52f;
                        Color acc = new Color(0f, 0f, 0f, 0f);
                        // Columns within 0.05 of either end are still shaded, so the anti-aliased
                        // edge is drawn.
                        if (fu > -0.05f && fu < aspect + 0.05f)
                        {
                            Vector2 wv = waves[x];
                            float t = fv - wv.x;
                            // Wave's slope is with respect to s = fu / aspect, so dividing by
                            // aspect gives the slope per unit of fu.
                            float tilt = wv.y / aspect;
                            float norm = 1 / Mathf.Sqrt(1 + tilt * tilt);
                            float fly = aspect - fu;
                            float band = Mathf.Min(t, 1 - t) * norm;
                            // Only the fly end's corners are rounded. Near the hoist the distance
                            // is the plain minimum of the end and band distances.
                            float shape = fly < corner && band < corner
                                ? corner - Mathf.Sqrt((corner - fly) * (corner - fly) + (corner - band) * (corner - band))
                                : Mathf.Min(Mathf.Min(fu, fly), band);
                            float cov = Mathf.Clamp01(0.5f + shape / texel);
                            if (cov > 0)
                            {
                                Color s = Sample(g, 300, 156, Mathf.Clamp01(fu / aspect), Mathf.Clamp01(t));
                                // Slopes that face up brighten. gloss adds up to 0.05 on the
                                // brightest parts, less toward the bottom.
                                float light = Mathf.Clamp01(0.5f - wv.y * 0.9f);
                                float b = Mathf.Lerp(0.76f, 1.08f, Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.22f, 0.78f, light)));
                                b *= Mathf.Lerp(1.03f, 0.93f, Mathf.Clamp01(t));
                                b *= Mathf.Lerp(0.86f, 1f, Mathf.Clamp01((shape - edge) / 0.07f));
                                float gloss = 0.05f * Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.75f, 0.98f, light)) * (1 - Mathf.Clamp01(t) * 0.5f);
                                Color c = new Color(s.r * b + gloss, s.g * b + gloss, s.b * b + gloss, 1);
                                // Pixels within edge (3 logical pixels) of the outline blend to
                                // ink, drawing the cloth's border.
                                c = Color.Lerp(c, ink, Mathf.Clamp01(0.5f + (edge - shape) / texel));
                                Over(ref acc, c, cov);
                            }
                        }
                        // Rings sit at the hoist's top (fv = 0) and bottom (fv = 1) and are
                        // composited over the cloth.
                        for (int ring = 0; ring < 2; ring++)
                        {
                            float ry = fv - ring;
                            float dist = Mathf.Sqrt(fu * fu + ry * ry);
                            float rc = Mathf.Clamp01(0.5f + (ringOuter - dist) / texel);
                            if (rc <= 0) continue;
                            Color metal = Color.Lerp(new Color(0.85f, 0.83f, 0.89f), new Color(0.7f, 0.67f, 0.77f), Mathf.Clamp01(0.5f + ry / ringOuter * 0.6f));
                            // Inside ringInner the disc is metal. From there out to ringOuter it
                            // turns ink, giving a metal disc with an ink rim.
                            Over(ref acc, Color.Lerp(metal, ink, Mathf.Clamp01(0.5f + (dist - ringInner) / texel)), rc);
                        }
                        // Only covered pixels are written, into this frame's column slot with rows
                        // flipped.
                        if (acc.a > 0) px[(h - 1 - y) * w + frame * fw + x] = acc;
                    }
            }
            return Make(w, h, px);
        }

        /// <summary>The cloth's vertical offset at s along the fly and time t,
        /// and its slope along s.</summary>
        private static Vector2 Wave(float s, float t)
        {
            // Amplitude is 0 at the hoist and 1 at the fly end, so the cloth is pinned at the
            // hoist.
            float amp = s * (0.55f + 0.45f * s);
            float p1 = 2 * Mathf.PI * (s - t);
            float p2 = 2 * Mathf.PI * (2 * s - 2 * t) + 1.3f;
            float y = 0.13f * Mathf.Sin(p1) + 0.035f * Mathf.Sin(p2);
            float dy = 0.13f * 2 * Mathf.PI * Mathf.Cos(p1) + 0.035f * 4 * Mathf.PI * Mathf.Cos(p2);
            float drift = 0.04f * s * s;
            // The slope is the exact derivative of y * amp + drift: dy * amp + y * amp' with amp'
            // = 0.55 + 0.9s, plus drift' = 0.08s.
            return new Vector2(y * amp + drift, dy * amp + y * (0.55f + 0.9f * s) + 0.08f * s);
        }

        /// <summary>Distance inside a capsule of the given radius around the
        /// segment a-b; positive inside.</summary>
        private static float Capsule(float x, float y, float ax, float ay, float bx, float by, float radius)
        {
            float abx = bx - ax, aby = by - ay;
            // r projects the point onto the segment, clamped to its ends, so the ends are round
            // caps.
            float r = Mathf.Clamp01(((x - ax) * abx + (y - ay) * aby) / (abx * abx + aby * aby));
            float dx = x - ax - abx * r, dy = y - ay - aby * r;
            return radius - Mathf.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>Composites c at coverage a over acc.</summary>
        private static void Over(ref Color acc, Color c, float a)
        {
            // Standard over with straight colours. Zero combined alpha leaves acc unchanged.
            float out_a = a + acc.a * (1 - a);
            if (out_a <= 0) return;
            Color rgb = (c * a + acc * acc.a * (1 - a)) / out_a;
            acc = new Color(rgb.r, rgb.g, rgb.b, out_a);
        }

        /// <summary>Rounded-box distance, positive inside. The radius is
        /// clamped to the box's half extent first.</summary>
        private static float RoundRect(float x, float y, float left, float top, float right, float bottom, float radius)
        {
            float ax = (right - left) / 2, ay = (bottom - top) / 2;
            radius = Mathf.Clamp(radius, 0, Mathf.Min(ax, ay));
            // A standard rounded-box distance with the sign flipped. Example: at the centre of a
            // 10x10 box with radius 0, dx = dy = -5, giving 5.
            float dx = Mathf.Abs(x - (left + ax)) - ax + radius, dy = Mathf.Abs(y - (top + ay)) - ay + radius;
            float qx = Mathf.Max(dx, 0), qy = Mathf.Max(dy, 0);
            return radius - Mathf.Sqrt(qx * qx + qy * qy) - Mathf.Min(Mathf.Max(dx, dy), 0);
        }

        /// <summary>
        /// Reads 0xRRGGBB; higher bits are dropped by the byte casts. Example: 0x336699 gives
        /// (0x33, 0x66, 0x99).
        /// </summary>
        public static Color32 Rgb(int rgb) { return new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255); }

        private static Texture2D Make(int w, int h, Color32[] pixels)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true) { filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Clamp, name = "Clan flag" };
            t.SetPixels32(pixels);
            // Builds the mipmaps, then makes the texture unreadable and frees its CPU copy, so its
            // pixels cannot be read back later.
            t.Apply(true, true);
            return t;
        }

        private static readonly Color32 Ink = new Color32(71, 51, 63, 255);

        /// <summary>Two caches: icons, cells and badges are small and many;
        /// sheets, stickers and designs are big and few.</summary>
        private static readonly Lru Small = new Lru(256);
        /// <summary>
        /// Holds ten entries. The newest survives eviction because it is added last.
        /// </summary>
        private static readonly Lru Big = new Lru(10);

        private sealed class Cover
        {
            public byte[] Source;
            public Dictionary<int, byte[]> Mix;
            /// <summary>
            /// An estimate: one byte per texel, plus 40 per boundary texel's count array and
            /// dictionary entry.
            /// </summary>
            public int Bytes { get { return Source.Length + Mix.Count * 40; } }
        }

        private static readonly Dictionary<string, Cover> Covers = new Dictionary<string, Cover>();
        private static readonly LinkedList<string> CoverOrder = new LinkedList<string>();
        private static readonly Dictionary<int, FrameLayers> IconFrames = new Dictionary<int, FrameLayers>();

        private sealed class Lru
        {
            private readonly int _max;
            private readonly Dictionary<string, Texture2D> _cache = new Dictionary<string, Texture2D>();
            private readonly LinkedList<string> _order = new LinkedList<string>();
            public Lru(int max) { _max = max; }
            public Texture2D Get(string key, Func<Texture2D> make)
            {
                Texture2D hit;
                // A null cached value counts as a miss and is painted again.
                if (_cache.TryGetValue(key, out hit) && hit != null)
                {
                    _order.Remove(key);
                    _order.AddLast(key);
                    return hit;
                }
                // Drops the stale order node so a key never appears twice in the order list.
                if (_cache.ContainsKey(key)) _order.Remove(key);
                hit = make();
                _cache[key] = hit;
                _order.AddLast(key);
                while (_order.Count > _max)
                {
                    string old = _order.First.Value;
                    _order.RemoveFirst();
                    Texture2D t;
                    // The cache owns its textures: evicted ones are destroyed, not just forgotten.
                    if (_cache.TryGetValue(old, out t) && t != null) UnityEngine.Object.Destroy(t);
                    _cache.Remove(old);
                }
                return hit;
            }
        }
    }
}
