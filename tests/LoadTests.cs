/*
 * Checks what the plugin did while the test host loaded it: the startup log, REPOLib detection,
 * the config folder, the items read from the slot file and the Harmony patches. It also checks the
 * scene scan logged five seconds later. Both tests only read results the host recorded at load
 * time.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Xunit;

namespace ItemPersistenceMod.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoaderRunsAwakeWhichFindsREPOLibReadsTheSlotAndPatchesTheGame()
        {
            Assert.Contains("[Info   :TruckLoot] TruckLoot v1.0.1 by Obvolio has Loaded!", Host.LoadLog);
            Assert.True(ItemPersistenceModBase.repoLibAvailable);
            Assert.True(Directory.Exists(Path.Combine(Paths.ConfigPath, "ItemPersistenceMod")));
            // Exactly one item was held right after load, which the test takes as the slot having
            // been read during Awake.
            Assert.Equal(1, Host.HeldAtLoad);
            foreach (var (type, method) in new[] { (typeof(GameDirector), "OutroStart"), (typeof(LevelGenerator), "GenerateDone"),
                (typeof(RunManager), "ChangeLevel"), (typeof(RunManager), "UpdateLevel"), (typeof(RunManager), "ResetProgress"),
                (typeof(StatsManager), "SaveFileDelete") })
            {
                // Each of the six game methods must carry at least one prefix or postfix whose
                // owner is the plugin's Harmony id, so either patch kind passes.
                HarmonyLib.Patches patches = Harmony.GetPatchInfo(AccessTools.Method(type, method));
                Assert.Contains("TruckLoot", patches.Prefixes.Concat(patches.Postfixes).Select(patch => patch.owner));
            }
        }

        [Fact]
        public void FiveSecondsAfterLoadTheSceneScanLogsEachValuableWithItsValuesAndEachPrefab()
        {
            Assert.Contains("[Info   :TruckLoot] Valuable in scene: Scanned Clock ($90, original $120) at Scanned Clock", Host.LoadLog);
            Assert.Contains("[Info   :TruckLoot] Valuable prefab found: Valuables/01 Tiny/Scanned Ring", Host.LoadLog);
        }
    }
}
