/*
 * Tears down the dungeon floor the players are leaving, as a coroutine that spans several frames.
 * It despawns the current floor at once and drops tile entries, keeping only the local player's
 * room, or boss rooms if the player is in no room. It then waits until the local player is in
 * another generator and no player is still at that generator's start. After that it fully
 * collapses the transition handlers, despawns boss doors, clears the rest of the tiles and
 * despawns floors next to the new one.
 */
using Fusion;
using System.Collections;
using System.Linq;
using UnityEngine;

public partial class WorldGeneratorEvolved : MonoBehaviour
{
    public IEnumerator CollapseOldDungeon()
    {
        // The doors are collected before anything is despawned so the same array can be reused at
        // the end.
        BossDoor[] bossDoors = FindObjectsByType<BossDoor>(FindObjectsSortMode.None);
        foreach (BossDoor bossDoor in bossDoors)
        {
            Transform parent = bossDoor.transform.parent;
            if (parent)
            {
                // Moves the door's parent to the scene root before its floor is despawned.
                parent.SetParent(null);
            }
        }

        DespawnFloor(worldGeneratorFloor, false);
        if (worldGeneratorFloor == DUNGEON_FLOOR.OVERGROWN_GATEHOUSE && GI.playerLiving.newGamePlusLevel > 0)
        {
            DespawnFloor(DUNGEON_FLOOR.THE_CRADLE, true);
        }

        RoomCreator.RoomFile currentRoom = GetRoomAtRealPosExtended(GI.playerController.transform.position, true);
        // ToList takes a snapshot so entries can be removed during the loop; both grids are kept
        // in step.
        foreach (var entry in _tileGrid.ToList())
        {
            if (currentRoom != null)
            {
                // The (object) cast makes this a reference comparison with the kept room.
                if ((object)entry.Value.Item2 != currentRoom)
                {
                    _tileGrid.Remove(entry.Key);
                    GLOBAL_TILE_GRID.Remove(entry.Key);
                }
            }
            else if (entry.Value.Item2.type != "boss")
            {
                _tileGrid.Remove(entry.Key);
                GLOBAL_TILE_GRID.Remove(entry.Key);
            }
        }

        bool allPlayersLeft = false;
        WorldGeneratorEvolved newGenerator = null;
        while (!allPlayersLeft)
        {
            yield return new WaitForSeconds(1f);

            newGenerator = GetGeneratorAtRealPos(GI.playerController.transform.position);
            // While the local player is still inside this generator, the loop keeps waiting.
            if (newGenerator == this)
            {
                continue;
            }

            allPlayersLeft = true;
            foreach (var player in GI.GetAllPlayers())
            {
                // If newGenerator is null, no player can block, so the loop ends after this pass.
                if (player.playerLiving != null && newGenerator != null && !player.playerLiving.IsOutsideDungeonStart(newGenerator))
                {
                    allPlayersLeft = false;
                    break;
                }
            }
        }

        foreach (CollapsedTransitionHandler handler in FindObjectsByType<CollapsedTransitionHandler>(FindObjectsSortMode.None))
        {
            handler.EnableTotallyCollapsedPart();
            if (newGenerator != null)
            {
                handler.transform.parent = newGenerator.transform;
            }
        }

        foreach (BossDoor bossDoor in bossDoors)
        {
            // Doors destroyed during the wait compare equal to null through Unity's overloaded ==.
            if (bossDoor == null)
            {
                continue;
            }

            NetworkObject netObj = bossDoor.GetComponent<NetworkObject>();
            // Only the holder of state authority calls Despawn, so each door is despawned once
            // across clients.
            if (netObj && netObj.HasStateAuthority)
            {
                GI.networkHandler.GetNetworkRunner().Despawn(netObj);
            }
        }

        // This also removes the room that was kept during the wait.
        foreach (var entry in _tileGrid.ToList())
        {
            _tileGrid.Remove(entry.Key);
            GLOBAL_TILE_GRID.Remove(entry.Key);
        }

        if (newGenerator != null)
        {
            // Floors not listed here despawn nothing.
            switch (newGenerator.worldGeneratorFloor)
            {
                case DUNGEON_FLOOR.OVERGROWN_GATEHOUSE:
                    DespawnFloor(DUNGEON_FLOOR.THE_CRADLE, true);
                    break;
                case DUNGEON_FLOOR.INFESTED_DUNGEON:
                    DespawnFloor(DUNGEON_FLOOR.OVERGROWN_GATEHOUSE, true);
                    DespawnFloor(DUNGEON_FLOOR.NOXIOUS_SEWERS, true);
                    break;
                case DUNGEON_FLOOR.NOXIOUS_SEWERS:
                    DespawnFloor(DUNGEON_FLOOR.OVERGROWN_GATEHOUSE, true);
                    DespawnFloor(DUNGEON_FLOOR.INFESTED_DUNGEON, true);
                    break;
                case DUNGEON_FLOOR.FORGOTTEN_LIBRARY:
                    DespawnFloor(DUNGEON_FLOOR.INFESTED_DUNGEON, true);
                    DespawnFloor(DUNGEON_FLOOR.NOXIOUS_SEWERS, true);
                    break;
                case DUNGEON_FLOOR.GLOAMING_MINES:
                    DespawnFloor(DUNGEON_FLOOR.FORGOTTEN_LIBRARY, true);
                    DespawnFloor(DUNGEON_FLOOR.LUMINOUS_DEPTHS, true);
                    break;
                case DUNGEON_FLOOR.LUMINOUS_DEPTHS:
                    DespawnFloor(DUNGEON_FLOOR.FORGOTTEN_LIBRARY, true);
                    DespawnFloor(DUNGEON_FLOOR.GLOAMING_MINES, true);
                    break;
                case DUNGEON_FLOOR.THE_CRADLE:
                    DespawnFloor(DUNGEON_FLOOR.GLOAMING_MINES, true);
                    DespawnFloor(DUNGEON_FLOOR.LUMINOUS_DEPTHS, true);
                    break;
            }
        }
    }
}
