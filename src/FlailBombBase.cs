/*
 * Runs a networked throwable bomb tied to the player's flail. Equipping it while the flail reports
 * BOMB_CLOSED moves it to the headset and locks its joint. Releasing it builds a throw from
 * buffered hand velocity blended toward the gaze direction. Once thrown, Update counts down a
 * fuse, and the fuse is cut short if the bomb strays too far from the flail tip. RpcExplodeBomb
 * then freezes the body, scatters the flail's blade parts and, on the state authority, damages
 * living entities nearby. After a stay window, which shrinks when the flail tip comes close,
 * RpcDisableBomb clears the exploded state and the bomb is unequipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;

public class FlailBombBase : WeaponBase
{
    [Header("Bomb Config")]
    public ParticleSystem particles;

    public ParticleSystem afterExplosionParticles;
    public ParticleSystem explosionParticles;
    public Light bombLight;
    public VelocityEstimator velocityEstimator;
    public AudioSource audioFlyingSource;
    public float aimAssistFactor = 0.5f;
    public float throwStrength = 2f;

    // How old the velocity can be in frames that is taken for throwing
    public int velocityHistoryDelay = 2;

    /// <summary>
    /// Hand estimators of the local player, assigned in Spawned and sampled every frame into the
    /// two history queues.
    /// </summary>
    [NonSerialized] public VelocityEstimator velocityEstimatorLeft;
    [NonSerialized] public VelocityEstimator velocityEstimatorRight;

    public bool IsExploded { get; private set; }
    public float timeTillExplode = 5f;
    public float explosionRadius = 3f;
    /// <summary>
    /// Seconds an exploded bomb stays apart before reassembling, counted from _lastExplodeTime.
    /// </summary>
    public float timeToStayExplodedWhenAway = 10f;
    public float distanceToPickupExplodedPartsQuickly = 2f;
    public Transform[] partPositions;
    /// <summary>
    /// Once the bomb is farther than this from the flail tip, the fuse is zeroed so it detonates
    /// that same frame.
    /// </summary>
    public float maxDistanceTillExplode = 15f;
    private SphereCollider _collider;

    private FlailBase _flailBase;

    /// <summary>
    /// Fuse countdown in seconds. It is positive only between a successful throw and the explosion,
    /// and EquipWeapon and UnequipWeapon also use it as a "thrown" flag.
    /// </summary>
    private float _bombTimer;
    private float _lastExplodeTime;
    /// <summary>
    /// Each queue holds at most velocityHistoryDelay samples with the oldest at the front, so Peek
    /// in OnThrow reads a slightly older velocity than the current one.
    /// </summary>
    private Queue<Vector3> _velocityHistoryLeft, _velocityHistoryRight;

    /// <summary>
    /// The queues are created here so Update and SpoofVelocityHistoryForMockController can use them
    /// before Spawned runs.
    /// </summary>
    public FlailBombBase()
    {
        _velocityHistoryLeft = new Queue<Vector3>();
        _velocityHistoryRight = new Queue<Vector3>();
    }

    public override void Spawned()
    {
        base.Spawned();
        velocityEstimatorLeft = GI.playerController.leftHand.velocityEstimator;
        velocityEstimatorRight = GI.playerController.rightHand.velocityEstimator;
        particles.Stop();
        _collider = GetComponent<SphereCollider>();

        if (!HasStateAuthority)
        {
            audioFlyingSource.Stop();
        }

        // The flail lookup waits one second. Until then _flailBase stays null and Update returns
        // early.
        RunInSeconds(1f, () =>
        {
            _flailBase = GI.GetPlayerById(networkObject.StateAuthority).playerController
                .networkedPlayerInventory.currentPrimaryWeapon as FlailBase;
        });
    }

    public override void UpdateWeaponColors(Color region0, Color region1, Color region2, Color region3, Color region4,
        Color region5, Color region6, bool history = true)
    {
    }

    public override void SetTrailEmission(Color c, float intensity, float weight = 0.8f)
    {
    }

    public override void SetTrailColor(Color c, float weight = 0.8f)
    {
        // Each call moves the light and all three particle start colours weight of the way toward
        // c, so with weight 0.8 repeated calls converge on c.
        bombLight.color = Color.Lerp(bombLight.color, c, weight);
        var m = particles.main;
        m.startColor = Color.Lerp(m.startColor.color, c, weight);
        var m2 = afterExplosionParticles.main;
        m2.startColor = Color.Lerp(m2.startColor.color, c, weight);
        var m3 = explosionParticles.main;
        m3.startColor = Color.Lerp(m3.startColor.color, c, weight);
    }
    
    public override void EquipWeapon(PlayerHand hand)
    {
        // Peers without state authority only mirror the visuals, and all bomb logic stays on the
        // owner.
        if (!HasStateAuthority)
        {
            particles.Play();
            afterExplosionParticles.Stop();
            bombLight.enabled = true;
            bombLight.intensity = 0.25f;
            return;
        }

        if (!hand.IsHandEmpty(!Util.UsesGripAsEquip()) || GameHandler.INSTANCE.IsInMenu()) return;

        // Pressing equip again while the fuse runs detonates the bomb early.
        if (_bombTimer > 0)
        {
            RpcExplodeBomb();
            return;
        }

        // A new bomb starts only from BOMB_CLOSED, and setting BOMB_CREATION passes the build step
        // to the flail.
        if (_flailBase.networkedBombState != FlailBase.BOMB_STATE.BOMB_CLOSED) return;
        if (IsExploded) return;
        transform.position = GI.playerHeadset.transform.position;
        _flailBase.networkedBombState = FlailBase.BOMB_STATE.BOMB_CREATION;
        // The joint is locked so the bomb follows the hand, and the collider is turned off so it
        // doesn't hit the player while held.
        ActivateJointLock(true);
        _collider.enabled = false;
        particles.Play();
        afterExplosionParticles.Stop();
        bombLight.enabled = true;
        bombLight.intensity = 0.25f;
        audioFlyingSource.volume = 0;
        base.EquipWeapon(hand);
        velocityEstimator.ResetValues();
    }

    public override void UnequipWeapon()
    {
        // Once thrown or exploded, release does nothing, and the explosion cycle later unequips
        // the bomb itself.
        if (!HasStateAuthority || IsExploded || _bombTimer > 0) return;
        // If OnThrow rejects the throw (paused, too slow or wrong flail state), a normal unequip
        // follows. A successful throw instead clears _equippedHand inside OnThrow.
        if (_equippedHand && !OnThrow(EquippedHand))
        {
            base.UnequipWeapon();
        }
    }

    [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
    public void RpcDisableBomb()
    {
        IsExploded = false;
        particles.Stop();
        if (HasStateAuthority)
        {
            // This undoes the FreezeAll set in RpcExplodeBomb.
            rigidb.constraints = RigidbodyConstraints.None;
            GI.InvokeModdingEvent(GI.e_onBombReassemble, new object[] { this });
        }

        _flailBase.DestroyBombShape();
        afterExplosionParticles.Stop();
        bombLight.enabled = false;
    }

    private void Update()
    {
        if (!GI.playerLiving || GI.playerLiving.isDead || !_flailBase || !HasStateAuthority) return;

        if (IsExploded)
        {
            // value is the number of seconds left before reassembly. For example, exploded at
            // t=100 with a stay of 10 gives value 7 at t=103.
            var value = _lastExplodeTime + timeToStayExplodedWhenAway - Time.time;
            var expandExplodeDuration = 1.25f;
            if (value > expandExplodeDuration && (Vector3.Distance(transform.position,
                    _flailBase.tipVelocity.transform.position) < distanceToPickupExplodedPartsQuickly))
            {
                // Bringing the tip close rewrites the start so exactly 1.25 s remain. At t=103 it
                // becomes 103-10+1.25=94.25, which gives value ≈1.25.
                _lastExplodeTime = Time.time - timeToStayExplodedWhenAway + expandExplodeDuration;
            }

            if (value < 0)
            {
                RpcDisableBomb();
                // Calls the base unequip two ticks later, which skips the override's throw
                // attempt.
                RunInTicks(2, base.UnequipWeapon);
            }

            if (value < expandExplodeDuration)
            {
                // The pulse strength grows as the window closes. For example, value 0.5 gives
                // (1-0.5)*0.5=0.25.
                GI.DoHapticPulse(_flailBase.EquippedHand.handType, (1 - value) * 0.5f, 0.01f, 0.01f);
            }

            return;
        }

        // Keeps the latest velocityHistoryDelay samples per hand. With 2, the queue holds the
        // previous and current frames and Peek returns the previous one.
        if (_velocityHistoryLeft != null && velocityEstimatorLeft)
        {
            _velocityHistoryLeft.Enqueue(velocityEstimatorLeft.GetVelocityEstimate());
            if (_velocityHistoryLeft.Count > velocityHistoryDelay) _velocityHistoryLeft.Dequeue();
        }

        if (_velocityHistoryRight != null && velocityEstimatorRight)
        {
            _velocityHistoryRight.Enqueue(velocityEstimatorRight.GetVelocityEstimate());
            if (_velocityHistoryRight.Count > velocityHistoryDelay) _velocityHistoryRight.Dequeue();
        }

        // A missing connected body means the bomb is flying free, so the whoosh follows its speed.
        if (configurableJoint.connectedBody == null)
        {
            var estimatedVelocity = velocityEstimator.GetVelocityEstimate();

            if (estimatedVelocity.magnitude > 0.5f)
            {
                if (!audioFlyingSource.isPlaying)
                {
                    audioFlyingSource.Play();
                }

                // InverseLerp clamps the value. A speed of 10.25 gives volume 0.5 and pitch 1.0,
                // and 20 or more gives volume 1 and pitch 1.4.
                var est = Mathf.InverseLerp(0.5f, 20.0f, estimatedVelocity.magnitude);
                audioFlyingSource.volume = est;
                audioFlyingSource.pitch = Mathf.Lerp(0.6f, 1.4f, est);
            }
            else
            {
                audioFlyingSource.volume = 0;
            }
        }

        if (_bombTimer > 0)
        {
            if (Vector3.Distance(transform.position, _flailBase.tipVelocity.transform.position) >
                maxDistanceTillExplode)
            {
                _bombTimer = 0f;
            }

            // After the distance check sets the fuse to 0, this subtraction makes it negative, so
            // the bomb explodes in the same frame.
            _bombTimer -= Time.deltaTime;
            if (_bombTimer <= 0)
            {
                RpcExplodeBomb();
            }
        }
    }

    private void OnCollisionEnter(Collision other)
    {
        if (rigidb == null || GI.playerLiving.isDead) return;
        if (!HasStateAuthority) return;
        GI.InvokeModdingEvent(GI.e_onRangedWeaponCollide, new object[] { this, other });
    }

    public bool OnThrow(PlayerHand hand)
    {
        // The joint is unlocked before any check, so it stays free even when the throw is
        // rejected.
        ActivateJointLock(false);

        var isRightHand = hand.handType == PlayerHand.HandType.Right;

        if (Time.timeScale == 0)
        {
            return false;
        }

        if (isRightHand && _velocityHistoryRight.Count <= 0)
        {
            return false;
        }

        if (!isRightHand && _velocityHistoryLeft.Count <= 0)
        {
            return false;
        }

        var headset = GameHandler.INSTANCE.playerHeadset.transform.forward;
        // Direction comes from the oldest buffered sample, while speed comes from the current
        // estimate.
        var velocityDirection = isRightHand
            ? _velocityHistoryRight.Peek().normalized
            : _velocityHistoryLeft.Peek().normalized;

        var averageVelocity = isRightHand
            ? velocityEstimatorRight.GetVelocityEstimate()
            : velocityEstimatorLeft.GetVelocityEstimate();

        var throwStrengthValue = averageVelocity.magnitude;
        // Lerping two unit vectors by 0.5 gives their midpoint, which is shorter than 1 when they
        // differ (about 0.707 when perpendicular) and so lowers the throw speed.
        var calc = Vector3.Lerp(velocityDirection, headset, aimAssistFactor);
        // Hand speed under 2 or a flail not in BOMB_CREATED dissolves the bomb instead of throwing
        // it.
        if (averageVelocity.magnitude < 2f || _flailBase.networkedBombState != FlailBase.BOMB_STATE.BOMB_CREATED)
        {
            RpcDisableBomb();
            return false;
        }

        _collider.enabled = true;
        // Speed is the blended length times hand speed times throwStrength. A 5 m/s flick aligned
        // with the gaze at strength 2 gives 10, which is then tilted about the bomb's right axis.
        rigidb.linearVelocity = calc * (throwStrengthValue * throwStrength);
        rigidb.linearVelocity =
            Quaternion.AngleAxis(Settings.THROWING_KNIFE_ANGLE, transform.right) * rigidb.linearVelocity;
        // Starting the fuse and detaching the joint hands the bomb over to the flight and fuse
        // branches of Update.
        _bombTimer = timeTillExplode;
        configurableJoint.connectedBody = null;

        _equippedHand = null;

        GI.InvokeModdingEvent(GI.e_onBombThrown, new object[] { this });
        return true;
    }

    [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
    public void RpcExplodeBomb()
    {
        // Zeroing the fuse stops the countdown and stops EquipWeapon from triggering a second
        // detonation.
        _bombTimer = 0;
        _collider.enabled = false;
        particles.Stop();
        IsExploded = true;
        // block sledgehammer hits + movement from exploded bomb pieces

        
        if (HasStateAuthority)
        {
            rigidb.constraints = RigidbodyConstraints.FreezeAll;
        }

        explosionParticles.Emit(180);

        AudioManager.INSTANCE.PlaySoundLocal("flail_bomb_explosion", transform.position);


        // make flail blades disconnect
        foreach (var blade in _flailBase.bombBladeParts)
        {
            blade.SetExplodedBombSettings();
        }

        GI.InvokeModdingEvent(GI.e_onBombExploded, new object[] { this });

        // Particles and light are moved to the mean position of the scattered blades.
        Vector3 average = _flailBase.bombBladeParts.Aggregate(Vector3.zero,
            (current, blade) => current + blade.transform.position) / _flailBase.bombBladeParts.Length;

        afterExplosionParticles.transform.position = average;
        afterExplosionParticles.Play();
        bombLight.transform.position = average;

        // explosion force
        if (HasStateAuthority)
        {
            // Only the owner applies force and damage, so each hit is sent once.
            foreach (var living in GI.GetLivingInRadius(explosionRadius, transform.position, true))
            {
                // Players, invalid objects and entities with negative health are skipped.
                if (living && living.networkObject && living.IsValid() && living.Health >= 0 &&
                    !Util.IsPlayerOrMPPlayerTag(living.gameObject))
                {
                    if (living.rigidb)
                        living.rigidb.AddExplosionForce(10f, transform.position, explosionRadius, 0.5f,
                            ForceMode.VelocityChange);
                    var baseInt = living.GetComponent<BaseInteract>();
                    // Items held in an inventory are pushed by the blast but take no damage.
                    if (!baseInt || !baseInt.IsInInventory)
                    {
                        var hitInfos = new ItemInterpreter.HitInfos()
                        {
                            entity = living,
                            hitPosition = living.GetCenterInWorld(),
                            damage = GI.playerLiving.SecondaryDamage.GetValueFloat(),
                            usedWeapon = this,
                            isCritical = false
                        };

                        // When Util.IsValid accepts the crit chance value, damage is multiplied by
                        // CritDamage and marked critical.
                        if (Util.IsValid(GI.playerLiving.SecondaryCritChance.GetValueFloat()))
                        {
                            hitInfos.damage *= GI.playerLiving.CritDamage.GetValueFloat();
                            hitInfos.isCritical = true;
                        }

                        // The three hooks run in order, and each one receives the damage returned
                        // by the previous one.
                        hitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onSecondaryHitEntity, hitInfos.damage,
                            f => hitInfos.damage = f, hitInfos);
                        hitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onWeaponHitEntity, hitInfos.damage,
                            f => hitInfos.damage = f, hitInfos);
                        hitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onRangedHitEntity, hitInfos.damage,
                            f => hitInfos.damage = f, hitInfos);

                        var unmodifiedDamaged = hitInfos.damage;

                        // Plays the death locally ahead of time when this hit would drop networked
                        // health to zero or below.
                        if (living.predictDestroyAnimation &&
                            living.NetworkLivingInfoRef.networkHealth - hitInfos.damage <= 0 &&
                            living.IsDoHitValid(DamageType.PLAYER_SECONDARY_KNOCKBACK))
                        {
                            living.OnPredictDeathLocal();
                        }

                        // The cast to short drops any fractional damage.
                        living.DoHit(
                            networkObject,
                            (short)unmodifiedDamaged,
                            DamageType.PLAYER_SECONDARY_KNOCKBACK,
                            transform.position,
                            hitInfos.isCritical
                        );
                    }
                }
            }
        }

        // Starts the stay window that Update measures.
        _lastExplodeTime = Time.time;
    }

    /// <summary>
    /// Fills both queues with the given velocity so OnThrow has samples without real hand motion.
    /// </summary>
    public void SpoofVelocityHistoryForMockController(Vector3 pVelocity)
    {
        _velocityHistoryRight.Clear();
        for (var x = 0; x < velocityHistoryDelay; x++)
        {
            _velocityHistoryRight.Enqueue(pVelocity);
        }

        _velocityHistoryLeft.Clear();
        for (var x = 0; x < velocityHistoryDelay; x++)
        {
            _velocityHistoryLeft.Enqueue(pVelocity);
        }
    }

    private void ActivateJointLock(bool activate)
    {
        var motion = activate ? ConfigurableJointMotion.Locked : ConfigurableJointMotion.Free;

        // Only xMotion is compared, because all six axes are always set together.
        if (configurableJoint && configurableJoint.xMotion != motion)
        {
            configurableJoint.xMotion = motion;
            configurableJoint.yMotion = motion;
            configurableJoint.zMotion = motion;
            configurableJoint.angularXMotion = motion;
            configurableJoint.angularYMotion = motion;
            configurableJoint.angularZMotion = motion;
        }
    }
}
