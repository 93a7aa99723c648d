using static PlayerStatistics;

/// <summary>
/// Configurable floor data for a single augment crystal.
/// </summary>
public class AugmentCrystalFloorData
{
    public AugmentCrystalId CrystalId { get; set; }
    public int KillRequirement { get; set; }
    public STATISTIC KillStatistic { get; set; }

    /// <summary>
    /// Values are stored as given, with no range check on killRequirement.
    /// </summary>
    public AugmentCrystalFloorData(AugmentCrystalId id, int killRequirement, STATISTIC killStatistic)
    {
        CrystalId = id;
        KillRequirement = killRequirement;
        KillStatistic = killStatistic;
    }
}
