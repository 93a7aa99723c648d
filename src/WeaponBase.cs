using System;
using Fusion;
using UnityEngine;

/// <summary>
/// Base of every player weapon (and of the enemy sword): it is held in a PlayerHand through the
/// weapon's ConfigurableJoint, carries the player stats its hits use, and shares its last impact
/// with the other peers through NetworkImpactInfo.
/// </summary>
public abstract class WeaponBase : ADVRNetworkBehaviour
{
    public enum WEAPON_TYPE
    {
        MELEE,
        RANGED
    }

    [Header("Weapon")]
    public WEAPON_TYPE weaponType;
    public WeaponGenerator.WeaponTier weaponTier;
    [Sound] public string equipSound;
    public VelocityEstimator handleVelocity;
    /// <summary>
    /// The estimator on the collider that cuts grass; proxies retag its object.
    /// </summary>
    public VelocityEstimator grassCutVelocityComponent;

    [Header("Equip Offsets")]
    public Vector3 extraEquipOffset;
    public float extraEquipRotation;

    [NonSerialized] public Rigidbody rigidb;
    [NonSerialized] public ConfigurableJoint configurableJoint;
    /// <summary>
    /// Set by the inventory (or the hand) from the local player's stats.
    /// </summary>
    [NonSerialized] public PlayerLiving.PlayerStat damageStat;
    [NonSerialized] public PlayerLiving.PlayerStat criticalChanceStat;

    protected PlayerHand _equippedHand;

    public PlayerHand EquippedHand => _equippedHand;
    public bool IsEquipped => _equippedHand != null;

    /// <summary>
    /// The owner fills it in place on a hit; proxies replay it.
    /// </summary>
    [Networked]
    public virtual NetworkImpactInfo NetworkImpactInfo { get; set; } = new NetworkImpactInfo();

    public void OnEnable()
    {
        rigidb = GetComponent<Rigidbody>();
        configurableJoint = GetComponent<ConfigurableJoint>();
    }

    public override void Spawned()
    {
        base.Spawned();
        OnEnable();
    }

    /// <summary>
    /// Puts the weapon on the hand's attach point and joins it there. The owner also applies the
    /// hold angle from the settings of the selected combo.
    /// </summary>
    public virtual void EquipWeapon(PlayerHand hand)
    {
        _equippedHand = hand;
        var settings = GI.mainMenu ? GI.mainMenu.settingsObject : null;
        var combo = GI.weaponComboInterpreter ? GI.weaponComboInterpreter.currentSelectedWeaponCombo : null;
        var angleKey = (GI.inventory && this == GI.inventory.currentSecondaryWeapon
            ? Settings.SECONDARY_HOLD_ANGLE
            : Settings.PRIMARY_HOLD_ANGLE) + combo?.id;
        if (HasStateAuthority && settings && settings.settings != null &&
            settings.settings.TryGetValue(angleKey, out var angleSetting) && int.TryParse(angleSetting, out var angle))
            hand.UpdateWeaponAttachmentOffsets(angle + extraEquipRotation, extraEquipOffset);

        var attach = hand.weaponAttachPoint;
        transform.SetPositionAndRotation(attach.transform.position, attach.transform.rotation);
        if (configurableJoint)
            configurableJoint.connectedBody = attach;
    }

    /// <summary>
    /// Frees the joint and parks the weapon far from the play area, where weapons also spawn.
    /// </summary>
    public virtual void UnequipWeapon()
    {
        if (configurableJoint)
            configurableJoint.connectedBody = null;
        _equippedHand = null;
        transform.position = Vector3.one * 1000f;
    }

    /// <summary>
    /// The rig turned at once: the held weapon jumps with the hand instead of being dragged round
    /// by its joint.
    /// </summary>
    public virtual void OnPlayerRotate()
    {
        if (!_equippedHand)
            return;
        var attach = _equippedHand.weaponAttachPoint.transform;
        transform.SetPositionAndRotation(attach.position, attach.rotation);
    }

    public virtual void OnTriggerInputReleased(PlayerHand.HandType handType)
    {
    }

    public virtual void UpdateWeaponMesh(Sprite shape)
    {
    }

    public abstract void UpdateWeaponColors(Color region0, Color region1, Color region2, Color region3,
        Color region4, Color region5, Color region6, bool history = true);

    public abstract void SetTrailEmission(Color c, float intensity, float weight = 0.8f);

    public abstract void SetTrailColor(Color c, float weight = 0.8f);
}
