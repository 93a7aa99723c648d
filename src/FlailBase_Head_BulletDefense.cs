/*
 * Turns away bullets that enter the flail head's trigger, and acts only where the flail has state
 * authority. A bullet is reflected when it allows inversion, has an Origin and the head moves at
 * least at minHeadVelocity. On reflection an impact effect is shown and recorded in
 * NetworkImpactInfo, the equipped hand gets a haptic pulse, the bullet's collisions with the head
 * colliders are switched off, and the weapon damage is passed through the modding events. Any
 * other bullet is killed.
 */
using UnityEngine;

public class FlailBase_Head_BulletDefense : MonoBehaviour {
    public FlailBase_Head flailHead;
    public GameHandler GI {
        get => GameHandler.INSTANCE;
    }

    void OnTriggerEnter(Collider collision) {
        if (!flailHead.flail.HasStateAuthority) return;
        Transform otherTransform = collision.transform;
        if (otherTransform.CompareTag("Bullet")) {
            BulletBase bulletBase = collision.attachedRigidbody.GetComponent<BulletBase>();
            // Speed comes from the head's velocity estimate; below minHeadVelocity the bullet is
            // not reflected and drops through to the kill path at the end.
            bool velocityLowEnough = flailHead.velocityEstimator.GetVelocityEstimate().magnitude < flailHead.flail.minHeadVelocity;
            if (bulletBase.invertVelocityOnHit && !velocityLowEnough && bulletBase.Origin != null) {
                //play particle effect here
                if (collision.sharedMaterial != null) {
                    flailHead.flail.NetworkImpactInfo.amountParticles = 8;
                    flailHead.flail.NetworkImpactInfo.volume = 1f;
                    flailHead.flail.NetworkImpactInfo.impactType = ImpactHandler.IMPACT_TYPE.FLAIL;
                    flailHead.flail.NetworkImpactInfo.position = otherTransform.position;
                    flailHead.flail.NetworkImpactInfo.physicsMaterialId = GI.impactHandler.GetIndexFromPhysicsMaterial(collision.sharedMaterial);
                    GI.impactHandler.CreateImpactAt(collision.sharedMaterial, otherTransform.position, 8, false, 1f, ImpactHandler.IMPACT_TYPE.FLAIL);
                }

                GI.DoHapticPulse(flailHead.flail.EquippedHand.handType, 1, .07f, 0.01f);
                Collider[] headColliders = GetComponentsInChildren<Collider>();
                Collider otherCollider = bulletBase.GetComponent<Collider>();
                // Once the bullet is inverted, every head collider stops colliding with it, so the
                // reflected bullet cannot hit the head again on its way out.
                bulletBase.TryInvertVelocity();
                foreach (Collider col in headColliders) {
                    Physics.IgnoreCollision(col, otherCollider);
                }

                ItemInterpreter.HitInfos hInfos = new ItemInterpreter.HitInfos() {
                    entity = bulletBase.GetComponent<LivingBase>(),
                    hitPosition = transform.position,
                    damage = flailHead.flail.damageStat.GetValueFloat(),
                    usedWeapon = flailHead.flail,
                };
                
                // Damage goes through the tier-specific event first, then the weapon and melee
                // events; each handler may replace the value through the setter, and each later
                // event receives the earlier result.
                if (flailHead.flail.weaponTier == WeaponGenerator.WeaponTier.PRIMARY) {
                    hInfos.damage = GI.InvokeModdingEventFloat(GI.e_onPrimaryHitEntity,hInfos.damage, v => { hInfos.damage = v; }, hInfos);
                } else
                    hInfos.damage = GI.InvokeModdingEventFloat(GI.e_onSecondaryHitEntity,hInfos.damage, v => { hInfos.damage = v; }, hInfos);
                
                hInfos.damage = GI.InvokeModdingEventFloat(GI.e_onWeaponHitEntity,hInfos.damage, v => { hInfos.damage = v; }, hInfos);
                hInfos.damage = GI.InvokeModdingEventFloat(GI.e_onMeleeHitEntity,hInfos.damage, v => { hInfos.damage = v; }, hInfos);
                
                return;
            }

            // Without state authority over the bullet, its death is shown locally before the RPC
            // goes out.
            if (!bulletBase.HasStateAuthority) bulletBase.OnPredictDeathLocal();
            bulletBase.RpcOnDeath();
        }
    }
}
