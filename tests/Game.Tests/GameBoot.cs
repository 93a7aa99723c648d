using System;
using System.IO;
using System.Linq;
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
        SaveGameHandler.ClearMetadataCache();
        var gh = FirstScene.Load(FirstScene.FindStreamingAssets(), dataFolder ?? NewDataFolder(), preset);
        Assert.True(FirstScene.RunUntilInitialized(gh), "the game did not finish its startup");
        return gh;
    }

    /// <summary>A new start of the program on the same data folder: what the last one held in memory (Easy Save's
    /// cached file) is gone, only the folder stays.</summary>
    public static GameHandler Restart(string dataFolder)
    {
        ES3.DeleteFile(GameHandler.INSTANCE.currentlyCachedSaveFileName, new ES3Settings(ES3.Location.Cache));
        return Boot(dataFolder);
    }

    /// <summary>Starts a run with the given seed from the home base's run preparation panel (spawned by its networked
    /// objects) and runs frames until its floor is generated.</summary>
    public static WorldGeneratorEvolved StartRun(GameHandler gh, string seed)
    {
        var panel = UnityEngine.Object.FindAnyObjectByType<UIPrepareRun>();
        panel.inputCustomSeed.text = seed;
        bool started = false;
        gh.RunStarted += () => started = true;
        Button(panel, "ButtonStart").onClick.Invoke();
        var generator = gh.worldGeneratorList.Single(g => g.worldGeneratorFloor == DUNGEON_FLOOR.OVERGROWN_GATEHOUSE);
        Assert.True(PlayerLoopRunner.RunUntil(() => generator.hasFinishedGeneration && !generator._generationRoutineRunning, 3000), "the run did not start");
        Assert.True(started);
        return generator;
    }

    /// <summary>Leaves the main menu by its start button; on a first start the introduction follows, read to its end
    /// with a trigger press, as the player does.</summary>
    public static void LeaveMainMenu(GameHandler gh)
    {
        Assert.True(PlayerLoopRunner.RunUntil(() => gh.mainMenu.inMainMenu, 60), "the main menu did not open");
        Button(gh.mainMenu, "ButtonStartRun").onClick.Invoke();
        PlayerLoopRunner.RunFrames(1);
        var intro = UnityEngine.Object.FindAnyObjectByType<IntroductionScreenUI>();
        if (intro == null) return;
        Assert.True(PlayerLoopRunner.RunUntil(() => intro.pressTriggerToContinue.activeSelf, 600), "the introduction did not finish");
        gh.playerController.InputActions.RightHand.Trigger.Simulate(UnityEngine.InputSystem.InputActionPhase.Performed);
        Assert.True(PlayerLoopRunner.RunUntil(() => intro == null, 600), "the introduction did not close");
    }

    /// <summary>Leaves the main menu by its start button, starts a run with the seed from the run panel (an empty seed
    /// rolls one) and runs frames until the generator has built the floor's objects.</summary>
    public static WorldGeneratorEvolved StartRunFromMenu(GameHandler gh, string seed)
    {
        LeaveMainMenu(gh);
        var generator = StartRun(gh, seed);
        Assert.True(PlayerLoopRunner.RunUntil(() => generator._canGenerateWorldObjects, 600), "the floor's objects were not built");
        return generator;
    }

    /// <summary>The first floor generated again through GameHandler from a seed (a rolled run, the only kind that meets
    /// special events and records its finds, keeps its state).</summary>
    public static WorldGeneratorEvolved Regenerate(GameHandler gh, WorldGeneratorEvolved generator, int seed)
    {
        gh.currentWorldGenerator = generator;
        gh.GenerateNewDungeon(true, generator, WorldGenConfig.CreateFromCurrentState(seed, DUNGEON_FLOOR.OVERGROWN_GATEHOUSE).Encode());
        Assert.True(PlayerLoopRunner.RunUntil(() => generator.hasFinishedGeneration, 3000), "generation did not finish");
        return generator;
    }

    /// <summary>The player strikes the target with the run's sword: takes it up with its hand's button (once), swings
    /// that hand at the target from where the player stands (two steps before it, unless given), as the tracked
    /// controller moves the hand, and the engine reports the blade and the target's collider meeting, to each.</summary>
    public static void Strike(GameHandler gh, Component target, Vector3? standAt = null)
    {
        var inventory = gh.inventory;
        Assert.True(PlayerLoopRunner.RunUntil(() => inventory.currentPrimaryWeapon, 60), "the run's sword was not spawned");
        var sword = (SwordBase)inventory.currentPrimaryWeapon;
        var hand = inventory.primaryWeaponHand;
        if (sword.EquippedHand != hand)
        {
            var actions = gh.playerController.InputActions;
            var button = (hand == gh.playerController.rightHand ? actions.RightHand : actions.LeftHand).SecondaryButton;
            button.Simulate(UnityEngine.InputSystem.InputActionPhase.Performed);
            PlayerLoopRunner.Frame();
            button.Simulate(UnityEngine.InputSystem.InputActionPhase.Canceled);
            PlayerLoopRunner.Frame();
            Assert.Same(hand, sword.EquippedHand);
        }
        var at = target.transform.position;
        gh.TeleportTo(standAt ?? at - Vector3.forward * 2);
        var swing = hand.transform.position;
        for (int i = 0; i < 40; i++)
        {
            swing += Vector3.forward * 10 * PlayerLoopRunner.frameDeltaTime;
            hand.transform.position = swing;
            PlayerLoopRunner.Frame();
        }
        var collision = new Collision { collider = target.GetComponent<Collider>() };
        typeof(Collision).GetField("contacts", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(collision, new[] { new ContactPoint { point = at } });
        sword.OnCollisionEnter(collision);
        target.SendMessage("OnCollisionEnter", new Collision { collider = sword.GetComponent<Collider>() }, SendMessageOptions.DontRequireReceiver);
    }

    /// <summary>The player strikes the living with the sword until it falls.</summary>
    public static void StrikeDown(GameHandler gh, LivingBase target)
    {
        for (int i = 0; i < 5 && !target.isDead; i++) Strike(gh, target);
        Assert.True(target.isDead, target.name + " did not fall to the sword");
    }

    /// <summary>The player's right hand touches the object (the engine's trigger message for the hand's interact
    /// collider) and its trigger is pressed: on the default index preset the trigger both grabs and uses.</summary>
    public static void TouchAndPressTrigger(GameHandler gh, Component touched)
    {
        touched.SendMessage("OnTriggerEnter", gh.playerController.rightHand.handInteractCollider);
        gh.playerController.InputActions.RightHand.Trigger.Simulate(UnityEngine.InputSystem.InputActionPhase.Performed);
    }

    public static T[] Spawned<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);

    /// <summary>The object's button of that name, as the player points at it.</summary>
    public static UnityEngine.UI.Button Button(Component owner, string name) => owner.GetComponentsInChildren<UnityEngine.UI.Button>(true).Single(b => b.name == name);
}
