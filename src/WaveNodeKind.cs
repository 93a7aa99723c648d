/// <summary>
/// What an arena wave node does when it is reached.
/// </summary>
public enum WaveNodeKind
{
    ENEMIES,
    RELICS,
    CURSES,
    DECIDE,
    REGION_CHANGE,
    FORCE_SHAPESHIFT,
    NEW_GAME_PLUS
}
