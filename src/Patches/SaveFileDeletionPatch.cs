/*
 * Before StatsManager.SaveFileDelete runs, removes this plug-in's save for the same file name and,
 * if that name is the current save, empties the valuables held in memory.
 */
using HarmonyLib;
using System;
using System.Reflection;

namespace ItemPersistenceMod.Patches
{
    [HarmonyPatch(typeof(StatsManager), "SaveFileDelete")]
    public class SaveFileDeletionPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(string saveFileName)
        {
            try
            {
                if (!string.IsNullOrEmpty(saveFileName))
                {
                    ItemPersistenceModBase.DeleteSaveFile(saveFileName);
                    
                    // If the field cannot be found, the held valuables are not cleared.
                    FieldInfo saveFileCurrentField = AccessTools.Field(typeof(StatsManager), "saveFileCurrent");
                    if (saveFileCurrentField != null)
                    {
                        string currentSave = (string)saveFileCurrentField.GetValue(StatsManager.instance);
                        // Deleting another slot keeps the held valuables, since they belong to the
                        // current save.
                        if (saveFileName == currentSave)
                        {
                            ItemPersistenceModBase.savedValuables.Clear();
                            ItemPersistenceModBase.hasSavedValuables = false;
                        }
                    }
                }
                
                // True lets the patched deletion run as well; the error path also returns true.
                return true;
            }
            catch (Exception ex)
            {
                ItemPersistenceModBase.instance.mls.LogError("Error in SaveFileDeletionPatch: " + ex.Message);
                return true;
            }
        }
    }
}
