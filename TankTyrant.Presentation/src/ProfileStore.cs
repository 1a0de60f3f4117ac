/*
 * Loads, normalizes and saves the player profile as profile.json under Unity's persistent data
 * path, copying one over from the older DefaultCompany folder when none exists yet. A tool run,
 * detected from the command line, gets a fresh profile that is never written. Load falls back to a
 * new profile whenever the file is missing, unreadable, has no tanks or is older than version 2.
 * Normalize brings local and cloud profiles up to the current rules, and Save notifies GameServer
 * before writing while SaveLocal only writes.
 */
using System;
using System.IO;
using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public static class ProfileStore
    {
        /// <summary>Lancé comme outil : un profil jetable, jamais enregistré.</summary>
        public static readonly bool Throwaway = ThrowawayRun.Is(Environment.GetCommandLineArgs());

        private static string FilePath
        {
            get
            {
                var dir = Application.persistentDataPath;
                return Path.Combine(dir, "profile.json");
            }
        }

        /// <summary>
        /// L'ancien emplacement du profil, sous DefaultCompany.
        /// </summary>
        private static string OldDefaultCompanyPath()
        {
            // The persistent path ends in a company folder and a product folder, so going up two
            // levels reaches the folder that holds company folders. Null when no such ancestor
            // exists.
            var root = Directory.GetParent(Application.persistentDataPath)?.Parent;
            return root == null
                ? null
                : Path.Combine(root.FullName, "DefaultCompany", Application.productName, "profile.json");
        }

        /// <summary>On repart de zéro : l'ancien profil effacé, le nouveau sauvegardé.</summary>
        public static PlayerProfile Reset()
        {
            try
            {
                var stale = OldDefaultCompanyPath();
                // Deleting the old copy keeps a later migration from bringing the discarded
                // profile back. Failure here is only logged and the reset continues.
                if (stale != null && File.Exists(stale)) File.Delete(stale);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Old profile could not be removed: " + e.Message);
            }

            var fresh = PlayerProfile.CreateNew();
            // Goes through Save, so GameServer is notified, and nothing is written on a tool run.
            Save(fresh);
            return fresh;
        }

        /// <summary>Copie le profil de l'ancien emplacement s'il n'en existe pas encore.</summary>
        private static void MigrateFromDefaultCompany()
        {
            try
            {
                // An existing current profile is never overwritten, and the old file is copied,
                // not moved.
                if (File.Exists(FilePath)) return;
                var root = Directory.GetParent(Application.persistentDataPath)?.Parent;
                if (root == null) return;
                var old = Path.Combine(root.FullName, "DefaultCompany", Application.productName, "profile.json");
                if (!File.Exists(old)) return;
                // The persistent folder may not exist yet, and File.Copy needs it.
                Directory.CreateDirectory(Application.persistentDataPath);
                File.Copy(old, FilePath);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Old profile could not be moved: " + e.Message);
            }
        }

        public static PlayerProfile Load()
        {
            if (Throwaway)
            {
                Debug.Log("Tool run: a throwaway profile, never saved");
                return PlayerProfile.CreateNew();
            }

            // Runs before the read so a freshly copied file is the one loaded.
            MigrateFromDefaultCompany();
            try
            {
                if (File.Exists(FilePath))
                {
                    var loaded = JsonUtility.FromJson<PlayerProfile>(File.ReadAllText(FilePath));
                    // A profile with no tanks or a version below 2 is ignored, and a null Tanks
                    // list throws into the catch; either way a new profile is returned and the
                    // file on disk is left as it is.
                    if (loaded != null && loaded.Tanks.Count > 0 && loaded.Version >= 2)
                    {
                        Normalize(loaded);
                        return loaded;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("Profile could not be read, starting fresh: " + e.Message);
            }
            return PlayerProfile.CreateNew();
        }

        /// <summary>
        /// Ramène tout profil, fraîchement lu ou reçu du nuage, aux règles en
        /// vigueur.
        /// </summary>
        public static void Normalize(PlayerProfile profile, bool fromCloud = false)
        {
            // A missing or short token array is replaced by nine zeros, and any shorter existing
            // values are dropped.
            if (profile.Tokens == null || profile.Tokens.Length < 9)
                profile.Tokens = new int[9];
            // Recomputed on every normalize; 3 bought slots give 28.
            profile.InventorySlots = 25 + profile.InventorySlotsBought;
            // Pending Tyrium is handled only for local profiles, never for cloud ones.
            if (profile.PendingTyrium > 0 && !fromCloud) Tyrium.KeepPending(profile);
            profile.Avatar ??= new AvatarLook();
            profile.Avatar.Normalize();
            Cosmetics.MigrateRenamed(profile);
            Economy.MigrateRemovedKits(profile);
            Economy.MigrateOldStyleModules(profile);
            Economy.MigrateRemovedItems(profile);
            RankedRanks.Split(profile);
            RankedRanks.CountOldMatches(profile);
            BetaSets.MarkGifts(profile);
            Medals.DropUnearned(profile);
            MatchSettle.SeedRecent(profile);
            // Une seule fois, les cosmétiques possédés sont vidés puis
            // recomplétés ; ceux portés d'un rang sont remis si besoin.
            if (!profile.CosmeticsRelocked)
            {
                profile.OwnedCosmetics.Clear();
                profile.CosmeticsRelocked = true;
            }
            // Checked before Complete and StripUnowned run: true when any owned key contains '@'
            // and its text before the first '@' is a rank reward, e.g. "x@y" tests "x".
            bool hadUnearned = profile.OwnedCosmetics.Exists(k => k.Contains("@")
                && Cosmetics.RankRewards.Contains(k.Substring(0, k.IndexOf('@'))));
            BetaSets.Complete(profile);
            ChibiCatalog.StripUnowned(profile);
            if (hadUnearned) BetaSets.WearAgain(profile);
            // Saves only when onboarding migration reports a change, and never for a cloud
            // profile.
            if (Onboarding.Migrate(profile) && !fromCloud) Save(profile);
        }

        public static void Save(PlayerProfile profile)
        {
            if (Throwaway) return;
            // The server is notified before the write, even if the write then fails.
            GameServer.NoteSaved(profile);
            SaveLocal(profile);
        }

        /// <summary>
        /// Écrit sans marquer l'édition : pour garder le fichier à jour sur un
        /// profil qu'on reçoit, lequel ne doit surtout pas repartir en ligne.
        /// </summary>
        public static void SaveLocal(PlayerProfile profile)
        {
            if (Throwaway) return;
            try
            {
                // Write errors are only logged, so a failed save leaves the previous file in
                // place.
                File.WriteAllText(FilePath, JsonUtility.ToJson(profile));
            }
            catch (Exception e)
            {
                Debug.LogWarning("Profile could not be saved: " + e.Message);
            }
        }
    }
}
