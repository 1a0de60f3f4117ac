/*
 * Draws the premium-currency purchase popup and the ranks screen as immediate-mode GUI that is
 * rebuilt on every draw call. The popup lays out one card per pack. A click runs TryBuy, then
 * StartCheckout, then the server checkout callback. PollPurchase, called from each draw, watches
 * for a refusal, a rise in wallet units, or a fifteen-minute timeout. The fields _buyWaitingSince
 * (negative means idle), _buyStartUnits, _buyPollAt, _buyMessage and _tyriumNoteAt carry that
 * state between draws and callbacks. The ranks screen draws three mode columns plus a clan column,
 * each with a ten-row ladder laid out by DrawRankRowText.
 */
using System;
using System.Linq;
using UnityEngine;
using TankTyrant.Pad;
using TankTyrant.Meta;

namespace TankTyrant.Presentation.Game {
    public sealed partial class MetaScreens {
        // ---------- Tyrium wallet (buy window) ----------
        public void DrawTyriumPopup(float w, float h) {
            // Returning here also skips PollPurchase further down, so a pending purchase is only
            // polled while the popup is open and drawn.
            if (!TyriumPopupOpen) return;
            // The layer lives until the method returns, including the early return taken by the
            // close button.
            using var l = UiNav.Layer();
            float now = Time.unscaledTime;
            NeonGui.Fill(new Rect(0, 0, w, h), new Color(0.03f, 0.02f, 0.05f, 0.75f));
            // The 900x460 panel is centred on the screen.
            var r = new Rect(w / 2 - 450, h / 2 - 230, 900, 460);
            // Five expanding rectangles, outermost first, each d*6 px wider per side at very low
            // alpha; the overlaps build a glow that is densest next to the panel (d=5 reaches 30
            // px out).
            for (int d = 5; d >= 1; d--)
                NeonGui.Fill(new Rect(r.x - d * 6, r.y - d * 6, r.width + d * 12, r.height + d * 12),
                    new Color(TyriumPurple.r, TyriumPurple.g, TyriumPurple.b, 0.025f));
            UiKit.Draw(r, "panel");
            UiKit.Edge(r, new Color(TyriumPurple.r, TyriumPurple.g, TyriumPurple.b, 0.55f), false, true);
            // Floating crystals beside the title
            Crystal(new Vector2(r.center.x - 92, r.y + 36), 13, now);
            // The second crystal is phase-shifted by 1.3 s so the two do not bob in step.
            Crystal(new Vector2(r.center.x + 92, r.y + 36), 13, now + 1.3f);
            UiKit.Text(new Rect(r.x, r.y + 14, r.width, 44), "TYRIUM", 38, TextAnchor.MiddleCenter, TyriumPurple, 2);
            // Closing returns at once, so the rest of this frame's drawing and the purchase poll
            // are skipped.
            if (UiKit.Button(new Rect(r.xMax - 54, r.y + 12, 40, 36), "×")) { TyriumPopupOpen = false; return; }
            TextFit.Label(new Rect(r.x + 30, r.y + 60, r.width - 60, 40),
                T("tyrium.about"), new GUIStyle(NeonGui.Small) {
                    wordWrap = true, fontSize = 14, alignment = TextAnchor.UpperCenter });
            var packs = Tyrium.Packs;
            // Cards share the inner width minus 16 px gaps; with 4 packs: (900 - 60 - 48) / 4 =
            // 198 px each.
            float colW = (r.width - 60 - 16 * (packs.Length - 1)) / packs.Length;
            float py = r.y + 112;
            for (int i = 0; i < packs.Length; i++) {
                var p = packs[i];
                var box = new Rect(r.x + 30 + i * (colW + 16), py, colW, 244);
                bool hov = UiNav.Hover(box);
                // Every later position is derived from box, so lifting it by 4 px raises the whole
                // hovered card.
                if (hov) box.y -= 4;
                bool supporter = p.Supporter;
                // && binds tighter than ||. Every supporter pack is "best". The last pack is also
                // "best" when it is not a supporter pack.
                bool best = supporter || !packs[packs.Length - 1].Supporter && i == packs.Length - 1;
                // When the second-to-last pack is also "best", the gold pill and the best or
                // supporter label win over the popular one.
                bool popular = i == packs.Length - 2;
                var accent = best ? UiKit.Gold : TyriumPurple;
                UiKit.Draw(box, "card", new Color(0.72f, 0.58f, 1f));
                // Purple light from the top edge.
                if (Event.current.type == EventType.Repaint) {
                    var old = GUI.color;
                    GUI.color = new Color(TyriumPurple.r, TyriumPurple.g, TyriumPurple.b,
                        (hov ? 0.22f : 0.14f) * old.a);
                    GUI.DrawTexture(new Rect(box.x + 5, box.y + 3, box.width - 10, box.height * 0.5f),
                        UiKit.FadeDown);
                    GUI.color = old;
                }
                UiKit.Edge(box, new Color(accent.r, accent.g, accent.b, hov ? 1f : 0.75f), best || hov, false);
                if (best || popular) {
                    // Supporter labels get a wider pill, but the pill never exceeds the card width
                    // minus 8 px.
                    float pw = Mathf.Min(box.width - 8, supporter ? 150 : 124);
                    var pill = new Rect(box.center.x - pw / 2, box.y - 12, pw, 24);
                    UiKit.Draw(pill, best ? "pill_gold" : "pill_violet");
                    UiKit.Text(pill, T(supporter ? "tyrium.supporter" : best ? "tyrium.best_value" : "tyrium.popular"),
                        14, TextAnchor.MiddleCenter, best ? UiKit.Outline : Color.white, 0, UiKit.Heading);
                }
                // More crystals as you buy more - the tiers grow visibly.
                var cc = new Vector2(box.center.x, box.y + 58);
                // Pack i gets i+1 crystals. The centre index is i/2. Crystals are ordered by
                // distance from the centre, farthest first, so the middle one is drawn last and on
                // top. For i=2 the distances are 1, 0, 1, and the stable sort gives the order 0,
                // 2, 1.
                foreach (int k in Enumerable.Range(0, i + 1).OrderByDescending(
                             n => Mathf.Abs(n - (i + 1 - 1) / 2f))) {
                    // Offsets are 17 px apart around the centre; for i=2 they are -17, 0 and +17.
                    float off = (k - (i + 1 - 1) / 2f) * 17;
                    // Size shrinks toward the edges and grows with tier. For i=2, the outer
                    // crystals are 22 - 3.74 + 3 ≈ 21.3 and the centre one is 25.
                    float ss = 22 - Mathf.Abs(off) * 0.22f + i * 1.5f;
                    // Outer crystals sit lower by 0.45 px per px of offset and tilt 0.9° per px.
                    // Each crystal gets its own time phase.
                    Crystal(new Vector2(cc.x + off, cc.y + Mathf.Abs(off) * 0.45f),
                            ss, now + k * 0.7f + i, off * 0.9f);
                }
                // Amount + price
                UiKit.Text(new Rect(box.x, box.y + 86, box.width, 44), p.Amount.ToString("N0"),
                    40, TextAnchor.MiddleCenter, Color.white, 2);
                TextFit.Label(new Rect(box.x, box.y + 132, box.width, 20),
                    T("tyrium.unit"), new GUIStyle(NeonGui.Small) { alignment = TextAnchor.MiddleCenter });
                // A null wallet makes ?. yield null, and null == true is false, so a missing
                // wallet shows the disabled variant.
                if (!MobileStore && GameServer.Wallet?.purchases == true) {
                    // Cents are shown as currency with the current culture's decimal separator;
                    // 499 becomes "€ 4.99".
                    if (UiKit.Button(new Rect(box.x + 14, box.yMax - 50, box.width - 28, 38),
                                     $"€ {p.EuroCents / 100f:0.00}", UiKit.Kind.Primary, null, 20))
                        TryBuy(i);
                } else {
                    // Not on sale yet - show the price, disable the button (never silently)
                    UiKit.Text(new Rect(box.x, box.y + 156, box.width, 22), $"€ {p.EuroCents / 100f:0.00}",
                        16, TextAnchor.MiddleCenter, UiKit.Gold, 0, UiKit.Body);
                    // GUI.enabled is saved and restored so the disabled state does not leak into
                    // later controls.
                    bool pe = GUI.enabled; GUI.enabled = false;
                    UiKit.Button(new Rect(box.x + 14, box.yMax - 50, box.width - 28, 38),
                                 T("tyrium.coming_soon"), UiKit.Kind.Plate, null, 16);
                    GUI.enabled = pe;
                }
            }
            // The notes start 14 px below the 244 px cards.
            float ny = py + 244 + 14;
            UiKit.Text(new Rect(r.x + 30, ny, r.width - 60, 22), T("tyrium.no_refund"),
                14, TextAnchor.MiddleCenter, new Color(1f, 0.7f, 0.28f), 0, UiKit.Body);
            // Flash strength after TryBuy sets _tyriumNoteAt: 1 for the first 0.5 s, then a linear
            // fade to 0 at 1.5 s. It tints the status text toward white.
            float ntt = Mathf.Clamp01(1.5f - (now - _tyriumNoteAt));
            bool willTry = !MobileStore && GameServer.Wallet?.purchases == true;
            // Priority order: explicit message, then the mobile-store note, then the waiting text,
            // then the ready text, then the not-yet-on-sale text.
            string status = _buyMessage ?? (MobileStore ? T("tyrium.coming_store", StoreName)
                : _buyWaitingSince >= 0 ? T("tyrium.paying_steam") : willTry ? T("tyrium.secure_steam") : T("tyrium.coming"));
            UiKit.Text(new Rect(r.x + 30, ny + 24, r.width - 60, 20), status,
                13, TextAnchor.MiddleCenter,
                Color.Lerp(_buyMessage != null || _buyWaitingSince >= 0 ? UiKit.Gold : UiKit.Muted,
                           Color.white, ntt), 0, UiKit.Body);
            UiKit.Text(new Rect(r.x + 30, ny + 50, r.width - 60, 20), T("tyrium.platform_only"),
                13, TextAnchor.MiddleCenter, new Color(0.85f, 0.8f, 1f), 0, UiKit.Body);
            // Polling hangs off drawing. The network side is rate-limited inside by _buyPollAt, so
            // frequent draws do not flood the server.
            PollPurchase();
            // The dev-only button adds ClanRenameTyrium units directly to the profile and marks it
            // changed.
            if (GameSettings.DevMode &&
                NavGui.Button(new Rect(r.xMax - 170, r.yMax - 44, 150, 30), T("tyrium.test"),
                    NeonGui.Button)) { _profile.Tyrium += ClanRenameTyrium; Changed(); }
        }
        /// <summary>
        /// True only for the Android and iOS players.
        /// </summary>
        static bool MobileStore => Application.platform == RuntimePlatform.Android ||
            Application.platform == RuntimePlatform.IPhonePlayer;
        /// <summary>
        /// Any other platform reads "Google Play". The name is only shown when MobileStore is true,
        /// which means Android or iOS.
        /// </summary>
        static string StoreName => Application.platform == RuntimePlatform.IPhonePlayer
            ? "App Store" : "Google Play";

        /// <summary>
        /// Opening or closing from outside always ends any pending wait, so PollPurchase stops. A
        /// non-null error code becomes the status message.
        /// </summary>
        internal void ShotsTyriumWindow(bool open, string error) {
            _buyWaitingSince = -1f;
            _buyMessage = error == null ? null : BuyErrorText(error);
            TyriumPopupOpen = open;
        }

        /// Steam checkout for one pack. The server only starts accepting a
        /// transaction while a real Steam client is connected - otherwise the
        /// player gets the honest "Steam is required" note up front.
        void TryBuy(int pack) {
            // A second click during a pending payment does nothing.
            if (_buyWaitingSince >= 0) return;              // a payment is already waiting
            var info = GameServer.Wallet;
            // Without the Steam client the player gets an explicit message plus the status flash.
            if (!TankTyrant.Presentation.Platform.SteamService.Available) {
                _buyMessage = T("tyrium.steam_only");
                _tyriumNoteAt = Time.unscaledTime;
                return;
            }
            // Matches both a null wallet and purchases false. Only the flash fires, because the
            // status line already shows the not-on-sale text.
            if (info is not { purchases: true }) {
                _tyriumNoteAt = Time.unscaledTime; return;   // not on sale yet
            }
            StartCheckout(pack);
        }

        /// <summary>
        /// Codes listed in BuyErrors map to their own "tyrium.error.&lt;code&gt;" key. Any other
        /// code falls back to "tyrium.error.error".
        /// </summary>
        string BuyErrorText(string error) => T(
            "tyrium.error." + (System.Array.IndexOf(BuyErrors, error) >= 0 ? error : "error"));

        /// A started checkout shows the wait overlay until the wallet changes
        /// (see PollPurchase) or fifteen minutes pass without anything arriving.
        void StartCheckout(int pack) {
            // A stale refusal is cleared first, so one left over from an earlier attempt cannot
            // cancel this new wait.
            _buyMessage = null;
            GameServer.PurchaseRefused = null;
            // On error the message is shown and no wait starts. On success the current units
            // become the baseline, the wait starts, and the first poll is due 4 s later.
            GameServer.SteamCheckout(_profile, pack, error => {
                if (error != null) {
                    _buyMessage = BuyErrorText(error);
                    return;
                }
                _buyStartUnits = Tyrium.Units(_profile);
                _buyWaitingSince = Time.unscaledTime;
                _buyPollAt = Time.unscaledTime + 4f;
            });
        }

        /// Polls the wallet while a transaction is in flight - the payment
        /// lands through the purchase listener, so this is what notices it.
        void PollPurchase() {
            // Refusals are checked on every call, without the 4 s rate limit, so they end the wait
            // immediately.
            if (_buyWaitingSince >= 0) {
                string refusal = GameServer.PurchaseRefused;
                if (refusal != null) {
                    GameServer.PurchaseRefused = null;
                    _buyWaitingSince = -1f;
                    _buyMessage = BuyErrorText(refusal);
                    return;
                }
            }
            if (_buyWaitingSince < 0 || Time.unscaledTime < _buyPollAt) return;
            // 900 s is fifteen minutes since checkout success; after that the wait ends with a
            // "not seen" note.
            if (Time.unscaledTime - _buyWaitingSince > 900) {
                _buyWaitingSince = -1f;
                _buyMessage = T("tyrium.not_seen");
                return;
            }
            // The next poll is scheduled before the request goes out. Polls therefore keep a 4 s
            // cadence even while earlier replies are still outstanding.
            _buyPollAt = Time.unscaledTime + 4f;
            GameServer.RefreshWallet(_profile, units => {
                // A reply is ignored if units did not rise or the wait already ended (refusal,
                // timeout, window reset or an earlier reply). With a baseline of 100 and a reply
                // of 600, the message reports 500.
                if (units <= _buyStartUnits || _buyWaitingSince < 0) return;
                _buyWaitingSince = -1f;
                _buyMessage = T("tyrium.arrived",
                                Tyrium.Format(units - _buyStartUnits));
                GameAudio.Play("charm_rinkel", 0.9f);
                Changed();
            });
        }

        // Floating, glittering crystals (UV diamonds rendered once)
        static void Crystal(Vector2 center, float size, float time, float tilt = 0) {
            // Only Repaint draws. The texture is also created lazily on first paint.
            if (Event.current.type != EventType.Repaint) return;
            // The 96x140 texture is built once and cached in a static field for every crystal.
            if (_crystal is null) _crystal = MakeCrystal(96, 140);
            // Bobs ±2 px vertically with the time phase.
            center.y += Mathf.Sin(time * 2.2f) * 2;
            // Keeps the texture's 96:140 aspect; size 13 gives about 13.7 x 19.9 px.
            float w = size * 1.05f, h = w * 140f / 96f;
            var old = GUI.matrix;
            // Rotation pivots on the crystal centre (move to origin, rotate, move back). It is
            // composed with the existing matrix so outer transforms still apply, and restored
            // below.
            GUI.matrix = old * Matrix4x4.Translate(center) *
                         Matrix4x4.Rotate(Quaternion.Euler(0, 0, tilt)) * Matrix4x4.Translate(-center);
            var c = GUI.color;
            // occasional glint flash
            float glint = Mathf.Clamp01(Mathf.Sin(time * 1.3f) * 3 - 2);
            // Colour components above 1 brighten the texture during the glint.
            GUI.color = Color.Lerp(Color.white, new Color(1.4f, 1.4f, 1.4f), glint);
            GUI.DrawTexture(new Rect(center.x - w / 2, center.y - h / 2, w, h), _crystal, ScaleMode.StretchToFill, true);
            GUI.color = c;
            GUI.matrix = old;
        }
        static Texture2D MakeCrystal(int w, int h) {
            // No mipmaps; clamped wrapping keeps the transparent border from bleeding across
            // edges.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) {
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            // Hexagon outline in UV space with y running downward: the point is at the top (0.02),
            // the bottom tip at 0.98.
            var p = new[] { new Vector2(0.5f, 0.02f), new Vector2(0.95f, 0.30f), new Vector2(0.92f, 0.82f),
                            new Vector2(0.50f, 0.98f), new Vector2(0.08f, 0.82f), new Vector2(0.05f, 0.30f) };
            var vio = new Color(0.66f, 0.50f, 1f);
            var dark = new Color(0.20f, 0.10f, 0.34f);
            // Rows are computed with y downward and written at h-1-y, because Texture2D row 0 is
            // the bottom.
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) {
                var uv = new Vector2((x + 0.5f) / w, (y + 0.5f) / h);
                float gy = uv.y;
                bool inside = true;
                float edge = float.MaxValue;
                for (int i = 0; i < p.Length; i++) {
                    var a = p[i]; var b = p[(i + 1) % p.Length]; var e = b - a;
                    // A pixel counts as inside only if the cross product with every one of the six
                    // edges is non-negative.
                    if (e.x * (uv.y - a.y) - e.y * (uv.x - a.x) < 0) inside = false; // polygon is CCW here
                    // Projects the pixel onto the edge segment, clamped to its ends. The distance
                    // is measured in pixels so the outline width does not depend on aspect.
                    float t01 = Mathf.Clamp01(Vector2.Dot(uv - a, e) / e.sqrMagnitude);
                    float d = Vector2.Distance(new Vector2(uv.x * w, uv.y * h),
                                               new Vector2((a.x + e.x * t01) * w, (a.y + e.y * t01) * h));
                    edge = Mathf.Min(edge, d);
                }
                // Pixels outside the shape get a dark halo with alpha 1.2 - distance. At 0.5 px
                // the alpha is 0.7; beyond 1.2 px the pixel is fully transparent.
                if (!inside) { t.SetPixel(x, h - 1 - y, new Color(dark.r, dark.g, dark.b, Mathf.Clamp01(1.2f - edge))); continue; }
                // The flat top reaches down to 0.44 at the centre and 0.30 at uv.x 0.05 or 0.95.
                float table = 0.30f + 0.14f * (1 - Mathf.Abs(uv.x - 0.5f) / 0.45f); // table height from center
                Color col;
                if (gy < table) // the flat top
                    col = uv.x < 0.5f ? new Color(0.90f, 0.84f, 1f) : new Color(0.78f, 0.66f, 1f);
                else if (uv.x < 0.32f) col = vio * 0.78f;                            // left facet
                else if (uv.x > 0.68f) col = vio * 0.9f;                             // right facet
                else col = Color.Lerp(vio, Color.white, 0.18f);                      // center sliver
                // Darkening starts at gy 0.5. At the bottom tip (gy ≈ 0.98) the blend factor is
                // about 0.77.
                col = Color.Lerp(col, col * 0.75f, Mathf.Clamp01((gy - 0.5f) * 1.6f)); // lower facets darker
                // A narrow vertical highlight near uv.x 0.42, running from just below the top
                // facet to gy 0.75.
                if (gy > table + 0.04f && gy < 0.75f && Mathf.Abs(uv.x - 0.42f) < 0.025f)
                    col = Color.Lerp(col, Color.white, 0.6f);                        // glare line
                // Pixels within 0.8 px of the facet boundaries are darkened into lines.
                if (Mathf.Abs(uv.x - 0.32f) * w < 0.8f || Mathf.Abs(uv.x - 0.68f) * w < 0.8f ||
                    Mathf.Abs(gy - table) * h < 0.8f) col = Color.Lerp(col, dark, 0.35f); // facet lines
                // Within 1.2 px of the outline the pixel is fully dark; between 1.2 and 2.2 px it
                // blends back to the facet colour.
                if (edge < 2.2f) col = Color.Lerp(dark, col, Mathf.Clamp01(edge - 1.2f));
                // Multiplying a Color by a float also scales alpha, so alpha is forced back to
                // opaque.
                col.a = 1;
                t.SetPixel(x, h - 1 - y, col);
            }
            // Apply uploads the SetPixel changes to the GPU; without it the texture would not show
            // them.
            t.Apply();
            return t;
        }

        // ---------- Ranks ----------
        public void DrawRanks(float w, float h) {
            UiMenuArt.Backdrop(w, h, 0.5f, false);
            Header(w, "ranks");
            TextFit.Label(new Rect(20, 64, w - 40, 40), T("ranks.intro"),
                new GUIStyle(NeonGui.Small) { wordWrap = true, alignment = TextAnchor.UpperLeft });
            // Four columns: the three ranked modes, then the clan battle rank.
            var modes = new[] { RankMode.PvE, RankMode.PvP, RankMode.Ranked };
            // The mode that is shown in battle gets gold text and a gold progress bar.
            var shown = RankedRanks.ShownMode(_profile);
            int colGap = 14;
            // Four columns share the width minus three gaps.
            float colW = (w - 40 - colGap * 3) / 4;
            // The clan column always occupies the fourth slot.
            DrawClanRankColumn(new Rect(20 + 3 * (colW + colGap), 108, colW, h - 124));
            for (int c = 0; c < modes.Length; c++) {
                var mode = modes[c];
                var col = new Rect(20 + c * (colW + colGap), 108, colW, h - 124);
                if (c == 0) UiMarks.Mark("ranks.columns", new Rect(20, 108, w - 40, h - 124));
                var card = UiKit.Panel(col, RankBadge.ModeName(mode));
                int pts = RankedRanks.Points(_profile, mode);
                int rank = RankedRanks.RankOf(pts);
                bool played = RankedRanks.Played(_profile, mode);
                var prev = GUI.color;
                // Badges and names for modes never played are half transparent.
                if (!played) GUI.color = new Color(1, 1, 1, 0.5f);
                RankBadge.Draw(new Rect(card.x, card.y, 96, 96), rank, mode, own: played);
                UiKit.Text(new Rect(card.x + 106, card.y + 4, card.width - 106, 32),
                    T(RankedRanks.NameKey(rank)), 26, TextAnchor.MiddleLeft,
                    mode == shown ? UiKit.Gold : Color.white);
                TextFit.Fit(new Rect(card.x + 106, card.y + 34, card.width - 106, 22),
                    played ? T("ranks.points", pts.ToString("N0")) : T("ranks.not_played"),
                    TextFit.At(NeonGui.Small, NeonGui.Small.fontSize), 0);
                // The checkbox is drawn in the undimmed colour, and the dimmed colour is put back
                // afterwards.
                var guiBefore = GUI.color;          // the dimmed badge colour must not reach the checkbox
                GUI.color = prev;
                bool showing = RankedRanks.ShowInBattle(_profile, mode);
                var boxR = new Rect(card.x + 106, card.y + 57, Mathf.Min(220, card.width - 106), 24);
                HoverText.Request(boxR, T("ranks.show_in_battle_tip"));
                // SetShowInBattle only runs when the box was unchecked. This checkbox can
                // therefore select a mode but never clears one.
                if (CheckBox(boxR, T("ranks.show_in_battle"), showing, 13) && !showing) {
                    RankedRanks.SetShowInBattle(_profile, mode); Changed();
                }
                GUI.color = guiBefore;
                var bar = new Rect(card.x + 106, card.y + 84, card.width - 106, 20);
                UiKit.Bar(bar, RankedRanks.Progress(pts), mode == shown ? UiKit.Gold : new Color(0.75f, 0.78f, 0.85f));
                // Thresholds[rk-1] is the entry point of rank rk, so Thresholds[rank] is the next
                // rank's threshold. At rank 3 the label reads "pts / Thresholds[3]". Rank 10 shows
                // the top label instead.
                int next = rank < 10 ? RankedRanks.Thresholds[rank] : pts;
                UiKit.BarLabel(bar, rank < 10 ? $"{pts} / {next}" : T("rank.top"), 11);
                GUI.color = prev;
                // Ten rows fill the space below the header, each at most 44 px tall.
                float rowH = Mathf.Min(44, (card.yMax - (card.y + 112)) / 10);
                // Rows run from rank 10 at the top down to rank 1.
                for (int rk = 10; rk >= 1; rk--) {
                    float y = card.y + 112 + (10 - rk) * rowH;
                    var row = new Rect(card.x, y, card.width, rowH - 3);
                    bool mine = rk == rank;
                    NeonGui.Fill(row, mine ? new Color(1f, 0.69f, 0.36f, 0.18f)
                                           : new Color(1, 1, 1, rk % 2 == 0 ? 0.03f : 0.06f));
                    if (mine) NeonGui.Frame(row, UiKit.Highlight, 1);
                    // Ranks at or below the player's rank are drawn at full strength; higher ones
                    // are dimmed.
                    GUI.color = rk <= rank ? Color.white : new Color(1, 1, 1, 0.45f);
                    RankBadge.Draw(new Rect(row.x + 4, row.y + 2, row.height - 4, row.height - 4), rk, mode, own: mine && played);
                    DrawRankRowText(row, T(RankedRanks.NameKey(rk)), mine,
                        RankedRanks.Thresholds[rk - 1].ToString("N0"),
                        RankedRanks.CreditBonusBp(rk, mode),
                        mode == RankMode.Ranked ? RankedRanks.TyriumBonusBp(rk, mode) : -1);
                    GUI.color = prev;
                }
            }
            // Hover texts are drawn last so they appear above every column.
            HoverText.DrawPending(w, h);
        }

        /// One rank row: name left, points and bonus on the right. A negative
        /// tyrium bonus leaves the tyrium part of the row out.
        static void DrawRankRowText(Rect row, string name, bool mine, string points, int creditBp, int tyriumBp) {
            static float Width(GUIStyle st, string t) => st.CalcSize(new GUIContent(t)).x;
            // The name starts after the square badge, which is as wide as the row is tall, plus 6
            // px.
            float nameL = row.x + row.height + 6;
            var nameStyle = UiKit.TextStyle(16, TextAnchor.MiddleLeft, UiKit.Body);
            var bonusStyle = UiKit.TextStyle(13, TextAnchor.MiddleRight, UiKit.Body);
            // Basis points become a percentage; 250 becomes "+2.5%".
            string sCr = $"+{creditBp / 100f:0.##}%";
            string sTy = $"◆ +{tyriumBp / 100f:0.##}%";
            // The colour tag is rich text, so the width on the next line is measured without the
            // tags.
            string bonus = tyriumBp >= 0 ? sCr + "  <color=#D2BFFF>" + sTy + "</color>" : sCr;
            float bonusW = Width(bonusStyle, tyriumBp >= 0 ? sCr + "  " + sTy : sCr);
            float nameW = Width(nameStyle, name), ptW = Width(bonusStyle, points);
            float right = row.xMax - 8;
            // One key per column, built from its x and width; x 20 and width 300 give 200300.
            // Every row in a column shares it.
            int key = Mathf.RoundToInt(row.x) * 10000 + Mathf.RoundToInt(row.width);
            // A row too narrow for everything spells out only one percentage; the column stays compact.
            if (nameL + nameW + 8 + ptW + 8 + bonusW > right && tyriumBp == creditBp)
                CompactRankColumns.Add(key);
            // Compact form: a single percentage followed by a tinted diamond.
            if (CompactRankColumns.Contains(key) && tyriumBp == creditBp) {
                bonus = sCr + " <color=#D2BFFF>◆</color>";
                bonusW = Width(bonusStyle, sCr + " ◆");
            }
            // The name area leaves room for the bonus text but never drops below 10 px.
            UiKit.Text(new Rect(nameL, row.y, Mathf.Max(10, right - bonusW - 8 - nameL), row.height),
                name, 16, TextAnchor.MiddleLeft, mine ? UiKit.Gold : Color.white, 0, UiKit.Body);
            float ptR = right - bonusW - 8;
            // Points appear only if they fit between the name and the bonus, right-aligned in up
            // to 60 px.
            float free = ptR - nameL - nameW - 8;
            if (free >= ptW) {
                float w = Mathf.Max(ptW, Mathf.Min(60, free));
                UiKit.Text(new Rect(ptR - w, row.y, w, row.height),
                    points, 13, TextAnchor.MiddleRight, UiKit.Muted, 0, UiKit.Body);
            }
            // The bonus is right-aligned across the whole row, ending 8 px before the edge.
            UiKit.Text(new Rect(row.x, row.y, row.width - 8, row.height), bonus,
                13, TextAnchor.MiddleRight, UiKit.Gold, 0, UiKit.Body);
        }

        /// The fourth column: clan battle ranks with their points band and bonus.
        void DrawClanRankColumn(Rect r) {
            var card = UiKit.Panel(r, T("rank.mode.clan"));
            bool inClan = !string.IsNullOrEmpty(_profile.Clan);
            // Rank 0 outside a clan means no row is marked as the player's and every ladder row is
            // dimmed.
            int rank = inClan ? Mathf.Clamp(_profile.ClanRank, 1, 10) : 0;
            // Falls back to 1000 points when there is no clan battle data.
            int pts = GameServer.ClanBattle?.points ?? 1000;
            var prev = GUI.color;
            if (!inClan) GUI.color = new Color(1, 1, 1, 0.5f);
            // The badge needs at least rank 1, even when the player has no clan.
            RankBadge.DrawClan(new Rect(card.x, card.y, 96, 96), Mathf.Max(1, rank), own: inClan);
            if (inClan) {
                UiKit.Text(new Rect(card.x + 106, card.y + 4, card.width - 106, 32),
                    T("clan.rank." + rank), 26, TextAnchor.MiddleLeft, Color.white);
            } else {
                TextFit.Label(new Rect(card.x + 106, card.y + 4, card.width - 106, 92), T("ranks.clan_none"),
                    new GUIStyle(NeonGui.Small) { wordWrap = true, alignment = TextAnchor.UpperLeft });
            }
            if (inClan) {
                TextFit.Label(new Rect(card.x + 106, card.y + 34, card.width - 106, 22),
                    T("clan.points", pts.ToString("N0")), NeonGui.Small);
                // Progress within the rank's band: low 1000, high 1200 and 1100 points give 0.5. A
                // band with high not above low shows a full bar.
                var (low, high) = ClanRanks.Band(rank);
                var bar = new Rect(card.x + 106, card.y + 76, card.width - 106, 20);
                UiKit.Bar(bar, high > low ? Mathf.Clamp01((pts - low) / (float)(high - low)) : 1f,
                          new Color(0.3f, 0.8f, 0.5f));
                UiKit.BarLabel(bar, rank < 10 ? $"{pts} / {high}" : T("rank.top"), 11);
            }
            GUI.color = prev;
            float yy = card.y + 112;
            float rh = Mathf.Min(44, (card.yMax - yy) / 10);
            for (int c = 10; c >= 1; c--) {
                var row = new Rect(card.x, yy + (10 - c) * rh, card.width, rh - 3);
                bool mine = c == rank;
                NeonGui.Fill(row, mine ? new Color(1f, 0.69f, 0.36f, 0.18f)
                                       : new Color(1, 1, 1, c % 2 == 0 ? 0.03f : 0.06f));
                if (mine) NeonGui.Frame(row, UiKit.Highlight, 1);
                GUI.color = c <= rank ? Color.white : new Color(1, 1, 1, 0.45f);
                RankBadge.DrawClan(new Rect(row.x + 4, row.y + 2, row.height - 4, row.height - 4),
                                   c, own: mine);
                DrawRankRowText(row, T("clan.rank." + c), mine,
                    ClanRanks.Thresholds[c - 1] == 0 ? 1000.ToString("N0") : ClanRanks.Thresholds[c - 1].ToString("N0"),
                    ClanRanks.Bonus(c), ClanRanks.Bonus(c));
                GUI.color = prev;
            }
            // Hovering the top of the column explains how clan battles work.
            HoverText.Request(new Rect(card.x, card.y, card.width, 100), T("clan.battle.how"));
        }
    }
}
