using System.Linq;
using UnityEngine;
using Xunit;

public class ArenaTests
{
    [Fact]
    public void ArenaRunFromTheHomeBasePanelShapesTheArenaRunsItsFirstWaveAndGoesOnToItsRelicStepAndItsSecondWave()
    {
        var gh = GameBoot.Boot();
        GameBoot.LeaveMainMenu(gh);
        Random.InitState(2); // the panel rolls the arena's seed: this one gives the relic step a war horn and a vitality charm
        GameBoot.Button(Object.FindAnyObjectByType<UIPrepareArena>(), "ButtonStart").onClick.Invoke();

        Assert.True(PlayerLoopRunner.RunUntil(() => ArenaManager.INSTANCE != null, 3000), "the arena was not generated");
        var arena = ArenaManager.INSTANCE;
        var generator = gh.currentWorldGenerator;
        Assert.Equal(DUNGEON_FLOOR.ARENA, generator.worldGeneratorFloor);
        Assert.Same(generator.GetRoomAtRealPos(arena.transform.position), generator.GetRoomAtRealPos(gh.playerController.transform.position));

        // The first wave of gamedata/world/arena/wave_graph.json starts with its sound, raises the arena room's corner tiles and spawns a wight and a bat.
        var waveSound = AudioManager.INSTANCE.soundDict[arena.soundSpawnWave].sounds[0];
        Assert.True(PlayerLoopRunner.RunUntil(() => Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Any(s => s.isPlaying && s.clip == waveSound), 3000), "the first wave did not sound");
        Assert.True(PlayerLoopRunner.RunUntil(() => Object.FindObjectsByType<EnemyBase>(FindObjectsSortMode.None).Length == 2, 3000), "the first wave did not spawn");
        var enemies = Object.FindObjectsByType<EnemyBase>(FindObjectsSortMode.None);
        Assert.Equal(new[] { "enemy_og_bat", "enemy_og_wight" }, enemies.Select(e => e.livingId).OrderBy(id => id));
        var tiles = Object.FindObjectsByType<ArenaUniversalTile>(FindObjectsSortMode.None);
        void OnTheFloor() => Assert.Equal(tiles[0].transform.position.y, gh.playerController.transform.position.y, 2); // the player stands on the tiles' ground
        OnTheFloor();
        Assert.Equal(4, tiles.Count(t => t.GetCustomRule() == "corner"));
        Assert.All(tiles, t => Assert.Equal(t.GetCustomRule() == "corner" ? ArenaUniversalTile.TILE_SHAPE.RAISED_GROUND : ArenaUniversalTile.TILE_SHAPE.GROUND, t.currentTileShape));

        // Killing its enemies ends the wave, with two kills.
        PlayerLoopRunner.RunFrames(30); // a spawned enemy takes no hits for its first 0.375 s
        foreach (var enemy in enemies) enemy.DoHit(null, -1, DamageType.BASE_DEFAULT, enemy.transform.position);
        Assert.True(PlayerLoopRunner.RunUntil(() => arena.networkedCurrentWave == 1, 600), "the wave did not end");
        Assert.Equal(2, arena.networkedCurrentKills);
        OnTheFloor();

        // The graph's next step: a relic to take from the podests, with the arena's Save and Quit beside them.
        Assert.True(PlayerLoopRunner.RunUntil(() => arena.podestGroupArenas.networkedStuffLeftToPickUp == 1 && Object.FindAnyObjectByType<SaveAndQuit>() != null, 600), "no relic step");
        Assert.Equal("relics_1", arena.networkedCurrentGuid.Value);

        // The hand's trigger takes the vitality charm from its podest: the player's max health rises and the step ends.
        // The graph's second wave spawns, and the Save and Quit is gone while it runs.
        ItemUpgrade Charm() => arena.podestGroupArenas.PodestObjects.Select(o => o == null ? null : o.GetComponent<ItemUpgrade>()).FirstOrDefault(r => r != null && r.rolledItem?.id == "vitality_charm");
        Assert.True(PlayerLoopRunner.RunUntil(() => Charm() != null, 600), "the podests hold no vitality charm");
        int maxHealth = gh.playerLiving.MaxHealth;
        GameBoot.TouchAndPressTrigger(gh, Charm());
        Assert.True(PlayerLoopRunner.RunUntil(() => arena.networkedCurrentGuid.Value == "wave_2" && Object.FindObjectsByType<EnemyBase>(FindObjectsSortMode.None).Length == 2, 3000), "the second wave did not start");
        Assert.Equal(maxHealth + 2, gh.playerLiving.MaxHealth);
        Assert.Null(Object.FindAnyObjectByType<SaveAndQuit>());
        OnTheFloor();
    }

    [Fact]
    public void HitEnemyShowsItsDamageAndAlertedEnemyItsMark()
    {
        var gh = GameBoot.Boot();
        var prefab = gh.enemyRegistry.GetEntryFromId("enemy_og_wight").possibilities[0].objToSpawn;
        var enemy = gh.QueueInstantiate(prefab, new Vector3(0, 0, 3), Quaternion.identity).GetComponent<EnemyBase>();
        PlayerLoopRunner.RunFrames(30); // a spawned enemy takes no hits for its first 0.375 s

        enemy.DoHit(null, 3, DamageType.BASE_DEFAULT, enemy.transform.position);
        enemy.GetComponent<AI>().networkedHasSeenTarget = true;
        PlayerLoopRunner.Frame();

        Assert.Equal(new[] { "!", "3" }, Object.FindObjectsByType<HitSplash>(FindObjectsSortMode.None).Select(s => s.textMeshPro.text).OrderBy(t => t));
    }
}
