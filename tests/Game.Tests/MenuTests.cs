/*
 * Drives the main menu and its settings by invoking their buttons' click events and stepping
 * frames with PlayerLoopRunner, then checks what the game shows, saves and later reads back. Each
 * test boots its own game through GameBoot. The settings test boots into a fresh data folder and
 * restarts from that same folder to see what the next start loads. While the menu is left, a
 * coroutine samples the introduction's text every frame.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

public class MenuTests
{
    /// <summary>
    /// Calls the button's listeners directly, as a click would, without the event system or any
    /// pointer.
    /// </summary>
    static void Press(Button button) => button.onClick.Invoke();

    [Fact]
    public void TheStartButtonLeavesTheMenuThroughTheIntroductionIntoTheHomeBaseAndTheCreditsAndQuitButtonsWork()
    {
        var gh = GameBoot.Boot();
        var menu = gh.mainMenu;
        Press(GameBoot.Button(menu, "ButtonCredits"));
        PlayerLoopRunner.RunFrames(30);
        Assert.Equal("1/1", menu.creditsPanel.GetComponentInChildren<CreditsScroll>().pageNumberText.text);
        Press(GameBoot.Button(menu, "ButtonClose"));
        Assert.False(menu.creditsPanel.activeSelf);

        // The introduction writes out its text letter by letter, to its end.
        string text = null;
        // One sample per frame of how many letters the introduction shows, recorded only on frames
        // where its screen exists.
        var shown = new List<int>();
        IEnumerator WatchIntroduction()
        {
            // Never ends by itself, so it keeps sampling on gh for the rest of the test.
            for (;;)
            {
                var intro = Object.FindAnyObjectByType<IntroductionScreenUI>();
                if (intro != null) { text = intro.txtText.text; shown.Add(intro.txtText.maxVisibleCharacters); }
                yield return null;
            }
        }
        gh.StartCoroutine(WatchIntroduction());
        // The frames this runs are the ones the coroutine samples.
        GameBoot.LeaveMainMenu(gh);
        // A sample equal to its own sorted copy means the shown count never went down.
        Assert.Equal(shown.Order(), shown);
        // At least one frame showed part of the text, so it was not put out all at once.
        Assert.Contains(shown, n => n > 0 && n < text.Length);
        Assert.Equal(text.Length, shown.Last());
        PlayerLoopRunner.RunFrames(120); // past the menu's pull back to its platform
        Assert.False(menu.inMainMenu);
        Assert.True(ES3.Load("has_seen_intro_sequence", false, gh.e3Settings));
        // The introduction ends by putting the player down at the home base's spawn, where the player stays.
        Assert.True(Vector3.Distance(GameObject.Find("SpawnOnStartup").transform.position, gh.playerController.transform.position) < 1f);
        Assert.False(gh.playerLiving.Noclip);

        Press(menu.btnQuit);
        Assert.True(PlayerLoopRunner.quitRequested);
    }

    [Fact]
    public void HowToPlayShowsOnlyTheChosenPresetsHints()
    {
        // The preset given at boot picks the hints shown before any settings button is pressed.
        var gh = GameBoot.Boot(preset: "index");
        var hints = gh.mainMenu.howToPlay;
        // Only active hint objects are kept, so each equality below means exactly that one
        // preset's hints are shown.
        GameObject[] Shown() => new[] { hints.oculusHints, hints.indexHints, hints.viveHints, hints.wmrHints, hints.psvr2Hints }.Where(h => h.activeSelf).ToArray();
        Assert.Equal(new[] { hints.indexHints }, Shown());
        Press(gh.mainMenu.settingsObject.buttonPresetRift);
        Assert.Equal(new[] { hints.oculusHints }, Shown());
    }

    [Fact]
    public void SettingsButtonsAndSlidersChangeTheirSettingsAndTheMixerAndTheNextStartReadsThemBack()
    {
        string folder = GameBoot.NewDataFolder();
        var gh = GameBoot.Boot(folder);
        var s = gh.mainMenu.settingsObject;
        Press(s.buttonTabs[1]);
        // The second tab button shows the second tab alone.
        Assert.Equal(new[] { false, true, false }, s.tabs.Select(t => t.activeSelf));
        // Every slider the settings show moves its own setting, the weapons' hold angles among them.
        foreach (var slider in s.GetComponentsInChildren<SettingsSlider>())
        {
            slider.GetComponent<Slider>().value = 1;
            // The null check keeps TryGetValue from getting a null key; a failing slider is
            // reported by its object's name.
            Assert.True(s.settings.TryGetValue(slider.settingName ?? "", out var value) && value == "1", slider.name);
        }
        Slider HoldAngle(Settings settings) => settings.settingsCombatGroup.Find("secondary_hold_angle_settings_swordknife").GetComponentInChildren<Slider>();
        HoldAngle(s).value = -30;
        Press(s.btnSnapTurn90);
        Press(s.btnPlayModeSeated);
        Press(s.btnShadowsDisabled);
        Assert.False(Camera.main.GetComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>().renderShadows);
        s.sliderMasterVolume.value = -10;
        s.sliderMusicVolume.value = -5;
        s.sliderSFXVolume.value = -25; // below -24 dB a group is silenced
        var mixer = s.masterVolumeGroup.audioMixer;
        float Volume(string name) { Assert.True(mixer.GetFloat(name, out float v)); return v; }
        // The mixer holds -12.5 for the master slider's -10, the music's -5 unchanged, and -80 for
        // the silenced SFX at -25.
        Assert.Equal((-12.5f, -5f, -80f), (Volume("MasterVolume"), Volume("MusicVolume"), Volume("SFXVolume")));
        // The seated play mode chosen above puts the rig's root at 0.35, checked to three
        // decimals.
        Assert.Equal(0.35f, gh.playerController.vrRoot.localPosition.y, 3);

        GameBoot.LeaveMainMenu(gh); // the start button saves the settings
        // Booting again from the same folder reads the saved settings back as strings and sets the
        // sliders from them.
        s = GameBoot.Restart(folder).mainMenu.settingsObject;
        Assert.Equal(("90", "seated", "-10", "-5", "-25", "-30"), (s.settings["snap_turn_angle"], s.settings["play_mode"],
            s.settings["master_volume"], s.settings["music_volume"], s.settings["sfx_volume"], s.settings["secondary_hold_angle_swordknife"]));
        Assert.Equal((-10f, -30f), (s.sliderMasterVolume.value, HoldAngle(s).value));
    }

    [Fact]
    public void TheConsoleOpenedFromTheSettingsRunsATypedLuaCommandAndTheSpectatorHudShowsCoinsAndKeys()
    {
        var gh = GameBoot.Boot();
        var s = gh.mainMenu.settingsObject;
        Press(GameBoot.Button(s, "ButtonToggleConsole"));
        var console = gh.playerController.ingameConsole;
        Assert.True(console.gameObject.activeSelf);
        Assert.Equal("Console Enabled!", s.txtConsoleStatus.text);
        // Each character of the command is pressed as its own console key named Key_ plus that
        // character, then Key_enter submits it.
        foreach (var key in "player.CurrentKeys=2".Select(c => c.ToString()).Append("enter"))
            Press(GameBoot.Button(console, "Key_" + key));
        Assert.Equal(2, gh.playerLiving.CurrentKeys);
        // Running a console command marks cheats as used.
        Assert.True(gh.HAS_USED_CHEATS);

        gh.playerLiving.CurrentCash = 5;
        Press(s.btnSpectatorCamOn);
        PlayerLoopRunner.RunFrames(90);
        var hud = gh.playerController.spectatorCamera.GetComponentInChildren<UIHud>();
        Assert.Equal(("5", "2"), (hud.cash.text, hud.keys.text));
        // Toggling hides the HUD's first object and saves that the HUD is off.
        gh.playerController.InputActions.SpectatorCamera.ToggleHUD.Simulate(InputActionPhase.Performed);
        Assert.False(hud.objsToDisable[0].activeSelf);
        Assert.False(ES3.Load("hud_enabled", true, gh.e3Settings));
    }
}
