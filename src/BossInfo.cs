using UnityEngine;

/// <summary>
/// Marks a boss (LivingBase.IsBoss) and names it for the boss fight announcement.
/// </summary>
public class BossInfo : MonoBehaviour
{
    /// <summary>
    /// The localization key of the name, shown as it is when no translation exists.
    /// </summary>
    public string bossName;

    public string GetLocalizedBossName() => LocalizationInterpreter.GetTranslation(bossName, bossName);
}
