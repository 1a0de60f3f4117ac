using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>Keeps a windowed desktop game at least 1280x720, or the screen's size where that is
    /// smaller, by asking for a larger resolution when the window comes out too small.</summary>
    public static class WindowMinimum
    {
        public const int Width = 1280;
        public const int Height = 720;
        private static Vector2Int _checked;
        private static Vector2Int _asked;
        private static float _askedAt;
        private static Vector2Int _askedFrom;

        /// <summary>
        /// Each side is capped at the screen size, and never falls below 1; a 1366x768 screen gives
        /// 1280x720 and a 1024x600 screen gives 1024x600.
        /// </summary>
        public static Vector2Int For(int screenWidth, int screenHeight) => new Vector2Int(
            Mathf.Min(Width, Mathf.Max(1, screenWidth)), Mathf.Min(Height, Mathf.Max(1, screenHeight)));

        /// <summary>The given size grown to at least the minimum for the screen.</summary>
        public static Vector2Int Grow(int width, int height, int screenWidth, int screenHeight)
        {
            var w = For(screenWidth, screenHeight);
            return new Vector2Int(Mathf.Max(width, w.x), Mathf.Max(height, w.y));
        }

        public static void Tick()
        {
            if (Application.isMobilePlatform || Application.isEditor || Application.platform == RuntimePlatform.WebGLPlayer
                || Screen.fullScreenMode != FullScreenMode.Windowed) return;
            var size = new Vector2Int(Screen.width, Screen.height);
            // A size that has been checked already is not looked at again until the window
            // changes.
            if (size == _checked) return;
            // After a request, other sizes are ignored for half a second while the window catches
            // up.
            if (_asked != default && Time.unscaledTime < _askedAt + 0.5f) return;
            var display = Display.main;
            var want = Grow(size.x, size.y, display.systemWidth, display.systemHeight);
            // When the window comes back at the size it was before the request, the platform
            // refused it; that size is accepted so the request is not repeated on every frame.
            if (want == size || size == _askedFrom) { _checked = size; _asked = default; return; }
            Debug.Log($"[Window] {size.x}x{size.y} is below the minimum on a {display.systemWidth}x{display.systemHeight} screen: {want.x}x{want.y}");
            _askedFrom = size;
            _asked = want;
            _askedAt = Time.unscaledTime;
            // Only the window's size is raised; it stays windowed.
            Screen.SetResolution(want.x, want.y, FullScreenMode.Windowed);
        }
    }
}
