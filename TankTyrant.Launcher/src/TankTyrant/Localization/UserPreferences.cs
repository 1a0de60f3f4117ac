/*
 * Keeps string settings in memory as a sorted map that is read from, and written back to, one
 * key=value text file. Set changes only memory until Save rewrites the whole file in key order.
 * I/O and access errors are swallowed: Load then yields an empty store, and Save silently gives
 * up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TankTyrant.Localization
{
    /// Tiny key=value store in %APPDATA%\TankTyrant\settings.txt. Missing or
    /// unreadable files never cause a failure.
    public sealed class UserPreferences
    {
        public const string LanguageKey = "language";

        public static string DefaultPath => Path.Combine(
            // DoNotVerify: a config folder that does not exist yet gives its path, not "" (the current folder).
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "TankTyrant", "settings.txt");

        private readonly string _path;
        private readonly SortedDictionary<string, string> _values = new SortedDictionary<string, string>();

        private UserPreferences(string path) { _path = path; }

        public static UserPreferences Load(string path = null)
        {
            var prefs = new UserPreferences(path ?? DefaultPath);
            try
            {
                if (File.Exists(prefs._path))
                    foreach (string line in File.ReadAllLines(prefs._path))
                    {
                        // Only the first '=' splits, so values may contain '='. Lines without one,
                        // or starting with one, are skipped, and a repeated key keeps its last
                        // value.
                        int eq = line.IndexOf('=');
                        if (eq > 0) prefs._values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
            return prefs;
        }

        public string Get(string key, string fallback = null) =>
            _values.TryGetValue(key, out string value) ? value : fallback;

        public void Set(string key, string value) { _values[key] = value; }

        public void Save()
        {
            try
            {
                // Creates the folder first, since a first save may find none.
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                var sb = new StringBuilder();
                // Values are written as stored, but Load trims, so leading or trailing spaces do
                // not survive a reload.
                foreach (var kv in _values) sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
                File.WriteAllText(_path, sb.ToString());
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }
    }
}
