using System;
using TankTyrant.Pad;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Hold-to-confirm for buttons whose action costs something. A press by mouse, pad or Enter
    /// starts a fill bar. The button only reports a click once the press has been held until the
    /// bar is full. Letting go or sliding away cancels it.
    /// </summary>
    public static class HoldConfirm
    {
        /// <summary>
        /// A hold must last 0.6 s to confirm.
        /// </summary>
        static readonly HoldTimer Timer = new HoldTimer(0.6f);
        static NavRect _key;                 // the button being held
        static string _keyLabel;             // and its label, so another button at that spot does not count
        enum Source { Mouse, Pad, Key }
        static Source _source;
        static int _seenFrame;
        static string _hint;                 // what happens, in the button's own words
        static NavRect _hintAt;
        static float _hintUntil = -10f;
        const string DonePref = "tt.hold.done";
        const int HintHolds = 3;             // after three real holds the reminder goes
        /// <summary>
        /// -1 means not loaded yet. DoneCount reads the stored value on first use.
        /// </summary>
        static int _done = -1;
        /// <summary>Dev: shows matching hold buttons half filled for screenshots ("*" picks the
        /// first one drawn in a frame).</summary>
        internal static string ShotsHold;
        static int _shotsFrame = -1;

        /// <summary>
        /// A held-to-confirm button that can replace UiKit.Button. It fills as you hold it.
        /// </summary>
        public static bool Button(Rect r, string text, UiKit.Kind kind = UiKit.Kind.Primary,
            Color? accent = null, int size = 0, bool lit = false, string hint = null)
        {
            // The lambda lets Gate decide when the button is drawn, so a fill and hint can be laid
            // on top and the click swallowed.
            return Gate(r, text, () => UiKit.Button(r, text, kind, accent, size, lit), hint);
        }

        public static bool Button(Rect r, string text, GUIStyle style, string hint = null)
        {
            return Gate(r, text, () => NavGui.Button(r, text, style), hint);
        }

        /// <summary>The general hint that a button must be held.</summary>
        public static string ConfirmHint => GameText.Get("shop.hold_to_confirm");

        public static bool Gate(Rect r, string label, Func<bool> draw,
            string hint = null)
        {
            var e = Event.current;
            float now = Time.unscaledTime;
            var screen = UiNav.ToScreen(r);
            string id = UiNav.Plain(label);

            // dev film: the matching buttons show a fixed fill and their hint
            if (ShotsHold != null && (ShotsHold == "*" ? (_shotsFrame != Time.frameCount || screen.Near(_key, 1f))
                : id != null && id.Contains(ShotsHold)))
            {
                _shotsFrame = Time.frameCount;
                _key = screen;
                draw();
                if (e.type == EventType.Repaint) DrawFill(r, 0.55f);
                ShowHint(screen, hint, 0.5f);
                DrawHintHere(screen, e);
                return false;
            }

            // A hold belongs to this call only if position and label both match. Another button
            // appearing at the same spot therefore doesn't inherit the hold.
            bool mine = Timer.Now != HoldTimer.State.Idle && screen.Near(_key, 2f) && id == _keyLabel;
            // a hold cancels itself once its button has not been drawn for a few frames
            if (Timer.Now != HoldTimer.State.Idle && Time.frameCount - _seenFrame > 3)
            {
                // Frames count, not time. A button that disappears mid-hold, for example on a tab
                // switch, never confirms later.
                Timer.Cancel();
                mine = false;
            }
            // pad and key holds are checked once per layout and repaint pass
            bool input = e.type == EventType.Layout || e.type == EventType.Repaint;

            // only a key tied to this button, never a stray keypress elsewhere
            if (Timer.Now == HoldTimer.State.Idle && GUI.enabled)
            {
            Source? start = null;
            // The mouse starts a hold on the press itself. Pad and Enter are polled states, so
            // they start only on Layout or Repaint passes.
            if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition)) start = Source.Mouse;
            else if (input && UiNav.Visible && UiNav.Focused(r, null) && PadInput.Pressed(PadButton.South))
                start = Source.Pad;
            else if (input && EnterPressed && UiNav.Hover(r)) start = Source.Key;
            if (start != null)
            {
                Timer.Start(now);
                _source = start.Value; _key = screen; _keyLabel = id;
                mine = true;
            }
            }

            bool confirmed = false;
            // The MouseDown that starts or continues a hold is consumed after drawing. The wrapped
            // button never sees it and can't fire on its own.
            bool swallowClick = mine && e.type == EventType.MouseDown;
            if (mine)
            {
                _seenFrame = Time.frameCount;
                bool counts = GUI.enabled && Held(r, e);
                bool became = false;
                // Releasing still updates the timer so it can reset. Progress and confirmation
                // only advance during Layout and Repaint.
                if (!counts) Timer.Update(false, now, out became);
                else if (input) confirmed = Timer.Update(true, now, out became);
                else became = false;
                if (became) ShowHint(screen, hint, 1.8f);
                else if (Timer.Now == HoldTimer.State.Holding && DoneCount < HintHolds)
                    ShowHint(screen, hint, 0.15f);    // keeps the first few on so nobody guesses

                if (confirmed)
                {
                    // The count is persisted on each confirm so the hint reminder stops across
                    // sessions.
                    _done = DoneCount + 1;
                    PlayerPrefs.SetInt(DonePref, _done);
                    // a cue for the moment it happens, at once
                    GameAudio.Play("klik", 0.9f);
                }
            }
            if (swallowClick) e.Use();

            // no glint on the held button, so the fill reads clearly
            UiKit.NoGlint = mine;
            draw();
            UiKit.NoGlint = false;
            if (mine && e.type == EventType.Repaint && Timer.Now != HoldTimer.State.Idle)
                DrawFill(r, Timer.Progress(now));
            DrawHintHere(screen, e);
            return confirmed;
        }

        /// <summary>How many holds have been confirmed so far.</summary>
        static int DoneCount
        {
            get
            {
                if (_done < 0) _done = PlayerPrefs.GetInt(DonePref, 0);
                return _done;
            }
        }

        static bool EnterPressed
        {
            get
            {
                var kb = Keyboard.current;
                return kb != null && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame);
            }
        }

        /// <summary>Whether the press that started the hold is still down. For the mouse it must
        /// also stay on or near the button.</summary>
        static bool Held(Rect r, Event e)
        {
            switch (_source)
            {
                case Source.Pad: return PadInput.Held(PadButton.South) && UiNav.Focused(r, null);
                case Source.Key:
                    var kb = Keyboard.current;
                    return kb != null && (kb.enterKey.isPressed || kb.numpadEnterKey.isPressed) && UiNav.Hover(r);
            }
            // From here on the source is the mouse. Release on the left button or no pointer press
            // ends the hold. The start MouseDown itself is exempt.
            if (e.type == EventType.MouseUp && e.button == 0) return false;
            var pointer = Pointer.current;
            if (pointer != null && !pointer.press.isPressed && e.type != EventType.MouseDown) return false;
            // Sliding more than 16 px outside the button cancels the timer outright, not just
            // pauses it.
            if ((e.isMouse || e.type == EventType.Repaint)
                && !new Rect(r.x - 16f, r.y - 16f, r.width + 32f, r.height + 32f).Contains(e.mousePosition))
            {
                Timer.Cancel();
                return false;
            }
            return true;
        }

        static void ShowHint(NavRect at, string hint, float seconds)
        {
            _hint = hint ?? GameText.Get("shop.hold_to_buy");
            _hintAt = at;
            // Max means a shorter request never cuts an existing hint short.
            _hintUntil = Mathf.Max(_hintUntil, Time.unscaledTime + seconds);
        }

        static void DrawFill(Rect r, float p)
        {
            if (p <= 0f) return;
            // on the same bottom edge as the button goes dark, so the two read as one
            float inset = Mathf.Clamp(r.height * 0.1f, 3f, 7f);
            var fill = new Rect(r.x + 1f, r.y + 1f, r.width - 2f, r.height - inset - 1f);
            // clipped in an area that ends at p: the ends keep the button's rounded shape
            GUI.BeginGroup(new Rect(fill.x, fill.y, fill.width * p, fill.height));
            UiKit.Round(new Rect(0f, 0f, fill.width, fill.height), new Color(1, 1, 1, 0.30f));
            GUI.EndGroup();
            float edge = Mathf.Min(10f, r.width * 0.08f);                      // inside the rounded ends
            NeonGui.Fill(new Rect(r.x + edge, fill.yMax - 5f, (r.width - 2f * edge) * p, 3f), Color.white);
        }

        static void DrawHintHere(NavRect screen, Event e)
        {
            if (e.type != EventType.Repaint || !screen.Near(_hintAt, 2f)) return;
            DrawHint(NeonGui.Width, NeonGui.Height);
        }

        /// <summary>A short hint box above the held button (or below it near the top edge),
        /// which fades out at the end.</summary>
        internal static void DrawHint(float w, float h)
        {
            // The hint fades over its last 0.25 s. Its spot is converted back from screen space so
            // it lines up inside any group or scroll view.
            if (Time.unscaledTime >= _hintUntil || string.IsNullOrEmpty(_hint)) return;
            // the button's spot is kept in screen coordinates
            var top = GUIUtility.ScreenToGUIPoint(new Vector2(_hintAt.X, _hintAt.Y));
            var bottom = GUIUtility.ScreenToGUIPoint(new Vector2(_hintAt.Right, _hintAt.Bottom));
            int size = NeonGui.Phone ? 16 : 15;
            float width = UiKit.TextStyle(size, TextAnchor.MiddleCenter).CalcSize(new GUIContent(_hint)).x + 28f;
            float boxH = size + 16f;
            float x = Mathf.Clamp((top.x + bottom.x) / 2f - width / 2f, 8f, w - width - 8f);
            float y = top.y - boxH - 6f;
            // If the hint has no room above the button, it flips below it.
            if (y < 8f) y = bottom.y + 6f;
            var box = new Rect(x, y, width, boxH);
            float fade = Mathf.Clamp01((_hintUntil - Time.unscaledTime) / 0.25f);
            var colorWas = GUI.color;
            GUI.color = new Color(1, 1, 1, fade);
            UiKit.Round(box, new Color(0.04f, 0.03f, 0.1f, 0.95f));
            UiKit.Edge(box, Palette.Gold, false, false);
            UiKit.Text(box, _hint, size, TextAnchor.MiddleCenter, Color.white);
            GUI.color = colorWas;
        }
    }
}
