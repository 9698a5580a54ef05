using HarmonyLib;
using UnityEngine;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using System.Reflection;

namespace ItemPersistenceMod.Patches;

/// <summary>
/// Patch to spawn saved valuables after level loads
/// </summary>
[HarmonyPatch(typeof(LevelGenerator))]
public class LevelGeneratorPatch
{
    /// <summary>
    /// Spawn valuables after level generation is complete
    /// </summary>
    [HarmonyPatch("GenerateDone")]
    [HarmonyPostfix]
    static void GenerateDonePostfix(LevelGenerator __instance)
    {
        // The coroutine runs on the LevelGenerator, so it stops if that object is destroyed;
        // exceptions from starting it are swallowed.
        try
        {
            // Always try to load and spawn valuables on gameplay levels
            // Start coroutine to delay spawning
            __instance.StartCoroutine(DelayedGenerateDone(__instance));
        }
        catch (System.Exception)
        {
        }
    }

    private static IEnumerator DelayedGenerateDone(LevelGenerator levelGenerator)
    {
        // Wait a frame for everything to initialize
        yield return null;
        
        // First, always try to load valuables from file
        ItemPersistenceModBase.instance.mls.LogInfo("Level loaded - loading valuables from file");
        // Loading happens on every generated level, so the file decides what is spawned, not the
        // in-memory list from the last outro.
        ItemPersistenceModBase.LoadValuablesFromFile();
        
        // Check if we should spawn (saved valuables exist)
        bool shouldSpawn = ItemPersistenceModBase.hasSavedValuables && 
                          ItemPersistenceModBase.savedValuables.Count > 0;
        
        if (!shouldSpawn)
        {
            ItemPersistenceModBase.instance.mls.LogInfo("No saved valuables to spawn");
            yield break;
        }
        
        // Reset force load flag
        ItemPersistenceModBase.forceLoadOnNextLevel = false;
        
        // Check if we're in main menu - don't spawn valuables there
        if (Object.FindObjectOfType<MainMenuOpen>() != null)
        {
            ItemPersistenceModBase.instance.mls.LogInfo("Main menu detected - skipping valuable spawning");
            yield break;
        }
        
        // Wait for truck room to be generated and accessible
        float waitTime = 0f;
        // Each wait loop is capped at 10 s (20 steps of 0.5 s); if the state never reaches Main,
        // spawning still goes ahead.
        while (GameDirector.instance != null && 
               GameDirector.instance.currentState != GameDirector.gameState.Main && 
               waitTime < 10f)
        {
            waitTime += 0.5f;
            yield return new WaitForSeconds(0.5f);
        }
        
        waitTime = 0f;
        
        // Wait for truck room volumes to be generated
        bool truckFound = false;
        // After the cap ends without a truck, SpawnSavedValuablesCoroutine makes its own lookup
        // and stops if it still finds none.
        while (!truckFound && waitTime < 10f)
        {
            waitTime += 0.5f;
            
            // Try to find truck interior again
            Transform truck = GameDirectorPatch.FindTruckInterior();
            if (truck != null)
            {
                truckFound = true;
            }
            
            yield return new WaitForSeconds(0.5f);
        }

        // Additional wait to ensure truck interior is fully generated
        yield return new WaitForSeconds(2f);
        
        // Now spawn valuables
        yield return SpawnSavedValuablesCoroutine(levelGenerator);
    }
    
    private static IEnumerator SpawnSavedValuablesCoroutine(LevelGenerator levelGenerator)
    {
        ItemPersistenceModBase.instance.mls.LogInfo($"Number of saved valuables: {ItemPersistenceModBase.savedValuables.Count}");
        
        // Find truck interior
        Transform truckInterior = GameDirectorPatch.FindTruckInterior();
        if (truckInterior == null)
        {
            yield break;
        }
        
        int spawnedCount = 0;
        int failedCount = 0;
        
        // Spawn each saved valuable
        foreach (SerializedValuable serializedValuable in ItemPersistenceModBase.savedValuables)
        {
            // Saved names can carry Unity's "(Clone)" suffix; prefab lookup needs the bare name.
            string prefabName = serializedValuable.prefabName.Replace("(Clone)", "").Trim();
            
            GameObject valuableObj = null;
            
            // Calculate the absolute position and rotation
            Vector3 spawnPosition = truckInterior.TransformPoint(serializedValuable.relativePosition);
            
            // Keep the position within the truck area
            if (spawnPosition.z < -23.8)
            {
                // Positions are clamped to fixed world coordinates: z is kept between -23.4 and
                // -10.7, x between -1.7 and 1.7, and y at 0.4 or higher. For example, z = -25
                // becomes -23.4 and x = 3 becomes 1.7. These bounds assume the truck sits at the
                // same world position on every level.
                spawnPosition.z = -23.4f;
            }
            if (spawnPosition.z > -10f)
            {
                spawnPosition.z = -10.7f;
            }
            if (spawnPosition.x > 2f)
            {
                spawnPosition.x = 1.7f;
            }
            if (spawnPosition.x < -2f)
            {
                spawnPosition.x = -1.7f;
            }
            if (spawnPosition.y < 0.4f)
            {
                spawnPosition.y = 0.4f;
            }
            
            // Rotation is stored relative to the truck, so it is composed with the current truck
            // rotation.
            Quaternion spawnRotation = truckInterior.rotation * serializedValuable.rotation;
            
            try
            {
                bool spawnSuccessful = false;
                
                // Method 1: Use REPOLib if available
                if (ItemPersistenceModBase.repoLibAvailable)
                {
                    try
                    {
                        var registeredValuables = REPOLib.Modules.Valuables.RegisteredValuables;
                        var prefab = registeredValuables.FirstOrDefault(go =>
                            string.Equals(go.name.Replace("(Clone)", ""), prefabName, System.StringComparison.OrdinalIgnoreCase));
                        
                        if (prefab != null)
                        {
                            // For multiplayer, MUST use PhotonNetwork.InstantiateRoomObject with valid prefab path
                            if (SemiFunc.IsMultiplayer())
                            {
                                try
                                {
                                    // Photon instantiates by resource path on every client, so a
                                    // prefab object alone is not enough in multiplayer.
                                    string valuablePrefabPath = REPOLib.Modules.ResourcesHelper.GetValuablePrefabPath(prefab);
                                    
                                    if (!string.IsNullOrEmpty(valuablePrefabPath))
                                    {
                                        valuableObj = PhotonNetwork.InstantiateRoomObject(
                                            valuablePrefabPath,
                                            spawnPosition,
                                            spawnRotation,
                                            0
                                        );
                                        
                                        spawnSuccessful = valuableObj != null;
                                    }
                                }
                                catch (System.Exception)
                                {
                                    // The local Instantiate fallback only creates the object on
                                    // this client.
                                    valuableObj = Object.Instantiate(prefab, spawnPosition, spawnRotation);
                                    spawnSuccessful = valuableObj != null;
                                }
                            }
                            else
                            {
                                // Single player - use regular instantiate
                                valuableObj = Object.Instantiate(prefab, spawnPosition, spawnRotation);
                                spawnSuccessful = valuableObj != null;
                            }
                        }
                    }
                    catch (System.Exception)
                    {
                    }
                }
                
                // Method 2: Try standard Resources.Load for vanilla valuables
                if (!spawnSuccessful)
                {
                    // If the REPOLib route failed or is not available, the Resources folders are
                    // searched and the path that worked is returned for Photon.
                    GameObject prefab = TryLoadValuablePrefab(prefabName, out string foundPath);
                    if (prefab != null)
                    {
                        // For multiplayer, use proper instantiation method
                        if (SemiFunc.IsMultiplayer())
                        {
                            try
                            {
                                // Use the valid path we found
                                if (!string.IsNullOrEmpty(foundPath))
                                {
                                    // If the found path is empty in multiplayer, nothing is
                                    // spawned and the item is counted as failed.
                                    valuableObj = PhotonNetwork.InstantiateRoomObject(
                                        foundPath, // Use the actual valid path
                                        spawnPosition,
                                        spawnRotation,
                                        0
                                    );
                                }
                            }
                            catch (System.Exception)
                            {
                                valuableObj = Object.Instantiate(prefab, spawnPosition, spawnRotation);
                            }
                        }
                        else
                        {
                            valuableObj = Object.Instantiate(prefab, spawnPosition, spawnRotation);
                        }
                    }
                }
                
                if (valuableObj != null)
                {
                    // Values are applied locally by reflection after spawning; nothing here sends
                    // them to other clients.
                    SetValuableProperties(valuableObj, serializedValuable);
                    // Update relative position to new truck location
                    serializedValuable.relativePosition = truckInterior.InverseTransformPoint(spawnPosition);
                    spawnedCount++;
                }
                else
                {
                    failedCount++;
                }
            }
            catch (System.Exception)
            {
                failedCount++;
            }
        }
        
        // Save updated positions
        if (spawnedCount > 0)
        {
            // The file is saved again so the updated relative positions carry over to the next
            // load.
            ItemPersistenceModBase.SaveValuablesToFile();
        }
        
        yield break;
    }
    
    /// <summary>
    /// Try to load valuable prefab from standard Resources paths
    /// </summary>
    private static GameObject TryLoadValuablePrefab(string searchName, out string foundPath)
    {
        foundPath = "";
        
        // Try to find the prefab in the standard Valuables resource paths
        // The name passed should be the exact prefab name like "Valuable Dollar Sign Golden"
        
        // First, try with the exact name in the Valuables size categories
        string[] sizeCategories = new string[]
        {
            "01 Tiny", "02 Small", "03 Medium", "04 Big", "05 Wide", "06 Tall", "07 Very Tall"
        };
        
        // The first size category that has the name wins; the categories are searched in the
        // listed order, from Tiny to Very Tall.
        foreach (var category in sizeCategories)
        {
            string testPath = $"Valuables/{category}/{searchName}";
            GameObject prefab = Resources.Load<GameObject>(testPath);
            if (prefab != null)
            {
                foundPath = testPath;
                return prefab;
            }
        }
        
        // Try the Items folder with "Removed Items" subfolder
        string removedItemPath = $"Items/Removed Items/{searchName}";
        GameObject removedItemPrefab = Resources.Load<GameObject>(removedItemPath);
        if (removedItemPrefab != null)
        {
            foundPath = removedItemPath;
            return removedItemPrefab;
        }
        
        // Try the Items folder directly
        string itemPath = $"Items/{searchName}";
        GameObject itemPrefab = Resources.Load<GameObject>(itemPath);
        if (itemPrefab != null)
        {
            foundPath = itemPath;
            return itemPrefab;
        }
        
        return null;
    }
    
    /// <summary>
    /// Find valuable prefab in game's resources
    /// </summary>
    private static GameObject FindValuablePrefab(string prefabName)
    {
        // Remove "(Clone)" if present
        prefabName = prefabName.Replace("(Clone)", "");
        
        // Method 1: Search in currently loaded objects (fastest)
        ValuableObject[] allValuables = Object.FindObjectsOfType<ValuableObject>();
        foreach (ValuableObject valuable in allValuables)
        {
            string currentName = valuable.gameObject.name.Replace("(Clone)", "");
            // The Contains checks in both directions let partial names match; for example, the
            // saved name "Vase" would match the live object "Vase Big".
            if (currentName.Equals(prefabName, System.StringComparison.OrdinalIgnoreCase) ||
                currentName.Contains(prefabName) ||
                prefabName.Contains(currentName))
            {
                return valuable.gameObject;
            }
        }
        
        // Method 2: Search all GameObjects with ValuableObject component
        GameObject[] allObjects = Object.FindObjectsOfType<GameObject>();
        foreach (GameObject obj in allObjects)
        {
            string objName = obj.name.Replace("(Clone)", "");
            if ((objName.Equals(prefabName, System.StringComparison.OrdinalIgnoreCase) ||
                 objName.Contains(prefabName) ||
                 prefabName.Contains(objName)) &&
                obj.GetComponent<ValuableObject>() != null)
            {
                return obj;
            }
        }
        
        // Method 3: Try loading from standard Resources paths
        List<string> resourcePaths = new List<string>();
        
        // Standard REPO valuable resource paths - NOTE: Must NOT include "(Clone)" in paths
        string cleanName = prefabName.Replace("Valuable ", "").Trim();
        
        // Try direct paths
        string[] sizeCategories = new string[]
        {
            "01 Tiny", "02 Small", "03 Medium", "04 Big", "05 Wide", "06 Tall", "07 Very Tall"
        };
        
        // Each category is tried with three prefixes, giving 7 × 3 = 21 paths, plus 6 more without
        // a category.
        string[] namePrefixes = new string[]
        {
            "", "Valuable ", "Valuable_"
        };
        
        // Create all combinations
        foreach (var category in sizeCategories)
        {
            foreach (var prefix in namePrefixes)
            {
                resourcePaths.Add($"Valuables/{category}/{prefix}{cleanName}");
            }
        }
        
        // Also try without size categories
        foreach (var prefix in namePrefixes)
        {
            resourcePaths.Add($"Valuables/{prefix}{cleanName}");
            resourcePaths.Add($"Items/{prefix}{cleanName}");
        }
        
        // Try each resource path
        foreach (var path in resourcePaths)
        {
            try
            {
                GameObject prefab = Resources.Load<GameObject>(path);
                if (prefab != null)
                {
                    return prefab;
                }
            }
            catch (System.Exception)
            {
                // Continue to next path
            }
        }
        
        // Method 4: Check REPOLib registry if available
        if (ItemPersistenceModBase.repoLibAvailable)
        {
            try
            {
                var registered = REPOLib.Modules.Valuables.RegisteredValuables;
                foreach (var prefab in registered)
                {
                    if (prefab.name.Contains(cleanName) || 
                        cleanName.Contains(prefab.name.Replace("Valuable ", "")))
                    {
                        return prefab;
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }
        
        return null;
    }
    
    /// <summary>
    /// Set valuable properties to match saved state
    /// </summary>
    private static void SetValuableProperties(GameObject valuableObj, SerializedValuable serializedValuable)
    {
        ValuableObject valuable = valuableObj.GetComponent<ValuableObject>();
        if (valuable != null)
        {
            try
            {
                // Get field info using reflection
                var dollarValueOriginalField = typeof(ValuableObject).GetField("dollarValueOriginal", 
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var dollarValueCurrentField = typeof(ValuableObject).GetField("dollarValueCurrent", 
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var dollarValueSetField = typeof(ValuableObject).GetField("dollarValueSet", 
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                
                // Set the values
                if (dollarValueOriginalField != null)
                {
                    dollarValueOriginalField.SetValue(valuable, serializedValuable.dollarValueOriginal);
                }
                
                if (dollarValueCurrentField != null)
                {
                    dollarValueCurrentField.SetValue(valuable, serializedValuable.dollarValueCurrent);
                }
                
                if (dollarValueSetField != null)
                {
                    // Marking the value as set is meant to keep the game from rolling a new random
                    // value over the saved one.
                    dollarValueSetField.SetValue(valuable, true);
                }
                else
                {
                    // Alternative: Call DollarValueSetLogic method directly if it exists
                    try
                    {
                        var dollarValueSetLogicMethod = typeof(ValuableObject).GetMethod("DollarValueSetLogic", 
                            BindingFlags.NonPublic | BindingFlags.Instance);
                        if (dollarValueSetLogicMethod != null)
                        {
                            dollarValueSetLogicMethod.Invoke(valuable, null);
                        }
                    }
                    catch (System.Exception)
                    {
                    }
                }
                
                // Make it glow/discovered
                try
                {
                    var discoveredField = typeof(ValuableObject).GetField("discovered", 
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (discoveredField != null)
                    {
                        discoveredField.SetValue(valuable, true);
                    }
                    
                    // Use the Discover method
                    valuable.Discover(ValuableDiscoverGraphic.State.Discover);
                }
                catch (System.Exception)
                {
                }
            }
            catch (System.Exception)
            {
            }
        }
    }
}
