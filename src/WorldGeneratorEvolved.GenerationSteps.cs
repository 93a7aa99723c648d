#define ADVR_LOGGING_ERROR
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Fusion;
using Random = System.Random;
using UnityEngine.AI;

public partial class WorldGeneratorEvolved : MonoBehaviour
{
    #region Generation Steps
    
    private void PurgeObjectsFromDungeon(DUNGEON_FLOOR pFloor, UnityEngine.Transform pWorldGenerator, bool pWithBossRoom)
    {
        // First throws if no generator in the list matches pFloor, so every floor passed in must
        // have a registered generator.
        WorldGeneratorEvolved worldGenerator = GI.worldGeneratorList.First(x => x.worldGeneratorFloor == pFloor);
        Dictionary<DUNGEON_FLOOR, DUNGEON_FLOOR[]> purgeWithFloorDict = new Dictionary<DUNGEON_FLOOR, DUNGEON_FLOOR[]>
        {
            { DUNGEON_FLOOR.OVERGROWN_GATEHOUSE, new[]{ DUNGEON_FLOOR.OVERGROWN_GATEHOUSE } },
            { DUNGEON_FLOOR.INFESTED_DUNGEON, new[]{ DUNGEON_FLOOR.OVERGROWN_GATEHOUSE, DUNGEON_FLOOR.INFESTED_DUNGEON } },
            { DUNGEON_FLOOR.NOXIOUS_SEWERS, new[]{ DUNGEON_FLOOR.OVERGROWN_GATEHOUSE, DUNGEON_FLOOR.NOXIOUS_SEWERS } },
            { DUNGEON_FLOOR.FORGOTTEN_LIBRARY, new[]{ DUNGEON_FLOOR.OVERGROWN_GATEHOUSE, DUNGEON_FLOOR.INFESTED_DUNGEON, DUNGEON_FLOOR.NOXIOUS_SEWERS, DUNGEON_FLOOR.FORGOTTEN_LIBRARY } },
            { DUNGEON_FLOOR.GLOAMING_MINES, new[]{ DUNGEON_FLOOR.OVERGROWN_GATEHOUSE, DUNGEON_FLOOR.INFESTED_DUNGEON, DUNGEON_FLOOR.NOXIOUS_SEWERS, DUNGEON_FLOOR.FORGOTTEN_LIBRARY, DUNGEON_FLOOR.GLOAMING_MINES } },
            { DUNGEON_FLOOR.LUMINOUS_DEPTHS, new[]{ DUNGEON_FLOOR.OVERGROWN_GATEHOUSE, DUNGEON_FLOOR.INFESTED_DUNGEON, DUNGEON_FLOOR.NOXIOUS_SEWERS, DUNGEON_FLOOR.FORGOTTEN_LIBRARY, DUNGEON_FLOOR.LUMINOUS_DEPTHS } },
            { DUNGEON_FLOOR.THE_CRADLE, new[]{ DUNGEON_FLOOR.OVERGROWN_GATEHOUSE, DUNGEON_FLOOR.INFESTED_DUNGEON, DUNGEON_FLOOR.NOXIOUS_SEWERS, DUNGEON_FLOOR.FORGOTTEN_LIBRARY, DUNGEON_FLOOR.GLOAMING_MINES, DUNGEON_FLOOR.LUMINOUS_DEPTHS, DUNGEON_FLOOR.THE_CRADLE } },
            { DUNGEON_FLOOR.ARENA, new[]{ DUNGEON_FLOOR.ARENA } },
        };

        // Resetting generationStep to 1 on every tile marks the whole grid to be processed again.
        // ToList copies the entries first, though only the tile objects are changed.
        if (worldGenerator._tileGrid != null)
        {
            worldGenerator._tileGrid.ToList().ForEach(x => x.Value.Item1.generationStep = 1);
        }
        worldGenerator.ClearExtraObjectsToSpawn();

        // Each floor also purges the floors listed for it in the table above, so moving to a floor
        // removes leftovers of the earlier floors it connects to. A floor missing from the table
        // throws KeyNotFoundException here.
        foreach (var lFloor in purgeWithFloorDict[pFloor])
        {
            //clear all floors that are connected with a door
            foreach (var killableItem in GI.killAfterFloorComplete[lFloor])
            {
                //delete all items that are not already deleted
                if (killableItem == null) continue;

                // Entries are checked with "== null" first because Unity reports destroyed objects
                // as null, and the list can keep references to items that were already removed.
                BaseInteract lItemBaseInteract = killableItem.GetComponent<BaseInteract>();

                //ignore items in inventory or carried items
                if (lItemBaseInteract != null)
                {
                    // An item counts as held only while its network object is valid. Items in an
                    // inventory or in a hand are kept so the player does not lose what they carry.
                    if ( lItemBaseInteract.networkObject != null &&
                         (lItemBaseInteract.networkObject.IsValid && 
                         (lItemBaseInteract.IsInInventory || lItemBaseInteract.GetCurrentGrabbedHand() != null)))
                    {
                        continue;
                    }
                }

                // When the boss room is kept, items inside it survive only if the local player
                // stands in that room or outside every known room.
                if (!pWithBossRoom)
                {
                    //ignore items in boss room uh time for some dirty code
                    //the assumption that objects outside world generator belong to boss room is correct
                    //thats a dangerous assumption for sure

                    RoomCreator.RoomFile lRoom = worldGenerator.GetRoomAtRealPos(killableItem.transform.position);
                    if (lRoom != null && lRoom.type == "boss")
                    {
                        RoomCreator.RoomFile lPlayerInRoom = GetRoomAtRealPosExtended(GI.playerController.transform.position);
                        // A null player room means the player is off the grid. The boss room is
                        // then kept as well, so nothing is removed under the player.
                        if ((lPlayerInRoom != null && lRoom == lPlayerInRoom) || lPlayerInRoom == null)
                        {
                            continue;
                        }
                    }
                }

                NetworkObject lObj = killableItem.GetComponent<NetworkObject>();
                // Networked objects may only be despawned by the peer that holds state authority.
                // Other peers skip them and wait for the despawn to replicate. Plain objects are
                // destroyed locally.
                if (lObj != null && lObj.IsValid)
                {
                    if (lObj.HasStateAuthority)
                    {
                        GI.networkHandler.GetNetworkRunner().Despawn(lObj);
                    }
                }
                else
                {
                    Destroy(killableItem);
                }
            }
        }

        // Children are walked from the last index down so that removing one does not shift the
        // children still to be visited.
        for (int i = pWorldGenerator.childCount - 1; i >= 0; i--)
        {
            UnityEngine.Transform lItem = pWorldGenerator.GetChild(i);
            if (lItem != null)
            {
                if (!pWithBossRoom)
                {
                    //ignore items in boss room uh time for some dirty code
                    //the assumption that objects outside world generator belong to boss room is correct
                    //thats a dangerous assumption for sure

                    RoomCreator.RoomFile lRoom = worldGenerator.GetRoomAtRealPosExtended(lItem.transform.position);
                    if (lRoom != null && lRoom.type == "boss")
                    {
                        RoomCreator.RoomFile lPlayerInRoom = GetRoomAtRealPosExtended(GI.playerController.transform.position);
                        if ((lPlayerInRoom != null && lRoom == lPlayerInRoom) || lPlayerInRoom == null)
                        {
                            continue;
                        }
                    }
                }

                NetworkObject lObj = lItem.GetComponent<NetworkObject>();
                if (lObj != null && lObj.IsValid)
                {
                    if (lObj.HasStateAuthority)
                    {
                        GI.networkHandler.GetNetworkRunner().Despawn(lObj);
                    }
                }
                else if(lItem.gameObject != null)
                {
                    Destroy(lItem.gameObject);
                }
            }
        }
    }

    //Apply materials, lots of edge cases
    public void UpdateMat(GameObject g, (RoomCreator.RoomFile.TileInRoom, RoomCreator.RoomFile) tg, bool verbose = false)
    {
        if (!g) return;

        MeshRenderer[] meshes = g.GetComponentsInChildren<MeshRenderer>(true);
        GenerationDetails details = generationDetails;

        if (tg.Item2 != null && tg.Item2.type == "poi")
        {
            Material mat_late_init = GI.poiInterpreter.GetPOIById(tg.Item2.variant).GetOverrideMaterial(this);
            foreach (MeshRenderer mr in meshes)
            {
                if (mr.sharedMaterial == GI.baseWorldMaterial)
                {
                    // Assigning to .material gives this renderer its own material instance, so the
                    // POI override is not shared with other renderers.
                    mr.material = mat_late_init;
                }
                else if (mr.sharedMaterial == GI.baseColormapMaterial)
                {
                    mr.sharedMaterial = details.colormapMaterial;
                }
                else if (mr.sharedMaterial == GI.baseGrassMaterial)
                {
                    mr.sharedMaterial = details.grassMaterial;
                }
            }
        }

        foreach (MeshRenderer mr in meshes)
        {
            if (mr.sharedMaterial == GI.baseWorldMaterial)
            {
                mr.sharedMaterial = details.baseMaterial;
            }
            else if (mr.sharedMaterial == GI.baseColormapMaterial)
            {
                mr.sharedMaterial = details.colormapMaterial;
            }
            else if (mr.sharedMaterial == GI.baseGrassMaterial)
            {
                mr.sharedMaterial = details.grassMaterial;
            }
        }
    }

    /// <summary>
    /// Throws if g has no ParticleSystem, because ps is used without a null check.
    /// </summary>
    public void UpdateParticleMat(GameObject g)
    {
        // Only the three shared base materials are replaced. Any other material is left as it is.
        ParticleSystem ps = g.GetComponent<ParticleSystem>();

        var rend = ps.GetComponent<ParticleSystemRenderer>();
        if (rend == null) return;

        if (rend.sharedMaterial == GI.baseWorldMaterial)
        {
            rend.sharedMaterial = generationDetails.baseMaterial;
        }
        else if (rend.sharedMaterial == GI.baseColormapMaterial)
        {
            rend.sharedMaterial = generationDetails.colormapMaterial;
        }
        else if (rend.sharedMaterial == GI.baseGrassMaterial)
        {
            rend.sharedMaterial = generationDetails.grassMaterial;
        }
    }

    /// <summary>
    /// Only objects tagged "StaticBatching" are queued. The list is combined at the end of
    /// GenerateWorldObjects, and duplicate entries are skipped there.
    /// </summary>
    public void TryQueueForStaticBatching(GameObject _g)
    {
        if (_g.CompareTag("StaticBatching"))
        {
            _objsToStaticBatch.Add(_g);
        }
    }

    private void AddSubgroupIdTo(GameObject lObject, int lSubgroupId)
    {
        lObject.AddComponent<ModdingBelongsToSubgroup>().belongToSubgroup = lSubgroupId;
    }

#if OTHER_VERSION_GENERATION // another version's object pass (strategy handler, waypoints, collectables): not built; GenerateNoBatching builds the objects
    /// <summary>
    /// Coroutine that builds one floor in this order: purge old objects, then floor, ceiling and
    /// wall tiles, navmesh, waypoints, special items, extra objects, and static batching. It stops
    /// early when there is no tile grid.
    /// </summary>
    public IEnumerator GenerateWorldObjects()
    {
        if (_tileGrid == null)
        {
            Debug.LogWarning("_tileGrid is null", this.gameObject);
            yield break;
        }

        // 1.a Spawn Buildings

        DUNGEON_FLOOR lFloor;
        // When backtracking, the floor to purge comes from the previous town object, not the
        // current one.
        if (GI.worldStrategyHandler.IS_BACKTRACKING)
        {
            lFloor = GI.worldStrategyHandler.GetLastObjectOfTown<BaseArea>().thisFloorScene;
        }
        else
        {
            lFloor = GI.worldStrategyHandler.GetCurrentObjectOfTown<BaseArea>().thisFloorScene;
        }

        PurgeObjectsFromDungeon(lFloor, this.transform, false);

        _objsToStaticBatch = new List<GameObject>();

        Transform ws = this.transform;
        // DestroyImmediate removes the child from the hierarchy at once, so the index is stepped
        // back to read slot 0 again until no children are left.
        for (int i = 0; i < this.transform.childCount; i++)
        {
            GameObject g = ws.GetChild(i).gameObject;
            g.SetActive(false);
            DestroyImmediate(g);
            i--;
        }

        GI.bhapticsPlayer.ChangeAudioSettings(this.worldGeneratorFloor);

        // The seed comes from the configured string, so every peer given the same seed and dungeon
        // settings builds the same random sequence.
        Random random = new Random(Util.StringToInt(Configurator.GetInstance().config.seed, GI.settings.dungeonSettings));

        // The loops run over the bounding box of the grid keys. Positions inside the box with no
        // room are skipped by the null-room check. Min and Max throw on an empty grid.
        int min_x = _tileGrid.Keys.Min(k => k.x);
        int max_x = _tileGrid.Keys.Max(k => k.x);
        int min_y = _tileGrid.Keys.Min(k => k.y);
        int max_y = _tileGrid.Keys.Max(k => k.y);

        for (int x = min_x; x <= max_x; x++)
        {
            for (int y = min_y; y <= max_y; y++)
            {
                (RoomCreator.RoomFile.TileInRoom, RoomCreator.RoomFile) tg = TG(x, y);
                var lRoom = tg.Item2;
                // Filler tiles are built only when the testing filler setting is on.
                if (lRoom == null || (tg.Item1.isFillerTile && !GI.settings.testing.filler))
                {
                    continue;
                }

                var floor_generator = generationDetails.GetGround(tg.Item1.ground);
                int idx = tg.Item1.GetIdx();
                GameObject lSpawnedFloor = null;
                // Only the master client instantiates real solid geometry. Other clients make an
                // empty placeholder that is filled in later from the network. With a network
                // prefab this is a follower, otherwise an empty mesh holder.
                if (floor_generator.isSolid)
                {
                    if (GI.IsMasterClient())
                    {
                        var pPos = Vector3.zero;
                        var pRot = Quaternion.identity;
                        var parent = this.transform;
                        // Without index-based selection the variant comes from the position. For
                        // example with max_y = 10 and 3 objects, tile (2,5) gives (2*10+5) % 3 =
                        // 1. Tiles in neighbouring columns can map to the same value.
                        var obj = floor_generator.isBasedOnIdx ? floor_generator.possibleObjects[idx] : floor_generator.possibleObjects[(x * max_y + y) % floor_generator.possibleObjects.Length];

                        lSpawnedFloor = MonoBehaviour.Instantiate(obj, pPos, pRot, parent);

                    }
                    else
                    {
                        lSpawnedFloor = new GameObject();
                        if (generationDetails.networkPrefabRef != null)
                        {
                            lSpawnedFloor.AddComponent<CastObjectToFollower>();
                        }
                        else
                        {
                            lSpawnedFloor.AddComponent<MeshFilter>();
                            lSpawnedFloor.AddComponent<MeshRenderer>();
                            lSpawnedFloor.AddComponent<MeshCollider>();
                        }
                        lSpawnedFloor.transform.parent = this.transform;
                        lSpawnedFloor.name = "Waiting for Client Packet";
                        AddSubgroupIdTo(lSpawnedFloor, GetSubgroup(tg));
                    }

                    if (lSpawnedFloor != null && generationDetails.networkPrefabRef != null)
                    {
                        Util.SafeNetworkSpawnObject(lSpawnedFloor, generationDetails.networkPrefabRef);
                    }
                    else if (lSpawnedFloor != null)
                    {
                        // Without a network prefab, one frame is yielded per spawned tile so
                        // generation is spread over several frames.
                        yield return null;
                    }
                    
                    if (lSpawnedFloor != null)
                    {
                        // Tile coordinates are scaled by 100 and divided by the generator's x
                        // scale, so each tile sits one tile unit apart whatever the scale. For
                        // example with scale 25, tile (3,_,4) goes to local (12,_,16).
                        lSpawnedFloor.transform.localPosition = new Vector3(x, tg.Item1.GetGroundOffset(), y) * 100f / this.transform.localScale.x;
                        lSpawnedFloor.transform.name = (floor_generator.isBasedOnIdx ? floor_generator.possibleObjects[idx] : floor_generator.possibleObjects[(x * max_y + y) % floor_generator.possibleObjects.Length]).UnityIdentifier() + " | " + tg.Item1.GetIdx();
                        AddSubgroupIdTo(lSpawnedFloor, GetSubgroup(tg));
                        UpdateMat(lSpawnedFloor, tg);
                        if (GI.worldStrategyHandler.IS_ADVENTURING)
                        {
                            // While adventuring, the tile starts 50 units below its place, and the
                            // refresh buffer presumably animates it back in, using the values
                            // 0.333 and 0.5.
                            lSpawnedFloor.transform.localPosition = new Vector3(x, tg.Item1.GetGroundOffset() - 50f, y) * 100f / this.transform.localScale.x;
                            Util.AddInfoToRefreshBuffer(lSpawnedFloor, lSpawnedFloor.transform.localPosition, lSpawnedFloor.transform.localRotation, lSpawnedFloor.transform.localScale, Vector3.one, this.gameObject.activeInHierarchy, 0.333f, 0.5f);
                        }
                    }
                }

                float ceilOffset = GetCeilHeight(x, y);
                float upperOffset = 0;
                // float.MinValue means no ceiling. GetCeilHeight returns it for missing, empty and
                // blocked tiles.
                if (ceilOffset != float.MinValue)
                {
                    GameObject lCurrentlySpawnedCeiling = null;
                    var ceiling_generator = generationDetails.GetCeiling(tg.Item1.ceiling);
                    if (ceiling_generator.isSolid)
                    {
                        if (GI.IsMasterClient())
                        {
                            var pPos = Vector3.zero;
                            var pRot = Quaternion.identity;
                            var parent = this.transform;
                            var obj = ceiling_generator.isBasedOnIdx ? ceiling_generator.possibleObjects[idx] : ceiling_generator.possibleObjects[(x * max_y + y) % ceiling_generator.possibleObjects.Length];

                            lCurrentlySpawnedCeiling = MonoBehaviour.Instantiate(obj, pPos, pRot, parent);
                        }
                        else
                        {
                            lCurrentlySpawnedCeiling = new GameObject();
                            if (generationDetails.networkPrefabRef != null)
                            {
                                lCurrentlySpawnedCeiling.AddComponent<CastObjectToFollower>();
                            }
                            else
                            {
                                lCurrentlySpawnedCeiling.AddComponent<MeshFilter>();
                                lCurrentlySpawnedCeiling.AddComponent<MeshRenderer>();
                                lCurrentlySpawnedCeiling.AddComponent<MeshCollider>();
                            }
                            lCurrentlySpawnedCeiling.transform.parent = this.transform;
                            lCurrentlySpawnedCeiling.name = "Waiting for Client Packet";
                            AddSubgroupIdTo(lCurrentlySpawnedCeiling, GetSubgroup(tg));
                        }

                        if (lCurrentlySpawnedCeiling != null && this.generationDetails.networkPrefabRef != null)
                        {
                            Util.SafeNetworkSpawnObject(lCurrentlySpawnedCeiling, generationDetails.networkPrefabRef);
                        }
                        else if (lCurrentlySpawnedCeiling != null)
                        {
                            yield return null;
                        }

                        // The shader value is the room height scaled by 16. For example a ground
                        // offset of 0 and a ceiling of 3 give 48. Reading .material makes a
                        // separate material for this floor.
                        upperOffset = (ceilOffset - tg.Item1.GetGroundOffset()) * 16f;
                        if (lSpawnedFloor)
                            lSpawnedFloor.transform.GetComponentInChildren<MeshRenderer>().material.SetFloat("_Upperoffset", upperOffset);
                        if (lCurrentlySpawnedCeiling != null)
                        {
                            lCurrentlySpawnedCeiling.transform.localPosition = new Vector3(x, ceilOffset, y) * 100f / this.transform.localScale.x;
                            // Ceilings reuse floor pieces turned upside down by 180 degrees around
                            // x.
                            lCurrentlySpawnedCeiling.transform.rotation = Quaternion.Euler(180, 0, 0);
                            lCurrentlySpawnedCeiling.transform.name = (ceiling_generator.isBasedOnIdx ? ceiling_generator.possibleObjects[idx] : ceiling_generator.possibleObjects[(x * max_y + y) % ceiling_generator.possibleObjects.Length]).UnityIdentifier() + " | " + tg.Item1.GetIdx();
                            AddSubgroupIdTo(lCurrentlySpawnedCeiling, GetSubgroup(tg));
                            UpdateMat(lCurrentlySpawnedCeiling, tg);
                            if (GI.worldStrategyHandler.IS_ADVENTURING)
                            {
                                lCurrentlySpawnedCeiling.transform.localPosition = new Vector3(x, ceilOffset, y) * 100f / this.transform.localScale.x;
                                Util.AddInfoToRefreshBuffer(lCurrentlySpawnedCeiling, lCurrentlySpawnedCeiling.transform.localPosition, lCurrentlySpawnedCeiling.transform.localRotation, lCurrentlySpawnedCeiling.transform.localScale, Vector3.one, this.gameObject.activeInHierarchy, 0.333f, 0.5f);

                            }
                        }
                    }
                }

                // Earlier steps already used tg.Item1, so a null tile would have thrown before
                // reaching this check.
                if (tg.Item1 == null) continue;

                string tileType = tg.Item1.tileId;
                // A non-solid ground supplies its first object as a local, non-networked floor for
                // empty tiles.
                GameObject tileGround = generationDetails.GetGround(tg.Item1.ground).isSolid ? null : generationDetails.GetGround(tg.Item1.ground).possibleObjects.FirstOrDefault();
                if (tileType.Equals(EMPTY) && tileGround != null)
                {
                    var pPos = new Vector3(x, generationDetails.defaultFloorHeight + tg.Item1.GetGroundOffset(), y);
                    var pRot = Quaternion.identity;
                    var parent = this.transform;

                    GameObject lObj = Instantiate(tileGround, pPos, pRot, parent);
                    lObj.transform.name = "basic_floor";
                    lObj.transform.localPosition = new Vector3(x, generationDetails.defaultFloorHeight + tg.Item1.GetGroundOffset(), y);
                    UpdateMat(lObj, tg);
                    AddSubgroupIdTo(lObj, GetSubgroup(tg));
                    if (GI.worldStrategyHandler.IS_ADVENTURING)
                    {
                        lObj.transform.localPosition = new Vector3(x, generationDetails.defaultFloorHeight + tg.Item1.GetGroundOffset() - 50f, y) * 100f / this.transform.localScale.x;
                        Util.AddInfoToRefreshBuffer(lObj, lObj.transform.localPosition, lObj.transform.localRotation, lObj.transform.localScale, Vector3.one, this.gameObject.activeInHierarchy, 0.333f, 0.5f);
                    }

                    PostProcessIfGrass(lObj);
                    yield return null;
                }
                if (tileType.Equals(EMPTY) && ceilOffset != float.MinValue && generationDetails.GetCeiling(tg.Item1.ceiling).isBasedOnIdx)
                {
                    // The volume object is turned -90 degrees on x and placed at the ceiling
                    // height. Unlike solid tiles, its local position is not scaled by 100 over the
                    // scale.
                    var pPos = new Vector3(x, GetCeilHeight(x, y), y);
                    var pRot = Quaternion.identity;
                    var parent = this.transform;
                    var volume = generationDetails.GetCeiling(tg.Item1.ceiling).possibleObjects[tg.Item1.GetIdx()];

                    GameObject lObj = Instantiate(volume, pPos, pRot, parent);
                    lObj.transform.rotation *= Quaternion.Euler(-90, 0, 0);
                    lObj.transform.localPosition = new Vector3(x, GetCeilHeight(x, y), y);
                    lObj.transform.name = "basic_volume";
                    AddSubgroupIdTo(lObj, GetSubgroup(tg));
                    UpdateMat(lObj, tg);
                    if (GI.worldStrategyHandler.IS_ADVENTURING)
                    {
                        lObj.transform.localPosition = new Vector3(x, GetCeilHeight(x, y) + 50f, y) * 100 / this.transform.localScale.x;
                        Util.AddInfoToRefreshBuffer(lObj, lObj.transform.localPosition, lObj.transform.localRotation, lObj.transform.localScale, Vector3.one, this.gameObject.activeInHierarchy, 0.333f, 0.5f);
                    }
                    yield return null;
                }
                if (tg.Item1.walls.Length > 0)
                {
                    if (generationDetails.GetWall(tileType).isSolid)
                    {
                        if (IsEmptyOrBlocked(tileType))
                        {
                            // The wall inset is divided by 0.3 to get the expand factor, so an
                            // inset of 0.3 pushes the walls out by one whole tile. Walls are
                            // placed only toward empty or blocked neighbours.
                            List<GameObject> placed_walls = CheckAllWallsAndPlace(x, y, generationDetails.GetWall(tileType).GetDoor(walls: tg.Item1.walls), tg.Item1.wallInset / 0.3f, tg.Item1.walls, true, BLOCKED, EMPTY);
                            foreach (GameObject lElement in placed_walls)
                            {
                                UpdateMat(lElement, tg);
                                if (GI.worldStrategyHandler.IS_ADVENTURING)
                                {
                                    lElement.transform.localPosition = new Vector3(lElement.transform.localPosition.x, lElement.transform.localPosition.y - 50f, lElement.transform.localPosition.z) * 100 / this.transform.localScale.x;
                                    Util.AddInfoToRefreshBuffer(lElement, lElement.transform.localPosition, lElement.transform.localRotation, lElement.transform.localScale, Vector3.one, this.gameObject.activeInHierarchy, 0.333f, 0.5f);
                                }
                            }
                        }
                        yield return null;
                    }
                }
            }
        }

        // The navmesh is rebuilt after all geometry exists, so waypoints and spawned items have a
        // finished surface to use.
        yield return StartCoroutine(UpdateNavmesh());

        // 1.c Enable Waypoints
        foreach (WorldWaypoint ww in GI.waypoints.Values)
        {
            ww.SetEnabled(true);
        }

        // 4. Spawn Special Items
        List<SpawningModdedCollectableGroupItem> lMergedDictionary = new List<SpawningModdedCollectableGroupItem>();
        // Every modded collectable group is joined into one list. Each container below takes the
        // first FoamingEssence or chest entry found in this list.
        foreach (var item in GI.spawningModdedCollectableGroup)
        {
            lMergedDictionary = lMergedDictionary.Concat(item.Value).ToList();
        }

        Debug.Log("[World Generator Evolved] - Start spawn special items");
        bool lDidSpawnFoaming = false;
        for (int i = 0; i < distributorResult.collectableContainers.Count; i++)
        {
            var item = distributorResult.collectableContainers[i];
            if (item.item != null)
            {
                // At most one FoamingEssence container is handled. Later ones are skipped and left
                // in the list as they are.
                if (item.item.GetComponent<FoamingEssence>() != null)
                {
                    if (lDidSpawnFoaming)
                    {
                        continue;
                    }
                    lDidSpawnFoaming = true;
                }

                foreach (var lMerged in lMergedDictionary)
                {
                    //start foaming essences and treasure chest item
                    if (lMerged.objectReference.GetComponent<FoamingEssence>() != null)
                    {
                        GameObject lSpawned = Instantiate(lMerged.objectReference, item.item.transform.position, item.item.transform.rotation, this.transform);
                        // The entry at index i is swapped in place, so the loop index stays valid
                        // and the list keeps its order.
                        Destroy(item.item);
                        //Remove item with index i
                        distributorResult.collectableContainers.RemoveAt(i);
                        //Add new item at index i
                        distributorResult.collectableContainers.Insert(i, new CollectableContainer
                        {
                            content = lMerged.objectReference.GetComponent<LearningItem>().itemName,
                            item = lSpawned
                        });
                        break;
                    }
                    
                    if (lMerged.objectReference.GetComponent<ChestScript>() != null)
                    {
                        GameObject lSpawned = Instantiate(lMerged.objectReference, item.item.transform.position, item.item.transform.rotation, this.transform);
                        Destroy(item.item);
                        //Remove item with index i
                        distributorResult.collectableContainers.RemoveAt(i);
                        //Add new item at index i
                        distributorResult.collectableContainers.Insert(i, new CollectableContainer
                        {
                            content = "ChestItem",
                            item = lSpawned
                        });
                        break;
                    }
                }
            }
        }
        Debug.Log("[World Generator Evolved] - End spawn special items");

        Debug.Log("[World Generator Evolved] - Start spawn conversations");

        Debug.Log("[World Generator Evolved] - End spawn conversations");

        //Spawn extra objects
        if (_extraObjectsToSpawn != null)
        {
            _extraObjectsToSpawn.ForEach(x =>
            {
                List<Vector2Int> lTilesAdded = new List<Vector2Int>();
                x.Item1.tilesOccupied.ForEach(lTile =>
                {
                    // Tiles an object occupies are relative to its origin. For example tile (1,2)
                    // with origin (10,5) lands on grid (11,7).
                    Vector2Int lTilePos = new Vector2Int(lTile.x + x.Item2.originX, lTile.y + x.Item2.originY);
                    lTilesAdded.Add(lTilePos);
                    var pPos = this.TransformPosition(new Vector3(lTilePos.x, 1, lTilePos.y));
                    // Extra objects are parented to the generator's parent, not to the generator
                    // itself, so the purge of the generator's children does not remove them.
                    var parent = this.gameObject.transform.parent;

                    GameObject lSpawned = Instantiate(x.Item1.objectToSpawn, pPos, Quaternion.identity, parent);

                    AddSubgroupIdTo(lSpawned, GetSubgroup(TG(lTilePos)));
                    UpdateMat(lSpawned, TG(lTilePos));
                    if (GI.worldStrategyHandler.IS_ADVENTURING)
                    {
                        lSpawned.transform.localPosition = new Vector3(lTile.x + x.Item2.originX, 1, lTile.y + x.Item2.originY);
                        Util.AddInfoToRefreshBuffer(lSpawned, lSpawned.transform.localPosition, lSpawned.transform.localRotation, lSpawned.transform.localScale, Vector3.one, this.gameObject.activeInHierarchy, 0.333f, 0.5f);
                    }
                });
                // These tiles are removed from the base spawn positions so nothing else spawns on
                // top of the extra objects.
                Util.RemoveFromBaseSpawnPos(lTilesAdded);
            });

            yield return StartCoroutine(UpdateNavmesh());
        }

        //Static Batch World Generator
        yield return new WaitForSeconds(0.5f);

        if (_objsToStaticBatch.Count == 0 && worldGeneratorFloor != DUNGEON_FLOOR.THE_CRADLE)
        {
            yield break;
        }

        if (_objsToStaticBatch.Count > 0)
        {
            Debug.Log("[World Generator Evolved] - Batching started with " + _objsToStaticBatch.Count + " objects");

            List<int> lIds = new List<int>();
            foreach (var lObjs in _objsToStaticBatch)
            {
                // Instance ids are tracked so an object queued twice is combined only once.
                if (lIds.Contains(lObjs.gameObject.GetInstanceID()))
                {
                    continue;
                }
                lIds.Add(lObjs.gameObject.GetInstanceID());
                StaticBatchingUtility.Combine(lObjs);
            }
        }

        Debug.Log("[World Generator Evolved] - Batching finished");

        //Destroy all things in the dungeon after we completed it
        if (worldGeneratorFloor == DUNGEON_FLOOR.THE_CRADLE)
        {
            GameObject lDungeonFinishHelper = Instantiate(GI.dungeonFinishObject);
            lDungeonFinishHelper.SetActive(true);
        }

    }
#endif
    #endregion

    private IEnumerator RefreshDoor(DoorWallParent _doorP)
    {
        // Waiting one frame first lets the door's current state settle before it is rebuilt. A
        // door destroyed during that frame ends the refresh.
        yield return null;

        if (_doorP == null)
        {
            yield break;
        }

        var comp = _doorP.GetComponentInChildren<DontRefreshDoor>();
        if (comp)
        {
            yield break;
        }
        //Destroy the current wall
        _doorP.DeleteChildren();

        // One more frame passes so the deleted children are gone before the new walls are placed.
        yield return null;

        //Clone of new wall from #RefreshWorld
        var walls = CheckAllWallsAndPlace(_doorP.x, _doorP.y, _doorP.wallHeightObj, _doorP.tile.wallInset, _doorP.flagArray, false, BLOCKED, EMPTY);

        foreach (var item in walls)
        {
            item.transform.parent = _doorP.transform;
            item.name += "NOWALLDECO";
            UpdateMat(item, (_doorP.tile, _doorP.correspondingRoom));
        }

        // In wall_space rooms the solid doors keep their placed rotation. In other rooms they are
        // turned 180 degrees.
        var toggleDoorRotation = _doorP.correspondingRoom?.type == "wall_space";

        //add doors back in
        var doors = CheckDoorPlacing(_doorP.x, _doorP.y, _doorP.wallHeightObj, 0, false);
        foreach (var (abc, isSolid) in doors)
        {
            var door = abc;
            if ((!toggleDoorRotation) && isSolid)
            {
                door.transform.Rotate(0, 180, 0); // I KNOW this is horrible
            }
            door.transform.parent = _doorP.transform;
            door.name += "NOWALLDECO";
            UpdateMat(door, (_doorP.tile, _doorP.correspondingRoom));
        }
    }

    /// <summary>
    /// Returns the wall whose height is closest to the one asked for. A tie keeps the first entry,
    /// and an empty mapping gives null.
    /// </summary>
    private GameObject GetWallOfHeight(float height, GenerationDetails.WallMapping mapping)
    {
        GameObject result = null;
        float diff = Single.MaxValue;

        foreach (var item in mapping.wallHeights)
        {
            if (Mathf.Abs(item.height - height) < diff)
            {
                diff = Mathf.Abs(item.height - height);
                result = item.wallObject;
            }
        }

        return result;
    }

    private float GetCeilHeight(int x, int y)
    {
        RoomCreator.RoomFile.TileInRoom t = TG(x, y).Item1;

        if (t == null)
        {   
            return Single.MinValue;
        }

        if (IsEmptyOrBlocked(t.tileId))
        {
            return Single.MinValue;
        }

        return t.GetCeilOffset();
    }

    // The floor height of a tile, or float.MinValue for a missing, empty or blocked one, as GetCeilHeight.
    private float GetGroundHeight(int x, int y)
    {
        RoomCreator.RoomFile.TileInRoom t = TG(x, y).Item1;
        return t == null || IsEmptyOrBlocked(t.tileId) ? Single.MinValue : t.GetGroundOffset();
    }

    public RoomCreator.RoomFile.TileInRoom TileAt(Vector2Int pos)
    {
        return TileAt(pos.x, pos.y);
    }

    public RoomCreator.RoomFile.TileInRoom TileAt(int x, int y)
    {
        // Coordinates off the grid give whatever TG returns for them. TileAtId turns a null tile
        // into EMPTY.
        return TG(x, y).Item1;
    }

    public string TileAtId(int x, int y)
    {
        RoomCreator.RoomFile.TileInRoom t = TileAt(x, y);

        if (t != null)
        {
            return t.tileId;
        }

        return EMPTY;
    }

    private bool RoomAtType(int x, int y, string type, bool ifNull = false)
    {
        RoomCreator.RoomFile t = RoomAt(x, y);

        if (t == null)
        {
            return ifNull;
        }

        return t.type == type;
    }

    public RoomCreator.RoomFile RoomAt(int x, int y)
    {
        return TG(x, y).Item2;
    }

    private bool IsTileDoor(int x, int y)
    {
        return TileAt(x, y) != null && TileAt(x, y).isDoor;
    }

    public void ClearExtraObjectsToSpawn()
    {
        _extraObjectsToSpawn?.Clear();
    }

    private GameObject GetBuildingBlock(string id)
    {
        if (Application.isPlaying)
        {
            if (!this.GI.stringToObjectMapper.stringToObjectDict.ContainsKey(id)) return null;
            return this.GI.stringToObjectMapper.stringToObjectDict[id];
        }

        return null;
    }

    private bool IsTileAt(int x, int y, params string[] tiles)
    {
        RoomCreator.RoomFile.TileInRoom tileAt = TG(x, y).Item1;
        if (tileAt == null)
        {
            return false;
        }

        if (tiles == null || tiles.Length == 0)
        {
            return !IsEmptyOrBlocked(tileAt.tileId);
        }

        return tiles.Any(tile => tileAt.tileId == tile);
    }

    //Chooses a random room of type pType, tries to find a matching variant pVariant. Then applies a random rotation, and fixes the origin afterwards
    private RoomCreator.RoomFile GetRandRoomFileOfType(string pType, string pVariant, int pMinDoors, bool pAllowRandRotations, int pHash)
    {
        var RFs = from x in this.roomFiles
                  where x.type == pType && (x.variant == pVariant || pVariant.Equals("INVARIANT"))
                  select x;
        // The debug setting replaces the type and variant filter completely for enemy rooms.
        if (GI.debugSettings.AttachAfterStartRoom.Length > 0 && pType == "enemy")
        {
            RFs = from x in this.roomFiles
                  where x.fileName.Contains(GI.debugSettings.AttachAfterStartRoom)
                  select x;
        }

        WeightedRandomBag lBag = new WeightedRandomBag();
        foreach (var lRoomFile in RFs)
        {
            // The weight is the number of groups, at least 1, so a room file with no groups can
            // still be picked.
            lBag.AddEntry(lRoomFile, Mathf.Max(lRoomFile.groups.Count, 1));
        }

        if (lBag.GetSize() > 0)
        {
            // A room is first drawn by weight, then checked against its probability. A rejected
            // pick gets a new hash and is drawn again, up to about 75 tries. After that the last
            // pick is used anyway.
            RoomCreator.RoomFile lRandomRoom = lBag.GetRandom(pHash);
            bool IsRoomValid(int pHash2)
            {
                return Util.IsValidWithHash(lRandomRoom.probability, pHash2);
            }

            int lSafetyGuard = 1;
            while (!IsRoomValid(pHash))
            {
                lSafetyGuard += 1;
                pHash = Util.Hash(pHash + lSafetyGuard * 77); //simple way to get new hash
                if (lSafetyGuard > 75)
                {
                    ADVRLogger.LogError("Could not find a random room file type: " + pType);
                    break;
                }

                lRandomRoom = lBag.GetRandom(pHash);
            }

            // The room is deep copied so that rotating and initializing it does not change the
            // shared room file.
            RoomCreator.RoomFile lRoomClone = lRandomRoom.DeepCopy();
            lRoomClone.Initialize(pHash);

            //generate random seed for rotation
            if ( pAllowRandRotations && !lRoomClone.preventRotations )
            {
                int lHashed = Util.Hash(pHash + (lSafetyGuard * 77));
                // Util.Hash can return a negative value, which makes the remainder here negative
                // too.
                int lRand = (lHashed % 4);
                lRoomClone.RotateRoom(lRand);

                // From the random start, the room is turned a quarter at a time, up to four times,
                // until the first door-direction flag is true.
                for (int i = 0; i < 4; i++)
                {
                    if ((lRoomClone.GetDoorDirections().Item1) == true)
                    {
                        break;
                    }
                    lRoomClone.RotateRoom(1);
                }
            }

            if (ModdingHandlerRooms.INSTANCE == null)
            {
                lRoomClone.FixOriginAndRotation();
            }
            return lRoomClone;
        }

        return null;
    }

    public RoomCreator.RoomFile.TileInRoom[] GetNeighboringTilesFromRealPos(Vector3 pos)
    {
        // One tile is 4 world units, and rounding picks the nearest tile. For example x = 5.9
        // gives tile 1 and x = 6.1 gives tile 2.
        return GetNeighboringTiles(Mathf.RoundToInt(pos.x / 4.0f), Mathf.RoundToInt(pos.z / 4.0f));
    }

    public RoomCreator.RoomFile.TileInRoom[] GetNeighboringTiles(int x, int y)
    {
        return new[] { TileAt(x - 1, y), TileAt(x + 1, y), TileAt(x, y + 1), TileAt(x, y - 1) };
    }

    public (RoomCreator.RoomFile.TileInRoom tileInRoom, RoomCreator.RoomFile room)[] GetNeighboringTiles(Vector2Int pos)
    {
        // This overload lists the neighbours in the order left, right, y-1, y+1. The int overload
        // lists left, right, y+1, y-1.
        return new[] { TG(pos + new Vector2Int(-1, 0)), TG(pos + new Vector2Int(1, 0)), TG(pos + new Vector2Int(0, -1)), TG(pos + new Vector2Int(0, 1)) };
    }

    /// <summary>
    /// With no tile ids given, any tile that is not empty or blocked counts. With corners on, up to
    /// 8 neighbours are counted.
    /// </summary>
    public int GetAmountOfNeighbouringTiles(int x, int y, bool corners = false, params string[] tiles)
    {
        int result = 0;
        if (IsTileAt(x - 1, y, tiles)) result++;
        if (IsTileAt(x + 1, y, tiles)) result++;
        if (IsTileAt(x, y + 1, tiles)) result++;
        if (IsTileAt(x, y - 1, tiles)) result++;

        if (corners)
        {
            if (IsTileAt(x - 1, y - 1, tiles)) result++;
            if (IsTileAt(x + 1, y + 1, tiles)) result++;
            if (IsTileAt(x - 1, y + 1, tiles)) result++;
            if (IsTileAt(x + 1, y - 1, tiles)) result++;
        }

        return result;
    }

    private bool DoesAreaContainRoomType(int px, int py, int sx, int sy, string type)
    {
        for (int i = px; i < px + sx; i++)
        {
            for (int j = py; j < py + sy; j++)
            {
                if (TG(i, j).Item2 != null && TG(i, j).Item2.type == type)
                {
                    return true;
                }
            }
        }
        return false;
    }

    public void CompleteDungeon()
    {
        DungeonCompleted?.Invoke(this.worldGeneratorFloor);
    }

    private List<GameObject> CheckAllWallsAndPlace(int x, int y, GameObject wallToSpawn, float expandWalls, string[] flags, bool decorate, params string[] checkAgainst)
    {
        return CheckAllWallsAndPlace(x, y, wallToSpawn, expandWalls, flags, new string[0], decorate, checkAgainst);
    }

    public bool IsEmptyOrBlocked(string s)
    {
        return s == EMPTY || s == BLOCKED;
    }

    public bool IsEmptyOrBlocked(RoomCreator.RoomFile.TileInRoom _t)
    {
        if (_t == null) return true;
        return IsEmptyOrBlocked(_t.tileId);
    }

    public bool IsEmptyOrBlocked(int x, int y)
    {
        return IsEmptyOrBlocked(TileAt(x, y));
    }

    private List<GameObject> CheckAllWallsAndPlace(int x, int y, GameObject wallToSpawn, float expandWalls, string[] flags, string[] ignore, bool decorate, params string[] checkAgainst)
    {
        (RoomCreator.RoomFile.TileInRoom, RoomCreator.RoomFile) tg = TG(x, y);
        float groundOffset = tg.Item1.GetGroundOffset();
        var placedWalls = new List<GameObject>();
        // The wall depth is 64 plus 128 per expand step. For example with expandWalls 0.5 it is
        // 128.
        float procDistX = 64 + expandWalls * 128;
        Vector2 procDims = new Vector2(procDistX, (tg.Item1.GetCeilOffset() - groundOffset) * 16); //Dims from offset and size of tile

        bool ContainsCond(string s)
        {
            return checkAgainst == null || checkAgainst.Contains(s);
        }

        bool IgnoreCond(string s)
        {
            return ignore != null && ignore.Contains(s);
        }

        // A neighbour needs a wall only if it has a tile but no room, is not ignored, and matches
        // checkAgainst. A null checkAgainst matches every tile.
        bool IsWallNeighbour(int _x, int _y)
        {
            var queryRes = TG(_x, _y);
            if (queryRes.Item2 != null) return false;

            var queryTile = queryRes.Item1;
            if (queryTile == null) return false;
            if (IgnoreCond(queryTile.tileId)) return false;

            return ContainsCond(queryTile.tileId);
        }

        // PlaceWallSegment widens and shifts the wall towards the sides that meet other walls, queues
        // it for decoration when asked and adds it to placedWalls.
        void PlaceWallTowards(bool isOpen, float offsetX, float offsetY, float rotation, bool sideA, bool sideB, bool isSideAxis)
        {
            var ctx = new WallPlacementContext { x = x, y = y, tg = tg, wallToSpawn = wallToSpawn, expandWalls = expandWalls, groundOffset = groundOffset,
                procDims = procDims, flags = flags, checkAgainst = checkAgainst, ignore = ignore, decorate = decorate, placedWalls = placedWalls };
            PlaceWallSegment(isOpen, offsetX, offsetY, rotation, sideA, sideB, isSideAxis, ref ctx);
        }

        bool up = IsWallNeighbour(x, y - 1);
        bool down = IsWallNeighbour(x, y + 1);
        bool left = IsWallNeighbour(x - 1, y);
        bool right = IsWallNeighbour(x + 1, y);

        // Each side is offset half a tile plus the expansion. The two perpendicular neighbour
        // flags tell PlaceWall which ends meet other walls.
        PlaceWallTowards(up, 0, -(0.5f + expandWalls), 0, right, left, false);
        PlaceWallTowards(down, 0, 0.5f + expandWalls, 180, right, left, false);
        PlaceWallTowards(right, 0.5f + expandWalls, 0, 270, up, down, true);
        PlaceWallTowards(left, -(0.5f + expandWalls), 0, 90, up, down, true);

        return placedWalls;
    }

    private List<(GameObject, bool)> CheckDoorPlacing(int x, int y, GameObject wallFallback, float expandWalls, bool invertPosition)
    {
        RoomCreator.RoomFile.TileInRoom tU = TileAt(x, y + 1);
        RoomCreator.RoomFile.TileInRoom tD = TileAt(x, y - 1);
        RoomCreator.RoomFile.TileInRoom tL = TileAt(x - 1, y);
        RoomCreator.RoomFile.TileInRoom tR = TileAt(x + 1, y);

        RoomCreator.RoomFile.TileInRoom curr = TileAt(x, y);
        float groundOffset = curr.GetGroundOffset();
        Vector2 procDims = new Vector2(64, (curr.GetCeilOffset() - groundOffset) * 16);

        List<(GameObject, bool)> placedDoors = new List<(GameObject, bool)>();

        var tg = TG(x, y);
        
        //Spawn doors between tiles
        GameObject door = null;
        // The neighbour tiles are used without null checks, so this assumes every tile placed by a
        // door has four neighbours. Same-room neighbours that are not fillers never get a door.
        if (!tU.isFillerTile && tg.Item2 == RoomAt(x, y + 1))
        {
            // Do nothing
        }
        else if (!IsEmptyOrBlocked(tU.tileId) && ((RoomAt(x, y + 1) == tg.Item2 && invertPosition) || (RoomAt(x, y + 1) != tg.Item2 && !invertPosition)))
        {
            if (this.generationDetails.GetDoor(tU.doorType).possibleObjects.Length > 0)
            {
                // The door variant is chosen by x*y. For example tile (3,4) with 5 variants gives
                // 12 % 5 = 2. Every tile on row or column 0 gets variant 0.
                door = this.generationDetails.GetDoor(tU.doorType).possibleObjects[(x * y) % this.generationDetails.GetDoor(tU.doorType).possibleObjects.Length];
            }
        }

        if (door != null)
        {
            bool isSolid = this.generationDetails.GetGround(tU.ground).isSolid;
            // Solid doors are network objects made only by the master client. For a non-solid
            // ground every peer places the fallback wall locally.
            if ((isSolid && this.GI.IsMasterClient()) || !isSolid)
            {
                var obj = PlaceWall(x, y + (0.5f + expandWalls), 180, isSolid ? door : wallFallback, null, groundOffset, procDims, isSolid);
                if (obj)
                {
                    placedDoors.Add((obj, isSolid));
                }
            }
        }

        door = null;
        if (!tD.isFillerTile && tg.Item2 == RoomAt(x, y - 1))
        {
            // Do nothing
        }
        else if (!IsEmptyOrBlocked(tD.tileId) && ((RoomAt(x, y - 1) == tg.Item2 && invertPosition) || (RoomAt(x, y - 1) != tg.Item2 && !invertPosition)))
        {
            if (this.generationDetails.GetDoor(tD.doorType).possibleObjects.Length > 0)
            {
                door = this.generationDetails.GetDoor(tD.doorType).possibleObjects[(x * y) % this.generationDetails.GetDoor(tD.doorType).possibleObjects.Length];
            }
        }

        if (door)
        {
            bool isSolid = this.generationDetails.GetGround(tD.ground).isSolid;
            if ((isSolid && this.GI.IsMasterClient()) || !isSolid)
            {
                var obj = PlaceWall(x, (y - (0.5f + expandWalls)), 0, isSolid ? door : wallFallback, null, groundOffset, procDims, isSolid);
                if (obj != null)
                {
                    placedDoors.Add((obj, isSolid));
                }
            }
        }

        door = null;
        if (!tL.isFillerTile && tg.Item2 == RoomAt(x - 1, y))
        {
            // Do nothing
        }
        else if (!IsEmptyOrBlocked(tL.tileId) && ((RoomAt(x - 1, y) == tg.Item2 && invertPosition) || (RoomAt(x - 1, y) != tg.Item2 && !invertPosition)))
        {
            if (this.generationDetails.GetDoor(tL.doorType).possibleObjects.Length > 0)
            {
                door = this.generationDetails.GetDoor(tL.doorType).possibleObjects[(x * y) % this.generationDetails.GetDoor(tL.doorType).possibleObjects.Length];
            }
        }

        if (door)
        {
            bool isSolid = this.generationDetails.GetGround(tL.ground).isSolid;
            if ((isSolid && this.GI.IsMasterClient()) || !isSolid)
            {
                var obj = PlaceWall((x - (0.5f + expandWalls)), y, 90, isSolid ? door : wallFallback, null, groundOffset, procDims, isSolid);
                if (obj != null)
                {
                    placedDoors.Add((obj, isSolid));
                }
            }
        }

        door = null;
        if (!tR.isFillerTile && tg.Item2 == RoomAt(x + 1, y))
        {
            // Do nothing
        }
        else if (!IsEmptyOrBlocked(tR.tileId) && ((RoomAt(x + 1, y) == tg.Item2 && invertPosition) || (RoomAt(x + 1, y) != tg.Item2 && !invertPosition)))
        {
            if (this.generationDetails.GetDoor(tR.doorType).possibleObjects.Length > 0)
            {
                door = this.generationDetails.GetDoor(tR.doorType).possibleObjects[(x * y) % this.generationDetails.GetDoor(tR.doorType).possibleObjects.Length];
            }
        }

        if (door)
        {
            bool isSolid = this.generationDetails.GetGround(tR.ground).isSolid;
            if ((isSolid && this.GI.IsMasterClient()) || !isSolid)
            {
                var obj = PlaceWall((x + (0.5f + expandWalls)), y, 270, isSolid ? door : wallFallback, null, groundOffset, procDims, isSolid);
                if (obj != null)
                {
                    placedDoors.Add((obj, isSolid));
                }
            }
        }

        return placedDoors;
    }

    public Dictionary<Vector2Int, (RoomCreator.RoomFile.TileInRoom tile, RoomCreator.RoomFile room)> GetWorld()
    {
        return _tileGrid;
    }

    public RoomCreator.RoomFile.TileInRoom GetTileAtRealPos(Vector3 pos)
    {
        if (_tileGrid == null)
        {
            return null;
        }

        Vector2Int lPos = new Vector2Int(Mathf.RoundToInt(pos.x / 4.0f), Mathf.RoundToInt(pos.z / 4.0f));
        if (!_tileGrid.TryGetValue(lPos, out var lTuple))
        {
            return null;
        }

        return lTuple.Item1;
    }

    public RoomCreator.RoomFile GetRoomAtRealPosExtended(Vector3 pos, bool includeEmpty = true)
    {
        if (_tileGrid == null)
        {
            return null;
        }

        // The given point is checked first, then one unit along ±z and ±x, so positions on a tile
        // border still find a room. With includeEmpty false, empty or blocked tiles are passed
        // over.
        foreach (var lOffset in new List<Vector3> { Vector3.zero, Vector3.forward, -Vector3.forward, Vector3.right, -Vector3.right })
        {
            Vector2Int lPos = new Vector2Int(Mathf.RoundToInt((pos.x + lOffset.x) / 4.0f), Mathf.RoundToInt((pos.z + lOffset.z) / 4.0f));
            if (_tileGrid.ContainsKey(lPos))
            {
                if (includeEmpty)
                {
                    return _tileGrid[lPos].Item2;
                }
                else
                {
                    if (!IsEmptyOrBlocked(_tileGrid[lPos].Item1))
                    {
                        return _tileGrid[lPos].Item2;
                    }
                }
            }
        }

        return null;
    }

    public (RoomCreator.RoomFile.TileInRoom, RoomCreator.RoomFile) GetTGAtRealPos(Vector3 pos)
    {
        if (_tileGrid == null)
        {
            return (null, null);
        }

        Vector2Int lPos = new Vector2Int(Mathf.RoundToInt(pos.x / 4.0f), Mathf.RoundToInt(pos.z / 4.0f));
        return TG(lPos.x, lPos.y);
    }
}
