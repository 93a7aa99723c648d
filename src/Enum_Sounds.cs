/// <summary>
/// Sound ids for AudioManager.PlaySoundLocal, for callers that name them instead of writing the id string.
/// </summary>
public static class Enum_Sounds
{
    public const string upgrade_unlock = "upgrade_unlock";
}
