using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// The art behind the menus: the page backdrop (the chosen arena's painting through
    /// <see cref="BackdropArt"/>, a plain dark fill without it), the title logo and the main menu's
    /// layout, which hands back where the logo, PLAY and the plates go.
    /// </summary>
    public static class UiMenuArt
    {
        /// <summary>Where the main menu puts its pieces; the caller may move them.</summary>
        public struct MainMenuLayout
        {
            public Rect Logo;
            public Rect Primary;
            public Rect[] Plates;
        }

        // Settings, Credits and Quit: the column layout needs three plates.
        private const int PlateCount = 3;
        private static readonly Color Plain = new Color(0.06f, 0.03f, 0.08f, 1f);
        private static Texture2D _logo;

        /// <summary>The page background; <paramref name="dim"/> darkens the art so text on it reads.</summary>
        public static void Backdrop(float w, float h, float dim = 0.5f, bool calm = true)
        {
            if (!BackdropArt.Draw(w, h, calm, dim)) NeonGui.Fill(new Rect(0f, 0f, w, h), Plain);
        }

        /// <summary>The title logo's place on a screen of this size: top centre, half the width at most.</summary>
        public static Rect LogoRect(float w, float h)
        {
            float width = Mathf.Min(w * 0.5f, 640f, h * 0.9f);
            return new Rect((w - width) / 2f, h * 0.06f, width, width * 0.4f);
        }

        /// <summary>The same logo rectangle moved to the middle of the screen, where the intro starts it.</summary>
        public static Rect CenteredLogo(float w, float h, Rect logo) =>
            new Rect((w - logo.width) / 2f, (h - logo.height) / 2f, logo.width, logo.height);

        public static void DrawLogo(float w, float h, Rect r, float alpha = 1f)
        {
            if (_logo == null) _logo = Resources.Load<Texture2D>("UI/logo");
            if (_logo == null || alpha <= 0f || Event.current.type != EventType.Repaint) return;
            var was = GUI.color;
            GUI.color = new Color(was.r, was.g, was.b, was.a * Mathf.Clamp01(alpha));
            GUI.DrawTexture(r, _logo, ScaleMode.ScaleToFit, true);
            GUI.color = was;
        }

        /// <summary>
        /// Draws the menu's backdrop, and its logo once the intro has <paramref name="settled"/> (until
        /// then the caller glides the logo in itself). The arrival click sounds once per visit, when
        /// the menu first shows: <paramref name="soundTime"/> keeps the screen time it sounded at.
        /// </summary>
        public static MainMenuLayout DrawMainMenu(float w, float h, float screenTime, ref float soundTime,
            float shown, bool settled)
        {
            Backdrop(w, h, 0.35f, false);
            var logo = LogoRect(w, h);
            if (settled) DrawLogo(w, h, logo);
            if (shown > 0f && (soundTime < 0f || screenTime < soundTime))
            {
                GameAudio.Play("klik", 0.5f);
                soundTime = screenTime;
            }
            float width = Mathf.Min(420f, w * 0.36f);
            var primary = new Rect((w - width) / 2f, logo.yMax + h * 0.04f, width, width * 0.22f);
            var plates = new Rect[PlateCount];
            float plateH = primary.height * 0.72f, gap = plateH * 0.2f;
            for (int i = 0; i < PlateCount; i++)
                plates[i] = new Rect(primary.x, primary.yMax + gap + i * (plateH + gap), width, plateH);
            return new MainMenuLayout { Logo = logo, Primary = primary, Plates = plates };
        }
    }
}
