/*
 * A networked crossbow weapon whose shots, bolt return and melee hits are driven by the
 * state-authority client. On spawn that client creates a separate networked bolt object. A trigger
 * press fires the bolt from the decoy arrow's pose, but only while the crossbow is both loaded and
 * has its bolt attached. Update later pulls the exploded bolt back and reattaches it. The loaded
 * and attached flags are networked: the authority sets visuals directly, while remote clients
 * mirror the flags onto the loading animation and decoy through change callbacks. Collisions of
 * the crossbow body produce throttled impact effects and, on fast enough swings, melee damage.
 */
using System;
using Bhaptics.SDK2;
using Fusion;
using UnityEngine;
using UnityEngine.InputSystem;

public class CrossbowBase : WeaponBase
{
    /// <summary>
    /// Minimum seconds between impact effects sent from OnCollisionEnter; a collision 0.1 s after
    /// the last effect produces no new effect but can still deal damage.
    /// </summary>
    public const float TIME_BETWEEN_IMPACT_EVENTS = 0.2f;

    [Header("Weapon Values")]
    public float shootSpeed = 11;
    /// <summary>
    /// Radius in metres within which an exploded bolt is pulled back. It also sets the haptic
    /// strength as 1 - dist * 0.5, so at the default 2 the pulse fades from 1 near the crossbow to
    /// 0 at the edge.
    /// </summary>
    public float pullbackDistance = 2;
    public float pullbackSpeed = 3.33f;

    [Networked, HideInInspector]
    public float networkedExplosionRadius { get; set; } = 2.85f;

    /// <summary>
    /// Swing speed, from the handle's velocity estimate, below which a hit on an enemy gives no
    /// reaction and no damage; bullets are still destroyed below it.
    /// </summary>
    public float minHandleVelocityForMelee = 3;
    public BladeCreator[] bladeCreators;
    public Animator animo;
    public GameObject arrowDecoy;
    public GameObject crossbowBolt;

    /// <summary>
    /// Set true only in OnCrossbowLoaded and false only when a shot fires.
    /// </summary>
    [Networked, OnChangedRender(nameof(OnNetworkedCrossbowLoadedChanged)), HideInInspector, SerializeField]
    public NetworkBool networkedCrossbowLoaded { get; set; }

    [NonSerialized] public bool handInLoadingZone;

    [Networked]
    public WeaponCrossbowBolt bolt { get; set; }

    /// <summary>
    /// Cached only on the state authority, and read only by Trigger_performed and Update, which
    /// both require authority.
    /// </summary>
    Rigidbody _boltRb;
    float _lastTimeImpactEffectSent;

    /// <summary>
    /// The authority fills these fields; the change callback lets remote clients rebuild the same
    /// impact effect from them.
    /// </summary>
    [Networked, Capacity(16), OnChangedRender(nameof(OnNetworkedEncodedImpactChanged)), HideInInspector]
    public override NetworkImpactInfo NetworkImpactInfo { get; set; } = new NetworkImpactInfo();

    /// <summary>
    /// Starts true so a freshly spawned crossbow counts its bolt as attached and can be drawn.
    /// </summary>
    [Networked, OnChangedRender(nameof(OnNetworkedBoltAttachedChanged)), HideInInspector, SerializeField]
    public NetworkBool networkedBoltAttached { get; set; } = true;

    void OnNetworkedEncodedImpactChanged()
    {
        GameHandler.INSTANCE.impactHandler.CreateImpactFromNetworked(NetworkImpactInfo);
    }

    void OnNetworkedCrossbowLoadedChanged()
    {
        // The authority already set the pose itself, so only remote copies follow the flag: true
        // jumps to the end of the clip (fully drawn) and false jumps to its start.
        if (HasStateAuthority)
            return;
        animo.Play("CrossbowLoading", -1, networkedCrossbowLoaded ? 1f : 0f);
    }

    void OnNetworkedBoltAttachedChanged()
    {
        if (HasStateAuthority)
            return;
        arrowDecoy.SetActive(networkedBoltAttached);
    }

    public override void Spawned()
    {
        // Runs before base.Spawned, so the solid colliders of the currently held secondary weapon
        // never knock against this crossbow.
        IgnoreCollisions();
        base.Spawned();
        animo = GetComponent<Animator>();
        // Speed 0 freezes the animator, so the loading clip works as a pose set by Play with a
        // normalized time rather than playing on its own.
        animo.speed = 0;
        if (HasStateAuthority)
        {
            GameHandler gameHandler = GameHandler.INSTANCE;
            // Spawned at Vector3.one * 100, away from play, until a shot moves it onto the decoy.
            // Every subscription below is removed again in Despawned.
            crossbowBolt = gameHandler.SpawnObjectNetwork("weapon_player_crossbow_bolt", Vector3.one * 100);
            _boltRb = crossbowBolt.GetComponent<Rigidbody>();
            bolt = crossbowBolt.GetComponent<WeaponCrossbowBolt>();
            gameHandler.playerController.InputActions.LeftHand.Trigger.performed += Trigger_performedLeft;
            gameHandler.playerController.InputActions.RightHand.Trigger.performed += Trigger_performedRight;
            gameHandler.EventEntityDeath += OnEntityDeath;
        }
    }

    void Trigger_performedLeft(InputAction.CallbackContext obj)
    {
        // Both hands' triggers are subscribed, and each handler forwards only when this crossbow
        // is held in that hand.
        if (IsEquipped && EquippedHand.handType == PlayerHand.HandType.Left)
            Trigger_performed();
    }

    void OnEntityDeath(LivingBase livingBase, PlayerRef killer, DamageType attackType)
    {
        // Clears the bolt's retrieve timeout only when an enemy dies to secondary damage dealt by
        // the local player; all three checks must pass.
        if (!livingBase.IsEnemy())
            return;
        if (!killer.Equals(GI.GetLocalPlayer()))
            return;
        if (!attackType.IsSecondaryDamage())
            return;
        bolt.ClearRetrieveTimeout();
    }

    void Trigger_performedRight(InputAction.CallbackContext obj)
    {
        if (IsEquipped && EquippedHand.handType == PlayerHand.HandType.Right)
            Trigger_performed();
    }

    public void Trigger_performed()
    {
        // Reached from both hand triggers and from the mouse path in Update, so it re-checks
        // equip, main menu and authority itself.
        if (!IsEquipped || GameHandler.INSTANCE.mainMenu.inMainMenu || !HasStateAuthority)
            return;
        // Both flags are required: a loaded crossbow whose bolt has not yet returned does nothing.
        if (networkedCrossbowLoaded && networkedBoltAttached)
        {
            networkedCrossbowLoaded = false;
            networkedBoltAttached = false;
            animo.Play("CrossbowLoading", -1, 0);
            arrowDecoy.SetActive(false);
            // Gravity, position and the bolt's up axis (set to the decoy's forward) are applied
            // before the bolt is activated and shot, so it leaves along the direction the crossbow
            // points.
            _boltRb.useGravity = bolt.hasGravity;
            crossbowBolt.transform.position = arrowDecoy.transform.position;
            crossbowBolt.transform.up = arrowDecoy.transform.forward;
            bolt.SetActive(true);
            bolt.OnShoot(this);
            handInLoadingZone = false;
            AudioManager.INSTANCE.PlaySoundNetwork("crossbow_shoot", transform.position);
            // The right-hand pattern is also used when no hand is set.
            if (EquippedHand != null && EquippedHand.handType == PlayerHand.HandType.Left)
                BhapticsLibrary.Play("grabobject_left", 0, 1f, 1f, 0f, 0f);
            else
                BhapticsLibrary.Play("grabobject_right", 0, 1f, 1f, 0f, 0f);
            GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.TOTAL_AMOUNT_OF_CROSSBOW_SHOT, 1);
        }
    }

    void IgnoreCollisions()
    {
        // Trigger colliders on either side are skipped, so only solid-to-solid contacts are
        // ignored.
        if (GameHandler.INSTANCE.inventory.currentSecondaryWeapon == null)
            return;
        Collider[] ownColliders = GetComponentsInChildren<Collider>();
        Collider[] otherColliders = GameHandler.INSTANCE.inventory.currentSecondaryWeapon.GetComponentsInChildren<Collider>();
        foreach (Collider own in ownColliders)
        {
            if (own.isTrigger)
                continue;
            foreach (Collider other in otherColliders)
            {
                if (!other.isTrigger)
                    Physics.IgnoreCollision(own, other);
            }
        }
    }

    void Update()
    {
        if (!HasStateAuthority)
            return;
        // Under the desktop mock controller, the right mouse button fires when the crossbow is
        // loaded; the pullback mechanism uses the same button to load it when it is not.
        if (GI.playerController.playerMockController.enabled && Mouse.current.rightButton.wasPressedThisFrame && networkedCrossbowLoaded)
            Trigger_performed();

        // Retrieval starts only once the crossbow is unloaded, the bolt has exploded and its
        // after-shoot timer is past 0.5 s.
        if (!networkedCrossbowLoaded && bolt.exploded && bolt.afterShootTimer > 0.5f)
        {
            float dist = Vector3.Distance(bolt.transform.position, IsEquipped ? arrowDecoy.transform.position : GameHandler.INSTANCE.playerLiving.GetCenterInWorld());
            if (dist < pullbackDistance)
            {
                if (EquippedHand)
                    GameHandler.INSTANCE.DoHapticPulse(EquippedHand.handType, 1 - dist * 0.5f, 0.05f, 0.01f);
                Vector3 target = IsEquipped ? arrowDecoy.transform.position : GameHandler.INSTANCE.playerLiving.GetCenterInWorld();
                bolt.MoveTowardsHand(target, pullbackSpeed);
            }
            // The snap radius grows with bolt speed: 0.15 m plus one frame of travel. At 10 m/s
            // with a DELTA_TIME of 0.02, the bolt reattaches within 0.35 m, so a fast bolt is
            // still caught.
            if (dist < 0.15f + _boltRb.linearVelocity.magnitude * GameHandler.DELTA_TIME)
            {
                // bolt is back at the crossbow
                bolt.flightAudioSource.Stop();
                networkedBoltAttached = true;
                bolt.SetActive(false);
                arrowDecoy.SetActive(true);
                GI.InvokeModdingEvent(GI.e_onKnifeInHand, Array.Empty<object>());
                bolt.SetModelEmission(Color.black);
                // Clearing exploded and the timer stops the retrieval branch on later frames; the
                // return below skips the joint check for this frame.
                bolt.exploded = false;
                bolt.collectParticles.Stop();
                bolt.afterShootTimer = 0;
                AudioManager.INSTANCE.PlaySoundNetwork("crossbow_bolt_returned", IsEquipped ? transform.position : GameHandler.INSTANCE.playerLiving.GetCenterInWorld());
                return;
            }
        }

        // If the crossbow drifts more than 0.3 m from its joint's connected body, it is teleported
        // onto that body.
        if (configurableJoint && configurableJoint.connectedBody)
        {
            Vector3 connectedPos = configurableJoint.connectedBody.transform.position;
            if (Vector3.Distance(connectedPos, transform.position) > 0.3f)
                transform.position = connectedPos;
        }
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        // The bolt and the input handlers were only set up on the authority, so only the authority
        // deletes and unsubscribes them; the GameHandler check covers teardown order.
        base.Despawned(runner, hasState);
        if (!HasStateAuthority)
            return;
        if (bolt != null)
            GI.Delete(bolt.gameObject, false);
        GameHandler gameHandler = GameHandler.INSTANCE;
        if (gameHandler != null)
        {
            gameHandler.playerController.InputActions.LeftHand.Trigger.performed -= Trigger_performedLeft;
            gameHandler.playerController.InputActions.RightHand.Trigger.performed -= Trigger_performedRight;
            gameHandler.EventEntityDeath -= OnEntityDeath;
        }
    }

    public override void UnequipWeapon()
    {
        if (EquippedHand)
            EquippedHand.hoversOverObject = null;
        // Resets the hands on the child pullback mechanism before the base unequip runs.
        GetComponentInChildren<CrossbowPullbackMechanism>().ResetInteractingHands();
        base.UnequipWeapon();
    }

    public override void EquipWeapon(PlayerHand hand)
    {
        base.EquipWeapon(hand);
        AudioManager.INSTANCE.PlaySoundLocal(equipSound, transform.position, 1, 1);
    }

    /// <summary>
    /// Called by the pullback mechanism when the draw completes, or on the desktop mouse press. The
    /// load sound is played only locally.
    /// </summary>
    public void OnCrossbowLoaded()
    {
        networkedCrossbowLoaded = true;
        arrowDecoy.SetActive(true);
        bolt.Refresh();
        handInLoadingZone = false;
        AudioManager.INSTANCE.PlaySoundLocal("crossbow_load", transform.position, 1, 1);
    }

    public override void UpdateWeaponColors(Color region0, Color region1, Color region2, Color region3, Color region4, Color region5, Color region6, bool history = true)
    {
        // Every blade creator gets all seven region colours as indices 0 to 6; the flag passed
        // with each is true only for index 6.
        Color[] regions = { region0, region1, region2, region3, region4, region5, region6 };
        foreach (BladeCreator bladeCreator in bladeCreators)
        {
            for (int i = 0; i < regions.Length; i++)
                bladeCreator.UpdateWeaponColors(i, 1f, regions[i], false, i == regions.Length - 1, history);
        }
    }

    public virtual void OnCollisionEnter(Collision pCollision)
    {
        if (!HasStateAuthority || GI.playerLiving.isDead)
            return;

        Vector3 velocity = handleVelocity.GetVelocityEstimate();
        // The effect needs a swing above 0.5, the 0.2 s gap and a holding hand. The timestamp
        // updates even when the hit collider has no physics material, so such a hit still uses up
        // the gap.
        if (velocity.magnitude > 0.5f && Time.time - _lastTimeImpactEffectSent > TIME_BETWEEN_IMPACT_EVENTS && EquippedHand != null)
        {
            _lastTimeImpactEffectSent = Time.time;
            PhysicsMaterial material = pCollision.collider.sharedMaterial;
            if (material != null)
            {
                // These values go into the networked info for remote clients, while CreateImpactAt
                // shows the same effect locally: 8 particles, volume 0.7, knife type.
                NetworkImpactInfo.amountParticles = 8;
                NetworkImpactInfo.volume = 0.7f;
                NetworkImpactInfo.impactType = ImpactHandler.IMPACT_TYPE.KNIFE;
                NetworkImpactInfo.position = pCollision.GetContact(0).point;
                NetworkImpactInfo.physicsMaterialId = GI.impactHandler.GetIndexFromPhysicsMaterial(material);
                GI.impactHandler.CreateImpactAt(material, pCollision.GetContact(0).point, 8, true, 0.7f, ImpactHandler.IMPACT_TYPE.KNIFE);
            }
            GI.DoHapticPulse(EquippedHand.handType, 1, 0.07f, 0.01f);
        }

        Transform hitTransform = pCollision.transform;
        // Only these four tags continue to the damage path; any other collision ends after the
        // effect.
        if (!hitTransform.CompareTag("Enemy") && !hitTransform.CompareTag("DestroyProp") && !hitTransform.CompareTag("Bullet") && !hitTransform.CompareTag("DungeonTorch"))
            return;
        if (pCollision.rigidbody == null)
            return;

        LivingBase livingBase = pCollision.rigidbody.GetComponent<LivingBase>();
        // If the hit rigidbody has no LivingBase, it falls back to the enemy held by an
        // EnemyBaseReference on that rigidbody.
        if (livingBase == null && pCollision.rigidbody.GetComponent<EnemyBaseReference>() != null)
            livingBase = pCollision.rigidbody.GetComponent<EnemyBaseReference>().enemy;
        // Stops on an invalid network object, an invincible target, an active primary hit
        // cooldown, or zero health.
        if (livingBase == null || livingBase.networkObject == null || !livingBase.networkObject.IsValid || livingBase.IsInvincible || livingBase.hitCooldownTimerPrimary > 0 || livingBase.Health <= 0)
            return;

        bool tooSlow = velocity.magnitude < minHandleVelocityForMelee;
        // Bullets are destroyed whatever the swing speed, because this runs before the too-slow
        // check.
        if (hitTransform.CompareTag("Bullet"))
        {
            BulletBase bullet = pCollision.rigidbody.GetComponent<BulletBase>();
            if (bullet != null)
                bullet.OnDeath();
        }
        if (tooSlow)
            return;

        HitReactionReference hitReaction = livingBase.GetComponent<HitReactionReference>();
        if (hitReaction != null)
        {
            // Reaction strength is speed / 20 capped at 1, so 10 m/s gives 0.5 and 25 m/s gives 1.
            float strength = Mathf.Min(1, velocity.magnitude / 20);
            hitReaction.DoHitReaction(pCollision.collider, velocity.normalized * strength, pCollision.GetContact(0).point);
        }

        ArmorPiece armorPiece = pCollision.collider.GetComponent<ArmorPiece>();
        if (armorPiece != null)
        {
            // Armor pieces take the player's primary damage instead, and the hit ends there.
            armorPiece.DoHit(networkObject, GameHandler.INSTANCE.playerLiving.PrimaryDamage.GetValueShort());
            return;
        }

        ArmoredPart armoredPart = pCollision.collider.GetComponent<ArmoredPart>();
        if (armoredPart != null && !armoredPart.CanHitPart())
            return;

        DismemberObject dismemberObject = pCollision.collider.GetComponent<DismemberObject>();
        if (dismemberObject)
            dismemberObject.TryDismember();

        ItemInterpreter.HitInfos hitInfos = new ItemInterpreter.HitInfos
        {
            entity = livingBase,
            hitPosition = pCollision.GetContact(0).point,
            damage = 2,
            usedWeapon = this
        };
        EnemyBase enemy = livingBase as EnemyBase;
        // For an instakill enemy the damage sent is at least Health + 1: health 30 with damage 2
        // sends 31.
        bool instakill = enemy != null && enemy.instakillOnMeeleDamage;
        byte physicsMaterialId = GI.impactHandler.GetIndexFromPhysicsMaterial(pCollision.collider.sharedMaterial);
        // Starts the local death animation early when this hit would drop the networked health to
        // zero or is an instakill, and the damage type is valid for the target.
        if (livingBase.predictDestroyAnimation && (livingBase.NetworkLivingInfoRef.networkHealth - hitInfos.damage <= 0 || instakill) && livingBase.IsDoHitValid(DamageType.PLAYER_PRIMARY_KNOCKBACK))
            livingBase.OnPredictDeathLocal();

        float damage = hitInfos.damage;
        livingBase.DoHit(networkObject, instakill ? (short)Mathf.Max(livingBase.Health + 1, damage) : (short)damage, DamageType.PLAYER_PRIMARY_KNOCKBACK, hitInfos.hitPosition, false, physicsMaterialId, 8, 1f, ImpactHandler.IMPACT_TYPE.BLUNT);
        GameHandler.INSTANCE.DoHapticPulse(EquippedHand.handType, 1, 0.07f, 0.01f);
        if (EquippedHand != null && EquippedHand.handType == PlayerHand.HandType.Left)
            BhapticsLibrary.Play("recoilnormal_left", 0, 1f, 1f, 0f, 0f);
        else
            BhapticsLibrary.Play("recoilnormal_right", 0, 1f, 1f, 0f, 0f);
    }

    public override void SetTrailEmission(Color c, float intensity, float weight = 0.8f)
    {
        // Trail visuals live on the bolt, so both trail setters forward to it.
        bolt.SetTrailEmission(c, intensity, weight);
    }

    public override void SetTrailColor(Color c, float weight = 0.8f)
    {
        bolt.SetTrailColor(c, weight);
    }
}
