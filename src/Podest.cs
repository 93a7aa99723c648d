/*
 * On the master client only, picks at most one item for a pedestal when it starts: weapon parts
 * first, then a crystal, and otherwise a drop from a table chosen by the room type. Each step that
 * spawns something returns early, so later options are tried only when earlier ones fail or are
 * skipped.
 */
using UnityEngine;

public class Podest : MonoBehaviour
{
    void Start()
    {
        GameHandler gameHandler = GameHandler.INSTANCE;
        // Other clients run none of the spawning below.
        if (!gameHandler.IsMasterClient())
            return;

        string roomTypeTable = "podest";
        var generator = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position);
        if (generator != null)
        {
            var room = generator.GetRoomAtRealPos(transform.position);
            if (room != null)
            {
                // E.g. a pedestal in an "afterboss_start" room reads the "boss" table; without a
                // generator or room the "podest" table is used.
                roomTypeTable = room.type switch
                {
                    "secret" => "secret",
                    "afterboss_start" => "boss",
                    _ => "podest"
                };
            }
        }

        DropTable dropTable = gameHandler.dropTableHandler.GetDropTableByName(roomTypeTable);
        // A missing table ends everything, including the weapon and crystal options below.
        if (dropTable == null)
            return;

        // Skip further because we don't spawn anything in done runs
        if (gameHandler.runSaveManager.isInLoadRoutine && gameHandler.currentFloor == DUNGEON_FLOOR.ARENA)
            return;

        // Every spawn option uses this point, 1.1 units above the pedestal.
        Vector3 spawnedItemPosition = transform.position + Vector3.up * 1.1f;

        
        // Weapon parts and crystals need either this saved flag or at least 6 total runs.
        bool shouldConsiderNpcSpawns =
            GameHandler.LoadBool("talked_to_scrying_glass", false) || gameHandler.playerLiving.TotalRuns >= 6;

        
        var weaponUnlockItem = FindAnyObjectByType<WeaponUnlockItem>();
        // Weapon parts are tried only when no WeaponUnlockItem exists in the scene, the run is
        // vanilla, and Util.IsValid(0.5f) passes.
        if (weaponUnlockItem == null && gameHandler.IsVanillaRun() && Util.IsValid(0.5f))
        {
            // If the spawn fails, control falls through to the crystal and table options.
            if (shouldConsiderNpcSpawns && WeaponUnlockItem.TrySpawnWeaponParts(spawnedItemPosition, transform))
            {
                return;
            }
        }
        

        if (weaponUnlockItem == null && Util.IsValid(SpecialEventGraph.PODEST_CRYSTAL_SPAWN_CHANCE))
        {
            if (shouldConsiderNpcSpawns && generator != null &&
                SpecialEventGraph.FloorToCrystalMappings.TryGetValue(generator.worldGeneratorFloor, out var crystalFloorData))
            {
                // Crystals for this floor are tried in order and the first successful spawn ends
                // the method; the predicate requires a player's networked kill statistic to reach
                // data.KillRequirement.
                foreach (var data in crystalFloorData)
                {
                    if (gameHandler.specialEventsGraph.TrySpawnCrystal(
                            data.CrystalId,
                            spawnedItemPosition,
                            false,
                            playerInfo => playerInfo.playerController.NetworkedStatistics.Get(data.KillStatistic) >= data.KillRequirement
                            ))
                    {
                        return;
                    }
                }
            }
        }

        // The table receives a hash of the pedestal's position.
        ItemBase drop = dropTable.GetDrop(Util.GetHashFromPosition(transform.position));
        if (drop != null)
        {
            var dynamicInstanceDataPrefarb = DestroyOnHostMigration.OnBeforeSpawned(drop.gameObject);
            // The item is parented to the pedestal and handed the value from OnBeforeSpawned.
            gameHandler.QueueInstantiate(drop.gameObject, spawnedItemPosition, Quaternion.identity, transform, dynamicInstanceDataPrefarb);
        }
    }
}
