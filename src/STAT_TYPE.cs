/// <summary>
/// Stat kinds: a default plus primary and secondary damage and crit.
/// </summary>
public enum STAT_TYPE
    {
        DEFAULT,
        PRIMARY_DMG, 
        SECONDARY_DMG,
        PRIMARY_CRIT,
        SECONDARY_CRIT,
    }
