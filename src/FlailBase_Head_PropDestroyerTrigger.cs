/*
 * Deals flail damage to a living prop tagged DestroyProp when the head's trigger touches it at or
 * above minHeadVelocity, on the flail's state authority only.
 */
using System;
using UnityEngine;

public class FlailBase_Head_PropDestroyerTrigger : MonoBehaviour {
	public FlailBase_Head flailHead;
	
	public GameHandler GI {
		get => GameHandler.INSTANCE;
	}
	
    private void OnTriggerEnter(Collider other) {
	    if (flailHead == null || flailHead.flail == null || !flailHead.flail.HasStateAuthority) return;
        if (other.transform.CompareTag("DestroyProp")) {
	        bool velocityLowEnough = flailHead.velocityEstimator.GetVelocityEstimate().magnitude < flailHead.flail.minHeadVelocity;
	        if (velocityLowEnough) return;
	        
	        LivingBase livingBase = other.attachedRigidbody.GetComponent<LivingBase>();
	        if (livingBase == null || !livingBase.IsValid()) return;
		    
	        ItemInterpreter.HitInfos hInfos = new ItemInterpreter.HitInfos() {
		        entity = livingBase,
		        hitPosition = transform.position,
		        damage = flailHead.flail.damageStat.GetValueFloat(),
		        usedWeapon = flailHead.flail,
	        };
	        // If the prop shows its destruction early and this hit takes health to zero or below,
	        // death is predicted locally before DoHit; for example, 30 health against 40 damage
	        // gives -10.
	        if (livingBase.predictDestroyAnimation && livingBase.NetworkLivingInfoRef.networkHealth - hInfos.damage <= 0f)
		        if (livingBase.IsDoHitValid(DamageType.PLAYER_PRIMARY_KNOCKBACK)) livingBase.OnPredictDeathLocal();

	        
            byte impactType = GI.impactHandler.GetIndexFromPhysicsMaterial(other.sharedMaterial);
            float damage = hInfos.damage;
            // The damage is cast to Int16, which drops any fraction, so 12.7 becomes 12.
            livingBase.DoHit(flailHead.flail.networkObject, (Int16)damage,DamageType.PLAYER_PRIMARY_KNOCKBACK, hInfos.hitPosition,false, impactType, (byte)ImpactHandler.SOUND_MODE.FLAIL, 1f, ImpactHandler.IMPACT_TYPE.FLAIL);
        }
    }
}
