/*
 * On spawn, plays the explosion sound locally on every peer. It tints the particle material from
 * the bolt of the crossbow held by the player who has state authority over this object, and
 * enlarges the effect when the crossbow's explosion radius is large. Only the state authority then
 * pushes and damages living entities within that radius. It sets the local bolt's return delay
 * according to whether any enemy was hit, then despawns the object after 2 seconds.
 */
using UnityEngine;
using Fusion;


public class CrossbowBoltExplosion : ADVRNetworkBehaviourSimple
{
    [Sound]
    public string explosionSound = "crossbow_bolt_explosion";
    public float explosionForce = 5.0f;

    private static readonly int _baseColor = Shader.PropertyToID("_BaseColor");
    private static readonly int _emissionColor = Shader.PropertyToID("_EmissionColor");

    public override void Spawned()
    {
        base.Spawned();
        CrossbowBase crossbow = (CrossbowBase)GI.GetPlayerById(networkObject.StateAuthority).playerController.networkedPlayerInventory.currentPrimaryWeapon;

        // The sound plays before the crossbow check, so it is heard even when no valid crossbow is
        // found.
        AudioManager.INSTANCE.PlaySoundLocal(explosionSound, transform.position, 1f, 1, null);

        if (crossbow == null || !crossbow.IsValid())
            return;

        LivingBase[] enemies = GameHandler.INSTANCE.GetLivingInRadius(crossbow.networkedExplosionRadius, transform.position);

        Material bolthMat = GetComponent<ParticleSystem>().GetComponent<ParticleSystemRenderer>().material;
        Material clrbMat = crossbow.bolt.boltMaterial;

        Color diskClr = clrbMat.GetColor(_baseColor);
        // Alpha is forced to 1 so the effect stays opaque whatever the bolt material's alpha is.
        diskClr.a = 1.0f;

        bolthMat.SetColor(_baseColor, diskClr);
        bolthMat.SetColor(_emissionColor, clrbMat.GetColor(_emissionColor));
        bolthMat.EnableKeyword("_EMISSION");

        // A radius above 3 scales the effect by 1.3 once; for example, a scale of 1 becomes 1.3.
        if (crossbow.networkedExplosionRadius > 3f)
        {
            transform.localScale *= 1.3f;
        }

        bool didHit = false;

        // Visual setup above runs on every peer, but hits are applied only by the state authority,
        // so each entity is damaged once.
        if (!HasStateAuthority)
            return;

        foreach (LivingBase test in enemies)
        {
            // Skips null or invalid entities, those with health below zero, and anything tagged as
            // a player.
            if (test == null || test.networkObject == null || !test.networkObject.IsValid || test.Health < 0 || test.gameObject.IsPlayerOrMPPlayerTag())
                continue;

            // Force is applied before the inventory check, so an item held in an inventory is
            // still pushed but not damaged.
            if (test.rigidb)
            {
                test.rigidb.AddExplosionForce(explosionForce, transform.position, crossbow.networkedExplosionRadius, 0.5f, ForceMode.Impulse);
            }

            BaseInteract baseInteract = test.GetComponent<BaseInteract>();
            if (baseInteract != null && baseInteract.IsInInventory)
                continue;

            ItemInterpreter.HitInfos lHitInfos = new ItemInterpreter.HitInfos
            {
                entity = test, hitPosition = test.GetCenterInWorld(), damage = crossbow.damageStat.GetValueFloat(), usedWeapon = crossbow,
                isCritical = false
            };

            // When the crit-chance value passes IsValid, damage is multiplied by the local
            // player's CritDamage stat and marked critical.
            if (crossbow.criticalChanceStat.GetValueFloat().IsValid())
            {
                lHitInfos.damage *= GI.playerLiving.CritDamage.GetValueFloat();
                lHitInfos.isCritical = true;
            }

            // The three modding events run in order; each one may replace the damage through its
            // setter, and its result feeds into the next.
            lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onPrimaryHitEntity, lHitInfos.damage, (v)=> lHitInfos.damage = v, lHitInfos);
            lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onWeaponHitEntity, lHitInfos.damage, (v)=> lHitInfos.damage = v, lHitInfos);
            lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onRangedHitEntity, lHitInfos.damage, (v) => lHitInfos.damage = v, lHitInfos);

            // Clamped to 0..32767 so the cast to short in DoHit cannot overflow; for example,
            // 40000 becomes 32767.
            float damage = Mathf.Clamp(lHitInfos.damage, 0, short.MaxValue);

            // The local death animation is predicted when the unclamped damage would bring the
            // networked health to zero or below.
            if (test.predictDestroyAnimation && (test.NetworkLivingInfoRef.networkHealth - lHitInfos.damage <= 0 && test.IsDoHitValid(DamageType.PLAYER_PRIMARY_NO_KNOCKBACK)))
                test.OnPredictDeathLocal();

            test.DoHit(networkObject, (short)damage, DamageType.PLAYER_PRIMARY_NO_KNOCKBACK, transform.position, lHitInfos.isCritical);

            if (test.IsEnemy())
                didHit = true;
        }


        WeaponCrossbowBolt bolt = ((CrossbowBase)GameHandler.INSTANCE.inventory.currentPrimaryWeapon).bolt;
        bolt.delayUntilBoltReturnTimer = didHit ? bolt.delayUntilReturnToPlayer : bolt.delayUntilReturnToPlayerMiss;

        DespawnAfter(2);
    }
}
