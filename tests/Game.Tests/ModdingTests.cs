/*
 * Builds mod folders inside fresh save folders, boots the game on them, and checks what the mod
 * loader, item interpreter, localization and main menu mods page do with them. The Lua sources are
 * kept as constants. Tests read script globals back through the loaded script's Globals to see
 * which callbacks ran and with what values. Changes made on the mods page are applied, and
 * SaveTests.Reloaded then shows what the next load keeps.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>Lua mods: a folder under ModLoader.MODS_EXTRACTED_FOLDER_PATH in the save folder, read at startup.</summary>
public class ModdingTests
{
    /// <summary>
    /// The relic script only sets pickup fields inside onLoad. They take effect once the loader
    /// calls onLoad.
    /// </summary>
    const string Relic = "function onLoad()\n    pickup.name = \"Lucky Coin\"\n    pickup.tier = 2\n    pickup.weight = 5\n    pickup.maxAmount = 1\n    pickup.spawnsIn = { \"chest\" }\nend\n";
    /// <summary>
    /// Each callback writes a global: ticks counts global ticks, reloads counts post-reload calls,
    /// and level holds the saved setting or the slider's value. The settings hook declares a "Luck"
    /// header and a slider named level that calls onLevelChanged.
    /// </summary>
    const string Base = "ticks = 0\nfunction onGameInitialized()\n    debug.Log(\"Lucky Mod is here\")\n    level = base.GetModSettingValueAsInt(\"level\", 1)\nend\n" +
                        "function onGlobalTick()\n    ticks = ticks + 1\nend\nfunction onLevelChanged(value)\n    level = value\nend\n" +
                        "reloads = 0\nfunction onPostGameReload()\n    reloads = reloads + 1\nend\n" +
                        "function onModSettingsInit(settings)\n    settings.Header(\"Luck\")\n    settings.Slider(\"level\", \"onLevelChanged\", 1, 5, 1)\nend\n";

    /// <summary>Writes a mod folder (mod.json and the given files) into a new save folder, as the mod browser extracts it.</summary>
    static string FolderWithMod(string modId, params (string path, string content)[] files)
    {
        string folder = GameBoot.NewDataFolder();
        // The mod sits under mods/extracted_content/<modId>, and its folder name becomes the mod's
        // id.
        string mod = Path.Combine(folder, "mods", "extracted_content", modId);
        // mod.json is prepended to the files, so every mod made here is named "Lucky Mod" with
        // version "1.0".
        foreach (var (path, content) in files.Prepend(("mod.json", "{\"modName\":\"Lucky Mod\",\"modDesc\":\"A coin.\",\"modVersion\":\"1.0\"}")))
        {
            // Parent folders are created first so nested paths such as
            // items/lucky_coin/lucky_coin.lua can be written.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(mod, path)));
            File.WriteAllText(Path.Combine(mod, path), content);
        }
        return folder;
    }

    [Fact]
    public void ModIsFoundItsRelicLoadsBesideTheGamesAndItsEventsRun()
    {
        var gh = GameBoot.Boot(FolderWithMod("luckymod", ("items/lucky_coin/lucky_coin.lua", Relic), ("base/main.lua", Base)));

        var mod = Assert.Single(gh.modLoader.loadedMods);
        Assert.Equal(("luckymod", "Lucky Mod", "1.0"), (mod.modId, mod.modName, mod.modVersion));
        Assert.Empty(gh.modLoader.brokenMods);
        var coin = gh.itemInterpreter.GetPickupById("lucky_coin");
        Assert.Equal("Lucky Coin", coin.name);
        // The mod's pickup points back at its mod, and the game's own vitality_charm is still
        // loaded beside it.
        Assert.Same(mod, coin.modFileReference);
        Assert.NotNull(gh.itemInterpreter.GetPickupById("vitality_charm"));

        var script = Assert.Single(mod.basemodFiles);
        // No setting is saved yet, so GetModSettingValueAsInt falls back to its default of 1.
        Assert.Equal(1, script.Globals.Get("level").Number);
        PlayerLoopRunner.RunFrames(120);
        // 120 frames give only 3 to 5 ticks, so onGlobalTick runs far less often than once a
        // frame.
        Assert.InRange(script.Globals.Get("ticks").Number, 3, 5);

        gh.EndRun(false);
        // No frames are run after EndRun, so onPostGameReload has already run once before EndRun
        // returns.
        Assert.Equal(1, script.Globals.Get("reloads").Number);
    }

    /// <summary>The main menu's mods page, opened by its button: a row per mod.</summary>
    static SettingsMod OpenModsPage(GameHandler gh)
    {
        gh.mainMenu.transform.Find("ButtonMods").GetComponent<Button>().onClick.Invoke();
        return gh.mainMenu.modPanel.GetComponent<SettingsMod>();
    }

    [Fact]
    public void ModSettingOnTheModsPageCallsItsCallbackAndIsReadAfterApply()
    {
        var gh = GameBoot.Boot(FolderWithMod("luckymod", ("base/main.lua", Base)));
        var page = OpenModsPage(gh);
        var row = page.layoutGroup.GetComponentInChildren<SettingsModButton>();
        Assert.Equal(("Lucky Mod", "1.0"), (row.txtModName.text, row.txtModVersion.text));

        page.layoutGroup.GetComponentInChildren<ModSettingsMenuButton>().settingsButtonObject.GetComponent<Button>().onClick.Invoke();
        Assert.Equal("Luck", page.modSettingsLayoutGroup.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
        // The callback runs as soon as the slider's value is set, before Apply, which the next
        // assertion checks.
        page.modSettingsLayoutGroup.GetComponentInChildren<Slider>().value = 3;
        Assert.Equal(3, gh.modLoader.loadedMods[0].basemodFiles[0].Globals.Get("level").Number);
        page.applyChangesButton.GetComponent<Button>().onClick.Invoke();

        // After Apply, the reload reads the stored value 3 instead of the default 1.
        gh = SaveTests.Reloaded(gh);
        Assert.Equal(3, gh.modLoader.loadedMods[0].basemodFiles[0].Globals.Get("level").Number);
    }

    [Fact]
    public void ModSwitchedOffOnTheModsPageIsListedButNotReadAfterApply()
    {
        var gh = GameBoot.Boot(FolderWithMod("luckymod", ("items/lucky_coin/lucky_coin.lua", Relic), ("base/main.lua", Base)));
        var page = OpenModsPage(gh);
        // The Apply button stays hidden until something on the page has been changed.
        Assert.False(page.applyChangesButton.activeSelf);
        page.layoutGroup.GetComponentInChildren<SettingsModButton>().GetComponent<Button>().onClick.Invoke();
        page.applyChangesButton.GetComponent<Button>().onClick.Invoke();

        gh = SaveTests.Reloaded(gh);
        var mod = Assert.Single(gh.modLoader.loadedMods);
        Assert.False(mod.IsEnabled());
        Assert.Empty(mod.basemodFiles);
        Assert.Null(gh.itemInterpreter.GetPickupById("lucky_coin"));
        Assert.False(gh.modLoader.AreModsEnabledOrLoaded());
        Assert.False(OpenModsPage(gh).layoutGroup.GetComponentInChildren<ModSettingsMenuButton>().settingsButtonObject.activeSelf);
    }

    [Fact]
    public void ModWithAScriptThatDoesNotParseOrFailsIsListedAsBroken()
    {
        // Three failing cases: a script that does not parse, a script that fails inside
        // onGlobalTick, and a folder without mod.json.
        string folder = FolderWithMod("parsefail", ("base/main.lua", "local broken = = 1\n"));
        string runtime = Path.Combine(folder, "mods", "extracted_content", "tickfail");
        Directory.CreateDirectory(Path.Combine(runtime, "base"));
        File.WriteAllText(Path.Combine(runtime, "mod.json"), "{\"modName\":\"Tick Fail\"}");
        File.WriteAllText(Path.Combine(runtime, "base", "main.lua"), "function onGlobalTick()\n    missing.call()\nend\n");
        Directory.CreateDirectory(Path.Combine(folder, "mods", "extracted_content", "no_description"));

        var gh = GameBoot.Boot(folder);
        // 60 frames let onGlobalTick run and fail for tickfail.
        PlayerLoopRunner.RunFrames(60);

        // The folder without mod.json is not loaded at all. The broken list is sorted first, so
        // the order in which the mods were marked broken does not matter.
        Assert.Equal(new[] { "parsefail", "tickfail" }, gh.modLoader.loadedMods.Select(m => m.modId));
        Assert.Equal(new[] { "parsefail", "tickfail" }, gh.modLoader.brokenMods.Select(m => m.modId).OrderBy(x => x));
        Assert.True(gh.mainMenu.moddingErrorsObj.activeSelf);
        // "Lucky Mod" is parsefail's name from the helper's mod.json, shown in the error panel's
        // text.
        Assert.Contains("Lucky Mod", gh.mainMenu.moddingErrorsObj.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);

        // The error panel's button clears the broken state. After the reload, every mod is loaded
        // but disabled.
        gh.mainMenu.moddingErrorsObj.GetComponentInChildren<Button>().onClick.Invoke();
        gh = SaveTests.Reloaded(gh);
        Assert.Empty(gh.modLoader.brokenMods);
        Assert.False(gh.mainMenu.moddingErrorsObj.activeSelf);
        Assert.All(gh.modLoader.loadedMods, m => Assert.False(m.IsEnabled()));
    }

    [Fact]
    public void ModsLanguageFileAddsItsTranslations()
    {
        var gh = GameBoot.Boot(FolderWithMod("luckymod", ("items/lucky_coin/lucky_coin.lua", Relic),
            ("language/english.csv", "relic_lucky_coin_name;Coin of Fortune\n")));

        Assert.Equal("Coin of Fortune", gh.itemInterpreter.GetPickupById("lucky_coin").GetLocalizedName());
        // The mod's language file adds its own key without removing the game's English
        // translations.
        Assert.Equal("Vitality Charm", LocalizationInterpreter.GetTranslation("relic_vitality_charm_name"));
    }
}
