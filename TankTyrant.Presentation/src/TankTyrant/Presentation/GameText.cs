using System;
using System.Collections.Generic;
using TankTyrant.Localization;
using UnityEngine;

namespace TankTyrant.Presentation {

    /// <summary>
    /// UI text lookups against the table in Resources/Localization/strings.
    /// </summary>
    public static class GameText
    {
        /// <summary>
        /// Null until the first lookup; every public member goes through EnsureLoaded, so the table
        /// is parsed once and on demand.
        /// </summary>
        private static LocalizationTable _table;
        private static string _language;

        public static string Language
        {
            get
            {
                EnsureLoaded();
                return _language;
            }
        }

        public static string Get(string key, params object[] args)
        {
            EnsureLoaded();
            // A ".touch" variant, when the table has one, replaces the plain key while touch
            // controls are on; otherwise the plain key is used.
            if (Game.TouchControls.On && _table.Has(key + ".touch")) key += ".touch";
            return _table.Get(_language, key, args);
        }

        /// <summary>The current language's strings mapped back to their keys — for reading our own
        /// text out of a log, which never leaves the keys behind.</summary>
        public static Dictionary<string, string> ReverseTable()
        {
            EnsureLoaded();
            var reverse = new Dictionary<string, string>();
            foreach (var key in _table.Keys)
            {
                var value = _table.Get(_language, key);
                // TryAdd keeps the first key for a repeated string, and the upper-cased copy lets
                // text that was shown in capitals map back too.
                if (!string.IsNullOrEmpty(value)) { reverse.TryAdd(value, key); reverse.TryAdd(value.ToUpperInvariant(), key); }
            }
            return reverse;
        }

        public static void SetLanguage(string language)
        {
            EnsureLoaded();
            // An unsupported code is ignored, leaving both the current language and the saved
            // setting unchanged.
            if (!LocalizationTable.IsSupported(language)) return;
            _language = language;
            if (SharedWithLauncher)
            {
                // Where the language lives on desktop — same file the launcher reads and writes.
                var file = UserPreferences.Load();
                file.Set("language", language);
                file.Save();
            }
            else
            {
                PlayerPrefs.SetString("language", language);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Editor and desktop read the language off the launcher's preferences file. Mobile has no
        /// launcher, and on webgl a second copy of that file would write through a separate IDBFS mount and lose.
        /// </summary>
        private static bool SharedWithLauncher => !Application.isMobilePlatform && Application.platform != RuntimePlatform.WebGLPlayer;

        private static void EnsureLoaded()
        {
            if (_table != null) return;
            _table = LocalizationTable.Parse(Resources.Load<TextAsset>("Localization/strings").text);

            var saved = SharedWithLauncher
                ? UserPreferences.Load().Get("language")
                : PlayerPrefs.GetString("language", "");
            // An empty saved value is turned into null so Resolve falls back to the system
            // language.
            if (string.IsNullOrEmpty(saved)) saved = null;
            _language = LocalizationTable.Resolve(saved, SystemLanguageCode());

            // Launch option on desktop: -language fr
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "-language");
            // The command-line option wins over the saved and system language, but only for this
            // run; it is not saved.
            if (i >= 0 && i + 1 < args.Length && LocalizationTable.IsSupported(args[i + 1])) _language = args[i + 1];
        }

        private static string SystemLanguageCode()
        {
            switch (Application.systemLanguage)
            {
                case SystemLanguage.Dutch: return "nl";
                case SystemLanguage.English: return "en";
                case SystemLanguage.German: return "de";
                case SystemLanguage.French: return "fr";
                case SystemLanguage.Spanish: return "es";
                case SystemLanguage.Japanese: return "ja";
                case SystemLanguage.Korean: return "ko";
            }
            // Any other system language gives null, leaving the choice to
            // LocalizationTable.Resolve.
            return null;
        }
    }
}
