using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Meta;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace TankTyrant.Presentation.Game
{
    // Player preferences. Everything is stored in PlayerPrefs; Save() writes them and applies
    // the display and volume settings.
    //
    //   Display  - VSync, resolution
    //   Volume   - three sliders
    public static class GameSettings
    {
        /// <summary>
        /// Left null in this build; ServerUrl never reads it, so UseLan has no effect on the
        /// address picked here.
        /// </summary>
        public const string LanServer = null;

        public const bool IsTestBuild = false;
        // In a developer copy a saved server address is used; otherwise the URL is fixed
        public const string PublicServer = "https://api.game.example";

        public static bool UseLan;

        // Tester builds allow dev copies and shared tester passwords; everything else blocks them.
        public const bool TesterAllowed = false;

        static bool _devMode;

        // HUD overlay parts that can be switched off
        public const string HudNames = "names";
        public const string HudRanks = "ranks";
        public const string HudGearScore = "gearscore";
        public const string HudHealth = "health";
        public const string HudMinimap = "minimap";
        public const string HudTurnOrder = "turnorder";
        public const string HudTeams = "teams";

        public static float Master
        {
            get => PlayerPrefs.GetFloat("tt.volume.master", 0.8f);
            set => PlayerPrefs.SetFloat("tt.volume.master", value);
        }

        public static float Music
        {
            get => PlayerPrefs.GetFloat("tt.volume.music", 0.5f);
            set => PlayerPrefs.SetFloat("tt.volume.music", value);
        }

        // PlayerPrefs keys
        const string MasterKey = "tt.volume.master";
        const string MusicKey = "tt.volume.music";
        const string EffectsKey = "tt.volume.effects";
        const string VSyncKey = "tt.vsync";

        // Restore 50% music once (old 30% default never showed 0)
        public static void MusicBackOnce()
        {
            // The flag is set before the check, so this runs at most once per install even when
            // music was above 0.01.
            if (PlayerPrefs.GetInt("tt.music.back.024", 0) == 1)
            {
                return;
            }

            PlayerPrefs.SetInt("tt.music.back.024", 1);
            // Treats anything at or below 1% as silent; a player who chose 0.5% still gets raised
            // to 50%.
            if (Music <= 0.01f)
            {
                Music = 0.5f;
            }

            PlayerPrefs.Save();
        }

        // Once: a saved music level of 70% moves to half level
        public static void MusicDefaultHalfOnce()
        {
            if (PlayerPrefs.GetInt("tt.music.half.024", 0) == 1)
            {
                return;
            }

            PlayerPrefs.SetInt("tt.music.half.024", 1);
            // HasKey keeps a fresh install untouched, since the 0.5 default never reaches the 0.7
            // test; the 0.001 tolerance covers float storage.
            if (PlayerPrefs.HasKey(MusicKey) && Mathf.Abs(Music - 0.7f) < 0.001f)
            {
                Music = 0.5f;
            }

            PlayerPrefs.Save();
        }

        public static float Effects
        {
            get => PlayerPrefs.GetFloat("tt.volume.effects", 0.8f);
            set => PlayerPrefs.SetFloat("tt.volume.effects", value);
        }

        // Keep shooting while the button is held
        public static bool AutoContinue
        {
            get => PlayerPrefs.GetInt("tt.autocontinue", 1) == 1;
            set => PlayerPrefs.SetInt("tt.autocontinue", value ? 1 : 0);
        }

        public static bool VSync
        {
            get => PlayerPrefs.GetInt("tt.vsync", 1) == 1;
            set => PlayerPrefs.SetInt("tt.vsync", value ? 1 : 0);
        }

        // Evil voices when a player is eliminated
        public static bool DeathChoir
        {
            get => PlayerPrefs.GetInt("tt.deathChoir", 1) == 1;
            set => PlayerPrefs.SetInt("tt.deathChoir", value ? 1 : 0);
        }

        public static bool Touchpad
        {
            get => PlayerPrefs.GetInt("tt.touchpad", 0) == 1;
            set => PlayerPrefs.SetInt("tt.touchpad", value ? 1 : 0);
        }

        public static bool InvertScroll
        {
            get => PlayerPrefs.GetInt("tt.invert_scroll", 0) == 1;
            set => PlayerPrefs.SetInt("tt.invert_scroll", value ? 1 : 0);
        }

        // Touchpad speed: slow / normal / fast
        public static int TouchpadSpeed
        {
            // Clamped on both read and write, so a hand-edited value of 7 reads back as 2 (fast).
            get => Mathf.Clamp(PlayerPrefs.GetInt("tt.touchpad_speed", 1), 0, 2);
            set => PlayerPrefs.SetInt("tt.touchpad_speed", Mathf.Clamp(value, 0, 2));
        }

        // Crash log upload
        public static bool ErrorReports
        {
            get => PlayerPrefs.GetInt("tt.errorReports", 1) == 1;
            set => PlayerPrefs.SetInt("tt.errorReports", value ? 1 : 0);
        }

        // Controller rumble on events
        public static bool Rumble
        {
            get => PlayerPrefs.GetInt("tt.rumble", 1) == 1;
            set => PlayerPrefs.SetInt("tt.rumble", value ? 1 : 0);
        }

        // Phone vibration along with rumble
        public static bool Vibration
        {
            get => PlayerPrefs.GetInt("tt.vibration", 1) == 1;
            set => PlayerPrefs.SetInt("tt.vibration", value ? 1 : 0);
        }

        // Reduce shaking during battle
        public static bool ReduceShake
        {
            get => PlayerPrefs.GetInt("tt.reduceShake", 0) == 1;
            set => PlayerPrefs.SetInt("tt.reduceShake", value ? 1 : 0);
        }

        // Join a game from a code on the clipboard
        public static bool ClipboardJoin
        {
            get => PlayerPrefs.GetInt("tt.clipboardJoin", 1) == 1;
            set => PlayerPrefs.SetInt("tt.clipboardJoin", value ? 1 : 0);
        }

        // Reduce flashing (Epilepsy option)
        public static bool ReduceFlashing
        {
            get => PlayerPrefs.GetInt("tt.reduceFlashing", 0) == 1;
            set => PlayerPrefs.SetInt("tt.reduceFlashing", value ? 1 : 0);
        }

        // Colour-blind option
        public static ColorVisionMode ColorBlind => ColorVisionMode.Off;

        // Developer copy: a saved server URL is used
        public static bool DeveloperCopy
        {
            get { return Debug.isDebugBuild; }
        }

        public static string ServerUrl
        {
            get
            {
                // The saved address is read only in debug builds; release builds always fall
                // through to PublicServer even if "tt.server" holds a value.
                var saved = DeveloperCopy ? PlayerPrefs.GetString("tt.server", "") : "";
                if (!string.IsNullOrEmpty(saved))
                {
                    return saved;
                }

                return PublicServer;
            }

            // Written in any build, but only honoured while DeveloperCopy is true.
            set => PlayerPrefs.SetString("tt.server", value);
        }

        // Dev tools: always off in this build
        public static bool DevMode
        {
            // Short-circuits on false, so _devMode is stored but never returned.
            get { return false && _devMode; }
            set { _devMode = value && false; }
        }

        // Shared tester password: never accepted in this build
        public static bool TesterPassword(string text) =>
            false;

        // Display settings (resolution, screen mode) only help with a keyboard and mouse
        public static bool HasDisplaySettings
        {
            get
            {
                return !TouchDevice;
            }
        }

        // Touch devices (phones, tablets) and the touch control layout
        public static bool TouchDevice
        {
            get
            {
                // Any one of the three turns the display settings off through HasDisplaySettings.
                return Application.isMobilePlatform || NeonGui.Phone || TouchControls.On;
            }
        }

        // Resolution list from the screen hardware (widths below 1024 left out); sizes of at least
        // 1280x720 are preferred when there are any
        public static List<Vector2Int> Resolutions()
        {
            // Distinct removes refresh-rate duplicates, such as 1920x1080 at 60 and 144 Hz
            // becoming one entry.
            var all = Screen.resolutions
                .Select(r => new Vector2Int(r.width, r.height))
                .Where(r => r.x >= 1024)
                .Distinct()
                .OrderBy(r => r.x).ThenBy(r => r.y)
                .ToList();
            var wide = all.Where(r => r.x >= 1280 && r.y >= 720).ToList();
            // Falls back to every width from 1024 when no size reaches 1280x720; the result is
            // empty only when the hardware reports nothing that wide.
            return wide.Count > 0 ? wide : all;
        }

        public static void SetResolution(Vector2Int size, FullScreenMode mode) =>
            Screen.SetResolution(size.x, size.y, mode);

        // Muted in batch mode
        public static readonly bool Silent = Application.isBatchMode || SilentArgs(Environment.GetCommandLineArgs());

        static bool SilentArgs(string[] args) => false;

        // ---- applying

        public static void Apply()
        {
            // Master alone sets the listener volume; Music and Effects are not applied here.
            AudioListener.volume = Silent ? 0f : Master;
            // 1 waits for every vertical blank, 0 turns sync off.
            QualitySettings.vSyncCount = VSync ? 1 : 0;
        }

        /// <summary>
        /// Same strings as the Hud* constants; keep both in step when a part is added.
        /// </summary>
        public static readonly string[] HudParts = { "names", "ranks", "gearscore", "health", "minimap", "turnorder", "teams" };

        /// <summary>
        /// Unknown or never-saved parts read as shown (default 1).
        /// </summary>
        public static bool Hud(string part) => PlayerPrefs.GetInt("tt.hud." + part, 1) == 1;

        public static void SetHud(string part, bool on) => PlayerPrefs.SetInt("tt.hud." + part, on ? 1 : 0);

        public static void Save()
        {
            // Writes to disk first, so the prefs are already persisted when Apply runs.
            PlayerPrefs.Save();
            Apply();
        }
    }
}
