/*
 * Plays slime hit and death particles from both the predicted and the networked events of the
 * attached EnemyBase, so the effect appears at once but is not shown twice. A predicted event runs
 * the effect immediately and records that it did, and the matching networked event then returns
 * early. Spawned subscribes to all four events and sets a 15-second default despawn time.
 */
using Fusion;
using UnityEngine;

[NetworkBehaviourWeaved(1)]
public class AIRottenSlime : ADVRNetworkBehaviour
{
    public ParticleSystem hitDamageParticles;
    
    public ParticleSystem deathExtraParticles;

    public int emitAmountHit = 20;
    
    public int emitAmountDeath = 30;

    /// <summary>
    /// This is the time of the last predicted player-damage hit. Any networked hit arriving within
    /// 0.6 seconds of it is skipped.
    /// </summary>
    private float _lastPredictedHitTime;
    /// <summary>
    /// Once this is set, the networked death event never plays the effect again.
    /// </summary>
    private bool _hasPredictedDeathEvent;

    private EnemyBase _enemy;

    public override void Spawned()
    {
        base.Spawned();
        
        _enemy = GetComponent<EnemyBase>();
        _enemy.HitEventNetwork += LEnemy_HitEventNetwork;
        _enemy.HitEventPredicted += _enemy_HitEventPredicted;
        _enemy.DeathEventNetwork += LEnemy_DeathEventNetwork;
        _enemy.DeathEventPredicted += _enemy_DeathEventPredicted;
        _enemy.SetDefaultDespawnAfterTime(15f);
    }

    private void _enemy_DeathEventPredicted(LivingBase l)
    {
        _hasPredictedDeathEvent = true;
        HandleDeathEvent();
    }

    private void _enemy_HitEventPredicted(HitEventInfosNetwork infos)
    {
        if (DamageType.IsPlayerDamage(infos.damageType))
        {
            // Only player damage updates the timestamp, so predicted hits of other damage types
            // never suppress networked ones.
            _lastPredictedHitTime = Time.time;
            HandleHitEvent(infos);
        }
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        base.Despawned(runner, hasState);
    }

    private void LEnemy_DeathEventNetwork(LivingBase l)
    {
        if (_hasPredictedDeathEvent == false)
            HandleDeathEvent();
    }

    private void LEnemy_HitEventNetwork(HitEventInfosNetwork infos)
    {
        // For example, a predicted hit at 10.0 suppresses a networked hit at 10.4, but one at 10.7
        // is shown.
        if (Time.time - _lastPredictedHitTime < 0.6f)
        {
            return;
        }

        HandleHitEvent(infos);
    }

    private void HandleDeathEvent()
    {
        // Death reuses the hit particle system. It resets it to the enemy's objectCenter with no
        // rotation, then emits the larger death amount.
        hitDamageParticles.transform.localRotation = Quaternion.identity;
        hitDamageParticles.transform.localPosition = _enemy.objectCenter;
        hitDamageParticles.Emit(emitAmountDeath);
        if (deathExtraParticles != null)
            deathExtraParticles.Play();
    }

    private void HandleHitEvent(HitEventInfosNetwork infos)
    {
        // Networked hits are filtered here as well, so non-player damage never emits particles by
        // either path.
        if (DamageType.IsPlayerDamage(infos.damageType))
        {
            // A zero hitPosition is treated as meaning no position. In that case the particles
            // fall back to a fixed spot 0.25 above the local origin.
            if (infos.hitPosition != Vector3.zero)
            {
                // The direction points from the hit point toward the slime's position, and the
                // emitter is aimed that way.
                Vector3 dir = (transform.position - infos.hitPosition).normalized;
                hitDamageParticles.transform.localRotation = Quaternion.LookRotation(dir);
                hitDamageParticles.transform.position = infos.hitPosition;
            }
            else
            {
                hitDamageParticles.transform.localRotation = Quaternion.identity;
                hitDamageParticles.transform.localPosition = Vector3.zero + Vector3.up * 0.25f;
            }
            hitDamageParticles.Emit(emitAmountHit);
        }
    }
}
