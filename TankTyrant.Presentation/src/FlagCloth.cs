using System.Collections.Generic;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// De vlag fladdert. Niet met een peutertruc — het doek zelf wordt in een shader vervormd.
    /// Zonder shader valt het terug op een animatievel.
    /// </summary>
    public static class FlagCloth
    {
        /// <summary>Het wapperende blad en de paal ernaast samen.</summary>
        static readonly Rect PoleBox = new Rect(-0.200f, -0.230f, 1.92f, 1.575f);
        /// <summary>
        /// Fit keeps this box's aspect ratio, so the drawn cloth is scaled to fit the area without
        /// being stretched.
        /// </summary>
        static readonly Rect ClothBox = new Rect(-0.020f, -0.140f, 1.740f, 1.300f);
        const float ClothW = 1.7f;

        // De voet van de paal waar hij het terrein raakt.
        const float FootBottom = 1.335f;

        // Geladen ontwerpen, per vlag-id.
        static readonly Dictionary<string, Texture2D> Designs = new Dictionary<string, Texture2D>();

        static Material _mat;
        static bool _missing;

        // Vaste klok in plaats van de echte tijd.
        public static float? ClockOverride;
        static float Clock => ClockOverride ?? Time.unscaledTime;


        // Onder kwaliteit 1 staat de wind stil op een vaste stand.
        static float WaveTime => GraphicsQuality.AtLeast(1) ? Clock : 0.35f;

        /// <summary>Het blad binnen <paramref name="area"/>, zonder paal.
        /// <paramref name="phase"/> laat de vlaggen niet synchroon meewapperen.</summary>
        public static void DrawCloth(Rect area, BrulArt.Flag flag, int phase = 0)
        {
            // GUI drawing only happens on Repaint events; on layout and input events the call
            // draws nothing.
            if (flag == null || UnityEngine.Event.current.type != UnityEngine.EventType.Repaint) return;
            Rect shown = Fit(area, ClothBox);
            // When the shader or the HD design is unavailable, the cloth falls back to the
            // animated sprite sheet.
            if (!Shaded(shown, ClothBox, flag, phase, pole: false)) DrawSheet(shown, flag, phase);
        }

        /// <summary>The cloth with its pole inside <paramref name="area"/>; <paramref name="itemColor"/>
        /// lays the item's rarity glow behind it, as shop cells do for other items.</summary>
        public static void Draw(Rect area, BrulArt.Flag flag, int phase = 0, Color? itemColor = null)
        {
            if (flag == null || UnityEngine.Event.current.type != UnityEngine.EventType.Repaint) return;
            Rect shown = Fit(area, PoleBox);
            if (itemColor is Color c) UiKit.Glow(shown, new Color(c.r, c.g, c.b, 0.5f));
            if (Shaded(shown, PoleBox, flag, phase, pole: true)) return;
            // The fallback sheet holds the cloth only, so it goes where the cloth sits in the pole box.
            float sx = shown.width / PoleBox.width, sy = shown.height / PoleBox.height;
            DrawSheet(new Rect(shown.x + (ClothBox.x - PoleBox.x) * sx, shown.y + (ClothBox.y - PoleBox.y) * sy,
                               ClothBox.width * sx, ClothBox.height * sy), flag, phase);
        }

        /// <summary>Het grootste formaat dat past, in dezelfde verhouding, gecentreerd in
        /// <paramref name="area"/>.</summary>
        static Rect Fit(Rect area, Rect box)
        {
            // The smaller of the two ratios wins, so the box fits in both directions; for example,
            // a 348 by 130 area with the 1.74 by 1.3 box gives scale 100, making it 174 by 130.
            float scale = UnityEngine.Mathf.Min(area.width / box.width, area.height / box.height);
            float w = box.width * scale, h = box.height * scale;
            return new Rect(area.center.x - w / 2f, area.center.y - h / 2f, w, h);
        }

        static bool Shaded(Rect shown, Rect box, BrulArt.Flag flag, int phase, bool pole)
        {
            Material mat = Material;
            Texture2D tex = Design(flag);
            if (mat == null || tex == null) return false;

            mat.SetVector(BoxId, new Vector4(box.x, box.y, box.width, box.height));
            // The phase is spread by 1.9 per step so neighbouring flags wave out of step; the GUI
            // alpha is passed along so fading also applies to the shader.
            mat.SetVector(ClothId, new Vector4(ClothW, WaveTime, phase * 1.9f, UnityEngine.GUI.color.a));
            mat.SetFloat(PoleId, pole ? 1 : 0);
            // The shader applies gamma itself only in linear colour space with sRGB writes off.
            mat.SetFloat(GammaId,
                QualitySettings.activeColorSpace == ColorSpace.Linear
                && !GL.sRGBWrite ? 1 : 0);

            UnityEngine.Graphics.DrawTexture(shown, tex, mat);
            return true;
        }

        static void DrawSheet(Rect r, BrulArt.Flag flag, int phase)
        {
            Texture2D sheet = BrulArt.Texture(flag.sheet);
            if (sheet == null) return;
            int frames = Mathf.Max(1, BrulArt.FlagFrames);
            // The double modulo keeps the frame index between 0 and frames-1 even when phase is
            // negative; for example, with 4 frames, clock 0 and phase -1, frame 3 is shown.
            int f = GraphicsQuality.AtLeast(1) ? ((Mathf.FloorToInt(Clock * 8f) + phase) % frames + frames) % frames : 0;
            UnityEngine.GUI.DrawTextureWithTexCoords(r, sheet, new Rect((float)f / frames, 0, 1f / frames, 1), alphaBlend: true);
        }

        static Texture2D Design(BrulArt.Flag flag)
        {
            if (string.IsNullOrEmpty(flag.id)) return null;
            if (ClanFlagArt.IsClan(flag.id)) return ClanFlagArt.Texture(flag.id + "#design");
            if (!Designs.TryGetValue(flag.id, out var t))
                Designs[flag.id] = t = Resources.Load<Texture2D>("Brul/vlaggen/hd/" + flag.id);
            return t;
        }

        static Material Material
        {
            get
            {
                if (_mat != null || _missing) return _mat;
                var sh = Resources.Load<Shader>("Shaders/FlagCloth");
                // The failure is remembered so the shader is not loaded again on every draw.
                if (sh == null || !sh.isSupported) { _missing = true; return null; }
                _mat = new Material(sh) { name = "Flag cloth", hideFlags = HideFlags.HideAndDontSave };
                return _mat;
            }
        }

        static readonly int BoxId = UnityEngine.Shader.PropertyToID("_Box");
        static readonly int ClothId = UnityEngine.Shader.PropertyToID("_Cloth");
        static readonly int PoleId = UnityEngine.Shader.PropertyToID("_Pole");
        static readonly int GammaId = UnityEngine.Shader.PropertyToID("_GammaOut");
    }
}
