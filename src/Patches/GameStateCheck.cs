/*
 * Classifies the current level for the save logic. IsGameplayLevel tells the OutroStart prefix
 * whether to capture the truck, and when the level is the arena it also deletes the current slot's
 * file and empties the in-memory list. IsTruckReady reports whether a truck door or interior
 * exists. Each method catches its own exceptions and logs them through the plugin instance.
 */
using System;
using UnityEngine;

namespace ItemPersistenceMod.Patches
{
    public static class GameStateCheck
    {
        /// <summary>
        /// Callers should know that a call made during the arena deletes the save; any case not
        /// ruled out below, and any exception, counts as gameplay.
        /// </summary>
        public static bool IsGameplayLevel()
        {
            try
            {
                if (IsArenaLevel())
                {
                    DeleteSaveFileForArena();
                    return false;
                }
                
                if (RunManager.instance != null)
                {
                    // The main menu and the lobby menu are never gameplay.
                    if (RunManager.instance.levelCurrent == RunManager.instance.levelMainMenu || 
                        RunManager.instance.levelCurrent == RunManager.instance.levelLobbyMenu)
                    {
                        return false;
                    }
                    
                    // Shop and lobby levels count as gameplay, so an outro there also captures the
                    // truck.
                    if (RunManager.instance.levelCurrent == RunManager.instance.levelShop || 
                        RunManager.instance.levelCurrent == RunManager.instance.levelLobby)
                    {
                        return true;
                    }
                }
                
                // Outside a known RunManager level, a main menu object means gameplay only while
                // GameDirector is in its Main or Lobby state.
                MainMenuOpen mainMenu = UnityEngine.Object.FindObjectOfType<MainMenuOpen>();
                if (mainMenu != null)
                {
                    if (GameDirector.instance != null && 
                        (GameDirector.instance.currentState == GameDirector.gameState.Main || 
                         GameDirector.instance.currentState == GameDirector.gameState.Lobby))
                    {
                        return true;
                    }
                    return false;
                }
                
                // Any remaining case returns true, whether or not a truck door is present.
                TruckDoor truckDoor = UnityEngine.Object.FindObjectOfType<TruckDoor>();
                if (truckDoor != null)
                {
                    return true;
                }
                
                return true;
            }
            catch (Exception ex)
            {
                ItemPersistenceModBase.instance.mls.LogError("Error in IsGameplayLevel: " + ex.Message);
                return true;
            }
        }

        public static bool IsArenaLevel()
        {
            try
            {
                if (RunManager.instance != null)
                {
                    if (RunManager.instance.levelCurrent == RunManager.instance.levelArena)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                ItemPersistenceModBase.instance.mls.LogError("Error in IsArenaLevel: " + ex.Message);
                return false;
            }
        }
        
        /// <summary>
        /// Refreshes the slot id first so that the file for the current slot is the one deleted. An
        /// exception from the delete skips the Clear below.
        /// </summary>
        private static void DeleteSaveFileForArena()
        {
            try
            {
                ItemPersistenceModBase.UpdateCurrentSaveId();
                string savePath = ItemPersistenceModBase.GetCurrentSaveFilePath();
                
                if (System.IO.File.Exists(savePath))
                {
                    System.IO.File.Delete(savePath);
                    
                    if (System.IO.File.Exists(savePath))
                    {
                        ItemPersistenceModBase.instance.mls.LogError("Failed to delete save file");
                    }
                }
                
                // The list and flag are cleared even when no file existed.
                ItemPersistenceModBase.savedValuables.Clear();
                ItemPersistenceModBase.hasSavedValuables = false;
            }
            catch (Exception ex)
            {
                ItemPersistenceModBase.instance.mls.LogError("Error deleting save file for arena: " + ex.Message);
            }
        }

        /// <summary>
        /// True if a TruckDoor exists; otherwise falls back to the interior search in
        /// GameDirectorPatch.
        /// </summary>
        public static bool IsTruckReady()
        {
            try
            {
                TruckDoor truckDoor = UnityEngine.Object.FindObjectOfType<TruckDoor>();
                if (truckDoor == null)
                {
                    Transform truckInterior = GameDirectorPatch.FindTruckInterior();
                    return truckInterior != null;
                }
                
                return true;
            }
            catch (Exception ex)
            {
                ItemPersistenceModBase.instance.mls.LogError("Error in IsTruckReady: " + ex.Message);
                return false;
            }
        }
    }
}
