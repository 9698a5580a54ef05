// Plays the loader's and the game's part for the tests through the stand-ins in stubs/: the plug-in
// is loaded once, as BepInEx loads it, and each test builds its level in a fresh scene.
using System;
using System.IO;
using System.Xml.Serialization;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ItemPersistenceMod.Tests
{
    public static class Host
    {
        public static readonly string SaveFolder;

        /// <summary>
        /// What the plug-in logged while it loaded and during the 5 s of frames after.
        /// </summary>
        public static readonly string LoadLog;

        /// <summary>
        /// How many items the plug-in held after reading slot1.xml at load.
        /// </summary>
        public static readonly int HeldAtLoad;

        static Host()
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "ItemPersistenceModTests-" + Guid.NewGuid().ToString("N"));
            SaveFolder = Path.Combine(Paths.ConfigPath, "ItemPersistenceMod");
            GameObject managers = new GameObject("Managers");
            UnityEngine.Object.DontDestroyOnLoad(managers);
            managers.AddComponent<RunManager>().levelArena = new Level();
            managers.AddComponent<GameDirector>().currentState = GameDirector.gameState.Main;
            managers.AddComponent<StatsManager>().saveFileCurrent = "slot1.sav";

            Directory.CreateDirectory(SaveFolder);
            WriteSlot("slot1", new SavedItem { PrefabName = "Vase", RotW = 1 });
            Valuable("Scanned Clock", new Vector3(40, 0, 40), 120, 90);
            Prefab("Valuables/01 Tiny/Scanned Ring");

            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            Chainloader.LoadPlugin<REPOLib.Plugin>();
            Chainloader.LoadPlugin<ItemPersistenceModBase>();
            HeldAtLoad = ItemPersistenceModBase.savedValuables.Count;
            Time.Advance(5f);
            Console.SetOut(console);
            LoadLog = log.ToString();
        }

        public static string SlotFile(string slot) => Path.Combine(SaveFolder, slot + ".xml");

        /// <summary>
        /// A new gameplay level in slot1, single player, in game state Main: no save files, nothing held.
        /// </summary>
        public static void NewLevel()
        {
            RunManager.instance.levelCurrent = new Level();
            foreach (string file in Directory.GetFiles(SaveFolder))
            {
                File.Delete(file);
            }
            ItemPersistenceModBase.savedValuables.Clear();
            ItemPersistenceModBase.hasSavedValuables = false;
            SemiFunc.multiplayer = false;
            StatsManager.instance.saveFileCurrent = "slot1.sav";
            SceneManager.LoadScene("Level");
        }

        /// <summary>
        /// A truck room where the spawn clamp expects it, with a 4 x 3 x 12 m collider box.
        /// </summary>
        public static Transform Truck(Vector3 position, Quaternion rotation)
        {
            GameObject truck = new GameObject("Truck");
            truck.transform.position = position;
            truck.transform.rotation = rotation;
            truck.AddComponent<RoomVolume>().Truck = true;
            truck.AddComponent<Collider>().size = new Vector3(4, 3, 12);
            return truck.transform;
        }

        public static ValuableObject Valuable(string name, Vector3 position, float original, float current)
        {
            ValuableObject valuable = new GameObject(name).AddComponent<ValuableObject>();
            valuable.transform.position = position;
            valuable.dollarValueOriginal = original;
            valuable.dollarValueCurrent = current;
            return valuable;
        }

        public static GameObject Prefab(string path)
        {
            GameObject prefab = Valuable(path.Substring(path.LastIndexOf('/') + 1), Vector3.zero, 50, 50).gameObject;
            Resources.Register(path, prefab);
            return prefab;
        }

        public static void WriteSlot(string slot, params SavedItem[] items)
        {
            SaveData data = new SaveData();
            data.Items.AddRange(items);
            using (StreamWriter writer = new StreamWriter(SlotFile(slot)))
            {
                new XmlSerializer(typeof(SaveData)).Serialize(writer, data);
            }
        }

        public static SaveData ReadSlot(string slot)
        {
            using (StreamReader reader = new StreamReader(SlotFile(slot)))
            {
                return (SaveData)new XmlSerializer(typeof(SaveData)).Deserialize(reader);
            }
        }

        public static void Hold(string prefabName)
        {
            ItemPersistenceModBase.savedValuables.Add(new SerializedValuable { prefabName = prefabName, rotation = Quaternion.identity });
            ItemPersistenceModBase.hasSavedValuables = true;
        }
    }
}
