// Stand-in for Steam: Steam Input, which here manages no pads, so the game keeps its own button glyphs.
namespace Steamworks
{
    public struct InputHandle_t
    {
    }

    public enum ESteamInputType
    {
    }

    public enum EInputActionOrigin
    {
    }

    public enum ESteamInputGlyphSize
    {
        k_ESteamInputGlyphSize_Small,
    }

    public enum EXboxOrigin
    {
        k_EXboxOrigin_A,
        k_EXboxOrigin_B,
        k_EXboxOrigin_X,
        k_EXboxOrigin_Y,
        k_EXboxOrigin_LeftBumper,
        k_EXboxOrigin_RightBumper,
        k_EXboxOrigin_Menu,
        k_EXboxOrigin_View,
        k_EXboxOrigin_LeftTrigger_Pull,
        k_EXboxOrigin_RightTrigger_Pull,
        k_EXboxOrigin_LeftStick_Click,
        k_EXboxOrigin_RightStick_Click,
        k_EXboxOrigin_DPad_North,
        k_EXboxOrigin_DPad_South,
        k_EXboxOrigin_DPad_West,
        k_EXboxOrigin_DPad_East,
    }

    public static class SteamInput
    {
        public static bool Init(bool bExplicitlyCallRunFrame) => SteamAPI.Running;

        /// <summary>The host's pads reach the game through the engine, not through Steam: none here.</summary>
        public static int GetConnectedControllers(InputHandle_t[] handlesOut) => 0;

        public static ESteamInputType GetInputTypeForHandle(InputHandle_t inputHandle) => default;

        public static EInputActionOrigin GetActionOriginFromXboxOrigin(InputHandle_t inputHandle, EXboxOrigin eOrigin) => default;

        /// <summary>No picture: the game shows its letter instead.</summary>
        public static string GetGlyphPNGForActionOrigin(EInputActionOrigin eOrigin, ESteamInputGlyphSize eSize, uint unFlags) => null;
    }
}
