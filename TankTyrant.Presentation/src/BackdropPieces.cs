using System;
using System.Collections.Generic;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Destructible backdrop: every sprite handed to <see cref="Add"/> gets a
    /// live, editable copy of its pixels. Explosions erase pixels from the
    /// copy and scorch the rim around the hole. Every piece that changed is
    /// uploaded with one SetPixels32+Apply in <see cref="Update"/>. A fragment
    /// whose support drops below a threshold lets go and tumbles down.
    /// </summary>
    public sealed class BackdropPieces
    {
        sealed class Piece
        {
            public SpriteRenderer Renderer;
            public Texture2D Texture;
            public Color32[] Pixels;
            public int W, H;
            public float Ppu;
            public Vector2 Pivot;
            public bool Dirty;
            public bool Falling;
            public bool Gone;
            public float FallT, Vy, Spin;
            public Vector3 StartPos;
            public Quaternion StartRot;
            /// <summary>
            /// The region's own ground-support fraction at spawn (-1 until it
            /// is measured) — see CollapseBelow for why it is relative
            /// instead of a global number.
            /// </summary>
            public float Support0 = -1f;
        }

        const float CollapseBelow = 0.3f; // of its own at-rest support

        readonly Func<Vector2, bool> _solid;
        readonly List<Piece> _pieces = new List<Piece>();

        public BackdropPieces(Func<Vector2, bool> solid) { _solid = solid; }

        /// <summary>Make the given sprite crumble: a readable copy of its pixels.</summary>
        public void Add(SpriteRenderer renderer)
        {
            var spr = renderer != null ? renderer.sprite : null;
            if (spr == null) return;
            var src = spr.texture;
            int w = src.width, h = src.height;

            // ReadPixels reads from whichever render texture is active, so the blit target must be
            // made active first. The previous one is restored afterwards, so other rendering still
            // draws where it expects to.
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
                                                RenderTextureReadWrite.sRGB);
            var prev = RenderTexture.active;
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            // This copy is built from the GPU blit rather than read from the source, so the source
            // texture never has to be CPU-readable. Only this copy is ever edited.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);

            var p = new Piece
            {
                Renderer = renderer, Texture = tex, Pixels = tex.GetPixels32(),
                W = w, H = h, Ppu = spr.pixelsPerUnit, Pivot = spr.pivot,
                StartPos = renderer.transform.position, StartRot = renderer.transform.rotation,
            };
            // The renderer now shows the editable copy. The pivot is converted to 0..1: a pivot of
            // (64, 0) on a 128-wide sprite becomes (0.5, 0). FullRect keeps the quad covering the
            // whole texture while its pixels change.
            renderer.sprite = Sprite.Create(tex, new Rect(0, 0, w, h),
                new Vector2(spr.pivot.x / w, spr.pivot.y / h), spr.pixelsPerUnit, 0, SpriteMeshType.FullRect);
            // At-rest support is measured once, right after the swap and before any blast. Every
            // later collapse test compares against this value.
            p.Support0 = Support(p);
            _pieces.Add(p);
        }

        Vector2 ToPixel(Piece p, Vector2 world)
        {
            // Pixel coords in the texture: x right, y up, origin bottom-left.
            Vector3 local = p.Renderer.transform.InverseTransformPoint(world);
            // Local units times pixels-per-unit, then offset by the pivot. For example, local
            // (0.5, 0.2) at 100 ppu with pivot (64, 0) gives pixel (114, 20).
            var px = new Vector2(local.x * p.Ppu, local.y * p.Ppu) + p.Pivot;
            return px;
        }

        Vector2 ToWorld(Piece p, float x, float y)
        {
            return (Vector2)p.Renderer.transform.TransformPoint(
                new Vector3((x - p.Pivot.x) / p.Ppu, (y - p.Pivot.y) / p.Ppu, 0f));
        }

        /// <summary>
        /// Punch a round hole in every intact backdrop piece the blast
        /// reaches. The edge fades out and a scorched rim lies just outside
        /// it. A fragment whose ground support has fallen below 30% of its
        /// own at-rest level comes off and tumbles; one nearly fully gone
        /// disappears outright.
        /// </summary>
        public void Blast(Vector2 world, float radius)
        {
            foreach (var p in _pieces)
            {
                if (p.Gone || p.Falling) continue;

                var c = ToPixel(p, world);
                // Only the x scale is used. The floor stops a division by zero on a collapsed
                // transform.
                float scale = Mathf.Max(0.0001f, p.Renderer.transform.lossyScale.x);
                // The blast radius is converted from world units to texture pixels. For example,
                // radius 1 at scale 2 and 100 ppu gives r = 50 and rim = 67.5.
                float r = radius / scale * p.Ppu;
                float rim = r * 1.35f;
                // The box is clamped to the texture. A blast wholly off the piece leaves x0 > x1
                // or y0 > y1, and the loops do nothing.
                int x0 = Mathf.Max(0, (int)(c.x - rim)), x1 = Mathf.Min(p.W - 1, (int)(c.x + rim));
                int y0 = Mathf.Max(0, (int)(c.y - rim)), y1 = Mathf.Min(p.H - 1, (int)(c.y + rim));
                bool erased = false;

                for (int y = y0; y <= y1; y++)
                {
                    float dy = y + 0.5f - c.y;
                    for (int x = x0; x <= x1; x++)
                    {
                        int i = y * p.W + x;
                        var px = p.Pixels[i];
                        // Pixels that are already transparent are neither scorched nor counted as
                        // erased again.
                        if (px.a == 0) continue;
                        float dx = x + 0.5f - c.x;
                        float d = Mathf.Sqrt(dx * dx + dy * dy);
                        // Inside r - 1 the pixel is cleared. Between r - 1 and r, alpha is scaled
                        // by 0..1, which gives the soft edge.
                        if (d < r - 1f)
                        {
                            px.a = 0;
                            erased = true;
                        }
                        else if (d < r)
                        {
                            // One-pixel soft edge.
                            px.a = (byte)(px.a * (d - (r - 1f)));
                            erased = true;
                        }
                        else if (d < rim)
                        {
                            // Scorch: darken towards soot, strongest at the hole.
                            float s = 1f - (d - r) / (rim - r);
                            // The falloff is squared and capped at 0.7. The pixel at the hole edge
                            // is blended 70% towards soot, and the outer rim edge stays untouched.
                            s *= s * 0.7f;
                            px.r = (byte)(px.r * (1f - s) + 30f * s);
                            px.g = (byte)(px.g * (1f - s) + 26f * s);
                            px.b = (byte)(px.b * (1f - s) + 24f * s);
                        }
                        else continue;
                        p.Pixels[i] = px;
                    }
                }

                // The piece is marked dirty whenever the box is non-empty, even if no pixel
                // actually changed.
                if (x0 <= x1 && y0 <= y1) p.Dirty = true;

                // Falling is tested before vanishing. A piece whose at-rest support was 0 (or
                // never measured) can never fall, only vanish.
                if (p.Support0 > 0f && Support(p) < p.Support0 * CollapseBelow)
                {
                    p.Falling = true; p.FallT = 0; p.Vy = 0;
                    // Total tilt in degrees reached during the fall; its sign picks the direction.
                    p.Spin = UnityEngine.Random.Range(-28f, 28f);
                }
                else if (erased && Remaining(p) < 0.04f)
                {
                    p.Gone = true;
                }
            }
        }

        /// <summary>How much of this fragment still has solid ground under it (0..1).</summary>
        float Support(Piece p)
        {
            // About 48 columns are sampled across the width. For example, W = 480 gives step 10.
            int step = Mathf.Max(1, p.W / 48), solid = 0, total = 0;
            for (int x = 0; x < p.W; x += step)
            {
                int top = -1;
                for (int y = 0; y < p.H; y++)
                    if (p.Pixels[y * p.W + x].a > 110) { top = y; break; }
                if (top < 0) continue; // empty column — not part of the shape
                total++;
                // This point and probes 2 and 6 world units below it are tested. A surface
                // slightly above the ground still counts as supported.
                var w = ToWorld(p, x + 0.5f, top);
                // Solid here or in the couple of points just below the surface.
                if (_solid(w) || _solid(w + Vector2.down * 2f) || _solid(w + Vector2.down * 6f)) solid++;
            }
            // A piece with no opaque column reports no support.
            return total > 0 ? (float)solid / total : 0f;
        }

        static float Remaining(Piece p)
        {
            int a = 0, n = 0;
            // Every 7th pixel is sampled to estimate the opaque share. Below 0.04, the piece is
            // treated as gone.
            for (int i = 0; i < p.Pixels.Length; i += 7) { n++; if (p.Pixels[i].a > 110) a++; }
            return n > 0 ? (float)a / n : 0f;
        }

        public void Update(float dt)
        {
            foreach (var p in _pieces)
            {
                // The pending pixel edits are uploaded before the Gone check, so the last blast is
                // still applied even to a piece about to be hidden.
                if (p.Dirty) { p.Texture.SetPixels32(p.Pixels); p.Texture.Apply(); p.Dirty = false; }
                if (p.Gone && !p.Falling) { p.Renderer.enabled = false; continue; }
                if (!p.Falling) continue;

                p.FallT += dt;
                // Gravity is 16 world units per second squared, starting from rest.
                p.Vy += 16f * dt;
                var t = p.Renderer.transform;
                t.position += Vector3.down * p.Vy * dt;
                // The spin ramps in over the first 1.25 s, then holds at Spin degrees.
                t.rotation = p.StartRot * Quaternion.Euler(0f, 0f, p.Spin * Mathf.Min(1f, p.FallT * 0.8f));
                var c = p.Renderer.color;
                // The piece stays fully opaque until 0.4 s, then fades to zero at 1.4 s. It is
                // disabled at 1.5 s.
                c.a = Mathf.Clamp01(1.4f - p.FallT);
                p.Renderer.color = c;
                if (p.FallT > 1.5f) { p.Gone = true; p.Falling = false; p.Renderer.enabled = false; }
            }
        }

        public void Dispose()
        {
            // Only the texture copies made in Add are destroyed here.
            foreach (var p in _pieces)
                if (p.Texture != null) Texture2D.Destroy(p.Texture);
            _pieces.Clear();
        }
    }
}
