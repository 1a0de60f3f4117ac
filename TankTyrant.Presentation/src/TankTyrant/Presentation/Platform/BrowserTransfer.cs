using System;
using System.Text;
using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Platform
{
    /// <summary>Moving a profile between browsers. A code carries what we would lose with local
    /// storage: name, look, and every easy-win tier, checked.</summary>
    public static class BrowserTransfer
    {
        /// <summary>
        /// Every code starts with this marker; Apply refuses anything without it, and ShortIn
        /// refuses anything with it, so the two kinds never get mixed up.
        /// </summary>
        private const string Prefix = "TTB1-";

        // Fixed, not the run's. A short code is meant to be read aloud or typed, so no look-alikes:
        // 0/O, 1/I and L are left out.
        private const string ShortAlphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

        // Eight characters is plenty for a grid.
        private const int ShortLength = 8;

        // One tier per level, each capped, and the tiers together may not reach past the top level.
        private const int TierCount = 18;
        private const int TierCap = 8;
        private const int TopLevel = 16;

        /// <summary>What someone typed, as a short code: everything but letters and digits is
        /// dropped and the rest read in upper case. Null if it is not one.</summary>
        public static string ShortIn(string typed)
        {
            // Null reads as empty, which ends up with the wrong length and so returns null.
            string s = (typed ?? "").Trim();
            // The prefix check runs on the trimmed text before upper-casing, so it only matches
            // the prefix as written.
            if (s.StartsWith(Prefix)) return null;
            StringBuilder sb = new StringBuilder();
            // The case is folded before filtering, so "abcd-2345" and "ABCD 2345" both come out as
            // "ABCD2345".
            s = s.ToUpperInvariant();
            foreach (char c in s)
            {
                if (!char.IsLetterOrDigit(c)) continue;
                sb.Append(c);
            }
            s = sb.ToString();
            // The length is checked after separators are gone: "ABCD-EFGH" is nine characters
            // typed but eight kept.
            if (s.Length != ShortLength) return null;
            // char.IsLetterOrDigit also lets through non-Latin letters and digits, and this
            // membership test is what throws them out.
            foreach (char c in s) if (ShortAlphabet.IndexOf(c) < 0) return null;
            return sb.ToString();
        }

        /// <summary>Two readable blocks of four. A line with no gap in it is the one a chat app
        /// refuses to break, and the code becomes one wide line.</summary>
        public static string Show(string shortCode)
        {
            // Anything that is not exactly eight characters, null included, is handed back
            // unchanged rather than split.
            if (shortCode == null || shortCode.Length != ShortLength) return shortCode;
            return shortCode.Substring(0, ShortLength / 2) + "-" + shortCode.Substring(ShortLength / 2);
        }

        /// <summary>What the code says your name is, without adopting any of it. Null if it does not
        /// decode: this only reads the wording, never the save.</summary>
        public static string NameIn(string code)
        {
            try
            {
                // This undoes the URL-safe alphabet that Make writes. A code shorter than the
                // prefix makes Substring throw, and the catch turns that into null.
                string body = code.Trim().Substring(Prefix.Length).Replace('-', '+').Replace('_', '/');
                // This puts back the padding Make trimmed, for example a 10-character body gets
                // two '=' to make 12.
                body += new string('=', (4 - body.Length % 4) % 4);
                // The whole payload is decoded, but only the name is read; no check is run here.
                return JsonUtility.FromJson<Payload>(Encoding.UTF8.GetString(System.Convert.FromBase64String(body)))?.name;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// JsonUtility only handles serializable types with public fields, so these field names are
        /// the JSON keys inside every code.
        /// </summary>
        [Serializable]
        private sealed class Payload
        {
            public string name;
            public AvatarLook look;
            public int[] tiers;
            public int check;
        }

        // A code and the data it was made from must not come apart in transit, so the payload is
        // summed and the sum rides along.
        private static int Check(Payload p)
        {
            // The hash uses unchecked int arithmetic and is allowed to wrap. Only the name and the
            // tiers are covered, so the look can change without failing the check.
            int h = 17;
            string n = p.name ?? "";
            for (int i = 0; i < n.Length; i++) h = h * 31 + n[i];
            // A null tiers array hashes like an empty one.
            foreach (int t in p.tiers ?? System.Array.Empty<int>()) h = h * 31 + t;
            return h;
        }

        /// <summary>The whole save as one line of text. None of it is secret and none of it is signed:
        /// a code is a copy of what is on this machine, nothing more.</summary>
        public static string Make(PlayerProfile p)
        {
            var payload = new Payload
            {
                name = p.PlayerName ?? "",
                look = p.Avatar,
                tiers = p.EasyTiers ?? new int[TierCount],
            };
            // The check is computed while the check field is still zero, and Check never reads
            // that field, so the value is the same on both ends.
            payload.check = Check(payload);
            string json = JsonUtility.ToJson(payload);
            return Prefix + System.Convert.ToBase64String(Encoding.UTF8.GetBytes(json))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>Write a code in. Returns null on success, otherwise a message key to show, and
        /// changes nothing on failure: a bad code must not cost a player what they already have.</summary>
        public static string Apply(PlayerProfile p, string code)
        {
            code = (code ?? "").Trim();
            if (!code.StartsWith(Prefix)) return "transfer.bad";
            // The decoded payload stays separate from the profile until every test has passed.
            Payload p2;
            int[] keep;
            try
            {
                string body = code.Substring(Prefix.Length).Replace('-', '+').Replace('_', '/');
                body += new string('=', (4 - body.Length % 4) % 4);
                p2 = JsonUtility.FromJson<Payload>(Encoding.UTF8.GetString(System.Convert.FromBase64String(body)));
            }
            catch (Exception) { return "transfer.bad"; }
            // The length, the null and the checksum are all tested before anything in the profile
            // is touched.
            if (p2 == null || p2.tiers == null || p2.tiers.Length != TierCount || p2.check != Check(p2))
                return "transfer.bad";
            // A negative tier or one above the cap is nothing local play can produce, so it is not saved.
            foreach (int t in p2.tiers) if (t < 0 || t > TierCap) return "transfer.bad";
            // The old tiers are kept, because the level test in Economy reads the profile itself
            // and so needs the new tiers put in first.
            keep = p.EasyTiers;
            p.EasyTiers = (int[])p2.tiers.Clone();
            // Tiers that add up past the top level are refused, and the old ones come back.
            if (Economy.NoobLevel(p) > TopLevel) { p.EasyTiers = keep; return "transfer.bad"; }
            // The look is only taken after the tiers are accepted, so a refused code changes
            // nothing.
            if (p2.look != null) p.Avatar = p2.look;
            if (!string.IsNullOrWhiteSpace(p2.name)) p.PlayerName = p2.name;
            return null;
        }
    }
}
