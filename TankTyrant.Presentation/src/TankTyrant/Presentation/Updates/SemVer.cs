/*
 * Orders version strings by numeric major.minor.patch, then by pre-release tag, ignoring build
 * metadata after '+'; Compare splits both strings with Split first.
 */
using System;

namespace TankTyrant.Presentation.Updates {
    /// <summary>Semantic version ordering — a pre-release always sorts BELOW the release with the same major.minor.patch.</summary>
    public static class SemVer
    {
        /// <summary>-1 when a sorts before b, 0 when equal, 1 when after.</summary>
        public static int Compare(string a, string b)
        {
            Split(a, out var ca, out var pa);
            Split(b, out var cb, out var pb);
            for (int i = 0; i < 3; i++) { int c = ca[i].CompareTo(cb[i]); if (c != 0) return c; }
            // With equal cores, no pre-release sorts higher: 1.2.0-beta against 1.2.0 returns -1.
            if (pa is null || pb is null) return pa is null ? (pb is null ? 0 : 1) : -1;
            var da = pa.Split('.'); var db = pb.Split('.');
            for (int i = 0; i < Math.Min(da.Length, db.Length); i++)
            {
                bool na = int.TryParse(da[i], out int ia), nb = int.TryParse(db[i], out int ib);
                // Numbers compare by value and sort below text, text compares ordinally: 2 < 10 <
                // alpha.
                int c = na && nb ? ia.CompareTo(ib) : na ? -1 : nb ? 1 : string.CompareOrdinal(da[i], db[i]);
                if (c != 0) return c;
            }
            // When every shared identifier ties, the longer tag wins, so beta.1 sorts after beta.
            return da.Length.CompareTo(db.Length);
        }

        static void Split(string version, out int[] core, out string preRelease)
        {
            var s = version.Trim().Split('+')[0];
            int dash = s.IndexOf('-');
            preRelease = dash >= 0 ? s[(dash + 1)..] : null;
            var parts = (dash >= 0 ? s[..dash] : s).Split('.');
            core = new int[3];
            // Missing or unparsable parts stay 0, so "1.2" reads as 1.2.0.
            for (int i = 0; i < 3 && i < parts.Length; i++) int.TryParse(parts[i], out core[i]);
        }
    }
}
