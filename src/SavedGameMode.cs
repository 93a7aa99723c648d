/// <summary>
/// Saved game mode stored in one byte; Unknown is zero, the default for unset data.
/// </summary>
public enum SavedGameMode : byte {
    Unknown = 0,
    RegularDungeon = 1,
    Arena = 2,
    Challenge = 3,
}
