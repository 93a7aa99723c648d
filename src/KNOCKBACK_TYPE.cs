/// <summary>
/// Two knockback kinds, with DEFAULT as the zero value.
/// </summary>
public enum KNOCKBACK_TYPE
    {
        DEFAULT,
        FORCE_PUSH,
    }
