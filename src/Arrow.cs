/*
 * Arrow flies as a physics body, turning to face its velocity, and on its first solid hit it
 * sticks into whatever it struck and may deal damage. Start caches the Rigidbody and
 * SphereCollider and schedules destruction after 10 seconds. A non-Bullet hit or a player trigger
 * schedules an earlier destruction. FixedUpdate pins a stuck arrow to its recorded local position.
 * Every creature hit has its death event subscribed, and the list lets OnDisable unsubscribe them
 * all; the handler re-enables a collider.
 */
using System.Collections.Generic;
using UnityEngine;

public partial class Arrow : MonoBehaviour {
    public short damage;

    public float knockbackStrength;

    private Rigidbody _rb;
    private bool _stuck;
    private SphereCollider _coll;
    private List<LivingBase> _eventSubscriptions;
    /// <summary>
    /// _orientation is the last flight direction, used to straighten the arrow at impact;
    /// _localStuckPosition is its offset inside the collider it was parented to.
    /// </summary>
    private Vector3 _orientation, _localStuckPosition;
    
    void Start() {
        _eventSubscriptions = new List<LivingBase>();
        _rb = GetComponent<Rigidbody>();
        _coll = GetComponent<SphereCollider>();

        Destroy(gameObject, 10f);
    }

    void FixedUpdate() {
        // The Rigidbody is only cached in Start, so nothing runs before that or on objects without
        // one.
        if (!_rb) return;

        if (!_rb.isKinematic) {
            Vector3 vel = _rb.linearVelocity;
            // Don't apply this rotation change on dead objects
            if (vel.magnitude >= 0.001f && !_stuck) {
                transform.forward = _orientation = vel;
            }
        }

        // Reapplied every physics step so the arrow stays at the same spot on its parent.
        if (_stuck) transform.localPosition = _localStuckPosition;
    }

    void OnTriggerEnter(Collider other) {
        if (!other.gameObject.IsPlayerOrMPPlayerTag()) return;
        if (other.gameObject.IsPlayerTag())
            GameHandler.INSTANCE.playerLiving.DoHit(null, 1, DamageType.TRAP, transform.position);
        Destroy(gameObject, 1.5f);
    }

    private void OnCollisionEnter(Collision collision) {
        if (_rb == null) return;
        if (_stuck) return;

        // Impact strength scales with speed up to 5: a speed of 2.5 gives 0.5, anything at 5 or
        // above gives 1.
        float intensity = Mathf.Min(1f, _rb.linearVelocity.magnitude / 5f);
        GameHandler.INSTANCE.impactHandler.CreateImpactAt(collision.collider.sharedMaterial, collision.GetContact(0).point, 8, false, intensity, ImpactHandler.IMPACT_TYPE.PROJECTILE);

        var other = collision.transform;

        // Restores the direction recorded in flight, since the collision may have turned the body.
        transform.forward = _orientation;

        // A Bullet-tagged hit leaves the arrow free and physical; any other hit sticks it and
        // shortens its life to 2.5 seconds.
        _stuck = !other.CompareTag("Bullet");
        if (_stuck) Destroy(gameObject, 2.5f);
        if (!other.CompareTag("Bullet")) {
            _rb.linearVelocity = Vector3.zero;
            _rb.isKinematic = true;
            _coll.enabled = false;
            // Keeping world position means the arrow does not jump; its local offset under the new
            // parent is then recorded for FixedUpdate.
            transform.SetParent(collision.collider.transform, true);
            _localStuckPosition = transform.localPosition;
        }

        // Anything outside these tags only gets the impact effect and sticking, no damage.
        if (!(other.CompareTag("Enemy") || other.CompareTag("DestroyProp") || other.CompareTag("Bullet") ||
              other.gameObject.IsPlayerTag())) return;

        var enemy = collision.rigidbody.GetComponent<LivingBase>();

        // Falls back to a component that points at the enemy's LivingBase.
        if (enemy == null && collision.rigidbody.GetComponent<EnemyBaseReference>() != null)
            enemy = collision.rigidbody.GetComponent<EnemyBaseReference>().enemy;

        if (!enemy) return;

        // Subscribed before the health and invincibility checks, so even targets that take no
        // damage are tracked for OnDisable.
        enemy.DeathEventNetwork += E_DeathEvent;
        _eventSubscriptions.Add(enemy);

        if (enemy.Health < 0) return;
        if (enemy.IsInvincible) return;

        ArmorPiece ap = collision.collider.GetComponent<ArmorPiece>();
        // An armor piece absorbs the hit, and the enemy itself takes no damage.
        if (ap != null) {
            ap.DoEffectHit(damage, DamageType.TRAP);
            return;
        }

        ArmoredPart armorPart = collision.collider.GetComponent<ArmoredPart>();
        if (armorPart != null && !armorPart.CanHitPart()) return;

        // DestroyProps use DismemberObject now
        DismemberObject dismemberObject = collision.collider.GetComponent<DismemberObject>();
        if (dismemberObject) dismemberObject.TryDismember();

        // With damage 10 and a multiplier of 1.3 the hit deals 13; the critical sound plays only
        // for multipliers above 1.1.
        float dmg = damage;
        DamageMultiplier critScript = collision.collider.GetComponent<DamageMultiplier>();
        if (critScript) {
            dmg *= critScript.multiplier;
            if (critScript.multiplier > 1.1f) AudioManager.INSTANCE.PlaySoundLocal("critical_hit", collision.GetContact(0).point);
        }

        enemy.DoHit(null, (short)Mathf.RoundToInt(dmg), DamageType.TRAP, collision.GetContact(0).point);
    }

    private void OnDisable() {
        // The null check skips enemies already destroyed.
        foreach (LivingBase enemy in _eventSubscriptions) {
            if (enemy != null) enemy.DeathEventNetwork -= E_DeathEvent;
        }
    }

    void E_DeathEvent(LivingBase l) {
        GetComponent<Collider>().enabled = true;
    }
}
