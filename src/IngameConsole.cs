/// <summary>
/// State of the debug console that the world generator reads.
/// </summary>
public static class IngameConsole
{
    /// <summary>
    /// Set when the console has built debug rooms, so the next generation keeps them instead of reading the rooms
    /// from disk; the world generator clears it again.
    /// </summary>
    public static bool DID_DEBUG_ROOM_CREATION;
}
