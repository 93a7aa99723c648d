using System.Linq;
using UnityEngine;
using Xunit;

public class RunTests
{
    /// <summary>The run preparation panel, as the home base holds it: a networked object with its seed field,
    /// spawned by the game's own instantiation path.</summary>
    static UIPrepareRun SpawnPreparationPanel(GameHandler gh)
    {
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        var prefab = new GameObject("UIPrepareRun");
        prefab.transform.SetParent(prefabs.transform);
        prefab.AddComponent<Fusion.NetworkObject>();
        var seedField = new GameObject("InputCustomSeed");
        seedField.transform.SetParent(prefab.transform);
        prefab.AddComponent<UIPrepareRun>().inputCustomSeed = seedField.AddComponent<TMPro.TMP_InputField>();
        return gh.QueueInstantiate(prefab, Vector3.zero, Quaternion.identity).GetComponent<UIPrepareRun>();
    }

    static WorldGeneratorEvolved StartRun(GameHandler gh, string seed)
    {
        var panel = SpawnPreparationPanel(gh);
        panel.inputCustomSeed.text = seed;
        bool started = false;
        gh.RunStarted += () => started = true;
        panel.OnStartClick();
        var generator = gh.worldGeneratorList.Single();
        Assert.True(PlayerLoopRunner.RunUntil(() => generator.hasFinishedGeneration && !generator._generationRoutineRunning, 3000), "the run did not start");
        Assert.True(started);
        return generator;
    }

    [Fact]
    public void StartClickOnThePreparationPanelStartsTheRunOnTheFirstFloorWithTheEnteredSeed()
    {
        var gh = GameBoot.Boot();

        var generator = StartRun(gh, "4242");

        Assert.Equal(DUNGEON_FLOOR.OVERGROWN_GATEHOUSE, gh.currentFloor);
        Assert.Same(generator, gh.currentWorldGenerator);
        Assert.Equal(4242, generator.seed);
        Assert.NotNull(generator.GetRoomAtRealPos(gh.playerController.transform.position));
        Assert.True(gh.runSaveManager.HasValidSaveSlot());
    }

    [Fact]
    public void ASavedRunIsContinuedFromTheMainMenuAfterARestartOnItsFloorWithItsSeedAndThePlayersCash()
    {
        string folder = GameBoot.NewDataFolder();
        var gh = GameBoot.Boot(folder);
        StartRun(gh, "4242");
        gh.playerLiving.CurrentCash = 37;
        RunSaveManager.SavedRun saved = null;
        gh.runSaveManager.StoreSavedRunForCurrentMode(false, run => saved = run);
        Assert.True(PlayerLoopRunner.RunUntil(() => saved != null, 600), "the run was not saved");

        gh = GameBoot.Restart(folder);
        Assert.True(PlayerLoopRunner.RunUntil(() => gh.mainMenu.inMainMenu, 60));
        Assert.True(gh.mainMenu.continueLastRunButtonDungeon.activeSelf);
        Assert.Equal(0, gh.playerLiving.CurrentCash);

        bool loaded = false;
        gh.runSaveManager.RunLoaded += () => loaded = true;
        gh.mainMenu.ContinueLastRun(false);
        Assert.True(PlayerLoopRunner.RunUntil(() => loaded, 3000), "the saved run was not continued");

        Assert.Equal(DUNGEON_FLOOR.OVERGROWN_GATEHOUSE, gh.currentFloor);
        Assert.Equal(saved.GlobalData.WorldGenConfig, gh.currentWorldGenerator.worldGenConfig.Encode());
        Assert.Equal(4242, gh.currentWorldGenerator.seed);
        Assert.Equal(37, gh.playerLiving.CurrentCash);
        Assert.NotNull(gh.currentWorldGenerator.GetRoomAtRealPos(gh.playerController.transform.position));
    }
}
