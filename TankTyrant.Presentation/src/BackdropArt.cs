using System;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    // The atmospheric backdrop behind the game's calm screens —
    // the selected arena map's own generated painting (the same
    // art its battles run on, at the screen's tier), with a soft
    // dim so menu text stays legible. Missing art falls back to
    // the caller's plain background instead of crashing. Every
    // boss map has its calm sibling: the painting without the
    // arena lighting and hero effects, so readable menus keep
    // the hall's atmosphere at a fraction of the brightness.
    public static class BackdropArt
    {
        // Set by arena selection.
        public static string Chosen = "";

        private static string _key;
        private static string _oldKey;
        private static Texture2D _tex;
        private static Texture2D _old;
        private static float _changedAt = -10f;
        private const float Fade = 0.4f;

        private static string Key(string id, bool calm)
        {
            // Tier choice: screens up to about 2510x1412 (2% margin below 1440p) use the 1440p
            // folder, larger ones use 4k.
            float scale = Mathf.Max(
                Screen.width / 2560f, Screen.height / 1440f
            ) * 1.02f;
            // Calm art sits at the bare tier folder, and the non-calm variant adds "_ui".
            return "UI/Backdrops/" + (scale <= 1f ? "1440p" : "4k")
                + (calm ? "" : "_ui") + "/" + id;
        }

        public static bool Draw(
            float w, float h, bool calm, float dim
        )
        {
            if (string.IsNullOrEmpty(Chosen))
            {
                return false;
            }
            string key = Key(Chosen, calm);
            if (key != _key)
            {
                // If the texture fails to load, the cached state stays unchanged and the caller
                // draws its own background.
                Texture2D tex = Resources.Load<Texture2D>(key);
                if (tex == null)
                {
                    return false;
                }
                // Frees a texture still fading out when a third change arrives, unless it is the
                // very one being reloaded.
                if (_old != null && _old != tex && _oldKey != key)
                {
                    Resources.UnloadAsset(_old);
                }
                // Switching between calm and non-calm art for the same arena swaps instantly,
                // without a cross-fade.
                bool calmSibling = _key != null && _key.EndsWith("/" + Chosen);
                _old = calmSibling ? null : _tex;
                _oldKey = calmSibling ? null : _key;
                _tex = tex;
                _key = key;
                _changedAt = calmSibling ? -10f : Time.unscaledTime;
            }
            // Loading happens on every event so the return value is consistent; drawing happens
            // only on Repaint.
            if (Event.current.type != EventType.Repaint)
            {
                return true;
            }
            // The new art fades in over 0.4 s of unscaled time, so a paused game still animates.
            float t = Mathf.Clamp01((Time.unscaledTime - _changedAt) / Fade);
            if (_old != null && t < 1f)
            {
                Cover(_old, w, h, 1f);
            }
            else if (_old != null)
            {
                // Once the fade is complete the previous texture is released.
                Resources.UnloadAsset(_old);
                _old = null;
                _oldKey = null;
            }
            Cover(_tex, w, h, t);
            // The map's ambient life — also on the menus, so every
            // screen breathes its venue.
            BackdropAmbient.Draw(Chosen, w, h, Time.unscaledTime, t);
            // The dim overlay goes on last so it also covers the particles.
            NeonGui.Fill(
                new Rect(0f, 0f, w, h),
                new Color(0.06f, 0.03f, 0.08f, dim)
            );
            return true;
        }

        private static void Cover(
            Texture2D tex, float w, float h, float alpha
        )
        {
            // A 60-second slow push-zoom with a gentle
            // cross-direction drift, so every screen breathes
            // (skipped at the Minimum tier)
            float phase = GraphicsQuality.AtLeast(1)
                ? Mathf.Sin(Time.unscaledTime * Mathf.PI / 30f) : 0f;
            // Cover-fit scale overfills by 1–2%, leaving margin for the 10 px sideways drift
            // without exposing edges.
            float scale = Mathf.Max(
                w / tex.width, h / tex.height
            ) * (1.01f + 0.01f * phase);
            Rect rect = new Rect(
                (w - tex.width * scale) / 2f + 10f * phase,
                (h - tex.height * scale) / 2f,
                tex.width * scale, tex.height * scale
            );
            Color c = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.DrawTexture(rect, tex, ScaleMode.StretchToFill, false);
            GUI.color = c;
        }
    }
}
