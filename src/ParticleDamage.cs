using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Particles that hurt what they touch (poison spit, companion breath). The local player is hurt on
/// every peer that sees it hit; creatures only by the state authority. A target is hit at most once
/// per timeBetweenHits, however many particles strike it.
/// </summary>
public class ParticleDamage : ADVRNetworkBehaviourSimple
{
    public short damage = 1;
    public byte damageType = DamageType.ENEMY_BULLET.id;
    public bool damagesPlayer = true;
    public bool damagesEnemies;
    public float timeBetweenHits = 0.5f;

    private readonly HashSet<LivingBase> _recentlyHit = new();

    private void OnParticleCollision(GameObject other)
    {
        LivingBase living = other.IsPlayerTag() ? GI.playerLiving : other.GetComponentInParent<LivingBase>();
        if (living == null || living.Health <= 0 || living.IsInvincible)
            return;

        if (living is PlayerLiving)
        {
            if (!damagesPlayer || living != GI.playerLiving)
                return;
        }
        else if (!damagesEnemies || !HasStateAuthority)
        {
            return;
        }

        if (!_recentlyHit.Add(living))
            return;
        StartCoroutine(ForgetHit(living));
        living.DoHit(networkObject, damage, DamageType.GetDamageTypeById(damageType), other.transform.position);
    }

    private IEnumerator ForgetHit(LivingBase living)
    {
        yield return new WaitForSeconds(timeBetweenHits);
        _recentlyHit.Remove(living);
    }
}
