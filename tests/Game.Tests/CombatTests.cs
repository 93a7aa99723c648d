using System.Linq;
using System.Reflection;
using Fusion;
using UnityEngine;
using Xunit;

public class CombatTests
{
    // The scene's prefabs are assets: kept under an inactive root so that they run nothing until spawned.
    static GameObject Prefab(string name)
    {
        var assets = GameObject.Find("TestPrefabs") ?? new GameObject("TestPrefabs");
        assets.SetActive(false);
        var go = new GameObject(name);
        go.transform.SetParent(assets.transform, false);
        return go;
    }

    static SwordBase SpawnSword(GameHandler gh, Vector3 at)
    {
        var prefab = Prefab("Sword");
        prefab.AddComponent<NetworkObject>();
        prefab.AddComponent<Rigidbody>();
        var sword = prefab.AddComponent<SwordBase>();
        sword.handleVelocity = new GameObject("Handle").AddComponent<VelocityEstimator>();
        sword.handleVelocity.transform.SetParent(prefab.transform, false);
        sword.tipVelocity = new GameObject("Tip").AddComponent<VelocityEstimator>();
        sword.tipVelocity.transform.SetParent(prefab.transform, false);
        sword.tipVelocity.transform.localPosition = Vector3.forward;
        var spawned = gh.networkHandler.GetNetworkRunner().Spawn(prefab, at, Quaternion.identity).GetComponent<SwordBase>();
        // The inventory hands the local player's stats to the weapon it holds.
        spawned.damageStat = gh.playerLiving.PrimaryDamage;
        spawned.criticalChanceStat = gh.playerLiving.PrimaryCritChance;
        return spawned;
    }

    static LivingBase SpawnTarget(GameHandler gh, Vector3 at, short health, string tag = "Enemy", string dropTable = null)
    {
        var prefab = Prefab("Target");
        prefab.tag = tag;
        prefab.AddComponent<NetworkObject>();
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<BoxCollider>();
        prefab.AddComponent<LivingBase>().MaxHealth = health;
        if (dropTable != null) prefab.AddComponent<DropOnDeath>().dropTableName = dropTable;
        return gh.networkHandler.GetNetworkRunner().Spawn(prefab, at, Quaternion.identity).GetComponent<LivingBase>();
    }

    // What the engine hands to OnCollisionEnter when the blade touches the target's collider.
    static Collision Touch(Collider collider, Vector3 point)
    {
        var collision = new Collision { collider = collider };
        typeof(Collision).GetField("contacts", BindingFlags.Instance | BindingFlags.NonPublic)
            .SetValue(collision, new[] { new ContactPoint { point = point } });
        return collision;
    }

    // Moves the sword at a steady speed for the given frames, as a swinging hand would.
    static void Swing(SwordBase sword, Vector3 velocity, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            sword.transform.position += velocity * PlayerLoopRunner.frameDeltaTime;
            PlayerLoopRunner.Frame();
        }
    }

    [Fact]
    public void SwingingSwordHitsLivingWithDamageFromItsEstimatedVelocity()
    {
        var gh = GameBoot.Boot();
        var sword = SpawnSword(gh, new Vector3(0, 1, -10));
        var target = SpawnTarget(gh, new Vector3(0, 1, 1), 100);
        float speed = 12.75f;
        Swing(sword, new Vector3(0, 0, speed), 40);

        Assert.Equal(speed, sword.GetTipVelocityEstimate().magnitude, 2);
        sword.OnCollisionEnter(Touch(target.GetComponent<Collider>(), target.transform.position));

        // Hit quality: force (tip speed over 7.75, per 10) counts 1.5 times, the blade's reach (tip and handle) is full.
        float quality = Mathf.Clamp01(((speed - 7.75f) / 10f * 1.5f + 1f + 1f) * 0.3f);
        short expected = (short)(gh.playerLiving.PrimaryDamage.GetValueFloat() * quality);
        Assert.True(expected > 0);
        Assert.Equal(100 - expected, target.Health);
    }

    [Fact]
    public void LivingKilledBySwordDropsTheLootOfItsTable()
    {
        var gh = GameBoot.Boot();
        var loot = Prefab("TestLoot");
        loot.AddComponent<NetworkObject>();
        gh.stringToObjectMapper.AddObject(loot, "test_loot");
        gh.dropTableHandler.CreateDropTable("test_drops");
        gh.dropTableHandler.AddToDropTable("test_drops", "test_loot", 1, 1, 1, 2, 2);

        var target = SpawnTarget(gh, new Vector3(3, 0, 1), 1, dropTable: "test_drops");
        var sword = SpawnSword(gh, new Vector3(3, 1, -10));
        Swing(sword, new Vector3(0, 0, 15f), 40);

        sword.OnCollisionEnter(Touch(target.GetComponent<Collider>(), target.transform.position));
        PlayerLoopRunner.Frame();

        Assert.True(target.isDead);
        var drops = Object.FindObjectsByType<NetworkObject>(FindObjectsSortMode.None).Where(x => x.name.StartsWith("TestLoot")).ToArray();
        Assert.Equal(2, drops.Length);
        Assert.All(drops, d => Assert.Equal(new Vector3(3, 0.05f, 1), d.transform.position));
    }

    [Fact]
    public void PlayerDeathShowsGameOverAndItsEndRunTakesThePlayerHome()
    {
        var gh = GameBoot.Boot();
        var player = gh.playerLiving;
        for (int i = 0; i < 100 && player.RealHealth > 0; i++)
        {
            player.DoHit(null, 1, DamageType.BASE_DEFAULT, player.transform.position);
            PlayerLoopRunner.RunFrames(30);
        }
        Assert.True(player.RealHealth <= 0);
        Assert.True(PlayerLoopRunner.RunUntil(() => player.isDead, 60));

        Assert.True(PlayerLoopRunner.RunUntil(() => Object.FindAnyObjectByType<GameOverUI>() != null, 600), "no game-over screen");
        var gameOver = Object.FindAnyObjectByType<GameOverUI>();
        Assert.Equal(PlayerController.PLAYER_CURRENT_SCREEN.IN_DEATH_SCREEN, gh.playerController.networkedPlayerCurrentScreen);
        gameOver.EndRun();
        Assert.True(PlayerLoopRunner.RunUntil(() => !player.isDead, 600), "the run did not end");
        Assert.Equal(PlayerController.PLAYER_CURRENT_SCREEN.IN_HOME_BASE, gh.playerController.networkedPlayerCurrentScreen);
        Assert.True(player.RealHealth > 0);
    }

    [Fact]
    public void SwordDealsNoDamageWithoutASwingToANonEnemyOrDuringTheTargetsHitCooldown()
    {
        var gh = GameBoot.Boot();
        var sword = SpawnSword(gh, new Vector3(0, 1, -10));
        var target = SpawnTarget(gh, new Vector3(0, 1, 1), 100);
        var wall = SpawnTarget(gh, new Vector3(2, 1, 1), 100, "Untagged");
        target.hitCooldown = 1f;
        PlayerLoopRunner.RunFrames(40);

        sword.OnCollisionEnter(Touch(target.GetComponent<Collider>(), target.transform.position));
        Assert.Equal(100, target.Health);

        Swing(sword, new Vector3(0, 0, 15f), 40);
        sword.OnCollisionEnter(Touch(wall.GetComponent<Collider>(), wall.transform.position));
        Assert.Equal(100, wall.Health);
        sword.OnCollisionEnter(Touch(target.GetComponent<Collider>(), target.transform.position));
        short afterFirstHit = target.Health;
        Assert.True(afterFirstHit < 100);

        Swing(sword, new Vector3(0, 0, 15f), 3);
        sword.OnCollisionEnter(Touch(target.GetComponent<Collider>(), target.transform.position));
        Assert.Equal(afterFirstHit, target.Health);
    }

    [Fact]
    public void DropTablesRollByTheModesWeightAndDropNothingForUnknownTablesOrEntries()
    {
        var gh = GameBoot.Boot();
        foreach (var id in new[] { "loot_normal", "loot_hard" })
        {
            var loot = Prefab(id);
            loot.AddComponent<NetworkObject>();
            gh.stringToObjectMapper.AddObject(loot, id);
        }
        gh.dropTableHandler.CreateDropTable("modes");
        gh.dropTableHandler.AddToDropTable("modes", "loot_normal", 1, 0, 0, 1, 1);
        gh.dropTableHandler.AddToDropTable("modes", "loot_hard", 0, 1, 0, 1, 1);
        gh.dropTableHandler.CreateDropTable("nothing");
        gh.dropTableHandler.AddToDropTable("nothing", "no_such_object", 1, 1, 1, 1, 1);

        Assert.Equal("loot_normal(Clone)", Assert.Single(gh.DropItemsFromTable("modes", Vector3.zero, Vector3.zero, 7)).name);
        gh.playerLiving.inHardMode = true;
        Assert.Equal("loot_hard(Clone)", Assert.Single(gh.DropItemsFromTable("modes", Vector3.zero, Vector3.zero, 7)).name);
        Assert.Empty(gh.DropItemsFromTable("nothing", Vector3.zero, Vector3.zero, 7));
        Assert.Empty(gh.DropItemsFromTable("no_such_table", Vector3.zero, Vector3.zero, 7));
    }
}
