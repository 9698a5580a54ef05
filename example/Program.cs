// Starts the plug-in as the loader and the game would, through the stand-ins in stubs/: one level
// ends with valuables in the truck, and the next level gets them back in its truck.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using ItemPersistenceMod;
using UnityEngine;
using UnityEngine.SceneManagement;

Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "example-config");
GameObject managers = new GameObject("Managers");
UnityEngine.Object.DontDestroyOnLoad(managers);
RunManager run = managers.AddComponent<RunManager>();
run.levelMainMenu = new Level();
run.levelLobbyMenu = new Level();
run.levelShop = new Level();
run.levelLobby = new Level();
run.levelArena = new Level();
run.levelCurrent = new Level();
managers.AddComponent<GameDirector>().currentState = GameDirector.gameState.Main;
managers.AddComponent<StatsManager>().saveFileCurrent = "slot1.sav";
Chainloader.LoadPlugin<ItemPersistenceModBase>();

// Level one: the vase is in the truck room, the gold bar only within the truck's collider box, and
// the clock far outside.
SceneManager.LoadScene("Level 1");
Transform truck = Truck(Quaternion.identity);
ValuableObject vase = Valuable("Valuable Vase", "Valuables/03 Medium", new Vector3(0.5f, 1.5f, -16f), 300f, 250f);
vase.gameObject.AddComponent<RoomVolumeCheck>().CurrentRooms.Add(truck.GetComponent<RoomVolume>());
Valuable("Valuable Gold Bar", "Valuables/01 Tiny", new Vector3(-1f, 1.2f, -22f), 1000f, 900f);
Valuable("Valuable Clock", "Valuables/02 Small", new Vector3(25f, 1f, 10f), 80f, 80f);
GameDirector.instance.OutroStart();
Console.WriteLine(File.ReadAllText(Path.Combine(Paths.ConfigPath, "ItemPersistenceMod", "slot1.xml")));

// The next level: a new truck, turned round, and the restore that GenerateDone starts.
SceneManager.LoadScene("Level 2");
Truck(new Quaternion(0f, 1f, 0f, 0f));
new GameObject("Level Generator").AddComponent<LevelGenerator>().GenerateDone();
Time.Advance(15f);
foreach (ValuableObject valuable in UnityEngine.Object.FindObjectsOfType<ValuableObject>())
{
    Console.WriteLine($"{valuable.name} at {valuable.transform.position}: ${valuable.dollarValueCurrent} (original ${valuable.dollarValueOriginal})");
}

static Transform Truck(Quaternion rotation)
{
    GameObject truck = new GameObject("Truck");
    truck.transform.position = new Vector3(0f, 1f, -17f);
    truck.transform.rotation = rotation;
    truck.AddComponent<RoomVolume>().Truck = true;
    truck.AddComponent<Collider>().size = new Vector3(3.4f, 2.5f, 12f);
    return truck.transform;
}

// The level spawns each valuable from its prefab in Resources, then sets its values.
static ValuableObject Valuable(string name, string folder, Vector3 position, float original, float current)
{
    GameObject prefab = new GameObject(name);
    prefab.AddComponent<ValuableObject>();
    Resources.Register(folder + "/" + name, prefab);
    ValuableObject valuable = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<ValuableObject>();
    valuable.dollarValueOriginal = original;
    valuable.dollarValueCurrent = current;
    return valuable;
}
