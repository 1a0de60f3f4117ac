using System.Collections.Generic;
using TankTyrant.Pad;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// The fly-over that opens a match: the camera passes over every tank, left to right, and
    /// comes down on the one to follow, under the map's name. The match waits while it runs;
    /// the skip key, a click or the pad's confirm ends it at once.
    /// </summary>
    public sealed class MapIntro
    {
        const float SecondsPerStop = 1.1f;
        const float Hold = 0.6f;

        readonly List<Vector2> _stops = new List<Vector2>();
        readonly float _zoom;
        readonly string _title, _subtitle;
        float _time;
        bool _skipped;

        /// <param name="tanks">Where each tank stands, in world units.</param>
        /// <param name="focus">The index of the tank the flight ends on; -1 ends on the last stop.</param>
        public MapIntro(IReadOnlyList<Vector2> tanks, int focus, float zoom, string title, string subtitle)
        {
            var order = new List<Vector2>(tanks);
            order.Sort((a, b) => a.x.CompareTo(b.x));
            foreach (Vector2 at in order) _stops.Add(at + new Vector2(0f, 30f));
            if (focus >= 0 && focus < tanks.Count) _stops.Add(tanks[focus] + new Vector2(0f, 30f));
            _zoom = zoom;
            _title = title;
            _subtitle = subtitle;
        }

        float Duration => SecondsPerStop * Mathf.Max(0, _stops.Count - 1) + Hold;

        public bool Active => !_skipped && _stops.Count > 0 && _time < Duration;

        /// <summary>The match does not step while the fly-over runs.</summary>
        public bool HoldsMatch => Active;

        public void Update(float dt, bool inputBlocked)
        {
            _time += dt;
            if (inputBlocked) return;
            if (KeyBindings.Pressed(KeyBindings.Action.Skip)
                || (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
                || PadInput.Pressed(PadButton.South))
                _skipped = true;
        }

        /// <summary>Where the camera looks and how far it is zoomed; false once the flight is over.</summary>
        public bool CameraAt(out Vector2 pos, out float zoom)
        {
            pos = default;
            zoom = _zoom;
            if (!Active) return false;
            float leg = _time / SecondsPerStop;
            int from = Mathf.Min(Mathf.FloorToInt(leg), _stops.Count - 1);
            int to = Mathf.Min(from + 1, _stops.Count - 1);
            float t = leg - from;
            // Eased in and out on every leg, so the camera slows over each tank.
            pos = Vector2.Lerp(_stops[from], _stops[to], t * t * (3f - 2f * t));
            return true;
        }

        /// <summary>The map's name and a skip hint over letterbox bars.</summary>
        public void Draw(float w, float scale)
        {
            if (!Active) return;
            float h = NeonGui.Height;
            float alpha = Mathf.Clamp01(_time * 3f) * Mathf.Clamp01((Duration - _time) * 2f);
            if (Event.current.type == EventType.Repaint)
            {
                NeonGui.Fill(new Rect(0f, 0f, w, 54f), new Color(0f, 0f, 0f, 0.7f * alpha));
                NeonGui.Fill(new Rect(0f, h - 54f, w, 54f), new Color(0f, 0f, 0f, 0.7f * alpha));
            }
            Color keep = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            UiKit.Text(new Rect(0f, 176f, w, 50f), _title.ToUpperInvariant(), 44, TextAnchor.MiddleCenter, Color.white);
            UiKit.Text(new Rect(0f, 222f, w, 28f), _subtitle, 18, TextAnchor.MiddleCenter, UiKit.Gold, 0f, UiKit.Body);
            UiKit.Text(new Rect(0f, h - 46f, w, 38f), GameText.Get("hud.intro_skip", Prompts.Text(KeyBindings.Action.Skip)),
                15, TextAnchor.MiddleCenter, Color.white, 1.2f, UiKit.Body);
            GUI.color = keep;
        }
    }
}
