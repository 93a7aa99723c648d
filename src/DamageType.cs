/*
 * Defines damage categories as small serializable values identified by a byte id, each carrying
 * knockback, cooldown, hit-splash colour and effect flags. Every predefined static type is built
 * through RegisterDamageType, which also stores it in a shared id-keyed dictionary so that
 * GetDamageTypeById can resolve a raw id back to its type. Equality and hashing use only the id.
 * Static initializers run in declaration order, so the dictionary has to be declared before the
 * registrations and the effect table after FIRE and POISON.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Serialization;
using UnityEngine;

[Serializable]
public struct DamageType
{
    public enum AFFECTS_COOLDOWN : byte
    {
        PRIMARY_COOLDOWN = 0,
        SECONDARY_COOLDOWN = 1,
        TERTIARY_COOLDOWN = 2,
        NO_COOLDOWN = 3
    }
    
    public byte id;
    public bool doKnockbackAnimations;
    /// <summary>
    /// FormerlySerializedAs lets Unity load data saved under the old field name into this renamed
    /// field.
    /// </summary>
    [FormerlySerializedAs("HitSplashColor")] public UnityEngine.Color hitSplashColor;
    public AFFECTS_COOLDOWN affectsCooldown;
    [FormerlySerializedAs("hasEffect")] public bool isEffect;

    /// <summary>
    /// Filled by RegisterDamageType as each static below initializes; it must stay declared above
    /// them or it would still be null when they register.
    /// </summary>
    public static readonly Dictionary<byte, DamageType> DamageTypesDict = new();

    /// <summary>
    /// Fallback returned by GetDamageTypeById for any id that was never registered.
    /// </summary>
    public static DamageType BASE_DEFAULT = RegisterDamageType(0, false, AFFECTS_COOLDOWN.TERTIARY_COOLDOWN, new UnityEngine.Color(1f, 0.5f, 0));
    
    public static DamageType ENEMY_TOUCH = RegisterDamageType(1, false, AFFECTS_COOLDOWN.PRIMARY_COOLDOWN);
    public static DamageType ENEMY_BULLET = RegisterDamageType(2, false, AFFECTS_COOLDOWN.PRIMARY_COOLDOWN);
    public static DamageType PIT = RegisterDamageType(3, false, AFFECTS_COOLDOWN.PRIMARY_COOLDOWN, new UnityEngine.Color(0.5f, 0, 0));
    public static DamageType TRAP = RegisterDamageType(4, false, AFFECTS_COOLDOWN.PRIMARY_COOLDOWN);
    public static DamageType DONT_SCALE_NEWGAME_PLUS = RegisterDamageType(5, false, AFFECTS_COOLDOWN.TERTIARY_COOLDOWN);
    public static DamageType POISON = RegisterDamageType(6, false, AFFECTS_COOLDOWN.TERTIARY_COOLDOWN, Color.green, true);
    public static DamageType FIRE = RegisterDamageType(7, false, AFFECTS_COOLDOWN.TERTIARY_COOLDOWN, Color.yellow, true);
    public static DamageType EXPLOSION = RegisterDamageType(8, false, AFFECTS_COOLDOWN.TERTIARY_COOLDOWN);
    
    public static DamageType PLAYER_PRIMARY_KNOCKBACK = RegisterDamageType(9, true, AFFECTS_COOLDOWN.PRIMARY_COOLDOWN);
    public static DamageType PLAYER_SECONDARY_KNOCKBACK = RegisterDamageType(10, true, AFFECTS_COOLDOWN.SECONDARY_COOLDOWN);
    public static DamageType PLAYER_TERTIARY_KNOCKBACK = RegisterDamageType(11, true, AFFECTS_COOLDOWN.TERTIARY_COOLDOWN);
    public static DamageType PLAYER_PRIMARY_NO_KNOCKBACK = RegisterDamageType(12, false, AFFECTS_COOLDOWN.PRIMARY_COOLDOWN);
    public static DamageType PLAYER_SECONDARY_NO_KNOCKBACK = RegisterDamageType(13, false, AFFECTS_COOLDOWN.SECONDARY_COOLDOWN);
    public static DamageType PLAYER_TERTIARY_NO_KNOCKBACK = RegisterDamageType(14, false, AFFECTS_COOLDOWN.TERTIARY_COOLDOWN);
    public static DamageType PLAYER_TERTIARY_NO_KNOCKBACK_NO_COOLDOWN = RegisterDamageType(15, false, AFFECTS_COOLDOWN.NO_COOLDOWN);

    /// <summary>
    /// A default (all-zero) colour is replaced with red, so every type that omits a colour, such as
    /// ENEMY_TOUCH, splashes red, and fully transparent black cannot be chosen.
    /// </summary>
    public DamageType(byte id, bool doKnockbackAnimations, AFFECTS_COOLDOWN affectsCooldown, UnityEngine.Color hitSplashColor, bool isEffect)
    {
        this.id = id;
        this.doKnockbackAnimations = doKnockbackAnimations;
        this.affectsCooldown = affectsCooldown;
        this.hitSplashColor = hitSplashColor == default? UnityEngine.Color.red: hitSplashColor;
        this.isEffect = isEffect;
    }
    
    public override bool Equals(object obj)
    {
        // Only the id is compared, so a copy with a different colour or flags still equals the
        // registered type with the same id.
        return obj is DamageType damageType && damageType.id == this.id;
    }
    
    public override int GetHashCode()
    {
        return id.GetHashCode();
    }

    public static bool operator ==(DamageType left, DamageType right)
    {
        return left.Equals(right);
    }
    
    public static bool operator !=(DamageType left, DamageType right)
    {
        return !(left == right);
    }

    public static DamageType RegisterDamageType(byte id, bool doKnockbackAnimations, AFFECTS_COOLDOWN affectsCooldown, UnityEngine.Color hitSplashColor = default, bool isEffect = false)
    {
        var newDamageType = new DamageType(id, doKnockbackAnimations, affectsCooldown, hitSplashColor, isEffect);
        // Indexer assignment means registering an id that already exists replaces the stored entry
        // instead of throwing.
        DamageTypesDict[id] = newDamageType;
        return newDamageType;
    }
    
    public static DamageType GetDamageTypeById(byte id)
    {
        return DamageTypesDict.GetValueOrDefault(id, BASE_DEFAULT);
    }
    
    public static bool IsPlayerDamage(DamageType damageType)
    {
        // Compares by id against the six player types with ids 9 to 14.
        return damageType == PLAYER_PRIMARY_KNOCKBACK || damageType == PLAYER_SECONDARY_KNOCKBACK || damageType == PLAYER_TERTIARY_KNOCKBACK || damageType == PLAYER_PRIMARY_NO_KNOCKBACK || damageType == PLAYER_SECONDARY_NO_KNOCKBACK || damageType == PLAYER_TERTIARY_NO_KNOCKBACK;
    }
    
    public bool IsSecondaryDamage()
    {
        return this == PLAYER_SECONDARY_KNOCKBACK || this == PLAYER_SECONDARY_NO_KNOCKBACK;
    }
    
    /// <summary>
    /// Keyed by id, with entries for FIRE and POISON only; it must stay below their declarations so
    /// their ids are already set when this initializer runs.
    /// </summary>
    private static readonly Dictionary<byte, DamageTypeEffectData> _effectData = new()
    {
        { FIRE.id, new DamageTypeEffectData(4.5f, 0.75f, 0.2f, 4f) },
        { POISON.id, new DamageTypeEffectData(6f, 1f, 0, -1)},
    };

    public bool TryGetEffectData(out DamageTypeEffectData effectData)
    {
        // Gives false and a default effectData for every type other than FIRE and POISON.
        return _effectData.TryGetValue(id, out effectData);
    }
}
