/*
 * Turns magic book particle collisions into damage, status effects and knockback, and runs only on
 * the instance with state authority. A collision is traced to the LivingBase in the hit object's
 * parents. When there is no LivingBase, a Rigidbody on the hit object gets a fixed push instead.
 * Each target is kept in a set for timeBetweenParticleEvents seconds, so further particles hitting
 * it in that window do nothing. Damage is the player's primary or secondary stat times
 * damageMultiplier, may be scaled by a crit, and is then applied as poison, a lightning hit or a
 * sweep hit, followed by optional knockback.
 */
using System.Collections;
using System.Collections.Generic;
using Fusion;
using UnityEngine;
using UnityEngine.Serialization;

public class MagicBookBase_ParticleDamage : ADVRNetworkBehaviour
{
    public enum DAMAGE_TYPE { PRIMARY = 0, SECONDARY = 1 };

    private ParticleSystem _particleSystem;

    /// <summary>
    /// Any value above zero turns on knockback and also turns on the fixed push for hit objects
    /// that have no LivingBase.
    /// </summary>
    public float knockbackDistance = 1.75f;
    public float knockbackSpeed = 6f;
    public float damageMultiplier = 1f;

    public DAMAGE_TYPE damageType = DAMAGE_TYPE.SECONDARY;

    public bool isPoisonDamage = false;

    /// <summary>
    /// Checked only after isPoisonDamage, so poison wins when both are set. Either flag makes
    /// IsSpecial true.
    /// </summary>
    [FormerlySerializedAs("isFireDamage")] public bool isLightningDamage = false;

    public bool useRitualOfBlood = false;

    /// <summary>
    /// Length in seconds of the window during which one target can take only one hit from this
    /// particle system.
    /// </summary>
    public float timeBetweenParticleEvents = 0.5f;

    //backup list of live base hit to prevent dupe primary on dps side
    private HashSet<LivingBase> _hitLivingBase = new HashSet<LivingBase>();
    
    public override void Spawned()
    {
        base.Spawned();

        _particleSystem = GetComponent<ParticleSystem>();
    }
    
    private void OnParticleCollision(GameObject other)
    {
         
        if (!HasStateAuthority)
            return; //do this logic only on the host. else you will have 6 different effects on each client that was hit

        LivingBase lb = other.GetComponentInParent<LivingBase>();
        
        //if we cant find a livingbase and theres a knockback, try to do a knockback on there enemy base
        if (knockbackDistance > 0 && !lb)
        {
            Rigidbody rb = other.GetComponent<Rigidbody>();

            // Adds the direction away from this object times 10, plus one unit up, as an instant
            // velocity change. The size of knockbackDistance does not affect this push.
            if (rb)
                rb.AddForce((other.transform.position - transform.position).normalized * 10 + Vector3.up,
                    ForceMode.VelocityChange);

            return;
        }

        // HashSet.Add returns false when the target is already present, so repeat hits inside the
        // window are dropped. A null target also exits here when knockback is off.
        if (lb == null || !_hitLivingBase.Add(lb))
            return;

        // Frees the target again once the window has passed.
        StartCoroutine(RemoveFromSet(lb));

        //this is here to make the math less confusing. Expected damage flow is statDamage * damageMultiplier = baseDamage
        float baseDamage =  damageMultiplier * (IsSpecial() ? GI.playerLiving.SecondaryDamage.GetValueFloat() : GI.playerLiving.PrimaryDamage.GetValueFloat());
        
        ItemInterpreter.HitInfos lHitInfos = new ItemInterpreter.HitInfos
        {
            entity = lb,
            hitPosition = other.transform.position,
            damage = baseDamage,
            usedWeapon = IsSpecial() ? GI.inventory.currentSecondaryWeapon : GI.inventory.currentPrimaryWeapon
        };

        lHitInfos.isCritical = false;

        // Only enemies can be crit, and only when a weapon is set. With a crit chance of 0.25,
        // Random.value falls below it on about a quarter of hits.
        if (lb.IsEnemy() && lHitInfos.usedWeapon != null && Random.value < lHitInfos.usedWeapon.criticalChanceStat.GetValueFloat())
        {
            lHitInfos.damage *= GI.playerLiving.CritDamage.GetValueFloat();
            lHitInfos.isCritical = true;
            AudioManager.INSTANCE.PlaySoundLocal("critical_hit", lHitInfos.hitPosition);
        }

        //apply various effects to target
        if (isPoisonDamage)
        {
            //this is in place to make sure these two particle systems are indistingable from each other
            //just making a new stat is upsetting because that means theres a new stat to be aware of in baluning and what not
            short damageAmount = (short)(Mathf.RoundToInt(GI.playerLiving.SecondaryDamage.GetValueFloat() * damageMultiplier + 1) * 5);
            
            // Poison ignores baseDamage and crits. For example, SecondaryDamage 10 and multiplier
            // 1 give round(11) * 5 = 55.
            lb.ApplyEffect(DamageType.POISON, damageAmount);
        }
        else if (isLightningDamage)
        {
            // Plays the death locally ahead of the network when this hit would bring networkHealth
            // to zero or below.
            if (lb.predictDestroyAnimation && (lb.NetworkLivingInfoRef.networkHealth - lHitInfos.damage <= 0.0f) &&
                lb.IsDoHitValid(DamageType.PLAYER_TERTIARY_NO_KNOCKBACK))
            {
                lb.OnPredictDeathLocal();
            }

            // The tertiary hit cooldown is set only when DoHit reports more than zero damage.
            if(lb.DoHit(GI.playerLiving.networkObject, (short)Mathf.RoundToInt(lHitInfos.damage), DamageType.PLAYER_TERTIARY_NO_KNOCKBACK,
                   lb.GetCenterInWorld(), lHitInfos.isCritical) > 0)
            {
                lb.hitCooldownTimerTertiary = 0.33f;
            }
            
            lHitInfos.customData = "lightning_attack";
            // These events run after DoHit. Each handler can change damage through the setter or
            // the returned value. The result is then clamped to 0..short.MaxValue.
            lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onSecondaryHitEntity, lHitInfos.damage,
                v => lHitInfos.damage = v, lHitInfos);
            lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onWeaponHitEntity, lHitInfos.damage,
                v => lHitInfos.damage = v, lHitInfos);
            lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onRangedHitEntity, lHitInfos.damage,
                v => lHitInfos.damage = v, lHitInfos);
            lHitInfos.damage = Mathf.Clamp(lHitInfos.damage, 0, short.MaxValue);
        }
        else
        {
            if (lb.predictDestroyAnimation && (lb.NetworkLivingInfoRef.networkHealth - lHitInfos.damage <= 0.0f) &&
                lb.IsDoHitValid(DamageType.PLAYER_TERTIARY_NO_KNOCKBACK))
            {
                lb.OnPredictDeathLocal();
            }

            // The damage reported here is kept for the delayed Ritual of Blood hit further down.
            var dmgDone = lb.DoHit(GI.playerLiving.networkObject, (short)Mathf.RoundToInt(lHitInfos.damage), DamageType.PLAYER_TERTIARY_NO_KNOCKBACK,
                lb.GetCenterInWorld(), lHitInfos.isCritical);

            lHitInfos.customData = "sweep_attack";
            lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onPrimaryHitEntity, lHitInfos.damage,
                v => lHitInfos.damage = v, lHitInfos);
            lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onWeaponHitEntity, lHitInfos.damage,
                v => lHitInfos.damage = v, lHitInfos);
            lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onRangedHitEntity, lHitInfos.damage,
                v => lHitInfos.damage = v, lHitInfos);
            lHitInfos.damage = Mathf.Clamp(lHitInfos.damage, 0, short.MaxValue);

            //AUGMENT DUPING RITUAL OF BLOOD
            if (useRitualOfBlood && GI.weaponComboInterpreter.currentSelectedWeaponCombo.IsAugmentEquipped("cutting_winds"))
            {
                // The follow-up hit is a third of the damage dealt, plus one. For example, 30
                // damage dealt gives 30/3 + 1 = 11.
                StartCoroutine(Co_RitualOfBloodDamage(lb, (short)(dmgDone/3f + 1)));
            }
        }

        if (knockbackDistance > 0)
        {
            //knock back enemies. 
            EnemyBase enemy = lb as EnemyBase;
            if (enemy != null)
            {
                // Enemies already being knocked back and bosses are skipped. The push direction is
                // based on the player's position.
                if(!enemy.isInKnockback && !enemy.IsBoss())
                    enemy.RpcKnockback(knockbackDistance, GI.playerLiving.transform.position, knockbackSpeed, KNOCKBACK_TYPE.FORCE_PUSH);
            }
            else
            {
                // A LivingBase that is not an EnemyBase is pushed through a Rigidbody instead.
                // With the default 1.75, the push is 3.5 units along the direction plus one unit
                // up.
                Rigidbody rb = other.GetComponentInParent<Rigidbody>();

                if (rb)
                    rb.AddForce((other.transform.position - transform.position).normalized * knockbackDistance * 2 + Vector3.up,
                        ForceMode.VelocityChange);
            }
        }
    }

    /// <summary>
    /// True for poison or lightning, which selects the secondary damage stat and the secondary
    /// weapon.
    /// </summary>
    private bool IsSpecial()
    {
        return isLightningDamage || isPoisonDamage;
    }

    /// <summary>
    /// Waits out the window, then clears the target so its next particle hit counts again.
    /// </summary>
    IEnumerator RemoveFromSet(LivingBase livingBase)
    {
        yield return new WaitForSeconds(timeBetweenParticleEvents);

        if (!_hitLivingBase.Contains(livingBase))
            yield break;
        _hitLivingBase.Remove(livingBase);

    }
    
    /// <summary>
    /// Deals the delayed hit after two seconds, but only if the target still exists and IsValid
    /// passes.
    /// </summary>
    IEnumerator Co_RitualOfBloodDamage(LivingBase lb, short amount)
    {
        yield return new WaitForSeconds(2f);

        if (lb && lb.IsValid())
        {
            lb.DoHit(GI.playerLiving.networkObject, amount, DamageType.PLAYER_TERTIARY_NO_KNOCKBACK, lb.GetCenterInWorld());
        }
    }
}
