using System;

namespace TankTyrant.Meta
{
    // Every field here identifies the person behind the match. Cohort
    // evidence is private by default: the room itself (seed, map size) is
    // always public, and it is enough to reproduce the match.
    //
    // GearScore is NOT in this list and stays public. It is a balance
    // signal (a match won at one tank's strength means that strength is
    // viable at play time), and what the player owns is never
    // a secret: loadouts are already copyable to another account.
    public static class Incognito
    {
        /// <summary>
        /// Matched exactly and case-sensitively by IsPrivate; an unlisted field name is treated as
        /// public.
        /// </summary>
        public static readonly string[] PrivatePilotFields = new[]
        {
            "name", "clanTag", "pilotNumber", "rank", "rankMode", "flags",
            "stickers", "look", "deck", "pet", "hullPaint", "barrelPaint",
        };

        /// <summary>
        /// Kept apart from PrivatePilotFields, so IsPrivate never reports these fields as private.
        /// </summary>
        public static readonly string[] TankFields = new[]
        {
            "gearScore", "tankRank", "kitsFilled", "kitsSockets", "itemScores", "items",
        };

        public const string HostAlias = "@host";

        /// <summary>
        /// Incognito names go through hostText or youText, so the real name never reaches the
        /// viewer. Example: the owner sees youText and everyone else sees hostText.
        /// </summary>
        public static string Display(string name, bool incognito, bool mine, string hostText, string youText)
        {
            if (!incognito) return name;
            return mine ? youText : hostText;
        }

        public static bool IsPrivate(string pilotField)
        {
            return Array.IndexOf(PrivatePilotFields, pilotField) >= 0;
        }
    }
}
