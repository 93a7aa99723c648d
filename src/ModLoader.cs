using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using WattleScript.Interpreter;

/// <summary>
/// Finds the mods and reads the game's data files. A mod is one folder under MODS_EXTRACTED_FOLDER_PATH; the folder
/// name is its id and its mod.json holds modName, modDesc and modVersion. A mod's data sits in the same folders as the
/// game's own data under StreamingAssets/gamedata/ (items/, potions/, world/ ...), its own scripts in base/.
/// Only enabled mods are read; the enabled state and the mod settings are kept in the save file through ES3.
/// </summary>
public class ModLoader : MonoBehaviour
{
    public const string MOD_DESCRIPTION_FILE = "mod.json";

    public static string MODS_EXTRACTED_FOLDER_PATH => Path.Combine(Application.persistentDataPath, "mods", "extracted_content").Replace('\\', '/');

    // The loader that was initialized last; the static readers take the enabled mods from it.
    private static ModLoader _current;

    public List<Mod> loadedMods = new List<Mod>();
    // A set, so a mod whose script fails on every call is listed (and toggled off by the main menu) once.
    public HashSet<Mod> brokenMods = new HashSet<Mod>();
    private bool _modFilesRead;

    private static ES3Settings SaveSettings => GameHandler.INSTANCE != null ? GameHandler.INSTANCE.e3Settings : null;

    /// <summary>
    /// Finds every mod folder that has a readable mod.json, in ordinal folder order, and reads its enabled state.
    /// </summary>
    public void Initialize()
    {
        _current = this;
        loadedMods.Clear();
        brokenMods.Clear();
        _modFilesRead = false;

        string root = MODS_EXTRACTED_FOLDER_PATH;
        if (!Directory.Exists(root))
            return;

        foreach (string folder in Directory.GetDirectories(root).OrderBy(x => x, StringComparer.Ordinal))
        {
            string descriptionFile = Path.Combine(folder, MOD_DESCRIPTION_FILE);
            try
            {
                Mod mod = JsonUtility.FromJson<Mod>(File.ReadAllText(descriptionFile));
                mod.modId = Path.GetFileName(folder);
                mod.modName ??= mod.modId;
                mod.modVersion ??= "";
                mod.LoadEnabledState();
                loadedMods.Add(mod);
            }
            catch (Exception e)
            {
                ADVRLogger.LogError($"[ADVR Modding] Skipping mod folder {folder}: no readable {MOD_DESCRIPTION_FILE} ({e.Message})");
            }
        }
    }

    public bool AreModsEnabledOrLoaded() => _modFilesRead || loadedMods.Any(x => x.IsEnabled());

    /// <summary>
    /// Loads the scripts in each enabled mod's base/ folder, runs their onLoad and registers their events.
    /// </summary>
    public void LoadBaseModFiles()
    {
        foreach (Mod mod in loadedMods.Where(x => x.IsEnabled()))
        {
            mod.basemodFiles.Clear();
            foreach ((string path, Mod _) in FindFiles(null, MODS_EXTRACTED_FOLDER_PATH + "/{MOD_ID}/base/", "*.lua", SearchOption.AllDirectories, new[] { mod }))
            {
                string code = ReadText(path, mod);
                if (code != null)
                    mod.basemodFiles.Add(new GenericRepresentation(code, path, mod));
            }

            foreach (GenericRepresentation file in mod.basemodFiles)
            {
                if (file.GetCode().Contains("onLoad()"))
                    file.Execute("onLoad");
                file.RegisterEvents();
            }
        }
    }

    /// <summary>
    /// Room files of the enabled mods for a world folder: MOD/world/{folderName}/rooms/*.room, as full paths.
    /// </summary>
    public string[] GetModRoomFiles(string folderName)
    {
        return FindFiles(null, MODS_EXTRACTED_FOLDER_PATH + "/{MOD_ID}/world/" + folderName + "/rooms/", "*.room", SearchOption.TopDirectoryOnly, EnabledMods()).Select(x => x.path).ToArray();
    }

    /// <summary>
    /// Reads the files matching the pattern in a StreamingAssets folder (keyed by their path relative to
    /// StreamingAssets) and in the same folder of every enabled mod (keyed by full path). Yields one
    /// Dictionary&lt;string, (string, Mod)&gt;, or (byte[], Mod) for ByteArray; the Mod is null for the game's own files.
    /// A null mod folder means MOD/{the streaming folder without "gamedata/"}; {MOD_ID} stands for the mod's folder.
    /// </summary>
    public static IEnumerator LoadAndReadStreamingAssetAndModFiles(MonoBehaviour owner, string streamingAssetsFolder, string modFolder, string searchPattern,
        FileReadReturnType returnType = FileReadReturnType.String, SearchOption searchOption = SearchOption.AllDirectories)
    {
        modFolder ??= MODS_EXTRACTED_FOLDER_PATH + "/{MOD_ID}/" + streamingAssetsFolder.Substring(streamingAssetsFolder.StartsWith("gamedata/") ? "gamedata/".Length : 0);
        var files = FindFiles(streamingAssetsFolder, modFolder, searchPattern, searchOption, EnabledMods());

        if (returnType == FileReadReturnType.ByteArray)
        {
            var bytes = new Dictionary<string, (byte[], Mod)>();
            foreach ((string path, Mod mod) in files)
            {
                try { bytes[path] = (mod == null ? BetterStreamingAssets.ReadAllBytes(path) : File.ReadAllBytes(path), mod); }
                catch (Exception e) { OnReadFailed(path, mod, e); }
            }
            yield return bytes;
            yield break;
        }

        var texts = new Dictionary<string, (string, Mod)>();
        foreach ((string path, Mod mod) in files)
        {
            string text = ReadText(path, mod);
            if (text != null)
                texts[path] = (text, mod);
        }
        yield return texts;
    }

    /// <summary>
    /// Builds one representation per gamedata/{dataKind}/*.lua file (and, with includeMods, per MOD/{dataKind}/*.lua)
    /// in deterministic order, the id being the file name without extension. Yields the List&lt;T&gt;.
    /// </summary>
    public static IEnumerator LoadSimpleGenericRepresentation<T>(MonoBehaviour owner, string dataKind, Func<string, string, string, Mod, T> create, bool includeMods = true)
    {
        var files = FindFiles("gamedata/" + dataKind + "/", MODS_EXTRACTED_FOLDER_PATH + "/{MOD_ID}/" + dataKind + "/", "*.lua", SearchOption.AllDirectories,
            includeMods ? EnabledMods() : Enumerable.Empty<Mod>());

        var result = new List<T>();
        foreach ((string path, Mod mod) in files.OrderBy(x => BuildDeterministicSortKey(x.path, dataKind, x.mod), StringComparer.Ordinal))
        {
            string code = ReadText(path, mod);
            if (code == null)
                continue;
            try
            {
                result.Add(create(code, path, Path.GetFileNameWithoutExtension(path), mod));
            }
            catch (Exception e)
            {
                OnReadFailed(path, mod, e);
            }
        }
        yield return result;
    }

    /// <summary>
    /// A sort key that does not depend on where the game or the mods are installed: the game's files first, by their
    /// path below gamedata/, then each mod's by mod id and path below the mod folder.
    /// </summary>
    public static string BuildDeterministicSortKey(string path, string dataKind, Mod mod)
    {
        string p = path.Replace('\\', '/');
        string root = mod == null ? "gamedata/" : ModFolder(mod) + "/";
        if (p.StartsWith(root, StringComparison.Ordinal))
            p = p.Substring(root.Length);
        else if (p.LastIndexOf("/" + dataKind + "/", StringComparison.Ordinal) is int i && i >= 0)
            p = p.Substring(i + 1);
        return mod == null ? "0|" + p : "1|" + mod.modId + "|" + p;
    }

    private static string ModFolder(Mod mod) => MODS_EXTRACTED_FOLDER_PATH + "/" + mod.modId;

    private static IEnumerable<Mod> EnabledMods() => _current == null ? Enumerable.Empty<Mod>() : _current.loadedMods.Where(x => x.IsEnabled()).ToList();

    private static List<(string path, Mod mod)> FindFiles(string streamingAssetsFolder, string modFolder, string searchPattern, SearchOption searchOption, IEnumerable<Mod> mods)
    {
        var files = new List<(string path, Mod mod)>();
        if (streamingAssetsFolder != null && BetterStreamingAssets.DirectoryExists(streamingAssetsFolder))
            files.AddRange(BetterStreamingAssets.GetFiles(streamingAssetsFolder, searchPattern, searchOption).Select(x => (x, (Mod)null)));

        foreach (Mod mod in mods)
        {
            string folder = modFolder.Replace("{MOD_ID}", mod.modId);
            if (!Directory.Exists(folder))
                continue;
            files.AddRange(Directory.GetFiles(folder, searchPattern, searchOption).OrderBy(x => x, StringComparer.Ordinal).Select(x => (x.Replace('\\', '/'), mod)));
            if (_current != null)
                _current._modFilesRead = true;
        }
        return files;
    }

    /// <summary>
    /// Reads a text file; a mod's Lua file that does not parse marks its mod as broken (it is still returned, so the
    /// game reports the error where the script is used).
    /// </summary>
    private static string ReadText(string path, Mod mod)
    {
        try
        {
            if (mod == null)
                return BetterStreamingAssets.ReadAllText(path);
            string text = File.ReadAllText(path);
            if (path.EndsWith(".lua", StringComparison.OrdinalIgnoreCase) && !ParsesAsLua(text, out string error))
                OnReadFailed(path, mod, new Exception(error));
            return text;
        }
        catch (Exception e)
        {
            OnReadFailed(path, mod, e);
            return null;
        }
    }

    // Compiles the code as the body of a function that is never called, so nothing in it runs.
    private static bool ParsesAsLua(string code, out string error)
    {
        error = null;
        try
        {
            new Script(CoreModules.Preset_SoftSandbox).DoString("return function(...)\n" + code + "\nend");
        }
        catch (SyntaxErrorException e)
        {
            error = e.Message;
        }
        return error == null;
    }

    private static void OnReadFailed(string path, Mod mod, Exception e)
    {
        ADVRLogger.LogError($"[ADVR Modding] Could not load {path}: {e.Message}");
        if (mod != null && _current != null)
            _current.brokenMods.Add(mod);
    }

    /// <summary>
    /// One mod: its description from mod.json, its loaded base scripts and its settings.
    /// </summary>
    [Serializable]
    public class Mod
    {
        public string modId;
        public string modName;
        public string modDesc;
        public string modVersion;
        [NonSerialized] public List<GenericRepresentation> basemodFiles = new List<GenericRepresentation>();
        // Filled by the mod settings menu from the base scripts' onModSettingsInit the first time it is opened.
        [NonSerialized] public List<LuaModSettingData> modSettingsData;
        [NonSerialized] private bool _enabled = true;
        [NonSerialized] private Dictionary<string, object> _settingValues = new Dictionary<string, object>();

        private string EnabledKey => "mod_enabled_" + modId;
        private string SettingsKey => "mod_settings_" + modId;

        public bool IsEnabled() => _enabled;

        internal void LoadEnabledState() => _enabled = ES3.Load(EnabledKey, true, SaveSettings);

        /// <summary>
        /// Switches the mod on or off and saves that; the game reads mods again only when it reloads.
        /// </summary>
        public void ToggleMod()
        {
            _enabled = !_enabled;
            ES3.Save(EnabledKey, _enabled, SaveSettings);
        }

        public void LoadModSettingValues()
        {
            _settingValues = ES3.Load(SettingsKey, new Dictionary<string, object>(), SaveSettings) ?? new Dictionary<string, object>();
        }

        public void SaveModSettings()
        {
            ES3.Save(EnabledKey, _enabled, SaveSettings);
            ES3.Save(SettingsKey, _settingValues, SaveSettings);
        }

        public T GetModSettingValue<T>(string identifier, T defaultValue)
        {
            if (!_settingValues.TryGetValue(identifier, out object value) || value == null)
                return defaultValue;
            try
            {
                return value is T t ? t : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Stores the value and, unless the menu is only being set up, calls the setting's callback function in every
        /// base script of the mod that defines it.
        /// </summary>
        public void SetModSettingValue(string identifier, string callbackFunction, object value, bool firstSetup)
        {
            _settingValues[identifier] = value;
            if (firstSetup || string.IsNullOrEmpty(callbackFunction))
                return;
            foreach (GenericRepresentation file in basemodFiles)
            {
                if (file.HasEventFunction(callbackFunction))
                    file.Execute(callbackFunction, value);
            }
        }
    }
}
