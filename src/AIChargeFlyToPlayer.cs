/*
 * Makes an enemy stop, charge up and then launch itself at its target's head. Seeing the target
 * starts one charge cycle at a time and plays the charge sound once per cycle. The cycle flags
 * reset 1.5 seconds after launch, so a later sighting can start another cycle. Update turns the
 * body toward the target on the state authority, and the death handlers zero touch damage.
 */
using Fusion;
using System;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;

public class AIChargeFlyToPlayer : AI
{
    [UnityEngine.HeaderAttribute("Configuration")]
    public float chargeSpeed = 3f;
    public float timeToChargeUp;
    [Networked]
    private byte networkedPlayingParticles { get; set; }
    public ParticleSystem[] chargeParticles;
    public FORWARD_MODE forwardMode;
    public string chargeSound;
    public string letgoSound;
    bool _playedSound = false;
    bool _chargingUp = false;
    LivingBase _lb;

    /// <summary>
    /// Plays every charge particle, then stops them 0.2 seconds before the charge-up time ends;
    /// with timeToChargeUp 1.5 the delay is 1300 ms. The null check covers particles destroyed
    /// during the wait.
    /// </summary>
    private async void PlayAndStopChargeParticles()
    {
        foreach (ParticleSystem particle in chargeParticles)
            particle.Play();
        await Task.Delay((int)(1000 * (timeToChargeUp - 0.2f)));
        foreach (ParticleSystem particle in chargeParticles)
            if (particle != null)
                particle.Stop();
    }

    public override void Spawned()
    {
        base.Spawned();
        _lb = GetComponent<LivingBase>();
        _lb.DeathEventNetwork += _lb_DeathEventNetwork;
        _lb.DeathEventPredicted += _lb_DeathEventPredicted;
    }

    private void _lb_DeathEventPredicted(LivingBase l)
    {
        ((EnemyBase)l).touchDamage = 0;
    }

    private void _lb_DeathEventNetwork(LivingBase l)
    {
        ((EnemyBase)l).touchDamage = 0;
        foreach (ParticleSystem particle in chargeParticles)
            particle.Stop();
    }
    public enum FORWARD_MODE
    {
        FORWARD_AXIS,
        DIR_TO_PLAYER
    }

    public override void OnLooseTarget()
    {
        rigidb.linearVelocity = Vector3.zero;
    }

    public override void OnSeeTarget()
    {
        if (!_chargingUp)
        {
            _chargingUp = true;
            StartCoroutine(ChargeRoutine());
        }
        if (!_playedSound)
        {
            AudioManager.INSTANCE.PlaySoundNetwork(chargeSound, transform.position);
            _playedSound = true;
        }
    }

    IEnumerator ChargeRoutine()
    {
        // No charge starts while the hit cooldown timer is still running.
        while (_lb.hitCooldownTimerPrimary > 0)
            yield return null;

        rigidb.linearVelocity = Vector3.zero;
        rigidb.angularVelocity = Vector3.zero;
        networkedPlayingParticles++;
        yield return new WaitForSeconds(timeToChargeUp);
        // Damping is cleared before the death check, so the launch velocity below is not slowed by
        // drag.
        rigidb.linearDamping = rigidb.angularDamping = 0;
        // On death the routine ends here without resetting the flags, so OnSeeTarget starts no
        // further charge.
        if (enemyBase.isDead)
            yield break;
        AudioManager.INSTANCE.PlaySoundNetwork(letgoSound, transform.position);
        rigidb.linearVelocity = (GetCustomTargetHead().position - transform.position).normalized * chargeSpeed;
        yield return new WaitForSeconds(1.5f);
        _chargingUp = false;
        _playedSound = false;
        yield return new WaitForSeconds(0.25f);
        yield break;
    }

    public override void Update()
    {
        base.Update();
        if (networkedHasSeenTarget && !IsStunned() && HasStateAuthority)
        {
            transform.rotation = SmoothLookXYZ((GetCustomTargetHead().position - transform.position), Vector3.up, 8);
        }
    }
}
