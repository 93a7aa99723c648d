/*
 * Only on the master client, tries crystalIds in array order at this object's position and stops
 * after the first id whose requirement holds and whose spawn succeeds; other clients spawn
 * nothing.
 */
using UnityEngine;

public class SpawnAugmentCrystal : MonoBehaviour
{
    [Header("Settings")]
    public AugmentCrystalId[] crystalIds;

    void Start()
    {
        GameHandler gh = GameHandler.INSTANCE;

        if (!gh.IsMasterClient())
        {
            return;
        }

        foreach (var id in crystalIds)
        {
            // check if the id should be used by testing all the requirements
            if(MetRequirement(id) && gh.specialEventsGraph.TrySpawnCrystal(id, transform.position, true))
            {
                return;
            }
        }
    }

    /// <summary>
    /// New Game Plus crystals need at least level 1, 2 or 3; any other id always qualifies.
    /// </summary>
    private static bool MetRequirement(AugmentCrystalId crystalId)
    {
        GameHandler gh = GameHandler.INSTANCE;

        return crystalId switch
        {
            AugmentCrystalId.NewGamePlusOne => gh.playerLiving.newGamePlusLevel >= 1,
            AugmentCrystalId.NewGamePlusTwo => gh.playerLiving.newGamePlusLevel >= 2,
            AugmentCrystalId.NewGamePlusThree => gh.playerLiving.newGamePlusLevel >= 3,
            _ => true,
        };
    }
}
