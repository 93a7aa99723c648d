using UnityEngine;

/// <summary>
/// Every part is optional; a null or empty part is skipped when applying.
/// </summary>
[System.Serializable]
public class RelicColorSet
{
    // Weapon colors
    public SerializableColor[] weaponColorsPrimary;
    /// <summary>
    /// At most seven entries are used; missing ones become Color.clear.
    /// </summary>
    public SerializableColor[] weaponColorsSecondary;

    // Trail colors
    public SerializableColor trailColorPrimary;
    public SerializableColor trailColorSecondary;

    // Trail emission
    public TrailEmissionData trailEmissionPrimary;
    public TrailEmissionData trailEmissionSecondary;

    public bool HasPrimaryWeaponColors =>
        weaponColorsPrimary != null && weaponColorsPrimary.Length > 0;
    public bool HasSecondaryWeaponColors =>
        weaponColorsSecondary != null && weaponColorsSecondary.Length > 0;
    public bool HasPrimaryTrailColor => trailColorPrimary != null;
    public bool HasSecondaryTrailColor => trailColorSecondary != null;
    public bool HasPrimaryTrailEmission => trailEmissionPrimary != null;
    public bool HasSecondaryTrailEmission => trailEmissionSecondary != null;

    /// <summary>
    /// When false, TryApplyColors applies nothing and returns false.
    /// </summary>
    public bool HasAnyColors => HasPrimaryWeaponColors ||
                                 HasSecondaryWeaponColors ||
                                 HasPrimaryTrailColor ||
                                 HasSecondaryTrailColor ||
                                 HasPrimaryTrailEmission ||
                                 HasSecondaryTrailEmission;
}
