using System;

/// <summary>
/// Colours a relic takes on when held with one weapon combo instead of its base colours.
/// </summary>
[Serializable]
public class WeaponColorOverride
{
    public string weaponId;
    public RelicColorSet colors;
}
