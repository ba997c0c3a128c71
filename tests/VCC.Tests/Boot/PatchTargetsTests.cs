using HarmonyLib;
using Xunit;

namespace VCC.Tests.Boot
{
    /// <summary>Every Harmony patch of the plug-in finds its target in the game.</summary>
    public class PatchTargetsTests
    {
        [Fact]
        public void PatchAllFindsEveryTarget()
        {
            var harmony = new Harmony("vcc.tests.patchtargets");
            try
            {
                harmony.PatchAll(typeof(VCC.Plugin).Assembly);
                Assert.NotEmpty(harmony.GetPatchedMethods());
            }
            finally
            {
                harmony.UnpatchAll(harmony.Id);
            }
        }
    }
}
