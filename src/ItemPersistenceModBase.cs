/*
 * Keeps the valuables left in the truck between sessions as a BepInEx plugin, with one file per
 * save slot. The static savedValuables list and hasSavedValuables flag are shared state: the
 * OutroStart prefix in GameDirectorPatch fills them and calls SaveValuablesToFile, and
 * LoadValuablesFromFile refills them from disk at startup, on scene loads and at the main menu.
 * ResetModState and the arena check in GameStateCheck clear them. Each file path is built from
 * currentSaveId, which UpdateCurrentSaveId refreshes from the game's current save name. Files are
 * XML; when XML serialization fails, a plain-text layout is written instead, and the loader parses
 * that layout too.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ItemPersistenceMod;

/// <summary>
/// SoftDependency lets BepInEx load this plugin without REPOLib; Awake looks for REPOLib by GUID
/// and records the result in repoLibAvailable.
/// </summary>
[BepInPlugin(modGUID, modName, modVersion)]
[BepInDependency(repoLibGUID, BepInDependency.DependencyFlags.SoftDependency)]
public class ItemPersistenceModBase : BaseUnityPlugin
{
    /// <summary>
    /// Also serves as the Harmony instance id and the name of the log source.
    /// </summary>
    private const string modGUID = "TruckLoot";
    private const string modName = "TruckLoot";
    private const string modVersion = "1.0.1";
    /// <summary>
    /// Compared against the GUID of every loaded plugin in Awake.
    /// </summary>
    private const string repoLibGUID = "REPOLib";

    /// <summary>
    /// The first plugin component that awakes; static methods log through it, and DeleteSaveFile
    /// and the error paths in the patches dereference it without a null check.
    /// </summary>
    internal static ItemPersistenceModBase instance;
    internal ManualLogSource mls;
    private readonly Harmony harmony = new Harmony(modGUID);

    /// <summary>
    /// Truck contents, with positions and rotations relative to the truck interior; a successful
    /// load or an outro capture clears it before adding, so entries are replaced rather than
    /// merged.
    /// </summary>
    public static List<SerializedValuable> savedValuables = new List<SerializedValuable>();
    /// <summary>
    /// Set true only together with a non-empty savedValuables; writers check both this flag and
    /// Count before touching the file.
    /// </summary>
    public static bool hasSavedValuables = false;
    /// <summary>
    /// Set by the outro prefix to the interior it found, and cleared by ResetModState.
    /// </summary>
    public static Transform truckInteriorReference = null;

    /// <summary>
    /// Assigned in Awake; until then GetCurrentSaveFilePath rebuilds the same folder path itself,
    /// while GetSaveFilePath needs this already set.
    /// </summary>
    private static string saveFolderPath;
    /// <summary>
    /// File stem for the current slot, without ".sav"; it stays "default" until a save name can be
    /// read from StatsManager.
    /// </summary>
    private static string currentSaveId = "default";
    
    private float stateCheckInterval = 5f;
    /// <summary>
    /// Starts at zero, so the first Update runs a state check at once; after that, checks run every
    /// stateCheckInterval seconds.
    /// </summary>
    private float stateCheckTimer = 0f;

    /// <summary>
    /// Set whenever items are held at the main menu or after a load that produced items; only
    /// ResetModState clears it here.
    /// </summary>
    public static bool forceLoadOnNextLevel = false;
    public static bool repoLibAvailable = false;

    private void Awake()
    {
        // A second component keeps the first one as instance and only adds its own polling and
        // handlers.
        if (instance == null)
        {
            instance = this;
        }

        // Keeps the plugin object alive across scene changes, so the Update polling and the
        // sceneLoaded handler keep running.
        DontDestroyOnLoad(gameObject);
        mls = BepInEx.Logging.Logger.CreateLogSource(modGUID);

        mls.LogInfo(modName + " v" + modVersion + " by Obvolio has Loaded!");
        
        // Looks through the plugins that BepInEx loaded; the loop stops at the first plugin whose
        // GUID matches.
        foreach (var pluginInfo in BepInEx.Bootstrap.Chainloader.PluginInfos)
        {
            var metadata = pluginInfo.Value.Metadata;
            if (metadata.GUID.Equals(repoLibGUID))
            {
                repoLibAvailable = true;
                mls.LogInfo("Found REPOLib, enabling modded valuables support!");
                break;
            }
        }
        
        if (!repoLibAvailable)
        {
            mls.LogInfo("REPOLib not detected - only vanilla items will be supported");
        }

        // The folder sits under BepInEx's config path and is created up front so that later writes
        // have a destination.
        saveFolderPath = Path.Combine(BepInEx.Paths.ConfigPath, "ItemPersistenceMod");
        if (!Directory.Exists(saveFolderPath))
        {
            Directory.CreateDirectory(saveFolderPath);
        }
        mls.LogInfo("Save folder path: " + saveFolderPath);

        // StatsManager may not exist yet at this point; UpdateCurrentSaveId then leaves the id as
        // it is, and the "default" file loads. Later loads, at the main menu and on scene change,
        // read the real slot name.
        LoadValuablesFromFile();

        harmony.PatchAll(typeof(ItemPersistenceModBase));
        // The OutroStart prefix in GameDirectorPatch is what captures the truck contents and
        // writes the file.
        harmony.PatchAll(typeof(Patches.GameDirectorPatch));
        harmony.PatchAll(typeof(Patches.LevelGeneratorPatch));
        harmony.PatchAll(typeof(Patches.RunManagerPatch));
        harmony.PatchAll(typeof(Patches.SaveFileDeletionPatch));
        
        // Runs one check right away, in case the main menu is already up when the plugin starts.
        CheckGameState();
        
        // Logs the valuables in the scene and the known prefabs once, five seconds after startup.
        StartCoroutine(DelayedSceneScanner());
    }

    private void Update()
    {
        // Counts down by frame time and then resets to the interval, so CheckGameState runs about
        // every 5 seconds regardless of frame rate.
        stateCheckTimer -= Time.deltaTime;
        if (stateCheckTimer <= 0f)
        {
            stateCheckTimer = stateCheckInterval;
            CheckGameState();
        }
    }

    private void OnEnable()
    {
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnDisable()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (instance == null)
        {
            instance = this;
        }
        
        // Reads the disk only when nothing is held, so items already in memory from an outro are
        // not replaced by the file copy.
        if (!hasSavedValuables || savedValuables.Count == 0)
        {
            LoadValuablesFromFile();
        }
    }

    /// <summary>
    /// Treats the presence of a MainMenuOpen component as being at the main menu; in any other
    /// scene this does nothing.
    /// </summary>
    private void CheckGameState()
    {
        try
        {
            bool isMainMenu = FindObjectOfType<MainMenuOpen>() != null;
            
            if (isMainMenu)
            {
                // With nothing held, it tries the current slot's file and arms the force-load only
                // if items came back; with items already held, it arms the force-load directly.
                if (!hasSavedValuables || savedValuables.Count == 0)
                {
                    UpdateCurrentSaveId();
                    LoadValuablesFromFile();
                    
                    if (hasSavedValuables)
                    {
                        forceLoadOnNextLevel = true;
                    }
                }
                else
                {
                    forceLoadOnNextLevel = true;
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and polling carries on at the next interval.
            mls.LogError("Error in CheckGameState: " + ex.Message);
        }
    }
    
    /// <summary>
    /// Reads StatsManager's non-public saveFileCurrent field by reflection. If StatsManager is null
    /// or the name is empty, the previous id is kept, and it becomes "default" only if that id is
    /// empty. If the field is missing, GetValue on a null FieldInfo throws, and the catch keeps the
    /// id the same way.
    /// </summary>
    public static void UpdateCurrentSaveId()
    {
        try
        {
            if (StatsManager.instance != null)
            {
                FieldInfo saveFileCurrentField = AccessTools.Field(typeof(StatsManager), "saveFileCurrent");
                string currentSave = (string)saveFileCurrentField.GetValue(StatsManager.instance);
                
                if (!string.IsNullOrEmpty(currentSave))
                {
                    // For example, "slot1.sav" becomes "slot1", which later maps to slot1.xml.
                    if (currentSave.EndsWith(".sav"))
                    {
                        currentSave = currentSave.Substring(0, currentSave.Length - 4);
                    }
                    
                    currentSaveId = currentSave;
                    return;
                }
            }
            
            if (string.IsNullOrEmpty(currentSaveId))
            {
                currentSaveId = "default";
            }
        }
        catch (Exception)
        {
            if (string.IsNullOrEmpty(currentSaveId))
            {
                currentSaveId = "default";
            }
        }
    }
    
    /// <summary>
    /// Maps a save name to its file path: null or empty becomes "default" and a trailing ".sav" is
    /// removed, so "slot1.sav" gives &lt;folder&gt;/slot1.xml.
    /// </summary>
    public static string GetSaveFilePath(string saveId)
    {
        if (string.IsNullOrEmpty(saveId))
        {
            saveId = "default";
        }
        
        if (saveId.EndsWith(".sav"))
        {
            saveId = saveId.Substring(0, saveId.Length - 4);
        }
        
        return Path.Combine(saveFolderPath, saveId + ".xml");
    }
    
    /// <summary>
    /// Does nothing when the file is absent; a failed delete is logged rather than thrown.
    /// </summary>
    public static void DeleteSaveFile(string saveId)
    {
        string filePath = GetSaveFilePath(saveId);
        
        if (File.Exists(filePath))
        {
            try
            {
                File.Delete(filePath);
                instance.mls.LogInfo("Deleted persistence file for save: " + saveId);
            }
            catch (Exception ex)
            {
                instance.mls.LogError("Error deleting persistence file: " + ex.Message);
            }
        }
    }

    public static void SaveValuablesToFile()
    {
        // This returns early when nothing is held, so it never writes an empty file; the outro
        // deletes the slot's file when the truck is empty.
        if (!hasSavedValuables || savedValuables == null || savedValuables.Count == 0)
        {
            return;
        }
        
        try
        {
            string savePath = GetCurrentSaveFilePath();
            string directory = Path.GetDirectoryName(savePath);
            // Recreates the folder in case it was removed after Awake.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
                UnityEngine.Debug.Log("[ItemPersistenceMod] Created directory: " + directory);
            }
            
            // Flattens each entry into a SavedItem, so the XML holds only plain numbers and the
            // name.
            SaveData saveData = new SaveData();
            foreach (var item in savedValuables)
            {
                saveData.Items.Add(new SavedItem(item));
            }
            
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(SaveData));
                // Serializes into a string first, so an exception here comes before the file is
                // opened, and the existing file is overwritten only with complete XML.
                using (StringWriter sw = new StringWriter())
                {
                    serializer.Serialize(sw, saveData);
                    string xmlData = sw.ToString();
                    File.WriteAllText(savePath, xmlData);
                    
                    if (!File.Exists(savePath))
                    {
                        UnityEngine.Debug.LogError("[ItemPersistenceMod] Failed to create save file despite no exceptions: " + savePath);
                    }
                }
            }
            catch (Exception serializeEx)
            {
                UnityEngine.Debug.LogError("[ItemPersistenceMod] Error serializing save data: " + serializeEx.Message);
                
                try
                {
                    // Writes to the same .xml path; LoadValuablesFromFile recognizes this layout
                    // by its first line.
                    using (StreamWriter writer = new StreamWriter(savePath))
                    {
                        // The loader checks that the file starts with "ItemPersistenceMod Save
                        // File". The separator that follows this header is ignored on load because
                        // no item name is pending yet.
                        writer.WriteLine($"ItemPersistenceMod Save File - {System.DateTime.Now}");
                        writer.WriteLine("SaveID: " + currentSaveId);
                        writer.WriteLine($"Items: {savedValuables.Count}");
                        writer.WriteLine("------------------------------------------");
                        
                        foreach (var item in savedValuables)
                        {
                            writer.WriteLine("Item: " + item.prefabName);
                            // Vector3 and Quaternion print as "(x, y, z)" and "(x, y, z, w)",
                            // which the loader trims of parentheses and splits on commas.
                            writer.WriteLine($"  Position: {item.relativePosition}");
                            writer.WriteLine($"  Rotation: {item.rotation}");
                            // Produces, for example, "Value: $12.5 (Original: $20)"; the loader
                            // takes the text between the first '$' and the '(' as the current
                            // value, and the text after the next '$' as the original value.
                            writer.WriteLine($"  Value: ${item.dollarValueCurrent} (Original: ${item.dollarValueOriginal})");
                            writer.WriteLine("------------------------------------------");
                        }
                    }
                    UnityEngine.Debug.Log("[ItemPersistenceMod] Fallback to text format successful");
                }
                catch (Exception fallbackEx)
                {
                    UnityEngine.Debug.LogError("[ItemPersistenceMod] Fallback save method also failed: " + fallbackEx.Message);
                }
            }
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError("[ItemPersistenceMod] Error in SaveValuablesToFile: " + ex.Message);
        }
    }

    /// <summary>
    /// Refreshes the slot id, then reads that slot's file as XML and falls back to the text layout.
    /// Any read or parse failure clears the list and the flag.
    /// </summary>
    public static void LoadValuablesFromFile()
    {
        UpdateCurrentSaveId();
        
        EnsureSaveFilesExist();
        
        string savePath = GetCurrentSaveFilePath();
        // With no file, only the flag drops to false; the list is left as it is.
        if (!File.Exists(savePath))
        {
            hasSavedValuables = false;
            return;
        }

        try
        {
            string fileContents = File.ReadAllText(savePath);
            
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(SaveData));
                SaveData saveData;
                
                using (StringReader sr = new StringReader(fileContents))
                {
                    saveData = (SaveData)serializer.Deserialize(sr);
                }
                
                // An XML file with no items sets the flag false without clearing the list.
                if (saveData != null && saveData.Items != null && saveData.Items.Count > 0)
                {
                    savedValuables.Clear();
                    foreach (var item in saveData.Items)
                    {
                        savedValuables.Add(item.ToSerializedValuable());
                    }
                    hasSavedValuables = true;
                }
                else
                {
                    hasSavedValuables = false;
                }
            }
            catch (Exception xmlEx)
            {
                UnityEngine.Debug.LogError("[ItemPersistenceMod] Error deserializing XML: " + xmlEx.Message + ", trying fallback format");
                
                if (fileContents.StartsWith("ItemPersistenceMod Save File"))
                {
                    UnityEngine.Debug.Log("[ItemPersistenceMod] Detected simple text format - parsing...");
                    savedValuables.Clear();
                    
                    // The lines may keep a trailing '\r'; the Trim below removes it along with the
                    // two-space indent.
                    string[] lines = fileContents.Split('\n');
                    string currentName = null;
                    // These values are not reset between items, so an item that lacks a Position,
                    // Rotation or Value line takes the previous item's value.
                    Vector3 currentPosition = Vector3.zero;
                    Quaternion currentRotation = Quaternion.identity;
                    float currentValueOriginal = 0;
                    float currentValueCurrent = 0;
                    
                    foreach (string line in lines)
                    {
                        string trimmedLine = line.Trim();
                        
                        if (trimmedLine.StartsWith("Item: "))
                        {
                            // Six is the length of "Item: ".
                            currentName = trimmedLine.Substring(6);
                        }
                        else if (trimmedLine.StartsWith("Position: "))
                        {
                            // Ten is the length of "Position: " (and also of "Rotation: "). "(1.5,
                            // 0.2, -3.0)" trims to "1.5, 0.2, -3.0" and splits into three parts.
                            string posStr = trimmedLine.Substring(10);
                            posStr = posStr.Trim('(', ')', ' ');
                            string[] posComponents = posStr.Split(',');
                            if (posComponents.Length >= 3)
                            {
                                // float.Parse throws on text it cannot read; the outer catch then
                                // clears everything that was loaded.
                                float x = float.Parse(posComponents[0].Trim());
                                float y = float.Parse(posComponents[1].Trim());
                                float z = float.Parse(posComponents[2].Trim());
                                currentPosition = new Vector3(x, y, z);
                            }
                        }
                        else if (trimmedLine.StartsWith("Rotation: "))
                        {
                            string rotStr = trimmedLine.Substring(10);
                            rotStr = rotStr.Trim('(', ')', ' ');
                            string[] rotComponents = rotStr.Split(',');
                            if (rotComponents.Length >= 4)
                            {
                                float x = float.Parse(rotComponents[0].Trim());
                                float y = float.Parse(rotComponents[1].Trim());
                                float z = float.Parse(rotComponents[2].Trim());
                                float w = float.Parse(rotComponents[3].Trim());
                                currentRotation = new Quaternion(x, y, z, w);
                            }
                        }
                        else if (trimmedLine.StartsWith("Value: $"))
                        {
                            // For "Value: $12.5 (Original: $20)", startIdx points at the first '$'
                            // and endIdx at '(', giving "12.5"; the next '$' after '(' gives
                            // "20)", which becomes "20" once the ')' is removed.
                            int startIdx = trimmedLine.IndexOf('$');
                            int endIdx = trimmedLine.IndexOf('(');
                            if (startIdx >= 0 && endIdx >= 0)
                            {
                                string currentValueStr = trimmedLine.Substring(startIdx + 1, endIdx - startIdx - 1).Trim();
                                // A failed TryParse sets the value to 0 instead of throwing.
                                float.TryParse(currentValueStr, out currentValueCurrent);
                                
                                int valueStartIdx = trimmedLine.IndexOf('$', endIdx);
                                if (valueStartIdx >= 0)
                                {
                                    string originalValueStr = trimmedLine.Substring(valueStartIdx + 1).Replace(")", "").Trim();
                                    float.TryParse(originalValueStr, out currentValueOriginal);
                                }
                            }
                        }
                        else if (trimmedLine.StartsWith("------------------------------------------") && currentName != null)
                        {
                            SerializedValuable valuable = new SerializedValuable();
                            valuable.prefabName = currentName;
                            valuable.relativePosition = currentPosition;
                            valuable.rotation = currentRotation;
                            valuable.dollarValueOriginal = currentValueOriginal;
                            valuable.dollarValueCurrent = currentValueCurrent;
                            
                            savedValuables.Add(valuable);
                            currentName = null;
                        }
                    }
                    
                    if (savedValuables.Count > 0)
                    {
                        hasSavedValuables = true;
                    }
                    else
                    {
                        UnityEngine.Debug.Log("[ItemPersistenceMod] No items found in text file");
                        hasSavedValuables = false;
                    }
                }
                else
                {
                    UnityEngine.Debug.LogError("[ItemPersistenceMod] Unknown file format - cannot load");
                    hasSavedValuables = false;
                }
            }
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError("[ItemPersistenceMod] Error loading valuables from file: " + ex.Message);
            savedValuables.Clear();
            hasSavedValuables = false;
        }
        
        // A successful load arms the force-load flag.
        if (hasSavedValuables && savedValuables.Count > 0)
        {
            forceLoadOnNextLevel = true;
        }
    }

    /// <summary>
    /// Uses currentSaveId as it stands, without removing ".sav", because UpdateCurrentSaveId
    /// already strips it; the folder is rebuilt if Awake has not run yet.
    /// </summary>
    public static string GetCurrentSaveFilePath()
    {
        string folderPath;
        if (saveFolderPath != null)
        {
            folderPath = saveFolderPath;
        }
        else
        {
            folderPath = Path.Combine(BepInEx.Paths.ConfigPath, "ItemPersistenceMod");
        }
        
        return Path.Combine(folderPath, currentSaveId + ".xml");
    }

    /// <summary>
    /// Only logs when the folder is missing; SaveValuablesToFile creates it when needed.
    /// </summary>
    public static void EnsureSaveFilesExist()
    {
        string directory = Path.GetDirectoryName(GetCurrentSaveFilePath());
        if (!Directory.Exists(directory))
        {
            UnityEngine.Debug.Log("[ItemPersistenceMod] Save directory does not exist: " + directory);
        }
    }

    /// <summary>
    /// Drops all in-memory state and deletes the current slot's file; logging is skipped when no
    /// instance exists.
    /// </summary>
    public static void ResetModState()
    {
        savedValuables.Clear();
        hasSavedValuables = false;
        truckInteriorReference = null;
        forceLoadOnNextLevel = false;
        
        string savePath = GetCurrentSaveFilePath();
        if (File.Exists(savePath))
        {
            try
            {
                File.Delete(savePath);
                if (instance != null)
                {
                    instance.mls.LogInfo("Deleted save file: " + savePath);
                }
            }
            catch (Exception ex)
            {
                if (instance != null)
                {
                    instance.mls.LogError("Error deleting save file: " + ex.Message);
                }
            }
        }
    }

    private void OnApplicationQuit()
    {
        // Writes the held items for the current slot on exit, if there are any.
        if (hasSavedValuables && savedValuables.Count > 0)
        {
            SaveValuablesToFile();
        }
    }
    
    private IEnumerator DelayedSceneScanner()
    {
        yield return new WaitForSeconds(5f);
        
        ScanSceneForValuables();
    }

    /// <summary>
    /// Only logs: each ValuableObject in the scene with its values and hierarchy path, then every
    /// prefab found under the listed Resources folders. No state changes.
    /// </summary>
    public static void ScanSceneForValuables()
    {
        if (instance == null) return;
        
        ValuableObject[] valuables = UnityEngine.Object.FindObjectsOfType<ValuableObject>();
        
        foreach (var valuable in valuables)
        {
            string name = valuable.gameObject.name;
            float originalValue = 0;
            float currentValue = 0;
            
            try 
            {
                // Looks up public and non-public fields; a field that is missing leaves its value
                // at 0.
                FieldInfo origValField = typeof(ValuableObject).GetField("dollarValueOriginal", 
                    BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                FieldInfo currValField = typeof(ValuableObject).GetField("dollarValueCurrent", 
                    BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                    
                if (origValField != null)
                    originalValue = (float)origValField.GetValue(valuable);
                    
                if (currValField != null)
                    currentValue = (float)currValField.GetValue(valuable);
            }
            catch 
            {
            }
            
            // Failures are swallowed, so one bad object does not stop the scan.
            try
            {
                string scenePath = GetFullPath(valuable.transform);
                instance.mls.LogInfo($"Valuable in scene: {name} (${currentValue}, original ${originalValue}) at {scenePath}");
            }
            catch
            {
            }
        }
        
        // Resources.LoadAll returns an empty array for a folder that does not exist, so absent
        // paths just log nothing.
        string[] possibleValuablePaths = new string[]
        {
            "Valuables",
            "Items",
            "Valuables/01 Tiny",
            "Valuables/02 Small",
            "Valuables/03 Medium",
            "Valuables/04 Big",
            "Valuables/05 Wide",
            "Valuables/06 Tall",
            "Valuables/07 Very Tall"
        };
        
        foreach (var path in possibleValuablePaths)
        {
            try
            {
                GameObject[] prefabs = Resources.LoadAll<GameObject>(path);
                foreach (var prefab in prefabs)
                {
                    instance.mls.LogInfo("Valuable prefab found: " + path + "/" + prefab.name);
                }
            }
            catch (Exception)
            {
            }
        }
    }
    
    /// <summary>
    /// Walks up to the root, building for example "Level/Valuables/Vase" for Vase under Valuables
    /// under Level.
    /// </summary>
    private static string GetFullPath(Transform transform)
    {
        if (transform.parent == null)
            return transform.name;
        return GetFullPath(transform.parent) + "/" + transform.name;
    }
}
