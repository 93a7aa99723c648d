/*
 * Coins and keys are pickups that fly into the player and credit the player's cash or keys once
 * collected. OnSuckIn passes each non-zero amount through HandleObjectCollect. There, every script
 * listener for onPreObjectCollect may replace the amount. A positive result is then credited
 * through a callback, a throttled pickup sound plays, and the onObjectCollect listeners are told
 * the collected type.
 */
using UnityEngine;
using WattleScript.Interpreter;

public class Coin : GetSuckedInByPlayer
{
    /// <summary>
    /// This value is static, so every Coin shares one sound cooldown, not just this instance.
    /// </summary>
    public static float TIME_ON_LAST_PICKUP;
    [Header("Configuration")]
    public int coinAmount;
    public int keyAmount;
    public string pickupSound;
    public float timeBetweenPickupSounds;
    public SphereCollider pickupTrigger;

    public override void Spawned()
    {
        base.Spawned();
        // When the upgrade is bought, the trigger radius becomes 6, so pickups start flying toward
        // the player from farther away.
        if (GameHandler.INSTANCE.progressHandler.GetProgressById("magnetic_aesthetic").IsBought())
        {
            pickupTrigger.radius = 6;
        }
    }

    public override void OnSuckIn()
    {
        if (coinAmount > 0)
        {
            HandleObjectCollect("coin", coinAmount, (amount) =>
            {
                // The statistic rises by 1 per pickup, whatever the amount credited.
                GameHandler.INSTANCE.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.CASH_COLLECTED, 1);
                GameHandler.INSTANCE.playerLiving.CurrentCash += amount;
            });
        }

        if (keyAmount > 0)
        {
            HandleObjectCollect("key", keyAmount, (amount) =>
            {
                GameHandler.INSTANCE.playerLiving.CurrentKeys += amount;
            });
        }
    }

    private void HandleObjectCollect(string type, int amount, System.Action<int> amountCallback)
    {
        // Listeners chain: each one receives the amount left by the previous one. For example, a
        // base of 5 might become 10 and then 3.
        foreach (GenericRepresentation genRep in GameHandler.INSTANCE.e_onPreObjectCollect)
        {
            DynValue result = genRep.Execute("onPreObjectCollect", type, amount);
            // A nil or non-numeric return is logged and skipped, so the amount stays as it was.
            if (result.IsNil())
            {
                ADVRLogger.LogError("[ADVR Modding] [Error] - An event listener is missing a return value!\nFile path is: \"" + genRep.GetFilePath() + "\"");
                continue;
            }
            double? resultNumber = result.CastToNumber();
            if (resultNumber == null)
            {
                ADVRLogger.LogError("[ADVR Modding] [Error] - An event listener is missing a valid return value, should be a number!\nFile path is: \"" + genRep.GetFilePath() + "\"");
                continue;
            }

            // The cast truncates toward zero, so a return of 2.7 credits 2.
            amount = (int) resultNumber.Value;
        }

        // A listener can cancel the pickup by returning zero or less. Then nothing is credited, no
        // sound plays and no onObjectCollect fires.
        if (amount <= 0) return;

        amountCallback.Invoke(amount);

        // For example, with a cooldown of 0.1, pickups at 5.00 and 5.05 seconds play only the
        // first sound.
        if (Time.time - TIME_ON_LAST_PICKUP > timeBetweenPickupSounds)
        {
            AudioManager.INSTANCE.PlaySoundNetwork(pickupSound, transform.position);
            TIME_ON_LAST_PICKUP = Time.time;
        }

        for (int i = 0; i < GameHandler.INSTANCE.e_onObjectCollect.Count; i++)
        {
            GameHandler.INSTANCE.e_onObjectCollect[i].Execute("onObjectCollect", type);
        }
    }
}
