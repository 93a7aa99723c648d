/*
 * Runs damage-over-time effects such as fire and poison on the LivingBase beside it. ApplyEffect
 * is routed to the state authority, which fills in default timing and works out a hit count. It
 * then broadcasts these so every peer sets the same countdown and visual. Each peer's Update
 * releases hits as time runs down. All peers play the sounds and splashes, while only the
 * authority adds to NetworkedEffectDamageDealt, spreads the effect and checks for death.
 */
using System;
using System.Collections;
using Fusion;
using UnityEngine;

public class EffectHandler : ADVRNetworkBehaviourSimple
{
    LivingBase _lb;

    [Networked]
    byte NetworkedActiveEffect { get; set; }
    
    [Networked]
    int NetworkedEffectDamageDealt { get; set; }
    
    short _totalDamage = 0;
    short _hitsLeft;
    float _totalDurationInSeconds;
    float _hitIntervalInSeconds;
    bool _canEffectSpread;
    GameObject _effectGo;

    void Start()
    {
        _lb = GetComponent<LivingBase>();
        _lb.DeathEventNetwork += LbOnDeathEventNetwork;
    }

    void LbOnDeathEventNetwork(LivingBase l)
    {
        // Three seconds after death the component is disabled, which halts Update and its
        // per-frame checks.
        RunInSeconds(() =>
        {
            enabled = false;
        }, 3);
    }

    #region Networking functions

    [Rpc(sources: RpcSources.Proxies, targets:RpcTargets.StateAuthority)]
    void RpcTransmitEffectToAuthority(byte damageTypeId, short totalDamage, float duration, float hitInterval, bool canEffectSpread)
    {
        ApplyEffect(DamageType.GetDamageTypeById(damageTypeId), totalDamage, duration, hitInterval,canEffectSpread);
    }

    public void ApplyEffect( DamageType damageType, short totalDamage, float duration = -1, float hitInterval = -1 ,bool canEffectSpread = true)
    {
        if (!HasStateAuthority)
        {
            // Peers without authority forward the request and stop; the authority runs every check
            // below itself.
            RpcTransmitEffectToAuthority(damageType.id, totalDamage, duration, hitInterval, canEffectSpread);
            return;
        }
        
        if (_lb == null || _lb.IsInvincible || _lb.Health <= 0 || !damageType.isEffect)
        {
            return;
        }

        if (_lb is PlayerLiving)
        {
            ADVRLogger.LogEditor("Player can't be hurt by effect damage as it would permanently debuff them. See comment above \"CheckIfLivingBaseDied\" in the Update function.");
            return;
        }

        // Give priority to damage types which deal more damage.
        if (_totalDamage >= totalDamage)
        {
            // A new effect replaces the current one only if it carries more damage: with 10
            // remaining, an 8-damage effect is dropped.
            return;
        }

        // A negative duration or interval means that value is taken from the damage type's effect
        // data.
        if (duration < 0 || hitInterval < 0)
        {
            if (!damageType.TryGetEffectData(out var effectData))
            {
                ADVRLogger.LogError($"No effect data found for {nameof(DamageType)} with id {damageType.id}");
                return;
            }

            if (duration < 0)
            {
                duration = effectData.TotalDuration;
            }
            
            if (hitInterval < 0)
            {
                hitInterval = effectData.HitInterval;
            }
        }
        
        // Players can only be hit once
        if (_lb is PlayerLiving)
        {
            totalDamage = 1;
        }

        NetworkedActiveEffect = damageType.id;

        // One hit per interval, capped at the damage so each hit deals at least one: 10 damage
        // over 5 s at 1 s gives 5 hits, 3 damage gives 3.
        short totalHits = (short)Math.Min(totalDamage, Mathf.RoundToInt(duration / hitInterval));

        RpcApplyEffect(damageType.id, totalDamage, totalHits, hitInterval, canEffectSpread);
    }

    [Rpc(sources: RpcSources.StateAuthority, targets:RpcTargets.All)]
    void RpcApplyEffect(byte damageTypeId, short totalDamage, short totalHits, float hitInterval, bool canEffectSpread)
    {
        var damageType = DamageType.GetDamageTypeById(damageTypeId);
        // The visual is created only once; for a type other than fire or poison none exists, and
        // the return below leaves the effect state unchanged.
        if (_effectGo == null)
        {
            if (damageType == DamageType.FIRE)
            {
                _effectGo = GameHandler.INSTANCE.QueueInstantiate(GameHandler.INSTANCE.stringToObjectMapper.GetObject("effect_enemy_onfire"), transform, false);
            }
            else if (damageType == DamageType.POISON)
            {
                _effectGo = GameHandler.INSTANCE.QueueInstantiate(GameHandler.INSTANCE.stringToObjectMapper.GetObject("effect_enemy_onpoison"), transform, false);
            }
        }

        if (!_effectGo)
        {
            return;
        }

        _totalDamage = totalDamage;
        _hitsLeft = totalHits;
        // Duration is rebuilt from the hit count so Update's countdown ends with the last hit: 5
        // hits at 1 s gives 5 s.
        _totalDurationInSeconds = totalHits * hitInterval;
        _hitIntervalInSeconds = hitInterval;
        _canEffectSpread = canEffectSpread;
        
        _effectGo.transform.localPosition = Vector3.zero;
    }

    #endregion

    /// <summary>
    /// Stops particles and lights after the given time and destroys the object two seconds later.
    /// Clearing _effectGo lets the next effect create a fresh visual.
    /// </summary>
    IEnumerator RemoveEffectSafely(float time, GameObject effect)
    {
        Destroy(effect, time + 2);
        yield return new WaitForSeconds(time);
        if (effect)
        {
            ParticleSystem ps = effect.GetComponent<ParticleSystem>();
            if (ps)
            {
                ps.Stop();
            }

            Light light = effect.GetComponent<Light>();
            if (light)
            {
                light.enabled = false;
            }
        }
        
        if (HasStateAuthority)
        {
            NetworkedActiveEffect = 0;
        }
        _effectGo = null;
    }

    void Update()
    {
        _totalDurationInSeconds -= GameHandler.DELTA_TIME;
        // If the game isn't ready, the network object is invalid or the entity is dead, only the
        // visual is removed and no hits occur.
        if (!GI.initialized || !networkObject || !networkObject.IsValid || _lb.Health <= 0)
        {
            if (_effectGo)
            {
                StartCoroutine(RemoveEffectSafely(0, _effectGo));
            }
            return;
        }

        // Hits still covered by the remaining time, rounded up; a hit is due when this drops below
        // _hitsLeft. With 5 hits at 1 s, 4.98 s left gives 5 (no hit) and 3.99 s gives 4 (first
        // hit).
        short totalHitsLeft = (short)Mathf.CeilToInt(_totalDurationInSeconds / _hitIntervalInSeconds);
        // Don't hit the mob if _totalDurationInSeconds is lower or equal to _hitIntervalInSeconds and there were no hits left, this is because that would result into an extra ADDITIONAL hit, because this function is called every frame, thus would result in one hit more
        if (_hitsLeft > 0 && totalHitsLeft < _hitsLeft)
        {
            // Remaining damage over remaining hits, rounded up, so any remainder lands early: 10
            // over 4 hits deals 3, 3, 2, 2.
            short damage = (short)Mathf.CeilToInt(_totalDamage / (float)_hitsLeft);

            _totalDamage -= damage;
            _hitsLeft--;
            var damageType = DamageType.GetDamageTypeById(NetworkedActiveEffect);
            // Only the authority spreads the effect, and only while at least 3 damage remains.
            // Each copy gets the remaining damage, default timing and spreading off, so it can't
            // chain further.
            if (HasStateAuthority && _canEffectSpread && _totalDamage >= 3 && damageType.TryGetEffectData(out var effectData))
            {
                foreach (var livingBase in GameHandler.INSTANCE.GetEnemiesInRadius(effectData.SpreadRadius, transform.position))
                {
                    if (livingBase.Equals(_lb))
                    {
                        continue;
                    }

                    // Each nearby enemy rolls once per hit; a ChanceToSpread of 0.3 lets about 30%
                    // of rolls through.
                    if (UnityEngine.Random.Range(0f, 1f) >= effectData.ChanceToSpread)
                    {
                        continue;
                    }
                    
                    livingBase.ApplyEffect(damageType, _totalDamage, -1 ,-1, false);
                }
            }
            DoVisualEffectHit(damage, damageType);
            
            if (HasStateAuthority)
            {
                DoNetworkEffectHit(damage);
            }
        }
        else if (HasStateAuthority)
        {
            // On frames without a hit, the authority still checks whether Health minus the effect
            // total has reached zero.
            CheckIfLivingBaseDied();
        }


        if (_hitsLeft <= 0 && _effectGo != null)
        {
            StartCoroutine(RemoveEffectSafely(0, _effectGo));
        }
    }

    /// <summary>
    /// Deals one hit outside the timed countdown, doing both the local visuals and the networked
    /// damage in one call.
    /// </summary>
    public void DoEffectHit(short pDamage, DamageType attackType)
    {
        DoVisualEffectHit(pDamage, attackType);
        DoNetworkEffectHit(pDamage);
    }

    void DoVisualEffectHit(short damage, DamageType damageType)
    {
        if (!_lb)
        {
            return;
        }

        if (_lb.Health - NetworkedEffectDamageDealt <= 0 || _lb.IsInvincible)
        {
            return;
        }
        
        if (damageType == DamageType.POISON)
        {
            AudioManager.INSTANCE.PlaySoundLocal("effect_poison", transform.position);
        }
        else if (damageType == DamageType.FIRE)
        {
            AudioManager.INSTANCE.PlaySoundLocal("effect_fire", transform.position);
        }

        if (_lb is EnemyBase enemyBase)
        {
            enemyBase.DoEffectHitVisuals(damageType);
        }
        if (_lb.showHitSplashs)
        {
            GameHandler.INSTANCE.SpawnHit(Mathf.RoundToInt(damage) + "", transform.position + _lb.hitSplashOffset, damageType, false, 1f, true);
        }
    }

    void DoNetworkEffectHit(short damage)
    {
        if (!_lb || _lb.IsInvincible)
        {
            return;
        }
        NetworkedEffectDamageDealt += damage;
        CheckIfLivingBaseDied();
    }

    void CheckIfLivingBaseDied()
    {
        // Returns while health minus effect damage stays above zero or the entity is already dead,
        // so this path calls OnDeath at most once.
        if (_lb.Health - NetworkedEffectDamageDealt > 0 || _lb.isDead)
        {
            return;
        }

        _lb.isDead = true;
        // Last-hit data is cleared so the death is credited to no player.
        _lb.NetworkLivingInfoRef.lastHitDamage = 0;
        _lb.NetworkLivingInfoRef.lastPlayerThatHit = PlayerRef.None;
        _lb.OnDeath();

        if (NetworkedActiveEffect == DamageType.FIRE.id)
        {
            GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.TOTAL_ENEMIES_BURNED, 1);
        }
        else if (NetworkedActiveEffect == DamageType.POISON.id)
        {
            GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.TOTAL_ENEMIES_POISONED, 1);
        }
        else if (NetworkedActiveEffect == DamageType.EXPLOSION.id)
        {
            GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.TOTAL_ENEMIES_DETONATED, 1);
        }
    }
}
