// Stand-in for the engine: a virtual clock that only the host advances.
namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static double realtimeSinceStartupAsDouble { get; private set; }
        public static float timeScale { get; set; } = 1f;

        /// <summary>Stand-in hook: the host starts a frame that lasts unscaledDt seconds.</summary>
        public static void AdvanceFrame(float unscaledDt)
        {
            frameCount++;
            unscaledDeltaTime = unscaledDt;
            unscaledTime += unscaledDt;
            realtimeSinceStartupAsDouble += unscaledDt;
            deltaTime = unscaledDt * timeScale;
            time += deltaTime;
        }
    }
}
