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

        var generator = GameBoot.StartRun(gh, "4242");

        Assert.Equal(DUNGEON_FLOOR.OVERGROWN_GATEHOUSE, gh.currentFloor);
        Assert.Same(generator, gh.currentWorldGenerator);
        Assert.Equal(4242, generator.seed);
        Assert.NotNull(generator.GetRoomAtRealPos(gh.playerController.transform.position));
        Assert.True(gh.runSaveManager.HasValidSaveSlot());
    }

    [Fact]
    public void ARunSavedAndQuitIsContinuedFromTheMainMenuAfterARestartOnItsFloorWithItsSeedAndThePlayersCash()
    {
        string folder = GameBoot.NewDataFolder();
        var gh = GameBoot.Boot(folder);
        GameBoot.StartRun(gh, "4242");
        gh.playerLiving.CurrentCash = 37;
        string worldGenConfig = gh.currentWorldGenerator.worldGenConfig.Encode();
        Object.FindObjectOfType<SaveAndQuit>().OnUseStartRight(default);
        Assert.True(PlayerLoopRunner.RunUntil(() => gh.initialized && gh.currentFloor == DUNGEON_FLOOR.HOME_BASE, 3000), "Save and Quit did not end the run");
        Assert.False(gh.runSaveManager.IsSaving);

        gh = GameBoot.Restart(folder);
        Assert.True(PlayerLoopRunner.RunUntil(() => gh.mainMenu.inMainMenu, 60));
        Assert.True(gh.mainMenu.continueLastRunButtonDungeon.activeSelf);
        Assert.Equal(0, gh.playerLiving.CurrentCash);

        bool loaded = false;
        gh.runSaveManager.RunLoaded += () => loaded = true;
        gh.mainMenu.continueLastRunButtonDungeon.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.True(PlayerLoopRunner.RunUntil(() => loaded, 3000), "the saved run was not continued");

        Assert.Equal(DUNGEON_FLOOR.OVERGROWN_GATEHOUSE, gh.currentFloor);
        Assert.Equal(worldGenConfig, gh.currentWorldGenerator.worldGenConfig.Encode());
        Assert.Equal(4242, gh.currentWorldGenerator.seed);
        Assert.Equal(37, gh.playerLiving.CurrentCash);
        Assert.NotNull(gh.currentWorldGenerator.GetRoomAtRealPos(gh.playerController.transform.position));
    }
}
