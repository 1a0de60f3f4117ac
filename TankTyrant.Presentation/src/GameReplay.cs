/*
 * Holds the takeover notice shown when another device plays the same account, plus two path
 * constants for a screenshot tour. MarkReplaced raises the notice and soft-reconnects the hub.
 * Draw then paints a full-screen modal on each GUI pass and swallows input beneath it, and its
 * button calls PlayHere to ask GameServer for the session. The static Replaced, _claiming and
 * _message are shared by all three. A failed claim keeps the notice up with an offline message; a
 * successful one clears Replaced, reconnects and fires TookBack.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using TankTyrant.Meta;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Tanks;

namespace TankTyrant.Presentation.Game
{
    public static class SessionNotice
    {
        public static bool Replaced { get; private set; }
        public static bool Showing => Replaced;

        public static event System.Action TookBack;

        /// <summary>
        /// Fresh per process: a new Guid written as 32 hex digits without dashes.
        /// </summary>
        public static readonly string Id = System.Guid.NewGuid().ToString("N");
        static bool _claiming;
        static string _message;

        public static void MarkReplaced()
        {
            // Idempotent: a second call while the notice is up changes nothing and does not
            // reconnect again.
            if (Replaced) { return; }
            Replaced = true;
            _claiming = false;
            _message = null;
            Debug.Log("[Session] another device plays this account now: this one stays quiet until Play here");
            // soft reconnect (hub only): the account must become watchable again at once, not on next launch
            OnlineHub.Reconnect();
        }

        public static void PlayHere(PlayerProfile profile)
        {
            // Only one claim is in flight at a time. Clicks while it waits are ignored, and Draw
            // also disables the button.
            if (_claiming) { return; }
            _claiming = true;
            _message = null;
            GameServer.ClaimSession(profile, ok =>
            {
                _claiming = false;
                if (!ok) { _message = GameText.Get("transfer.offline"); return; }   // offline: keep the notice, try again
                // Only a confirmed claim lowers the notice. On failure Replaced stays true, so
                // Draw keeps showing it along with the message.
                Replaced = false;
                Debug.Log("[Session] this device plays the account again");
                OnlineHub.Reconnect();
                TookBack?.Invoke();
            });
        }

        // Dev lab: show or dismiss the notice without a real claim.
        internal static void Fake(bool replaced)
        {
            Replaced = replaced;
            _claiming = false;
            _message = null;
        }

        public static void Draw(float w, float h, PlayerProfile profile)
        {
            if (!Showing) { return; }
            // above everything: the notice covers dev labs, the app and the tour alike
            using var layer = UiNav.Layer();
            GUI.depth = -900;
            NeonGui.Fill(new Rect(0f, 0f, w, h), new Color(0.03f, 0.05f, 0.10f, 0.90f));
            var body = new GUIStyle(UiKit.TextStyle(17, TextAnchor.UpperCenter, UiKit.Body)) { wordWrap = true };
            body.normal.textColor = Color.white;
            var text = GameText.Get("session.text");
            // Height is measured at a 580 px wrap width and capped at 96, so long text is fitted
            // into that box and the window does not grow.
            var textH = Mathf.Min(96f, Mathf.Ceil(body.CalcHeight(new GUIContent(text), 580f)));
            var showFeedback = !_claiming && !string.IsNullOrEmpty(_message);
            // Stacked sections are 122 for the icon and title, then the text, 32 for feedback, a
            // 12 gap, the 46 button and a 22 margin. For example, 60 px of text without feedback
            // gives 262.
            var height = 122f + textH + (showFeedback ? 32 : 0) + 12f + 46f + 22f;
            var rect = new Rect(w / 2f - 330f, h / 2f - height / 2f, 660f, height);
            UiKit.Window(rect, UiKit.Blue);
            // Raw texture draws are only issued on Repaint, not on layout or input passes.
            if (UnityEngine.Event.current.type == EventType.Repaint) { DrawDevices(new Rect(rect.center.x - 50f, rect.y + 24f, 100f, 40f)); }
            UiKit.Text(new Rect(rect.x + 20f, rect.y + 72f, rect.width - 40f, 42f),
                GameText.Get("session.title"), 28, TextAnchor.MiddleCenter, UiKit.Blue, 0f, UiKit.Heading);
            TextFit.Label(new Rect(rect.x + 40f, rect.y + 122f, rect.width - 80f, textH), text, body);
            if (showFeedback) { UiKit.Text(new Rect(rect.x + 20f, rect.y + 122f + textH + 8f, rect.width - 40f, 24f),
                _message, 15, TextAnchor.MiddleCenter, UiKit.Muted, 0f, UiKit.Body); }

            var wasEnabled = GUI.enabled;
            // Disabled while a claim waits; the earlier enabled state is restored right after, so
            // later GUI is unaffected.
            GUI.enabled = wasEnabled && !_claiming;
            var caption = _claiming ? GameText.Get("session.claiming") + "..." : GameText.Get("session.here");
            if (UiKit.Button(new Rect(rect.center.x - 135f, rect.yMax - 66f, 270f, 46f), caption, UiKit.Kind.Primary)) { PlayHere(profile); }
            GUI.enabled = wasEnabled;

            // block the input underneath
            if (UnityEngine.Event.current.isMouse || UnityEngine.Event.current.isKey || UnityEngine.Event.current.type == EventType.ScrollWheel) { UnityEngine.Event.current.Use(); }
        }

        static void DrawDevices(Rect r)
        {
            var old = new Color(1f, 1f, 1f, 0.28f);
            // The new device pulses its alpha between 0.5 and 1.0 on unscaled time, so it keeps
            // animating while the game is paused.
            var now = UiKit.Blue; now.a = 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 2f);
            Rect from = new Rect(r.x, r.y + 6f, 38f, 28f), to = new Rect(r.xMax - 38f, r.y + 6f, 38f, 28f);
            GUI.DrawTexture(from, NeonGui.White, ScaleMode.StretchToFill, true, 0f, old, 2f, 5f);
            GUI.DrawTexture(to, NeonGui.White, ScaleMode.StretchToFill, true, 0f, now, 0f, 5f);
            for (var i = 0; i < 3; i++)
            {
                // Three dots a third of a cycle apart travel left to right. t wraps from 0 to 1,
                // and the alpha sin(t·π) fades each dot in and out, reaching full alpha at t 0.5
                // midway.
                var t = (Time.unscaledTime * 0.6f + i / 3f) % 1f;
                GUI.DrawTexture(new Rect(Mathf.Lerp(from.xMax + 4f, to.x - 10f, t), r.center.y - 3f, 6f, 6f), SpriteFactory.Circle.texture,
                    ScaleMode.StretchToFill, true, 0f, new Color(now.r, now.g, now.b, Mathf.Sin(t * Mathf.PI)), 0f, 0f);
            }
        }
    }

    public static class ScreenshotTour
    {
        public const string Folder = "store";
        public const string NewPlayer = "store/new-player";

        internal static IEnumerator Run(GameApp app)
        {
            yield break;
        }
    }
}
