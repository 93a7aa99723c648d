/*
 * A ranged enemy that, once it sees its target, runs a repeating attack cycle on the state
 * authority. Each cycle triggers the attack animation, waits attackDelay, fires a spread of
 * projectiles toward a point below the target's head, and waits waitAfterAttack before another
 * cycle may start. The _doesRoutine flag ties OnSeeTarget and AttackRoutine together so only one
 * cycle runs at a time. The magic disk visual is hidden when the ghost dies.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class AIGhost : AI {
    [Header("Shoot Settings")]
    public GameObject projectile;
    public Transform projectileParent;
    [Sound]
    public string shootSound;
    public int amountOfProjectiles = 2;
    public bool ignoreYOffset = false;
    [Header("Charging up")]
    public ParticleSystem chargeParticles;
    public GameObject magicDiskVisual;

    [Header("Configuration")]
    public float attackDelay;
    public float waitAfterAttack = 1.5f;
    public float projectileSpeed;
    /// <summary>
    /// Set in OnSeeTarget and cleared only at the end of AttackRoutine; while it is true, further
    /// sightings start no new coroutine.
    /// </summary>
    private bool _doesRoutine;

    public override void Spawned() {
        base.Spawned();
        GetComponent<LivingBase>().DeathEventNetwork += AIGhost_DeathEventNetwork;
    }

    private void AIGhost_DeathEventNetwork(LivingBase l) {
        if (magicDiskVisual != null) {
            magicDiskVisual.gameObject.SetActive(false);
        }
    }

    public override void OnLooseTarget() {
    }
    public override void OnSeeTarget() {
        if (!HasStateAuthority) {
            return;
        }
        if (!_doesRoutine) {
            StartCoroutine(AttackRoutine());
            _doesRoutine = true;
        }
    }
    public override void Update() {
        base.Update();

        if (!HasStateAuthority) {
            return;
        }

        if (networkedHasSeenTarget) {
            transform.rotation = SmoothLookY(networkedCustomTarget.transform.position - transform.position, 8f);
        }
    }

    /// <summary>
    /// Plays the charge sound at the body centre and runs the particle coroutine, which keeps the
    /// particles on for attackDelay, the same wind-up AttackRoutine waits before firing.
    /// </summary>
    void AnimationPlayChargeSound() {
        AudioManager.INSTANCE.PlaySoundLocal(enemyBase.livingSoundId + "_charge", enemyBase.GetCenterInWorld());
        StartCoroutine(Co_PlayChargeParticles());
    }

    IEnumerator Co_PlayChargeParticles() {
        if (chargeParticles) {
            chargeParticles.Play();
        }
        yield return new WaitForSeconds(attackDelay);
        if (chargeParticles) {
            chargeParticles.Stop();
        }

    }

    private IEnumerator AttackRoutine() {
        networkAnimator.SetTrigger("attack");
        yield return new WaitForSeconds(attackDelay);

        var colls = new List<Collider>();
        colls.AddRange(transform.GetComponentsInChildren<Collider>());

        // Aims half a unit below the target's head, measured from the projectile spawn point; with
        // ignoreYOffset the vertical part is removed after normalising.
        var dir = ((GetCustomTargetHead().transform.position + Vector3.down * 0.5f) - projectileParent.position).normalized;

        if (ignoreYOffset) {
            dir.y = 0;
        }

        // Checked after the wind-up, so a ghost killed during attackDelay fires nothing;
        // _doesRoutine then stays true and no further cycle starts.
        if (enemyBase.Health <= 0) {
            yield break;
        }
        GameHandler.INSTANCE.FireMultiProjectile(amountOfProjectiles, 10, networkObject, dir, projectile, projectileParent.position, colls.ToArray(), projectileSpeed, shootSound);
        
        yield return new WaitForSeconds(waitAfterAttack);
        // Cleared only after the post-attack wait, so the next OnSeeTarget call can begin another
        // cycle.
        _doesRoutine = false;
    }

}
