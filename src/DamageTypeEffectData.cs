/// <summary>
/// Holds the settings for a damage-over-time effect: its total duration, the time between hits, and
/// an optional spread chance and radius. These last two default to 0 and -1 when omitted.
/// </summary>
public struct DamageTypeEffectData
{
    public DamageTypeEffectData(float totalDuration, float hitInterval, float chanceToSpread = 0, float spreadRadius = -1)
    {
        TotalDuration = totalDuration;
        HitInterval = hitInterval;
        ChanceToSpread = chanceToSpread;
        SpreadRadius = spreadRadius;
    }

    public float TotalDuration { get; set; }
    public float HitInterval { get; set; }
    public float ChanceToSpread { get; set; }
    public float SpreadRadius { get; set; }
}
