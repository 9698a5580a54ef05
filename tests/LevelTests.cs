/*
 * Tests the truck round trip. GameDirector.OutroStart records valuables relative to the truck in
 * the slot file, and LevelGenerator.GenerateDone plus five seconds of game time spawns them back
 * into a new truck. Each test starts from Host.NewLevel and builds its scene through the Host
 * helpers. It then drives the game's own entry points and checks either the slot file or the
 * spawned objects. The arena level and the REPOLib and multiplayer spawn routes each get their own
 * cases.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ItemPersistenceMod.Tests
{
    public class LevelTests
    {
        /// <summary>
        /// A 90 degree turn about the Y axis (sine and cosine of 45 degrees in y and w), so
        /// truck-relative offsets differ from world offsets and a missing transform shows up as a
        /// failure.
        /// </summary>
        private static readonly Quaternion QuarterTurn = new Quaternion(0f, 0.70710677f, 0f, 0.70710677f);

        /// <summary>
        /// Compares positions, and also the x, y, z parts of quaternions, within a straight-line
        /// distance of 0.001 to absorb float error from the transform math.
        /// </summary>
        private static void AssertNear(Vector3 expected, Vector3 actual)
        {
            Assert.True(Vector3.Distance(expected, actual) < 0.001f, $"expected {expected}, got {actual}");
        }

        /// <summary>
        /// Triggers restore the way a level load does, then advances five seconds of game time
        /// before looking; Single fails the test if the saved valuable spawned zero times or more
        /// than once.
        /// </summary>
        private static ValuableObject RunRestore(string name)
        {
            new GameObject("Level Generator").AddComponent<LevelGenerator>().GenerateDone();
            Time.Advance(5f);
            return Object.FindObjectsOfType<ValuableObject>().Single(valuable => valuable.name == name + "(Clone)");
        }

        [Fact]
        public void OutroStoresJustTheValuablesInTheTruckRelativeToItAndAnEmptyTruckDeletesTheFile()
        {
            Host.NewLevel();
            Transform truck = Host.Truck(new Vector3(0, 1, -17), QuarterTurn);
            // The vase sits at truck-local (0.5, 0.5, 1) and is turned by (0.6, 0, 0, 0.8)
            // relative to the truck, so the saved values can be compared with those local figures
            // directly.
            ValuableObject seen = Host.Valuable("Vase(Clone)", truck.TransformPoint(new Vector3(0.5f, 0.5f, 1)), 300, 250);
            seen.transform.rotation = truck.rotation * new Quaternion(0.6f, 0f, 0f, 0.8f);
            // Listing the truck's RoomVolume in the vase's RoomVolumeCheck marks it as inside the
            // truck; the gold bar has no such check and sits 5.5 units along world z from the
            // truck centre, yet is still expected in the file, while the clock at (30, 1, 30) is
            // not.
            seen.gameObject.AddComponent<RoomVolumeCheck>().CurrentRooms.Add(truck.GetComponent<RoomVolume>());
            Host.Valuable("Gold Bar", truck.position + new Vector3(0, 0, 5.5f), 1000, 1000);
            Host.Valuable("Clock", new Vector3(30, 1, 30), 80, 80);

            GameDirector.instance.OutroStart();

            SavedItem[] items = Host.ReadSlot("slot1").Items.ToArray();
            // The expected order matches creation order, and the (Clone) suffix of the vase's
            // object name must not appear in the saved prefab name.
            Assert.Equal(new[] { "Vase", "Gold Bar" }, items.Select(item => item.PrefabName));
            AssertNear(new Vector3(0.5f, 0.5f, 1), new Vector3(items[0].PosX, items[0].PosY, items[0].PosZ));
            // Only the x, y, z parts of the relative rotation are compared; w is left out.
            AssertNear(new Vector3(0.6f, 0f, 0f), new Vector3(items[0].RotX, items[0].RotY, items[0].RotZ));
            Assert.Equal((300f, 250f), (items[0].DollarValueOriginal, items[0].DollarValueCurrent));

            // In a fresh scene with an empty truck, the outro is expected to leave no slot file at
            // all.
            UnityEngine.SceneManagement.SceneManager.LoadScene("Next");
            Host.Truck(new Vector3(0, 1, -17), Quaternion.identity);
            GameDirector.instance.OutroStart();
            Assert.False(File.Exists(Host.SlotFile("slot1")));
        }

        [Fact]
        public void OutroInTheArenaDropsTheSlotFileAndTheHeldItemsAndWritesNothing()
        {
            Host.NewLevel();
            Host.WriteSlot("slot1", new SavedItem { PrefabName = "Vase" });
            Host.Hold("Vase");
            Transform truck = Host.Truck(new Vector3(0, 1, -17), Quaternion.identity);
            Host.Valuable("Gold Bar", truck.position, 1000, 1000);
            // Pointing the current level at the arena is what makes OutroStart drop everything,
            // even though a gold bar sits at the truck's centre.
            RunManager.instance.levelCurrent = RunManager.instance.levelArena;

            GameDirector.instance.OutroStart();

            Assert.False(File.Exists(Host.SlotFile("slot1")));
            Assert.Empty(ItemPersistenceModBase.savedValuables);
        }

        [Fact]
        public void GenerateDoneSpawnsEachSavedValuableInTheNewTruckWithItsValuesAndRewritesTheFile()
        {
            Host.NewLevel();
            Host.Prefab("Valuables/03 Medium/Vase");
            Host.WriteSlot("slot1", new SavedItem { PrefabName = "Vase", PosX = 0.5f, PosY = -1f, PosZ = 1f,
                RotX = 0.6f, RotW = 0.8f, DollarValueOriginal = 300, DollarValueCurrent = 250 });
            Transform truck = Host.Truck(new Vector3(0, 1, -17), QuarterTurn);

            ValuableObject spawned = RunRestore("Vase");

            // Worked example: the truck sits at y = 1 and its Y turn leaves heights alone, so the
            // saved offset y of -1 maps to world y 0; the test nevertheless expects the vase at y
            // 0.4, with x and z taken from the transformed point.
            Vector3 saved = truck.TransformPoint(new Vector3(0.5f, -1f, 1f));
            AssertNear(new Vector3(saved.x, 0.4f, saved.z), spawned.transform.position);
            Quaternion rotation = spawned.transform.rotation, expected = truck.rotation * new Quaternion(0.6f, 0f, 0f, 0.8f);
            AssertNear(new Vector3(expected.x, expected.y, expected.z), new Vector3(rotation.x, rotation.y, rotation.z));
            Assert.Equal((300f, 250f, true), (spawned.dollarValueOriginal, spawned.dollarValueCurrent, spawned.dollarValueSet));
            // After the spawn the file is written again from the new position: 0.4 minus the
            // truck's height of 1 gives the stored offset y of -0.6.
            Assert.Equal(-0.6f, Host.ReadSlot("slot1").Items.Single().PosY, 3);
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void REPOLibAndMultiplayerRoutesSpawnTheValuable(bool throughREPOLib, bool multiplayer)
        {
            Host.NewLevel();
            string name = throughREPOLib ? "Modded Idol" : "Network Vase";
            // The REPOLib case registers a live valuable object as the prefab, while the other
            // case loads a prefab under a Valuables resource path with multiplayer on; both must
            // end with the saved current value of 60, not the original 70.
            GameObject prefab = throughREPOLib ? Host.Valuable(name, Vector3.zero, 50, 50).gameObject : Host.Prefab("Valuables/01 Tiny/" + name);
            if (throughREPOLib)
            {
                REPOLib.Modules.Valuables.RegisterValuable(prefab);
            }
            SemiFunc.multiplayer = multiplayer;
            Host.WriteSlot("slot1", new SavedItem { PrefabName = name, RotW = 1, DollarValueOriginal = 70, DollarValueCurrent = 60 });
            Host.Truck(new Vector3(0, 1, -17), Quaternion.identity);

            Assert.Equal(60f, RunRestore(name).dollarValueCurrent);
        }
    }
}
