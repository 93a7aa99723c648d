/// <summary>
/// Holds the kinds of sound a projectile emitter plays when it fires.
/// </summary>
public static class PRE_ProjectileFireBase
{
    public enum FireSoundType
    {
        BaseFire
    }
}
