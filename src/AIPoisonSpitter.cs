using Fusion;
using UnityEngine;

/// <summary>
/// Stays hidden until a player comes within 4.5 units, then pops up and attacks on a timer.
/// </summary>
public class AIPoisonSpitter : AI
{
    #region Inspector Variables

    public ParticleSystem spitParticles;

    public float timeBetweenAttacks = 4;

    #endregion

    #region Private Variables

    private float _shotTime;

    private bool _isDown = true;

    #endregion

    #region Internal Functions

    public override void Spawned()
    {
        base.Spawned();

        enemyBase.DeathEventNetwork += EnemyBase_DeathEvent;

        // The spitter starts hidden, which matches _isDown starting true.
        networkAnimator.SetTrigger("go_down");
    }

    #endregion

    #region Private Functions

    private void EnemyBase_DeathEvent(LivingBase l)
    {
        // The particles are unparented so they can keep drifting and despawn on their own after
        // the spitter dies.
        spitParticles.transform.parent = null;
        spitParticles.Stop();
        spitParticles.GetComponent<ParticleDamage>().DespawnAfter(5);
    }

    #endregion

    #region Animation Functions

    // Plays effects with the animators
    public void EnableParticles(int enable)
    {
        if (enable == 1)
        {
            spitParticles.Play();
            AudioManager.INSTANCE.PlaySoundLocal("poison_spitter_spit", transform.position);
        }
        else
        {
            spitParticles.Stop();
        }
    }

    #endregion

    #region AI Functions

    public override void OnSeeTarget()
    {
        if (_isDown)
        {
            // If activated, go up
            if (GI.GetClosestPlayerDistanceFrom(transform.position) < 4.5f)
            {
                _isDown = false;

                networkAnimator.SetTrigger("attack");
                
                AudioManager.INSTANCE.PlaySoundNetwork("poison_spitter_pop_up", transform.position);
                var exclamation = GameHandler.INSTANCE.QueueInstantiate(GameHandler.INSTANCE.exclamationMark, transform.position + exclamationOffset, Quaternion.identity);
                exclamation.GetComponent<HitSplash>().SetHitSplash("!", DamageType.BASE_DEFAULT, false);
                // Sets the timer on pop-up, so the next attack waits a full timeBetweenAttacks
                // after the first.
                _shotTime = Time.time;
            }
        }
        else
        {
            // If it already up, just shoot normal attack, we reuse the same trigger because it still uses the exact same logic but with a different animation. Much more simple in this case, but not always good.
            if (Time.time - _shotTime > timeBetweenAttacks && HasStateAuthority)
            {
                _shotTime = Time.time;
                networkAnimator.SetTrigger("attack");
            }
        }
    }

    public override void OnLooseTarget()
    {
    }

    #endregion
}
