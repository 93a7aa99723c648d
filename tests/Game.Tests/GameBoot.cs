using System;
using System.IO;
using UnityEngine;
using Xunit;

// The game keeps its state in statics (GameHandler.INSTANCE, the engine's object list), as Unity does: one game at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the game as the host does: the first scene's objects, then frames until it is initialized.</summary>
public static class GameBoot
{
    public static string NewDataFolder() => Path.Combine(Path.GetTempPath(), "advr-tests", Guid.NewGuid().ToString("N"));

    public static GameHandler Boot(string dataFolder = null, string preset = "index")
    {
        PlayerLoopRunner.Reset();
        var gh = FirstScene.Load(FirstScene.FindStreamingAssets(), dataFolder ?? NewDataFolder(), preset);
        Assert.True(FirstScene.RunUntilInitialized(gh), "the game did not finish its startup");
        return gh;
    }
}
