/*
 * Runs collision handling, swing tracking and effects for the flail head. Update keeps a short
 * queue of recent head positions, caps head speed and drives the swing and chain audio. On the
 * state-authority side, OnCollisionEnter scales damage by a hit quality built from that queue and
 * the estimated speed, then by mode, critical and modding adjustments. Fast enough swings into
 * certain layers send an RPC to every client, which emits particles and plays a piece-expansion
 * animation. Only the authority applies the area damage from that RPC. The trail material is
 * copied per instance, so the color setters change only this head's trail.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Fusion;
using Bhaptics.SDK2;
using System.Linq;

/// <summary>
/// The flail head
/// </summary>
public partial class FlailBase_Head : ADVRNetworkBehaviourSimple {
    /// <summary>
    /// Property IDs are looked up once so SetTrailEmission and SetTrailColor avoid string lookups
    /// on each call.
    /// </summary>
    private static readonly int _emissionColor = Shader.PropertyToID("_EmissionColor");
    private static readonly int _baseColor = Shader.PropertyToID("_BaseColor");
    /// <summary>
    /// Bitmask built in Spawned from named layers and tested by IsCorrectLayerForExplosion.
    /// </summary>
    private int _explosionLayerMask;

    public VelocityEstimator velocityEstimator;
    public FlailBase flail;
    public ParticleSystem trail;
    public Rigidbody rigidb;
    public new ConfigurableJoint joint;
    public float damageMultiplier = 1f;
    public float knockbackDistance = 1.5f;
    public Rigidbody cachedConnectedAnchor;
    
    public GameObject grassCutVelocityComponent;

    [NonSerialized]
    public SphereCollider sphereCollider;
    public AudioSource audioSwingSource;

    /// <summary>
    /// Speed that gives full velocity quality. At 3 units/s the velocity quality is 0.5.
    /// </summary>
    public float velocityMagnitudeForMaxQuality = 6f;
    /// <summary>
    /// Distance from the swing path to the contact point that gives full distance quality.
    /// </summary>
    public float swingPathDistanceForMaxQuality = 1.5f;

    /// <summary>
    /// Age limit for _swingPath entries. At 60 frames per second this keeps about 20 positions.
    /// </summary>
    public float swingPathDuration = 0.33f;
    /// <summary>
    /// Head positions with their Time.time, oldest first. Update appends one each frame and drops
    /// entries older than swingPathDuration.
    /// </summary>
    private Queue<(Vector3 position, float timestamp)> _swingPath = new();
    /// <summary>
    /// Limits the haptic pulse from weapon-on-weapon contact to one per 0.33 s.
    /// </summary>
    private float _lastSwordClashEventTime = 0f;
    /// <summary>
    /// Quality of the latest damaging hit, read right after for the knockback threshold.
    /// </summary>
    private float _currentHitQuality = 1f;
    /// <summary>
    /// Stays null until the delayed setup in Spawned runs. Until then the trail setters and the
    /// emission toggle in Update do nothing.
    /// </summary>
    private Material _trailMaterial;

    
    [Header("Hit Expansion Animation")]
    public float expansionDistanceMin = 0.03f;
    public float expansionDistanceMax = 0.08f;
    public float expandDurationMin = 0.05f;
    public float expandDurationMax = 0.1f;
    public float retractDurationMin = 0.08f;
    public float retractDurationMax = 0.15f;
    
    /// <summary>
    /// Handle of the running expansion animation. It is cleared when the animation finishes, so a
    /// restart knows whether to interrupt one.
    /// </summary>
    private Coroutine _expansionAnimationCoroutine;
    /// <summary>
    /// Piece positions taken at animation start. The reset uses them only if their count still
    /// matches the piece count.
    /// </summary>
    private Vector3[] _cachedOriginalLocalPositions;
    [NonSerialized]
    public ADVRNetworkRigidbody advrNetworkRigidbody;

    public override void Spawned() {
        base.Spawned();

        // The head explosion can only be triggered by collisions with objects on these layers.
        _explosionLayerMask = LayerMask.GetMask("Static", "NonStatic", "Enemy", "EnemyNoCollide", "Ground", "Default");
        
        sphereCollider = GetComponent<SphereCollider>();
        
        // Stops the head from colliding with the player's hands and with its own chain links.
        if (sphereCollider != null) {
            Physics.IgnoreCollision(sphereCollider, GI.playerController.leftHandPhysicsCollider);
            Physics.IgnoreCollision(sphereCollider, GI.playerController.rightHandPhysicsCollider);

            foreach (var c in flail.bladeCreatorsChain) {
                Physics.IgnoreCollision(sphereCollider, c.GetComponent<Collider>());
            }
        }

        // Deferred by one second via the flail. Non-authority instances disable this component
        // here and tag their grass-cutting object differently.
        flail.RunInSeconds(1f, () => {

            if (flail == null || !flail.HasStateAuthority) {
                enabled = false;
            }

            if (trail) {
                // Copies the renderer's trail material and assigns the copy back, so tinting
                // affects only this flail.
                _trailMaterial = Instantiate(trail.GetComponent<ParticleSystemRenderer>().trailMaterial);
                trail.GetComponent<ParticleSystemRenderer>().trailMaterial = _trailMaterial;
            
                // Cached so Update can switch trail emission on and off with head speed.
                _emissionModule = trail.emission;
            }

            if (!flail.HasStateAuthority) {
                if (grassCutVelocityComponent != null) {
                    grassCutVelocityComponent.gameObject.tag = "OtherPlayerWeapon";
                }
            }
        });

        advrNetworkRigidbody = GetComponent<ADVRNetworkRigidbody>();
    }


    /// <summary>
    /// Tests the object's layer bit against the mask. For example, layer 8 checks bit 1&lt;&lt;8 =
    /// 256.
    /// </summary>
    private bool IsCorrectLayerForExplosion(GameObject obj) {
        return (_explosionLayerMask & (1 << obj.layer)) != 0;
    }

    /// <summary>
    /// Sent by the state authority and run on all clients. Every client plays the visuals, but only
    /// the authority applies the area damage.
    /// </summary>
    [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
    private void RpcDoHeadExplosion(Vector3 position) {
        TryEmitFlailParticles(position);
        
        TriggerHitExpansionAnimation();

        if (HasStateAuthority) {
            DoMeleeAttackExplosion();
        }
    }

    private void OnCollisionEnter(Collision collision) {
        // Collisions are ignored while the local player is dead or when this client does not own
        // the flail.
        if (GI.playerLiving.isDead) return;
        if (!HasStateAuthority) return;

        var vel = velocityEstimator.GetVelocityEstimate();
        // Used later to skip bullet reflection and all reactions and damage for slow contacts.
        var isLowSpeed = vel.magnitude < flail.minHeadVelocity;

        // Impact volume grows linearly up to full at 5 units/s. For example, 2.5 gives 0.5.
        float volume = Mathf.Min(1f, vel.magnitude / 5);
        
        if (vel.magnitude > 0.5f && flail.EquippedHand != null) {

            if (collision.collider.sharedMaterial != null) {
                
                // Writes the same particle count, volume, type, point and material index into the
                // flail's networked impact info that the local CreateImpactAt call below uses.
                flail.NetworkImpactInfo.amountParticles = 8;
                flail.NetworkImpactInfo.volume = volume;
                flail.NetworkImpactInfo.impactType = ImpactHandler.IMPACT_TYPE.FLAIL;
                flail.NetworkImpactInfo.position = collision.GetContact(0).point;
                
                flail.NetworkImpactInfo.physicsMaterialId = GI.impactHandler.GetIndexFromPhysicsMaterial(collision.collider.sharedMaterial);
                
                GI.impactHandler.CreateImpactAt(collision.collider.sharedMaterial, collision.GetContact(0).point,
                    8, false, volume, 
                    ImpactHandler.IMPACT_TYPE.FLAIL);
            }

            GI.DoHapticPulse(flail.EquippedHand.handType, 1f, 0.07f, 0.01f);
        }

        // Fires for every collision that gets past the two guards above, before any tag or speed
        // filtering.
        GI.InvokeModdingEvent(GI.e_onMeleeWeaponCollide, new object[] { flail, collision });
        
        // swing at high speed to use the explosion
        if (vel.magnitude > 4.5f && flail.networkedFlailState == FlailBase.FLAIL_STATE.UNWAVERING_NORMAL && flail.networkedBombState == FlailBase.BOMB_STATE.NONE && Time.time - _lastMeleeAttackExplosionTime > 0.6f && IsCorrectLayerForExplosion(collision.gameObject)) {
            // The time is stamped before sending the RPC, so later collisions in the same window
            // are blocked.
            _lastMeleeAttackExplosionTime = Time.time;
            RpcDoHeadExplosion(transform.position);
        }

        var other = collision.transform;
        if (other == null) return;
        
        // Weapon-on-weapon contact only gives throttled haptics and never reaches the damage code.
        if (other.CompareTag("PlayerWeapon")) {
            if (Time.time - _lastSwordClashEventTime > 0.33f) {
                
                _lastSwordClashEventTime = Time.time;
                
                // do haptic pulse!
                if (flail.EquippedHand != null) {
                    GI.DoHapticPulse(flail.EquippedHand.handType, 1f, 0.07f, 0.01f);
                }
                
            }
            return;
        }

        // Only these four tags continue to the damage path.
        if (!other.CompareTag("Enemy") && !other.CompareTag("DestroyProp") && !other.CompareTag("Bullet") && !other.CompareTag("DungeonTorch")) {
            return;
        }
        
        // The target's LivingBase is looked up through the hit rigidbody, so contacts without one
        // are skipped.
        if (collision.rigidbody == null) {
            return;
        }
        
        //do damage to VALID enemy
        var col = collision.rigidbody.GetComponent<LivingBase>();
        
        // Falls back to an EnemyBaseReference that points to the enemy that owns this body.
        if (col == null && collision.rigidbody.GetComponent<EnemyBaseReference>() != null) {
            col = collision.rigidbody.GetComponent<EnemyBaseReference>().enemy;
        }
        
        if (!col) return;
        if (!col.networkObject || !col.networkObject.IsValid) return;
        if (col.IsInvincible) return;
        // Skips targets still in their primary hit cooldown and targets already at zero health or
        // below.
        if (col.hitCooldownTimerPrimary > 0f || col.Health <= 0) return;
        
        //hit valid target!

        if(other.CompareTag("Bullet")) {
            var b = collision.rigidbody.GetComponent<BulletBase>();
            if (b.invertVelocityOnHit && !isLowSpeed && b.Origin != null) {
                var cols = GetComponentsInChildren<Collider>();
                var col2 = b.GetComponent<Collider>();
                b.TryInvertVelocity();
                
                foreach (var rb in cols) {
                    Physics.IgnoreCollision(rb, col2);
                }
                
                var hInfos = new ItemInterpreter.HitInfos() {
                    entity = col, 
                    hitPosition = collision.GetContact(0).point,
                    damage = flail.damageStat.GetValueFloat(),
                    usedWeapon = flail
                };
            
                if (flail.weaponTier == WeaponGenerator.WeaponTier.PRIMARY) {
                    hInfos.damage = GI.InvokeModdingEventFloat(GI.e_onPrimaryHitEntity, hInfos.damage, v => hInfos.damage = v, hInfos);
                } else {
                    hInfos.damage = GI.InvokeModdingEventFloat(GI.e_onSecondaryHitEntity, hInfos.damage, v => hInfos.damage = v, hInfos);
                }
            
                hInfos.damage = GI.InvokeModdingEventFloat(GI.e_onWeaponHitEntity, hInfos.damage, v => hInfos.damage = v, hInfos);
                hInfos.damage = GI.InvokeModdingEventFloat(GI.e_onMeleeHitEntity, hInfos.damage, v => hInfos.damage = v, hInfos);
                return;
            }
            
            // Any other bullet hit destroys the bullet, predicted locally when this client does
            // not own it. Execution then continues into the damage code below.
            if (!b.HasStateAuthority) {
                b.OnPredictDeathLocal();
            }
            b.RpcOnDeath();
        }
        
        // guards
        if (isLowSpeed) {
            return;
        }
        
        var reaction = col.GetComponent<HitReactionReference>();
        if (reaction != null) {
            // Reaction strength is speed/5, capped at 4. For example, 10 units/s gives 2.
            var power = Mathf.Min(4f, vel.magnitude / 5);
            reaction.DoHitReaction(collision.collider, vel.normalized * power, collision.GetContact(0).point);
        }
        
        //calculate hit power
        float maxDistance = 0;
        // Finds the farthest recorded head position from the contact point, which measures how
        // long the swing arc was.
        foreach (var (swingPathPosition, _) in _swingPath) {
            maxDistance = Mathf.Max(maxDistance, Vector3.Distance(swingPathPosition, collision.GetContact(0).point));
        }

        var distanceQuality = Mathf.Clamp01(maxDistance / swingPathDistanceForMaxQuality);
        var velocityQuality = Mathf.Clamp01(vel.magnitude / velocityMagnitudeForMaxQuality);
        
        // Averages the two qualities. For example, maxDistance 0.75 gives 0.5 and speed 6 gives 1,
        // so quality is 0.75.
        var hitQuality = (distanceQuality + velocityQuality) / 2;
        _currentHitQuality = hitQuality;
        
        //hit valid target!
        var damage = flail.damageStat.GetValueFloat() * hitQuality * damageMultiplier;
        
        bool isInMaceMode = flail.networkedFlailState == FlailBase.FLAIL_STATE.RETRACTED;
        bool bombIsUnloaded = flail.networkedBombState != FlailBase.BOMB_STATE.NONE;

        // Mace mode alone or a loaded bomb alone cuts damage to 60%. Both together cut it to 35%.
        if (isInMaceMode && !bombIsUnloaded) damage *= 0.6f;      // only mace
        if (!isInMaceMode && bombIsUnloaded) damage *= 0.6f;      // only bomb
        if (isInMaceMode && bombIsUnloaded) damage *= 0.35f;      // both
        if (!isInMaceMode && !bombIsUnloaded) {                   // normal
            // In normal mode, damage ramps from 45% to 100% over 0.6 s after leaving mace mode. At
            // 0.3 s, t is 0.5 and damage is 72.5%.
            var t = Mathf.Clamp01((Time.time - flail.lastMaceModeExitTime) / 0.6f);
            damage *= Mathf.Lerp(0.45f, 1f, t);
        }

        var hitInfos = new ItemInterpreter.HitInfos() {
            entity = col, 
            hitPosition = collision.GetContact(0).point,
            damage = damage,
            usedWeapon = flail,
            isCritical = false
        };

        // Crits apply only to enemies and only when Util.IsValid accepts the crit chance value.
        // Damage is then multiplied by the player's CritDamage stat.
        if (col.IsEnemy() && Util.IsValid(flail.criticalChanceStat.GetValueFloat())) {
            hitInfos.damage *= GI.playerLiving.CritDamage.GetValueFloat();
            hitInfos.isCritical = true;
            
            AudioManager.INSTANCE.PlaySoundLocal("critical_hit", collision.GetContact(0).point);
        }
        
        // A per-collider multiplier lets specific body parts take more or less damage.
        var dmgMult = collision.collider.GetComponent<DamageMultiplier>();
        if (dmgMult) {
            hitInfos.damage *= dmgMult.multiplier;
        }

        // Each modding event may replace the damage, both through the setter and through the
        // return value. The tier event runs first, then the weapon event, then the melee event.
        if (flail.weaponTier == WeaponGenerator.WeaponTier.PRIMARY) {
            hitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onPrimaryHitEntity, hitInfos.damage, v => hitInfos.damage = v, hitInfos);
        } else {
            hitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onSecondaryHitEntity, hitInfos.damage, v => hitInfos.damage = v, hitInfos);
        }
        
        hitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onWeaponHitEntity, hitInfos.damage, v => hitInfos.damage = v, hitInfos);
        hitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onMeleeHitEntity, hitInfos.damage, v => hitInfos.damage = v, hitInfos);
        
        EnemyBase enemyBase = col as EnemyBase;
        // Enemies flagged for instakill on melee damage always receive more damage than their
        // current health.
        var oneShot = enemyBase != null && enemyBase.instakillOnMeeleDamage;
        
        //knockback
        if (enemyBase != null && _currentHitQuality > 0.2f && flail.networkedFlailState == FlailBase.FLAIL_STATE.UNWAVERING_NORMAL) {
            var mult = flail.networkedBombState == FlailBase.BOMB_STATE.NONE ? 1f : 0.5f;
            // The push origin is moved 0.275 from the contact point toward the player.
            var offset = GI.playerLiving.transform.position - collision.GetContact(0).point;
            enemyBase.RpcKnockback(_currentHitQuality * knockbackDistance * mult, collision.GetContact(0).point + offset.normalized * 0.275f, 6 * _currentHitQuality * mult, KNOCKBACK_TYPE.FORCE_PUSH);
        }

        var armorPiece = collision.collider.GetComponent<ArmorPiece>();
        // Armor pieces take the unscaled base damage stat, and the living target itself is not
        // hit.
        if (armorPiece != null) {
            armorPiece.DoHit(flail.networkObject, flail.damageStat.GetValueShort(), DamageType.PLAYER_PRIMARY_KNOCKBACK, hitInfos.hitPosition, hitInfos.isCritical);
            return;
        }
        
        var armoredPart = collision.collider.GetComponent<ArmoredPart>();
        if (armoredPart != null) {
            // An armored part can refuse the hit completely.
            if (!armoredPart.CanHitPart()) {
                return;
            }
        }

        // Starts the death animation locally when the networked health minus this damage reaches
        // zero, or on a one-shot, if the hit type is valid.
        if (col.predictDestroyAnimation && (col.NetworkLivingInfoRef.networkHealth - hitInfos.damage <= 0 || oneShot) && 
            col.IsDoHitValid(DamageType.PLAYER_PRIMARY_KNOCKBACK)) {
            
            col.OnPredictDeathLocal();
        }
        
        var metalId = GI.impactHandler.GetIndexFromPhysicsMaterial(collision.collider.sharedMaterial);
        
        var dismemberObject = collision.collider.GetComponent<DismemberObject>();
        if (dismemberObject) {
            dismemberObject.TryDismember();
        }

        var dmg = (float)hitInfos.damage;
            
        // For a one-shot, the damage is the larger of health+1 and the computed damage.
        col.DoHit(flail.networkObject, oneShot ? (short) Mathf.Max(col.Health+1, dmg) : (short) dmg, DamageType.PLAYER_PRIMARY_KNOCKBACK, hitInfos.hitPosition, hitInfos.isCritical,
            metalId, 14, volume, ImpactHandler.IMPACT_TYPE.FLAIL);

        if (flail.EquippedHand != null) {
            GameHandler.INSTANCE.DoHapticPulse(flail.EquippedHand.handType, 1f, 0.07f, 0.01f);
        }

        // The left recoil pattern plays only for a left hand. A right hand or no equipped hand
        // plays the right pattern.
        if (flail.EquippedHand != null && flail.EquippedHand.handType == PlayerHand.HandType.Left) {
            BhapticsLibrary.Play("recoilnormal_left");
        } else {
            BhapticsLibrary.Play("recoilnormal_right");
        }
    }

    /// <summary>
    /// Emits 80 hit particles at most once every 0.2 s. Only non-authority instances first move the
    /// effect to the given position.
    /// </summary>
    public void TryEmitFlailParticles(Vector3 position) {
        if (Time.time - _lastHitParticlesEmissionTime > 0.2f) {
            _lastHitParticlesEmissionTime = Time.time;
            
            // sync the particle system position on in-local instances!
            if (!HasStateAuthority) {
                flail.flailParticlesHitEffect.transform.position = position;
            }
            flail.flailParticlesHitEffect.Emit(80);
        }
    }

    private float _lastHitParticlesEmissionTime;
    
    private float _lastMeleeAttackExplosionTime;
    
    private void DoMeleeAttackExplosion() {
        // Runs as a coroutine so the area damage starts on the next frame.
        StartCoroutine(DoMeleeAttackExplosionCoroutine());
    }

    IEnumerator DoMeleeAttackExplosionCoroutine() {
        yield return null;

        float force = 3f;

        AudioManager.INSTANCE.PlaySoundNetwork("flail_bomb_explosion", transform.position, 0.4f, 1f);
        
        // Hits every living object in the flail's melee explosion radius, skipping invalid
        // objects, negative health, players, and items held in an inventory.
        foreach (var proximityObj in GI.GetLivingInRadius(flail.meleeExplosionRadius, transform.position)) {
            if (proximityObj == null) continue;
            if (proximityObj.networkObject == null) continue;
            if (!proximityObj.networkObject.IsValid) continue;
            if (proximityObj.Health < 0) continue;
            if (Util.IsPlayerOrMPPlayerTag(proximityObj.gameObject)) continue;
            
            var bi = proximityObj.GetComponent<BaseInteract>();
            if (bi != null) {
                if (bi.IsInInventory) continue;
            }

            if (proximityObj.rigidb) {
                // Adds a velocity change of 3 that falls off over the radius, with a 0.25 upward
                // modifier.
                proximityObj.rigidb.AddExplosionForce(force, transform.position, flail.meleeExplosionRadius, 0.25f, ForceMode.VelocityChange);
            }

            // Base explosion damage is half the bomb's damage stat. A crit multiplies it by a
            // fixed 1.5.
            var explosionDamage = flail.FlailBombBase.damageStat.GetValueFloat() * 0.5f;

            var explosionHitInfos = new ItemInterpreter.HitInfos() {
                entity = proximityObj,
                hitPosition = proximityObj.GetCenterInWorld(),
                damage = explosionDamage,
                usedWeapon = flail,
                isCritical = false
            };

            if (Util.IsValid(flail.criticalChanceStat.GetValueFloat())) {
                explosionHitInfos.damage *= 1.5f;
                explosionHitInfos.isCritical = true;
            }

            // This chain raises the ranged event instead of the melee event.
            explosionHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onPrimaryHitEntity, explosionHitInfos.damage, v => explosionHitInfos.damage = v, explosionHitInfos);
            explosionHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onWeaponHitEntity, explosionHitInfos.damage, v => explosionHitInfos.damage = v, explosionHitInfos);
            explosionHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onRangedHitEntity, explosionHitInfos.damage, v => explosionHitInfos.damage = v, explosionHitInfos);

            // Clamped to 0..short.MaxValue so the cast to short below cannot wrap.
            explosionDamage = Mathf.Clamp(explosionHitInfos.damage, 0f, short.MaxValue);

            if (proximityObj.predictDestroyAnimation && proximityObj.NetworkLivingInfoRef.networkHealth - explosionHitInfos.damage <= 0 && proximityObj.IsDoHitValid(DamageType.PLAYER_PRIMARY_NO_KNOCKBACK)) {
                proximityObj.OnPredictDeathLocal();
            }

            proximityObj.DoHit(flail.networkObject, (short) explosionDamage, DamageType.PLAYER_PRIMARY_NO_KNOCKBACK, transform.position, explosionHitInfos.isCritical);
        }
    }
    
    private void Update() {

        // Does nothing until the flail exists and is valid, so the swing path also stops growing.
        if (flail == null || !flail.IsValid()) return;

        var timestamp = Time.time;
        
        _swingPath.Enqueue((transform.position, timestamp));
        
        // Drops entries older than swingPathDuration, keeping only the recent arc that
        // OnCollisionEnter measures.
        while (_swingPath.Count > 0 && timestamp - _swingPath.Peek().timestamp > swingPathDuration) {
            _swingPath.Dequeue();
        }

        var vel = velocityEstimator.GetVelocityEstimate();

        if (_trailMaterial != null) {
            // The trail emits only while the head moves faster than the flail's minimum head
            // velocity.
            _emissionModule.enabled = vel.magnitude > flail.minHeadVelocity;
        }

        const float maxMagnitude = 12f;
        // The speed cap scales with chain length, clamped to 0.75..2.5. A multiplier of 1 caps at
        // 12, and 3 clamps to 2.5 and caps at 30.
        var speedMult = Mathf.Clamp(flail.ChainLengthMultiplier, 0.75f, 2.5f);
        if (vel.magnitude > maxMagnitude * speedMult) {
            // Eases the velocity toward the cap along the estimated direction at a rate of 5 per
            // second, rather than snapping to it.
            rigidb.linearVelocity = Vector3.Lerp(rigidb.linearVelocity, vel.normalized * (maxMagnitude * speedMult), GameHandler.DELTA_TIME * 5f);
        }

        if (vel.magnitude > 0.5f) {
            
            if (!audioSwingSource.isPlaying) {
                audioSwingSource.Play();
            }
            
            // Maps speeds 0.5..20 to 0..1. At 10.25 the volume is 0.5 and the pitch is 1.0.
            var volRatio = Mathf.InverseLerp(0.5f, 20f, vel.magnitude);

            audioSwingSource.volume = volRatio;
            audioSwingSource.pitch = Mathf.Lerp(0.6f, 1.4f, volRatio);
            
        } else {
            
            audioSwingSource.volume = 0;
            
            // The authority keeps the source playing at zero volume, while other instances stop
            // it.
            if (!HasStateAuthority) {
                audioSwingSource.Stop();
            }
        }

        // While fast, arms the chain sound once a second has passed since the last one and the
        // flail is in normal state. It then returns so the sound cannot play in the same frame.
        if (vel.magnitude > 2f && !_canPlayNextChainWobbleSound) {
            if (Time.time - _timeOfLastChainWobbleSound > 1f && flail.networkedFlailState == FlailBase.FLAIL_STATE.UNWAVERING_NORMAL) {
                _canPlayNextChainWobbleSound = true;
            }

            return;
        }

        // Plays the armed chain sound once when the speed drops below 2, then disarms it and
        // records the time.
        if (vel.magnitude < 2f && _canPlayNextChainWobbleSound) {
            AudioManager.INSTANCE.PlaySoundLocal("flail_chain_movement", transform.position, 0.3f);
            _canPlayNextChainWobbleSound = false;
            _timeOfLastChainWobbleSound = Time.time;
        }
    }

    public void SetTrailEmission(Color c, float intensity, float weight = 0.8f) {
        if (_trailMaterial) {
            
            // The color is scaled by intensity and then blended into the current emission by
            // weight. With weight 0.8, repeated calls move 80% of the remaining gap each time.
            c *= intensity;
            
            var color = _trailMaterial.GetColor(_emissionColor);

            color = Color.Lerp(color, c, weight);
            
            _trailMaterial.SetColor(_emissionColor, color);
            _trailMaterial.EnableKeyword("_EMISSION");
        }
    }
    
    public void SetTrailColor(Color c, float weight = 0.8f) {
        if (_trailMaterial) {
            
            // Blends the base color toward c by weight, leaving alpha and emission unchanged.
            var color = _trailMaterial.GetColor(_baseColor);

            color = Color.Lerp(color, c, weight);
            
            _trailMaterial.SetColor(_baseColor, color);
        }
    }

    private ParticleSystem.EmissionModule _emissionModule;

    private float _timeOfLastChainWobbleSound = 0f;
    private bool _canPlayNextChainWobbleSound = true;
    
    public void TriggerHitExpansionAnimation()
    {
        // A running animation is stopped and the pieces are snapped back first. Otherwise the new
        // run would cache displaced positions as the originals.
        if (_expansionAnimationCoroutine != null)
        {
            StopCoroutine(_expansionAnimationCoroutine);
            ResetPiecesToOriginalPositions();
        }
        
        _expansionAnimationCoroutine = StartCoroutine(DoHeadHitExpansionAnimation());
    }
    
    private void ResetPiecesToOriginalPositions()
    {
        var pieces = flail.bladeCreators;
        // Restores nothing if no positions were cached or the piece count has changed since
        // caching.
        if (_cachedOriginalLocalPositions == null || _cachedOriginalLocalPositions.Length != pieces.Length)
            return;

        for (int i = 0; i < pieces.Length; i++)
        {
            if (pieces[i] != null)
            {
                pieces[i].transform.localPosition = _cachedOriginalLocalPositions[i];
            }
        }
    }

    private IEnumerator DoHeadHitExpansionAnimation()
    {
        var pieces = flail.bladeCreators;

        foreach (var piece in pieces) {
            // Marks every piece as in the tiny explosion for the length of the animation.
            piece.GetComponent<FlailBladePart>().SetMoveState(FlailBladePart.MOVE_BACK_STATE.IN_TINY_EXPLOSION);
        }

        int pieceCount = pieces.Length;

        _cachedOriginalLocalPositions = new Vector3[pieceCount];
        Vector3[] explosionDirections = new Vector3[pieceCount];
        float[] expansionDistances = new float[pieceCount];
        float[] pieceExpandDurations = new float[pieceCount];
        float[] pieceRetractDurations = new float[pieceCount];
        float[] pieceStartTimes = new float[pieceCount];

        for (int i = 0; i < pieceCount; i++)
        {
            if (pieces[i] == null)
                continue;

            _cachedOriginalLocalPositions[i] = pieces[i].transform.localPosition;
            // Each piece moves outward from the head's local origin. A piece at the origin gets a
            // random direction instead.
            explosionDirections[i] = _cachedOriginalLocalPositions[i].normalized;
            
            if (explosionDirections[i].sqrMagnitude < 0.001f)
            {
                explosionDirections[i] = UnityEngine.Random.onUnitSphere;
            }
            
            expansionDistances[i] = UnityEngine.Random.Range(expansionDistanceMin, expansionDistanceMax);
            pieceExpandDurations[i] = UnityEngine.Random.Range(expandDurationMin, expandDurationMax);
            pieceRetractDurations[i] = UnityEngine.Random.Range(retractDurationMin, retractDurationMax);
            // Start times are staggered by up to 0.02 s.
            pieceStartTimes[i] = UnityEngine.Random.Range(0f, 0.02f);
        }
        
        float totalAnimationTime = 0f;
        for (int i = 0; i < pieceCount; i++)
        {
            // The animation runs until the slowest piece has finished its delay, expansion and
            // retraction.
            float totalTimeForPiece = pieceStartTimes[i] + pieceExpandDurations[i] + pieceRetractDurations[i];
            if (totalTimeForPiece > totalAnimationTime)
                totalAnimationTime = totalTimeForPiece;
        }

        float elapsedTime = 0f;
        
        while (elapsedTime < totalAnimationTime)
        {
            elapsedTime += Time.deltaTime;

            for (int i = 0; i < pieceCount; i++)
            {
                if (pieces[i] == null)
                    continue;

                float pieceTime = elapsedTime - pieceStartTimes[i];
                
                if (pieceTime < 0f)
                    continue;

                float expandDur = pieceExpandDurations[i];
                float retractDur = pieceRetractDurations[i];
                float explosionDist = expansionDistances[i];
                
                Vector3 explosionOffset = explosionDirections[i] * explosionDist;

                if (pieceTime < expandDur)
                {
                    float t = pieceTime / expandDur;
                    // Ease-out: pieces start fast and slow near full offset. For example, t 0.5
                    // gives 0.75.
                    t = 1f - (1f - t) * (1f - t);
                    pieces[i].transform.localPosition = _cachedOriginalLocalPositions[i] + explosionOffset * t;
                }
                else if (pieceTime < expandDur + retractDur)
                {
                    float t = (pieceTime - expandDur) / retractDur;
                    // Ease-in on the way back: t 0.5 gives 0.25, so the piece is still at 75% of
                    // its offset.
                    t = t * t;
                    pieces[i].transform.localPosition = _cachedOriginalLocalPositions[i] + explosionOffset * (1f - t);
                }
                else
                {
                    pieces[i].transform.localPosition = _cachedOriginalLocalPositions[i];
                }
            }

            yield return null;
        }
        
        // Pieces are snapped back to exact positions, since the last frame may stop slightly
        // short.
        for (int i = 0; i < pieceCount; i++)
        {
            if (pieces[i] != null)
            {
                pieces[i].transform.localPosition = _cachedOriginalLocalPositions[i];
            }
        }

        foreach (var piece in pieces) {
            piece.GetComponent<FlailBladePart>().SetMoveState(FlailBladePart.MOVE_BACK_STATE.NOT_MOVING);
        }

        // Clearing the handle tells TriggerHitExpansionAnimation that no animation is running.
        _expansionAnimationCoroutine = null;
    }
}
