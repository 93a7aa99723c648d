/*
 * Acts as a weapon carried by an enemy. A trigger contact with a player-tagged object damages the
 * local player by damageOnPlayer. A physical contact with a "PlayerWeapon" raises SwordClashEvent
 * and a haptic pulse, without dealing damage. Contacts with Enemy, DestroyProp or Bullet tagged
 * bodies deal 1 damage to their LivingBase, found directly or through EnemyBaseReference, unless
 * an ArmorPiece takes the hit or an ArmoredPart refuses it. The sword destroys itself when
 * livingToWatch raises its network death event. The color and trail overrides intentionally do
 * nothing.
 */
using System;
using UnityEngine;
using Fusion;

public class EnemySword : WeaponBase
{
    public LivingBase livingToWatch;
    public bool unparentOnStart;
    [Range(0,1)]
    public float volume= 1;
    public short damageOnPlayer = 1;

    ParticleSystem.EmissionModule _emissionModule;
    ParticleSystem _enemyHitParticlesInstance;

    public delegate void OnSwordClash();
    public event OnSwordClash SwordClashEvent;

    public delegate void OnEntityHit(Collision other, float dmg, LivingBase _l);
    public event OnEntityHit EntityHitEvent;

    private void Awake()
    {
        if(unparentOnStart == true)
        {
            // After detaching, the sword no longer follows its holder's transform.
            transform.parent = null;
        }
    }

    PlayerLiving _pl;


    public void OnEnable()
    {
        base.OnEnable();

        if (livingToWatch !=null)
        {
            livingToWatch.DeathEventNetwork += LivingToWatch_DeathEvent;
        }

        _pl = GameHandler.INSTANCE.playerLiving;
    }

    void LivingToWatch_DeathEvent(LivingBase l)
    {
        enabled = false;

        Destroy(gameObject);
    }

    private void OnTriggerEnter(Collider other)
    {
        if(Util.IsPlayerTag(other.gameObject) == true)
        {
            // Whichever player-tagged object entered, the damage always goes to this peer's own
            // player.
            GameHandler.INSTANCE.playerLiving.DoHit(this.networkObject, damageOnPlayer);
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        Transform otherT = collision.transform;

        if (otherT.CompareTag("PlayerWeapon"))
        {
            SwordClashEvent?.Invoke();
            GameHandler.INSTANCE.DoHapticPulseWithMainHand(1, 0.07f, 0.01f);
            return;
        }

        // Any tag other than these three ends the collision handling here.
        if (otherT.tag != "Enemy" && otherT.tag != "DestroyProp" && otherT.tag != "Bullet")
            return;

        LivingBase l = collision.rigidbody.GetComponent<LivingBase>();

        // A body without its own LivingBase can point to its owning enemy through
        // EnemyBaseReference.
        if (l == null && collision.rigidbody.GetComponent<EnemyBaseReference>() != null)
        {
            l = collision.rigidbody.GetComponent<EnemyBaseReference>().enemy;
        }

        if (!l) { return; }

        if (l.IsInvincible == true) { return; }

        // Invincible or already dead targets get no damage, no hit effect and no EntityHitEvent.
        if (l.Health <= 0) return;

        ArmorPiece ap = collision.collider.GetComponent<ArmorPiece>();
        if (ap != null)
        {
            // The armor absorbs the whole hit, taking the local player's primary damage value. The
            // living behind it is left untouched.
            ap.DoHit(this.networkObject, (short)GameHandler.INSTANCE.playerLiving.PrimaryDamage.GetValueShort());

            return;
        }

        ArmoredPart armoredPart = collision.collider.GetComponent<ArmoredPart>();
        if(armoredPart != null)
        {
            // Armored parts that reject the hit end it. Parts that accept it fall through to
            // normal damage.
            if(!armoredPart.CanHitPart())
            {
                return;
            }
        }

        float dmg = 1;

        // Damage is fixed at 1, since RoundToInt(1) is 1. The amount DoHit reports as dealt goes
        // first to OnHitEntity and then to EntityHitEvent subscribers.
        float dealt = l.DoHit(this.networkObject, (short)Mathf.RoundToInt(dmg), DamageType.ENEMY_TOUCH, collision.GetContact(0).point);

        OnHitEntity(collision, dealt, l);

        EntityHitEvent?.Invoke(collision,dealt, l);
    }

    /// <summary>
    /// Subclasses can override this hook. By default it emits one burst's maxCount at the first
    /// contact point when a particle instance is present.
    /// </summary>
    public virtual void OnHitEntity(Collision other, float dmg, LivingBase _l)
    {
        if(_enemyHitParticlesInstance)
        {
            _enemyHitParticlesInstance.transform.position = other.GetContact(0).point;
            _enemyHitParticlesInstance.Emit((int)_enemyHitParticlesInstance.emission.GetBurst(0).maxCount);
        }
    }

    public override void UpdateWeaponColors(Color region0, Color region1, Color region2, Color region3, Color region4, Color region5, Color region6, bool history = true)
    {
        // No colors for the ai weapons
    }

    public override void SetTrailEmission(Color c, float intensity, float weight = 0.8f)
    {

    }

    public override void SetTrailColor(Color c, float weight = 0.8f)
    {

    }
}
