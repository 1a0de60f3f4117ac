using System;
using System.Collections.Generic;
using System.Text;
using TankTyrant.Pad;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Pad navigation for the Unity UI (OnGUI). No router, no screen graph, no persisted state: every
    /// IMGUI control already declares its own rectangle, so the focus ring simply walks the controls
    /// drawn at the highest declared layer, decides with NavMath, and delivers the activation to the
    /// control on its next pass. Input system agnostic: every Unity.InputSystem touch point stays inside PadInput.
    /// </summary>
    public static class UiNav
    {
        public enum Kind
        {
            Button,
            Tab,
            Slider,
            Text
        }

        static readonly List<Entry> Entries = new List<Entry>();
        static int _frame = -1;
        static int _layer;

        static bool _hasFocus;
        static NavRect _focus;
        static string _focusLabel;
        static int _focusLayer;
        static Kind _focusKind;

        static bool _activate;
        static NavRect _target;
        static string _targetLabel;
        static int _targetLayer;
        static int _activateFrame;

        static bool _scrollPending;
        static bool _dropKeyboard;
        static int _sliderStep;

        static HashSet<string> _cancelLabels;
        static string _cancelLanguage;

        /// <summary>The single switch for this whole layer; false keeps the game mouse-identical.</summary>
        public static bool Active { get; set; }

        /// <summary>Pad focus is actually in charge: the layer is on, a device is driving, and nothing suspended it.</summary>
        public static bool Visible => Active && !Suspended && PadInput.UsingPad;

        /// <summary>Suspends navigation while set.</summary>
        public static bool Suspended { get; set; }

        public readonly struct LayerScope : IDisposable
        {
            public void Dispose() => UiNav._layer = Math.Max(0, UiNav._layer - 1);
        }

        /// <summary>Raises the layer for everything drawn until the scope is disposed.</summary>
        public static LayerScope Layer()
        {
            _layer++;
            return new LayerScope();
        }

        /// <summary>
        /// Entries are rebuilt on the first Repaint of each frame, so a list from this frame or the
        /// one before still describes what is on screen; anything older is treated as nothing
        /// drawn.
        /// </summary>
        static bool Fresh => _frame >= Time.frameCount - 1;

        struct Entry
        {
            public NavRect Rect;
            public string Label;
            public int Layer;
            public Kind Kind;
            public bool Primary;
            public bool Selected;
        }

        internal static void Tick()
        {
            // An activation that no control claimed within three frames is dropped, so a control
            // drawn later with the same rect and label cannot fire from a stale press.
            if (_activate && Time.frameCount - _activateFrame > 3) _activate = false;

            if (!Visible) { _hasFocus = false; return; }

            var layer = TopLayer(out var items, out var labels, out var indices);
            if (items.Count == 0) { _hasFocus = false; return; }

            var index = -1;
            // Focus is only carried over within the same layer; when an overlay opens or closes,
            // the focus falls back to the layer's initial control.
            if (_hasFocus && _focusLayer == layer)
                index = NavMath.Reacquire(items, labels, _focus, _focusLabel);

            if (index < 0)
            {
                var primary = new List<bool>();
                foreach (var i in indices) primary.Add(Entries[i].Primary);
                index = NavMath.Initial(items, primary);
                _scrollPending = true;
                // On first acquiring focus the input of this tick is not applied, so the press
                // that woke the pad does not also move or click.
                if (!_hasFocus) { SetFocus(Entries[indices[index]]); return; }
            }

            var move = PadInput.MenuStep;
            var kind = Entries[indices[index]].Kind;
            // Left and right on a focused slider adjust its value instead of moving focus; up and
            // down still navigate away.
            if (move.HasValue && kind == Kind.Slider && (move.Value == NavDir.Left || move.Value == NavDir.Right))
                _sliderStep = move.Value == NavDir.Left ? -1 : +1;
            else if (move.HasValue)
            {
                var next = NavMath.Move(items, index, move.Value);
                if (next >= 0)
                {
                    index = next;
                    _scrollPending = true;
                    // Leaving a text box asks it to release keyboardControl on its next Layout
                    // pass, otherwise its inline editor keeps typing focus.
                    _dropKeyboard = kind == Kind.Text;
                    GameAudio.Play("klik", 0.25f);
                }
            }

            SetFocus(Entries[indices[index]]);

            if (PadInput.Pressed(PadButton.South)) Click(Entries[indices[index]]);

            var shoulder = PadInput.Pressed(PadButton.RightShoulder) ? 1 : PadInput.Pressed(PadButton.LeftShoulder) ? -1 : 0;
            if (shoulder != 0)
            {
                var tabs = new List<NavRect>();
                var selected = new List<bool>();
                var tabIndex = new List<int>();
                foreach (var i in indices)
                    if (Entries[i].Kind == Kind.Tab)
                    {
                        tabs.Add(Entries[i].Rect);
                        selected.Add(Entries[i].Selected);
                        tabIndex.Add(i);
                    }

                var nextTab = NavMath.NextTab(tabs, selected, shoulder);
                if (nextTab >= 0)
                {
                    var entry = Entries[tabIndex[nextTab]];
                    // Focus follows the shoulder switch only when a tab already held it, so focus
                    // inside a tab's content is kept.
                    if (_focusKind == Kind.Tab) SetFocus(entry);
                    Click(entry);
                    GameAudio.Play("klik", 0.4f);
                }
            }

            // B follows back, and always means leave what this screen opened.
            if (PadInput.BackPressed && FindCancel(layer, out var cancel))
                Click(cancel);
        }

        /// <summary>
        /// True while the pad's Back must reach the screen's own Escape handling instead of being
        /// eaten as "leave the open overlay": the top layer carries no cancel control, so the
        /// screen's native back flow should close sheets exactly as Escape does.
        /// </summary>
        public static bool BackAsEscape
        {
            get
            {
                if (!Visible || !PadInput.BackPressed) return false;
                var layer = TopLayer(out _, out _, out _);
                return !FindCancel(layer, out _);
            }
        }

        static void SetFocus(Entry e)
        {
            _hasFocus = true;
            _focus = e.Rect;
            _focusLabel = e.Label;
            _focusLayer = e.Layer;
            _focusKind = e.Kind;
        }

        static void Click(Entry e)
        {
            _activate = true;
            _target = e.Rect;
            _targetLabel = e.Label;
            _targetLayer = e.Layer;
            _activateFrame = Time.frameCount;
        }

        /// <summary>
        /// Returns the highest layer among this frame's entries plus that layer's rects, labels and
        /// entry indices in draw order; returns layer 0 with empty lists once the entries are
        /// stale.
        /// </summary>
        static int TopLayer(out List<NavRect> items, out List<string> labels, out List<int> indices)
        {
            items = new List<NavRect>();
            labels = new List<string>();
            indices = new List<int>();
            if (!Fresh) return 0;

            var layer = 0;
            foreach (var e in Entries) layer = Math.Max(layer, e.Layer);
            for (var i = 0; i < Entries.Count; i++)
                if (Entries[i].Layer == layer)
                {
                    items.Add(Entries[i].Rect);
                    labels.Add(Entries[i].Label);
                    indices.Add(i);
                }

            return layer;
        }

        /// <summary>
        /// Back's target: the bottom-most leave/close/no/cancel control of the given layer.
        /// </summary>
        static bool FindCancel(int layer, out Entry found)
        {
            found = default;
            if (!Fresh) return false;

            // The back entries are the ones every screen already translates; no magic strings.
            if (_cancelLabels == null || _cancelLanguage != GameText.Language)
            {
                _cancelLanguage = GameText.Language;
                _cancelLabels = new HashSet<string>();
                foreach (var key in new[]
                {
                    "menu.back", "menu.back_to_battle", "garage.no", "shop.close", "tour.close",
                    "tour.back", "queue.cancel", "clan.flag_cancel", "tess.intro_later", "tutorial.later",
                    "game.update_later", "clan.invite_decline", "desert.no"
                })
                    _cancelLabels.Add(Plain(GameText.Get(key)));
                _cancelLabels.Add("×");
                _cancelLabels.Add("×");
            }

            // The bottom-most match wins because Y grows downward in screen space; with several
            // cancel controls the lowest one is used.
            var lowest = float.MinValue;
            var any = false;
            foreach (var e in Entries)
                if (e.Layer == layer && e.Label != null && _cancelLabels.Contains(e.Label) &&
                    e.Rect.Y > lowest)
                {
                    lowest = e.Rect.Y;
                    found = e;
                    any = true;
                }

            return any;
        }

        /// <summary>Visible label with rich-text tags stripped, trimmed and upper-cased.</summary>
        internal static string Plain(string text)
        {
            // Null and empty labels both become null, so icon-only controls compare equal to each
            // other by label.
            if (string.IsNullOrEmpty(text)) return null;
            var s = new StringBuilder(text.Length);
            var inTag = false;
            foreach (var c in text)
            {
                // Everything between '<' and '>' is dropped, so "<b>Ok</b>" becomes "OK"; an
                // unmatched '<' hides the rest of the string.
                if (c == '<') inTag = true;
                else if (c == '>') inTag = false;
                else if (!inTag) s.Append(c);
            }

            return s.ToString().Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Converts to screen space so rects drawn inside groups and scroll views compare with
        /// focus and target across the whole frame.
        /// </summary>
        internal static NavRect ToScreen(Rect r)
        {
            var min = GUIUtility.GUIToScreenPoint(new Vector2(r.xMin, r.yMin));
            var max = GUIUtility.GUIToScreenPoint(new Vector2(r.xMax, r.yMax));
            return new NavRect(min.x, min.y, max.x - min.x, max.y - min.y);
        }

        /// <summary>Registers the control; true exactly once when the pad asked for an activation.</summary>
        public static bool Item(Rect r, string label, Kind kind = Kind.Button, bool primary = false,
            bool selected = false)
        {
            if (!GUI.enabled || r.width <= 0f || r.height <= 0f) return false;
            var e = Event.current;
            if (e == null) return false;

            // Activation is answered on Layout as well as Repaint, so whichever pass reaches the
            // matching control first consumes it; it is cleared so it fires only once.
            bool activated = false;
            if ((e.type == EventType.Repaint || e.type == EventType.Layout) && _activate && _layer == _targetLayer)
                if (ToScreen(r).Near(_target, 2f) && Plain(label) == _targetLabel)
                {
                    _activate = false;
                    activated = true;
                }

            // Only Repaint registers, since Layout and input events run the same draw code and
            // would add duplicates. A control activated on Repaint still registers, so it keeps
            // the focus (a hold-to-confirm started by the same press goes on).
            if (e.type != EventType.Repaint) return activated;

            // The first registering control of a new frame clears the list, so entries always
            // describe a single frame.
            if (_frame != Time.frameCount)
            {
                _frame = Time.frameCount;
                Entries.Clear();
            }

            var s = ToScreen(r);
            var l = Plain(label);
            Entries.Add(new Entry { Rect = s, Label = l, Layer = _layer, Kind = kind, Primary = primary, Selected = selected });

            // Rect match tolerates 1.5 pixels so tiny layout jitter between frames does not lose
            // the focus ring.
            if (Visible && _hasFocus && _layer == _focusLayer && s.Near(_focus, 1.5f) && l == _focusLabel)
            {
                DrawRing(r);
                if (_scrollPending)
                {
                    _scrollPending = false;
                    // The scroll target is padded by 40 pixels above and below so the focused
                    // control is not left flush against the view's edge.
                    GUI.ScrollTo(new Rect(r.x - 8f, r.y - 40f, r.width + 16f, r.height + 80f));
                }
            }

            return activated;
        }

        public static bool Focused(Rect r, string label = null) =>
            Visible && _hasFocus && _layer == _focusLayer && Event.current != null &&
            ToScreen(r).Near(_focus, 1.5f) && (label == null || Plain(label) == _focusLabel);

        /// <summary>
        /// The pointer as it should be believed right now: the shot marker while one lingers, the
        /// pad's focus centre (y falls a few pixels short of the bottom edge) while it drives,
        /// the real mouse otherwise.
        /// </summary>
        public static Vector2 PointerScreen()
        {
            // A lingering shot marker outranks both the pad focus and the mouse.
            if (HoverText.ShotsScreenPoint is Vector2 pad) return pad;
            if (Visible && _hasFocus) return new Vector2(_focus.CenterX, _focus.Bottom - 10f);
            var p = UnityEngine.InputSystem.Pointer.current;
            if (p != null && Application.isFocused)
            {
                var g = p.position.ReadValue();
                // The Input System measures y from the bottom, IMGUI from the top, so y is flipped
                // against the screen height.
                return new Vector2(g.x, Screen.height - g.y);
            }

            return GUIUtility.GUIToScreenPoint(Event.current.mousePosition);
        }

        /// <summary>
        /// Hover test that follows the pad's focus while it drives and the mouse otherwise.
        /// </summary>
        public static bool Hover(Rect r)
        {
            var e = Event.current;
            if (e == null) return false;
            // The marker will become the pointer next pass, measured with this very test.
            if (HoverText.ShotsFind != null) return false;
            if (!Visible) return r.Contains(e.mousePosition);
            if (!_hasFocus) return false;
            var s = ToScreen(r);
            // Tested both ways so a small focused control inside a large hover rect, or the
            // reverse, both count as hover.
            return Inside(s, _focus.CenterX, _focus.CenterY) || Inside(_focus, s.CenterX, s.CenterY);
        }

        static bool Inside(NavRect r, float x, float y) => x >= r.X && x <= r.Right && y >= r.Y && y <= r.Bottom;

        /// <summary>Sliders step with the pad, like a keyboard arrow.</summary>
        internal static int TakeSliderStep(Rect r)
        {
            // The step is consumed only on Layout by the focused slider, so exactly one slider
            // moves exactly once per press.
            if (_sliderStep == 0 || Event.current.type != EventType.Layout || !Focused(r)) return 0;
            var step = _sliderStep;
            _sliderStep = 0;
            return step;
        }

        /// <summary>An edit box's inline editor holds keyboardControl; give it back once focus moved away.</summary>
        internal static void DropKeyboardIfAsked()
        {
            if (!_dropKeyboard || Event.current.type != EventType.Layout) return;
            _dropKeyboard = false;
            GUIUtility.keyboardControl = 0;
        }

        static void DrawRing(Rect r)
        {
            // Alpha pulses between 0.3 and 1.0 about once a second.
            var a = 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 6f);
            var glow = UiKit.Highlight;
            NeonGui.Frame(new Rect(r.x - 4f, r.y - 4f, r.width + 8f, r.height + 8f),
                new Color(glow.r, glow.g, glow.b, 0.9f * a), 3f);
            NeonGui.Frame(new Rect(r.x - 6f, r.y - 6f, r.width + 12f, r.height + 12f),
                new Color(1f, 1f, 1f, 0.25f * a), 1f);
        }
    }

    /// <summary>
    /// UiNav's drop-in for GUI.Button / GUI.Toggle / GUI.HorizontalSlider: identical semantics
    /// while the pad is away; registers the control and answers a software-delivered activation
    /// otherwise. Text fitting travels with the caller's own style.
    /// </summary>
    public static class NavGui
    {
        public static bool Button(Rect r, string text) =>
            Nav(GUI.Button(r, Caps(text, GUI.skin.button)), r, text);

        public static bool Button(Rect r, string text, GUIStyle style)
        {
            var shown = Caps(text, style);

            // The same family runs a step smaller whenever a button's label would not fit — fitted
            // only as small as reads.
            var use = style;
            if (!string.IsNullOrEmpty(shown) && style != null && style.fontSize > 0 &&
                style.normal.background != null && shown.IndexOf('\n') < 0 && r.width > 8f)
            {
                // Floor is three quarters of the style size but never below 10; a 20pt style may
                // shrink to 15pt.
                var floor = Mathf.Max(10, Mathf.RoundToInt(style.fontSize * 0.75f));
                // On phones the floor rises to 14, or to the style size itself when that is
                // smaller.
                if (NeonGui.Phone) floor = Mathf.Max(floor, Mathf.Min(style.fontSize, 14));
                var source = shown;
                var (pt, fitted, clipped) = TextFit.Line(shown,
                    r.width - style.padding.horizontal, style.fontSize, floor,
                    s => TextFit.At(style, s));
                if (pt != style.fontSize) use = TextFit.At(style, pt);
                shown = fitted;
                // When even the floor size clips, the full label is offered as hover text.
                if (clipped) HoverText.Request(r, source);
            }

            if (TextFit.On && use != null && use.normal.background != null)
                TextFit.Check(r, shown, use);
            return Nav(GUI.Button(r, shown, use), r, text);
        }

        /// <summary>Upper-cases the label outside rich-text tags for buttons drawn on a skinned background.</summary>
        static string Caps(string text, GUIStyle style)
        {
            return string.IsNullOrEmpty(text) || style == null || style.normal.background == null
                ? text
                : UiKit.UpperOutsideTags(text);
        }

        public static bool Button(Rect r, GUIContent content) => Nav(GUI.Button(r, content), r, content?.text);

        public static bool Button(Rect r, GUIContent content, GUIStyle style) =>
            Nav(GUI.Button(r, content, style), r, content?.text);

        /// <summary>For icon-only buttons; UiNav's label for them is empty.</summary>
        public static bool Button(Rect r, Texture image, GUIStyle style) => Nav(GUI.Button(r, image, style), r, null);

        static bool Nav(bool clicked, Rect r, string label)
        {
            if (UiNav.Item(r, label)) { GameAudio.Play("klik", 0.6f); return true; }
            return clicked;
        }

        /// <summary>An activatable button with nothing drawn.</summary>
        public static bool Target(Rect r) => Button(r, GUIContent.none, GUIStyle.none);

        public static bool Toggle(Rect r, bool value, string text)
        {
            // Identical drawing while the pad is away; the declared control takes the activation.
            var on = GUI.Toggle(r, value, text);
            // A pad activation flips the given value rather than GUI.Toggle's result, so mouse and
            // pad cannot both toggle in one pass.
            return UiNav.Item(r, text) ? !value : on;
        }

        public static float HorizontalSlider(Rect r, float value, float min, float max)
        {
            var v = GUI.HorizontalSlider(r, value, min, max);
            return Slide(r, v, min, max);
        }

        public static float HorizontalSlider(Rect r, float value, float min, float max, GUIStyle slider, GUIStyle thumb)
        {
            var v = GUI.HorizontalSlider(r, value, min, max, slider, thumb);
            return Slide(r, v, min, max);
        }

        static float Slide(Rect r, float value, float min, float max)
        {
            // Every sized slider is a declared node; the pad arrows step it like a keyboard arrow:
            // whole units on a whole-numbered range of at least 5, a twentieth of the range otherwise.
            UiNav.Item(r, null, UiNav.Kind.Slider);
            var step = UiNav.TakeSliderStep(r);
            if (step == 0) return value;
            GUI.changed = true;
            // Range 0..10 steps by 1; range 0..1 steps by 0.05; the result is clamped to the
            // range.
            var unit = max - min >= 5f && Mathf.Approximately(min, Mathf.Round(min)) &&
                       Mathf.Approximately(max, Mathf.Round(max))
                ? 1f
                : (max - min) / 20f;
            return Mathf.Clamp(value + step * unit, min, max);
        }

        public static string TextField(Rect r, string text) => Text(r, GUI.TextField(Named(r), text));

        public static string TextField(Rect r, string text, int maxLength) =>
            Text(r, GUI.TextField(Named(r), text, maxLength));

        public static string TextField(Rect r, string text, GUIStyle style) =>
            Text(r, GUI.TextField(Named(r), text, style));

        public static string TextField(Rect r, string text, int maxLength, GUIStyle style) =>
            Text(r, GUI.TextField(Named(r), text, maxLength, style));

        public static string TextArea(Rect r, string text, int maxLength, GUIStyle style) =>
            Text(r, GUI.TextArea(Named(r), text, maxLength, style));

        public static string PasswordField(Rect r, string text, char mask, int maxLength)
        {
            GUI.SetNextControlName(Name(r));
            return Text(r, GUI.PasswordField(r, text, mask, maxLength));
        }

        /// <summary>
        /// Controls are named by rounded position, so two text boxes at the same spot share a name
        /// and focus together.
        /// </summary>
        static string Name(Rect r) => $"tt.text.{Mathf.RoundToInt(r.x)}.{Mathf.RoundToInt(r.y)}";

        public static bool Focused(Rect r) => GUI.GetNameOfFocusedControl() == Name(r);

        public static void Focus(Rect r) => GUI.FocusControl(Name(r));

        /// <summary>The Enter a single-line box swallows while it edits: true on that key so the screen can run its primary action.</summary>
        public static bool EnterIn(Rect r)
        {
            var e = Event.current;
            if (e.type != EventType.KeyDown || (e.keyCode != KeyCode.Return && e.keyCode != KeyCode.KeypadEnter && e.character != '\n') || !Focused(r)) return false;
            e.Use();
            return true;
        }

        static Rect Named(Rect r)
        {
            GUI.SetNextControlName(Name(r));
            return r;
        }

        static string Text(Rect r, string value)
        {
            UiNav.DropKeyboardIfAsked();
            if (UiNav.Item(r, null, UiNav.Kind.Text))
            {
                // An edit box edits: activation focuses it and opens the on-screen keyboard over it.
                GUI.FocusControl(Name(r));
                var min = GUIUtility.GUIToScreenPoint(new Vector2(r.xMin, r.yMin));
                var max = GUIUtility.GUIToScreenPoint(new Vector2(r.xMax, r.yMax));
                // The on-screen keyboard is placed from the box's screen-space rect, so it opens
                // over the box.
                Platform.SteamService.ShowKeyboard(new Rect(min.x, min.y, max.x - min.x, max.y - min.y));
            }

            return value;
        }
    }
}
