/*
 * Tests how the plugin ties its held items to the game's current save slot. It covers which slot
 * file is written after level changes, deletes and resets, when the file is read back on the main
 * menu and on scene loads, and parsing of the line-based text format. Each test starts from
 * Host.NewLevel and changes StatsManager or RunManager state through game calls. It then checks
 * the slot files and the static savedValuables list and hasSavedValuables flag on
 * ItemPersistenceModBase.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace ItemPersistenceMod.Tests
{
    public class SlotTests
    {
        [Fact]
        public void SlotFollowsTheSaveFileAfterEachLevelChangeAndTheMainMenuWritesWhatIsHeld()
        {
            // Each of the three RunManager calls must pick up the save file name set just before
            // it, so the write afterwards lands in slot2 and never in the default slot1.
            foreach (Action<RunManager> change in new Action<RunManager>[] { run => run.ChangeLevel(true, false),
                run => run.UpdateLevel("Level", 1, false), run => run.ResetProgress() })
            {
                Host.NewLevel();
                StatsManager.instance.saveFileCurrent = "slot2.sav";
                change(RunManager.instance);
                Host.Hold("Vase");
                ItemPersistenceModBase.SaveValuablesToFile();
                Assert.True(File.Exists(Host.SlotFile("slot2")));
                Assert.False(File.Exists(Host.SlotFile("slot1")));
            }

            // The file is removed first so that its presence afterwards proves the main menu
            // change wrote it, holding the vase from the last loop pass.
            File.Delete(Host.SlotFile("slot2"));
            RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.MainMenu);
            Assert.Equal("Vase", Host.ReadSlot("slot2").Items.Single().PrefabName);
        }

        [Fact]
        public void DeletingASlotDeletesItsFileAndDropsTheHeldItemsOnlyForTheCurrentSlot()
        {
            Host.NewLevel();
            Host.WriteSlot("slot2", new SavedItem { PrefabName = "Vase" });
            Host.Hold("Vase");
            // slot2 is not the current slot here, so its file goes but the held vase stays;
            // deleting slot1 afterwards also empties the list and clears the flag.
            StatsManager.instance.SaveFileDelete("slot2.sav");
            Assert.False(File.Exists(Host.SlotFile("slot2")));
            Assert.Single(ItemPersistenceModBase.savedValuables);

            Host.WriteSlot("slot1", new SavedItem { PrefabName = "Vase" });
            StatsManager.instance.SaveFileDelete("slot1.sav");
            Assert.False(File.Exists(Host.SlotFile("slot1")));
            Assert.Empty(ItemPersistenceModBase.savedValuables);
            Assert.False(ItemPersistenceModBase.hasSavedValuables);
        }

        [Fact]
        public void MainMenuAndSceneLoadsReadTheFileAgainOnlyWhileNothingIsHeld()
        {
            Host.NewLevel();
            Host.WriteSlot("slot1", new SavedItem { PrefabName = "Vase", RotW = 1 });
            new GameObject("Menu").AddComponent<MainMenuOpen>();
            // The flag is cleared first so the assertion below shows that the menu read, five
            // seconds later, set it again.
            ItemPersistenceModBase.forceLoadOnNextLevel = false;
            Time.Advance(5f);
            Assert.Equal("Vase", ItemPersistenceModBase.savedValuables.Single().prefabName);
            Assert.True(ItemPersistenceModBase.forceLoadOnNextLevel);

            ItemPersistenceModBase.savedValuables.Clear();
            // With the clock held, a scene load must keep it rather than replace it with the vase
            // from the file.
            Host.Hold("Clock");
            SceneManager.LoadScene("Next");
            Assert.Equal("Clock", ItemPersistenceModBase.savedValuables.Single().prefabName);

            ItemPersistenceModBase.savedValuables.Clear();
            // Both the list and hasSavedValuables are reset so that nothing counts as held, and
            // the next scene load reads the vase back from the file.
            ItemPersistenceModBase.hasSavedValuables = false;
            SceneManager.LoadScene("Next");
            Assert.Equal("Vase", ItemPersistenceModBase.savedValuables.Single().prefabName);
        }

        [Fact]
        public void SlotFileInTheTextFormatIsReadIntoTheHeldItems()
        {
            Host.NewLevel();
            // Writes the text format by hand: a header with the slot id and item count, then one
            // block per item between dashed lines, giving position, rotation as x, y, z, w, and a
            // value line with current before original.
            File.WriteAllText(Host.SlotFile("slot1"), string.Join("\r\n", "ItemPersistenceMod Save File - today", "SaveID: slot1",
                "Items: 2", "------------------------------------------",
                "Item: Vase", "  Position: (0.5, -1, 1.25)", "  Rotation: (0.6, 0, 0, 0.8)", "  Value: $250 (Original: $300)",
                "------------------------------------------",
                "Item: Gold Bar", "  Position: (1, 0, 2)", "  Rotation: (0, 0, 0, 1)", "  Value: $1000 (Original: $1200)",
                "------------------------------------------"));
            SceneManager.LoadScene("Next");

            SerializedValuable[] held = ItemPersistenceModBase.savedValuables.ToArray();
            Assert.Equal(new[] { "Vase", "Gold Bar" }, held.Select(item => item.prefabName));
            // One interpolated string checks all four fields of the first item at once; the value
            // line's $250 and $300 must become current 250 and original 300.
            Assert.Equal("(0.5, -1, 1.25) (0.6, 0, 0, 0.8) 250 300",
                $"{held[0].relativePosition} {held[0].rotation} {held[0].dollarValueCurrent} {held[0].dollarValueOriginal}");
            Assert.Equal((1000f, 1200f), (held[1].dollarValueCurrent, held[1].dollarValueOriginal));
        }

        [Fact]
        public void QuitWritesTheHeldItems()
        {
            Host.NewLevel();
            Host.Hold("Vase");
            // Application.Quit must write the held vase into the current slot file.
            Application.Quit();
            Assert.Equal("Vase", Host.ReadSlot("slot1").Items.Single().PrefabName);
        }

        [Fact]
        public void ResetClearsWhatIsHeldAndDeletesTheSlotFile()
        {
            Host.NewLevel();
            Host.WriteSlot("slot1", new SavedItem { PrefabName = "Vase" });
            Host.Hold("Vase");
            // ResetModState empties the held list and deletes the current slot's file in one call.
            ItemPersistenceModBase.ResetModState();
            Assert.Empty(ItemPersistenceModBase.savedValuables);
            Assert.False(File.Exists(Host.SlotFile("slot1")));
        }
    }
}
