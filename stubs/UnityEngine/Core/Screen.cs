// Stand-in for the engine: one display (1280x800 unless the player sets another), the game filling it.
namespace UnityEngine
{
    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3,
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 800;
        public static float dpi => 96f;
        public static Rect safeArea => new Rect(0f, 0f, width, height);
        public static FullScreenMode fullScreenMode { get; private set; } = FullScreenMode.FullScreenWindow;
        public static Resolution currentResolution => new Resolution { width = width, height = height };
        /// <summary>
        /// Only the one current size is listed, whereas Unity lists every full-screen resolution
        /// the display supports.
        /// </summary>
        public static Resolution[] resolutions => new[] { currentResolution };

        /// <summary>Stand-in hook: the display's size (set before boot).</summary>
        public static void SetDisplay(int displayWidth, int displayHeight) => (width, height) = (displayWidth, displayHeight);

        /// <summary>The display has one size: only the mode changes.</summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) => fullScreenMode = fullscreenMode;
    }

    public class Display
    {
        public static Display main { get; } = new Display();
        public int systemWidth => Screen.width;
        public int systemHeight => Screen.height;
    }

    public enum ColorSpace
    {
        Gamma = 0,
        Linear = 1,
    }

    public static class QualitySettings
    {
        /// <summary>
        /// Fixed at Linear here, whereas in Unity it follows the project's color space setting.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        public static int vSyncCount { get; set; }
    }

    /// <summary>A machine without a graphics device: no GPU formats, no texture copies.</summary>
    public static class SystemInfo
    {
        public static string graphicsDeviceName => "Null Device";
        public static int graphicsMemorySize => 0;
        public static int graphicsShaderLevel => 0;
        public static int systemMemorySize => (int)(System.GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static string deviceModel => System.Environment.MachineName;
        public static UnityEngine.Rendering.CopyTextureSupport copyTextureSupport => UnityEngine.Rendering.CopyTextureSupport.None;
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => false;
        public static bool SupportsTextureFormat(TextureFormat format) => false;
    }
}
