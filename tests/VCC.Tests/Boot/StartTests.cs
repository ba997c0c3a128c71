using Xunit;

namespace VCC.Tests.Boot
{
    /// <summary>The start: the host boots the world and the plug-in and runs console lines through it.</summary>
    public class StartTests
    {
        [Fact]
        public void ConsoleLinesReachTheCommandOnceBooted()
        {
            string reply = Play.Run("vcc version", "vcc validate");
            Assert.Contains(Plugin.PluginName + " " + Plugin.PluginVersion, reply);
            Assert.Contains("validate: OK", reply);
        }
    }
}
