/*
 * Drives a networked melee sword: it scores each hit by swing speed, adjusts the damage, and
 * applies it to whatever it struck. It also runs the sword's trail, swing sound and hit effects.
 * Only the client with state authority resolves collisions and records swing history; every client
 * runs the trail, sounds and joint snapping in Update. A surface impact is written into
 * NetworkImpactInfo, and other clients replay it when Render sees its position change. Spawned
 * must run before Update and collisions, because it sets up the trail material copy, the emission
 * module and the shared hit-particle instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bhaptics.SDK2;
using Fusion;
using RootMotion.FinalIK;
using UnityEngine;

public class SwordBase : WeaponBase
{
    [Header("Damage Settings")]
    public byte damageType = DamageType.PLAYER_PRIMARY_KNOCKBACK.id;
    [Header("Melee Velocity Information")]
    public VelocityEstimator tipVelocity;
    public float minHandleVelocity = 1.0f, minTipVelocity = 1f;
    public bool calculateHitQuality = true;

    [Header("Sound Settings")]
    public float minPitch = 0.9f;

    public float maxPitch = 1.1f;
    public float minVelocityForSwingSound = 0f;
    public string swingSound = "";
    [Range(0.0f, 1.0f)] public float volume = 1;

    [Header("Trail/Effect Information")]
    public ParticleSystem trail;

    public ParticleSystem enemyHitParticles;
    public MeshRenderer handleMaterial, bladeMaterial;
    private Material _trailMaterial;
    private NetworkImpactInfo _prevNetworkImpactInfo = new NetworkImpactInfo();
    public float trailMinTipVelocity = 4f, trailMinHandleVelocity = 2f;

    [Header("Upgrade Information")]
    public BladeCreator bladeCreator;

    /// <summary>
    /// Shader property IDs are looked up once and shared by all swords, so the trail colour setters
    /// don't hash the property names on every call.
    /// </summary>
    private static readonly int _emissionColor = Shader.PropertyToID("_EmissionColor");
    private static readonly int _baseColor = Shader.PropertyToID("_BaseColor");

    public override void Render()
    {
        base.Render();
        // A new impact is detected only by a change of position, so a second impact at exactly the
        // same point is not replayed.
        if (_prevNetworkImpactInfo.position != NetworkImpactInfo.position)
        {
            _prevNetworkImpactInfo = NetworkImpactInfo;
            OnNetworkedEncodedImpactChanged();
        }
    }

    public delegate void OnSwordClash();

    public event OnSwordClash SwordClashEvent;

    public override void Spawned()
    {
        base.Spawned();
        // Remote copies are re-tagged so that this code and other scripts can tell another
        // player's blade from the local one.
        if (!HasStateAuthority && grassCutVelocityComponent != null)
        {
            grassCutVelocityComponent.gameObject.tag = "OtherPlayerWeapon";
        }

        if ((bool)trail)
        {
            // The trail material is copied so that colour and emission changes on this sword don't
            // affect every renderer that shares the original material.
            _trailMaterial = Instantiate(trail.GetComponent<ParticleSystemRenderer>().trailMaterial);
            trail.GetComponent<ParticleSystemRenderer>().trailMaterial = _trailMaterial;
        }


        // One particle instance is created in the world, not parented to the sword, and is reused
        // by SpawnHitImpactParticles for every hit.
        if ((bool)enemyHitParticles && _enemyHitParticlesInstance == null)
        {
            _enemyHitParticlesInstance =
                Instantiate(enemyHitParticles.gameObject, transform.position, Quaternion.identity)
                    .GetComponent<ParticleSystem>();
        }

        if (trail != null)
        {
            _emissionModule = trail.emission;
        }
    }

    public override void SetTrailEmission(Color c, float intensity, float weight = 0.8f)
    {
        if (_trailMaterial)
        {
            // The target is scaled by intensity before blending. With weight 0.8 the result is 0.2
            // × current + 0.8 × target, so repeated calls converge on the target.
            c *= intensity;
            var color = _trailMaterial.GetColor(_emissionColor);
            color = Color.Lerp(color, c, weight);
            _trailMaterial.SetColor(_emissionColor, color);
            _trailMaterial.EnableKeyword("_EMISSION");
        }
    }

    public override void UpdateWeaponColors(Color region0, Color region1, Color region2, Color region3, Color region4,
        Color region5, Color region6, bool history = true)
    {
        bladeCreator.UpdateWeaponColors(0, 1, region0, false, false, history);
        bladeCreator.UpdateWeaponColors(1, 1, region1, false, false, history);
        bladeCreator.UpdateWeaponColors(2, 1, region2, false, false, history);
        bladeCreator.UpdateWeaponColors(3, 1, region3, false, false, history);
        bladeCreator.UpdateWeaponColors(4, 1, region4, false, false, history);
        bladeCreator.UpdateWeaponColors(5, 1, region5, false, false, history);
        // Each of the seven regions is written to index 0–6 with the same second argument. Only
        // the last call passes true as the fifth argument.
        bladeCreator.UpdateWeaponColors(6, 1, region6, false, true, history);
    }

    public override void SetTrailColor(Color c, float weight = 0.8f)
    {
        if (_trailMaterial)
        {
            // The base colour blends the same way as the emission: weight 1 replaces the colour
            // and weight 0 leaves it unchanged.
            var color = _trailMaterial.GetColor(_baseColor);
            color = Color.Lerp(color, c, weight);
            _trailMaterial.SetColor(_baseColor, color);
        }
    }

    public void OnGrab()
    {
        gameObject.layer = LayerMask.NameToLayer("Item");
    }

    public virtual Vector3 GetHandleVelocityEstimate()
    {
        return handleVelocity.GetVelocityEstimate();
    }

    public virtual Vector3 GetTipVelocityEstimate()
    {
        return tipVelocity.GetVelocityEstimate();
    }


    public override void EquipWeapon(PlayerHand _hand)
    {
        if (trail != null) trail.Clear();
        base.EquipWeapon(_hand);
        AudioManager.INSTANCE.PlaySoundLocal(equipSound, transform.position, 1, 1, _hand.transform);
    }

    public virtual void OnCollisionEnter(Collision pCollision)
    {
        // Only the authority resolves hits, which keeps damage from being applied once per client.
        if (!HasStateAuthority || GI.playerLiving.isDead) return;
        var velocityEstimate = GetHandleVelocityEstimate();
        var tipVelocityEstimate = GetTipVelocityEstimate();
        // A hit counts as stationary if either the handle or the tip is below its threshold.
        // Stationary hits still make impact effects and can destroy bullets, but they deal no
        // damage.
        bool isStationaryHit = velocityEstimate.magnitude < minHandleVelocity ||
                               tipVelocityEstimate.magnitude < minTipVelocity;

        // Example: at a handle speed of 1.5 m/s the volume is 1.5/3 + 0.15 = 0.65. It reaches 1
        // from about 2.55 m/s.
        float impactAudioVolume = Mathf.Min(1, velocityEstimate.magnitude / 3f + 0.15f);

        if (velocityEstimate.magnitude > 0.5f && EquippedHand != null)
        {
            if (pCollision.collider.sharedMaterial != null)
            {
                // The impact is written into the networked struct for remote clients and is also
                // created directly here, because OnNetworkedEncodedImpactChanged skips the
                // authority.
                NetworkImpactInfo.amountParticles = 8;
                NetworkImpactInfo.volume = impactAudioVolume;
                NetworkImpactInfo.impactType = ImpactHandler.IMPACT_TYPE.SWORD;
                NetworkImpactInfo.position = pCollision.GetContact(0).point;
                NetworkImpactInfo.physicsMaterialId =
                    GI.impactHandler.GetIndexFromPhysicsMaterial(pCollision.collider.sharedMaterial);

                GI.impactHandler.CreateImpactAt(pCollision.collider.sharedMaterial,
                    pCollision.GetContact(0).point, 8, false, impactAudioVolume, ImpactHandler.IMPACT_TYPE.SWORD);
            }

            GI.DoHapticPulse(EquippedHand.handType, 1, 0.07f, 0.01f);
        }

        GI.InvokeModdingEvent(GI.e_onMeleeWeaponCollide, this, pCollision);
        var tr = pCollision.transform;
        if (tr == null)
            return;
        // Clashes with another weapon are throttled to one event every 0.33 s and stop processing
        // before any damage logic.
        if (tr.CompareTag("PlayerWeapon") && Time.time - _lastSwordClashEventTime > 0.33f)
        {
            _lastSwordClashEventTime = Time.time;

            SwordClashEvent?.Invoke();
            if (EquippedHand != null)
            {
                GI.DoHapticPulse(EquippedHand.handType, 1, 0.07f, 0.01f);
            }
            return;
        }

        // Only Enemy, DestroyProp, Bullet and DungeonTorch tags get past this point. Anything else
        // ends after the impact effects.
        if (!tr.CompareTag("Enemy"))
        {
            if (!tr.CompareTag("DestroyProp"))
            {
                if (!tr.CompareTag("Bullet"))
                    if (!tr.CompareTag("DungeonTorch"))
                        return;
            }
        }

        if (pCollision.rigidbody == null)
            return;
        LivingBase lEntity;
        lEntity = pCollision.rigidbody.GetComponent<LivingBase>();

        // Colliders whose rigidbody has no LivingBase of its own may point to one through an
        // EnemyBaseReference.
        if (lEntity == null && pCollision.rigidbody.GetComponent<EnemyBaseReference>() != null)
        {
            lEntity = pCollision.rigidbody.GetComponent<EnemyBaseReference>().enemy;
        }

        if (!lEntity)
            return;
        if (!lEntity.networkObject || !lEntity.networkObject.IsValid)
            return;
        // Invincible, dead or still-on-cooldown targets get no damage and no hit reaction.
        if (lEntity.IsInvincible || lEntity.hitCooldownTimerPrimary > 0 || lEntity.Health <= 0)
            return;

        if (tr.CompareTag("Bullet"))
        {
            BulletBase lBullet = pCollision.rigidbody.GetComponent<BulletBase>();
            // A moving swing deflects bullets that have an Origin. The sword's colliders then
            // ignore that bullet, so the deflected bullet doesn't immediately collide with the
            // blade again.
            if (lBullet.invertVelocityOnHit && !isStationaryHit && lBullet.Origin != null)
            {
                var lColliders = GetComponentsInChildren<Collider>();
                Collider lOtherCollider = lBullet.GetComponent<Collider>();
                lBullet.TryInvertVelocity();
                foreach (var lCollider in lColliders)
                {
                    Physics.IgnoreCollision(lCollider, lOtherCollider);
                }

                ItemInterpreter.HitInfos hInfos = new ItemInterpreter.HitInfos
                {
                    entity = lEntity,
                    hitPosition = pCollision.GetContact(0).point,
                    damage = damageStat.GetValueFloat(),
                    usedWeapon = this,
                };

                // This block runs the damage through the same modding-event chain as a normal hit
                // and clamps it, then returns without calling DoHit.
                if (weaponTier == WeaponGenerator.WeaponTier.PRIMARY)
                {
                    hInfos.damage = GI.InvokeModdingEventFloat(GI.e_onPrimaryHitEntity, hInfos.damage,
                        v => { hInfos.damage = v; }, hInfos);
                }
                else
                {
                    hInfos.damage = GI.InvokeModdingEventFloat(GI.e_onSecondaryHitEntity, hInfos.damage,
                        v => { hInfos.damage = v; }, hInfos);
                }

                hInfos.damage = GI.InvokeModdingEventFloat(GI.e_onWeaponHitEntity, hInfos.damage,
                    v => { hInfos.damage = v; }, hInfos);
                hInfos.damage = GI.InvokeModdingEventFloat(GI.e_onMeleeHitEntity, hInfos.damage,
                    v => { hInfos.damage = v; }, hInfos);
                hInfos.damage = Mathf.Clamp(hInfos.damage, 0.0f, short.MaxValue);
                return;
            }

            // A non-authority client predicts the bullet's death locally before the RPC so that it
            // vanishes at once.
            if (!lBullet.HasStateAuthority)
            {
                lBullet.OnPredictDeathLocal();
            }

            lBullet.RpcOnDeath();
        }


        if (isStationaryHit)
            return;

        var lHitReaction = lEntity.GetComponent<HitReactionReference>();

        if (lHitReaction != null)
        {
            // Hit-reaction strength scales with tip speed and caps at 20 m/s. For example, 10 m/s
            // gives 0.5 along the swing direction.
            float lHitReactionMag = Mathf.Min(1, tipVelocityEstimate.magnitude / 20f);
            lHitReaction.DoHitReaction(pCollision.collider, tipVelocityEstimate.normalized * lHitReactionMag,
                pCollision.GetContact(0).point);
        }

        float maxTipVelocity = 0;
        float maxHandleVelocity = 0;

        var pos = GameHandler.INSTANCE.playerLiving.GetCenterInWorld();

        // Each queued pair is the tip and handle position relative to the player's centre, so
        // player movement is removed. The largest distance from any recent sample to the current
        // position measures how far the blade actually travelled during the swing window.
        foreach ((Vector3 previousTipPos, Vector3 previousHandlePos) in _localPreviousSwordPositions)
        {
            maxTipVelocity = Mathf.Max(maxTipVelocity,
                Vector3.Distance(previousTipPos, (tipVelocity.transform.position - pos)));
            maxHandleVelocity = Mathf.Max(maxHandleVelocity,
                Vector3.Distance(previousHandlePos, (handleVelocity.transform.position - pos)));
        }

        var lDamageMultiplier = 1f;
        if (calculateHitQuality)
        {
            // Worked example: at tip speed 12.75, force is 0.5. A tip travel of 2.15 or more gives
            // 1, and a handle travel of 0.65 or more gives 1. The total is (0.75 + 1 + 1) × 0.3 =
            // 0.825. The force term goes negative below 7.75 m/s.
            float lForceFactor = Mathf.Min(((tipVelocityEstimate.magnitude - 7.75f) / 10), 1);
            float lTipDistFactor = Mathf.Min(maxTipVelocity / 2.15f, 1);
            float lHandleDistFactor = Mathf.Min(maxHandleVelocity / 0.65f, 1);

            lDamageMultiplier =
                Mathf.Clamp01((lForceFactor * 1.5f + lTipDistFactor + lHandleDistFactor) * 0.3f);

            if (tr.CompareTag("DestroyProp"))
            {
                // Props always take full damage, but they are still subject to the travel gate
                // below.
                lDamageMultiplier = 1;
            }

            // Hits are dropped if the tip travelled under 0.43 or the handle under 0.13 within the
            // window.
            if (lTipDistFactor < 0.2f || lHandleDistFactor < 0.2f)
                //No velocity, no damage-.-, no sounds
                return;
        }

        ItemInterpreter.HitInfos lHitInfos = new ItemInterpreter.HitInfos
        {
            entity = lEntity,
            hitPosition = pCollision.GetContact(0).point,
            damage = damageStat.GetValueFloat() * lDamageMultiplier,
            usedWeapon = this,
            isCritical = false
        };

        // A critical hit needs a quality above 0.85, which in practice requires a fast swing with
        // full travel on both tip and handle.
        if (lEntity.IsEnemy() && criticalChanceStat.GetValueFloat().IsValid() &&
            lDamageMultiplier > .85f) //Critical Hit
        {
            lHitInfos.damage *= GI.playerLiving.CritDamage.GetValueFloat();
            lHitInfos.isCritical = true;
            AudioManager.INSTANCE.PlaySoundLocal("critical_hit", pCollision.GetContact(0).point);
        }

        var lDamageMulti = pCollision.collider.GetComponent<DamageMultiplier>();
        if ((bool)lDamageMulti)
        {
            lHitInfos.damage *= lDamageMulti.multiplier;
        }

        if (weaponTier == WeaponGenerator.WeaponTier.PRIMARY)
        {
            // Modding handlers run in a fixed order: primary or secondary first, then weapon, then
            // melee. Each one receives the damage left by the one before.
            lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onPrimaryHitEntity, lHitInfos.damage,
                v => { lHitInfos.damage = v; }, lHitInfos);
        }
        else
        {
            lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onSecondaryHitEntity, lHitInfos.damage,
                v => { lHitInfos.damage = v; }, lHitInfos);
        }

        lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onWeaponHitEntity, lHitInfos.damage,
            v => { lHitInfos.damage = v; }, lHitInfos);
        lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onMeleeHitEntity, lHitInfos.damage,
            v => { lHitInfos.damage = v; }, lHitInfos);
        // Clamping keeps the damage within the range of the short it is cast to in DoHit.
        lHitInfos.damage = Mathf.Clamp(lHitInfos.damage, 0.0f, short.MaxValue);

        // Enemies marked for instant melee kills later receive at least Health + 1. For example,
        // 50 health and 20 damage gives 51.
        bool instaKill = lEntity is EnemyBase lEnemy && lEnemy.instakillOnMeeleDamage;

        var lArmor = pCollision.collider.GetComponent<ArmorPiece>();
        if (lArmor != null)
        {
            // A hit on an armour piece goes to the armour, using the unmodified damage stat, and
            // the entity itself takes no damage.
            lArmor.DoHit(networkObject, damageStat.GetValueShort(), DamageType.GetDamageTypeById(damageType),
                lHitInfos.hitPosition, lHitInfos.isCritical);
            SpawnHitImpactParticles(pCollision.GetContact(0).point);
            return;
        }

        var lArmoredPart = pCollision.collider.GetComponent<ArmoredPart>();
        // An armoured part that can't currently be hit absorbs the blow, leaving only particles.
        if (lArmoredPart != null && !lArmoredPart.CanHitPart())
        {
            SpawnHitImpactParticles(pCollision.GetContact(0).point);
            return;
        }

        // The death animation starts locally when this hit is predicted to be lethal, before the
        // networked health update arrives.
        if (lEntity.predictDestroyAnimation &&
            (lEntity.NetworkLivingInfoRef.networkHealth - lHitInfos.damage <= 0f || instaKill) &&
            lEntity.IsDoHitValid(DamageType.GetDamageTypeById(damageType)))
        {
            lEntity.OnPredictDeathLocal();
        }

        byte lHitEffectId =
            GI.impactHandler.GetIndexFromPhysicsMaterial(pCollision.collider.sharedMaterial);

        var lDismember = pCollision.collider.GetComponent<DismemberObject>();
        if ((bool)lDismember)
        {
            lDismember.TryDismember();
        }

        SpawnHitImpactParticles(pCollision.GetContact(0).point);

        float lRealDamage;
        lRealDamage = lHitInfos.damage;

        lRealDamage = lEntity.DoHit(networkObject,
            instaKill
                ? (short)Mathf.Max(lEntity.Health + 1, lRealDamage)
                : (short)lRealDamage, DamageType.GetDamageTypeById(damageType),
            lHitInfos.hitPosition, lHitInfos.isCritical,
            lHitEffectId, 8, impactAudioVolume, ImpactHandler.IMPACT_TYPE.SWORD);


        // A haptic pulse follows every successful hit. If no hand is equipped, the vest-side
        // feedback defaults to the right-hand pattern.
        if (EquippedHand != null)
        {
            GameHandler.INSTANCE.DoHapticPulse(EquippedHand.handType, 1, 0.07f, 0.01f);
        }

        //Feedback
        if (EquippedHand != null && EquippedHand.handType == PlayerHand.HandType.Left)
        {
            BhapticsLibrary.Play("recoilnormal_left");
        }
        else
        {
            BhapticsLibrary.Play("recoilnormal_right");
        }
    }

    public void SpawnHitImpactParticles(Vector3 pPosition)
    {
        if (_enemyHitParticlesInstance)
        {
            _enemyHitParticlesInstance.transform.position = pPosition;
            // Burst 0 of the particle system sets how many particles one hit emits, so the system
            // needs at least one burst configured.
            _enemyHitParticlesInstance.Emit((int)_enemyHitParticlesInstance.emission.GetBurst(0).maxCount);
        }
    }


    private void OnNetworkedEncodedImpactChanged()
    {
        // The authority already created this impact locally in OnCollisionEnter, so only remote
        // clients replay it.
        if (!HasStateAuthority)
        {
            GameHandler.INSTANCE.impactHandler.CreateImpactFromNetworked(NetworkImpactInfo);
        }
    }

    private ParticleSystem.EmissionModule _emissionModule;

    /// <summary>
    /// Holds recent tip and handle positions relative to the player, oldest first, and feeds the
    /// travel factors in the hit-quality calculation.
    /// </summary>
    private readonly Queue<(Vector3, Vector3)>
        _localPreviousSwordPositions = new Queue<(Vector3, Vector3)>();

    private ParticleSystem _enemyHitParticlesInstance;

    public virtual void Update()
    {
        HandleVisualAndSoundsUpdate();
        // If the sword drifts more than 0.3 m from the body its joint connects to, it snaps back
        // to that body.
        if ((bool)configurableJoint && configurableJoint.connectedBody)
        {
            var lPos = configurableJoint.connectedBody.transform.position;
            if (Vector3.Distance(lPos, transform.position) > 0.3f)
            {
                transform.position = lPos;
            }
        }

        if (!HasStateAuthority)
            return;

        // A sample is taken every third frame. The cap is based on 0.2 s divided by DELTA_TIME;
        // for example, 0.02 s gives 10 entries. One item is removed per add, so the queue stays
        // near that size.
        if (calculateHitQuality && Time.frameCount % 3 == 0)
        {
            var pos = GameHandler.INSTANCE.playerLiving.GetCenterInWorld();
            _localPreviousSwordPositions.Enqueue((tipVelocity.transform.position - pos,
                handleVelocity.transform.position - pos));

            if (_localPreviousSwordPositions.Count >
                Mathf.RoundToInt(0.2f / Mathf.Max(0.001f, GameHandler.DELTA_TIME)))
            {
                _localPreviousSwordPositions.Dequeue();
            }
        }
    }

    public override void UpdateWeaponMesh(Sprite shape)
    {
        base.UpdateWeaponMesh(shape);
        bladeCreator.shape = shape;
        bladeCreator.CreateItemMesh();
        bladeCreator.ReapplyColorHistory();
    }

    public override void OnPlayerRotate()
    {
        base.OnPlayerRotate();
        // Backdating the last swing time by 0.2 s means the 0.4 s cooldown blocks swing sounds for
        // the next 0.2 s after a player rotation.
        _timeSinceLastSwingSound = Time.time - 0.2f;
    }

    private bool _overMinSoundVelocity = false;
    private float _timeSinceLastSwingSound = 0;
    private float _lastSwordClashEventTime = 0;

    private void HandleVisualAndSoundsUpdate()
    {
        Vector3 velocity = handleVelocity.GetVelocityEstimate();
        // The swing sound uses hysteresis: it fires above the threshold, re-arms only below half
        // the threshold, and plays at most once every 0.4 s.
        if (velocity.magnitude > minVelocityForSwingSound && !_overMinSoundVelocity &&
            _timeSinceLastSwingSound < Time.time - 0.4f)
        {
            _timeSinceLastSwingSound = Time.time;
            _overMinSoundVelocity = true;
            if (swingSound.Length > 0)
            {
                AudioManager.INSTANCE.PlaySoundLocal(swingSound, transform.position,
                    volume, HasStateAuthority ? 1f : 0.7f, tipVelocity.transform);
            }

            if (HasStateAuthority)
            {
                GI.InvokeModdingEvent(GI.e_onSwordSwing, velocity);
            }
        }
        else if (velocity.magnitude < minVelocityForSwingSound * 0.5f)
        {
            _overMinSoundVelocity = false;
        }

        //Trail
        if ((bool)trail)
        {
            // The trail emits only while both tip and handle are above their trail thresholds. The
            // cached emission module writes through to the particle system.
            _emissionModule.enabled = tipVelocity.GetVelocityEstimate().magnitude > trailMinTipVelocity &&
                                      velocity.magnitude > trailMinHandleVelocity;
        }
    }
}
