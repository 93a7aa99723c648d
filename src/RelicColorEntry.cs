/*
 * Holds one relic's base colors and per-weapon overrides. Weapon lookup goes through a dictionary
 * built from the list on first use, and any weapon without an override gets the base colors.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class RelicColorEntry
{
    public string relicId;
    public RelicColorSet baseColors = new ();
    public List<WeaponColorOverride> weaponOverrides = [];

    [NonSerialized]
    private Dictionary<string, WeaponColorOverride> _overrideLookup;

    public void ClearOverrideLookup()
    {
        // Forces the next lookup to rebuild from weaponOverrides, which matters after the list is
        // replaced by deserialization.
        _overrideLookup = null;
    }

    public RelicColorSet GetColorsForWeapon(string weaponId)
    {
        if (_overrideLookup == null)
        {
            _overrideLookup = new Dictionary<string, WeaponColorOverride>(StringComparer.Ordinal);
            foreach (var reference in weaponOverrides)
            {
                // When weapon ids repeat, the later override wins.
                _overrideLookup[reference.weaponId] = reference;
            }
        }

        //find override for weapon
        if (_overrideLookup.TryGetValue(weaponId, out var weaponColorOverride))
        {
            return weaponColorOverride.colors;
        }

        //if no override found fall back to basic colors
        return baseColors;
    }

    public void AddOrUpdateWeaponOverride(string weaponId, RelicColorSet colors)
    {
        if (_overrideLookup == null)
        {
            _overrideLookup = new Dictionary<string, WeaponColorOverride>(StringComparer.Ordinal);
            foreach (var reference in weaponOverrides)
            {
                _overrideLookup[reference.weaponId] = reference;
            }
        }

        if (_overrideLookup.TryGetValue(weaponId, out var existing))
        {
            // The same object sits in both the list and the dictionary, so updating it here
            // updates the list too.
            existing.colors = colors;
        }
        else
        {
            var newOverride = new WeaponColorOverride { weaponId = weaponId, colors = colors };
            weaponOverrides.Add(newOverride);
            _overrideLookup[weaponId] = newOverride;
        }
    }
}
