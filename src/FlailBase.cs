using Fusion;
using System.Linq;
using UnityEngine;

/// <summary>
/// Represents the flail weapon base with network state handling, hit detection,
/// visual effects, and modding support.
/// </summary>
public partial class FlailBase : WeaponBase
{
    #region States
    /// <summary>
    /// State of the bomb attachment on the flail head.
    /// </summary>
    public enum BOMB_STATE : int
    {
        BOMB_DISABLED, RETRACTING, BOMB_CREATION, BOMB_CREATED, NONE = BOMB_DISABLED, BOMB_CLOSED = BOMB_DISABLED
    }

    /// <summary>
    /// State of the flail extension/retraction.
    /// </summary>
    public enum FLAIL_STATE : int
    {
        EXPANDED, RETRACT_ANIMATION_START, RETRACTED, UNWAVERING_NORMAL = EXPANDED
    }
    #endregion

    #region Constants
    private const float _retractedNormalAnchorY = 0.475f;
    private const float _expandedNormalAnchorY = 0.191f;
    private const float _expandedBombAnchorY = 0.125f;
    private const float _retractedBombAnchorY = 0.409f;
    #endregion

    #region Public Variables
    /// <summary>
    /// Velocity estimator for the weapon head.
    /// </summary>
    [Header("Melee Velocity Information")]
    public VelocityEstimator headVelocity;

    /// <summary>
    /// Velocity estimator for the weapon tip.
    /// </summary>
    public VelocityEstimator tipVelocity;

    /// <summary>
    /// Length multiplier for chain (default 1).
    /// </summary>
    public float ChainLengthMultiplier { get; private set; } = 1f;

    /// <summary>
    /// Particle system emitted when hitting an enemy.
    /// </summary>
    [Header("Trail/Effect Information")]
    public ParticleSystem enemyHitParticles;

    /// <summary>
    /// Handle mesh renderer used for visual effects.
    /// </summary>
    public MeshRenderer handleMaterial;

    /// <summary>
    /// Blade mesh renderer used for visual effects.
    /// </summary>
    public MeshRenderer bladeMaterial;

    /// <summary>
    /// Inner particles attached to the weapon (effects).
    /// </summary>
    public ParticleSystem innerParticles;

    /// <summary>
    /// Head component of the flail.
    /// </summary>
    public FlailBase_Head flailHeadActual;

    /// <summary>
    /// The chain GameObject to be unparented.
    /// </summary>
    public GameObject chainToUnparent;

    /// <summary>
    /// Particle system for the flail head hit effect.
    /// </summary>
    public ParticleSystem flailParticlesHitEffect;

    /// <summary>
    /// Light attached to the flail head.
    /// </summary>
    public Light flailLight;

    /// <summary>
    /// All rigidbodies in the chain and head, for realigning purposes.
    /// </summary>
    public Rigidbody[] chainAndHeadOrderToRealign;

    /// <summary>
    /// Transform representing the retracted attach point.
    /// </summary>
    public Transform flailRetractedAttachPoint;

    /// <summary>
    /// Collider of the handle.
    /// </summary>
    public Collider handleCollider;


    /// <summary>
    /// The minimum velocity of the tip required to trigger a hit event.
    /// </summary>
    public float minTipVelocity = 6f;

    /// <summary>
    /// The minimum velocity of the handle required to trigger a hit event.
    /// </summary>
    public float minHandleVelocity = 1f;

    /// <summary>
    /// The minimum velocity of the head required to trigger a hit event.
    /// </summary>
    public float minHeadVelocity = 2f;

    /// <summary>
    /// The minimum velocity for the trail effect.
    /// </summary>
    public float minVelocityForTrail = 4f;

    /// <summary>
    /// Chain particles.
    /// </summary>
    [Header("Chain Settings")]
    public ParticleSystem[] flailChainParticlesPoof;

    /// <summary>
    /// BladeCreator instances for the flail's head.
    /// </summary>
    [Header("Blade Creator Stuff")]
    public BladeCreator[] bladeCreators;

    /// <summary>
    /// Chain's bladecreator instance.
    /// </summary>
    public BladeCreator[] bladeCreatorsChain;

    /// <summary>
    /// Blade parts used for the bomb effect.
    /// </summary>
    public FlailBladePart[] bombBladeParts;

    /// <summary>
    /// Radius of the melee explosion.
    /// </summary>
    [Header("Other Settings")]
    public float meleeExplosionRadius = 1f;

    /// <summary>
    /// Reference to the FlailBombBase
    /// </summary>
    [System.NonSerialized]
    public FlailBombBase FlailBombBase;
    #endregion

    #region Private Variables
    /// <summary>
    /// Instance of spawned flail hit particles.
    /// </summary>
    private ParticleSystem _enemyHitParticlesInstance;

    /// <summary>
    /// Flag indicating if the hand velocity is above the minimum hit sound threshold.
    /// </summary>
    private bool _overMinSoundVelocity = false;

    /// <summary>
    /// Time tracker for sword clash events.
    /// </summary>
    private float _lastSwordClashEventTime = 0f;

    /// <summary>
    /// The time when the flail last returned to its expanded state.
    /// </summary>
    [System.NonSerialized]
    public float lastMaceModeExitTime = 0f;

    /// <summary>
    /// The time when the flail was last thrown.
    /// </summary>
    private float _lastTimeThrown;

    /// <summary>
    /// The body the flail head is attached to while expanded.
    /// </summary>
    private Rigidbody _originalHeadAttach;

    [Networked, OnChangedRender(nameof(OnNetworkedBombStateChanged))] public BOMB_STATE networkedBombState { get; set; }
    [Networked, OnChangedRender(nameof(OnNetworkedFlailStateChanged))] public FLAIL_STATE networkedFlailState { get; set; }
    private NetworkImpactInfo _prevNetworkImpactInfo = new NetworkImpactInfo();
    private Vector3 _previousCharacterVelocity;

    #endregion

    #region Events
    /// <summary>
    /// Delegate for sword clash events.
    /// </summary>
    public delegate void OnSwordClash();
    /// <summary>
    /// Event triggered when the weapon clashes.
    /// </summary>
    public event OnSwordClash SwordClashEvent;

    #endregion

    /// <summary>
    /// Replays networked impacts when they change.
    /// </summary>
    public override void Render()
    {
        base.Render();
        // Only the position is compared, so a second impact at exactly the same point is not
        // replayed on remote clients.
        if (_prevNetworkImpactInfo.position != NetworkImpactInfo.position)
        {
            // The copy is taken before replaying, so each change is handled once per new position.
            _prevNetworkImpactInfo = NetworkImpactInfo;
            OnNetworkedEncodedImpactChanged();
        }
    }

    /// <summary>
    /// Called when the networked state changes.
    /// </summary>
    private void OnNetworkedBombStateChanged()
    {
        if (networkedBombState == BOMB_STATE.BOMB_CREATION)
        {
            _createBombCoroutine = StartCoroutine(CreateBombRoutine());
        }
    }
    /// <summary>
    /// Called when the networked flail state changes.
    /// </summary>
    private void OnNetworkedFlailStateChanged()
    {
        if (networkedFlailState == FLAIL_STATE.RETRACT_ANIMATION_START)
        {
            foreach (ParticleSystem ps in flailChainParticlesPoof)
                ps.Play(true);

            AudioManager.INSTANCE.PlaySoundLocal("flail_swing", transform.position);
            // During the retract animation the head is kinematic and detached, so the coroutine
            // can move its transform freely along the arc.
            flailHeadActual.joint.connectedBody = null;
            flailHeadActual.rigidb.mass = 3f;
            flailHeadActual.rigidb.isKinematic = true;
        }
        else if (networkedFlailState == FLAIL_STATE.RETRACTED)
        {
            // The retracted anchor depends on whether a bomb is present, so the head sits at the
            // right offset in both mace and bomb shapes.
            flailHeadActual.joint.connectedAnchor = new Vector3(0, networkedBombState == BOMB_STATE.BOMB_DISABLED ? _retractedNormalAnchorY : _retractedBombAnchorY, 0);
            // Locking all three angular axes and joining the head to the handle's own body turns
            // the flail into a rigid mace.
            flailHeadActual.joint.angularXMotion = ConfigurableJointMotion.Locked;
            flailHeadActual.joint.angularYMotion = ConfigurableJointMotion.Locked;
            flailHeadActual.joint.angularZMotion = ConfigurableJointMotion.Locked;
            flailHeadActual.joint.connectedBody = rigidb;
            flailHeadActual.rigidb.isKinematic = false;

            // On proxies the head is driven by the joint while retracted, so network position and
            // rotation sync are turned off to keep it from fighting the handle; they are turned
            // back on when expanded.
            if (!HasStateAuthority)
            {
                flailHeadActual.advrNetworkRigidbody.syncMap.syncPosition = false;
                flailHeadActual.advrNetworkRigidbody.syncMap.syncRotation = false;
            }

        }
        else if (networkedFlailState == FLAIL_STATE.EXPANDED)
        {
            // Records when mace mode ended.
            lastMaceModeExitTime = Time.time;

            foreach (ParticleSystem p in flailChainParticlesPoof)
                p.Play(true);

            AudioManager.INSTANCE.PlaySoundLocal("flail_swing", transform.position);
            flailHeadActual.rigidb.isKinematic = false;
            flailHeadActual.joint.connectedBody = _originalHeadAttach;
            // While expanded the head mass is 150 against 3 while retracting, which gives the
            // swinging head heavy momentum on the chain.
            flailHeadActual.rigidb.mass = 150f;
            flailHeadActual.joint.connectedAnchor = new Vector3(0, networkedBombState == BOMB_STATE.BOMB_DISABLED ? _expandedNormalAnchorY : _expandedBombAnchorY, 0);
            flailHeadActual.joint.angularXMotion = ConfigurableJointMotion.Free;
            flailHeadActual.joint.angularYMotion = ConfigurableJointMotion.Limited;
            flailHeadActual.joint.angularZMotion = ConfigurableJointMotion.Limited;

            if (!HasStateAuthority)
            {
                flailHeadActual.advrNetworkRigidbody.syncMap.syncPosition = true;
                flailHeadActual.advrNetworkRigidbody.syncMap.syncRotation = true;
            }
        }

        // Chain links are only shown and collide while expanded; retracted and animating states
        // hide them.
        foreach (BladeCreator bladeCreator in bladeCreatorsChain)
        {
            Renderer r = bladeCreator.GetComponent<Renderer>();
            if (r)
                r.enabled = networkedFlailState == FLAIL_STATE.EXPANDED;
            Collider c = bladeCreator.GetComponent<Collider>();
            if (c)
                c.enabled = networkedFlailState == FLAIL_STATE.EXPANDED;
        }
    }

    #region Setup
    #region Spawn/Despawn
    public override void Spawned()
    {
        base.Spawned();
        // The chain is detached from the weapon so its rigidbodies simulate in world space rather
        // than being dragged by the handle's transform; for the same reason it is destroyed
        // separately on despawn.
        chainToUnparent.transform.SetParent(null);
        flailHeadActual.enabled = true;

        // The head's expanded attach body is kept so EXPANDED can reconnect to it after retraction
        // replaces connectedBody.
        _originalHeadAttach = flailHeadActual.joint.connectedBody;
        foreach (Rigidbody rb in chainAndHeadOrderToRealign)
        {
            // Every chain and head body must have a Collider, because the handle is told to ignore
            // collisions with each of them.
            Physics.IgnoreCollision(rb.GetComponent<Collider>(), handleCollider, true);
        }

        if (enemyHitParticles && _enemyHitParticlesInstance == null)
        {
            _enemyHitParticlesInstance = GameObject.Instantiate(enemyHitParticles.gameObject, transform.position, Quaternion.identity).GetComponent<ParticleSystem>();
        }

        // The bomb reference is looked up half a second later, from the inventory of the player
        // who holds state authority.
        RunInSeconds(0.5f, () =>
        {
            FlailBombBase = GI.GetPlayerById(networkObject.StateAuthority).playerController.networkedPlayerInventory.currentSecondaryWeapon as FlailBombBase;
        });
    }
    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        base.Despawned(runner, hasState);
        Destroy(chainToUnparent, 1f);
    }
    #endregion

    /// <summary>
    /// Changes the chain length dynamically.
    /// </summary>
    /// <param name="multiplier">Scale multiplier.</param>
    public void ChangeChainLength(float multiplier)
    {
        foreach (BladeCreator bladeCreator in bladeCreatorsChain)
        {
            // The first link keeps its anchor, since it is attached to the handle; the others are
            // scaled so the gap between links grows with the links' length.
            if (!bladeCreator.name.Contains("Flail_Chain_Start"))
            {
                ConfigurableJoint chainJoint = bladeCreator.GetComponent<ConfigurableJoint>();
                chainJoint.connectedAnchor *= multiplier;
            }

            bladeCreator.transform.localScale = new Vector3(bladeCreator.transform.localScale.x, bladeCreator.transform.localScale.y * multiplier, bladeCreator.transform.localScale.z);
        }

        ConfigurableJoint headJoint = flailHeadActual.joint;
        headJoint.connectedAnchor *= multiplier;

        // The multiplier compounds: calling with 2 and then 1.5 leaves a total of 3.
        ChainLengthMultiplier *= multiplier;
    }
    public int GetState()
    {
        return (int)networkedBombState;
    }
    #endregion

    /// <summary>
    /// Sets color effects on the weapon.
    /// </summary>
    /// <param name="c">Color to apply.</param>
    /// <param name="intensity">Emission intensity.</param>
    /// <param name="weight">Weight factor.</param>
    public override void SetTrailEmission(Color c, float intensity, float weight = 0.8f)
    {
        flailHeadActual.SetTrailEmission(c, intensity, weight);
    }

    public override void UpdateWeaponColors(Color region0, Color region1, Color region2, Color region3, Color region4, Color region5, Color region6, bool history = true)
    {
        System.Collections.Generic.List<BladeCreator> l = bladeCreators.ToList();
        l.AddRange(bladeCreatorsChain);
        foreach (BladeCreator x in l)
        {
            // Only the last region call passes true for its fifth argument, once per BladeCreator
            // after all seven regions are set.
            x.UpdateWeaponColors(0, 1f, region0, false, false, history);
            x.UpdateWeaponColors(1, 1f, region1, false, false, history);
            x.UpdateWeaponColors(2, 1f, region2, false, false, history);
            x.UpdateWeaponColors(3, 1f, region3, false, false, history);
            x.UpdateWeaponColors(4, 1f, region4, false, false, history);
            x.UpdateWeaponColors(5, 1f, region5, false, false, history);
            x.UpdateWeaponColors(6, 1f, region6, false, true, history);
        }
    }

    /// <summary>
    /// Sets the trail color effects on the weapon.
    /// </summary>
    /// <param name="c">Color to apply.</param>
    /// <param name="weight">Weight factor.</param>
    public override void SetTrailColor(Color c, float weight = 0.8f)
    {
        flailHeadActual.SetTrailColor(c, weight);

        // Each call blends toward the new colour by weight rather than replacing it, so repeated
        // calls converge; weight 1 applies it fully.
        flailLight.color = Color.Lerp(flailLight.color, c, weight);
        ParticleSystem.MainModule main = innerParticles.main;
        main.startColor = Color.Lerp(main.startColor.color, c, weight);
        ParticleSystem.MainModule main1 = flailParticlesHitEffect.main;
        main1.startColor = Color.Lerp(main1.startColor.color, c, weight);
    }

    /// <summary>
    /// Returns the estimated velocity of the handle.
    /// </summary>
    /// <returns>Velocity as a Vector3.</returns>
    public virtual Vector3 GetHandleVelocityEstimate()
    {
        return handleVelocity.GetVelocityEstimate();
    }

    #region Equip something/unequip logic
    public override void EquipWeapon(PlayerHand _hand)
    {
        base.EquipWeapon(_hand);
        if (!base.HasStateAuthority)
            return;

        AudioManager.INSTANCE.PlaySoundLocal(equipSound, transform.position);
        SetWeaponKinematic(false);
        RealignWeaponAndRigidbodies();
    }
    public override void UnequipWeapon()
    {
        base.UnequipWeapon();
        if (!base.HasStateAuthority)
            return;

        SetWeaponKinematic(true);
        if (FlailBombBase.IsEquipped)
            FlailBombBase.UnequipWeapon();
        // Unequipped flails are parked far away at (250, 250, 250) together with every chain and
        // head body, with the chain kinematic so it stays there.
        transform.position = Vector3.one * 250f;
        foreach (Rigidbody rb in chainAndHeadOrderToRealign)
        {
            rb.position = Vector3.one * 250f;
        }
    }

    private void SetWeaponKinematic(bool val)
    {
        foreach (Rigidbody chain in chainToUnparent.GetComponentsInChildren<Rigidbody>())
        {
            chain.isKinematic = val;
        }
    }
    private void RealignWeaponAndRigidbodies()
    {
        for (int i = 0; i < chainAndHeadOrderToRealign.Length; i++)
        {
            // Links are laid out half a metre in front of the tip and stepped 0.15 m down per
            // index, so the array order decides which link hangs lowest; velocities are cleared so
            // no stored motion carries over.
            chainAndHeadOrderToRealign[i].position = tipVelocity.transform.position + tipVelocity.transform.forward * 0.5f + Vector3.down * (i * 0.15f);
            chainAndHeadOrderToRealign[i].rotation = transform.rotation;
            chainAndHeadOrderToRealign[i].linearVelocity = Vector3.zero;
            chainAndHeadOrderToRealign[i].angularVelocity = Vector3.zero;
        }
    }
    #endregion

    #region Hit
    /// <summary>
    /// Handles collision events for the flail, processing hits on enemies and other objects.
    /// </summary>
    /// <param name="collision">The collision event data.</param>
    public virtual void OnCollisionEnter(Collision collision)
    {
        if (!HasStateAuthority || GI.playerLiving.isDead)
            return;

        Vector3 handleVelocity = GetHandleVelocityEstimate();
        Vector3 currentVelocity = tipVelocity.GetVelocityEstimate();
        // Slow contacts still play impact effects and still break bullets further down; they only
        // skip the damage and knockback steps.
        bool hitTooSlow = handleVelocity.magnitude < minHandleVelocity || currentVelocity.magnitude < minTipVelocity;

        // Volume rises with handle speed and is capped at 1; for example 1.5 m/s gives 0.5 + 0.15
        // = 0.65, and 2.55 m/s or more gives full volume.
        float volume = Mathf.Min(1.0f, handleVelocity.magnitude / 3.0f + 0.15f);

        if (handleVelocity.magnitude > 0.50f && EquippedHand != null)
        {
            if (collision.collider.sharedMaterial != null)
            {
                // The networked impact is written on the authority, and other clients replay it
                // from Render when its position differs from the last one seen.
                NetworkImpactInfo.amountParticles = 8;
                NetworkImpactInfo.volume = volume;
                NetworkImpactInfo.impactType = ImpactHandler.IMPACT_TYPE.FLAIL;
                NetworkImpactInfo.position = collision.GetContact(0).point;
                NetworkImpactInfo.physicsMaterialId = GI.impactHandler.GetIndexFromPhysicsMaterial(collision.collider.sharedMaterial);

                GI.impactHandler.CreateImpactAt(collision.collider.sharedMaterial, collision.GetContact(0).point, 8, false, volume, ImpactHandler.IMPACT_TYPE.FLAIL);
            }
            GI.DoHapticPulse(EquippedHand.handType, 1f, .07f, .01f);
        }

        // Bullets are destroyed on any contact, before the speed and entity checks; a
        // non-authority bullet also predicts its own death so it vanishes locally without waiting
        // for the RPC.
        if (collision.gameObject.CompareTag("Bullet"))
        {
            BulletBase hitBullet = collision.rigidbody.GetComponent<BulletBase>();
            if (!hitBullet.HasStateAuthority)
                hitBullet.OnPredictDeathLocal();
            hitBullet.RpcOnDeath();
            return;
        }

        GI.InvokeModdingEvent(GI.e_onMeleeWeaponCollide, this, collision);

        Transform hitObject = collision.transform;
        if (hitObject == null)
            return;

        // The clash event fires at most once every 0.33 seconds, and a weapon contact never goes
        // on to deal damage.
        if (hitObject.CompareTag("PlayerWeapon") && Time.time - _lastSwordClashEventTime > .33f)
        {
            _lastSwordClashEventTime = Time.time;
            SwordClashEvent?.Invoke();
            if (EquippedHand != null)
                GI.DoHapticPulse(EquippedHand.handType, 1f, .07f, .01f);
            return;
        }

        bool didHitOrAttemptHit = hitObject.CompareTag("Enemy") || hitObject.CompareTag("DestroyProp") || hitObject.CompareTag("Bullet") || hitObject.CompareTag("DungeonTorch");
        if (!didHitOrAttemptHit)
            return;
        if (collision.rigidbody == null)
            return;

        LivingBase entity = collision.rigidbody.GetComponent<LivingBase>();
        if (entity == null && collision.rigidbody.GetComponent<EnemyBaseReference>() != null)
        {
            entity = collision.rigidbody.GetComponent<EnemyBaseReference>().enemy;
        }
        if (!entity)
            return;

        // Entities without a valid network object are skipped, because DoHit is sent through the
        // network.
        if (!entity.networkObject || !entity.networkObject.IsValid)
            return;

        // Invincible entities, entities still in their primary hit cooldown, and entities that are
        // already dead take no hit.
        if (entity.IsInvincible || entity.hitCooldownTimerPrimary > 0 || entity.Health <= 0)
            return;

        // A bullet-tagged object that is also a living entity is broken here, even when the hit is
        // too slow to deal damage.
        if (hitObject.CompareTag("Bullet"))
        {
            BulletBase breakingBullet = collision.rigidbody.GetComponent<BulletBase>();
            if (!breakingBullet.HasStateAuthority)
                breakingBullet.OnPredictDeathLocal();
            breakingBullet.RpcOnDeath();
        }

        if (hitTooSlow)
            return;

        HitReactionReference reactionReference = entity.GetComponent<HitReactionReference>();
        if (reactionReference != null)
        {
            // Knockback strength scales with tip speed and caps at 1 from 20 m/s up; a 10 m/s tip
            // gives half strength along its direction of travel.
            float hitReactionMultiplier = Mathf.Min(1.0f, currentVelocity.magnitude / 20.0f);
            reactionReference.DoHitReaction(collision.collider, currentVelocity.normalized * hitReactionMultiplier, collision.GetContact(0).point);
        }
        // Each hit deals a third of the damage stat; a stat of 30 gives 9.9, which becomes 9 after
        // the short cast below.
        float hitDamage = damageStat.GetValueFloat() * .33f;

        ItemInterpreter.HitInfos hitInfos = new()
        {
            entity = entity,
            hitPosition = collision.GetContact(0).point,
            damage = hitDamage,
            usedWeapon = this
        };

        DamageMultiplier multiplier = collision.collider.GetComponent<DamageMultiplier>();
        if (multiplier)
        {
            hitInfos.damage *= multiplier.multiplier;
        }

        EnemyBase _enemy = entity as EnemyBase;
        bool instaKill = _enemy != null && _enemy.instakillOnMeeleDamage;
        var hitArmorPiece = collision.collider.GetComponent<ArmorPiece>();
        // Armor pieces absorb the hit using the full damage stat as a short, not the reduced
        // hitInfos.damage, and the body behind them takes no damage.
        if (hitArmorPiece != null)
        {
            hitArmorPiece.DoHit(networkObject, damageStat.GetValueShort(), DamageType.PLAYER_PRIMARY_KNOCKBACK, hitInfos.hitPosition);
            return;
        }

        var hitArmorPart = collision.collider.GetComponent<ArmoredPart>();
        // Armored parts that cannot currently be hit stop the whole hit, including dismemberment.
        if (hitArmorPart != null && !hitArmorPart.CanHitPart())
            return;

        // The condition mixes && and the non-short-circuit |, which C# binds tighter than &&, so
        // it groups as predictDestroyAnimation && (lethal | instaKill) && IsDoHitValid. A local
        // death prediction is only played for entities that opt in with predictDestroyAnimation.
        if (entity.predictDestroyAnimation && entity.NetworkLivingInfoRef.networkHealth - hitInfos.damage <= 0 | instaKill && entity.IsDoHitValid(DamageType.PLAYER_PRIMARY_KNOCKBACK))
        {
            entity.OnPredictDeathLocal();
        }

        byte impactType = GI.impactHandler.GetIndexFromPhysicsMaterial(collision.collider.sharedMaterial);
        var dismemberComp = collision.collider.GetComponent<DismemberObject>();
        if (dismemberComp)
            dismemberComp.TryDismember();

        var d = hitInfos.damage;
        //if instakill do damage greater than health to instakill
        entity.DoHit(networkObject, instaKill ? (short)Mathf.Max(entity.Health + 1, d) : (short)d, DamageType.PLAYER_PRIMARY_KNOCKBACK, hitInfos.hitPosition, false, impactType, 8, volume, ImpactHandler.IMPACT_TYPE.FLAIL);
        GameHandler.INSTANCE.DoHapticPulse(EquippedHand.handType, 1f, .07f, .01f);
        if (EquippedHand != null && EquippedHand.handType == PlayerHand.HandType.Left)
            Bhaptics.SDK2.BhapticsLibrary.Play("recoilnormal_left");
        else
            Bhaptics.SDK2.BhapticsLibrary.Play("recoilnormal_right");

    }
    #endregion

    #region Flail Bomb Thing
    /// <summary>
    /// Coroutine that moves the blade parts back and disables the bomb.
    /// </summary>
    /// <returns>Coroutine enumerator.</returns>
    private System.Collections.IEnumerator DestroyBombRoutine()
    {
        foreach (BladeCreator bcBladeParts in bladeCreators)
            bcBladeParts.GetComponent<FlailBladePart>().SetWantsToMoveBack();

        yield return null;

        // The anchor returns to the normal offset for whichever flail state is current.
        flailHeadActual.joint.connectedAnchor = new Vector3(0, networkedFlailState == FLAIL_STATE.RETRACTED ? _retractedNormalAnchorY : _expandedNormalAnchorY, 0);

        flailLight.enabled = true;
        yield return new WaitForSeconds(.5f);

        // Only the authority clears the state to BOMB_DISABLED, half a second after the parts
        // start moving back.
        if (HasStateAuthority)
            networkedBombState = BOMB_STATE.BOMB_DISABLED;
    }
    private Coroutine _createBombCoroutine;
    /// <summary>
    /// Destroys the bomb shape by reversing the creation process.
    /// </summary>
    public void DestroyBombShape()
    {
        // A running creation is stopped so the creation and destruction coroutines never move the
        // blade parts at the same time.
        if (_createBombCoroutine != null)
        {
            StopCoroutine(_createBombCoroutine);
            _createBombCoroutine = null;
        }

        AudioManager.INSTANCE.PlaySoundLocal("flail_swing", transform.position);
        innerParticles.Play(true);
        foreach (FlailBladePart bladePart in bombBladeParts)
        {
            bladePart.SetMoveState(FlailBladePart.MOVE_BACK_STATE.NOT_MOVING);
        }

        if (HasStateAuthority)
            networkedBombState = BOMB_STATE.RETRACTING;

        StartCoroutine(DestroyBombRoutine());
    }
    #endregion

    #region Retract Flail Logic
    private static readonly int _speedMultiplier = Animator.StringToHash("speedMultiplier");
    /// <summary>
    /// Coroutine that flies the blade parts into the bomb shape.
    /// </summary>
    /// <returns>Coroutine enumerator.</returns>
    private System.Collections.IEnumerator CreateBombRoutine()
    {
        AudioManager.INSTANCE.PlaySoundLocal("flail_swing", transform.position);
        flailLight.enabled = false;
        flailHeadActual.joint.connectedAnchor = new Vector3(0, networkedFlailState == FLAIL_STATE.RETRACTED ? _retractedBombAnchorY : _expandedBombAnchorY, 0);

        innerParticles.Stop(true);
        // One blade part is sent per frame, staggering the flight into the bomb shape.
        foreach (FlailBladePart bladePart in bombBladeParts)
        {
            bladePart.SetFlyToBombSettings();

            yield return null;
        }

        yield return new WaitForSeconds(.1f);
        // Only the authority advances to BOMB_CREATED.
        if (HasStateAuthority)
        {
            networkedBombState = BOMB_STATE.BOMB_CREATED;
            GI.DoHapticPulse(FlailBombBase.EquippedHand.handType, 1f, .1f, .01f);
        }
    }

    /// <summary>
    /// Animates the retraction of the flail head along an arc to its attach point.
    /// </summary>
    private System.Collections.IEnumerator AnimateFlailRetraction()
    {
        // The busy flag makes Expand and Retract requests arriving during the animation only
        // record the desired state; it is replayed at the end.
        _isRetractExpandAnimating = true;
        networkedFlailState = FLAIL_STATE.RETRACT_ANIMATION_START;
        // Waiting one frame lets the RETRACT_ANIMATION_START change detach the head and make it
        // kinematic before it is moved.
        yield return null;

        Vector3 startPos = flailHeadActual.transform.position;
        Quaternion startRot = flailHeadActual.transform.rotation;
        Vector3 endPos = flailRetractedAttachPoint.position;
        Quaternion endRot = flailRetractedAttachPoint.rotation;

        bool startPosValid = !float.IsNaN(startPos.x) && !float.IsNaN(startPos.y) && !float.IsNaN(startPos.z);
        bool endPosValid = !float.IsNaN(endPos.x) && !float.IsNaN(endPos.y) && !float.IsNaN(endPos.z);
        // NaN positions skip the arc and fall back to no animation, so NaN never reaches the
        // transform.
        float flyBackDistance = (startPosValid && endPosValid) ? Vector3.Distance(startPos, endPos) : 0f;
        bool shouldAnimate = flyBackDistance > 0.01f;

        Vector3 controlPoint = Vector3.zero;
        if (shouldAnimate)
        {
            Vector3 midPoint = Vector3.Lerp(startPos, endPos, 0.5f);
            float arcHeight = flyBackDistance * 0.5f;

            Vector3 toEnd = (endPos - startPos);
            Vector3 toEndNorm = toEnd.normalized;
            // The reference axis switches to right when the path is almost vertical, because the
            // cross product with up would be close to zero there.
            Vector3 referenceDir = Mathf.Abs(Vector3.Dot(toEndNorm, Vector3.up)) < 0.99f ? Vector3.up : Vector3.right;
            Vector3 arcPlaneNormal = Vector3.Cross(toEndNorm, referenceDir);
            Vector3 arcDirection = arcPlaneNormal.normalized;

            if (float.IsNaN(arcDirection.x) || float.IsNaN(arcDirection.y) || float.IsNaN(arcDirection.z))
                arcDirection = Vector3.up;

            Vector3 headsetPos = GI.playerHeadset.transform.position;
            Vector3 arcPoint1 = midPoint + (arcDirection * arcHeight);
            Vector3 arcPoint2 = midPoint - (arcDirection * arcHeight);
            float dist1 = Vector3.Distance(headsetPos, arcPoint1);
            float dist2 = Vector3.Distance(headsetPos, arcPoint2);
            // The control point goes to whichever arc side is farther from the headset, so the
            // head swings around the player rather than through them. The arc height is half the
            // distance; for example, 1 m away bulges 0.5 m.
            controlPoint = dist1 > dist2 ? arcPoint1 : arcPoint2;

            float retractTime = 0.25f;
            float retractElapsed = 0f;

            while (retractElapsed < retractTime)
            {
                retractElapsed += Time.deltaTime;
                float t = retractElapsed / retractTime;
                // Ease-out: t = 1 - (1 - t)^1.5, so halfway through the time the head is about 65%
                // of the way there. t can go slightly past 1 on the last frame.
                t = 1f - Mathf.Pow(1f - t, 1.5f);

                // The end point is re-read every frame so the head follows the hand as it moves.
                endPos = flailRetractedAttachPoint.position;
                endRot = flailRetractedAttachPoint.rotation;

                Vector3 newPos = QuadraticBezier(startPos, controlPoint, endPos, t);
                if (!float.IsNaN(newPos.x) && !float.IsNaN(newPos.y) && !float.IsNaN(newPos.z))
                    flailHeadActual.transform.position = newPos;

                flailHeadActual.transform.rotation = Quaternion.Slerp(startRot, endRot, t);

                yield return null;
            }
        }

        if (endPosValid)
        {
            flailHeadActual.transform.position = endPos;
            flailHeadActual.transform.rotation = endRot;
        }

        networkedFlailState = FLAIL_STATE.RETRACTED;

        _isRetractExpandAnimating = false;
        _flailRetractExpandCoroutine = null;

        // A request made during the animation is carried out now; if it matches the reached state,
        // nothing happens.
        CheckAndTransitionToDesiredState();
    }
    private Coroutine _flailRetractExpandCoroutine;

    private bool _isRetractExpandAnimating = false;
    private FLAIL_STATE? _desiredFlailState = null;

    /// <summary>
    /// Starts the expansion animation.
    /// </summary>
    public void ExpandFlail()
    {
        _desiredFlailState = FLAIL_STATE.EXPANDED;

        // If an animation is running, the request is only stored and handled when that animation
        // ends.
        if (_isRetractExpandAnimating)
            return;

        // Already expanded, no animation needed
        if (networkedFlailState == FLAIL_STATE.EXPANDED)
            return;

        if (_flailRetractExpandCoroutine != null)
        {
            StopCoroutine(_flailRetractExpandCoroutine);
            _flailRetractExpandCoroutine = null;
        }
        _flailRetractExpandCoroutine = StartCoroutine(AnimateFlailExtension());
    }

    /// <summary>
    /// Starts the retraction animation.
    /// </summary>
    public void RetractFlail()
    {
        _desiredFlailState = FLAIL_STATE.RETRACTED;
        if (_isRetractExpandAnimating)
            return;

        // Already retracted, no animation needed
        if (networkedFlailState == FLAIL_STATE.RETRACTED)
            return;

        if (_flailRetractExpandCoroutine != null)
        {
            StopCoroutine(_flailRetractExpandCoroutine);
            _flailRetractExpandCoroutine = null;
        }
        _flailRetractExpandCoroutine = StartCoroutine(AnimateFlailRetraction());
    }

    /// <summary>
    /// Checks if we need to transition to a different state (if _desiredFlailState has changed).
    /// If so, it starts the appropriate animation.
    /// </summary>
    private void CheckAndTransitionToDesiredState()
    {
        if (!_desiredFlailState.HasValue)
            return;

        if (_desiredFlailState.Value == FLAIL_STATE.EXPANDED && networkedFlailState != FLAIL_STATE.EXPANDED)
        {
            ExpandFlail();
        }
        else if (_desiredFlailState.Value == FLAIL_STATE.RETRACTED && networkedFlailState != FLAIL_STATE.RETRACTED)
        {
            RetractFlail();
        }
    }

    /// <summary>
    /// Quadratic interpolation to find a midpoint that follows an arc around the player.
    /// </summary>
    /// <param name="p0">The start position.</param>
    /// <param name="p1">The control point.</param>
    /// <param name="p2">The end position.</param>
    /// <param name="t">Curve parameter from 0 to 1.</param>
    /// <returns>The point on the curve.</returns>
    private static Vector3 QuadraticBezier(Vector3 p0, Vector3 p1, Vector3 p2, float t)
    {
        float u = 1f - t;
        float tt = t * t;
        return (u * u * p0) + (2f * u * t * p1) + (tt * p2);
    }

    /// <summary>
    /// Expands the flail and damps the head's excess horizontal speed.
    /// </summary>
    private System.Collections.IEnumerator AnimateFlailExtension()
    {
        _isRetractExpandAnimating = true;
        yield return null;

        // The state flips to expanded right away; the loop below only damps motion and runs after
        // the busy flag is cleared.
        networkedFlailState = FLAIL_STATE.EXPANDED;
        _isRetractExpandAnimating = false;
        _flailRetractExpandCoroutine = null;

        float animationTime = 0.275f; //animation length in seconds
        float elapsedTime = 0f;
        float removeExcessSpeed = 3f;
        while (elapsedTime < animationTime)
        {
            Vector3 flatVel = new(flailHeadActual.rigidb.linearVelocity.x, 0, flailHeadActual.rigidb.linearVelocity.z);
            Vector3 verticalVel = new(0, flailHeadActual.rigidb.linearVelocity.y, 0);
            // Only horizontal speed above 3 m/s is damped, blending toward the vertical component
            // in proportion to the frame's share of 0.275 s; gravity-driven vertical motion is
            // kept.
            if (flatVel.magnitude > removeExcessSpeed)
                flailHeadActual.rigidb.linearVelocity = Vector3.Lerp(flailHeadActual.rigidb.linearVelocity, verticalVel, GameHandler.DELTA_TIME / animationTime);
            yield return null;
            elapsedTime += GameHandler.DELTA_TIME;
        }

        CheckAndTransitionToDesiredState();
    }
    #endregion

    private void OnNetworkedEncodedImpactChanged()
    {
        if (!HasStateAuthority)
        {
            GameHandler.INSTANCE.impactHandler.CreateImpactFromNetworked(NetworkImpactInfo);
        }
    }
    #region Update

    public virtual void Update()
    {
        if (configurableJoint && configurableJoint.connectedBody)
        {
            // If the body drifts more than 0.3 m from its connected body, it is snapped back onto
            // it.
            if (Vector3.Distance(configurableJoint.connectedBody.transform.position, transform.position) > .30f)
                transform.position = configurableJoint.connectedBody.transform.position;
        }
        if (!HasStateAuthority)
            return;

        //feet player velocity - chain/head
        Vector3 characterVelocity = GI.playerController.GetCharacterController().velocity;
        // Only horizontal changes in player velocity are passed on to the chain, so walking and
        // turning drag the links along with the player instead of leaving them behind; changes of
        // 0.025 or less are ignored.
        characterVelocity.y = 0f;
        Vector3 deltaCharacterVelocity = characterVelocity - _previousCharacterVelocity;
        _previousCharacterVelocity = characterVelocity;

        if (deltaCharacterVelocity.magnitude > 0.025f)
        {
            foreach (Rigidbody rb in chainAndHeadOrderToRealign)
            {
                rb.AddForce(deltaCharacterVelocity, mode: ForceMode.VelocityChange);
            }
        }
    }
    public override void UpdateWeaponMesh(Sprite shape)
    {
        base.UpdateWeaponMesh(shape);
        System.Collections.Generic.List<BladeCreator> l = bladeCreators.ToList();
        l.AddRange(bladeCreatorsChain);
        foreach (BladeCreator x in l)
        {
            x.shape = shape;
            x.CreateItemMesh();
            // Rebuilding the mesh drops the applied colours, so the colour history is reapplied
            // after each rebuild.
            x.ReapplyColorHistory();
        }
    }
    #endregion

}
