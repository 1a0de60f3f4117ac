using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Flat, square neon-arcade widgets. Styles are built in code and cached, so the whole UI
    /// needs nothing but a font and is uniform across screens.
    /// </summary>
    public static class NeonGui
    {
        private static GUIStyle _label;
        private static GUIStyle _title, _button, _small, _center, _panel;
        private static Texture2D _white;

        public static Texture2D White => _white ? _white : (_white = Texture2D.whiteTexture);

        /// <summary>GUI scale factor: never below one, growing with the safe area past the
        /// 1280x800 reference (or the phone reference size on phones).</summary>
        public static float Scale
        {
            get
            {
                var safe = SafePixels;
                // Both ratios must exceed the reference before scaling, so the tighter axis
                // decides; e.g. 2560x1440 gives min(2, 1.8) = 1.8.
                if (!Phone) return Mathf.Max(1f, Mathf.Min(safe.width / 1280f, safe.height / 800f));
                // On phones a 1000 pixel tall, 2300 wide safe area scales by 2.
                return Mathf.Max(1f, Mathf.Min(safe.height / PhoneHeight, safe.width / PhoneMinWidth));
            }
        }

        /// <summary>Screens shorter than this (and happy to stretch sideways) get the huge, appropriate UI.</summary>
        public const float PhoneHeight = 500f, PhoneMinWidth = 1150f;

        public static bool Phone
        {
            get
            {
                // judged by PHYSICAL size (dpi reported by the OS), not pixels
                if (_phone == null) _phone = Application.isMobilePlatform && Screen.dpi > 0
                                             && Mathf.Min(Screen.width, Screen.height) / Screen.dpi < 4f;
                return _phone.Value;
            }
        }
        private static bool? _phone;

        /// <summary>
        /// Always false as written; when true, SafePixels returns a fixed inset area for testing
        /// notch layouts.
        /// </summary>
        private static bool FakeNotch => _fakeNotch ?? (_fakeNotch = false).Value;
        private static bool? _fakeNotch;

        public static Rect SafePixels
        {
            get
            {
                // Clamped to at least one pixel so Scale and the width/height divisions never
                // divide by zero.
                if (FakeNotch) return new Rect(90, 0, Mathf.Max(1, Screen.width - 180), Mathf.Max(1, Screen.height - 30));
                // on desktop the whole window is safe
                if (!Application.isMobilePlatform) return new Rect(0, 0, Screen.width, Screen.height);
                var s = Screen.safeArea;   // bottom-left origin, flipped to GUI's top-left below
                // Unity's safe area has a bottom-left origin, so y is measured from the top of the
                // screen instead.
                return new Rect(s.x, Screen.height - s.yMax, s.width, s.height);
            }
        }

        /// <summary>The one multiply-matrix for a full-screen pass: every screen's small panel
        /// numbers land inside the safe rectangle, scaled together, with the background and the
        /// scrims still covering the whole window behind it.</summary>
        public static Matrix4x4 Matrix
        {
            get
            {
                var safe = SafePixels;
                float s = Scale;
                // Scale is applied first, then the translate, so a GUI point p lands at
                // safe.position + p*s, matching Pivot.
                return Matrix4x4.Translate(new Vector3(safe.x, safe.y, 0)) * Matrix4x4.Scale(new Vector3(s, s, 1f));
            }
        }

        /// <summary>The safe area's size in GUI units at the current scale.</summary>
        public static float Width => SafePixels.width / Scale;
        public static float Height => SafePixels.height / Scale;

        /// <summary>
        /// The matrix above in calculator form: a point in the GUI units everything is
        /// laid out in to the window-pixel point it lands on under <see cref="Matrix"/>.
        /// </summary>
        public static Vector2 Pivot(Vector2 gui) => SafePixels.position + gui * Scale;

        /// <summary>A mouse position in window pixels to GUI units, for anything that
        /// hit-tests its own rects instead of using GUI events. Y flips from the screen's
        /// bottom-left origin to GUI's top-left.</summary>
        public static Vector2 ToGui(Vector2 screen)
        {
            var safe = SafePixels;
            // Inverse of Pivot, with the extra y flip because mouse coordinates start at the
            // bottom left.
            return new Vector2((screen.x - safe.x) / Scale, (Screen.height - screen.y - safe.y) / Scale);
        }

        public static GUIStyle Label  => _label  ?? (_label  = Make(16, Color.white, TextAnchor.MiddleLeft));
        public static GUIStyle Small  => _small  ?? (_small  = Make(14, UiKit.Muted, TextAnchor.MiddleLeft));
        public static GUIStyle Center => _center ?? (_center = Make(18, Color.white, TextAnchor.MiddleCenter));
        public static GUIStyle Title  => _title  ?? (_title  = Make(56, Color.white, TextAnchor.MiddleCenter, FontStyle.Normal, UiKit.Heading));

        public static GUIStyle Button
        {
            get
            {
                if (_button != null) return _button;
                // The skin is applied before copying its button style so the cached copy holds the
                // themed look.
                UiKit.ApplySkin();
                _button = new GUIStyle(GUI.skin.button) { fontSize = 16, font = UiKit.Heading, richText = true };
                return _button;
            }
        }

        public static GUIStyle Panel => _panel ?? (_panel = new GUIStyle(GUI.skin.box) { normal = { background = White } });

        private static GUIStyle Make(int size, Color color, TextAnchor anchor, FontStyle style = FontStyle.Normal, Font font = null)
        {
            // Phone text is one size larger and never below 15.
            if (Phone) size = Mathf.Max(15, size + 1);
            var s = new GUIStyle(GUI.skin.label)
            {
                fontSize = size, alignment = anchor, fontStyle = style, richText = true,
                font = font ? font : UiKit.Body,
            };
            // no vertical padding: text centers in its own rect
            s.padding = new RectOffset(s.padding.left, s.padding.right, 0, 0);
            s.normal.textColor = color;
            return s;
        }

        public static GUIStyle Centered(this GUIStyle style)
        {
            var s = new GUIStyle(style) { alignment = TextAnchor.MiddleCenter };
            return s;
        }

        /// <summary>Draws a solid rect.</summary>
        public static void Fill(Rect rect, Color color)
        {
            var safe = SafePixels;
            // under the safe-area matrix a corner-origin rect covering the whole layout would
            // land inside the safe rectangle only, so stretch it to cover the whole window
            if (rect.x <= 0 && rect.y <= 0 && (safe.x > 0 || safe.y > 0
                                                || safe.width < Screen.width || safe.height < Screen.height))
            {
                // only while the safe-area matrix is in effect
                if (Mathf.Approximately(GUI.matrix.m03, safe.x) && Mathf.Approximately(GUI.matrix.m13, safe.y))
                {
                    float s = Scale;
                    // A half-unit tolerance absorbs rounding in layouts sized to Width and Height.
                    if (rect.xMax >= safe.width / s - 0.5f && rect.yMax >= safe.height / s - 0.5f)
                        rect = new Rect(-safe.x / s, -safe.y / s, Screen.width / s, Screen.height / s);
                }
            }
            var prev = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, White);
            GUI.color = prev;
        }

        /// <summary>Draws a square outline, 2px thick by default.</summary>
        public static void Frame(Rect rect, Color color, float thickness = 2f)
        {
            // Edges overlap at the corners; with opaque colours this is invisible, but translucent
            // ones show darker corners.
            Fill(new Rect(rect.x, rect.y, rect.width, thickness), color);
            Fill(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), color);
            Fill(new Rect(rect.x, rect.y, thickness, rect.height), color);
            Fill(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), color);
        }

        /// <summary>A neon choice chip: highlighted in the accent color when selected.</summary>
        public static bool Choice(Rect rect, string text, bool selected) => UiKit.Tab(rect, text, selected, 0);
    }
}
