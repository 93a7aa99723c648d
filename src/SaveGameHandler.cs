/*
 * Keeps save games for three slots, each in its own "Slot_N" folder under the persistent data
 * path, plus one JSON metadata file recording per-slot progress and the last used slot.
 * LoadSaveMetadata reads that file once into a static cache. The slot setters load the cached
 * object, change it in place and hand it to WriteSaveMetadata, so the file is re-read only after
 * ClearMetadataCache. LoadSaveGame picks the ES3 file for a slot: the current version, else an
 * existing older version, else a path for a new save. SaveToFile later writes ES3's cached data to
 * such a path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using WattleScript.Interpreter;

/// <summary>
/// Manages the save games, their slots and the slot metadata.
/// </summary>
public static class SaveGameHandler
{
    public const string REGULAR_SAVE_FILE_NAME = "AncientSave";
    public const string REGULAR_SAVE_FILE_TYPE = ".es3";
    public const string SAVE_METADATA_FILE_NAME = "save_metadata.json";
    /// <summary>
    /// Valid slot indices are 0 to 2; every range check below and the size of SaveMetadata.slots
    /// use this count.
    /// </summary>
    private const int _amountOfSavegameSlots = 3;
    /// <summary>
    /// CreateNewSaveGame returns this value, so LoadSaveGame must set it before any load falls back
    /// to a new save.
    /// </summary>
    private static string _currentGameVersionSaveString; // is set when the game attemps to load the save game. Saved for future reference
    /// <summary>
    /// Null until the first LoadSaveMetadata call or after ClearMetadataCache; otherwise all
    /// getters and setters share this one instance.
    /// </summary>
    private static SaveMetadata _cachedMetadata;

    [Serializable]
    public class SaveMetadata
    {
        /// <summary>
        /// Defaults to 0 in fresh metadata, so slot 0 counts as last used until another slot is
        /// set.
        /// </summary>
        public int lastUsedSlotIndex;
        /// <summary>
        /// One entry per slot index; a null entry means the slot has no recorded save.
        /// </summary>
        public SlotInfo[] slots = new SlotInfo[_amountOfSavegameSlots];
    }

    [Serializable]
    public class SlotInfo
    {
        public int slotIndex;
        /// <summary>
        /// Stored as a fraction; GetFormattedProgressPercentage scales it, so 0.4567 becomes
        /// "45.67%".
        /// </summary>
        public float progressPercentage;
        /// <summary>
        /// Round-trip ISO 8601 text in UTC; LoadSaveMetadata treats a null or empty value as an
        /// unused slot.
        /// </summary>
        public string lastSaveDate;
        public string GetFormattedProgressPercentage() => (progressPercentage * 100).ToString("F2") + "%";

        public int insight;
        public int beastBlood;
        public int coinsDonated;
        /// <summary>
        /// Leaves lastSaveDate unset, which LoadSaveMetadata reads as an unused slot.
        /// </summary>
        public SlotInfo()
        {
        }

        /// <summary>
        /// Stamps the current UTC time as the save date, so every slot built here counts as used.
        /// </summary>
        public SlotInfo(int pSlotIndex, float pProgressPercentage, int pInsight, int pBeastBlood, int pCoinsDonated)
        {
            slotIndex = pSlotIndex;
            lastSaveDate = DateTime.UtcNow.ToString("o"); // ISO 8601
            insight = pInsight;
            beastBlood = pBeastBlood;
            coinsDonated = pCoinsDonated;
            progressPercentage = pProgressPercentage;
        }
    }

    private static string GetMetadataFilePath()
    {
        // The metadata file sits in the data root, beside the Slot_N folders rather than inside
        // one.
        return Path.Combine(Application.persistentDataPath, SAVE_METADATA_FILE_NAME);
    }

    public static SaveMetadata LoadSaveMetadata()
    {
        if (_cachedMetadata != null)
        {
            return _cachedMetadata;
        }

        string filePath = GetMetadataFilePath();

        // A missing file yields fresh metadata that is cached but not written; the file first
        // appears when WriteSaveMetadata runs.
        if (!File.Exists(filePath))
        {
            ADVRLogger.Log("Save metadata file not found, creating new metadata.");
            _cachedMetadata = new SaveMetadata();
            return _cachedMetadata;
        }

        try
        {
            string jsonContent = File.ReadAllText(filePath);
            _cachedMetadata = JsonUtility.FromJson<SaveMetadata>(jsonContent);

            // Falls back to fresh metadata so callers never receive null.
            if (_cachedMetadata == null)
            {
                _cachedMetadata = new SaveMetadata();
            }
            else
            {
                // Empty slots are read back as default SlotInfo objects; a used slot always has a save date.
                for (int i = 0; i < _cachedMetadata.slots.Length; i++)
                {
                    // The ?. covers null entries, so after this loop an entry is non-null only
                    // when it carries a save date.
                    if (string.IsNullOrEmpty(_cachedMetadata.slots[i]?.lastSaveDate))
                    {
                        _cachedMetadata.slots[i] = null;
                    }
                }
            }

            return _cachedMetadata;
        }
        catch (Exception ex)
        {
            // A read or parse failure is logged and replaced by fresh metadata, which the next
            // write then stores over the unreadable file.
            ADVRLogger.LogError($"Failed to load save metadata: {ex.Message}");
            _cachedMetadata = new SaveMetadata();
            return _cachedMetadata;
        }
    }

    /// <summary>
    /// Writes indented JSON and makes the given object the cache only on success. Callers that
    /// changed the cached instance in place still see that change in memory when the write fails
    /// and false is returned.
    /// </summary>
    public static bool WriteSaveMetadata(SaveMetadata pMetadata)
    {
        string filePath = GetMetadataFilePath();

        try
        {
            string jsonContent = JsonUtility.ToJson(pMetadata, true);
            File.WriteAllText(filePath, jsonContent);
            _cachedMetadata = pMetadata;
            return true;
        }
        catch (Exception ex)
        {
            ADVRLogger.LogError($"Failed to write save metadata: {ex.Message}");
            return false;
        }
    }

    public static int GetLastUsedSlotIndex()
    {
        var metadata = LoadSaveMetadata();
        return metadata.lastUsedSlotIndex;
    }

    /// <summary>
    /// Out-of-range indices are logged and ignored; a valid index is written to disk at once.
    /// </summary>
    public static void SetLastUsedSlotIndex(int pSlotIndex)
    {
        if (pSlotIndex < 0 || pSlotIndex >= _amountOfSavegameSlots)
        {
            ADVRLogger.LogWarning($"Invalid slot index: {pSlotIndex}");
            return;
        }

        var metadata = LoadSaveMetadata();
        metadata.lastUsedSlotIndex = pSlotIndex;
        WriteSaveMetadata(metadata);
    }

    /// <summary>
    /// Replaces the slot's entry with a new SlotInfo stamped with the current time, marks the slot
    /// as last used and writes the file.
    /// </summary>
    public static void UpdateSlotMetadata(int pSlotIndex, float pProgressPercentage, int pInsight, int pBeastBlood, int pCoinsDonated)
    {
        if (pSlotIndex < 0 || pSlotIndex >= _amountOfSavegameSlots)
        {
            ADVRLogger.LogWarning($"Invalid slot index for metadata update: {pSlotIndex}");
            return;
        }

        var metadata = LoadSaveMetadata();

        // update the last used slot anyway, as this function should be called when the player is loading a new slot
        metadata.lastUsedSlotIndex = pSlotIndex;

        metadata.slots[pSlotIndex] = new SlotInfo(pSlotIndex, pProgressPercentage, pInsight, pBeastBlood, pCoinsDonated);
        WriteSaveMetadata(metadata);
    }

    /// <summary>
    /// Returns null, without logging, both for an out-of-range index and for a slot with no
    /// recorded save.
    /// </summary>
    public static SlotInfo GetSlotInfo(int pSlotIndex)
    {
        if (pSlotIndex < 0 || pSlotIndex >= _amountOfSavegameSlots)
        {
            return null;
        }

        var metadata = LoadSaveMetadata();
        return metadata.slots[pSlotIndex];
    }

    /// <summary>
    /// The next LoadSaveMetadata reads the file again, so in-memory changes that were never written
    /// are lost.
    /// </summary>
    public static void ClearMetadataCache()
    {
        _cachedMetadata = null;
    }

    /// <summary>
    /// Checks the disk, not the metadata: a slot exists when its Slot_N folder holds at least one
    /// file matching "*.es3".
    /// </summary>
    public static bool SaveSlotExists(int pSlotIndex)
    {
        if (pSlotIndex < 0 || pSlotIndex >= _amountOfSavegameSlots)
        {
            ADVRLogger.LogWarning($"Invalid save slot index: {pSlotIndex}. Valid range is 0 to {_amountOfSavegameSlots - 1}.");
            return false;
        }

        string slotFolder = Path.Combine(Application.persistentDataPath, $"Slot_{pSlotIndex}");
        if (!Directory.Exists(slotFolder))
        {
            return false;
        }

        // check if there's any save file in the slot folder
        string[] saveFiles = Directory.GetFiles(slotFolder, $"*{REGULAR_SAVE_FILE_TYPE}");
        return saveFiles.Length > 0;
    }

    /// <summary>
    /// Creates any missing Slot_0 to Slot_2 folders. Root saves move into Slot_0 only in the call
    /// that creates that folder, so saves placed in the root later are never moved.
    /// </summary>
    public static void CheckAndCreateSaveGameSlots()
    {
        // for compatibility with previous versions
        string persistentDataRoot = Application.persistentDataPath;

        // Create slot folders if they don't exist
        for (int i = 0; i < _amountOfSavegameSlots; i++)
        {
            string slotFolder = Path.Combine(persistentDataRoot, $"Slot_{i}");
            if (!Directory.Exists(slotFolder))
            {
                Directory.CreateDirectory(slotFolder);

                // if its slot0, move all save files from root into slot0
                if (i == 0)
                {

                    // Takes save files and their backups, e.g. both "AncientSave_1.0.es3" and
                    // "AncientSave_1.0.es3.bac".
                    string[] filesToMove = Directory.GetFiles(persistentDataRoot)
                        .Where(s => s.EndsWith(REGULAR_SAVE_FILE_TYPE) || s.EndsWith(REGULAR_SAVE_FILE_TYPE + ".bac")).ToArray();
                        
                    ADVRLogger.LogEditor($"Found {filesToMove.Length} save files to migrate to slot0 folder.");
                    foreach (string file in filesToMove)
                    {
                        string fileName = Path.GetFileName(file);
                        string destination = Path.Combine(slotFolder, fileName);

                        // A file that fails to move is logged and stays in the root; the rest are
                        // still moved.
                        try
                        {
                            File.Move(file, destination);
                        }
                        catch (System.Exception ex)
                        {
                            Debug.LogError($"Error moving file {file}: {ex.Message}");
                        }
                    }
                }
            }
        }
    }


    /// <summary>
    /// Returns a slot-relative path: slot 1 with version "2.3" gives "Slot_1/AncientSave_2.3.es3",
    /// or an older version's path if only that loads; when nothing loads, the current-version path
    /// is returned without a file behind it.
    /// </summary>
    public static string LoadSaveGame(
        string pCurrentVersionString,
        Dictionary<int, string> pExistingGameVersions,
        int pSaveSlotIndex = default)
    {
        // locate save game folder
        _currentGameVersionSaveString = $"Slot_{pSaveSlotIndex}/{REGULAR_SAVE_FILE_NAME}_{pCurrentVersionString}{REGULAR_SAVE_FILE_TYPE}";

        // Holds one path despite its name; it is chosen before the backup so the backup is made of
        // that file.
        string pSaveGameFilePaths = LoadSaveGameInternally(_currentGameVersionSaveString, pExistingGameVersions, pSaveSlotIndex);

        ADVRLogger.Log("Creating Backup: " + pSaveGameFilePaths);
        // Also runs for a new-save path, where no file exists yet.
        ES3.CreateBackup(pSaveGameFilePaths);

        // ensure metadata file exists
        EnsureMetadataFileExists(pSaveSlotIndex);

        return pSaveGameFilePaths;
    }

    /// <summary>
    /// Only when no metadata file exists does it write fresh metadata naming this slot as last
    /// used; an existing file, even an unreadable one, is kept.
    /// </summary>
    private static void EnsureMetadataFileExists(int pSlotIndex)
    {
        string filePath = GetMetadataFilePath();

        if (!File.Exists(filePath))
        {
            ADVRLogger.Log($"Save metadata file not found, creating new metadata with slot {pSlotIndex} as last used.");

            var metadata = new SaveMetadata
            {
                lastUsedSlotIndex = pSlotIndex
            };

            WriteSaveMetadata(metadata);
        }
    }

    /// <summary>
    /// Tries the given path; on failure it searches the version list and recurses with the match,
    /// and with no match ends at CreateNewSaveGame.
    /// </summary>
    private static string LoadSaveGameInternally(string pSaveGameName, Dictionary<int, string> pExistingGameVersions, int pSaveSlotIndex)
    {
        ADVRLogger.Log("LoadSaveGameInternally: " + pSaveGameName);

        bool firstTryLoadedSaveGame = TryLoadSaveGame(pSaveGameName);

        if (firstTryLoadedSaveGame)
        {
            ADVRLogger.Log("Found & Loaded savegame/backup located under: " + pSaveGameName);
            return pSaveGameName;
        }

        var (hasFoundLastSaveGame, lastFileName) = GetNextSaveGameFileName(pSaveGameName, pExistingGameVersions, pSaveSlotIndex);

        if (hasFoundLastSaveGame)
        {
            // Each round repeats the whole search, taking the last existing file in the list at
            // that moment.
            return LoadSaveGameInternally(lastFileName, pExistingGameVersions, pSaveSlotIndex);
        }
        else
        {
            return CreateNewSaveGame();
        }
    }

    /// <summary>
    /// Builds "Slot_N/AncientSave_&lt;value&gt;.es3" for each dictionary value, ignoring keys, and
    /// returns the last existing one in enumeration order: values "1.0" then "1.1", both present in
    /// Slot_2, give "Slot_2/AncientSave_1.1.es3". With no match it returns false and an empty name.
    /// </summary>
    private static (bool hasFoundLastSaveGame, string lastFileName) GetNextSaveGameFileName(string pVersionToSearch, Dictionary<int, string> pExistingGameVersions, int pSaveSlotIndex)
    {
        ADVRLogger.Log($"Could not find save game ({pVersionToSearch}) in folder Slot_{pSaveSlotIndex} matching current version. Trying to find older version of save game.");

        List<string> possibleSaveGamePaths = new List<string>();

        foreach (var v in pExistingGameVersions)
        {
            string versionPath = $"Slot_{pSaveSlotIndex}/{REGULAR_SAVE_FILE_NAME}_{v.Value}{REGULAR_SAVE_FILE_TYPE}";

            // Only the main file is checked, so a version with nothing but a ".bac" backup is not
            // picked.
            if (ES3.FileExists(versionPath))
            {
                possibleSaveGamePaths.Add(versionPath);
            }
        }

        if (possibleSaveGamePaths.Count > 0)
        {
            return (true, possibleSaveGamePaths[^1]);
        }

        return (false, "");
    }

    /// <summary>
    /// Four outcomes: the file caches (true); caching throws, so the file is deleted and its backup
    /// tried; only the ".bac" exists, so the backup is tried; or neither exists (false).
    /// </summary>
    private static bool TryLoadSaveGame(string pFileName)
    {
        var loadedSavedGameSuccessfully = false;

        if (ES3.FileExists(pFileName))
        {
            try
            {
                ES3.CacheFile(pFileName);
                loadedSavedGameSuccessfully = true;
            }
            catch (Exception e)
            {
                ADVRLogger.Log($"Unable to load Save Game {pFileName} - Reason {e.Message}");
                DeleteSaveGame(pFileName);

                // try to load the backup
                ADVRLogger.Log("Trying to load backup!");
                loadedSavedGameSuccessfully = TryLoadBackup(pFileName);
            }
        }
        else if (ES3.FileExists(pFileName + ".bac"))
        {
            // no file, but backup -> back up is missing
            loadedSavedGameSuccessfully = TryLoadBackup(pFileName);
        }

        return loadedSavedGameSuccessfully;
    }
    /// <summary>
    /// Takes the main file name, not the ".bac" name. True only if ES3 restores the backup and the
    /// restored file then caches; a restored file that still fails is deleted.
    /// </summary>
    private static bool TryLoadBackup(string pFileBackupName)
    {
        if (ES3.RestoreBackup(pFileBackupName))
        {
            ADVRLogger.Log($"Loading restored save file {pFileBackupName}");
            try
            {
                ES3.CacheFile(pFileBackupName);
                return true;
            }
            catch (Exception e)
            {
                ADVRLogger.Log($"Unable to load Backup {pFileBackupName} - Reason {e.Message}");
                DeleteSaveGame(pFileBackupName);

                // we can not restore the backup -> too bad
            }
        }

        return false;
    }

    /// <summary>
    /// Creates no file; it only returns the path LoadSaveGame stored.
    /// </summary>
    private static string CreateNewSaveGame()
    {
        ADVRLogger.Log($"Creating new save game under: {_currentGameVersionSaveString}");
        return _currentGameVersionSaveString;
    }

    /// <summary>
    /// Refuses an out-of-range index and the last used slot, which is 0 when metadata is fresh.
    /// Otherwise deletes every file in the slot folder, clears matching ES3 cache entries and sets
    /// the slot's metadata to null; the folder itself stays.
    /// </summary>
    [WattleScriptHidden]
    public static bool ResetSaveSlot(int pSlotIndex)
    {
        // validate slot index
        if (pSlotIndex < 0 || pSlotIndex >= _amountOfSavegameSlots)
        {
            ADVRLogger.LogError($"ResetSaveSlot: Invalid slot index {pSlotIndex}. Valid range is 0 to {_amountOfSavegameSlots - 1}.");
            return false;
        }

        // prevent resetting the currently active save
        if (pSlotIndex == GetLastUsedSlotIndex())
        {
            ADVRLogger.LogError($"ResetSaveSlot: Cannot reset the currently active save slot {pSlotIndex}.");
            return false;
        }

        // delete save files on disk and clear cached versions
        string slotFolder = Path.Combine(Application.persistentDataPath, $"Slot_{pSlotIndex}");
        if (Directory.Exists(slotFolder))
        {
            try
            {
                // Cache-located settings address ES3's in-memory copy by the same slot-relative
                // path that LoadSaveGame uses.
                ES3Settings cacheSettings = new ES3Settings(ES3.Location.Cache);
                string[] files = Directory.GetFiles(slotFolder);
                foreach (string file in files)
                {
                    File.Delete(file);
                    ADVRLogger.LogEditor($"ResetSaveSlot: Deleted file {file}");

                    string relPath = $"Slot_{pSlotIndex}/{Path.GetFileName(file)}";
                    try
                    {
                        // A missing cache entry is logged and ignored, so it does not stop the
                        // loop.
                        ES3.DeleteFile(relPath, cacheSettings);
                        ADVRLogger.LogEditor($"ResetSaveSlot: Cleared ES3 cache for {relPath}");
                    }
                    catch (Exception)
                    {
                        ADVRLogger.LogEditor($"ResetSaveSlot: No cache entry for {relPath}");
                    }
                }
            }
            catch (Exception ex)
            {
                // A disk deletion failure returns false with metadata unchanged, while files
                // deleted before it stay gone.
                ADVRLogger.LogError($"ResetSaveSlot: Failed to delete files in slot {pSlotIndex}: {ex.Message}");
                return false;
            }
        }

        // update metadata
        var metadata = LoadSaveMetadata();
        // Null marks the slot empty, matching what LoadSaveMetadata produces for unused slots.
        metadata.slots[pSlotIndex] = null;
        WriteSaveMetadata(metadata);
        ADVRLogger.Log($"ResetSaveSlot: Slot {pSlotIndex} has been reset.");
        return true;
    }

    /// <summary>
    /// Logs a warning instead of failing when the file is absent.
    /// </summary>
    [WattleScriptHidden]
    private static void DeleteSaveGame(string pSaveGameFilePath)
    {
        if (ES3.FileExists(pSaveGameFilePath))
        {
            ADVRLogger.Log($"Deleting corrupted save file: {pSaveGameFilePath}");
            ES3.DeleteFile(pSaveGameFilePath);
        }
        else
        {
            ADVRLogger.LogWarning($"Tried to delete save game file {pSaveGameFilePath} but it does not exist.");
        }
    }

    /// <summary>
    /// Writes ES3's cached data for the path with the given settings; the path "none" returns false
    /// without writing, and a thrown error is logged and returns false.
    /// </summary>
    public static bool SaveToFile(string pSaveGameFilePath, ES3Settings pSettings)
    {
        // save game can be deleted -> run has ended. Don't save at end of the game aka game won
        if (pSaveGameFilePath == "none")
        {
            return false;
        }

        ADVRLogger.Log("Writing save game to file under: " + pSaveGameFilePath);

        try
        {
            ES3.StoreCachedFile(pSaveGameFilePath, pSettings);
            return true;
        }
        catch (Exception e)
        {
            ADVRLogger.LogError("Unable to write save game to file. Reason: " + e.Message);
            return false;
        }
    }
}
