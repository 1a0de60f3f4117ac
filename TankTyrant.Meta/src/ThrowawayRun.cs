namespace TankTyrant.Meta
{
    /// <summary>
    /// The throwaway match run, which is not part of this build: it says so and does nothing.
    /// </summary>
    public static class ThrowawayRun
    {
        public const bool Compiled = false;
        /// <summary>
        /// Always false, whatever the arguments.
        /// </summary>
        public static bool Is(string[] args) => false;
    }
}
