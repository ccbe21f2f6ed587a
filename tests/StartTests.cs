/*
 * Runs the plugin in a HostRun with scene Town_Grove and command status, then checks the readiness
 * and entrance lines in its output and the expected text in its config.
 */
using Xunit;

namespace GarreRel.FatePermanentStorage.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoaderStartsThePluginAndTheGroveGetsItsEntrance()
        {
            using var host = new HostRun();
            string output = host.Run("Town_Grove", "status");
            Assert.Contains("FATE Permanent Storage 0.8.7 ready.", output);
            Assert.Contains("Storage entrance placed in RealmOfGood at (395.60, 0.05, 279.80)", output);
            string config = host.ConfigFile;
            // Each entry is a plain substring check, so section headers and key-value lines pass
            // wherever they appear.
            foreach (string key in new[] { "GoldUnlockCost", "MimicChestDropChance", "ManualPosition", "Offset", "[Walls]", "[Floors]", "Name = Storage Keeper", "Model = 0", "ModelName = DreyaTheHealer" })
                Assert.Contains(key, config);
        }
    }
}
