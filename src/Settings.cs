/*
 * Keeps the player's settings as a string-to-string dictionary saved through ES3, shows them in
 * the settings menu by colouring buttons and moving sliders, and pushes each value into audio,
 * movement, graphics and weapon systems. InitSettings loads the saved dictionary or seeds a fresh
 * one, builds one set of combat rows per weapon, fills in missing keys from defaults, and then
 * selects the first tab and applies every stored setting. ApplySetting takes "key:value" strings,
 * as the dominant-hand buttons built in InitSettings send them. It stores the value, runs the side
 * effect matched to that key and then redraws the menu through RefreshSettingsValues. The
 * dictionary is written back on pause, on quit and from SaveSettings. Many readers index the
 * dictionary directly, so InitSettings must have run and added their keys before they are called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Fusion;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using WattleScript.Interpreter;

public class Settings : MonoBehaviour
{
    #region attributes

    // ------------------ Tabs Section ------------------ //

    [Header("Tabs")] public GameObject[] tabs;
    public Button[] buttonTabs;

    // ------------------ Configuration Section ------------------ //

    [Header("Configuration")] public GameObject presetSelectionLayout;
    /// <summary>
    /// ApplyControllerPreset checks only this button before colouring all four preset buttons, so
    /// the four are expected to be assigned together.
    /// </summary>
    public Button buttonPresetRift;
    public Button buttonPresetVive;
    public Button buttonPresetIndex;
    public Button buttonPresetWMR;


    // ------------------ Prefabs for Settings UI ------------------ //

    [Header("Custom Settings Prefabs")] public GameObject prefabSettingsMiscHeadline;
    public GameObject prefabSettingsButtonGroup;
    /// <summary>
    /// Anchor for custom misc settings: new headlines are inserted at its sibling index, and its
    /// parent is searched by name for those headlines.
    /// </summary>
    public Transform headlineAdvancedTransform;

    /// <summary>
    /// Colour for an unselected button; _btnGreen marks the selected one. HighlightBtn and
    /// ApplyControllerPreset both use these two colours.
    /// </summary>
    private Color _btnWhite = new Color(0.45f, 0.42f, 0.36f);
    private Color _btnGreen = new Color(0.2f, 0.53f, 0.22f);

    /// <summary>
    /// ApplySetting reaches each group's audioMixer to set the exposed parameters MasterVolume,
    /// SFXVolume, MusicVolume and VoiceChatVolume.
    /// </summary>
    [Header("Audio")] public AudioMixerGroup masterVolumeGroup;
    public AudioMixerGroup sfxVolumeGroup;
    public AudioMixerGroup musicVolumeGroup;
    public AudioMixerGroup voiceChatVolumeGroup;

    /// <summary>
    /// RefreshSettingsValues sets these with SetValueWithoutNotify, so redrawing the menu does not
    /// raise the slider's value-changed event.
    /// </summary>
    public Slider sliderMasterVolume;
    public Slider sliderMusicVolume;
    public Slider sliderSFXVolume;
    public Slider sliderVoiceChatVolume;

    /// <summary>
    /// Each movement button is coloured by comparing settings["movement_type"] with "smooth",
    /// "teleport" or "monke".
    /// </summary>
    [Header("Movement")] public Button btnSmoothMovement;

    public Button btnTeleportMovement;
    /// <summary>
    /// In multiplayer its interactable state follows the session property "allowMonke" whenever
    /// that property is present.
    /// </summary>
    public Button btnMonkeMovement;

    public Button btnMoveLeftController;
    public Button btnMoveRightController;
    public Button btnTurningModeOff;
    public Button btnTurningModeSnapTurn;
    public Button btnTurningModeSmoothTurn;
    public Button btnMovementHeadsetDirection;
    public Button btnMovementControllerDirection;

    /// <summary>
    /// Their grandparent object is the snap-angle row, which RefreshSettingsValues shows only when
    /// turning_mode is "snap".
    /// </summary>
    public Button btnSnapTurn20;
    public Button btnSnapTurn30;
    public Button btnSnapTurn45;
    public Button btnSnapTurn60;
    public Button btnSnapTurn90;

    /// <summary>
    /// The parent of this slider is shown only while turning_mode is "smooth".
    /// </summary>
    public SettingsSlider sliderSmoothTurnSpeed;
    public SettingsSlider sliderDeadzoneMin;

    public Button btnComfortVignetteEnabled;
    public Button btnComfortVignetteDisabled;

    public Button btnNormalizeJoystickInputEnabled;
    public Button btnNormalizeJoystickInputDisabled;

    public Button btnPSVR2ComfortVignetteEnabled;
    public Button btnPSVR2ComfortVignetteDisabled;
    public Button btnPSVR2ComfortVignetteFreefall;

    public Button btnPSVR2FirstTimeComfortVignetteEnabled;
    public Button btnPSVR2FirstTimeComfortVignetteDisabled;
    public Button btnPSVR2FirstTimeComfortVignetteFreefall;

    public GameObject[] psvr2HideObjects;
    public GameObject[] psvr2ShowObjects;

    /// <summary>
    /// RefreshSettingsValues hides the first array and shows the second on every refresh.
    /// </summary>
    public GameObject[] nonPsvr2HideObjects;
    public GameObject[] nonPsvr2ShowObjects;

    // ------------------ Combat Section ------------------ //

    [Header("Combat")] public Transform settingsCombatGroup;
    public GameObject unarmedWarning;
    public GameObject noSettingsWarning;

    public TextMeshProUGUI txtDominantHand;

    /// <summary>
    /// Template row cloned once per weapon and hidden afterwards. Child 0 holds the label, and
    /// child 1 holds the left (0) and right (1) hand buttons.
    /// </summary>
    public GameObject dominantHandSettingsGroup;
    /// <summary>
    /// Hold-angle templates: child 1 is the label that InitSettings fills, and a SettingsSlider
    /// sits somewhere below them.
    /// </summary>
    public GameObject primaryHoldAngleSettingsGroup;
    public GameObject secondaryHoldAngleSettingsGroup;

    public Button btnDominantHandLeft;
    public Button btnDominantHandRight;

    public SettingsSlider sliderPrimaryHoldAngle;
    public SettingsSlider sliderSecondaryHoldAngle;

    public TextMeshProUGUI txtSliderPrimaryHoldAngle;
    public TextMeshProUGUI txtSliderSecondaryHoldAngle;

    // ------------------ Graphics Section ------------------ //

    [Header("Graphics")] public Button btnShadowsDisabled;
    public Button btnShadowsEnabled;
    public Button btnVisibleBodyEnabled;
    public Button btnVisibleBodyDisabled;
    public Button btnExtendedViewEnabled;
    public Button btnExtendedViewDisabled;
    public Button btnAmbientOcclusionEnabled;
    public Button btnAmbientOcclusionDisabled;


    // ------------------ Misc. Section ------------------ //

    public static float THROWING_KNIFE_ANGLE;
    /// <summary>
    /// ApplySetting sets this as value != "headset", so any movement_direction other than "headset"
    /// counts as controller.
    /// </summary>
    public static bool CONTROLLER_MOVEMENT; // true => controller; false => headset
    /// <summary>
    /// Written by ToggleSpectatorCam from settings["spectator_cam"].
    /// </summary>
    public static bool SPEC_CAM; // true => on; false => off
    public static bool TOUCHPAD_PRESS;

    /// <summary>
    /// Prefixes joined with a weapon id, e.g. "primary_hold_angle_" + "swordknife" gives the key
    /// "primary_hold_angle_swordknife". ApplySetting routes such keys by their "_hold_angle" and
    /// "primary" substrings.
    /// </summary>
    public const string PRIMARY_HOLD_ANGLE = "primary_hold_angle_";
    public const string SECONDARY_HOLD_ANGLE = "secondary_hold_angle_";
    private const string _normalizedJoystickInput = "normalized_joystick_input";

    /// <summary>
    /// Loaded from the separate ES3 key "settings_controller_preset" rather than the settings
    /// dictionary; "none" when nothing has been saved.
    /// </summary>
    public static string HEADSET_PRESET = "none";

    [Header("Misc")] public Button btnSpectatorCamOff;
    public Button btnSpectatorCamOn;

    public Button btnPlayModeStanding;
    public Button btnPlayModeSeated;
    /// <summary>
    /// GetSeatedOffset reads this setting on a 0 to 100 scale; its row is visible only in seated
    /// play mode.
    /// </summary>
    public SettingsSlider sliderSeatedModeOffset;

    public Button buttonControllerVibroEnabled;
    public Button buttonControllerVibroDisabled;
    public Button buttonHeartbeatEnabled;
    public Button buttonHeartbeatDisabled;
    public Button speedrunTimerEnabled;
    public Button speedrunTimerDisabled;
    public Button fastRespawnEnabled;
    public Button fastRespawnDisabled;
    public Button buttonHighPerformanceModeEnabled;
    public Button buttonHighPerformanceModeDisabled;
    /// <summary>
    /// ToggleConsole writes the console state it ends with.
    /// </summary>
    public TextMeshProUGUI txtConsoleStatus;
    public TextMeshProUGUI txtDebugSettings;

    /// <summary>
    /// Null until InitSettings. Every value is a string, and numbers are read back with float.Parse
    /// or int.Parse. Saved under the ES3 key "settings".
    /// </summary>
    public Dictionary<string, string> settings;

    public Button btnKickstarterNPCOff;
    public Button btnKickstarterNPCColt;
    public Button btnKickstarterNPCMorrigan;
    public Button btnKickstarterNPCBaisley;
    public Button btnKickstarterNPCCat;

    public GameObject groupIngameConsole;

    public GameObject[] disableOnQuest;
    
    #endregion

    #region methods

    /// <summary>
    /// Selects tab in settings menu, can be called from animation
    /// </summary>
    /// <param name="id">0 == Misc, 1 == Audio, 2 == Controls</param>
    public void SelectTab(int id)
    {
        // First clear every tab highlight and hide every tab, then show only the chosen one; an id
        // outside the arrays throws.
        foreach (var button in buttonTabs)
        {
            HighlightBtn(button, false);
        }
        foreach (var tab in tabs)
        {
            tab.SetActive(false);
        }
        tabs[id].SetActive(true);
        HighlightBtn(buttonTabs[id], true);
        // Redraw so the newly shown tab reflects the current dictionary.
        RefreshSettingsValues();
    }

    /// <summary>
    /// Can be null when no weapon combo is selected; GetDominantHand, the hold-angle getters,
    /// ApplySetting and RefreshWeaponSettings all check for that.
    /// </summary>
    public WeaponComboInterpreter.WeaponComboDiskRepresentation GetCurrentWeapon()
    {
        return GameHandler.INSTANCE.weaponComboInterpreter.currentSelectedWeaponCombo;

    }

    /// <summary>
    /// Redraws every control from the dictionary. Each key indexed here must already exist or a
    /// KeyNotFoundException is thrown, which is why InitSettings adds all defaults before it first
    /// calls SelectTab.
    /// </summary>
    public void RefreshSettingsValues()
    {

        var currentWeapon = GetCurrentWeapon();

        presetSelectionLayout.gameObject.SetActive(GameHandler.INSTANCE.IsSinglePlayer());

        // button gets disabled depending on the server property
        if (GameHandler.INSTANCE.IsMultiPlayer())
        {
            // Reads the "allowMonke" session property; if it is missing or null, the button keeps
            // its previous interactable state.
            if (GameHandler.INSTANCE.networkHandler.GetNetworkRunner().SessionInfo.Properties.TryGetValue("allowMonke",
                    out var allowMonke))
            {
                if (allowMonke != null)
                {
                    btnMonkeMovement.interactable = (bool)allowMonke;
                }
            }
        }

        // Parsed with the invariant culture so a stored "0.1" reads the same on devices whose
        // locale uses a comma as decimal separator.
        sliderMasterVolume.SetValueWithoutNotify(float.Parse(settings["master_volume"],
            CultureInfo.InvariantCulture.NumberFormat));

        sliderMusicVolume.SetValueWithoutNotify(float.Parse(settings["music_volume"],
            CultureInfo.InvariantCulture.NumberFormat));

        sliderSFXVolume.SetValueWithoutNotify(float.Parse(settings["sfx_volume"],
            CultureInfo.InvariantCulture.NumberFormat));

        sliderVoiceChatVolume.SetValueWithoutNotify(float.Parse(settings["voice_chat_volume"],
            CultureInfo.InvariantCulture.NumberFormat));

        // For each option group, the button whose value equals the stored string turns green and
        // the others white; an unrecognised value leaves the whole group white.
        HighlightBtn(btnSmoothMovement, settings["movement_type"] == "smooth");
        HighlightBtn(btnTeleportMovement, settings["movement_type"] == "teleport");
        HighlightBtn(btnMonkeMovement, settings["movement_type"] == "monke");

        HighlightBtn(btnMoveLeftController, settings["movement_controller"] == "left");
        HighlightBtn(btnMoveRightController, settings["movement_controller"] == "right");

        HighlightBtn(btnTurningModeOff, settings["turning_mode"] == "off");
        HighlightBtn(btnTurningModeSnapTurn, settings["turning_mode"] == "snap");
        HighlightBtn(btnTurningModeSmoothTurn, settings["turning_mode"] == "smooth");

        HighlightBtn(btnMovementControllerDirection, settings["movement_direction"] == "controller");
        HighlightBtn(btnMovementHeadsetDirection, settings["movement_direction"] == "headset");

        HighlightBtn(btnSnapTurn20, settings["snap_turn_angle"] == "20");
        HighlightBtn(btnSnapTurn30, settings["snap_turn_angle"] == "30");
        HighlightBtn(btnSnapTurn45, settings["snap_turn_angle"] == "45");
        HighlightBtn(btnSnapTurn60, settings["snap_turn_angle"] == "60");
        HighlightBtn(btnSnapTurn90, settings["snap_turn_angle"] == "90");

        HighlightBtn(btnPlayModeStanding, settings["play_mode"] == "standing");
        HighlightBtn(btnPlayModeSeated, settings["play_mode"] == "seated");


        sliderSeatedModeOffset.SetValueWithoutNotify(float.Parse(settings["seated_mode_offset"],
            CultureInfo.InvariantCulture.NumberFormat));

        sliderSmoothTurnSpeed.SetValueWithoutNotify(float.Parse(settings["smooth_turn_speed"],
            CultureInfo.InvariantCulture.NumberFormat));

        sliderDeadzoneMin.SetValueWithoutNotify(float.Parse(settings["deadzone_min"],
            CultureInfo.InvariantCulture.NumberFormat));

        HighlightBtn(btnSpectatorCamOff, settings["spectator_cam"] == "off");
        HighlightBtn(btnSpectatorCamOn, settings["spectator_cam"] == "on");
        HighlightBtn(speedrunTimerEnabled, settings["speedrun_timer"] == "enabled");
        HighlightBtn(speedrunTimerDisabled, settings["speedrun_timer"] == "disabled");
        HighlightBtn(fastRespawnEnabled, settings["fast_respawn"] == "enabled");
        HighlightBtn(fastRespawnDisabled, settings["fast_respawn"] == "disabled");
        HighlightBtn(buttonHighPerformanceModeEnabled, settings["high_performance_mode"] == "enabled");
        HighlightBtn(buttonHighPerformanceModeDisabled, settings["high_performance_mode"] == "disabled");


        HighlightBtn(buttonControllerVibroEnabled, settings["controller_vibration"] == "enabled");
        HighlightBtn(buttonControllerVibroDisabled, settings["controller_vibration"] == "disabled");

        HighlightBtn(btnComfortVignetteDisabled, settings["comfort_vignette"] == "disabled");
        HighlightBtn(btnComfortVignetteEnabled, settings["comfort_vignette"] == "enabled");

        HighlightBtn(btnNormalizeJoystickInputEnabled, settings[_normalizedJoystickInput] == "enabled");
        HighlightBtn(btnNormalizeJoystickInputDisabled, settings[_normalizedJoystickInput] == "disabled");

        // Only the exact value "enabled_normal" highlights the enabled shadows button.
        HighlightBtn(btnShadowsEnabled, settings["graphics_shadows"] == "enabled_normal");
        HighlightBtn(btnShadowsDisabled, settings["graphics_shadows"] == "disabled");

        HighlightBtn(btnVisibleBodyEnabled, settings["graphics_visible_body"] == "enabled");
        HighlightBtn(btnVisibleBodyDisabled, settings["graphics_visible_body"] == "disabled");

        HighlightBtn(btnExtendedViewEnabled, settings["graphics_extended_view"] == "enabled");
        HighlightBtn(btnExtendedViewDisabled, settings["graphics_extended_view"] == "disabled");

        HighlightBtn(btnAmbientOcclusionEnabled, settings["graphics_ambient_occlusion"] == "enabled");
        HighlightBtn(btnAmbientOcclusionDisabled, settings["graphics_ambient_occlusion"] == "disabled");

        HighlightBtn(btnKickstarterNPCOff, settings["kickstarter_npc"] == "off");
        HighlightBtn(btnKickstarterNPCColt, settings["kickstarter_npc"] == "colt");
        HighlightBtn(btnKickstarterNPCMorrigan, settings["kickstarter_npc"] == "morrigan");
        HighlightBtn(btnKickstarterNPCCat, settings["kickstarter_npc"] == "cat");
        HighlightBtn(btnKickstarterNPCBaisley, settings["kickstarter_npc"] == "baisley");

        HighlightBtn(buttonHighPerformanceModeEnabled, settings["high_performance_mode"] == "enabled");
        HighlightBtn(buttonHighPerformanceModeDisabled, settings["high_performance_mode"] == "disabled");

        HighlightBtn(btnExtendedViewEnabled, settings["graphics_extended_view"] == "enabled");
        HighlightBtn(btnExtendedViewDisabled, settings["graphics_extended_view"] == "disabled");

        HighlightBtn(buttonHeartbeatEnabled, settings["heartbeat_sound"] == "enabled");
        HighlightBtn(buttonHeartbeatDisabled, settings["heartbeat_sound"] == "disabled");


        // Runs on every refresh; the PSVR2 arrays are not touched here.
        foreach (var g in nonPsvr2HideObjects)
            g.SetActive(false);

        foreach (var g in nonPsvr2ShowObjects)
            g.SetActive(true);

        // The console group is visible in single player, and in multiplayer only when the debug
        // setting allows it.
        groupIngameConsole.gameObject.SetActive(
            GameHandler.INSTANCE.IsSinglePlayer()
            || GameHandler.INSTANCE.debugSettings.EnableIngameConsoleInMP);

        // Rebuilt on each refresh; the PlayerId line is added only when AuthenticationHandler
        // reports it is initialised.
        txtDebugSettings.text = "Debug Info:\n" +
                                "UGS Connected: " + AuthenticationHandler.IsInitialized;
        if (AuthenticationHandler.IsInitialized)
        {
            txtDebugSettings.text += "\n" +
                                     "PlayerId: " + Unity.Services.Authentication.AuthenticationService.Instance.PlayerId;
        }
        // disable all weapon settings that are not unlocked
        foreach (var weapon in GameHandler.INSTANCE.weaponComboInterpreter.weaponCombosOnDisk)
        {
            if (weapon.id == "unarmed" || weapon.id == "accessories")
                continue;
            
            var dominantHand = settingsCombatGroup.Find("dominant_hand_settings_" + weapon.id);
            var primaryHoldAngle = settingsCombatGroup.Find("primary_hold_angle_settings_" + weapon.id);
            var secondaryHoldAngle = settingsCombatGroup.Find("secondary_hold_angle_settings_" + weapon.id);
            // Unlock state is checked again on each refresh, so rows hidden at start appear once a
            // weapon unlocks.
            dominantHand.gameObject.SetActive(weapon.IsUnlocked());
            primaryHoldAngle.gameObject.SetActive(weapon.IsUnlocked());
            secondaryHoldAngle.gameObject.SetActive(weapon.IsUnlocked());

            var idDominantHand = "dominant_hand_" + weapon.id;
            var idPrimaryHoldAngle = PRIMARY_HOLD_ANGLE + weapon.id;
            var idSecondaryHoldAngle = SECONDARY_HOLD_ANGLE + weapon.id;

            var dominantHandState = settings[idDominantHand];
            var primaryHoldAngleState = settings[idPrimaryHoldAngle];
            var secondaryHoldAngleState = settings[idSecondaryHoldAngle];

            // Child indices follow the template layout: child 1 holds left at index 0 and right at
            // index 1.
            var btnLeftHand = dominantHand.transform.GetChild(1).GetChild(0)
                .GetComponent<Button>();
            var btnRightHand = dominantHand.transform.GetChild(1).GetChild(1)
                .GetComponent<Button>();

            HighlightBtn(btnLeftHand, dominantHandState == "left");
            HighlightBtn(btnRightHand, dominantHandState == "right");

            primaryHoldAngle.GetComponentInChildren<SettingsSlider>(true).SetValueWithoutNotify(
                float.Parse(primaryHoldAngleState,
                    CultureInfo.InvariantCulture.NumberFormat));

            secondaryHoldAngle.GetComponentInChildren<SettingsSlider>(true).SetValueWithoutNotify(
                float.Parse(secondaryHoldAngleState,
                    CultureInfo.InvariantCulture.NumberFormat));

            // Label is the "dominant_hand" translation followed by the localised combo name in
            // parentheses.
            dominantHand.transform.GetChild(0).GetComponent<TextMeshProUGUI>().text =
                LocalizationInterpreter.GetTranslation("dominant_hand", "") + " (" + weapon.GetLocalizedComboName() +
                ")";
        }

        // Both the snap-angle row and the smooth-speed row are hidden for "off"; otherwise only
        // the row matching the mode is shown.
        var turningMode = settings["turning_mode"];
        btnSnapTurn20.transform.parent.parent.gameObject.SetActive(turningMode != "off" && turningMode == "snap");
        sliderSmoothTurnSpeed.transform.parent.gameObject.SetActive(turningMode != "off" && turningMode == "smooth");

        sliderSeatedModeOffset.transform.parent.gameObject.SetActive(settings["play_mode"] == "seated");

        // Unity's null check: the how-to-play texts are refreshed only when that object exists.
        if (GameHandler.INSTANCE.howToPlay)
            GameHandler.INSTANCE.howToPlay.RefreshTextsBasedOnSettings();
    }

    public bool IsHeartbeatEnabled()
    {
        // A missing key counts as disabled.
        var hasSettingHeartbeat = settings.TryGetValue("heartbeat_sound", out var value);
        return hasSettingHeartbeat && value == "enabled";
    }

    public bool IsFastRespawnEnabled()
    {
        return settings.TryGetValue("fast_respawn", out var value) && value == "enabled";
    }


    /// <summary>
    /// Adds a headline named categoryName so CreateCustomMiscSettingsButtonGroup can find it by
    /// name. Each new headline takes the Advanced headline's current index, pushing Advanced down,
    /// so categories appear above it in creation order.
    /// </summary>
    public void CreateCustomMiscSettingsCategory(string categoryName)
    {
        var g = Instantiate(prefabSettingsMiscHeadline, headlineAdvancedTransform.parent, false);
        g.GetComponentInChildren<TextMeshProUGUI>().text = categoryName;
        g.gameObject.name = categoryName;
        g.transform.SetSiblingIndex(headlineAdvancedTransform
            .GetSiblingIndex()); // Move to the index of the current headline Settings.Advanced (second from last)
    }

    /// <summary>
    /// Creates the button settings's that are defined within a GenericRepresentation
    /// </summary>
    /// <param name="categoryName">Name of the headline the group is placed below</param>
    /// <param name="description">Text that should be put before the 2 Buttons</param>
    /// <param name="textButtonOff">Text that should be put on the button of the function that disables it</param>
    /// <param name="textButtonOn">Text that should be put on the button of the function that enables it</param>
    /// <param name="linkedRepresentation">The representation that carries all the buttons</param>
    /// <param name="functionNameOn">Function name for On Function defined in the GenericRepresentation</param>
    /// <param name="functionNameOff">Function name for Off Function defined in the GenericRepresentation</param>
    /// <param name="on"> Boolean if the state within the settings should be on</param>
    public void CreateCustomMiscSettingsButtonGroup(string categoryName, string description, string textButtonOff,
        string textButtonOn, GenericRepresentation linkedRepresentation, string functionNameOn,
        string functionNameOff, bool on)
    {
        
        // Looks for the headline among the children of the shared parent; if it is missing, the
        // error is logged and nothing is built.
        var headline = headlineAdvancedTransform.parent.Find(categoryName);
        if (headline == null)
        {
            ADVRLogger.LogError("Settings Custom Button Group",$"Could not find categoryName: {categoryName}");
            return;
        }

        var g = Instantiate(prefabSettingsButtonGroup, headlineAdvancedTransform.parent, false);
        // Each group is inserted right under its headline, so groups in one category appear in
        // reverse creation order: the last one created sits first.
        g.transform.SetSiblingIndex(headline.GetSiblingIndex() + 1); // Move directly below our respective headline
            
            
        g.GetComponent<SettingsCustomButtonGroup>().InitButtonGroup(description, textButtonOff, textButtonOn,
            linkedRepresentation, functionNameOn, functionNameOff, on);
    }

    public bool IsHighPerformanceModeEnabled()
    {
        // In the arena this returns true whatever the stored setting says.
        if(GameHandler.INSTANCE.currentFloor == DUNGEON_FLOOR.ARENA)
            return true;
        
        return settings.TryGetValue("high_performance_mode", out var value) && value == "enabled";
    }

    public bool UseNormalizedJoystickInput()
    {
        return settings.TryGetValue(_normalizedJoystickInput, out var value) && value == "enabled";
    }

    public string GetDominantHand()
    {
        var w = GetCurrentWeapon();
        // With a weapon selected, the key is read directly; InitSettings adds a dominant-hand key
        // for every weapon on disk, unarmed and accessories included. With no weapon, "right" is
        // returned.
        return w != null ? settings["dominant_hand_" + w.id] : "right";
    }

    /// <summary>
    /// Every button passed in needs an Image component, which carries the green or white colour.
    /// </summary>
    public void HighlightBtn(Button b, bool v)
    {
        if (v)
            b.GetComponent<Image>().color = _btnGreen;
        else
            b.GetComponent<Image>().color = _btnWhite;
    }

    #region setting console data

    /// <summary>
    /// Called from the outside to reload the game and all configs
    /// </summary>
    [WattleScriptHidden]
    public void ReloadGame()
    {
        // Forwards to GameHandler with true.
        GameHandler.INSTANCE.ForceReloadGame(true);
    }

    #region Application Lifecycle

    /// <summary>
    /// called when pausing / unpausing the game
    /// </summary>
    /// <param name="pause">pause or resume</param>
    private void OnApplicationPause(bool pause)
    {
        // Saves only when the app is paused, not when it resumes; before InitSettings the
        // dictionary is null and nothing is written.
        if (pause && settings != null)
        {
            ES3.Save("settings", settings, GameHandler.INSTANCE.e3Settings);
        }
    }

    /// <summary>
    /// called when quitting the game
    /// </summary>
    private void OnApplicationQuit()
    {
        // Same null guard as on pause, so quitting before InitSettings writes nothing.
        if (settings != null)
        {
            ES3.Save("settings", settings, GameHandler.INSTANCE.e3Settings);
        }
    }

    /// <summary>
    /// called from other functions when the risk for data losses is apparent e.g. stat reset
    /// </summary>
    [WattleScriptHidden]
    public void SaveSettings()
    {
        // Writes the dictionary under its own key first, then asks GameHandler to save its values
        // to file.
        if (settings != null)
        {
            ES3.Save("settings", settings, GameHandler.INSTANCE.e3Settings);
        }

        GameHandler.SaveAllValuesToFile(false, 0);
    }

    #endregion

    #region console commands

    public void ToggleLivTablet()
    {
        GameHandler.INSTANCE.ToggleLivSystems();
    }

    [WattleScriptHidden]
    public void ToggleConsole()
    {
        // In multiplayer without the debug setting, the console is forced off instead of toggled;
        // otherwise its active state flips.
        if (GameHandler.INSTANCE.IsMultiPlayer() && GameHandler.INSTANCE.debugSettings.EnableIngameConsoleInMP == false)
            GameHandler.INSTANCE.playerController.ingameConsole.gameObject.SetActive(false);
        else
            GameHandler.INSTANCE.playerController.ingameConsole.gameObject.SetActive(
                !GameHandler.INSTANCE.playerController.ingameConsole.gameObject.activeSelf);
        // The status text reads the state back after the change, so it matches what is now shown.
        txtConsoleStatus.text = GameHandler.INSTANCE.playerController.ingameConsole.gameObject.activeSelf
            ? "Console Enabled!"
            : "Console Disabled!";
    }
    #endregion
    
    /// <summary>
    /// The stored angle must be an integer string: int.Parse would throw on a value like "12.5".
    /// With no weapon selected the result is 0.
    /// </summary>
    public int GetPrimaryWeaponHoldAngle()
    {
        var w = GetCurrentWeapon();
        return w != null ? int.Parse(settings[PRIMARY_HOLD_ANGLE + w.id]) : 0;
    }

    /// <summary>
    /// Same as the primary version but reads the secondary hold-angle key of the selected weapon.
    /// </summary>
    public int GetSecondaryWeaponHoldAngle()
    {
        var w = GetCurrentWeapon();
        return w != null ? int.Parse(settings[SECONDARY_HOLD_ANGLE + w.id]) : 0;
    }

    /// <summary>
    /// The id must have the form "key:value". Without a colon, idValue[1] throws, and with several
    /// colons only the text before the second one is kept. Early returns skip the closing menu
    /// refresh.
    /// </summary>
    [WattleScriptHidden]
    public void ApplySetting(string id)
    {
        if (settings == null)
            return;

        //twitchy stuff -> later
        if (id.Contains("twitch"))
            return;

        var idValue = id.Split(':');

        // The value is stored before the side effects, so the handlers below and the final refresh
        // read the new value from the dictionary.
        if (settings.ContainsKey(idValue[0]))
            settings[idValue[0]] = idValue[1];
        else
            settings.Add(idValue[0], idValue[1]);


        var settingName = idValue[0];
        var value = idValue[1];

        // Dominant-hand keys are matched with Contains, so "dominant_hand_swordknife" also reaches
        // this branch. The hands are swapped only when the key belongs to the weapon currently
        // selected or, with no weapon selected, when it is the swordknife's key.
        if (settingName.Contains("dominant_hand"))
        {
            // just a guard case that probably isnt necessary anymore
            if (!GameHandler.INSTANCE.inventory)
                return;

            // Only the selected weapon's key swaps hands live; other weapons' keys are just
            // stored.
            var w = GetCurrentWeapon();
            //only swap the hand if its the active weapon
            if (w != null && settingName.Contains(w.id))
            {
                // Outside the home base the weapon is also unequipped, so it can be equipped again
                // in the new hand.
                GameHandler.INSTANCE.inventory.SetWeaponHands(value == "left");
                if (GameHandler.INSTANCE.currentFloor != DUNGEON_FLOOR.HOME_BASE)
                {
                    GameHandler.INSTANCE.inventory.currentPrimaryWeapon.UnequipWeapon();
                    //if game handler is initialized, equip the weapon again. Equipment coroutine must happen after the next frame to
                    //ensure it is added to the correct attachment point
                    if (GameHandler.INSTANCE.initialized)
                        GameHandler.INSTANCE.StartCoroutine(ReequipWeaponDelayed());
                }
            }
            else if (w == null && settingName.Contains("dominant_hand_swordknife"))
            {
                // With no weapon selected, only the swordknife key moves the hands.
                GameHandler.INSTANCE.inventory.SetWeaponHands(value == "left");
            }
        }
        else if (settingName.Contains("graphics_shadows"))
        {
            // Shadow casting for additional lights and on the main camera follows whether the
            // stored value contains "enabled". Soft shadows and the 128/256/512 resolution tiers
            // are set every time, and Camera.main must exist.
            UnityGraphicsBullshit.AdditionalLightCastShadows = settings["graphics_shadows"].Contains("enabled");
            Camera.main.gameObject.GetComponent<UniversalAdditionalCameraData>().renderShadows = settings["graphics_shadows"].Contains("enabled");
            UnityGraphicsBullshit.SoftShadowsEnabled = true;
            UnityGraphicsBullshit.SetAdditionalLightShadowResolutionTiers(128, 256, 512);
            GameHandler.INSTANCE.ToggleShadowsForObjectsInScene(true);
        }
        else if (settingName.Contains("_hold_angle"))
        {
            // Without an inventory there is no weapon to adjust; the function returns before the
            // menu refresh.
            var inv = GameHandler.INSTANCE.inventory;
            if (!inv)
                return;

            var w = GetCurrentWeapon();
            // As with dominant hand, the key is matched to the selected weapon by substring; a key
            // containing "primary" targets the primary weapon, any other targets the secondary.
            if (w != null && settingName.Contains(w.id))
            {
                //apply angle directly to object
                var weapon = settingName.Contains("primary") ? inv.currentPrimaryWeapon : inv.currentSecondaryWeapon;

                if (weapon != null)
                {
                    //if weapon object doesn't exist, we don't have to worry about applying it in the moment, this will be handled when the weapon equips
                    if (weapon.EquippedHand != null)
                    {
                        // The final angle is the slider value plus the weapon's own extra
                        // rotation, e.g. "15" with extraEquipRotation 90 sends 105 together with
                        // extraEquipOffset.
                        var o = int.Parse(value);
                        var angle = o + weapon.extraEquipRotation;
                        weapon.EquippedHand.UpdateWeaponAttachmentOffsets(angle, weapon.extraEquipOffset);
                    }
                }
            }
        }
        else if (settingName == "knife_throw_angle")
        {
            // Parsed with the invariant culture like the other float settings.
            THROWING_KNIFE_ANGLE = float.Parse(value, CultureInfo.InvariantCulture.NumberFormat);
        }
        else if (settingName == "master_volume")
        {
            // Master volume is shifted by -2.5 before it is sent: a stored "1" becomes -1.5.
            // Anything that lands below -24 is replaced with -80, the bottom of the mixer's
            // decibel range; e.g. "-22" becomes -24.5 and then -80.
            var volume = float.Parse(value, CultureInfo.InvariantCulture.NumberFormat);
            //On non-variable nums for music/sfx, default unity clipping is around 8
            //MasterVolume will clip ~14.5, and logarithmic slider cuts out
            //~24.5, so the rest of the scale is scaled down 5.5
            //In a normal sense, let's have 4 be max and 0 be the new point of no return
            //that'll look like a spread from max {4, 1.5, 1, 0} discret => 0
            // also, offset by -2.5 to match with slider and bars
            volume -= 2.5f;
            masterVolumeGroup.audioMixer.SetFloat("MasterVolume", volume);
            if (volume < -24f) masterVolumeGroup.audioMixer.SetFloat("MasterVolume", -80);
        }
        else if (settingName == "sfx_volume")
        {
            // No offset here: the value goes to SFXVolume as stored, and anything below -24 (e.g.
            // "-30") becomes -80.
            var volume = float.Parse(value, CultureInfo.InvariantCulture.NumberFormat);
            sfxVolumeGroup.audioMixer.SetFloat("SFXVolume", volume);
            if (volume < -24f) sfxVolumeGroup.audioMixer.SetFloat("SFXVolume", -80);
        }
        else if (settingName == "voice_chat_volume")
        {
            //On non-variable nums for music/sfx, default unity clipping is around 8
            //MasterVolume will clip ~14.5, and logarithmic slider cuts out
            //~24.5, so the rest of the scale is scaled down 5.5
            //In a normal sense, let's have 4 be max and 0 be the new point of no return
            //that'll look like a spread from max {4, 1.5, 1, 0} discret => 0
            var volume = float.Parse(value, CultureInfo.InvariantCulture.NumberFormat);
            // The voice chat value is sent as stored without the master offset, so the default
            // "20" sets VoiceChatVolume to 20.
            voiceChatVolumeGroup.audioMixer.SetFloat("VoiceChatVolume", volume);
            if (volume < -24f) sfxVolumeGroup.audioMixer.SetFloat("VoiceChatVolume", -80);
        }
        else if (settingName == "music_volume")
        {
            var volume = float.Parse(value, CultureInfo.InvariantCulture.NumberFormat);
            // Same floor as sfx: below -24 the music parameter becomes -80.
            musicVolumeGroup.audioMixer.SetFloat("MusicVolume", volume);
            if (volume < -24f) musicVolumeGroup.audioMixer.SetFloat("MusicVolume", -80);
        }
        else if (settingName == "movement_type")
        {
            //solution for "otherwise nothing.. break"
            if (GameHandler.INSTANCE.playerController.CurrentMovementType != PlayerController.MovementType.CLIMBING)
            {
                // While climbing, the new movement type is only stored; otherwise the player
                // controller runs its initialisation again with true.
                GameHandler.INSTANCE.playerController.OnGameHandlerInitialized(true);
            }
        }
        else if (settingName == "movement_direction")
        {
            // Also read by other code through the static field.
            CONTROLLER_MOVEMENT = value != "headset";
        }
        else if (settingName == "spectator_cam")
        {
            // Invoked by method name after 0.5 s, so renaming ToggleSpectatorCam would stop this
            // call without a compile error.
            Invoke("ToggleSpectatorCam", 0.5f);
        }
        else if (settingName == "comfort_vignette")
        {

            // The vignette is active only for "enabled"; any other value deactivates it.
            if (value == "enabled")
                GameHandler.INSTANCE.playerController.comfortVignette.gameObject.SetActive(true);
            else
                GameHandler.INSTANCE.playerController.comfortVignette.gameObject.SetActive(value == "enabled");
        }
        else if (settingName == "play_mode")
        {
            var parent = GameHandler.INSTANCE.playerController.vrRoot;
            var local = parent.localPosition;
            // Seated mode raises vrRoot by GetSeatedOffset(), e.g. a stored offset "35" gives
            // 0.35; standing resets it to 0.
            local.y = value == "seated" ? 1.0f * GetSeatedOffset() : 0;
            parent.localPosition = local;
        }
        else if (settingName == "seated_mode_offset")
        {
            var parent = GameHandler.INSTANCE.playerController.vrRoot;
            var local = parent.localPosition;
            // Goes through mainMenu.settingsObject, not this instance. GetSeatedOffset returns 0
            // while standing, so changing the offset then leaves vrRoot at 0.
            local.y = 1.0f * GameHandler.INSTANCE.mainMenu.settingsObject.GetSeatedOffset();
            parent.localPosition = local;
        }
        else if (settingName == "graphics_visible_body")
        {
            // Passes true only for "enabled".
            GameHandler.INSTANCE.playerController.playerNetworkModel.ToggleTorsoToCameraVisible(value == "enabled");
        }
        else if (settingName == "graphics_extended_view")
        {
            // Takes no value; the player controller recomputes its view distance itself.
            GameHandler.INSTANCE.playerController.UpdatePlayerViewDistance();
        }
        else if (settingName == "graphics_ambient_occlusion")
        {
            
            // Toggles every feature on the current renderer named exactly
            // "ScreenSpaceAmbientOcclusion".
            foreach (var feature in GetRendererFeatures()
                         .Where(feature => feature.name == "ScreenSpaceAmbientOcclusion"))
            {
                feature.SetActive(value == "enabled");
            }
        }
        // Runs after every apply, so ApplyAllSettings redraws the menu once per key.
        RefreshSettingsValues();
    }

    /// <summary>
    /// Reaches the renderer feature list through reflection on the non-public field
    /// m_RendererFeatures of ScriptableRenderer; it returns null when the field is not found or
    /// does not hold that list type.
    /// </summary>
    public static List<ScriptableRendererFeature> GetRendererFeatures()
    {
        var renderer =
            (GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset)?.scriptableRenderer;

        var property = typeof(ScriptableRenderer).GetField(
            "m_RendererFeatures",
            BindingFlags.Instance | BindingFlags.NonPublic);

        return property?.GetValue(renderer) as List<ScriptableRendererFeature>;
    }

    public bool IsExtendedViewEnabled()
    {
        // A missing key counts as disabled.
        return settings.ContainsKey("graphics_extended_view") && settings["graphics_extended_view"] == "enabled";
    }

    public float GetSeatedOffset()
    {
        // all values must be divided by 100 because slider has a range of 0 to 100
        if (settings != null)
        {
            // Standing mode or a null dictionary gives 0. In seated mode the 0 to 100 slider value
            // is divided by 100, so "35" gives 0.35.
            if (settings["play_mode"] == "seated")
                return float.Parse(settings["seated_mode_offset"],
                           CultureInfo.InvariantCulture.NumberFormat) / 100f;
        }

        return 0;
    }

    #endregion
    /// <summary>
    /// Waits one frame and then 0.1 s of unscaled time before equipping again. If the primary
    /// weapon is a MagicOrbBase, the secondary weapon is equipped to the secondary hand instead of
    /// the primary to the primary hand.
    /// </summary>
    internal static IEnumerator ReequipWeaponDelayed()
    {
        yield return null;
        yield return new WaitForSecondsRealtime(0.1f);
        //Equip the weapon, the weapon switches from hand to hand automatically
        if (GameHandler.INSTANCE.inventory.currentPrimaryWeapon is MagicOrbBase)
        {
            GameHandler.INSTANCE.inventory.currentSecondaryWeapon
                .EquipWeapon(GameHandler.INSTANCE.inventory.secondaryWeaponHand);
        }
        else
        {
            GameHandler.INSTANCE.inventory.currentPrimaryWeapon
                .EquipWeapon(GameHandler.INSTANCE.inventory.primaryWeaponHand);
        }
    }

    /// <summary>
    /// True for "enabled_normal", false for "disabled", and false when settings is null.
    /// </summary>
    public bool GetShadowsEnabled()
    {
        return settings != null
               && settings["graphics_shadows"].Contains($"_normal");
    }

    public bool IsGraphicsBodyVisible()
    {
        // Only the exact value "enabled" counts.
        return settings != null
               && settings["graphics_visible_body"] == $"enabled";
    }

    public bool IsUsingTeleportMovement()
    {
        // Compared with the exact string "teleport"; false when settings is null.
        return settings != null
               && settings["movement_type"] == $"teleport";
    }

    public bool IsUsingMonkeMovement()
    {
        return settings != null
               && settings["movement_type"] == $"monke";
    }

    public string GetKickstarterNPC()
    {
        // Null when settings has not been loaded yet.
        return settings?["kickstarter_npc"];
    }

    [WattleScriptHidden]
    public void ToggleSpectatorCam()
    {
        try
        {
            // Reads the dictionary when the Invoke fires, 0.5 s after the change, so the most
            // recent value is the one used. Any exception is logged instead of passed on.
            GameHandler.INSTANCE.playerController.spectatorCamera.SetActive(settings["spectator_cam"] == "on");
            SPEC_CAM =
                settings["spectator_cam"] == "on"; //setting static variable so the vove camera polls this the update
        }
        catch (Exception e)
        {
            Debug.LogError("Error toggling spectator cam: " + e.Message);
        }
    }

    #region Preset Configuration for VR-Controllers

    /// <summary>
    /// Stores the chosen controller preset and applies it
    /// </summary>
    /// <param name="s">settingsName</param>
    [WattleScriptHidden]
    public void SetControllerPresetTo(string s)
    {
        // The preset is saved at once under its own key, and ApplyControllerPreset loads it back
        // into HEADSET_PRESET.
        ES3.Save("settings_controller_preset", s, GameHandler.INSTANCE.e3Settings);
        ApplyControllerPreset();
        if (GameHandler.INSTANCE.howToPlay)
            GameHandler.INSTANCE.howToPlay.RefreshTextsBasedOnSettings();
    }

    #endregion

    public bool VibrationsOn()
    {
       
        var v = "";
        // A null dictionary leaves v as its initial value, which is not "enabled", so the result
        // is false; a missing key also gives false. Only a stored "enabled" returns true.
        return (settings == null || settings.TryGetValue("controller_vibration", out v)) && v == "enabled";
    }

    #region Settings Initialization

    [WattleScriptHidden]
    public void InitSettings(int lastSavedVersion)
    {
        // define default settings!
        Dictionary<string, string> settingsTEMP = new Dictionary<string, string>
        {
            { "master_volume", "1" },
            { "music_volume", "0" },
            { "sfx_volume", "0" },
            { "voice_chat_mic_enabled", "yes" },
            { "voice_chat_volume", "20" },
            { "movement_type", "smooth" },
            { "movement_controller", "left" },
            { "turning_mode", "snap" },
            { "movement_direction", "headset" },
            { "snap_turn_angle", "45" },
            { "smooth_turn_speed", "5" },
            { "deadzone_min", "0.1" },
            { "spectator_cam", "off" },
            { "play_mode", "standing" },
            { "seated_mode_offset", "35" },
            { "smooth_movement_type", "instant" },
            { "controller_vibration", "enabled" },
            { "haptics_bhaptics", "disabled" },
            { "haptics_owo", "disabled" },
            { "speedrun_timer", "disabled" },
            { "heartbeat_sound", "enabled" },
            { "graphics_shadows", "enabled_normal" },
            { "comfort_vignette", "disabled" },
            { "fast_respawn", "disabled" },
            { "high_performance_mode", "disabled" },
            { "graphics_visible_body", "enabled" },
            { "graphics_extended_view", "disabled" },
            { "graphics_ambient_occlusion", "disabled" },
            { "kickstarter_npc", "off" },
            { _normalizedJoystickInput, "disabled" }
        };

        // A saved dictionary is used when the key exists and holds a non-null value. Otherwise the
        // defaults are written to disk, while the in-memory dictionary starts empty and gets its
        // defaults from the fill loop further down.
        if (ES3.KeyExists("settings", GameHandler.INSTANCE.e3Settings) &&
            ES3.Load<object>("settings", GameHandler.INSTANCE.e3Settings) != null)
        {
            settings = ES3.Load<Dictionary<string, string>>("settings", GameHandler.INSTANCE.e3Settings);
        }
        else
        {
            ES3.Save("settings", settingsTEMP, GameHandler.INSTANCE.e3Settings);
            settings = new Dictionary<string, string>();
        }


        // Unarmed and accessories get no combat rows, matching the skip in RefreshSettingsValues.
        var weapons = GameHandler.INSTANCE.weaponComboInterpreter.weaponCombosOnDisk
            .Where(w => w.id != "unarmed" && w.id != "accessories").ToList();
        
        // Runs before the row loop, so reset hold angles are what the new sliders display.
        HandleSaveVersionUpgrade(lastSavedVersion, weapons);
        for (var i = 0; i < weapons.Count; i++)
        {
            var weapon = weapons[i];
            var dominantHand = Instantiate(dominantHandSettingsGroup, settingsCombatGroup);
            // The template's index is read again each time, and it moves as clones are inserted.
            // With the template at 5, the first clone goes to 5 and pushes the template to 6, and
            // the second clone goes to 7.
            dominantHand.transform.SetSiblingIndex(dominantHandSettingsGroup.transform.GetSiblingIndex() + i);
            dominantHand.gameObject.name = "dominant_hand_settings_" + weapon.id;

            var primaryHoldAngle = Instantiate(primaryHoldAngleSettingsGroup, settingsCombatGroup);
            primaryHoldAngle.transform.SetSiblingIndex(primaryHoldAngleSettingsGroup.transform.GetSiblingIndex() + i);
            primaryHoldAngle.gameObject.name = "primary_hold_angle_settings_" + weapon.id;

            var secondaryHoldAngle = Instantiate(secondaryHoldAngleSettingsGroup, settingsCombatGroup);
            secondaryHoldAngle.transform.SetSiblingIndex(secondaryHoldAngleSettingsGroup.transform.GetSiblingIndex() + i);
            secondaryHoldAngle.gameObject.name = "secondary_hold_angle_settings_" + weapon.id;


            var idDominantHand = "dominant_hand_" + weapon.id;
            var idPrimaryHoldAngle = PRIMARY_HOLD_ANGLE + weapon.id;
            var idSecondaryHoldAngle = SECONDARY_HOLD_ANGLE + weapon.id;

            // For swordknife and crossbowdagger, a value saved under dominant_hand_sword or
            // dominant_hand_crossbow is carried over when present; otherwise "right" is used.
            if (!settings.ContainsKey(idDominantHand))
                settings.Add(idDominantHand, settings.GetValueOrDefault(weapon.id == "swordknife" ? "dominant_hand_sword" : weapon.id == "crossbowdagger" ? "dominant_hand_crossbow" : "", "right"));

            if (!settings.ContainsKey(idPrimaryHoldAngle))
                settings.Add(idPrimaryHoldAngle, "0");

            if (!settings.ContainsKey(idSecondaryHoldAngle))
                settings.Add(idSecondaryHoldAngle, "0");

            var dominantHandState = settings[idDominantHand];
            var primaryHoldAngleState = settings[idPrimaryHoldAngle];
            var secondaryHoldAngleState = settings[idSecondaryHoldAngle];

            var btnLeftHand = dominantHand.transform.GetChild(1).GetChild(0)
                .GetComponent<Button>();
            var btnRightHand = dominantHand.transform.GetChild(1).GetChild(1)
                .GetComponent<Button>();

            // idDominantHand is declared inside the loop body, so each listener captures its own
            // weapon's key.
            btnLeftHand.onClick.AddListener(delegate
            {
                ApplySetting(idDominantHand + ":" + "left");
            });
            btnRightHand.onClick.AddListener(delegate
            {
                ApplySetting(idDominantHand + ":" + "right");
            });

            //link the primary slider with the primary hold angle
            primaryHoldAngle.GetComponentInChildren<SettingsSlider>(true).settingName = idPrimaryHoldAngle;

            //link the secondary slider with the secondary hold angle
            secondaryHoldAngle.GetComponentInChildren<SettingsSlider>(true).settingName = idSecondaryHoldAngle;

            HighlightBtn(btnLeftHand, dominantHandState == "left");
            HighlightBtn(btnRightHand, dominantHandState == "right");

            primaryHoldAngle.GetComponentInChildren<SettingsSlider>(true).SetValueWithoutNotify(
                float.Parse(primaryHoldAngleState,
                    CultureInfo.InvariantCulture.NumberFormat));

            secondaryHoldAngle.GetComponentInChildren<SettingsSlider>(true).SetValueWithoutNotify(
                float.Parse(secondaryHoldAngleState,
                    CultureInfo.InvariantCulture.NumberFormat));

            dominantHand.transform.GetChild(0).GetComponent<TextMeshProUGUI>().text =
                LocalizationInterpreter.GetTranslation("dominant_hand", "") + " (" + weapon.GetLocalizedComboName() +
                ")";

            // Hold-angle labels sit at child 1 of their rows: the weapon's localised name followed
            // by the hold-angle translation.
            primaryHoldAngle.transform.GetChild(1).GetComponent<TextMeshProUGUI>().text =
                weapon.GetLocalizedPrimaryWeaponName() + " " +
                LocalizationInterpreter.GetTranslation("settings_combat_hold_angle", "");

            secondaryHoldAngle.transform.GetChild(1).GetComponent<TextMeshProUGUI>().text =
                weapon.GetLocalizedSecondaryWeaponName() + " " +
                LocalizationInterpreter.GetTranslation("settings_combat_hold_angle", "");

            // Locked weapons start with their rows hidden; RefreshSettingsValues shows them once
            // they unlock.
            if (!weapon.IsUnlocked())
            {
                dominantHand.gameObject.SetActive(false);
                primaryHoldAngle.gameObject.SetActive(false);
                secondaryHoldAngle.gameObject.SetActive(false);
            }
        }
        
        // Templates are hidden only after all clones are built, so only the clones remain visible.
        dominantHandSettingsGroup.gameObject.SetActive(false);
        primaryHoldAngleSettingsGroup.gameObject.SetActive(false);
        secondaryHoldAngleSettingsGroup.gameObject.SetActive(false);
        
        
        // add default settings to existing save game settings file, if setting does not exist
        foreach (var settingsKeys in settingsTEMP.Keys.Where(key => !settings.ContainsKey(key)))
        {
            settings.Add(settingsKeys, settingsTEMP[settingsKeys]);
            ADVRLogger.Log($"Added new setting: {settingsKeys} to saved settings");
        }

        // Covers every weapon on disk, including unarmed and accessories, so the dominant-hand and
        // hold-angle getters find keys for whatever weapon is selected.
        foreach (var weapon in GameHandler.INSTANCE.weaponComboInterpreter.weaponCombosOnDisk)
        {
            var idDominantHand = "dominant_hand_" + weapon.id;
            var idHoldAngle = PRIMARY_HOLD_ANGLE + weapon.id;
            var idSecondaryHoldAngle = SECONDARY_HOLD_ANGLE + weapon.id;

            if (!settings.ContainsKey(idDominantHand))
            {
                if (weapon.id == "swordknife" && settings.ContainsKey("dominant_hand_sword"))
                {
                    settings.Add(idDominantHand, settings["dominant_hand_sword"]);
                }
                else if (weapon.id == "crossbowdagger" && settings.ContainsKey("dominant_hand_crossbow"))
                {
                    settings.Add(idDominantHand, settings["dominant_hand_crossbow"]);
                }
                else
                {
                    settings.Add(idDominantHand, "right");
                }
            }

            // TryAdd keeps any value that is already stored.
            settings.TryAdd(idHoldAngle, "0");
            settings.TryAdd(idSecondaryHoldAngle, "0");
        }

        // All keys exist by this point, which the redraw in SelectTab and the applies in
        // ApplyAllSettings both need.
        ApplyControllerPreset();
        SelectTab(0); //select main settings
        ApplyAllSettings();
    }

    /// <summary>
    /// Skipped when the save is from the current version or newer. For saves older than version 78,
    /// every listed weapon's hold angles are reset to "0", either added or overwritten by the
    /// indexer.
    /// </summary>
    private void HandleSaveVersionUpgrade(int lastSavedVersion, List<WeaponComboInterpreter.WeaponComboDiskRepresentation> weapons)
    {
        if (lastSavedVersion >= GameHandler.GetGameVersion())
            return;

        ADVRLogger.Log("Upgrading save game for settings to latest game version");

        if (lastSavedVersion < 78)
        {
            foreach (var weapon in weapons)
            {
                settings[PRIMARY_HOLD_ANGLE + weapon.id] = "0";
                settings[SECONDARY_HOLD_ANGLE + weapon.id] = "0";
            }
        }
    }

    #endregion

    [WattleScriptHidden]
    public void ApplyAllSettings()
    {
        // Keys are copied to a list first, because ApplySetting writes to the dictionary during
        // the loop. Keys containing "twitch" are passed in but ignored.
        RefreshSettingsValues();
        foreach (var settingName in settings.Keys.ToList())
            ApplySetting(settingName + ":" + settings[settingName]);
    }

    [WattleScriptHidden]
    public void ApplySingleSetting(string id)
    {
        // An id with no stored value is ignored.
        if (settings.TryGetValue(id, out var setting)) 
            ApplySetting($"{id}:{setting}");
    }

    [WattleScriptHidden]
    public void RefreshWeaponSettings()
    {
        // Re-applies the selected weapon's hand and both hold angles; nothing happens when no
        // weapon is selected.
        var w = GetCurrentWeapon();
        if (w == null)
            return;

        var idDominantHand = "dominant_hand_" + w.id;
        var idHoldAngle = PRIMARY_HOLD_ANGLE + w.id;
        var idSecondaryHoldAngle = SECONDARY_HOLD_ANGLE + w.id;

        ApplySetting(idDominantHand + ":" + settings[idDominantHand]);
        ApplySetting(idHoldAngle + ":" + settings[idHoldAngle]);
        ApplySetting(idSecondaryHoldAngle + ":" + settings[idSecondaryHoldAngle]);
        RefreshSettingsValues();
    }

    [WattleScriptHidden]
    public void ApplyControllerPreset()
    {
        // Loaded with "none" as default. When the preset buttons are present, all four are reset
        // to white and only the matching one turns green, so an unknown value leaves them all
        // white.
        HEADSET_PRESET = ES3.Load("settings_controller_preset", "none", GameHandler.INSTANCE.e3Settings);

        if (!buttonPresetRift)
            return;

        buttonPresetRift.image.color = _btnWhite;
        buttonPresetVive.image.color = _btnWhite;
        buttonPresetIndex.image.color = _btnWhite;
        buttonPresetWMR.image.color = _btnWhite;

        switch (HEADSET_PRESET)
        {
            case "rift":
                buttonPresetRift.image.color = _btnGreen;
                break;
            case "vive":
                buttonPresetVive.image.color = _btnGreen;
                break;
            case "index":
                buttonPresetIndex.image.color = _btnGreen;
                break;
            case "wmr":
                buttonPresetWMR.image.color = _btnGreen;
                break;
        }
    }

    #endregion
}
