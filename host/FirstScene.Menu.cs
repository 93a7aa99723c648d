// The main menu's screens and dialogs in the "HomeBase" scene: its start, continue, quit and credits buttons, the
// introduction screen, the settings' buttons and sliders, the save-slot window, the settings' slider rows, the
// broken-mods notice, the multiplayer dialog, the mods page and the bug report screen, each with the parts its code fills. Row templates sit
// under the scene's inactive prefab root; buttons and sliders call the game's own handlers as the inspector wires them
// (persistent calls, which a copy of a template keeps).
using System;
using System.Linq;
using TMPro;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public static partial class FirstScene
{
    const string Keys = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    static void BuildMainMenuScreens(UIMainMenu menu, Transform prefabs)
    {
        // The menu's way out: the start button (its label the menu writes) saves the settings and leaves the menu; the
        // continue buttons load the saved dungeon or arena run; quit; the credits with their pages.
        var start = NewButton("ButtonStartRun", menu.transform);
        menu.startRunButtonText = New("Label", start.transform).AddComponent<TextMeshProUGUI>();
        Click(Click(start, menu.settingsObject.SaveSettings), menu.CloseMainMenu);
        menu.continueRunsLayout = New("ContinueRuns", menu.transform);
        menu.continueLastRunButtonDungeon = Labelled(NewButton("ButtonContinueDungeon", menu.continueRunsLayout.transform).gameObject);
        menu.continueLastRunButtonArena = Labelled(NewButton("ButtonContinueArena", menu.continueRunsLayout.transform).gameObject);
        UnityEventTools.AddBoolPersistentListener(menu.continueLastRunButtonDungeon.GetComponent<Button>().onClick, menu.ContinueLastRun, false);
        UnityEventTools.AddBoolPersistentListener(menu.continueLastRunButtonArena.GetComponent<Button>().onClick, menu.ContinueLastRun, true);
        menu.btnQuit = Click(NewButton("ButtonQuit", menu.transform), menu.QuitGame);
        Click(NewButton("ButtonCredits", menu.transform), menu.OpenCreditsClicked);
        menu.creditsPanel = New("Credits", menu.transform);
        var credits = New("Text", menu.creditsPanel.transform);
        credits.AddComponent<TextMeshProUGUI>().text = "Credits";
        var scroll = credits.AddComponent<CreditsScroll>();
        scroll.pageNumberText = New("PageNumber", menu.creditsPanel.transform).AddComponent<TextMeshProUGUI>();
        Click(NewButton("ButtonNextPage", menu.creditsPanel.transform), scroll.IncreasePage);
        Click(NewButton("ButtonPreviousPage", menu.creditsPanel.transform), scroll.DecreasePage);
        Click(NewButton("ButtonClose", menu.creditsPanel.transform), menu.CloseCreditsClicked);
        menu.creditsPanel.SetActive(false);
        // The introduction shown after the first start: its bubble's text, written out letter by letter.
        var intro = Fill(New("IntroductionScreen", prefabs).AddComponent<IntroductionScreenUI>());
        menu.introductionScreen = intro.gameObject;
        intro.txtText.text = "Introduction.";
        intro.pressTriggerToContinue.SetActive(false);

        // The save-slot button carries its own label: the menu writes it while the menu is closed (inactive).
        menu.buttonSaveSlot = New("ButtonSaveSlot", menu.transform);
        menu.buttonSaveSlot.AddComponent<TextMeshProUGUI>();
        menu.buttonSaveSlot.AddComponent<Button>();
        var window = menu.windowSaveSlots = New("WindowSaveSlots", menu.transform);
        var delete = Fill(New("DeleteSaveSlot", window.transform).AddComponent<UIMainMenu_ButtonDeleteSaveSlot>());
        var confirm = Click(NewButton("ButtonConfirm", delete.transform), delete.OnConfirmDelete);
        UnityEventTools.AddBoolPersistentListener(confirm.onClick, delete.gameObject.SetActive, false);
        delete.gameObject.SetActive(false);
        for (int i = 0; i < 3; i++)
        {
            var slot = NewButton("SaveSlot" + i, window.transform).gameObject.AddComponent<UIMainMenu_ButtonSaveSlot>();
            slot.saveSlotId = i;
            slot.saveSlotWindow = window;
            Click(slot.GetComponent<Button>(), Fill(slot).OnClick);
            UnityEventTools.AddIntPersistentListener(slot.btnDeleteSaveSlot.onClick, delete.SetSaveSlotId, i);
            UnityEventTools.AddBoolPersistentListener(slot.btnDeleteSaveSlot.onClick, delete.gameObject.SetActive, true);
        }
        window.SetActive(false);

        // The notice of broken mods, shown when there are some: its text and the button that switches them off.
        menu.moddingErrorsObj = Labelled(New("ModdingErrors", menu.transform));
        Click(NewButton("ButtonDisableBrokenMods", menu.moddingErrorsObj.transform), menu.DisableAndFixBrokenMods);
        menu.moddingErrorsObj.SetActive(false);

        // The multiplayer dialog: game type popup, room code keys and connect buttons, lobby settings, the public lobby
        // list, the connected window with a row per player, the error window.
        menu.multiplayerCanvas = New("MultiplayerCanvas", menu.transform);
        menu.btnPlayMultiplayer = NewButton("ButtonPlayMultiplayer", menu.transform);
        UnityEventTools.AddBoolPersistentListener(menu.btnPlayMultiplayer.onClick, menu.multiplayerCanvas.SetActive, true);
        var dialog = New("MultiplayerConnectDialog", menu.multiplayerCanvas.transform).AddComponent<UIMultiplayerConnectDialog>();
        var lobbyButton = Fill(New("ButtonJoinPublicRoom", prefabs).AddComponent<UIMultiplayerConnectDialog_ButtonJoinPublicRoom>());
        Click(lobbyButton.btnJoin, lobbyButton.OnJoinPressed);
        dialog.prefabPublicLobbyButton = lobbyButton.gameObject;
        Fill(dialog);
        var roomCode = NewButton("ButtonRoomCode", dialog.popupGameType.transform);
        UnityEventTools.AddBoolPersistentListener(roomCode.onClick, dialog.wantsToConnectWindow.SetActive, true);
        UnityEventTools.AddBoolPersistentListener(roomCode.onClick, dialog.popupGameType.SetActive, false);
        var connect = dialog.wantsToConnectWindow.transform;
        KeyButtons(connect, dialog.AddKeyToInput, Keys);
        dialog.buttonsConnectToRoom = new[] { NewButton("ButtonCreate", connect), NewButton("ButtonJoin", connect) };
        UnityEventTools.AddStringPersistentListener(dialog.buttonsConnectToRoom[0].onClick, dialog.CreateRoom, "");
        UnityEventTools.AddStringPersistentListener(dialog.buttonsConnectToRoom[1].onClick, dialog.JoinRoom, "");
        Click(NewButton("ButtonPublicRooms", connect), dialog.JoinPublicRoomsLobby);
        foreach (var (button, value) in new[] { (dialog.btnPrivateLobby, 0), (dialog.btnPublicLobby, 1) })
            UnityEventTools.AddIntPersistentListener(button.onClick, dialog.SetLobbyType, value);
        foreach (var (button, value) in new[] { (dialog.btnMaxPlayers2, 2), (dialog.btnMaxPlayers3, 3), (dialog.btnMaxPlayers4, 4) })
            UnityEventTools.AddIntPersistentListener(button.onClick, dialog.SetMaxPlayers, value);
        foreach (var (button, allow) in new[] { (dialog.btnAllowMods, true), (dialog.btnDisallowMods, false) })
            UnityEventTools.AddBoolPersistentListener(button.onClick, dialog.SetAllowMods, allow);
        foreach (var (button, allow) in new[] { (dialog.btnAllowMonke, true), (dialog.btnDisallowMonke, false) })
            UnityEventTools.AddBoolPersistentListener(button.onClick, dialog.SetAllowMonke, allow);
        var rows = Enumerable.Range(0, 4).Select(i => New("Player" + i, dialog.isConnectedWindow.transform).transform).ToArray();
        dialog.txtPlayerNames = rows.Select(r => New("Name", r).AddComponent<TextMeshProUGUI>()).ToArray();
        dialog.hostPlayerIndicators = rows.Select(r => New("Host", r)).ToArray();
        dialog.buttonsKickPlayer = rows.Select(r => NewButton("Kick", r)).ToArray();
        for (int i = 0; i < 4; i++) UnityEventTools.AddIntPersistentListener(dialog.buttonsKickPlayer[i].onClick, dialog.KickPlayer, i);
        Click(NewButton("ButtonDisconnect", dialog.isConnectedWindow.transform), dialog.DisconnectFromRoom);
        dialog.connectionErrorWindow.SetActive(false);
        menu.multiplayerCanvas.SetActive(false);

        // The mods page: a row per mod (its on/off button and its settings button), the apply button, and the
        // templates of a mod's settings (header, slider, button group, button).
        menu.modPanel = New("ModPanel", menu.transform);
        var mods = menu.modPanel.AddComponent<SettingsMod>();
        UnityEventTools.AddBoolPersistentListener(NewButton("ButtonMods", menu.transform).onClick, menu.modPanel.SetActive, true);
        mods.modButton = New("ModRow", prefabs);
        var toggle = Fill(NewButton("Toggle", mods.modButton.transform).gameObject.AddComponent<SettingsModButton>());
        Click(toggle.GetComponent<Button>(), toggle.OnClick);
        var settingsButton = Fill(New("Settings", mods.modButton.transform).AddComponent<ModSettingsMenuButton>());
        Click(settingsButton.settingsButtonObject.AddComponent<Button>(), settingsButton.OnButtonClick);
        mods.headerPrefab = Labelled(New("ModSettingHeader", prefabs));
        mods.sliderPrefab = Labelled(New("ModSettingSlider", prefabs));
        Control(New("Slider", mods.sliderPrefab.transform), typeof(Slider));
        mods.buttonGroupPrefab = Labelled(New("ModSettingButtons", prefabs));
        New("Buttons", mods.buttonGroupPrefab.transform).AddComponent<RectTransform>();
        mods.buttonPrefab = Labelled(NewButton("ModSettingButton", prefabs).gameObject);
        mods.buttonPrefab.AddComponent<RectTransform>();
        Fill(mods);
        Click(mods.applyChangesButton.AddComponent<Button>(), mods.OnApplyClick);
        Labelled(mods.hoverInformation);
        foreach (var hidden in new[] { mods.applyChangesButton, mods.modSettingsObject, mods.hoverInformation, menu.modPanel }) hidden.SetActive(false);

        // The bug report screen, opened from the menu: its keyboard, photo and send buttons.
        var report = Fill(New("ReportIssue", menu.transform).AddComponent<ReportIssueScreen>());
        var open = NewButton("ButtonReportIssue", menu.transform);
        UnityEventTools.AddBoolPersistentListener(open.onClick, report.gameObject.SetActive, true);
        Click(open, report.OnOpenIssueReporter);
        KeyButtons(report.transform, report.AddKeyToDescription, Keys + " ", report.CheckClearEnterDescription);
        Click(report.buttonTakePhoto, report.TakePhoto);
        Labelled(report.buttonSendReport.gameObject);
        Click(report.buttonSendReport, (UnityAction)Delegate.CreateDelegate(typeof(UnityAction), report, "SendBugReport"));
        report.gameObject.SetActive(false);
    }

    /// <summary>The settings rows that the settings' code shows and hides through a slider's or button's parent, and
    /// their sliders, each moving its own setting in the menu's Settings.</summary>
    static void BuildSettingsRows(Settings settings)
    {
        settings.sliderSmoothTurnSpeed = SettingsSliderFor(New("Slider", New("SmoothTurnSpeed", settings.transform).transform), settings, "smooth_turn_speed", 1, 10);
        settings.sliderSeatedModeOffset = SettingsSliderFor(New("Slider", New("SeatedModeOffset", settings.transform).transform), settings, "seated_mode_offset", 0, 100);
        settings.sliderDeadzoneMin = SettingsSliderFor(New("Slider", New("DeadzoneMin", settings.transform).transform), settings, "deadzone_min", 0, 1, false);
        // The hold-angle sliders are the rows' templates, whose copies the code names after their weapons.
        settings.sliderPrimaryHoldAngle = settings.primaryHoldAngleSettingsGroup.GetComponentInChildren<SettingsSlider>(true);
        settings.sliderSecondaryHoldAngle = settings.secondaryHoldAngleSettingsGroup.GetComponentInChildren<SettingsSlider>(true);
        var angles = New("Angles", New("SnapTurn", settings.transform).transform).transform;
        (settings.btnSnapTurn20, settings.btnSnapTurn30, settings.btnSnapTurn45, settings.btnSnapTurn60, settings.btnSnapTurn90) =
            (NewButton("SnapTurn20", angles), NewButton("SnapTurn30", angles), NewButton("SnapTurn45", angles), NewButton("SnapTurn60", angles), NewButton("SnapTurn90", angles));
        // The audio tab's volumes, each moving its own setting (in dB; the master's offset is the code's).
        settings.sliderMasterVolume = SettingsSliderFor(New("MasterVolume", settings.transform), settings, "master_volume", -22, 4).GetComponent<Slider>();
        settings.sliderMusicVolume = SettingsSliderFor(New("MusicVolume", settings.transform), settings, "music_volume", -25, 5).GetComponent<Slider>();
        settings.sliderSFXVolume = SettingsSliderFor(New("SFXVolume", settings.transform), settings, "sfx_volume", -25, 5).GetComponent<Slider>();
        settings.sliderVoiceChatVolume = SettingsSliderFor(New("VoiceChatVolume", settings.transform), settings, "voice_chat_volume", -25, 25).GetComponent<Slider>();
    }

    /// <summary>The settings' buttons, each applying its own value (tabs, presets and the console have their own
    /// calls); the PSVR2 buttons are hidden on this platform; the how-to-play hints that the code does not reset
    /// start hidden.</summary>
    static void WireSettings(Settings s, HowToPlay howToPlay)
    {
        foreach (var (button, setting) in new[] {
                     (s.btnSmoothMovement, "movement_type:smooth"), (s.btnTeleportMovement, "movement_type:teleport"), (s.btnMonkeMovement, "movement_type:monke"),
                     (s.btnMoveLeftController, "movement_controller:left"), (s.btnMoveRightController, "movement_controller:right"),
                     (s.btnTurningModeOff, "turning_mode:off"), (s.btnTurningModeSnapTurn, "turning_mode:snap"), (s.btnTurningModeSmoothTurn, "turning_mode:smooth"),
                     (s.btnMovementHeadsetDirection, "movement_direction:headset"), (s.btnMovementControllerDirection, "movement_direction:controller"),
                     (s.btnSnapTurn20, "snap_turn_angle:20"), (s.btnSnapTurn30, "snap_turn_angle:30"), (s.btnSnapTurn45, "snap_turn_angle:45"),
                     (s.btnSnapTurn60, "snap_turn_angle:60"), (s.btnSnapTurn90, "snap_turn_angle:90"),
                     (s.btnComfortVignetteEnabled, "comfort_vignette:enabled"), (s.btnComfortVignetteDisabled, "comfort_vignette:disabled"),
                     (s.btnNormalizeJoystickInputEnabled, "normalized_joystick_input:enabled"), (s.btnNormalizeJoystickInputDisabled, "normalized_joystick_input:disabled"),
                     (s.btnDominantHandLeft, "dominant_hand_swordknife:left"), (s.btnDominantHandRight, "dominant_hand_swordknife:right"),
                     (s.btnShadowsDisabled, "graphics_shadows:disabled"), (s.btnShadowsEnabled, "graphics_shadows:enabled_normal"),
                     (s.btnVisibleBodyEnabled, "graphics_visible_body:enabled"), (s.btnVisibleBodyDisabled, "graphics_visible_body:disabled"),
                     (s.btnExtendedViewEnabled, "graphics_extended_view:enabled"), (s.btnExtendedViewDisabled, "graphics_extended_view:disabled"),
                     (s.btnAmbientOcclusionEnabled, "graphics_ambient_occlusion:enabled"), (s.btnAmbientOcclusionDisabled, "graphics_ambient_occlusion:disabled"),
                     (s.btnSpectatorCamOff, "spectator_cam:off"), (s.btnSpectatorCamOn, "spectator_cam:on"),
                     (s.btnPlayModeStanding, "play_mode:standing"), (s.btnPlayModeSeated, "play_mode:seated"),
                     (s.buttonControllerVibroEnabled, "controller_vibration:enabled"), (s.buttonControllerVibroDisabled, "controller_vibration:disabled"),
                     (s.buttonHeartbeatEnabled, "heartbeat_sound:enabled"), (s.buttonHeartbeatDisabled, "heartbeat_sound:disabled"),
                     (s.speedrunTimerEnabled, "speedrun_timer:enabled"), (s.speedrunTimerDisabled, "speedrun_timer:disabled"),
                     (s.fastRespawnEnabled, "fast_respawn:enabled"), (s.fastRespawnDisabled, "fast_respawn:disabled"),
                     (s.buttonHighPerformanceModeEnabled, "high_performance_mode:enabled"), (s.buttonHighPerformanceModeDisabled, "high_performance_mode:disabled"),
                     (s.btnKickstarterNPCOff, "kickstarter_npc:off"), (s.btnKickstarterNPCColt, "kickstarter_npc:colt"), (s.btnKickstarterNPCMorrigan, "kickstarter_npc:morrigan"),
                     (s.btnKickstarterNPCBaisley, "kickstarter_npc:baisley"), (s.btnKickstarterNPCCat, "kickstarter_npc:cat") })
            UnityEventTools.AddStringPersistentListener(button.onClick, s.ApplySetting, setting);
        foreach (var (button, preset) in new[] { (s.buttonPresetRift, "rift"), (s.buttonPresetVive, "vive"), (s.buttonPresetIndex, "index"), (s.buttonPresetWMR, "wmr") })
            UnityEventTools.AddStringPersistentListener(button.onClick, s.SetControllerPresetTo, preset);
        for (int i = 0; i < s.buttonTabs.Length; i++) UnityEventTools.AddIntPersistentListener(s.buttonTabs[i].onClick, s.SelectTab, i);
        Click(NewButton("ButtonToggleConsole", s.groupIngameConsole.transform), s.ToggleConsole);
        s.nonPsvr2HideObjects = new[] { s.btnPSVR2ComfortVignetteEnabled, s.btnPSVR2ComfortVignetteDisabled, s.btnPSVR2ComfortVignetteFreefall,
            s.btnPSVR2FirstTimeComfortVignetteEnabled, s.btnPSVR2FirstTimeComfortVignetteDisabled, s.btnPSVR2FirstTimeComfortVignetteFreefall }.Select(b => b.gameObject).ToArray();
        howToPlay.wmrHints.SetActive(false);
        howToPlay.psvr2Hints.SetActive(false);
    }

    /// <summary>A settings slider over its range (whole steps unless wholeNumbers is false) that moves settingName
    /// (for a template row, the name the code gives each copy) in the menu's Settings.</summary>
    static SettingsSlider SettingsSliderFor(GameObject go, Settings settings, string settingName, float min, float max, bool wholeNumbers = true)
    {
        var slider = (SettingsSlider)Control(go, typeof(SettingsSlider));
        slider.settings = settings;
        slider.settingName = settingName;
        var control = go.GetComponent<Slider>();
        (control.minValue, control.maxValue, control.wholeNumbers) = (min, max, wholeNumbers);
        UnityEventTools.AddPersistentListener(control.onValueChanged, slider.SetSliderVal);
        return slider;
    }

    /// <summary>A screen's authored parts (see FillSceneReferences), down to the parts of its parts (depth levels).</summary>
    static T Fill<T>(T screen, int depth = 2) where T : Component
    {
        for (int level = 0; level < depth; level++)
            foreach (var c in screen.GetComponentsInChildren<MonoBehaviour>(true)) FillSceneReferences(c, true);
        return screen;
    }

    static Button NewButton(string name, Transform parent) => (Button)Control(New(name, parent), typeof(Button));

    static Button Click(Button button, UnityAction call)
    {
        UnityEventTools.AddPersistentListener(button.onClick, call);
        return button;
    }

    /// <summary>An object with a text label as its first child.</summary>
    static GameObject Labelled(GameObject go)
    {
        New("Label", go.transform).AddComponent<TextMeshProUGUI>();
        return go;
    }

    /// <summary>A keyboard: a button per key and "del", each calling first (if any), then call with its key.</summary>
    static void KeyButtons(Transform parent, UnityAction<string> call, string keys, UnityAction first = null)
    {
        foreach (var key in keys.Select(k => k.ToString()).Append("del"))
        {
            var button = NewButton("Key_" + key, parent);
            if (first != null) Click(button, first);
            UnityEventTools.AddStringPersistentListener(button.onClick, call, key);
        }
    }
}
