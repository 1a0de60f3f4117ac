namespace TankTyrant.Presentation.Platform
{
    /// <summary>Web build switches and the links the game hands out.</summary>
    public static class WebPlay
    {
        /// <summary>
        /// These are compile-time constants, so they are baked into anything that reads them.
        /// </summary>
        public const bool On = false;
        public const string FullGameUrl = "https://game-home.example/#download";
        public const string WishlistUrl = "https://game-home.example/#download";
        public const bool Public = true;
        /// <summary>
        /// MaxLevel has the same value as TopLevel in BrowserTransfer, but the two are separate
        /// constants.
        /// </summary>
        public const int MaxLevel = 16;
        public const int WishlistLevel = 10;
        public const int WishlistAgainLevel = 15;
        public const string BetaUrl = "https://discord.gg/INVITE_CODE";

        public static void OpenWishlist() { Open(WishlistUrl); }
        /// <summary>
        /// This opens GameApp.WebsiteHome, not FullGameUrl.
        /// </summary>
        public static void OpenFullGame() { Open(TankTyrant.Presentation.Game.GameApp.WebsiteHome); }
        public static void OpenBeta() { Open(BetaUrl); }

        /// <summary>Hand a link to the system, so the player sees it in their own browser.</summary>
        public static void Open(string url)
        {
            UnityEngine.Application.OpenURL(url);
        }
        public static void Copy(string text)
        {
            // This replaces whatever the player had on the clipboard.
            UnityEngine.GUIUtility.systemCopyBuffer = text;
        }
    }
}
