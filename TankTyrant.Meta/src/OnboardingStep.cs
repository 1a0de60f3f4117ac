namespace TankTyrant.Meta
{
    /// <summary>One lesson of the new-player path: a step to do, what it pays,
    /// how many matches it reads, which players it is for, and the page and
    /// mark of the control it is taught on.</summary>
    public sealed class OnboardingStep
    {
        /// <summary>
        /// Matches is the count a step reads against; onboarding compares played matches with it to
        /// decide when dailies start.
        /// </summary>
        public string Id, Task;
        public int Matches;
        public long Reward;
        public bool GamerOnly, CasualOnly, NoobOnly, Silent;
        public string Page, Mark;
    }
}
