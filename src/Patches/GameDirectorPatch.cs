using HarmonyLib;
using UnityEngine;
using System.Linq;

namespace ItemPersistenceMod.Patches;

/// <summary>
/// Patch to save valuables when level outro starts
/// </summary>
[HarmonyPatch(typeof(GameDirector))]
public class GameDirectorPatch
{
    /// <summary>
    /// Save valuables when outro starts
    /// </summary>
    [HarmonyPatch("OutroStart")]
    [HarmonyPrefix]
    static bool OutroStartPrefix(GameDirector __instance)
    {
        // Returning true from this prefix always lets the game's own OutroStart run; every path,
        // including the catch, keeps that so the level change is never blocked.
        try
        {
            // Only save in actual gameplay levels - NEVER in main menu
            if (!GameStateCheck.IsGameplayLevel())
            {
                return true; // Let the original method run
            }
            
            // Clear previous save
            ItemPersistenceModBase.savedValuables.Clear();
            ItemPersistenceModBase.hasSavedValuables = false;
            
            // Find truck interior
            Transform truckInterior = FindTruckInterior();
            // With no truck reference the cleared state stands and nothing is written to file.
            if (truckInterior == null)
            {
                return true;
            }
            
            // The reference is stored before the scan so later code can reach the same transform.
            ItemPersistenceModBase.truckInteriorReference = truckInterior;
            
            // Find all valuables inside the truck
            ValuableObject[] valuables = Object.FindObjectsOfType<ValuableObject>();
            int insideCount = 0;
            
            foreach (ValuableObject valuable in valuables)
            {
                // A valuable counts once even if several of the checks in IsInsideTruck would
                // match.
                if (valuable != null && IsInsideTruck(valuable.gameObject, truckInterior))
                {
                    var serialized = new SerializedValuable(valuable.gameObject, truckInterior);
                    ItemPersistenceModBase.savedValuables.Add(serialized);
                    insideCount++;
                }
            }
            
            // The file is only written when at least one valuable was found; a level ending with
            // an empty truck deletes the slot's file, so items taken out are not restored again.
            if (insideCount > 0)
            {
                ItemPersistenceModBase.hasSavedValuables = true;
                
                // Save to file
                ItemPersistenceModBase.SaveValuablesToFile();
            }
            else if (System.IO.File.Exists(ItemPersistenceModBase.GetCurrentSaveFilePath()))
            {
                System.IO.File.Delete(ItemPersistenceModBase.GetCurrentSaveFilePath());
            }
            
            return true;
        }
        catch (System.Exception ex)
        {
            // Logging and returning true keeps a failure here from stopping the outro.
            ItemPersistenceModBase.instance.mls.LogError($"Error in OutroStartPrefix: {ex.Message}");
            ItemPersistenceModBase.instance.mls.LogError($"Stack trace: {ex.StackTrace}");
            return true;
        }
    }
    
    /// <summary>
    /// Find the truck interior
    /// </summary>
    public static Transform FindTruckInterior()
    {
        // First, try to find the room volume marked as truck
        RoomVolume[] rooms = Object.FindObjectsOfType<RoomVolume>();
        foreach (RoomVolume room in rooms)
        {
            // The game's own Truck flag is preferred over name matching because names can vary
            // between scenes.
            if (room.Truck)
            {
                return room.transform;
            }
        }
        
        // Second, try common truck names with emphasis on interior
        GameObject[] truckObjects = (from go in Object.FindObjectsOfType<GameObject>()
                                     where go.name.Contains("Truck") && 
                                           (go.name.Contains("Interior") || go.name.Contains("Inside") || go.name.Contains("Room"))
                                     select go).ToArray();
        
        if (truckObjects.Length > 0)
        {
            // When several objects match, the first one returned by FindObjectsOfType is used, and
            // that order is not guaranteed.
            return truckObjects[0].transform;
        }
        
        // Third, fall back to the truck door
        TruckDoor truckDoor = Object.FindObjectOfType<TruckDoor>();
        if (truckDoor != null)
        {
            return truckDoor.transform;
        }
        
        // Nothing found
        return null;
    }
    
    /// <summary>
    /// Check if valuable is within truck interior bounds
    /// </summary>
    private static bool IsInsideTruck(GameObject valuableObj, Transform truckReference)
    {
        // Method 1: Check if valuable is in any truck room volume
        RoomVolumeCheck roomCheck = valuableObj.GetComponent<RoomVolumeCheck>();
        if (roomCheck != null)
        {
            foreach (var room in roomCheck.CurrentRooms)
            {
                // A valuable touching any truck room counts as inside, even if it is also in other
                // rooms.
                if (room.Truck) // Use game's own Truck property
                {
                    return true;
                }
            }
        }
        
        // Method 2: Check bounds (more accurate for truck interior)
        Bounds truckBounds = new Bounds();
        Collider[] truckColliders = truckReference.GetComponentsInChildren<Collider>();
        
        if (truckColliders.Length > 0)
        {
            foreach (var col in truckColliders)
            {
                // A zero-size Bounds would pull the world origin into the encapsulated box, so the
                // first collider's bounds replace it instead of being added.
                if (truckBounds.size == Vector3.zero)
                    truckBounds = col.bounds;
                else
                    truckBounds.Encapsulate(col.bounds);
            }
            
            if (truckBounds.Contains(valuableObj.transform.position))
            {
                return true;
            }
        }
        
        // Method 3: Distance-based fallback
        float distance = Vector3.Distance(valuableObj.transform.position, truckReference.position);
        // This also applies when the reference has no colliders; for example, an item 4.9 m from
        // the reference transform counts as inside.
        return distance < 5.0f; // Within 5 meters of truck center
    }
}
