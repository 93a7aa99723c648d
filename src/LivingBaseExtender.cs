using Fusion;
using UnityEngine;

public class LivingBaseExtender : LivingBase
{
    /// <summary>
    /// Must be assigned before any forwarded call is made, or each override throws a
    /// NullReferenceException.
    /// </summary>
    public LivingBase extendsLiving;
    public override void Start()
    {
        base.Start();
        // Set after base.Start, so this value wins over anything the base setup assigns.
        destroyOnDeath = false;
    }

    public override float DoHit(NetworkObject source, short damage, DamageType pAttacktype, Vector3 hitPosition,
        bool isCritical = false)
    {
        // The result comes entirely from the target, so this proxy's own state never affects the
        // damage reported.
        return extendsLiving.DoHit(source, damage, pAttacktype, hitPosition, isCritical);
    }

    public override float DoHit(NetworkObject source, short damage, DamageType pAttackType, Vector3 hitPosition,
        bool pIsCritical, byte pImpactMaterialId, byte pImpactAmountParticles, float pImpactVolume,
        ImpactHandler.IMPACT_TYPE pImpactType)
    {
        return extendsLiving.DoHit(source, damage, pAttackType, hitPosition, pIsCritical, pImpactMaterialId,
            pImpactAmountParticles, pImpactVolume, pImpactType);
    }

    public override void OnDeath()
    {
        extendsLiving.OnDeath();
    }

    public override void DoEffectHit(short damage, DamageType damageType)
    {
        extendsLiving.DoEffectHit(damage, damageType);
    }

    public override void ScaleTo(float goalScale, float time = 1)
    {
        extendsLiving.ScaleTo(goalScale, time);
    }
}
