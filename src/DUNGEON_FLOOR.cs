public enum DUNGEON_FLOOR
{
    /// <summary>
    /// Negative so it sorts below every real floor, which count up from zero.
    /// </summary>
    HOME_BASE = -1, //| Start of game |  Home Base, not a floor of dungeon
    DUNGEON_APPROACH = 0,
    OVERGROWN_GATEHOUSE = 1,
    INFESTED_DUNGEON = 10,
    NOXIOUS_SEWERS = 11,
    FORGOTTEN_LIBRARY = 100,
    SEALED_APOCRYPHA = 101,
    WHISPERING_ROOMS = 102,
    GLOAMING_MINES = 1000,
    LUMINOUS_DEPTHS = 1001,
    THE_CRADLE = 10000,
    WON_RUN_AREA = 100000, // Winning the game
    
    // Sub Levels
    ARENA  = 1000000,
    NONE = -10,
    
}
