/*
 * Runs a stationary rift encounter on the state-authority peer. Once a player comes within 10
 * units, it turns on a force circle on all peers. It then loops, firing homing bullets and
 * enemy-spawn orbs while pulling back players who came within 7 units and then strayed past 11.
 * Spawned enemies are tracked through death and transform events, and _enemiesAlive limits how
 * many exist at once according to the player count. After enemiesToSpawnTillDeath tracked deaths
 * the rift runs its own death and spawns item_podest_choose_one.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Fusion;
using System.Linq;

public class AIPOIArcaneRift : AI
{
    public int enemiesToSpawnTillDeath = 30;

    [Header("Arcane Rift Settings")]
    public GameObject homingBullet;
    public GameObject spawnEnemyOrb;
    public GameObject forceCircle;
    public GameObject enemySpawnPosition;
    public GameObject[] enemiesToSpawn;

    /// <summary>
    /// Used to run the rift's own death once the kill target is reached.
    /// </summary>
    private EnemyBase _enemyBase;
    private float _spawnEnemyOrbSpeed = 10f;
    /// <summary>
    /// Players who came within 7 units; they are held inside an 11-unit radius until they die.
    /// </summary>
    private readonly List<PlayerController> _playersThatHaveBeenTooClose = new();
    /// <summary>
    /// Scratch list so dead players are removed after the loop over _playersThatHaveBeenTooClose,
    /// because removing during a foreach would break the enumerator.
    /// </summary>
    private readonly List<PlayerController> _playersThatJustDied = new();
    /// <summary>
    /// Incremented when an orb is fired and decremented on each tracked death.
    /// </summary>
    private int _enemiesAlive;
    private int _enemiesKilled;

    public override void Spawned()
    {
        base.Spawned();

        _enemyBase = GetComponent<EnemyBase>();

        // Only the state authority runs the encounter loop; other peers see it through the RPC and
        // networked calls it makes.
        if (HasStateAuthority)
        {
            StartCoroutine(SemiBossRoutine());
        }
    }

    /// <summary>
    /// Empty overrides leave the rift with no target reactions, so only the coroutine drives it.
    /// </summary>
    public override void OnLooseTarget() { }

    public override void OnSeeTarget() { }

    IEnumerator SemiBossRoutine()
    {
        ADVRLogger.LogEditor("SemiBossRoutine started");

        // Polls once per second until the nearest player is within 10 units.
        while (GI.GetClosestPlayerDistanceFrom(transform.position) > 10f)
        {
            yield return new WaitForSeconds(1f);
        }

        int maxEnemies = 3;

        // count the players
        int playerCount = GI.GetAllPlayers().Count;

        // based on number of players, determine the max enemies
        switch (playerCount)
        {
            case 1: maxEnemies = 2; break;
            case 2: maxEnemies = 3; break;
            case 3: maxEnemies = 4; break;
            case 4: maxEnemies = 5; break;
            default: maxEnemies = 2; break;
        }

        RpcStartForceCircle();

        // Main gameplay loop
        while (GI.GetAllAlivePlayers().Count != 0)
        {
            // Add players to the list if they are close to the boss
            foreach (var player in GI.GetAllAlivePlayers())
            {
                if (!(Vector3.Distance(player.playerController.transform.position, transform.position) < 7f)) continue;
                if (_playersThatHaveBeenTooClose.Contains(player.playerController)) continue;
                _playersThatHaveBeenTooClose.Add(player.playerController);
            }

            // Ensure players stay within a certain radius
            foreach (var player in _playersThatHaveBeenTooClose)
            {
                // If a player has died, add (haha) them to the list of players that died
                if (player.playerLiving.isDead)
                {
                    _playersThatJustDied.Add(player);
                    continue;
                }

                // If a player is too far away, teleport them back to the boss
                if (!(Vector3.Distance(player.transform.position, transform.position) > 11f)) continue;

                var playerDirection = (player.transform.position - transform.position).normalized;
                player.playerNetworkHelper.RpcTeleportPlayerToLocation(transform.position + playerDirection * 10f);

                AudioManager.INSTANCE.PlaySoundNetwork("teleporter_teleport", transform.position + playerDirection * 10f);

                ADVRLogger.LogEditor($"Player {player.name} teleported back to center");
            }

            // Remove players that died from the list of players that were alive
            foreach (var player in _playersThatJustDied)
            {
                // Each dead player was taken from this list in the loop above, so a failed Remove
                // is logged as an error.
                if (!_playersThatHaveBeenTooClose.Remove(player))
                {
                    ADVRLogger.LogError($"Unable to remove player {player.name} from teleport list. They weren't present but should have been!");
                }
            }

            _playersThatJustDied.Clear();

            AudioManager.INSTANCE.PlaySoundNetwork("boss_elder_skeleton_shoot_projectile", transform.position);
            StartCoroutine(DoGlitchAnimation());
            GI.FireProjectile(networkObject, transform.up, homingBullet, eyesPos.position, null, 5);

            ADVRLogger.LogEditor("Homing bullet fired");

            // One pass lasts about three seconds: a bullet, a 2-second wait, an optional orb, then
            // 1 more second.
            yield return new WaitForSeconds(2f);
            
            // The count rises when the orb is fired, before any enemy exists, so orbs still in
            // flight count toward the cap.
            if (_enemiesAlive < maxEnemies)
            {
                AudioManager.INSTANCE.PlaySoundNetwork("boss_elder_skeleton_shoot_projectile", transform.position);
                FireSpawnEnemyOrb(enemiesToSpawn[Random.Range(0, enemiesToSpawn.Length)]);
                StartCoroutine(DoGlitchAnimation());
                _enemiesAlive++;
            }

            yield return new WaitForSeconds(1f);
        }

        _playersThatHaveBeenTooClose.Clear();
    }

    IEnumerator DoGlitchAnimation()
    {
        // Shrinks to 1.4 for 0.1 seconds, then sets scale 1.6, giving a short pulse.
        transform.localScale = new Vector3(1.4f, 1.4f, 1.4f);
        yield return new WaitForSeconds(0.1f);
        transform.localScale = new Vector3(1.6f, 1.6f, 1.6f);
    }

    private void FireSpawnEnemyOrb(GameObject enemy)
    {
        // Normalizing the in-circle point gives a random horizontal direction for the orb.
        Vector2 randomCircle = Random.insideUnitCircle.normalized;
        Vector3 toPos = new Vector3(randomCircle.x, 0, randomCircle.y);
        GI.FireProjectile(networkObject, toPos, spawnEnemyOrb, eyesPos.position, null, _spawnEnemyOrbSpeed, null, -1);
    }

    [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
    public void RpcStartForceCircle()
    {
        forceCircle.SetActive(true);
    }

    /// <summary>
    /// Places an EnemySpawnPosition at the point, spawns a random enemy type through it and
    /// subscribes to that enemy, so its death counts toward the rift's kill total.
    /// </summary>
    public void SpawnEnemy(Vector3 spawnPosition)
    {
        var spawnObjectGO = GameHandler.INSTANCE.QueueInstantiate(enemySpawnPosition, spawnPosition, Quaternion.identity);

        var spawnedEnemy = spawnObjectGO.GetComponent<EnemySpawnPosition>().SpawnEnemy(enemiesToSpawn[Random.Range(0, enemiesToSpawn.Length)]);
        RegisterEnemyEvents(spawnedEnemy.GetComponent<EnemyBase>());
    }

    private void RegisterEnemyEvents(LivingBase livingBase)
    {
        livingBase.DeathEventNetwork += AIPOIArcaneRift_DeathEventNetwork;
        livingBase.LivingBaseTransformed += OnSpawnedEnemyTransformed;
    }

    private void ClearEnemyEvents(LivingBase livingBase)
    {
        livingBase.DeathEventNetwork -= AIPOIArcaneRift_DeathEventNetwork;
        livingBase.LivingBaseTransformed -= OnSpawnedEnemyTransformed;
    }

    /// <summary>
    /// When a tracked enemy is replaced by another LivingBase, tracking moves to the new one, so
    /// its death still counts.
    /// </summary>
    private void OnSpawnedEnemyTransformed(LivingBase old, LivingBase newLiving)
    {
        RegisterEnemyEvents(newLiving);
        ClearEnemyEvents(old);
    }

    private void AIPOIArcaneRift_DeathEventNetwork(LivingBase livingBase)
    {
        ClearEnemyEvents(livingBase);

        // Example: with a cap of 2 and two enemies alive, one death drops _enemiesAlive to 1, and
        // the next pass can fire an orb.
        _enemiesAlive--;
        _enemiesKilled++;

        // Uses exact equality, so the rift dies on exactly the enemiesToSpawnTillDeath-th tracked
        // death.
        if (_enemiesKilled != enemiesToSpawnTillDeath) return;

        AudioManager.INSTANCE.PlaySoundNetwork("challenge_ghost_death", transform.position);

        //Reset stuff
        StopAllCoroutines();
        _playersThatHaveBeenTooClose.Clear();
        forceCircle.SetActive(false);

        _enemyBase.OnDeath();

        GI.SpawnObjectNetwork("item_podest_choose_one", transform.position);
    }
}
