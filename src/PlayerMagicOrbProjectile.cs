/*
 * Drives a networked magic orb from launch to removal: the state authority tracks how far it has
 * travelled and what it hits. It works out damage from a damage-scaled multiplier, crit rolls and
 * modding event hooks, then calls RpcSetDead on every peer. That RPC plays impact visuals and
 * sounds everywhere. Only the authority deals area damage, despawns special fire or poison orbs
 * after a second, or flies a normal orb's charge ball back to the book before despawning. Spawned
 * must run before Initialize, because Initialize uses the sphere collider that Spawned caches.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PlayerMagicOrbProjectile : ADVRNetworkBehaviourSimple
{
	/// <summary>
	/// Two breakpoints for GetDamageMultiplierValue: at or below damage1 it returns multiplier1, at
	/// or above damage2 it returns multiplier2, and between them it blends linearly.
	/// </summary>
	[System.Serializable]
	public class DamageMultiplierScaling
	{
		public int damage1 = 1;

		public float multiplier1 = 1f;

		public int damage2 = 2;

		public float multiplier2 = 1f;
	}

	public ParticleSystem destroyParticles;

	public ParticleSystem[] flyParticles;

	public DamageMultiplierScaling damageMultiplierScaling;

	[UnityEngine.Serialization.FormerlySerializedAs("isSpecialOrbDamage")]
	public bool isSpecialOrbFire;

	public bool isSpecialOrbPoison;

	public VelocityEstimator grassCutVelocityComponent;

	private SphereCollider _sphereCollider;

	/// <summary>
	/// Summed on the authority each frame from speed times frame time; Update compares it with the
	/// weapon's orbTravelDistance.
	/// </summary>
	private float _distanceTraveled;

	public Rigidbody rigidb;

	/// <summary>
	/// Set by the first RpcSetDead so later calls do nothing, such as Update sending it again every
	/// frame once past range.
	/// </summary>
	private bool _isDead;

	/// <summary>
	/// Charge ball taken from the book for this orb; normal orbs return it in
	/// CoReturnChargeBallAfterXTime.
	/// </summary>
	private Transform _occupiedChargeBall;

	private MagicOrbBase _magicOrbBase;

	/// <summary>
	/// Scales area damage in RpcSetDead after the damage-scaled multiplier, before rounding to an
	/// int.
	/// </summary>
	public float explosionDamageMultiplier = 1f;

	public override void Spawned()
	{
		base.Spawned();
		rigidb = GetComponent<Rigidbody>();
		_sphereCollider = GetComponent<SphereCollider>();
		// Peers without state authority retag the velocity component so it is tagged as another
		// player's weapon.
		if (!base.HasStateAuthority && grassCutVelocityComponent != null)
		{
			grassCutVelocityComponent.gameObject.tag = "OtherPlayerWeapon";
		}
		if (!base.HasStateAuthority && !IsSpecialOrb())
		{
			// Reads the owner's current primary weapon, found through the object's state
			// authority, to tint this copy's particles; special orbs keep their own colours.
			MagicOrbBase magicOrbBase = GI.GetPlayerById(networkObject.StateAuthority).playerController.networkedPlayerInventory.currentPrimaryWeapon as MagicOrbBase;
			if (magicOrbBase == null)
			{
				Debug.LogError("MagicOrbBase is null for PlayerMagicOrbProjectile!");
				return;
			}
			ColorParticles(magicOrbBase);
		}
	}

	private void ColorParticles(MagicOrbBase magicOrbBase)
	{
		// Copies the loaded-orb start colour onto every fly particle system and onto the destroy
		// particles.
		ParticleSystem[] flyParticleSystems = flyParticles;
		foreach (ParticleSystem particleSystem in flyParticleSystems)
		{
			ParticleSystem.MainModule main = particleSystem.main;
			main.startColor = magicOrbBase.orbLoadedParticles.main.startColor;
		}
		ParticleSystem.MainModule main2 = destroyParticles.main;
		main2.startColor = magicOrbBase.orbLoadedParticles.main.startColor;
	}

	public void Initialize(Transform occupiedChargeBall, BoxCollider[] weaponColliders, MagicOrbBase magicOrbBase)
	{
		_occupiedChargeBall = occupiedChargeBall;
		_magicOrbBase = magicOrbBase;
		// Ignoring each passed weapon collider keeps the orb from colliding with those colliders.
		foreach (BoxCollider other in weaponColliders)
		{
			Physics.IgnoreCollision(_sphereCollider, other);
		}
		if (!IsSpecialOrb())
		{
			ColorParticles(_magicOrbBase);
		}
	}

	private void Update()
	{
		if (base.HasStateAuthority)
		{
			// The range check runs before the distance is added, so the orb dies the frame after
			// it passes orbTravelDistance; with no weapon set it never expires by range.
			if (_magicOrbBase != null && _distanceTraveled > _magicOrbBase.orbTravelDistance)
			{
				RpcSetDead();
			}
			_distanceTraveled += rigidb.linearVelocity.magnitude * GameHandler.DELTA_TIME;
		}
	}

	public void SetDamageMultiplierValue(float multiplier)
	{
		if (damageMultiplierScaling != null)
		{
			damageMultiplierScaling.multiplier1 = multiplier;
			damageMultiplierScaling.multiplier2 = multiplier;
		}
	}

	public void SetDamageMultiplierScaling(int damage1, float multiplier1, int damage2, float multiplier2)
	{
		if (damageMultiplierScaling == null)
		{
			damageMultiplierScaling = new DamageMultiplierScaling();
		}
		damageMultiplierScaling.damage1 = damage1;
		damageMultiplierScaling.multiplier1 = multiplier1;
		damageMultiplierScaling.damage2 = damage2;
		damageMultiplierScaling.multiplier2 = multiplier2;
	}

	/// <summary>
	/// Example: damage1 10, multiplier1 1, damage2 20, multiplier2 2 and currentDamage 15 give t =
	/// 0.5 and a result of 1.5. If damage1 equals damage2, one of the first two checks always
	/// returns, so the division never divides by zero.
	/// </summary>
	private float GetDamageMultiplierValue(float currentDamage)
	{
		if (damageMultiplierScaling == null)
		{
			return 1f;
		}
		if (currentDamage <= (float)damageMultiplierScaling.damage1)
		{
			return damageMultiplierScaling.multiplier1;
		}
		if (currentDamage >= (float)damageMultiplierScaling.damage2)
		{
			return damageMultiplierScaling.multiplier2;
		}
		float t = (currentDamage - (float)damageMultiplierScaling.damage1) / ((float)damageMultiplierScaling.damage2 - (float)damageMultiplierScaling.damage1);
		return Mathf.Lerp(damageMultiplierScaling.multiplier1, damageMultiplierScaling.multiplier2, t);
	}

	[Fusion.Rpc(Fusion.RpcSources.StateAuthority, Fusion.RpcTargets.All)]
	private void RpcSetDead()
	{
		// Runs on every peer; this guard makes repeated calls a no-op.
		if (_isDead)
		{
			return;
		}
		_isDead = true;
		destroyParticles.gameObject.SetActive(true);
		destroyParticles.Play(true);
		ParticleSystem[] flyParticleSystems = flyParticles;
		foreach (ParticleSystem particleSystem in flyParticleSystems)
		{
			particleSystem.Stop(true, ParticleSystemStopBehavior.StopEmitting);
		}
		// Disabling the collider and making the body kinematic stops further collisions after
		// death.
		_sphereCollider.enabled = false;
		rigidb.isKinematic = true;
		if (isSpecialOrbFire)
		{
			AudioManager.INSTANCE.PlaySoundLocal("wand_fire_particles", base.transform.position, 1f, 1f);
		}
		else
		{
			AudioManager.INSTANCE.PlaySoundLocal("wand_orb_impact", base.transform.position, 1f, 1f);
		}
		// Authority is checked first, so only the authority reads _magicOrbBase here and deals
		// area damage.
		if (base.HasStateAuthority && _magicOrbBase.explosionRadius > 0f)
		{
			LivingBase[] livingInRadius = GI.GetLivingInRadius(_magicOrbBase.explosionRadius, base.transform.position);
			foreach (LivingBase item in livingInRadius)
			{
				if (isSpecialOrbFire)
				{
					// Fire orbs also apply a fire effect worth primary damage times 2.3333333,
					// cast to short.
					item.ApplyEffect(DamageType.FIRE, (short)((float)GI.playerLiving.PrimaryDamage.GetValueFloat(false) * 2.3333333f));
				}
				// Normal orbs use primary damage and special orbs use secondary damage; the
				// damage-scaled multiplier and explosionDamageMultiplier then apply.
				float orbDamage = ((!IsSpecialOrb()) ? GI.playerLiving.PrimaryDamage.GetValueFloat(false) : GI.playerLiving.SecondaryDamage.GetValueFloat(false));
				orbDamage *= GetDamageMultiplierValue(orbDamage);
				DoOrbExplosion(item, _magicOrbBase.explosionRadius, Mathf.RoundToInt(orbDamage * explosionDamageMultiplier));
			}
		}
		if (isSpecialOrbPoison)
		{
			// Moves the owner's book poison circle to the impact point and plays it on each peer.
			MagicBookBase magicBookBase = GI.GetPlayerById(networkObject.StateAuthority).playerController.networkedPlayerInventory.currentSecondaryWeapon as MagicBookBase;
			if (magicBookBase != null)
			{
				magicBookBase.poisonCircleSpecialAttack.transform.position = base.transform.position;
				magicBookBase.poisonCircleSpecialAttack.transform.rotation = Quaternion.identity;
				magicBookBase.poisonCircleSpecialAttack.Play(true);
			}
			AudioManager.INSTANCE.PlaySoundLocal("wand_special_poison_impact", base.transform.position, 1f, 1f);
		}
		// Special orbs despawn after one second; normal orbs stay until the charge ball coroutine
		// despawns them.
		if (IsSpecialOrb())
		{
			if (base.HasStateAuthority)
			{
				RunInSeconds(delegate
				{
					base.Runner.Despawn(networkObject);
				}, 1f);
			}
		}
		else if (base.HasStateAuthority)
		{
			StartCoroutine(CoReturnChargeBallAfterXTime());
		}
	}

	private void DoOrbExplosion(LivingBase living, float explosionRadius, float damage)
	{
		// Skips non-authority calls, missing, dead or invalid targets, and player objects, before
		// any push or damage.
		if (!base.HasStateAuthority || !living || !living.networkObject || !living.IsValid() || living.Health < 0 || Util.IsPlayerOrMPPlayerTag(living.gameObject))
		{
			return;
		}
		if (living.rigidb && !living.IsBoss())
		{
			living.rigidb.AddExplosionForce(explosionRadius * 2f, base.transform.position, explosionRadius, 0.5f, ForceMode.VelocityChange);
		}
		BaseInteract component = living.GetComponent<BaseInteract>();
		// Items held in an inventory can be pushed above but take no damage.
		if ((bool)component && component.IsInInventory)
		{
			return;
		}
		ItemInterpreter.HitInfos hitInfos = new ItemInterpreter.HitInfos
		{
			entity = living,
			hitPosition = living.GetCenterInWorld(),
			damage = damage,
			usedWeapon = GI.inventory.currentPrimaryWeapon,
			isCritical = false
		};
		// The crit check here uses SecondaryCritChance for every orb; a crit multiplies by
		// CritDamage, and special orbs then lose a further ten percent.
		if (Util.IsValid(GI.playerLiving.SecondaryCritChance.GetValueFloat(false)))
		{
			hitInfos.damage *= GI.playerLiving.CritDamage.GetValueFloat(false);
			if (IsSpecialOrb())
			{
				hitInfos.damage *= 0.9f;
			}
			hitInfos.isCritical = true;
		}
		hitInfos.customData = "projectile";
		// Each modding event receives the hit info and may replace the damage, in the order
		// primary, weapon, ranged.
		hitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onPrimaryHitEntity, hitInfos.damage, delegate(float v)
		{
			hitInfos.damage = v;
		}, hitInfos);
		hitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onWeaponHitEntity, hitInfos.damage, delegate(float v)
		{
			hitInfos.damage = v;
		}, hitInfos);
		hitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onRangedHitEntity, hitInfos.damage, delegate(float v)
		{
			hitInfos.damage = v;
		}, hitInfos);
		// Clamping to 0..short.MaxValue keeps the short cast in DoHit from wrapping.
		float clampedDamage = Mathf.Clamp(hitInfos.damage, 0f, short.MaxValue);
		// If this hit would empty the networked health, the death is predicted locally before
		// DoHit takes effect.
		if (living.predictDestroyAnimation && (float)living.NetworkLivingInfoRef.networkHealth - hitInfos.damage <= 0f && living.IsDoHitValid(DamageType.PLAYER_PRIMARY_NO_KNOCKBACK))
		{
			living.OnPredictDeathLocal();
		}
		living.DoHit(networkObject, (short)clampedDamage, DamageType.PLAYER_PRIMARY_NO_KNOCKBACK, base.transform.position, hitInfos.isCritical);
	}

	private bool IsSpecialOrb()
	{
		return isSpecialOrbFire || isSpecialOrbPoison;
	}

	private void OnCollisionEnter(Collision collision)
	{
		// The impact effect runs on every peer; the damage logic below runs only on the authority.
		GameHandler.INSTANCE.impactHandler.CreateImpactAt(collision.collider.sharedMaterial, collision.GetContact(0).point, 8, false, 1f, ImpactHandler.IMPACT_TYPE.BULLET);
		if (!base.HasStateAuthority)
		{
			return;
		}
		GI.InvokeModdingEvent(GI.e_onRangedWeaponCollide, this, collision);
		Transform transform = collision.transform;
		// Weapons without hit damage end the orb on any contact.
		if (!_magicOrbBase.dealsHitDamage)
		{
			RpcSetDead();
		}
		else
		{
			// Contacts outside these four tags end the orb without damage.
			if (!transform.CompareTag("Enemy") && !transform.CompareTag("DestroyProp") && !transform.CompareTag("Bullet") && !transform.CompareTag("DungeonTorch"))
			{
				RpcSetDead();
				return;
			}
			// The LivingBase comes from the hit rigidbody, or through an EnemyBaseReference on it.
			LivingBase living = (collision.rigidbody != null) ? collision.rigidbody.GetComponent<LivingBase>() : null;
			if (living == null && collision.rigidbody != null && collision.rigidbody.GetComponent<EnemyBaseReference>() != null)
			{
				living = collision.rigidbody.GetComponent<EnemyBaseReference>().enemy;
			}
			// Targets that are in hit cooldown, dead, invincible or invalid end the orb without
			// damage.
			if (!living || living.hitCooldownTimerSecondary > 0f || living.Health < 0 || living.IsInvincible || !living.IsValid())
			{
				RpcSetDead();
				return;
			}
			float orbDamage = ((!IsSpecialOrb()) ? GI.playerLiving.PrimaryDamage.GetValueFloat(false) : GI.playerLiving.SecondaryDamage.GetValueFloat(false));
			orbDamage *= GetDamageMultiplierValue(orbDamage);
			// An ArmorPiece takes the rounded damage itself instead of the living.
			ArmorPiece component = collision.collider.GetComponent<ArmorPiece>();
			if (component != null)
			{
				component.DoEffectHit((short)Mathf.RoundToInt(orbDamage), DamageType.PLAYER_PRIMARY_KNOCKBACK);
				RpcSetDead();
			}
			else
			{
				ArmoredPart component2 = collision.collider.GetComponent<ArmoredPart>();
				// An ArmoredPart that cannot be hit ends the orb without damage.
				if (component2 != null && !component2.CanHitPart())
				{
					RpcSetDead();
					return;
				}
				ItemInterpreter.HitInfos lHitInfos = new ItemInterpreter.HitInfos
				{
					entity = living,
					hitPosition = collision.GetContact(0).point,
					damage = orbDamage,
					usedWeapon = ((!IsSpecialOrb()) ? GI.inventory.currentPrimaryWeapon : GI.inventory.currentSecondaryWeapon)
				};
				// Per-collider multiplier: a multiplier of 2 turns 10 damage into 20.
				DamageMultiplier component3 = collision.collider.GetComponent<DamageMultiplier>();
				if ((bool)component3)
				{
					lHitInfos.damage *= component3.multiplier;
				}
				lHitInfos.isCritical = false;
				// Only enemies can crit here, and this check uses PrimaryCritChance.
				if (living.IsEnemy() && Util.IsValid(GI.playerLiving.PrimaryCritChance.GetValueFloat(false)))
				{
					lHitInfos.damage *= GI.playerLiving.CritDamage.GetValueFloat(false);
					lHitInfos.damage *= (IsSpecialOrb() ? 0.9f : 1f);
					lHitInfos.isCritical = true;
					AudioManager.INSTANCE.PlaySoundLocal("critical_hit", collision.GetContact(0).point);
				}
				// Special orbs go through the secondary hit event and normal orbs through the
				// primary one, before the shared weapon and ranged events.
				if (IsSpecialOrb())
				{
					lHitInfos.customData = "magic_orb_attack_special";
					lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onSecondaryHitEntity, lHitInfos.damage, delegate(float v)
					{
						lHitInfos.damage = v;
					}, lHitInfos);
				}
				else
				{
					lHitInfos.customData = "magic_orb_attack";
					lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onPrimaryHitEntity, lHitInfos.damage, delegate(float v)
					{
						lHitInfos.damage = v;
					}, lHitInfos);
				}
				lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onWeaponHitEntity, lHitInfos.damage, delegate(float v)
				{
					lHitInfos.damage = v;
				}, lHitInfos);
				lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onRangedHitEntity, lHitInfos.damage, delegate(float v)
				{
					lHitInfos.damage = v;
				}, lHitInfos);
				lHitInfos.damage = Mathf.Clamp(lHitInfos.damage, 0f, short.MaxValue);
				if (living.predictDestroyAnimation && (float)living.NetworkLivingInfoRef.networkHealth - lHitInfos.damage <= 0f && living.IsDoHitValid(DamageType.PLAYER_PRIMARY_KNOCKBACK))
				{
					living.OnPredictDeathLocal();
				}
				HitReactionReference component4 = living.GetComponent<HitReactionReference>();
				if (component4 != null)
				{
					component4.DoHitReaction(collision.collider, collision.GetContact(0).normal, collision.GetContact(0).point);
				}
				// Rounding happens after clamping, so the short cast stays in range.
				short damage = (short)Mathf.RoundToInt(lHitInfos.damage);
				living.DoHit(networkObject, damage, DamageType.PLAYER_PRIMARY_KNOCKBACK, collision.GetContact(0).point, lHitInfos.isCritical);
				RpcSetDead();
			}
		}
	}

	/// <summary>
	/// Shows the charge ball at the orb's position, waits timeForManaChargeToComeBack, and flies
	/// the ball back to the book. It then unlocks the ball and despawns the orb two seconds later.
	/// </summary>
	private IEnumerator CoReturnChargeBallAfterXTime()
	{
		_occupiedChargeBall.gameObject.SetActive(true);
		_occupiedChargeBall.transform.position = base.transform.position;
		yield return new WaitForSeconds(_magicOrbBase.timeForManaChargeToComeBack);
		float time = 0f;
		Vector3 desiredChargeBallPosition = ((MagicBookBase)GI.inventory.currentSecondaryWeapon).GetDesiredChargeBallPosition(_occupiedChargeBall);
		AudioManager.INSTANCE.PlaySoundLocal("wand_orb_return_travel", base.transform.position, 1f, 1f, _occupiedChargeBall);
		// The flight ends after about one second of summed frame time, or once the ball is within
		// 0.1 units of the target.
		while (time < 1f && Vector3.Distance(_occupiedChargeBall.transform.position, desiredChargeBallPosition) > 0.1f)
		{
			// The target is read again each frame so the ball follows the moving book.
			desiredChargeBallPosition = ((MagicBookBase)GI.inventory.currentSecondaryWeapon).GetDesiredChargeBallPosition(_occupiedChargeBall);
			Vector3 vector = base.transform.position;
			// Slerping both offsets around a pivot one unit below their midpoint bends the path
			// into an arc; for ends both at height 2, the pivot sits at height 1.
			Vector3 vector2 = (vector + desiredChargeBallPosition) * 0.5f;
			vector2 -= Vector3.up * 1f;
			Vector3 vector3 = vector - vector2;
			Vector3 vector4 = desiredChargeBallPosition - vector2;
			_occupiedChargeBall.position = Vector3.Slerp(vector3, vector4, time) + vector2;
			time += GameHandler.DELTA_TIME;
			yield return null;
		}
		AudioManager.INSTANCE.PlaySoundLocal("wand_orb_return_collect", GI.inventory.currentSecondaryWeapon.transform.position, 1f, 1f);
		(GI.inventory.currentSecondaryWeapon as MagicBookBase)?.UnlockChargeBall(_occupiedChargeBall);
		GI.InvokeModdingEvent(GI.e_onManaReturn);
		yield return new WaitForSeconds(2f);
		base.Runner.Despawn(networkObject);
	}
}
