/*
 * Reacts to physics collisions of a networked object in several independent stages that all read
 * the same relative speed. The state authority creates impact effects and publishes them through a
 * networked property, so other peers replay them in the change callback. A non-authority peer can
 * take state authority when a player weapon it owns touches the object. Every peer plays a
 * collision sound. The authority can also kill the object above a set speed and damage the enemies
 * or props it strikes.
 */
using UnityEngine;
using Fusion;
using UnityEngine.AI;
using System.Linq;

public partial class CollisionEnhancer : ADVRNetworkBehaviour
{
    [Header("Impact Handling")]
    public bool createImpacts;
    public PhysicsMaterial[] ignoreMaterials;
    public float minVelocityForImpact;
    public ImpactHandler.IMPACT_TYPE impactType = ImpactHandler.IMPACT_TYPE.KNIFE;
    /// <summary>
    /// Written only by the state authority in OnCollisionEnter; other peers see the change through
    /// OnNetworkImpactInformationChanged.
    /// </summary>
    [Networked, OnChangedRender(nameof(OnNetworkImpactInformationChanged))] public NetworkImpactInfo NetworkImpactInformation { get; set; } = new NetworkImpactInfo();
    
    [Header("Network Behaviour")]
    public bool switchStateAuthorityOnTouch;
    public float minVelocityForStateAuthoritySwitch = 0.1f;
    public bool preSwitchStateAuthority;
    
    [Header("Sounds on Collision with other")]
    [Sound]
    public string sound;
    public float minVelocityForSound;
    [Header("Additional Sound Settings")]
    public bool scaleSoundWithVelocity = true;
    public float velocityForNoVolume;
    public float velocityForMaxVolume;

    [Header("Kill depending on Velocity")]
    public float minVelocityMagnitudeToKill;

    [Header("Damage to enemy on hit")]
    public float minVelocityForDamage;
    public bool scaleDamageWithVelocity;
    public short damageOnHit;
    public bool damageProps;

    // To compare relative velocity and velocity of moving object
    private Rigidbody _rb;
    private ADVRNetworkRigidbody _networkRb;

    private void Start()
    {
        _rb = GetComponent<Rigidbody>();
        _networkRb = GetComponent<ADVRNetworkRigidbody>();
    }

    private void OnNetworkImpactInformationChanged()
    {
        // The authority already created the effect locally when it set the data, so only other
        // peers build it here.
        if (!HasStateAuthority)
        {
            GameHandler.INSTANCE.impactHandler.CreateImpactFromNetworked(NetworkImpactInformation);
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (networkObject == null || !networkObject.IsValid)
        {
            // Safety check
            return;
        }
        
        float magnitude = collision.relativeVelocity.magnitude;

        // Impact
        if (HasStateAuthority && createImpacts && magnitude > minVelocityForImpact)
        {
            // Volume grows with impact speed and caps at 1, e.g. a relative speed of 2.5 gives 0.5
            // and anything from 5 up gives 1.
            float volume = Mathf.Min(1f, magnitude / 5);
            var physicsMat = collision.collider.sharedMaterial;
            // Collisions with a material listed in ignoreMaterials make no impact.
            if (!ignoreMaterials.Contains(physicsMat))
            {

                NetworkImpactInformation.amountParticles = 8;
                NetworkImpactInformation.impactType = impactType;
                NetworkImpactInformation.volume = volume;
                NetworkImpactInformation.physicsMaterialId = GI.impactHandler.GetIndexFromPhysicsMaterial(physicsMat);
                NetworkImpactInformation.position = collision.GetContact(0).point;

                // The authority plays the effect itself because the change callback skips it on
                // this peer.
                GI.impactHandler.CreateImpactFromNetworked(NetworkImpactInformation);
            }
        }

        // Swith the state authority of this collision enhancer to the player
        if (!HasStateAuthority && switchStateAuthorityOnTouch && magnitude > minVelocityForStateAuthoritySwitch)
        {
            NetworkObject otherNetObj = null;
            if (collision.transform.CompareTag("PlayerWeapon"))
            {
                otherNetObj = collision.transform.GetComponent<NetworkObject>();
            }
            // Only a weapon whose NetworkObject this peer holds state authority over triggers the
            // switch, so a remote player's weapon does not move authority here.
            if (otherNetObj != null && otherNetObj.HasStateAuthority)
            {
                if (preSwitchStateAuthority && _networkRb != null)
                {
                    _networkRb.MarkForStateAuthoritySwitch();
                }
                TrySwitchStateAuthority(false);
            }
        }

        //sound on cllided
        if (magnitude > minVelocityForSound && sound != null)
        {
            if (scaleSoundWithVelocity)
            {
                // Linear map between the two thresholds, clamped to 0..1, e.g. velocityForNoVolume
                // 1, velocityForMaxVolume 5 and speed 3 give 0.5.
                float volume = Mathf.Clamp01((magnitude - velocityForNoVolume)/(velocityForMaxVolume - velocityForNoVolume));
                AudioManager.INSTANCE.PlaySoundLocal(sound, transform.position, volume);
            }
            else
            {
                AudioManager.INSTANCE.PlaySoundLocal(sound, transform.position);
            }
        }

        // Kill by damage
        if (HasStateAuthority && !collision.transform.CompareTag("PlayerWeapon") && minVelocityMagnitudeToKill != 0 && magnitude > minVelocityMagnitudeToKill)
        {
            var livingBase = GetComponent<LivingBase>();
            if(livingBase == null)
            {
                // Without a LivingBase the object is removed with Unity's Destroy; with one,
                // invincibility prevents the kill.
                Destroy(gameObject);
            }
            else if(!livingBase.IsInvincible)
            {
                livingBase.OnDeath();
            }

        }
        
        // Damage on Collision
        if (!HasStateAuthority)
        {
            return;
        }

        bool componentTypeCheck = collision.transform.CompareTag("Enemy");
        if (damageProps)
        {
            componentTypeCheck |= collision.transform.CompareTag("DestroyProp");
        }
        
        // Both the relative speed and this body's own speed must reach minVelocityForDamage, so a
        // resting object struck by a fast enemy deals no damage.
        if (damageOnHit > 0 && magnitude >= minVelocityForDamage && 
            _rb != null && _rb.linearVelocity.magnitude >= minVelocityForDamage
            && componentTypeCheck)
        {
            var enemyLiving = collision.transform.GetComponent<LivingBase>();
            // With scaling, damage is damageOnHit plus a fifth of the speed, capped at three times
            // damageOnHit, e.g. 10 at speed 20 gives 14 and at speed 150 gives 30.
            short damageOnHitScaled = scaleDamageWithVelocity ? (short)Mathf.Min((magnitude / 5 + damageOnHit), damageOnHit * 3) : damageOnHit;

            // Colliders without their own LivingBase find it through EnemyBaseReference.
            if (enemyLiving == null)
            {
                var enemyBaseReference = collision.transform.GetComponent<EnemyBaseReference>();
                if (enemyBaseReference != null)
                {
                    enemyLiving = enemyBaseReference.enemy;
                }
            }

            if (enemyLiving != null)
            {
                enemyLiving.DoHit(networkObject, damageOnHitScaled, DamageType.BASE_DEFAULT, transform.position);
            }
        }
    }
}
