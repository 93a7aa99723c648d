/// <summary>
/// Two performance tiers, with LOW_PERFORMANCE as zero and therefore the default.
/// </summary>
public enum SystemPerformance
{
    LOW_PERFORMANCE,
    HIGH_PERFORMANCE
}
