using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace TankTyrant.Presentation.Game
{
    // Graphics level 0-3 (low -> ultra), default from platform and hardware: phones up to
    // medium, computers up to high. Shader keywords drive the material shaders - see
    // shaders/tanktyrant_color.shader (medium: emission maps and normal texture,
    // high: modulated noise, ultra: rim glow).
    public static class GraphicsQuality
    {
        public const int Low = 0;
        public const int Medium = 1;
        public const int High = 2;
        public const int Ultra = 3;

        const int AutoTop = 2;

        const string ChoiceKey = "tt.graphics.quality";
        const string AutoKey = "tt.graphics.quality.auto";
        const string GpuKey = "tt.graphics.quality.gpu";

        // screenshot harness: plain materials, without bloom
        static bool _shotsPlain;

        // keywords gate material and global effects; bloom is added on top for high and above
        public static int Level { get; private set; } = 0;

        // slick art: gradient gloss and glow.
        // Off only while the screenshot harness asks for plain materials
        public static bool Slick { get; private set; } = true;

        // copy of the reduce-flashing setting, taken on every Apply
        public static bool ReduceFlashing { get; private set; }

        // PlayerPrefs level: -1 = follow the default from platform and hardware
        public static int Choice
        {
            // -1 means automatic; stored values outside -1..3 are clamped into that range.
            get => Mathf.Clamp(PlayerPrefs.GetInt(ChoiceKey, -1), -1, 3);
            set
            {
                PlayerPrefs.SetInt(ChoiceKey, Mathf.Clamp(value, -1, 3));
                // Saved and applied at once, so a menu change takes effect without calling
                // GameSettings.Save.
                PlayerPrefs.Save();
                Apply();
            }
        }

        public static bool AtLeast(int level) => Level >= level;

        // change event: subscribers re-read the level
        public static event Action Changed;

        // screenshot harness: slick or plain materials
        internal static void ShotsSlick(bool on)
        {
            _shotsPlain = !on;
            Apply();
        }

        // keywords plus global scalars (glow for high and above)
        public static void Apply()
        {
            var choice = Choice;

            // Web build: the address bar may carry a gfx parameter
            if (Application.platform == RuntimePlatform.WebGLPlayer && choice < 0)
            {
                // Only a single digit 0-3 right after "gfx=" is used; "gfx=9" or a trailing "gfx="
                // is ignored.
                var abs = Application.absoluteURL ?? "";
                int g = abs.IndexOf("gfx=", StringComparison.Ordinal);
                if (g >= 0 && g + 4 < abs.Length && abs[g + 4] >= '0' && abs[g + 4] <= '3')
                {
                    choice = abs[g + 4] - '0';
                }
            }

            // Auto() may write PlayerPrefs (GPU change), so Apply can reset learned values.
            Level = choice >= 0 ? choice : Auto();

            Keyword("TT_HIGH", Level >= Medium);
            Keyword("TT_LIGHT", Level >= High);
            Keyword("TT_LIGHT_RIM", Level >= Ultra);
            // Set before the gloss and glow lines below, which depend on it.
            Slick = _shotsPlain ? false : true;           // shot harness holds plain ones
            Keyword("TT_GLOSS", Slick && Level >= Medium);

            // 3 for High and Ultra with slick art, otherwise 0, which turns shader glow off.
            Shader.SetGlobalFloat("_TTGlowHdr", Slick && Level >= High ? 3f : 0f);
            // Camera.main may be null (no tagged camera); GlowPost then does nothing.
            GlowPost.Apply(Camera.main);

            // Copied here so readers of this class see the value from the most recent Apply.
            ReduceFlashing = GameSettings.ReduceFlashing;

            Changed?.Invoke();
        }

        static void Keyword(string name, bool on)
        {
            if (on)
            {
                Shader.EnableKeyword(name);
            }
            else
            {
                Shader.DisableKeyword(name);
            }
        }

        // option label keys
        public static string NameKey(int level)
        {
            switch (level)
            {
                case -1: return "settings.graphics_auto";
                case Low: return "settings.graphics_low";
                case Medium: return "settings.graphics_medium";
                case High: return "settings.graphics_high";
                // Any level above High, including out-of-range values, gets the ultra label.
                default: return "settings.graphics_ultra";
            }
        }

        // levels by device: phones with under ~6 GB RAM low, others medium (the adaptive
        // trigger can lower it). Computers: weak cards at most medium, others at most high
        static int Auto()
        {
            if (Application.platform == RuntimePlatform.WebGLPlayer)
            {
                return Low;   // no graphics options in the browser build
            }

            if (Application.isMobilePlatform)
            {
                // 5800 MB sits just under 6 GB, so devices reporting slightly less than a full 6
                // GB still count.
                if (SystemInfo.systemMemorySize < 5800)
                {
                    return Low;
                }

                var mobAuto = PlayerPrefs.GetInt(AutoKey, -1);
                // The learned level can lower but never raise past Medium on phones.
                return mobAuto < 0 ? Medium : Mathf.Min(mobAuto, Medium);
            }

            // a different graphics card resets the learned level
            var gpu = PlayerPrefs.GetString(GpuKey, "");
            if (gpu != SystemInfo.graphicsDeviceName)
            {
                PlayerPrefs.SetString(GpuKey, SystemInfo.graphicsDeviceName);
                PlayerPrefs.SetInt(AutoKey, -1);         // hardware changed: learn again
                // Clearing DoneKey lets Check measure again on the new card.
                PlayerPrefs.SetInt(DoneKey, 0);
            }

            var pcAuto = PlayerPrefs.GetInt(AutoKey, -1);
            var weak = SystemInfo.graphicsShaderLevel < 45 || SystemInfo.graphicsMemorySize < 2048;
            if (weak)
            {
                // Weak means shader model below 4.5 or under 2 GB video memory.
                return pcAuto < 0 ? Medium : Mathf.Min(pcAuto, Medium);
            }

            // Ultra is never chosen automatically; only an explicit choice reaches it.
            return Mathf.Min(pcAuto >= 0 ? pcAuto : High, High);
        }

        // ---- adaptive trigger: learns the level on the hardware ----
        // after 3 seconds of frames, about 55 fps or more keeps the level for good; slower drops
        // one level
        const string DoneKey = "tt.graphics.quality.done";

        static float _checkTime;
        static int _checkFrames;

        public static void Check(float unscaledDt)
        {
            // Skips explicit choices, Low (nothing left to drop), finished measurements, and
            // frames over 0.5 s or non-positive.
            if (Choice >= 0 || Level == 0 || PlayerPrefs.GetInt(DoneKey, 0) == 1 || unscaledDt <= 0f || unscaledDt > 0.5f)
            {
                return;  // very long frames (loading) do not count
            }

            _checkTime += unscaledDt;
            _checkFrames++;
            if (_checkTime < 3f)
            {
                return;
            }

            // after 3 seconds: a sustained ~55 fps is enough, otherwise one level down
            if (_checkTime / _checkFrames <= 0.018166667f)
            {
                PlayerPrefs.SetInt(DoneKey, 1);
            }
            else
            {
                Debug.Log($"Graphics: {_checkFrames / _checkTime:0} fps on {Level}, one level down");
                // Apply re-reads AutoKey through Auto(), so the lower level applies at once and
                // the next 3-second window measures it again.
                PlayerPrefs.SetInt(AutoKey, Level - 1);
            }

            PlayerPrefs.Save();
            // Reset so each window is measured on its own rather than averaged with the previous
            // level.
            _checkTime = 0;
            _checkFrames = 0;
            Apply();
        }

    }
}
