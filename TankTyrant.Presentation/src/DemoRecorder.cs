using System.Collections;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Dev-only demo recording hook. Currently switched off; Run does nothing.
    /// </summary>
    public static class DemoRecorder
    {
        // Recording pipeline is off; Run is a no-op.
        public const bool Active = false;

        internal static IEnumerator Run(GameApp app)
        {
            // The yield break keeps this an iterator, so callers can start it as a coroutine and
            // it finishes immediately.
            yield break;
        }
    }
}
