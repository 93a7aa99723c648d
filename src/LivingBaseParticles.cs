/*
 * Spawns local particle effects for the LivingBase on the same object. Each network hit with
 * positive damage spawns hitParticles at the hit position. Death spawns deathParticles once,
 * offset in the living's local space. If that effect carries an Explosion, the explosion is set to
 * damage the player, to hurt enemies only on the state authority, and to use a bullet's Origin
 * when the living is a bullet. Both effects are destroyed after destroyAfter seconds.
 */
using Fusion;
using UnityEngine;

public partial class LivingBaseParticles : NetworkBehaviour
{

    [Header("Death Particles / Objects")]
    public GameObject deathParticles;
    public Material deathParticlesOverrideMat;
    public Vector3 deathParticlesOffset;

    public float destroyAfter = 20;
     
    [Header("Hit Particles / Objects")]
    public GameObject hitParticles;
    public Material hitParticlesOverrideMat;

    LivingBase _livingBase;

    public override void Spawned()
    {
        base.Spawned();

        _livingBase = GetComponent<LivingBase>();

        if (deathParticles != null)
        {
            if(_livingBase.predictDestroyAnimation == true)
            {
                // With prediction, the same handler is attached to both the predicted and the
                // networked death events. The guard flag turns whichever arrives second into a
                // no-op.
                _livingBase.DeathEventPredicted += DeathEventNetwork;
            }

            _livingBase.DeathEventNetwork += DeathEventNetwork;
        }

        if (hitParticles != null)
        {
            _livingBase.HitEventNetwork += HitEventNetwork;
        }
    }
    void HitEventNetwork(HitEventInfosNetwork infos)
    {
        // Hits reporting zero or negative damage spawn nothing.
        if (infos.damage > 0)
        {
            GameHandler.INSTANCE.effectHelper.SpawnParticleEffectLocal(hitParticles, infos.hitPosition, destroyAfter, hitParticlesOverrideMat);
        }
    }

    bool _hasExecutedDeathEvent = false;

    void DeathEventNetwork(LivingBase l)
    {
        if (_hasExecutedDeathEvent == true) return;
        _hasExecutedDeathEvent = true;

        // The offset is rotated by the living's rotation. For example, (0,0,1) on a living yawed
        // 90° becomes (1,0,0).
        Vector3 offsetPos = _livingBase.transform.rotation * deathParticlesOffset;
        GameObject partObj = GameHandler.INSTANCE.effectHelper.SpawnParticleEffectLocal(deathParticles, _livingBase.transform.position + offsetPos, destroyAfter, deathParticlesOverrideMat, transform);

        Explosion exp = partObj.GetComponent<Explosion>();

        if (exp)
        {
            exp.damagePlayer = true;
            // An explosion that was set to damage enemies keeps that only on the peer holding
            // state authority.
            exp.damagesEnemies = exp.damagesEnemies && HasStateAuthority;

            // Try to get origin
            BulletBase bb = GetComponent<BulletBase>();
            if (bb)
            {
                // For bullet livings, the explosion is credited to the bullet's Origin object.
                exp.origin = bb.Origin.gameObject;
            }
        }
    }
}
