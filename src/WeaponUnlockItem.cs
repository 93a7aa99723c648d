using UnityEngine;

/// <summary>
/// A part of a weapon still to be unlocked (crossbow, then tome, then flail), found on pedestals.
/// Collecting all parts of a weapon unlocks it; the counts are kept in the save.
/// </summary>
public class WeaponUnlockItem : MonoBehaviour
{
    // Object id of the part item, save key of the collected count, parts needed.
    private static readonly (string objectId, string countKey, int maxParts)[] _weaponParts =
    {
        ("upg_crossbow_pickup", SaveKeys.CROSSBOW_PARTS_PICKUP_COUNT, SaveKeys.MAXIMUM_CROSSBOW_PARTS),
        ("upg_tome_pickup", SaveKeys.TOME_PARTS_PICKUP_COUNT, SaveKeys.MAXIMUM_TOME_PARTS),
        ("upg_hammer_head_pickup", SaveKeys.FLAIL_PARTS_PICKUP_COUNT, SaveKeys.MAXIMUM_FLAIL_PARTS),
    };

    /// <summary>
    /// Spawns a part of the first weapon that still misses parts; false when all are complete or
    /// the part item is not known.
    /// </summary>
    public static bool TrySpawnWeaponParts(Vector3 position, Transform parent)
    {
        var gameHandler = GameHandler.INSTANCE;
        foreach (var (objectId, countKey, maxParts) in _weaponParts)
        {
            if (GameHandler.LoadInt(countKey, 0) >= maxParts)
                continue;

            var prefab = gameHandler.GetObjectMapping(objectId);
            if (prefab == null)
                return false;
            gameHandler.QueueInstantiate(prefab, position, Quaternion.identity, parent, DestroyOnHostMigration.OnBeforeSpawned(prefab));
            return true;
        }

        return false;
    }
}
