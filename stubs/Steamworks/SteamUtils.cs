// Stand-in for Steam: the device questions and the on-screen keyboard, which here is no Deck and shows nothing.
namespace Steamworks
{
    public enum EFloatingGamepadTextInputMode
    {
        k_EFloatingGamepadTextInputModeModeSingleLine,
    }

    public static class SteamUtils
    {
        public static bool IsSteamRunningOnSteamDeck() => false;

        /// <summary>False: no keyboard is shown, as Steam answers off a Deck.</summary>
        public static bool ShowFloatingGamepadTextInput(EFloatingGamepadTextInputMode eKeyboardMode,
            int nTextFieldXPosition, int nTextFieldYPosition, int nTextFieldWidth, int nTextFieldHeight) => false;
    }
}
