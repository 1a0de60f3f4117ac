/*
 * Turns a CSV of keys and per-language columns into a key-to-language-to-text map and answers
 * lookups from it. Static helpers decide which language codes are offered. Parse runs ParseCsv to
 * split the rows, then checks the header and each row and stores only non-empty cells. As a
 * result, a blank cell falls through to English in Get.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TankTyrant.Localization
{
    /// Every visible string lives in strings.csv. At runtime a missing
    /// translation falls back to English and finally to the key rather than
    /// crashing.
    public sealed class LocalizationTable
    {
        public static readonly string[] Languages = { "en", "nl", "de", "fr", "es", "ja", "ko" };
        public const string FallbackLanguage = "en";
        /// <summary>
        /// Empty, so IsPending is false for every code and Resolve's pending check never rejects a
        /// system language.
        /// </summary>
        public static readonly string[] Pending = System.Array.Empty<string>();

        public static bool IsPending(string language) => System.Array.IndexOf(Pending, language) >= 0;
        public IEnumerable<string> Keys => _texts.Keys;
        public bool Has(string key) => _texts.ContainsKey(key);

        public static string NativeName(string language)
        {
            switch (language)
            {
                case "nl": return "Nederlands";
                case "en": return "English";
                case "de": return "Deutsch";
                case "fr": return "Français";
                case "es": return "Español";
                case "ja": return "日本語";
                case "ko": return "한국어";
                default: return language;
            }
        }

        /// <summary>
        /// The saved preference wins whenever it is supported; the system language is used only if
        /// supported and not pending; otherwise English. Codes compare case-sensitively, so
        /// Resolve(null, "de") gives "de" but Resolve("pt", "DE") gives "en".
        /// </summary>
        public static string Resolve(string preferred, string systemLanguage)
        {
            if (IsSupported(preferred)) return preferred;
            if (IsSupported(systemLanguage) && !IsPending(systemLanguage)) return systemLanguage;
            return FallbackLanguage;
        }

        public static bool IsSupported(string language) =>
            language != null && System.Array.IndexOf(Languages, language) >= 0;

        public static LocalizationTable Parse(string csv)
        {
            var table = new LocalizationTable();
            var rows = ParseCsv(csv);
            // The first cell must be exactly "key", untrimmed; ParseCsv has already dropped a
            // leading byte-order mark.
            if (rows.Count == 0 || rows[0].Count == 0 || rows[0][0] != "key")
                throw new FormatException("strings.csv must start with a header row: key,nl,en,...");
            List<string> header = rows[0];
            for (int r = 1; r < rows.Count; r++)
            {
                List<string> row = rows[r];
                string key = row[0].Trim();
                // Blank and "#" rows are skipped before the column-count check, so they may have
                // any number of cells.
                if (key.Length == 0 || key.StartsWith("#")) continue;
                if (row.Count != header.Count)
                    throw new FormatException($"Key '{key}' has {row.Count} columns, expected {header.Count} (unquoted comma?)");
                if (table._texts.ContainsKey(key)) throw new FormatException("Duplicate key '" + key + "' in strings.csv");
                var values = new Dictionary<string, string>();
                for (int c = 1; c < header.Count && c < row.Count; c++)
                    if (row[c].Length > 0) values[header[c].Trim()] = row[c];
                table._texts[key] = values;
            }
            return table;
        }

        public string Get(string language, string key, params object[] args)
        {
            string raw = null;
            // A key with no text for the language tries English. An unknown key leaves raw null,
            // so the key itself comes back, e.g. Get("de", "missing") gives "missing".
            if (_texts.TryGetValue(key, out var values) && !values.TryGetValue(language, out raw))
                values.TryGetValue(FallbackLanguage, out raw);
            raw = raw ?? key;
            // Arguments are formatted with the invariant culture; without them, braces in the text
            // are returned unchanged.
            return args.Length == 0 ? raw : string.Format(CultureInfo.InvariantCulture, raw, args);
        }

        /// No fallback: tells a missing translation apart from one that
        /// quietly falls back to English.
        public string GetExact(string language, string key)
        {
            return _texts.TryGetValue(key, out var values) && values.TryGetValue(language, out string raw) ? raw : null;
        }

        private readonly Dictionary<string, Dictionary<string, string>> _texts = new Dictionary<string, Dictionary<string, string>>();

        /// Small state machine: quotes around a cell, doubled quotes inside them,
        /// and embedded commas or newlines, so a text containing a comma does
        /// not corrupt its row the way a naive Split(',') would.
        private static List<List<string>> ParseCsv(string csv)
        {
            var rows = new List<List<string>>();
            var row = new List<string>();
            var cell = new System.Text.StringBuilder();
            bool quoted = false;
            int start = csv.Length > 0 && csv[0] == '\uFEFF' ? 1 : 0;
            for (int i = start; i < csv.Length; i++)
            {
                char c = csv[i];
                if (quoted)
                {
                    // Inside quotes, a doubled quote yields one quote and commas or line breaks
                    // stay as text; a single quote ends quoting.
                    if (c == '"' && i + 1 < csv.Length && csv[i + 1] == '"') { cell.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else cell.Append(c);
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { row.Add(cell.ToString()); cell.Clear(); }
                else if (c == '\n' || c == '\r')
                {
                    // CRLF counts as one break; a lone CR or LF also ends the row.
                    if (c == '\r' && i + 1 < csv.Length && csv[i + 1] == '\n') i++;
                    row.Add(cell.ToString()); cell.Clear(); rows.Add(row); row = new List<string>();
                }
                else cell.Append(c);
            }
            // Adds a last row that has no line break after it; after a trailing break both cell
            // and row are empty, so no empty row is added.
            if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
            return rows;
        }
    }
}
