/*
 * A networked VR throwing knife. Equipping a parked knife puts it straight into the hand.
 * Equipping a knife lying in the world starts a pullback instead: each frame the knife is driven
 * toward the hand until it is close enough to lock to the hand joint. Unequipping throws it, using
 * a short queue of past hand velocities for direction and the live hand speed for strength. On
 * impact the knife sticks to the hit collider through a helper object that FixedUpdate follows,
 * and it damages tagged living targets after modding events adjust the damage. Physics and damage
 * run only on the state authority. Sound is a networked byte that every peer turns into audio when
 * it changes.
 */
using System;
using Bhaptics.SDK2;
using Fusion;
using UnityEngine;

public partial class ThrowingKnifeBase : WeaponBase
{
	/// <summary>
	/// Copies owned by other peers get the OtherPlayerWeapon tag on their grass-cut object. Only
	/// the authority listens for the local player's death, which parks the knife.
	/// </summary>
	public override void Spawned()
	{
		base.Spawned();
		if (!base.HasStateAuthority)
		{
			this.grassCutVelocityComponent.gameObject.tag = "OtherPlayerWeapon";
		}
		if (base.HasStateAuthority)
		{
			GI.playerLiving.DeathEventNetwork += this.PlayerLiving_DeathEventNetwork;
		}
	}

	public override void Despawned(NetworkRunner runner, bool hasState)
	{
		// The unsubscribe runs on every peer, including ones that never subscribed. Removing a
		// handler that was never added has no effect on a C# event.
		base.Despawned(runner, hasState);
		if (GI.playerLiving != null)
		{
			GI.playerLiving.DeathEventNetwork -= this.PlayerLiving_DeathEventNetwork;
		}
	}

	private void PlayerLiving_DeathEventNetwork(LivingBase l)
	{
		this.DisableKnife();
	}

	/// <summary>
	/// Item2 can be null while the knife is stuck, for example when the hit object has no
	/// LivingBase parent. Only Item1 decides whether the knife counts as stuck.
	/// </summary>
	public bool IsKnifeStuck()
	{
		return this._stuckTo.Item1 != null;
	}

	public LivingBase GetStuckToLiving()
	{
		return this._stuckTo.Item2;
	}

	private void OnNetworkedEncodedImpactChanged()
	{
		// The authority already builds the impact locally in OnCollisionEnter, so only the other
		// peers replay it from the networked info.
		if (this.HasStateAuthority)
		{
			return;
		}
		GameHandler.INSTANCE.impactHandler.CreateImpactFromNetworked(this.NetworkImpactInfo);
	}

	public override void OnTriggerInputReleased(PlayerHand.HandType pHandType)
	{
		base.OnTriggerInputReleased(pHandType);
		// Only a release by the hand that started the pullback cancels it. The knife then falls
		// freely with reduced speed.
		if (this._wantsToEquip == null || pHandType != this._wantsToEquip.handType)
		{
			return;
		}
		this._wantsToEquip = null;
		this.OnReleaseBeforeAtHand();
	}

	public override void EquipWeapon(PlayerHand pHand)
	{
		// Nothing happens while the hand is busy or a menu is open.
		if (!pHand.IsHandEmpty(!Util.UsesGripAsEquip()) || GameHandler.INSTANCE.IsInMenu())
		{
			return;
		}
		// A parked knife skips the pullback and appears directly in the hand. A knife lying in the
		// world is instead marked as wanted, and Update pulls it in each frame.
		if (this._knifeDisabled)
		{
			this.EnableKnife();
			this.ActivateJointLock(true);
			this.RefreshKnife(pHand.transform.rotation);
			base.EquipWeapon(pHand);
			this.networkedKnifeSoundState = SOUND_STATE_EQUIP;
			return;
		}
		this._wantsToEquip = pHand;
		this.networkedKnifeSoundState = SOUND_STATE_PULLBACK;
	}

	private void ActivateJointLock(bool activate)
	{
		ConfigurableJointMotion motion = activate ? ConfigurableJointMotion.Locked : ConfigurableJointMotion.Free;
		// xMotion alone stands for all six axes, because this method always sets all six together.
		// When it already matches, nothing is written.
		if (this.configurableJoint && this.configurableJoint.xMotion != motion)
		{
			this.configurableJoint.xMotion = motion;
			this.configurableJoint.yMotion = motion;
			this.configurableJoint.zMotion = motion;
			this.configurableJoint.angularXMotion = motion;
			this.configurableJoint.angularYMotion = motion;
			this.configurableJoint.angularZMotion = motion;
		}
	}

	public override void UnequipWeapon()
	{
		this._wantsToEquip = null;
		// Unequipping while held throws the knife. The pending-equip hand is cleared first, so an
		// unequip during pullback simply stops the pullback.
		if (this._equippedHand)
		{
			this.OnThrow(this.EquippedHand);
		}
		this._equippedHand = null;
	}

	private void Awake()
	{
		this.bladeCreator = base.GetComponent<BladeCreator>();
		this.bladeCreator.CreateItemMesh();
		this._trailMaterial = this.trail.GetComponent<TrailRenderer>().material;
		this.velocityEstimatorLeft = GameHandler.INSTANCE.playerController.leftHand.velocityEstimator;
		this.velocityEstimatorRight = GameHandler.INSTANCE.playerController.rightHand.velocityEstimator;
		this.meshRenderer = base.GetComponentInChildren<MeshRenderer>();
		// The velocity estimators come from the local player's hands. PostInit runs one second
		// later, and only then is the knife parked.
		base.Invoke("PostInit", 1f);
	}

	private void PostInit()
	{
		if (GameHandler.INSTANCE.inventory.currentPrimaryWeapon != null)
		{
			// The knife ignores collisions with every collider of the current primary weapon,
			// which keeps the two weapons from hitting each other.
			this.IgnoreCollisions(GameHandler.INSTANCE.inventory.currentPrimaryWeapon.GetComponentsInChildren<Collider>());
		}
		this.DisableKnife();
	}

	public void DisableKnife()
	{
		// Parking places the knife at (1000,1000,1000) with its collider off and all motion
		// frozen. _knifeDisabled tells EquipWeapon to spawn it straight into the hand.
		base.transform.position = Vector3.one * 1000f;
		this.coll.enabled = false;
		this._knifeDisabled = true;
		this.rigidb.useGravity = false;
		this.rigidb.constraints = (RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezePositionZ | RigidbodyConstraints.FreezeRotation);
		this.networkedKnifeSoundState = SOUND_STATE_NONE;
	}

	public void EnableKnife()
	{
		this.coll.enabled = true;
		this._knifeDisabled = false;
		this.rigidb.useGravity = true;
		this.rigidb.constraints = RigidbodyConstraints.None;
	}

	private void Update()
	{
		// Runs on every peer. Comparing against the last value seen means each state change plays
		// its sound once, even though the networked byte stays set across frames.
		if (this._lastNetworkedKnifeSoundState != this.networkedKnifeSoundState)
		{
			switch (this.networkedKnifeSoundState)
			{
			case SOUND_STATE_NONE:
				this.spinAudioSource.Stop();
				break;
			case SOUND_STATE_EQUIP:
				this.spinAudioSource.Stop();
				AudioManager.INSTANCE.PlaySoundLocal(this.equipSound, base.transform.position, 1f, 1f, base.transform);
				break;
			case SOUND_STATE_PULLBACK:
				AudioManager.INSTANCE.PlaySoundLocal(this.pullbackSound, base.transform.position, 1f, 1f, null);
				break;
			case SOUND_STATE_THROW:
				this.spinAudioSource.Play();
				AudioManager.INSTANCE.PlaySoundLocal(this.throwSound, base.transform.position, 1f, 1f, null);
				break;
			}
			this._lastNetworkedKnifeSoundState = this.networkedKnifeSoundState;
		}
		// Everything below is input and physics for the owning player only, and it pauses while
		// the knife is parked or the player is dead.
		if (!base.HasStateAuthority)
		{
			return;
		}
		if (this._knifeDisabled)
		{
			return;
		}
		if (GI.playerLiving != null && GI.playerLiving.isDead)
		{
			return;
		}
		if (this._wantsToEquip != null)
		{
			this.MoveTowardsHand(this._wantsToEquip.transform.position);
		}
		// Each queue holds at most velocityHistoryDelay samples. With the default of 2, after this
		// frame it holds [previous, current], so Peek in OnThrow returns the hand velocity from
		// one frame before.
		if (this._velocityHistoryLeft != null && this.velocityEstimatorLeft != null)
		{
			this._velocityHistoryLeft.Enqueue(this.velocityEstimatorLeft.GetVelocityEstimate());
			if (this._velocityHistoryLeft.Count > this.velocityHistoryDelay)
			{
				this._velocityHistoryLeft.Dequeue();
			}
		}
		if (this._velocityHistoryRight != null && this.velocityEstimatorRight != null)
		{
			this._velocityHistoryRight.Enqueue(this.velocityEstimatorRight.GetVelocityEstimate());
			if (this._velocityHistoryRight.Count > this.velocityHistoryDelay)
			{
				this._velocityHistoryRight.Dequeue();
			}
		}
	}

	/// <summary>
	/// Fills the right-hand queue so that OnThrow's Peek returns pVelocity. OnThrow reads only the
	/// direction from this queue; the throw speed still comes from the live estimator.
	/// </summary>
	public void SpoofVelocityHistoryForMockController(Vector3 pVelocity)
	{
		this._velocityHistoryRight.Clear();
		for (int i = 0; i < this.velocityHistoryDelay; i++)
		{
			this._velocityHistoryRight.Enqueue(pVelocity);
		}
	}

	public void IgnoreCollisions(Collider[] _colls)
	{
		foreach (Collider other in _colls)
		{
			Physics.IgnoreCollision(other, this.coll);
		}
	}

	public override void SetTrailEmission(Color c, float intensity, float weight = 0.8f)
	{
		if (this._trailMaterial)
		{
			// The current emission is blended toward c times intensity. Example: black, white,
			// intensity 2 and weight 0.8 give (1.6,1.6,1.6).
			Color a = this._trailMaterial.GetColor(ThrowingKnifeBase._emissionColor);
			a = Color.Lerp(a, c * intensity, weight);
			this._trailMaterial.SetColor(ThrowingKnifeBase._emissionColor, a);
			this._trailMaterial.EnableKeyword("_EMISSION");
		}
	}

	public override void SetTrailColor(Color c, float weight = 0.8f)
	{
		if (this._trailMaterial)
		{
			Color a = this._trailMaterial.GetColor(ThrowingKnifeBase._baseColor);
			a = Color.Lerp(a, c, weight);
			this._trailMaterial.SetColor(ThrowingKnifeBase._baseColor, a);
		}
	}

	public void FixedUpdate()
	{
		if (!base.HasStateAuthority)
		{
			return;
		}
		if (this._knifeDisabled || this.rigidb == null)
		{
			return;
		}
		if (GameHandler.INSTANCE.playerLiving.isDead)
		{
			return;
		}
		// While stuck, the knife copies the helper's pose each physics step, so it rides along
		// with a moving target. It stops once the stuck-to living target dies.
		if (this._stuckTo.Item1 != null && this._stuckToHelperObject != null && (this._stuckTo.Item2 == null || !this._stuckTo.Item2.isDead))
		{
			base.transform.position = this._stuckToHelperObject.transform.position;
			base.transform.rotation = this._stuckToHelperObject.transform.rotation;
		}
		else if (this.rigidb.constraints == (RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezePositionZ | RigidbodyConstraints.FreezeRotation))
		{
			this.rigidb.constraints = RigidbodyConstraints.None;
			this.coll.isTrigger = false;
		}
		// During flight the collider stays off while the knife is inside a box around the player:
		// within 0.5 horizontally of the body centre and 1.25 vertically of the headset. Example:
		// offsets of 0.3, 0.2 and 0.6 keep it off.
		if (this.spinAudioSource.isPlaying && this._stuckTo.Item1 == null)
		{
			Vector3 centerInWorld = GameHandler.INSTANCE.playerLiving.GetCenterInWorld();
			this.coll.enabled = (Mathf.Abs(base.transform.position.x - centerInWorld.x) > 0.5f || Mathf.Abs(base.transform.position.z - centerInWorld.z) > 0.5f || Mathf.Abs(base.transform.position.y - GameHandler.INSTANCE.playerHeadset.position.y) > 1.25f);
		}
	}

	private void OnTriggerEnter(Collider other)
	{
		if (!base.HasStateAuthority || GI.playerLiving.isDead)
		{
			return;
		}
		// Trigger contacts count only during pullback, when the collider is a trigger. Only
		// rigidbodies tagged Enemy, DestroyProp, Bullet or DungeonTorch pass.
		if (this._gettingPulledBack && other.attachedRigidbody != null && !other.isTrigger)
		{
			if (!other.attachedRigidbody.CompareTag("Enemy"))
			{
				if (!other.attachedRigidbody.CompareTag("DestroyProp"))
				{
					if (!other.attachedRigidbody.CompareTag("Bullet"))
					{
						if (!other.attachedRigidbody.CompareTag("DungeonTorch"))
						{
							return;
						}
					}
				}
			}
			// The impact effect plays for any accepted tag before the checks below. An object that
			// takes no damage still shows the effect.
			GameHandler.INSTANCE.impactHandler.CreateImpactAt(other.sharedMaterial, base.transform.position, 4, false, 1f, ImpactHandler.IMPACT_TYPE.KNIFE);
			ItemBase component = other.attachedRigidbody.GetComponent<ItemBase>();
			if (component)
			{
				if (component.IsInInventory)
				{
					return;
				}
				if (component is ItemFood)
				{
					return;
				}
			}
			// Falls back to the enemy linked through EnemyBaseReference when the rigidbody has no
			// LivingBase itself.
			LivingBase livingBase = other.attachedRigidbody.GetComponent<LivingBase>();
			if (livingBase == null && other.attachedRigidbody.GetComponent<EnemyBaseReference>() != null)
			{
				livingBase = other.attachedRigidbody.GetComponent<EnemyBaseReference>().enemy;
			}
			if (!livingBase)
			{
				return;
			}
			if (!livingBase.IsValid())
			{
				return;
			}
			if (livingBase.hitCooldownTimerSecondary > 0f)
			{
				return;
			}
			// Health of exactly 0 still passes this check; only negative health skips the hit.
			if (livingBase.Health < 0)
			{
				return;
			}
			if (livingBase.IsInvincible)
			{
				return;
			}
			if (other.GetComponent<ArmorPiece>() != null)
			{
				return;
			}
			ArmoredPart armoredPart = other.GetComponent<ArmoredPart>();
			if (armoredPart != null && !armoredPart.CanHitPart())
			{
				return;
			}
			ItemInterpreter.HitInfos lHitInfos = new ItemInterpreter.HitInfos
			{
				entity = livingBase,
				hitPosition = base.transform.position,
				damage = (float)this.pullbackDamage,
				usedWeapon = this
			};
			// Three modding events run in order, and each can rewrite the damage. Both the return
			// value and the setter callback write back into lHitInfos.
			lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onSecondaryHitEntity, lHitInfos.damage, delegate(float v)
			{
				lHitInfos.damage = v;
			}, lHitInfos);
			lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onWeaponHitEntity, lHitInfos.damage, delegate(float v)
			{
				lHitInfos.damage = v;
			}, lHitInfos);
			lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onRangedHitEntity, lHitInfos.damage, delegate(float v)
			{
				lHitInfos.damage = v;
			}, lHitInfos);
			// Clamps the damage to 0–32767 so it fits a short. Here the adjusted value only feeds
			// the predicted-death check below, while DoHit receives pullbackDamage.
			lHitInfos.damage = Mathf.Clamp(lHitInfos.damage, 0f, short.MaxValue);
			// When the hit would bring network health to zero or below, the destroy animation
			// starts locally ahead of the networked result. Example: health 3, damage 5 gives −2.
			if (livingBase.predictDestroyAnimation && livingBase.NetworkLivingInfoRef.networkHealth - lHitInfos.damage <= 0f && livingBase.IsDoHitValid(DamageType.PLAYER_SECONDARY_NO_KNOCKBACK))
			{
				livingBase.OnPredictDeathLocal();
			}
			livingBase.DoHit(this.networkObject, this.pullbackDamage, DamageType.PLAYER_SECONDARY_NO_KNOCKBACK, base.transform.position, false);
		}
	}

	private void OnCollisionEnter(Collision pCollision)
	{
		if (this.rigidb == null)
		{
			return;
		}
		// A knife that is already stuck, or that touches a player-tagged object, is ignored.
		if (this._stuckTo.Item1 || Util.IsPlayerTag(pCollision.transform.gameObject))
		{
			return;
		}
		if (GI.playerLiving.isDead)
		{
			return;
		}
		Transform transform = pCollision.transform;
		this.networkedKnifeSoundState = SOUND_STATE_NONE;
		// Impact volume grows linearly with relative speed up to 5. Example: 2.5 gives 0.5, and
		// anything from 5 upward gives 1.
		float impactVolume = Mathf.Min(1f, pCollision.relativeVelocity.magnitude / 5f);
		if (base.HasStateAuthority && pCollision.collider.sharedMaterial != null)
		{
			// The authority fills the networked impact and plays it at once. Other peers play it
			// when the value reaches OnNetworkedEncodedImpactChanged.
			this.NetworkImpactInfo.amountParticles = 8;
			this.NetworkImpactInfo.volume = impactVolume;
			this.NetworkImpactInfo.impactType = ImpactHandler.IMPACT_TYPE.KNIFE;
			this.NetworkImpactInfo.position = pCollision.GetContact(0).point;
			this.NetworkImpactInfo.physicsMaterialId = GI.impactHandler.GetIndexFromPhysicsMaterial(pCollision.collider.sharedMaterial);
			GI.impactHandler.CreateImpactFromNetworked(this.NetworkImpactInfo);
		}
		if (!base.HasStateAuthority)
		{
			return;
		}
		GI.InvokeModdingEvent(GI.e_onRangedWeaponCollide, new object[]
		{
			this,
			pCollision
		});
		// On any non-bullet hit the knife is nudged 5 cm toward the contact, then frozen and made
		// a trigger. The helper object is reused across throws. It is reparented to the hit
		// collider, keeping its world pose, so FixedUpdate can follow it.
		if (!transform.CompareTag("Bullet"))
		{
			base.transform.position += (pCollision.GetContact(0).point - base.transform.position).normalized * 0.05f;
			this.rigidb.linearVelocity = Vector3.zero;
			this.rigidb.constraints = (RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezePositionZ | RigidbodyConstraints.FreezeRotation);
			this.coll.isTrigger = true;
			if (this._stuckToHelperObject == null)
			{
				this._stuckToHelperObject = new GameObject("STUCK HELPER");
			}
			this._stuckToHelperObject.transform.position = base.transform.position;
			this._stuckToHelperObject.transform.rotation = base.transform.rotation;
			this._stuckToHelperObject.transform.SetParent(pCollision.collider.transform, true);
			this._stuckTo = new ValueTuple<Transform, LivingBase>(transform, transform.GetComponentInParent<LivingBase>());
		}
		// Damage requires dealsHitDamage and the same four tags as the pullback path.
		if (!this.dealsHitDamage)
		{
			return;
		}
		if (!transform.CompareTag("Enemy"))
		{
			if (!transform.CompareTag("DestroyProp"))
			{
				if (!transform.CompareTag("Bullet"))
				{
					if (!transform.CompareTag("DungeonTorch"))
					{
						return;
					}
				}
			}
		}
		LivingBase livingBase = pCollision.rigidbody != null ? pCollision.rigidbody.GetComponent<LivingBase>() : null;
		if (livingBase == null && pCollision.rigidbody != null && pCollision.rigidbody.GetComponent<EnemyBaseReference>() != null)
		{
			livingBase = pCollision.rigidbody.GetComponent<EnemyBaseReference>().enemy;
		}
		// An object with no LivingBase, on cooldown, below zero health, invincible or invalid
		// takes no hit, although the knife has already stuck to it.
		if (!livingBase || livingBase.hitCooldownTimerSecondary > 0f || livingBase.Health < 0 || livingBase.IsInvincible || !livingBase.IsValid())
		{
			return;
		}
		ArmorPiece component = pCollision.collider.GetComponent<ArmorPiece>();
		// An armour piece absorbs the hit. It gets an effect hit with the rounded base damage, no
		// multipliers, and no DoHit call.
		if (component != null)
		{
			component.DoEffectHit((short)Mathf.RoundToInt(this.damageStat.GetValueFloat(false, Array.Empty<string>())), DamageType.PLAYER_SECONDARY_NO_KNOCKBACK);
			return;
		}
		ArmoredPart armoredPart = pCollision.collider.GetComponent<ArmoredPart>();
		if (armoredPart != null && !armoredPart.CanHitPart())
		{
			return;
		}
		ItemInterpreter.HitInfos lHitInfos = new ItemInterpreter.HitInfos
		{
			entity = livingBase,
			hitPosition = pCollision.GetContact(0).point,
			damage = this.damageStat.GetValueFloat(false, Array.Empty<string>()),
			usedWeapon = this
		};
		// Damage is base stat × collider multiplier × crit damage (crits apply only to enemies).
		// Example: 10 × 2 × 1.5 = 30 before the modding events.
		DamageMultiplier component2 = pCollision.collider.GetComponent<DamageMultiplier>();
		if (component2)
		{
			lHitInfos.damage *= component2.multiplier;
		}
		lHitInfos.isCritical = false;
		if (livingBase.IsEnemy() && Util.IsValid(this.criticalChanceStat.GetValueFloat(false, Array.Empty<string>())))
		{
			lHitInfos.damage *= GI.playerLiving.CritDamage.GetValueFloat(false, Array.Empty<string>());
			lHitInfos.isCritical = true;
			AudioManager.INSTANCE.PlaySoundLocal("critical_hit", pCollision.GetContact(0).point, 1f, 1f, null);
		}
		lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onSecondaryHitEntity, lHitInfos.damage, delegate(float v)
		{
			lHitInfos.damage = v;
		}, lHitInfos);
		lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onWeaponHitEntity, lHitInfos.damage, delegate(float v)
		{
			lHitInfos.damage = v;
		}, lHitInfos);
		lHitInfos.damage = GI.InvokeModdingEventFloat(GI.e_onRangedHitEntity, lHitInfos.damage, delegate(float v)
		{
			lHitInfos.damage = v;
		}, lHitInfos);
		lHitInfos.damage = Mathf.Clamp(lHitInfos.damage, 0f, short.MaxValue);
		if (livingBase.predictDestroyAnimation && livingBase.NetworkLivingInfoRef.networkHealth - lHitInfos.damage <= 0f && livingBase.IsDoHitValid(DamageType.PLAYER_SECONDARY_NO_KNOCKBACK))
		{
			livingBase.OnPredictDeathLocal();
		}
		HitReactionReference component3 = livingBase.GetComponent<HitReactionReference>();
		if (component3 != null)
		{
			component3.DoHitReaction(pCollision.collider, pCollision.GetContact(0).normal, pCollision.GetContact(0).point);
		}
		// Rounding is safe for a short because of the clamp just above.
		short roundedDamage = (short)Mathf.RoundToInt(lHitInfos.damage);
		livingBase.DoHit(this.networkObject, roundedDamage, DamageType.PLAYER_SECONDARY_NO_KNOCKBACK, pCollision.GetContact(0).point, lHitInfos.isCritical);
	}

	public override void UpdateWeaponColors(Color region0, Color region1, Color region2, Color region3, Color region4, Color region5, Color region6, bool history = true)
	{
		this.bladeCreator.UpdateWeaponColors(0, 1f, region0, false, false, history);
		this.bladeCreator.UpdateWeaponColors(1, 1f, region1, false, false, history);
		this.bladeCreator.UpdateWeaponColors(2, 1f, region2, false, false, history);
		this.bladeCreator.UpdateWeaponColors(3, 1f, region3, false, false, history);
		this.bladeCreator.UpdateWeaponColors(4, 1f, region4, false, false, history);
		this.bladeCreator.UpdateWeaponColors(5, 1f, region5, false, false, history);
		this.bladeCreator.UpdateWeaponColors(6, 1f, region6, false, true, history);
	}

	public void EnableCollision(bool enable)
	{
		// true makes the collider solid; false turns it into a trigger.
		this.coll.isTrigger = !enable;
	}

	public void OnThrow(PlayerHand _hand)
	{
		if (!base.HasStateAuthority)
		{
			return;
		}
		// The joint is released before any early return, so the knife leaves the hand even when no
		// throw follows (paused game or empty history).
		Quaternion rotation = base.transform.rotation;
		this.configurableJoint.connectedBody = null;
		this.ActivateJointLock(false);
		bool isRightHand = _hand.handType == PlayerHand.HandType.Right;
		if (Time.timeScale == 0f)
		{
			return;
		}
		if (isRightHand && this._velocityHistoryRight.Count <= 0)
		{
			return;
		}
		if (!isRightHand && this._velocityHistoryLeft.Count <= 0)
		{
			return;
		}
		this.coll.isTrigger = false;
		Vector3 normalized = GameHandler.INSTANCE.playerHeadset.transform.forward;
		Vector3 vector = (isRightHand ? this._velocityHistoryRight.Peek() : this._velocityHistoryLeft.Peek()).normalized;
		Vector3 velocityEstimate = isRightHand ? this.velocityEstimatorRight.GetVelocityEstimate() : this.velocityEstimatorLeft.GetVelocityEstimate();
		float magnitude = velocityEstimate.magnitude;
		// The throw direction blends the hand direction (from the history queue) toward the
		// headset forward by aimAssistFactor. It is scaled by the live hand speed times
		// throwStrength. Example: speed 3 and strength 4.2 give 12.6 times the blended vector.
		Vector3 linearVelocity = Vector3.Lerp(vector, normalized, this.aimAssistFactor) * (magnitude * this.throwStrength);
		this.rigidb.linearVelocity = linearVelocity;
		// A flick slower than 2 units per second does not count as a throw; the knife is parked
		// instead.
		if (velocityEstimate.magnitude < 2f)
		{
			this.DisableKnife();
			return;
		}
		base.transform.forward = this.rigidb.linearVelocity.normalized;
		base.transform.rotation = rotation;
		// Spins the knife at 300 around its local X axis for the spinning flight. The spin sound
		// plays while the networked state is THROW.
		this.rigidb.angularVelocity = base.transform.TransformDirection(new Vector3(1f, 0f, 0f)) * 300f;
		this.networkedKnifeSoundState = SOUND_STATE_THROW;
		// Pitches the velocity by Settings.THROWING_KNIFE_ANGLE degrees around the knife's right
		// axis.
		this.rigidb.linearVelocity = Quaternion.AngleAxis(Settings.THROWING_KNIFE_ANGLE, base.transform.right) * this.rigidb.linearVelocity;
		GI.InvokeModdingEvent(GI.e_onKnifeThrow, Array.Empty<object>());
		BhapticsLibrary.Play(isRightHand ? "grabobject_right" : "grabobject_left", 0, 1f, 1f, 0f, 0f);
		GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.TOTAL_AMOUNT_OF_KNIFE_THROWN, 1);
	}

	public void SpawnAdditionalKnife(float _velocityMultiplier, Vector3 _offset)
	{
	}

	public void RefreshKnife(Quaternion goalRot)
	{
		// Resets the knife to its held state: not stuck, not pulled back, motionless, unparented
		// and facing goalRot. The collider is a trigger, so contacts while held go to
		// OnTriggerEnter, which acts only during pullback.
		this._stuckTo = new ValueTuple<Transform, LivingBase>(null, null);
		this.networkedKnifeSoundState = SOUND_STATE_NONE;
		this.coll.isTrigger = true;
		this._gettingPulledBack = false;
		this.rigidb.linearVelocity = Vector3.zero;
		this.rigidb.angularVelocity = Vector3.zero;
		this.rigidb.constraints = RigidbodyConstraints.None;
		base.transform.parent = null;
		base.transform.rotation = goalRot;
		// Moves the trail to the rigidbody's centre of mass, so the trail follows the point the
		// spin turns around.
		this.trail.localPosition = this.rigidb.centerOfMass;
		this.rigidb.useGravity = this.hasGravity;
		this.rigidb.linearDamping = 0f;
		GI.InvokeModdingEvent(GI.e_onKnifeInHand, Array.Empty<object>());
	}

	public void OnReleaseBeforeAtHand()
	{
		// Cancelling a pullback mid-air makes the knife solid and subject to gravity again. It
		// keeps 40% of its speed, so 24 becomes 9.6.
		this._stuckTo = new ValueTuple<Transform, LivingBase>(null, null);
		this.rigidb.constraints = RigidbodyConstraints.None;
		this.coll.isTrigger = false;
		this.rigidb.useGravity = this.hasGravity;
		this._gettingPulledBack = false;
		this.rigidb.linearVelocity *= 0.4f;
	}

	public void MoveTowardsHand(Vector3 goalPos)
	{
		// Runs every frame while a hand wants the knife. Each call overwrites the velocity with a
		// straight line toward the hand, so the path bends as the hand moves. The trigger collider
		// lets OnTriggerEnter deal pullback damage to anything passed through.
		this.ActivateJointLock(false);
		this.rigidb.linearDamping = 0.2f;
		this.rigidb.constraints = RigidbodyConstraints.None;
		this._stuckTo = new ValueTuple<Transform, LivingBase>(null, null);
		this._gettingPulledBack = true;
		this.coll.isTrigger = true;
		this.rigidb.useGravity = false;
		if (!this.rigidb.isKinematic)
		{
			this.rigidb.linearVelocity = (goalPos - base.transform.position).normalized * this.pullbackSpeed;
		}
		float distanceToHand = Vector3.Distance(base.transform.position, goalPos);
		// The haptic strength is min(1, 15 − d/15). Example: at 6 units it is 14.6, clamped to 1.
		GameHandler.INSTANCE.DoHapticPulse(this._wantsToEquip.handType, Mathf.Min(1f, 15f - distanceToHand / 15f), 0.1f, 0.01f);
		// The pull completes when the knife is farther than 20 (snap), or when it is within 0.15
		// plus one step of travel. Example: if DELTA_TIME is 0.02, 0.15 + 24 × 0.02 = 0.63.
		if (distanceToHand > 20f || distanceToHand < 0.15f + this.rigidb.linearVelocity.magnitude * GameHandler.DELTA_TIME)
		{
			// RefreshKnife must run before base.EquipWeapon, and _wantsToEquip is read before it
			// is cleared.
			this.RefreshKnife(this._wantsToEquip.transform.rotation);
			this.networkedKnifeSoundState = SOUND_STATE_EQUIP;
			GameHandler.INSTANCE.DoHapticPulse(this._wantsToEquip.handType, 1f, 0.07f, 0.01f);
			base.EquipWeapon(this._wantsToEquip);
			this._wantsToEquip = null;
			this.ActivateJointLock(true);
		}
	}

	private static readonly int _emissionColor = Shader.PropertyToID("_EmissionColor");

	private static readonly int _baseColor = Shader.PropertyToID("_BaseColor");

	/// <summary>
	/// Networked sound states: NONE stops the spin sound, EQUIP and PULLBACK play one-shots, and
	/// THROW starts the spin sound.
	/// </summary>
	public const byte SOUND_STATE_NONE = 0;

	public const byte SOUND_STATE_EQUIP = 1;

	public const byte SOUND_STATE_PULLBACK = 2;

	public const byte SOUND_STATE_THROW = 3;

	[Header("Audio Settings")]
	public string throwSound;

	public string pullbackSound;

	[Header("Knife Settings")]
	public float aimAssistFactor = 0.5f;

	public Transform trail;

	public Transform defaultParticles;

	public AudioSource spinAudioSource;

	public CapsuleCollider coll;

	/// <summary>
	/// Speed assigned every frame while the knife is pulled toward the hand.
	/// </summary>
	public float pullbackSpeed = 24f;

	/// <summary>
	/// Damage dealt by DoHit to targets passed through during pullback.
	/// </summary>
	public short pullbackDamage = 1;

	/// <summary>
	/// The length cap of each velocity queue. It sets how many frames back the throw direction is
	/// sampled.
	/// </summary>
	public int velocityHistoryDelay = 2;

	/// <summary>
	/// Multiplier from live hand speed to throw speed.
	/// </summary>
	public float throwStrength = 4.2f;

	[NonSerialized]
	public VelocityEstimator velocityEstimatorLeft;

	[NonSerialized]
	public VelocityEstimator velocityEstimatorRight;

	private System.Collections.Generic.Queue<Vector3> _velocityHistoryLeft = new(), _velocityHistoryRight = new();

	[NonSerialized]
	public new MeshRenderer meshRenderer;

	[NonSerialized]
	public bool hasGravity = true;

	[HideInInspector]
	public BladeCreator bladeCreator;

	[HideInInspector]
	public bool dealsHitDamage = true;

	private Material _trailMaterial;

	/// <summary>
	/// Holds the hit transform and its LivingBase parent, if any. A null transform means the knife
	/// is not stuck.
	/// </summary>
	private ValueTuple<Transform, LivingBase> _stuckTo = new ValueTuple<Transform, LivingBase>(null, null);

	/// <summary>
	/// A helper object parented to the hit collider. FixedUpdate copies its pose while the knife is
	/// stuck.
	/// </summary>
	private GameObject _stuckToHelperObject;

	/// <summary>
	/// True between the first MoveTowardsHand call and a refresh or release. It gates damage in
	/// OnTriggerEnter.
	/// </summary>
	private bool _gettingPulledBack;

	/// <summary>
	/// True while parked at the far point; Update and FixedUpdate skip all physics then.
	/// </summary>
	private bool _knifeDisabled;

	/// <summary>
	/// The hand pulling the knife in. When it is non-null, Update calls MoveTowardsHand each frame.
	/// </summary>
	private PlayerHand _wantsToEquip;

	[Networked]
	public byte networkedKnifeSoundState { get; set; }

	/// <summary>
	/// The last sound state this peer acted on, compared with the networked value each frame.
	/// </summary>
	private byte _lastNetworkedKnifeSoundState;
}
