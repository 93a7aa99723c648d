/*
 * Groups one relic's optional color settings for weapons, trails and trail emission. The Has
 * properties tell ApplyColorSet which groups to send, and HasAnyColors tells TryApplyColors
 * whether to apply anything.
 */
using UnityEngine;

[System.Serializable]
public class RelicColorSet
{
    // Weapon colors
    public SerializableColor[] weaponColorsPrimary;
    public SerializableColor[] weaponColorsSecondary;

    // Trail colors
    public SerializableColor trailColorPrimary;
    public SerializableColor trailColorSecondary;

    // Trail emission
    public TrailEmissionData trailEmissionPrimary;
    public TrailEmissionData trailEmissionSecondary;

    /// <summary>
    /// Any non-empty array counts as set, even if every color in it is zero.
    /// </summary>
    public bool HasPrimaryWeaponColors =>
        weaponColorsPrimary != null && weaponColorsPrimary.Length > 0;
    public bool HasSecondaryWeaponColors =>
        weaponColorsSecondary != null && weaponColorsSecondary.Length > 0;
    // Unity's JsonUtility fills an omitted part with a default object, not null, so an all-zero
    // part counts as empty too.
    public bool HasPrimaryTrailColor => !IsEmpty(trailColorPrimary);
    public bool HasSecondaryTrailColor => !IsEmpty(trailColorSecondary);
    public bool HasPrimaryTrailEmission => !IsEmpty(trailEmissionPrimary);
    public bool HasSecondaryTrailEmission => !IsEmpty(trailEmissionSecondary);

    static bool IsEmpty(SerializableColor c) => c == null || (c.r == 0 && c.g == 0 && c.b == 0 && c.a == 0);
    /// <summary>
    /// Emission is empty only when the color is empty and the intensity is zero. For example,
    /// intensity 2 with a clear color still counts as set.
    /// </summary>
    static bool IsEmpty(TrailEmissionData e) => e == null || (IsEmpty(e.color) && e.intensity == 0);

    public bool HasAnyColors => HasPrimaryWeaponColors ||
                                 HasSecondaryWeaponColors ||
                                 HasPrimaryTrailColor ||
                                 HasSecondaryTrailColor ||
                                 HasPrimaryTrailEmission ||
                                 HasSecondaryTrailEmission;
}
