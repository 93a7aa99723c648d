/*
 * Turns a punch collision on the state-authority peer into an impact effect and, for tagged
 * targets, a hit on the LivingBase found above the struck rigidbody. Spawned caches components and
 * fixes the damage type. OnCollisionEnter handles armor pieces and armored parts, then scales
 * damage by any multiplier, crit and modding events. It knocks enemies back, may start the death
 * animation early, and sends the rounded damage through DoHit. Other peers see the impact only
 * through the networked property's change callback.
 */
using Fusion;
using UnityEngine;

public class
	KnuckleBase_PunchExtension : ADVRNetworkBehaviourSimple //do not use "TransformWithCullingBaked", it breaks the weaponStateMachine multi state thingo
{
	#region Variables

	public WeaponBase belongsToWeapon;

	private Rigidbody _rigidbody;
	private Collider _collider;

	private DamageType _damageType;

	[Networked, OnChangedRender(nameof(OnNetworkedEncodedImpactChanged))] public NetworkImpactInfo NetworkImpactInfo { get; set; } = new NetworkImpactInfo();

	/// <summary>
	/// The authority already creates the impact locally in OnCollisionEnter, so only non-authority
	/// peers replay it here when the networked value changes.
	/// </summary>
	private void OnNetworkedEncodedImpactChanged()
	{
		if (!HasStateAuthority) GameHandler.INSTANCE.impactHandler.CreateImpactFromNetworked(NetworkImpactInfo);
	}

	#endregion


	#region Unity Functions

	public override void Spawned()
	{
		base.Spawned();
		_rigidbody = GetComponent<Rigidbody>();
		_collider = GetComponent<Collider>();
		// Read once at spawn, so the damage type stays as chosen even if the current weapon
		// changes later.
		_damageType = GI.inventory.currentPrimaryWeapon
			? DamageType.PLAYER_PRIMARY_KNOCKBACK
			: DamageType.PLAYER_SECONDARY_KNOCKBACK;
	}
	private void OnCollisionEnter(Collision collision)
	{
		if (GI.playerLiving.isDead) return;

		if (!HasStateAuthority) 
			return;

		if (collision.collider.sharedMaterial != null)
		{
			NetworkImpactInfo.amountParticles = 8;
			NetworkImpactInfo.volume = 1f;
			NetworkImpactInfo.impactType = ImpactHandler.IMPACT_TYPE.KNIFE;
			NetworkImpactInfo.position = collision.GetContact(0).point;
			NetworkImpactInfo.physicsMaterialId =
				GI.impactHandler.GetIndexFromPhysicsMaterial(collision.collider.sharedMaterial);
			GI.impactHandler.CreateImpactFromNetworked(NetworkImpactInfo);
		}

		Transform other = collision.transform;
		// Freezes the body on every collision that gets this far, before the tag filter, so hits
		// on untagged objects also stop it.
		_rigidbody.isKinematic = true;

		if (!Util.IsAnyTag(other, new string[] {"Enemy", "DestroyProp", "Bullet", "DungeonTorch"})) return;

		//HIT ENEMY
		LivingBase living = collision.rigidbody.GetComponentInParent<LivingBase>();
		// A living with Health exactly 0 still passes this check.
		if (!living || living.Health < 0 || living.IsInvincible || !living.IsValid()) return;

		//ARMOR PIECE HIT
		if (collision.collider.GetComponent<ArmorPiece>() != null)
		{
			// Armor pieces take the rounded primary damage and end the hit here, with no
			// multiplier, crit, modding events or knockback.
			collision.collider.GetComponent<ArmorPiece>().DoEffectHit(
				(short)Mathf.RoundToInt(GI.playerLiving.PrimaryDamage.GetValueFloat()), _damageType);
			return;
		}

		//ARMOR PART HIT
		ArmoredPart armPart = collision.collider.GetComponent<ArmoredPart>();
		if (armPart != null && !armPart.CanHitPart()) return;

		ItemInterpreter.HitInfos hitInfos = new ItemInterpreter.HitInfos
		{
			entity = living,
			hitPosition = collision.GetContact(0).point,
			damage = GI.playerLiving.PrimaryDamage.GetValueFloat(),
			usedWeapon = belongsToWeapon
		};

		//DAMAGE MULTIPLIER
		var dMultiplier = collision.collider.GetComponent<DamageMultiplier>();
		if (dMultiplier)
		{
			hitInfos.damage *= dMultiplier.multiplier;
		}

		hitInfos.isCritical = false;

		if (living.IsEnemy() && Util.IsValid(GI.playerLiving.SecondaryCritChance.GetValueFloat()))
		{
			//use secondarycritchance also for punching
			hitInfos.damage *= GI.playerLiving.CritDamage.GetValueFloat();
			hitInfos.isCritical = true;
			AudioManager.INSTANCE.PlaySoundLocal("critical_hit", collision.GetContact(0).point);
		}

		//Modding API Events
		hitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onSecondaryHitEntity, hitInfos.damage,
			v => hitInfos.damage = v, hitInfos);
		// Each modding event receives the damage returned by the one before it, so the secondary,
		// weapon and ranged events stack in that order.
		hitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onWeaponHitEntity, hitInfos.damage,
			v => hitInfos.damage = v, hitInfos);
		hitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onRangedHitEntity, hitInfos.damage,
			v => hitInfos.damage = v, hitInfos);

		if (living.hitCooldownTimerPrimary < .25f)
		{
			//cooldown so rigidbodys dont fly all over the place if hit too fast
			living.hitCooldownTimerPrimary = -1;
		}

		if (living.IsEnemy())
			living.AsEnemy().RpcKnockback(.5f, transform.position, 7f, KNOCKBACK_TYPE.FORCE_PUSH);

		//do death animation instantly if the enemy is going to die instantly from the hit

		if (living.predictDestroyAnimation && living.NetworkLivingInfoRef.networkHealth - hitInfos.damage <= 0 &&
		    living.IsDoHitValid(_damageType))
		{
			// Reached when networked health minus this hit's unrounded damage is 0 or less, before
			// DoHit applies it; for example, health 10 and damage 10.4 qualifies.
			living.OnPredictDeathLocal();
		}

		HitReactionReference hitReactionReference = living.GetComponent<HitReactionReference>();
		if (hitReactionReference != null) hitReactionReference.DoHitReaction(collision.collider, collision.GetContact(0).normal, collision.GetContact(0).point);
		
		
		// Rounds to the nearest integer and then narrows to short, so 12.6 becomes 13.
		short hitDamageValue = (short) Mathf.RoundToInt(hitInfos.damage);
		living.DoHit(networkObject, hitDamageValue, _damageType, collision.GetContact(0).point, hitInfos.isCritical);
	}

	#endregion
}
