using System.Linq;
using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>Draws avatars and item icons. Everything is laid out in the 800x1120 catalog canvas.</summary>
    public static class ChibiPainter
    {
        public static readonly Rect Head = new Rect(120, 110, 560, 520);
        public static readonly Rect Face = new Rect(170, 280, 460, 360);

        /// <summary>Fits the canvas in <paramref name="area"/>, bottom kept so feet line up with the ground.
        /// <paramref name="idle"/> breathes the avatar and blinks it.</summary>
        public static void Draw(Rect area, AvatarLook look, bool side = false, bool idle = false)
        {
            if (Event.current.type != EventType.Repaint || look == null) return;
            var scale = Mathf.Min(area.width / ChibiCatalog.CanvasWidth, area.height / ChibiCatalog.CanvasHeight);
            var origin = new Vector2(area.center.x - ChibiCatalog.CanvasWidth * scale / 2,
                                     area.yMax - ChibiCatalog.CanvasHeight * scale);
            var breathe = 0f;
            // Edges at or above y 760 rise by the full breath, the bottom edge not at all,
            // linearly in between: at breath 7, y 940 rises 3.5.
            float Lift(float cy) => cy >= ChibiCatalog.CanvasHeight ? 0
                : cy <= 760 ? breathe : breathe * (ChibiCatalog.CanvasHeight - cy) / (ChibiCatalog.CanvasHeight - 760);
            var lid = 1f;
            if (idle)
            {
                var t = Time.unscaledTime;
                // Breath swings between 0 and 7 canvas units, about once every 3 seconds.
                breathe = (0.5f + 0.5f * Mathf.Sin(t * 2.1f)) * 7f;
                var blink = Mathf.Repeat(t + 1.3f, 3.7f);
                // Every 3.7 seconds the lid closes to 0.1 and reopens over 0.14 seconds, shut at
                // 0.07.
                lid = blink < 0.14f ? Mathf.Lerp(1f, 0.1f, 1f - Mathf.Abs(blink / 0.07f - 1f)) : 1f;
            }
            var previous = GUI.color;
            // The banner goes between the first layer and the rest; cleared once drawn so it is
            // drawn only once.
            var bannered = BlackTyrantStorm.WearsBanner(look);
            foreach (var (part, color) in ChibiCatalog.Layers(look, side))
            {
                if (bannered && part.layerIndex > 0)   // every layer above the first goes in front of the banner
                {
                    bannered = false;
                    // Drawn before the first part above layer 0; if the look has no such part the
                    // banner is not drawn by this loop.
                    BlackTyrantStorm.DrawMenu(origin, scale, side);
                }
                var tex = ChibiCatalog.Texture(part.file);
                if (tex == null) continue;
                GUI.color = color;
                float top = part.y;
                float height = part.h;
                if (idle)
                {
                    // Moving top and bottom separately stretches the part, so lower parts squash
                    // while the upper body rises as one.
                    var brow = top - Lift(top);   // each edge rises by its own share of the breath
                    var chin = top + height - Lift(top + height);
                    top = brow;
                    height = chin - brow;
                    if (part.layer == "ogen" && lid < 1f)   // the eyes close towards the lid line
                    {
                        var cerca = top + height * 0.55f;   // the lid line
                        // Top and height both scale by lid, so the line at 55% of the eye stays
                        // still while the eye closes onto it.
                        top = cerca - (cerca - top) * lid;
                        height *= lid;
                    }
                }
                GUI.DrawTexture(new Rect(origin.x + part.x * scale, origin.y + top * scale,
                                         part.w * scale, height * scale),
                    tex, ScaleMode.StretchToFill, true);
            }
            // GUI.color is shared IMGUI state; restoring it keeps the tint out of whatever is
            // drawn next.
            GUI.color = previous;
            if (BlackTyrantStorm.WearsBanner(look))   // the bolts go over everything
                BlackTyrantStorm.DrawBolts(origin, scale, side);
        }

        /// <summary>Draws the <paramref name="canvas"/> part of the avatar, fitted and centred in
        /// <paramref name="area"/>.</summary>
        public static void DrawZoomed(Rect area, AvatarLook look, Rect canvas)
        {
            if (Event.current.type != EventType.Repaint || look == null) return;
            var scale = Mathf.Min(area.width / canvas.width, area.height / canvas.height);
            // Origin is inside the group, so the chosen canvas rectangle centres in the area;
            // parts outside it are clipped by the group.
            var origin = new Vector2(area.width / 2 - (canvas.x + canvas.width / 2) * scale,
                                     area.height / 2 - (canvas.y + canvas.height / 2) * scale);
            var previous = GUI.color;
            GUI.BeginGroup(area);
            // Always the front view, without breathing, blinking or banner.
            foreach (var (part, color) in ChibiCatalog.Layers(look))
            {
                var tex = ChibiCatalog.Texture(part.file);
                if (tex == null) continue;
                GUI.color = color;
                GUI.DrawTexture(new Rect(origin.x + part.x * scale, origin.y + part.y * scale,
                                         part.w * scale, part.h * scale), tex, ScaleMode.StretchToFill, true);
            }
            GUI.EndGroup();
            GUI.color = previous;
        }

        /// <summary>A frame around an item's art, at least 150 units tall, with a margin; a fixed box near the
        /// feet for an item without parts.</summary>
        public static Rect OnFeet(ChibiCatalog.Item item)
        {
            float l = float.MaxValue, t = float.MaxValue, r = float.MinValue, b = float.MinValue;
            foreach (var q in item.parts)
            {
                l = Mathf.Min(l, q.x); t = Mathf.Min(t, q.y);
                r = Mathf.Max(r, q.x + q.w); b = Mathf.Max(b, q.y + q.h);
            }
            // No parts leaves r below l, so the fixed feet box is used.
            if (r < l) return new Rect(260, 880, 280, 200);
            // At least 150 units tall, plus a margin.
            t = Mathf.Min(t, b - 150) - 16;
            b += 10;
            return Rect.MinMaxRect(l - 20, t, r + 20, b);
        }

        /// <summary>The canvas rectangle an item is drawn from: its own bounding box, optionally joined with
        /// another rectangle, padded out to at least <paramref name="min"/> plus a 16-unit margin.</summary>
        public static Rect Around(ChibiCatalog.Item item, float min, Rect? @with = null)
        {
            float left = float.MaxValue, top = float.MaxValue, right = float.MinValue, bottom = float.MinValue;
            foreach (var p in item.parts)
            {
                left = Mathf.Min(left, p.x); top = Mathf.Min(top, p.y);
                right = Mathf.Max(right, p.x + p.w); bottom = Mathf.Max(bottom, p.y + p.h);
            }
            // With no parts the bounds are never set, so right stays below left.
            if (right < left) return @with ?? Face;   // no art yet: still frame something
            var r = Rect.MinMaxRect(left, top, right, bottom);
            if (@with is Rect w)
                r = Rect.MinMaxRect(Mathf.Min(r.xMin, w.xMin), Mathf.Min(r.yMin, w.yMin),
                                    Mathf.Max(r.xMax, w.xMax), Mathf.Max(r.yMax, w.yMax));
            // Each side is padded half the shortfall plus 16: a 100-wide box with min 200 gets 66
            // per side, 332 wide.
            var padX = Mathf.Max(0, min - r.width) / 2 + 16;
            var padY = Mathf.Max(0, min - r.height) / 2 + 16;
            return Rect.MinMaxRect(r.xMin - padX, r.yMin - padY, r.xMax + padX, r.yMax + padY);
        }

        public static Rect Fit(Rect area, Rect canvas)
        {
            var scale = Mathf.Min(area.width / canvas.width, area.height / canvas.height);
            var w = canvas.width * scale;
            var h = canvas.height * scale;
            return new Rect(area.center.x - w / 2, area.center.y - h / 2, w, h);
        }

        /// <summary>An item on its own in <paramref name="r"/>: its parts fitted to the cell in the given colour.
        /// Untinted items other than charms show their icon image, unless <paramref name="whole"/> asks for the parts.</summary>
        public static void Icon(Rect r, ChibiCatalog.Item item, int color, bool whole = false)
        {
            if (item == null || Event.current.type != EventType.Repaint) return;
            // Untinted items other than charms show their icon image instead, unless whole is
            // asked.
            var fromParts = item.tintable || item.slot == "charm" || whole;
            if (item.parts == null || item.parts.Count == 0 || !fromParts)
            {
                Icon(r, item);
                return;
            }
            float left = float.MaxValue, top = float.MaxValue, right = float.MinValue, bottom = float.MinValue;
            foreach (var q in item.parts)
            {
                left = Mathf.Min(left, q.x); top = Mathf.Min(top, q.y);
                right = Mathf.Max(right, q.x + q.w); bottom = Mathf.Max(bottom, q.y + q.h);
            }
            // A focus box with positive width overrides the bounds outright; its height is not
            // checked.
            if (item.focus != null && item.focus.w > 0)
            {
                left = item.focus.x; top = item.focus.y;
                right = item.focus.x + item.focus.w; bottom = item.focus.y + item.focus.h;
            }
            else if (right - left > 3f * (bottom - top) && (!whole || item.slot == "oren" || item.slot == "pols"))
                right = left + (bottom - top) * 1.8f;   // a long strip shows only its start
            // Extents are floored at 1 so a zero-size box does not divide by zero.
            var scale = Mathf.Min(r.width / Mathf.Max(1f, right - left), r.height / Mathf.Max(1f, bottom - top));
            var offsetX = r.width / 2 - (right - left) * scale / 2 - left * scale;
            var offsetY = r.height / 2 - (bottom - top) * scale / 2 - top * scale;
            var tint = ChibiCatalog.Tint(item, color);
            var previous = GUI.color;
            GUI.BeginGroup(r);
            // Same back-to-front rank as ChibiCatalog.Layers; the two must stay in step.
            foreach (var part in item.parts.OrderBy(p => p.layerIndex * 3 + (p.kind == "under" ? 0 : p.kind == "base" ? 1 : 2)))
            {
                var tex = ChibiCatalog.Texture(part.file);
                if (tex == null) continue;
                // Untinted items draw white even if a part would take the tint.
                GUI.color = item.tintable && ChibiCatalog.TintsPart(item, part) ? tint : Color.white;
                GUI.DrawTexture(new Rect(offsetX + part.x * scale, offsetY + part.y * scale,
                                         part.w * scale, part.h * scale), tex, ScaleMode.StretchToFill, true);
            }
            GUI.EndGroup();
            GUI.color = previous;
        }

        /// <summary>The item's own icon image, fitted in <paramref name="r"/>.</summary>
        public static void Icon(Rect r, ChibiCatalog.Item item)
        {
            if (item == null) return;
            var tex = ChibiCatalog.Texture(item.icon);
            if (tex != null && Event.current.type == EventType.Repaint)
                GUI.DrawTexture(r, tex, ScaleMode.ScaleToFit, true);
        }
    }
}
