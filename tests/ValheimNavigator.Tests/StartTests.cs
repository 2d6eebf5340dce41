using Xunit;

namespace ValheimNavigator.Tests
{
    public class StartTests
    {
        // The host loads the world and the plug-in, whose console command answers (a missing or unknown
        // verb gets the usage) and whose panel shows.
        [Fact]
        public void PluginLoadsAnswersTheConsoleAndShowsItsPanel()
        {
            string output = HostProcess.Run(null, "navigator", "map shift", "show");
            Assert.Contains("ValheimNavigator 0.2.3 loaded", output);
            Assert.Contains(ConsoleTests.Usage, output);
            Assert.Contains("text ValheimNavigator_Panel/Title: Valheim Navigator", output);
        }
    }
}
