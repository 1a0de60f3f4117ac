using Xunit;

namespace TankTyrant.Tests
{
    /// <summary>The game's jobs, played in the player as a person would.</summary>
    public partial class GameTests
    {
        [Fact]
        public void TheStudioSplashLeadsAFirstRunToPilotCreation()
        {
            string data = GameRun.NewData();
            var run = GameRun.Play(data, "wait 10\nexpect create.title\n");
            Assert.True(run.Exit == 0, run.ToString());
        }
    }
}
