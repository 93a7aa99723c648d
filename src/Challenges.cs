/// <summary>
/// Holds one public string constant per challenge identifier; each name ends in _DELVE and each
/// value is that name in lower case.
/// </summary>
public class Challenges
{
    public const string ALCHEMIST_DELVE = "alchemist_delve";
    public const string ASCETIC_DELVE = "ascetic_delve";
    public const string BERSERKER_DELVE = "berserker_delve";
    public const string BIOLOGIST_DELVE = "biologist_delve";
    public const string CARTOGRAPHER_DELVE = "cartographer_delve";
    public const string GAMBLER_DELVE = "gambler_delve";
    public const string HUNTER_DELVE = "hunter_delve";
    public const string PENITENT_DELVE = "penitent_delve";
}
