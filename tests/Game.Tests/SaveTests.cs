/*
 * Checks save files, save slots, settings and statistics across game starts. FolderWith writes
 * key-value entries with ES3 into a new data folder before the game boots. Boot and Restart then
 * start the game on that folder, and the tests read back coins, file names, slot summaries,
 * settings and statistics. The cases cover a plain write and read, upgrading an older version's
 * file, choosing the newest of several older files, recovering from a backup when the save cannot
 * be read, and moving a file from the folder root into the first slot. Switching and deleting
 * slots through the main menu, and settings migration, are covered too.
 */
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using STAT = PlayerStatistics.STATISTIC;

public class SaveTests
{
    /// <summary>
    /// The current version's save file name in slot 0; a boot, an upgrade or a switch back to slot
    /// 0 must end on this name.
    /// </summary>
    const string Current = "Slot_0/AncientSave_4.0.6.es3";

    /// <summary>A data folder holding save files written by an earlier game (key -> value per file).</summary>
    static string FolderWith(params (string file, string key, object value)[] entries)
    {
        // The metadata cache is cleared and the data path is set before writing. ES3 resolves
        // relative paths against the persistent data path, so the files land in the new folder.
        SaveGameHandler.ClearMetadataCache();
        string folder = GameBoot.NewDataFolder();
        Application.persistentDataPath = folder;
        // Called with no entries, the folder stays empty, and tests use that as a fresh install.
        foreach (var (file, key, value) in entries)
            ES3.Save(key, value, new ES3Settings { path = file });
        return folder;
    }

    [Fact]
    public void SecondStartReadsTheSaveAndSlotSummaryTheFirstWrote()
    {
        string folder = GameBoot.NewDataFolder();
        var gh = GameBoot.Boot(folder);
        // A first boot creates the folders Slot_0, Slot_1 and Slot_2.
        for (int i = 0; i < 3; i++) Assert.True(Directory.Exists(Path.Combine(folder, "Slot_" + i)));
        Assert.Equal(Current, gh.currentlyCachedSaveFileName);
        Assert.True(File.Exists(Path.Combine(folder, SaveGameHandler.SAVE_METADATA_FILE_NAME)));

        gh.playerLiving.GrandLibraryCoins = 7;
        // The coins are written to disk explicitly before the restart reads them.
        GameHandler.SaveAllValuesToFile(false);

        gh = GameBoot.Restart(folder);
        Assert.Equal(7, gh.playerLiving.GrandLibraryCoins);
        // The slot summary records the same 7 as coinsDonated.
        Assert.Equal(7, SaveGameHandler.GetSlotInfo(0).coinsDonated);
        // A save of the current version is read without being upgraded.
        Assert.False(gh.saveWasUpgradedThisSession);
    }

    [Fact]
    public void OlderVersionSaveIsUpgradedIntoTheNewestVersionsFile()
    {
        // A single slot-0 file from an older version holds 5 coins.
        string folder = FolderWith(("Slot_0/AncientSave_4.0.5.es3", "grand_library_coins", 5));

        var gh = GameBoot.Boot(folder);

        Assert.True(gh.saveWasUpgradedThisSession);
        Assert.Equal(Current, gh.currentlyCachedSaveFileName);
        Assert.Equal(5, gh.playerLiving.GrandLibraryCoins);
        // The upgraded file stores the current game version under version_id_of_save; the default
        // 0 would mean the key is missing.
        Assert.Equal(GameHandler.GetGameVersion(), ES3.Load("version_id_of_save", 0, new ES3Settings { path = Current }));
        Assert.Contains("5<sprite=2>", OpenSaveSlots(gh)[0].txtSaveSlotInfos.text); // the upgrade's save wrote the slot summary
    }

    [Fact]
    public void LoadingPicksTheNewestOlderSaveAndRecoversFromBackupsAndRootFiles()
    {
        // Of two older saves the newer one is taken.
        var gh = GameBoot.Boot(FolderWith(("Slot_0/AncientSave_4.0.4.es3", "grand_library_coins", 4),
            ("Slot_0/AncientSave_4.0.5.es3", "grand_library_coins", 5)));
        // Both the 4 and the 5 are present; loading 5 shows the newer file was taken.
        Assert.Equal(5, gh.playerLiving.GrandLibraryCoins);

        // A save that cannot be read is replaced by its backup.
        string folder = FolderWith((Current + ".bac", "grand_library_coins", 9));
        // The main file holds content that cannot be read as a keyed save, so the .bac file with 9
        // coins is used.
        File.WriteAllText(Path.Combine(folder, Current), "[1, 2]");
        gh = GameBoot.Boot(folder);
        Assert.Equal(9, gh.playerLiving.GrandLibraryCoins);
        // Recovering from the backup does not count as an upgrade.
        Assert.False(gh.saveWasUpgradedThisSession);

        // A save kept in the data folder itself (before slots existed) moves into the first slot.
        folder = FolderWith(("AncientSave_4.0.6.es3", "grand_library_coins", 3));
        gh = GameBoot.Boot(folder);
        Assert.Equal(3, gh.playerLiving.GrandLibraryCoins);
        // The file at the folder root no longer exists after its 3 coins are loaded from slot 0.
        Assert.False(File.Exists(Path.Combine(folder, "AncientSave_4.0.6.es3")));
    }

    /// <summary>Runs frames until the game has loaded its first scene again and is initialized anew.</summary>
    internal static GameHandler Reloaded(GameHandler old)
    {
        // Switching slots reloads the scene. Waiting for an instance different from the old one
        // means the handler from before the switch cannot satisfy the check.
        Assert.True(PlayerLoopRunner.RunUntil(() => GameHandler.INSTANCE != old, 600), "the game did not reload");
        Assert.True(FirstScene.RunUntilInitialized(GameHandler.INSTANCE), "the reloaded game did not initialize");
        return GameHandler.INSTANCE;
    }

    static UIMainMenu_ButtonSaveSlot[] OpenSaveSlots(GameHandler gh)
    {
        gh.mainMenu.buttonSaveSlot.GetComponent<Button>().onClick.Invoke();
        // The buttons come back in slot order, so index 1 is the second slot.
        return gh.mainMenu.windowSaveSlots.GetComponentsInChildren<UIMainMenu_ButtonSaveSlot>();
    }

    [Fact]
    public void SwitchingTheSaveSlotReloadsOnThatSlotAndOnlyAnotherSlotCanBeDeleted()
    {
        var gh = GameBoot.Boot(FolderWith());
        gh.playerLiving.GrandLibraryCoins = 5;
        var exceptions = new List<string>();
        // Only NullReference exceptions are recorded.
        Application.logMessageReceived += (message, stack, type) => { if (type == LogType.Exception && message.StartsWith("NullReference")) exceptions.Add(message + stack); };
        // Index 1 is the second slot, named "Save Slot 2" below.
        OpenSaveSlots(gh)[1].GetComponent<Button>().onClick.Invoke();

        gh = Reloaded(gh);
        Assert.Empty(exceptions);
        // The new slot starts empty, so its file is in Slot_1 and coins read 0.
        Assert.Equal(("Slot_1/AncientSave_4.0.6.es3", 0), (gh.currentlyCachedSaveFileName, gh.playerLiving.GrandLibraryCoins));
        // The menu opens again after it was closed, its save-slot button naming the slot.
        Assert.True(PlayerLoopRunner.RunUntil(() => gh.mainMenu.inMainMenu, 60));
        GameBoot.LeaveMainMenu(gh);
        GameBoot.Button(gh.inventory, "ButtonMainMenu").onClick.Invoke(); // the wrist inventory's button
        Assert.True(gh.mainMenu.gameObject.activeSelf);
        // After the switch, the menu's save-slot button names the second slot.
        Assert.StartsWith("Save Slot 2", gh.mainMenu.buttonSaveSlot.GetComponent<TextMeshProUGUI>().text);
        var slots = OpenSaveSlots(gh);
        // Slot 0's summary still carries the 5 coins set before the switch.
        Assert.Contains("5<sprite=2>", slots[0].txtSaveSlotInfos.text);
        // Only the slot not in use shows a delete button. ResetSaveSlot also refuses the slot in
        // use (1), returning false.
        Assert.Equal((true, false), (slots[0].btnDeleteSaveSlot.gameObject.activeSelf, slots[1].btnDeleteSaveSlot.gameObject.activeSelf));
        Assert.False(SaveGameHandler.ResetSaveSlot(1));
        slots[0].GetComponent<Button>().onClick.Invoke();

        gh = Reloaded(gh);
        // Back on slot 0, the 5 coins are loaded again.
        Assert.Equal((Current, 5), (gh.currentlyCachedSaveFileName, gh.playerLiving.GrandLibraryCoins));
        slots = OpenSaveSlots(gh);
        slots[1].btnDeleteSaveSlot.onClick.Invoke();
        var delete = gh.mainMenu.windowSaveSlots.GetComponentInChildren<UIMainMenu_ButtonDeleteSaveSlot>();
        // The confirmation names the slot by its 1-based number.
        Assert.Equal("Are you sure you want to delete Save Slot 2? This operation cannot be undone.", delete.txtInfoText.text);
        delete.GetComponentInChildren<Button>().onClick.Invoke();
        Assert.False(SaveGameHandler.SaveSlotExists(1));
        Assert.Null(SaveGameHandler.GetSlotInfo(1));
        // After deletion, the slot no longer exists, has no summary, and its row reads "Empty".
        Assert.StartsWith("Empty", slots[1].txtSaveSlotInfos.text);
    }

    [Fact]
    public void AChangedSettingIsReadBackOnTheNextStart()
    {
        string folder = FolderWith();
        var gh = GameBoot.Boot(folder);
        var settings = gh.mainMenu.settingsObject;
        // The search includes inactive children because the combat group may be hidden while the
        // settings are changed.
        Slider HoldAngle(Settings s) => s.settingsCombatGroup.Find("primary_hold_angle_settings_swordknife").GetComponentInChildren<Slider>(true);
        settings.sliderSmoothTurnSpeed.GetComponent<Slider>().value = 7;
        HoldAngle(settings).value = 30;
        // Moving a slider writes its value into the settings dictionary as a string.
        Assert.Equal(("7", "30"), (settings.settings["smooth_turn_speed"], settings.settings["primary_hold_angle_swordknife"]));
        GameBoot.LeaveMainMenu(gh); // the start button saves the settings

        settings = GameBoot.Restart(folder).mainMenu.settingsObject;
        Assert.Equal(("7", "30"), (settings.settings["smooth_turn_speed"], settings.settings["primary_hold_angle_swordknife"]));
        // After the restart, both the stored strings and the slider positions are restored.
        Assert.Equal((7f, 30f), (settings.sliderSmoothTurnSpeed.GetComponent<Slider>().value, HoldAngle(settings).value));
    }

    [Fact]
    public void SavedSettingsGainNewDefaultsAndLegacyKeysAndOldHoldAnglesAreReset()
    {
        // The old dictionary uses the legacy key dominant_hand_sword and has no snap_turn_angle.
        var old = new Dictionary<string, string> { { "dominant_hand_sword", "left" }, { "primary_hold_angle_swordknife", "30" } };
        // A save of the current version keeps the hold angle; one from before version 78 has it reset.
        var gh = GameBoot.Boot(FolderWith((Current, "settings", old)));
        var s = gh.mainMenu.settingsObject.settings;
        // The legacy key's value is carried over to dominant_hand_swordknife.
        Assert.Equal("left", s["dominant_hand_swordknife"]);
        // A key absent from the save gets its default, "45".
        Assert.Equal("45", s["snap_turn_angle"]);
        Assert.Equal("30", s["primary_hold_angle_swordknife"]);

        gh = GameBoot.Boot(FolderWith(("Slot_0/AncientSave_1.9.8.es3", "settings", old)));
        Assert.Equal("0", gh.mainMenu.settingsObject.settings["primary_hold_angle_swordknife"]);
    }

    [Fact]
    public void AnIncreasedStatisticIsKeptAcrossASaveAndStart()
    {
        string folder = FolderWith();
        var gh = GameBoot.Boot(folder);
        // The statistic rises by 2 from 0. Both the statistics save and the file save run before
        // the restart.
        gh.playerStatistics.IncreasePlayerStatistic(STAT.CHESTS_OPENED, 2);
        gh.playerStatistics.SaveStatistics();
        GameHandler.SaveAllValuesToFile(false);

        gh = GameBoot.Restart(folder);
        Assert.Equal(2, gh.playerStatistics.GetValue<int>(STAT.CHESTS_OPENED));
    }

    [Fact]
    public void StatisticsKeepTheirTypesAndScoreRulesAcrossAStart()
    {
        string folder = FolderWith();
        var stats = GameBoot.Boot(folder).playerStatistics;
        // FASTEST_WIN starts at float.MaxValue, so any first time counts as lower.
        Assert.Equal(float.MaxValue, stats.GetValue<float>(STAT.FASTEST_WIN));
        // With false the lower value is kept: 312.5 and then 400 leave 312.5. Without it the
        // higher is kept: 2 and then 1 leave 2.
        stats.SetHighLowScore(STAT.FASTEST_WIN, 312.5f, false);
        stats.SetHighLowScore(STAT.FASTEST_WIN, 400f, false);
        stats.SetHighLowScore(STAT.HIGHEST_NG_PLUS_WIN, 2);
        stats.SetHighLowScore(STAT.HIGHEST_NG_PLUS_WIN, 1);
        stats.SaveStatistics();
        GameHandler.SaveAllValuesToFile(false);

        stats = GameBoot.Restart(folder).playerStatistics;
        // After the restart the values read back with their own types, float and int.
        Assert.Equal(312.5f, stats.GetValue<float>(STAT.FASTEST_WIN));
        Assert.Equal(2, stats.GetValue<int>(STAT.HIGHEST_NG_PLUS_WIN));
        // Without an amount the statistic rises by one: 2 becomes 3.
        stats.IncreasePlayerStatistic(STAT.HIGHEST_NG_PLUS_WIN);
        Assert.Equal(3, stats.GetValue<int>(STAT.HIGHEST_NG_PLUS_WIN));
    }
}
