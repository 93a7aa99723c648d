/*
 * While a target is seen, the state authority spawns enemyToSpawn just below the hive, no more
 * than once per timeBetweenSpawns and only while fewer than maxEnemiesAlive of its spawns are
 * alive. Each spawn's death event lowers _enemiesAlive, which frees a slot.
 */
using Fusion;
using UnityEngine;

public class AIFlyHive : AI
{
    #region Inspector Variables

    [Header("Fly Hive Specific")] 
    public float timeBetweenSpawns = 6;

    public int maxEnemiesAlive = 4;
    public EnemyBase enemyToSpawn;
    public EnemyBase[] enemiesToSpawnOnDeath;

    public ParticleSystem spawnParticlesFly;

    #endregion

    #region Private Variables

    private float _lastTimeSpawned;

    private int _enemiesAlive = 0;

    #endregion

    #region AI Callbacks

    public override void OnLooseTarget()
    {
    }


    public override void OnSeeTarget()
    {
        if (Time.time - _lastTimeSpawned > timeBetweenSpawns && HasStateAuthority)
        {
            // The timer resets before the cap check, so at the cap the hive waits a full interval
            // again before it retries.
            _lastTimeSpawned = Time.time;
            if (_enemiesAlive >= maxEnemiesAlive)
            {
                return;
            }

            RpcEmitParticles();
            var enemy = GI.QueueInstantiate(enemyToSpawn.gameObject, transform.position + Vector3.down);
            AudioManager.INSTANCE.PlaySoundNetwork("enemy_ns_fly_hive_hit", transform.position);
            // This subscription is what lowers the count when that spawn dies.
            enemy.GetComponent<EnemyBase>().DeathEventNetwork += OnSpawnedEnemyKilled;
            _enemiesAlive++;
        }
    }

    #endregion

    #region Networking

    [Rpc(sources: RpcSources.All, targets: RpcTargets.All)]
    void RpcEmitParticles()
    {
        spawnParticlesFly.Emit(15);
    }

    #endregion

    #region Private Functions

    private void OnSpawnedEnemyKilled(LivingBase l)
    {
        _enemiesAlive--;
    }

    #endregion
}
