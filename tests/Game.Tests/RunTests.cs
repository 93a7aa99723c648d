/*
 * Drives a run's lifecycle between the home base and the dungeon. GameBoot boots the game, starts
 * runs with a typed seed and presses triggers. PlayerLoopRunner advances frames until a condition
 * holds or a frame limit runs out. The local SaveAndQuit helper uses the start room's Save and
 * Quit and waits until the home base is back. The tests cover the first floor and seed after a
 * start, continuing a saved run after a restart or from the run panel, a new run replacing the
 * single slot and deleting it, ending a run, refused saving outside the start room, and the
 * selection labels.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class RunTests
{
    [Fact]
    public void StartClickOnThePreparationPanelStartsTheRunOnTheFirstFloorWithTheEnteredSeed()
    {
        var gh = GameBoot.Boot();
        // The home base's networked objects spawned its run and arena panels.
        Assert.All(new UIPrepareBase[] { Object.FindAnyObjectByType<UIPrepareRun>(), Object.FindAnyObjectByType<UIPrepareArena>() }, p => Assert.True(p.Object.IsValid));

        // The seed is passed as typed text; its parsed value 4242 is checked on the generator
        // below.
        var generator = GameBoot.StartRun(gh, "4242");

        Assert.Equal(DUNGEON_FLOOR.OVERGROWN_GATEHOUSE, gh.currentFloor);
        Assert.Same(generator, gh.currentWorldGenerator);
        Assert.Equal(4242, generator.seed);
        // A room found at the player's position shows the player was placed inside the generated
        // world.
        Assert.NotNull(generator.GetRoomAtRealPos(gh.playerController.transform.position));
        // Starting the run alone is enough to give the run save manager a valid slot.
        Assert.True(gh.runSaveManager.HasValidSaveSlot());
    }

    [Fact]
    public void ARunSavedAndQuitIsContinuedFromTheMainMenuAfterARestartOnItsFloorWithItsSeedAndThePlayersCash()
    {
        string folder = GameBoot.NewDataFolder();
        var gh = GameBoot.Boot(folder);
        GameBoot.StartRun(gh, "4242");
        gh.playerLiving.CurrentCash = 37;
        // The encoded generator config is captured before quitting; after the run is continued,
        // the same string must come back.
        string worldGenConfig = gh.currentWorldGenerator.worldGenConfig.Encode();
        GameBoot.TouchAndPressTrigger(gh, Object.FindObjectOfType<SaveAndQuit>());
        Assert.True(PlayerLoopRunner.RunUntil(() => gh.initialized && gh.currentFloor == DUNGEON_FLOOR.HOME_BASE, 3000), "Save and Quit did not end the run");
        // IsSaving is false once the home base is back, so the save had finished before the
        // restart below.
        Assert.False(gh.runSaveManager.IsSaving);

        gh = GameBoot.Restart(folder);
        Assert.True(PlayerLoopRunner.RunUntil(() => gh.mainMenu.inMainMenu, 60));
        Assert.True(gh.mainMenu.continueLastRunButtonDungeon.activeSelf);
        Assert.Equal(0, gh.playerLiving.CurrentCash);

        bool loaded = false;
        // The handler is attached before the click so that a load finishing inside the click's
        // frames is still seen.
        gh.runSaveManager.RunLoaded += () => loaded = true;
        gh.mainMenu.continueLastRunButtonDungeon.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.True(PlayerLoopRunner.RunUntil(() => loaded, 3000), "the saved run was not continued");

        Assert.Equal(DUNGEON_FLOOR.OVERGROWN_GATEHOUSE, gh.currentFloor);
        Assert.Equal(worldGenConfig, gh.currentWorldGenerator.worldGenConfig.Encode());
        Assert.Equal(4242, gh.currentWorldGenerator.seed);
        Assert.Equal(37, gh.playerLiving.CurrentCash);
        Assert.NotNull(gh.currentWorldGenerator.GetRoomAtRealPos(gh.playerController.transform.position));
    }

    /// <summary>Saves the run at its Save and Quit, back to the home base, whose run panel is spawned again.</summary>
    static UIPrepareRun SaveAndQuit(GameHandler gh)
    {
        GameBoot.TouchAndPressTrigger(gh, Object.FindObjectOfType<SaveAndQuit>());
        // The wait also covers the run panel being spawned again, because the helper returns that
        // panel. Five more frames then pass before it is read.
        Assert.True(PlayerLoopRunner.RunUntil(() => gh.initialized && gh.currentFloor == DUNGEON_FLOOR.HOME_BASE && Object.FindAnyObjectByType<UIPrepareRun>() != null, 3000), "Save and Quit did not end the run");
        PlayerLoopRunner.RunFrames(5);
        return Object.FindAnyObjectByType<UIPrepareRun>();
    }

    [Fact]
    public void AfterSaveAndQuitTheMainMenusStartButtonPutsThePlayerAtTheHomeBasesSpawn()
    {
        var gh = GameBoot.Boot();
        GameBoot.StartRunFromMenu(gh, "4242");
        SaveAndQuit(gh);
        GameBoot.LeaveMainMenu(gh);
        PlayerLoopRunner.RunFrames(120); // two seconds: a player put in the void has fallen far by then
        // Within 0.5 units of the preferred spawn after two seconds; a player who fell would be
        // far away by then.
        Assert.True(Vector3.Distance(gh.GetPreferredSpawnLocation(), gh.cameraRig.position) < 0.5f, $"the player is at {gh.cameraRig.position}");
    }

    [Fact]
    public void ASavedRunShowsOnTheRunPanelAndItsContinueButtonContinuesIt()
    {
        var gh = GameBoot.Boot();
        GameBoot.StartRun(gh, "4242");
        // Exactly one saved-run row must exist. The single save is named "Saved Run 1".
        var row = Assert.Single(SaveAndQuit(gh).GetComponentsInChildren<ContinueSavedRunUI>());
        Assert.Equal("Saved Run 1", row.txtSaveName.text);
        Assert.True(row.btnContinueSavedGame.interactable);

        bool loaded = false;
        gh.runSaveManager.RunLoaded += () => loaded = true;
        row.btnContinueSavedGame.onClick.Invoke();
        Assert.True(PlayerLoopRunner.RunUntil(() => loaded, 3000), "the saved run was not continued");
        Assert.Equal(DUNGEON_FLOOR.OVERGROWN_GATEHOUSE, gh.currentFloor);
        Assert.Equal(4242, gh.currentWorldGenerator.seed);
    }

    [Fact]
    public void ASavedRunIsReplacedByANewRunFromTheStartButtonAndDeletedByItsRowsDeleteButton()
    {
        var gh = GameBoot.Boot();
        GameBoot.StartRun(gh, "4242");
        SaveAndQuit(gh);
        GameBoot.StartRun(gh, "77"); // one slot in single player: the new run takes the saved run's place
        var panel = SaveAndQuit(gh);
        // Slot 0 is read straight from the saved data; its decoded seed is 77, not 4242, so the
        // second run overwrote the first.
        Assert.Equal(77, WorldGenConfig.Decode(RunSaveManager.GetSavedRun(SavedGameMode.RegularDungeon, 0).GlobalData.WorldGenConfig).seed);

        // The single row's delete button removes the run.
        Assert.Single(panel.GetComponentsInChildren<ContinueSavedRunUI>()).btnDeleteSavedGame.onClick.Invoke();
        // One frame passes so the panel can drop the row before it is checked, along with the
        // stored run.
        PlayerLoopRunner.Frame();
        Assert.Empty(panel.GetComponentsInChildren<ContinueSavedRunUI>());
        Assert.False(RunSaveManager.DoesSavedRunExist(SavedGameMode.RegularDungeon, 0));
    }

    [Fact]
    public void TheWristInventorysEndRunButtonGivesUpTheRunAndTheGameOverScreensButtonTakesThePlayerHome()
    {
        var gh = GameBoot.Boot();
        GameBoot.StartRun(gh, "4242");
        // The button is found by name under the wrist inventory.
        GameBoot.Button(gh.inventory, "buttonEndRun").onClick.Invoke();
        Assert.True(PlayerLoopRunner.RunUntil(() => Object.FindAnyObjectByType<GameOverUI>() != null, 600), "no game-over screen");
        // Giving up records "gave_up" as the cause of death.
        Assert.Equal("gave_up", gh.playerLiving.CauseOfDeath);

        var gameOver = Object.FindAnyObjectByType<GameOverUI>();
        Assert.Equal("End Run", gameOver.endRunButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
        gameOver.endRunButton.onClick.Invoke();
        // Both conditions are needed: home base reached and the player no longer dead, with the
        // controller's screen then at the home base.
        Assert.True(PlayerLoopRunner.RunUntil(() => gh.currentFloor == DUNGEON_FLOOR.HOME_BASE && !gh.playerLiving.isDead, 600), "the run did not end");
        Assert.Equal(PlayerController.PLAYER_CURRENT_SCREEN.IN_HOME_BASE, gh.playerController.networkedPlayerCurrentScreen);
    }

    [Fact]
    public void SaveAndQuitUsedAfterThePlayerLeftTheStartRoomOnlySaysThatItIsDisabled()
    {
        var gh = GameBoot.Boot();
        var generator = GameBoot.StartRunFromMenu(gh, "17");
        var saveAndQuit = Object.FindAnyObjectByType<SaveAndQuit>();
        // Seed 17 must produce exactly one item room, or Single throws. The player is put 6 units
        // in x and z from that room's base position.
        gh.TeleportTo(generator.GetAllRoomsInWorld().Single(r => r.type == RoomTypes.ITEM).GetWorldPosBase() + new Vector3(6, 0, 6)); // on into the item room
        // Sixty frames in the item room register that the player left the start room.
        PlayerLoopRunner.RunFrames(60);
        gh.TeleportTo(saveAndQuit.transform.position); // and back to the start room's Save and Quit

        // The trigger is pressed again after teleporting back, so only the earlier visit can be
        // why it refuses.
        GameBoot.TouchAndPressTrigger(gh, saveAndQuit);
        PlayerLoopRunner.RunFrames(120);

        // The floor is unchanged, nothing is being saved and no slot exists; either of the two
        // messages is accepted.
        Assert.Equal(DUNGEON_FLOOR.OVERGROWN_GATEHOUSE, gh.currentFloor);
        Assert.False(gh.runSaveManager.IsSaving);
        Assert.False(RunSaveManager.DoesSavedRunExist(SavedGameMode.RegularDungeon, 0));
        Assert.Contains(gh.itemHighlightInfoRight.itemHighlightInfoBasic.itemName.text, new[] { "Saving is only possible at the start of the dungeon.", "Too late to save now." });
    }

    [Fact]
    public void TheChosenCombosButtonShowsThePlayersName()
    {
        var gh = GameBoot.Boot();
        var buttons = Object.FindAnyObjectByType<UIPrepareRun>().GetComponentsInChildren<RunPreparationUI_ButtonSelectWeapon>();
        // The first interactable button is chosen, since some may be disabled.
        var chosen = buttons.First(b => b.GetComponent<UnityEngine.UI.Button>().interactable);
        chosen.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();

        // The first name label shows the local player's name. The other three labels stay hidden,
        // and no other button shows any label.
        Assert.Equal(gh.playerController.GetPlayerDisplayName(), chosen.playersThatSelectedWeapon[0].text);
        Assert.Equal(new[] { true, false, false, false }, chosen.playersThatSelectedWeapon.Select(l => l.gameObject.activeSelf));
        Assert.All(buttons.Where(b => b != chosen), b => Assert.DoesNotContain(b.playersThatSelectedWeapon, l => l.gameObject.activeSelf));
    }
}
