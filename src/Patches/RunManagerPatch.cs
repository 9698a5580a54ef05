using HarmonyLib;

namespace ItemPersistenceMod.Patches;

/// <summary>
/// Patch to detect level changes and restoration
/// </summary>
[HarmonyPatch(typeof(RunManager))]
public class RunManagerPatch
{
    /// <summary>
    /// This flag persists between calls and holds the type of the last ChangeLevel, so
    /// ResetProgress can read it later.
    /// </summary>
    private static bool isGoingToMainMenu = false;
    
    /// <summary>
    /// Detect when changing levels
    /// </summary>
    [HarmonyPatch("ChangeLevel")]
    [HarmonyPrefix]
    static void ChangeLevelPrefix(RunManager __instance, RunManager.ChangeLevelType _changeLevelType)
    {
        try
        {
            // Check if going to main menu
            isGoingToMainMenu = (_changeLevelType == RunManager.ChangeLevelType.MainMenu);
            
            if (isGoingToMainMenu)
            {
                // Ensure file is saved before exiting
                if (ItemPersistenceModBase.hasSavedValuables && ItemPersistenceModBase.savedValuables.Count > 0)
                {
                    // Saving again before leaving to the menu writes out what is held in memory
                    // before the level is torn down.
                    ItemPersistenceModBase.SaveValuablesToFile();
                }
            }
        }
        catch (System.Exception ex)
        {
            ItemPersistenceModBase.instance.mls.LogError($"Error in ChangeLevelPrefix: {ex.Message}");
        }
    }
    
    /// <summary>
    /// After level change - more reliable for multiplayer
    /// </summary>
    [HarmonyPatch("ChangeLevel")]
    [HarmonyPostfix]
    static void ChangeLevelPostfix(RunManager __instance, bool _completedLevel, bool _levelFailed, RunManager.ChangeLevelType _changeLevelType)
    {
        // The save ID is refreshed after every level change, so later file reads and writes use
        // the new run's identity.
        try
        {
            // Update save ID after level change
            ItemPersistenceModBase.UpdateCurrentSaveId();
        }
        catch (System.Exception ex)
        {
            ItemPersistenceModBase.instance.mls.LogError($"Error in ChangeLevelPostfix: {ex.Message}");
        }
    }
    
    /// <summary>
    /// When level updates (alternative detection)
    /// </summary>
    [HarmonyPatch("UpdateLevel")]
    [HarmonyPostfix]
    static void UpdateLevelPostfix(RunManager __instance, string _levelName, int _levelsCompleted, bool _gameOver)
    {
        try
        {
            // Update save ID after level update
            ItemPersistenceModBase.UpdateCurrentSaveId();
        }
        catch (System.Exception ex)
        {
            ItemPersistenceModBase.instance.mls.LogError($"Error in UpdateLevelPostfix: {ex.Message}");
        }
    }
    
    /// <summary>
    /// When progress is reset
    /// </summary>
    [HarmonyPatch("ResetProgress")]
    [HarmonyPostfix]
    static void ResetProgressPostfix(RunManager __instance)
    {
        try
        {
            // Both branches make the same call; the flag has no effect on the outcome here.
            if (isGoingToMainMenu)
            {
                // When resetting to main menu, update save ID
                ItemPersistenceModBase.UpdateCurrentSaveId();
            }
            else
            {
                // Normal reset, update save ID
                ItemPersistenceModBase.UpdateCurrentSaveId();
            }
        }
        catch (System.Exception ex)
        {
            ItemPersistenceModBase.instance.mls.LogError($"Error in ResetProgressPostfix: {ex.Message}");
        }
    }
}
