/*
 * A networked projectile that dies after travelling distanceTillDestroy and treats hits
 * differently on the state authority and on other peers. The authority routes triggers and
 * collisions through OnCollisionOrTriggerAuthority. A non-authority peer damages the local player
 * on touching a player-tagged trigger and asks the authority to destroy the bullet.
 * TryInvertVelocity sends RpcInvertBullet to every peer, which re-enables collisions with Origin
 * and starts InvertHandler to steer the bullet back into it. OnDeathNetwork detaches a single
 * effect child and silences the rest.
 */
using System.Collections;
using Fusion;
using UnityEngine;

public class BulletBase : LivingBase {
    // Gameplay Effects
    public bool invertVelocityOnHit = true;

    [Header("Bullet Specific")]
    public float distanceTillDestroy;
    public bool destroyOnCollide = false;
    public Light connectedLight;
    public bool rotateTowardsVelocity = false;
    public bool ignoreTriggerInteractions = false;
    public DamageType damageType = DamageType.ENEMY_BULLET;

    [System.NonSerialized] public float maxSpeed;
    [System.NonSerialized] public float damageMultiplier = 1f;

    [Networked]
    public NetworkObject Origin { get; set; }

    /// <summary>
    /// Set on every peer by RpcInvertBullet; afterwards enemy hits count and TryInvertVelocity does
    /// nothing.
    /// </summary>
    protected bool wasInverted;

    private ParticleSystem.EmissionModule _emissionModule;
    private float _distanceTraveled;

    private ParticleSystem _particleSystem;

    public override void Spawned() {
        base.Spawned();

        _particleSystem = GetComponentInChildren<ParticleSystem>();
        // The emission module is cached so OnDeathNetwork can stop emission.
        if (_particleSystem)
            _emissionModule = _particleSystem.emission;
    }

    //Bullet is destroyed after certain distance
    public override void Update() {
        base.Update();
        if (GI.playerHeadset == null) {
            return;
        }

        // Only update destruction if authority.
        if (!HasStateAuthority) {
            return;
        }

        // Checked before this frame's distance is added, so death comes on the frame after the
        // total first exceeds the limit.
        if (_distanceTraveled > distanceTillDestroy)
            OnDeath();

        _distanceTraveled += rigidb.linearVelocity.magnitude * GameHandler.DELTA_TIME;
        if (rotateTowardsVelocity) {
            // Below 0.05 the facing is left unchanged.
            if (rigidb.linearVelocity.magnitude >= 0.05) {
                transform.forward = rigidb.linearVelocity.normalized;
            }
        }
    }

    [Rpc(RpcSources.All, RpcTargets.All, Channel = RpcChannel.Reliable)]
    protected virtual void RpcInvertBullet() {
        // Passing false re-enables collisions between the bullet and Origin's colliders so the
        // returning bullet can reach it.
        foreach (Collider col in Origin.GetComponentsInChildren<Collider>()) {
            Physics.IgnoreCollision(col, GetComponent<Collider>(), false);
        }

        GetComponent<ADVRNetworkRigidbody>().StopAllSyncing();

        wasInverted = true;
        _distanceTraveled = 0;
        // No gravity and non-kinematic, so InvertHandler's MovePosition and velocity reset take
        // effect.
        rigidb.useGravity = false;
        rigidb.isKinematic = false;

        if (!HasStateAuthority) {
            GetComponent<Collider>().enabled = false;
        }

        StartCoroutine(InvertHandler());
    }

    [Rpc(RpcSources.All, RpcTargets.StateAuthority, Channel = RpcChannel.Reliable)]
    protected void RpcDestroyBullet() {
        OnDeath();
    }

    private void OnTriggerEnter(Collider other) {
        // Non-authority peers only react to triggers with a rigidbody whose GameObject has a
        // player tag.
        if (!HasStateAuthority) {
            if (other.attachedRigidbody == null) {
                return;
            }

            if (Util.IsPlayerTag(other.attachedRigidbody.gameObject)) {
                // Only do damage if we are not on SA.
                GameHandler.INSTANCE.playerLiving.DoHit(Origin, 1, damageType, transform.position);
                // Always destroy client side bullets we collide with.
                RpcDestroyBullet();
            }
            return;
        }

        // Proceed With SA and/or none client side.

        if (ignoreTriggerInteractions) return;

        // Objects tagged IgnoreBullets or Door and damage areas marked bulletsImmune let the
        // bullet pass.
        if (other.CompareTag("IgnoreBullets") || other.CompareTag("Door")) return;

        // Exception on bullets immune.
        var d = other.GetComponent<DamageArea>();
        if (d != null && d.bulletsImmune) return;

        // attachedRigidbody is null for colliders without a rigidbody, and the authority handler
        // then destroys the bullet.
        OnCollisionOrTriggerAuthority(other.attachedRigidbody);
    }

    private void OnCollisionEnter(Collision collision) {
        // We saw first collision proxy (Keep this global for behaviour extendability)
        if (HasStateAuthority) {
            OnCollisionOrTriggerAuthority(collision.rigidbody);
            return;
        }

        // Client but not SA
        if (!HasStateAuthority && wasInverted) {
            OnCollisionOrTriggerProxyOnceInverted(collision.rigidbody);
        }
    }

    public virtual void OnCollisionOrTriggerProxyOnceInverted(Rigidbody r) {
        if (r == null) {
            RpcDestroyBullet();
            return;
        }

        if (r.CompareTag("Enemy")) {
            // Get EnemyBase, if not successful from Rigidbody, try finding from reference script.
            var e = r.GetComponent<EnemyBase>();
            if (e == null) {
                var eRef = r.GetComponent<EnemyBaseReference>();
                if (eRef != null) {
                    e = eRef.enemy;
                }
            }

            if (e) {
                // Damage is the ranged damage with pickup modifiers times damageMultiplier, cut to
                // short: 8 × 1.5 = 12.
                e.DoHit(Origin, (short)(GI.playerLiving.GetRangedDamageWithPickupModifiers() * damageMultiplier), damageType, transform.position);
            }

            // This one we gain damage from so destroy server side, clients will be destroyed via hook in EnemyBase so no need to be Rpc'd
            if (wasInverted) {
                RpcDestroyBullet();
            }
        }
        else if (r.CompareTag("DestroyProp")) {
            r.GetComponent<LivingBase>().DoHit(Origin, 10);
        }
    }

    /// <summary>
    /// Checked in order: no rigidbody dies; an enemy hit after inversion is damaged and the bullet
    /// dies; props take 10; the local player takes 1; multiplayer player tags return before
    /// destroyOnCollide.
    /// </summary>
    public virtual void OnCollisionOrTriggerAuthority(Rigidbody r) {
        if (r == null) {
            OnDeath();
            return;
        }

        if (r.CompareTag("Enemy") && wasInverted) {
            // Get EnemyBase, if not successful from Rigidbody, try finding from reference script.
            var e = r.GetComponent<EnemyBase>();
            if (e == null) {
                var eRef = r.GetComponent<EnemyBaseReference>();
                if (eRef != null) {
                    e = eRef.enemy;
                }
            }

            if (e) {
                e.DoHit(Origin, (short)(GI.playerLiving.GetRangedDamageWithPickupModifiers() * damageMultiplier), damageType, transform.position);
            }

            // Only destroy on authority
            if (wasInverted)
                OnDeath();
        }
        else if (r.CompareTag("DestroyProp")) {
            r.GetComponent<LivingBase>().DoHit(Origin, 10);
        }
        else if (Util.IsPlayerTag(r.gameObject)) {
            GameHandler.INSTANCE.playerLiving.DoHit(Origin, 1, damageType, transform.position);
        }
        else if (Util.IsMPPlayerTag(r.gameObject)) {
            return;
        }

        // A ThrowingKnifeBase always destroys the bullet; otherwise anything not tagged
        // PlayerWeapon or BossActivator does.
        if (destroyOnCollide) {
            if (r.GetComponent<ThrowingKnifeBase>() != null) {
                OnDeath();
            }

            if (!r.CompareTag("PlayerWeapon") && !r.CompareTag("BossActivator")) {
                OnDeath();
            }
        }
    }

    /// <summary>
    /// Inverts at most once and only while Origin is known.
    /// </summary>
    public void TryInvertVelocity() {
        if (!wasInverted && Origin != null) {
            RpcInvertBullet();
        }
    }

    private IEnumerator InvertHandler() {
        var target = Origin.GetComponent<LivingBase>();

        // Moves 12.5 units per second toward Origin's centre until within 0.3 or the target is
        // gone; from 5 units away that takes about 0.4 seconds.
        while (target && Vector3.Distance(target.GetCenterInWorld(), transform.position) > 0.3f) {
            var dir = -(transform.position - target.GetCenterInWorld()).normalized * 12.5f;
            if (!rigidb.isKinematic) {
                rigidb.linearVelocity = Vector3.zero;
            }

            rigidb.MovePosition(transform.position + dir * GameHandler.DELTA_TIME);
            yield return null;
        }

        // Target client side hit inside network sphere, hackish but eh
        if (target && target.HasStateAuthority) {
            target.DoHit(Origin, (short)(GI.playerLiving.GetRangedDamageWithPickupModifiers() * damageMultiplier), damageType, Vector3.zero);
        }

        if (HasStateAuthority) {
            OnDeath();
        }
    }

    protected override void OnDeathNetwork() {
        // Separate VFX entirely so they can play longer if we want.
        if (transform.childCount == 1) {
            Destroy(transform.GetChild(0).gameObject, 5);
            transform.DetachChildren();
        }
        else if (transform.childCount != 0) {
            ADVRLogger.LogError("Could not detach children of bullet " + gameObject.name +
                                       " because it has more than one child! Currently unsupported!");
        }

        base.OnDeathNetwork();

        if (connectedLight)
            connectedLight.enabled = false;

        // Plays the sound named livingSoundId plus "_splat" at the bullet's position.
        AudioManager.INSTANCE.PlaySoundLocal(livingSoundId + "_splat", transform.position);

        if (rigidb)
            rigidb.constraints = RigidbodyConstraints.FreezeAll;

        if (_particleSystem)
            _emissionModule.enabled = false;

        foreach (var r in meshRenderers) {
            r.enabled = false;
        }

        var src = GetComponent<AudioSource>();
        if (src) {
            src.Stop();
        }
    }
}
