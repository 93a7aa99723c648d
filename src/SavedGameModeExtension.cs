using System;

/// <summary>
/// Extensions on top of <see cref="SavedGameMode"/> are placed here for all modes until there's a need to separate them into subclasses
/// </summary>
public static class SavedGameModeExtension
{
    /// <summary>
    /// Maps each mode to the file name prefix its saves use; any mode without an entry throws, so a
    /// new mode needs a prefix here before it is saved.
    /// </summary>
    public static string ToSaveSlotPrefix(this SavedGameMode gameMode)
    {
        return gameMode switch
        {
            SavedGameMode.Arena => "saved_arena",
            SavedGameMode.RegularDungeon => "saved_run",
            SavedGameMode.Challenge => "saved_challenge",
            _ => throw new NotImplementedException($"No prefix is defined for {gameMode}"),
        };
    }

    /// <summary>
    /// Arena keeps its own start room ceiling and player position on load; every other mode
    /// replaces the ceiling and teleports.
    /// </summary>
    public static bool ReplaceStartRoomCeilingDuringLoad(this SavedGameMode gameMode)
    {
        return gameMode != SavedGameMode.Arena;
    }

    public static bool TeleportToStartRoom(this SavedGameMode gameMode)
    {
        return gameMode != SavedGameMode.Arena;
    }
}
