/*
 * Loads translation tables and answers lookups against the selected language.
 * ReadLanguagesFromDisk reads every csv under gamedata/language, from the game and from mods, into
 * Language objects keyed by file name, then selects english. The static helpers reach the selected
 * language through GameHandler, so loading must have finished first. Each Language keeps loaded
 * lines in localizationDict and runtime replacements in overrideDict, which takes priority and
 * which RefreshLanguage clears.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;

public class LocalizationInterpreter : MonoBehaviour
{
    public List<Language> availableLanguages = new List<Language>();
    public Language currentlySelectedLanguage;

    public static string GetTranslation(string id, string fallback = "")
    {
        return GameHandler.INSTANCE.localizationInterpreter.currentlySelectedLanguage.GetTranslation(id, fallback);
    }

    public static bool HasTranslation(string id)
    {
        return GameHandler.INSTANCE.localizationInterpreter.currentlySelectedLanguage.localizationDict.ContainsKey(id);
    }

    /// <summary>
    /// Clearing the overrides makes lookups return the loaded text again.
    /// </summary>
    public void RefreshLanguage(Language language)
    {
        language.overrideDict.Clear();
    }

    #region READ FROM DISK
    /// <summary>
    /// Searches all languages in the gamedata/language/ folder, reads them and adds them to the availableLanguages list
    /// </summary>
    public IEnumerator ReadLanguagesFromDisk()
    {
        // Clearing first makes a reload rebuild all languages instead of adding keys into existing
        // ones.
        availableLanguages.Clear();

        DataCoroutine<Dictionary<string, (string content, ModLoader.Mod parentMod)>> csvFilesRoutine = new(this, ModLoader.LoadAndReadStreamingAssetAndModFiles(this, "gamedata/language/", null, "*.csv", FileReadReturnType.String, System.IO.SearchOption.AllDirectories));
        yield return csvFilesRoutine.coroutine;

        foreach (var item in csvFilesRoutine.result)
        {
            // The file name without extension becomes the language id, for example
            // "gamedata/language/english.csv" gives "english".
            // Files of the same language (the game's and each mod's) fill one Language.
            string languageId = item.Key.Split('/').Last().Replace(".csv", string.Empty);
            Language language = availableLanguages.FirstOrDefault(x => x.id == languageId) ?? new Language(languageId);
            string[] idTranslationSplit = item.Value.content.Split('\n');
            foreach (string line in idTranslationSplit)
            {
                // Lines without a semicolon, such as blank ones, are skipped. Only the first two
                // fields are used, and "<br>" becomes a line break: "greet;Hi<br>there" stores
                // "Hi\nthere" under "greet".
                if (line.Contains(";"))
                {
                    string[] wordSplit = line.Split(';');
                    string key = wordSplit[0];
                    string translationVal = wordSplit[1].Replace("\n", string.Empty).Replace("\r", string.Empty).Replace("<br>", "\n");
                    // A key defined twice, even in another file of the same language, keeps the
                    // value added first and logs an error.
                    if (!language.localizationDict.TryAdd(key, translationVal))
                    {
                        ADVRLogger.LogError("Could not add " + key + " to dict. Key already exists!");
                    }
                }
            }
            // Only a newly created Language is added; a reused one is already in the list.
            if (!availableLanguages.Contains(language))
                availableLanguages.Add(language);
        }

        if(availableLanguages.Count > 0)
            currentlySelectedLanguage = availableLanguages.First(x => x.id == "english");
    }
    #endregion

    public class Language
    {
        public string id;
        public Dictionary<string, string> localizationDict = new Dictionary<string, string>();
        public Dictionary<string, string> overrideDict = new Dictionary<string, string>();

        public Language(string _id)
        {
            id = _id;
        }

        public string GetTranslation(string key, string fallback = "")
        {
            string custom;
            if (overrideDict.TryGetValue(key, out custom))
            {
                // Stored values are trimmed on the way out, so stray spaces or carriage returns
                // from the file never show; the fallback is returned as given.
                return custom.Trim();
            }
            if (localizationDict.TryGetValue(key, out string localized))
            {
                return localized.Trim();
            }
            return fallback;
        }

        public void SetTranslation(string key, string translation)
        {
            // Overrides are only accepted for keys that were loaded, so a misspelled key logs an
            // error instead of creating an entry.
            if (localizationDict.ContainsKey(key))
            {
                overrideDict[key] = translation;
            }
            else
            {
                ADVRLogger.LogError("Localization Error: Could not set " + key + " in localizationDict! (Key not found)");
            }
        }

        public void AddTranslation(string key, string translation)
        {
            if (!localizationDict.TryAdd(key, translation))
            {
                ADVRLogger.LogError("Localization Error: Could not add " + key + " to localizationDict! (Already added)");
            }
        }
    }
}
