/// <summary>
/// Weapon slot a weapon fills in its combo: the primary or the secondary weapon.
/// </summary>
public static class WeaponGenerator
{
    public enum WeaponTier
    {
        PRIMARY,
        SECONDARY
    }
}
