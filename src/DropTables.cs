/// <summary>
/// Names of the drop tables the game reads, for mods (the "dropTables" global).
/// </summary>
public class DropTables
{
    public const string PODEST = "podest";
    public const string SECRET = "secret";
    public const string BOSS = "boss";
    public const string CHALLENGE_CHEST = "challenge_chest";
    public const string FISHING_ROD = "fishing_rod";
}
