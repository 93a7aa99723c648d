/*
 * Adds 1 to a chosen player statistic when the linked LivingBase dies.
 */
using UnityEngine;

public class IncreaseUnlockVal : MonoBehaviour
{
    public enum INCREASE_TYPE
    {
        ON_DEATH = 0
    }

    public INCREASE_TYPE increaseType;
    public LivingBase livingBase;
    public PlayerStatistics.STATISTIC statisticToIncrease;

    private void Start()
    {
        if (increaseType == INCREASE_TYPE.ON_DEATH)
        {
            livingBase.DeathEventNetwork += LivingBase_DeathEvent;
        }
    }

    private void LivingBase_DeathEvent(LivingBase living)
    {
        if (increaseType == INCREASE_TYPE.ON_DEATH)
        {
            // Unsubscribing here means a single Start subscription counts at most one death.
            livingBase.DeathEventNetwork -= LivingBase_DeathEvent;
        }

        GameHandler.INSTANCE.playerStatistics.IncreasePlayerStatistic(statisticToIncrease, 1);
    }
}
