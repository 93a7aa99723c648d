/*
 * Fills one scoreboard row for a networked player with the display name and one OverlayStat per
 * networked stat value. Position i links stats[i], mostRecentStatValues[i] and
 * GetNetworkedStatByIndex(i), so all three must use the same order.
 */
using Fusion;
using TMPro;
using UnityEngine;

/// <summary>
/// Updates Scoreboard UI elements
/// </summary>
public class NetworkedPlayerStatUI : MonoBehaviour
{
    [Header("Settings")]
    public OverlayStat[] stats;

    public TextMeshProUGUI playerNameText;

    public void UpdateStats(NetworkHandler.SpawnedPlayerInfo networkInfo, NetworkArray<short> mostRecentStatValues, ref Inventory.InventoryWeaponInfo networkedWeaponInfo)
    {
        // Without a controller, the name text keeps its previous value.
        if (networkInfo.playerController != null)
        {
            playerNameText.text = networkInfo.playerController.GetPlayerDisplayName();
        }

        for(int i = 0; i < stats.Length; i++)
        {
            OverlayStat statUi = stats[i];
            short statValue = mostRecentStatValues.Get(i);
            PlayerLiving.PlayerStat stat = networkInfo.playerLiving.GetNetworkedStatByIndex(i);

            statUi.UpdateStatUi(statValue, stat.ShouldDisplayPercentage, ref networkedWeaponInfo);
        }
    }
}
