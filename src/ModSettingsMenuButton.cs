/*
 * Shows or hides a mod's settings button and, when clicked, opens that mod's settings menu.
 * UpdateSettingsButton has to run first, because it stores the mod and the SettingsMod that
 * OnButtonClick reads. The settings are gathered from the mod's Lua files on the first click and
 * cached on the mod, so later clicks reuse them.
 */
using UnityEngine;
using static ModLoader;
using System.Collections.Generic;

public class ModSettingsMenuButton : MonoBehaviour
{
    public GameObject settingsButtonObject;

    private Mod _modReference;
    private SettingsMod _settings;

    public void UpdateSettingsButton(bool hasSettings, Mod mod, SettingsMod settingsMod)
    {
        settingsButtonObject.SetActive(hasSettings);
        _modReference = mod;
        _settings = settingsMod;
    }

    public void OnButtonClick()
    {
        _settings.modSettingsObject.SetActive(true);

        // Instantiate the settings menu for this mod

        if (_modReference.modSettingsData != null)
        {
            // Settings cached by an earlier click go straight to the menu without calling Lua
            // again.
            _settings.CreateModSettingsMenu(_modReference);

            return;
        }

        List<LuaModSettingData> finalSettings = null;

        // Each Lua base file runs onModSettingsInit with its own LuaModSettings. The first
        // non-empty list becomes the result, and the lists from later files are appended to it in
        // file order.
        foreach (var basemodFile in _modReference.basemodFiles)
        {
            LuaModSettings customSettings = new LuaModSettings();
            _ = basemodFile.Execute("onModSettingsInit", customSettings);
            var createdSettings = customSettings.CreatedSettings;

            if (createdSettings.Count > 0)
            {
                if(finalSettings == null)
                {
                    finalSettings = createdSettings;
                    continue;
                }

                finalSettings.AddRange(createdSettings);
            }
        }

        // If no file defined any setting, the panel that was just opened and the button are both
        // hidden again, and modSettingsData stays null.
        if(finalSettings == null)
        {
            ADVRLogger.LogError("[ADVRModding] Mod \"" + _modReference.modId + "\" has at least one function for defining mod settings but has not defined any settings!");
            _settings.modSettingsObject.SetActive(false);
            settingsButtonObject.SetActive(false);
            return;
        }

        _modReference.modSettingsData = finalSettings;
        _settings.CreateModSettingsMenu(_modReference);
    }
}
