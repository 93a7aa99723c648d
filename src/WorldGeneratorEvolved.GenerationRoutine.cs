/*
 * Builds one dungeon floor as a coroutine that never ends on its own. It rebuilds this floor's POI
 * types, loads room files, copies the tiles of earlier generators into this generator's grid as
 * blocked filler, then places and rotates the start room and moves the player onto it. After that
 * it grows clusters pass after pass from the rooms at each cluster's edge, until the world's room
 * count is equal across the last three passes. It then runs up to three fallbacks per cluster for
 * a missing end room, may add a shop, handles queued wall-space requests, clears corridor exits
 * and moves the void clearer below the lowest room. Once the player stands in a non-filler room it
 * sets up the floor (minimap, tutorial, title, autosave) and keeps restarting GenerateNoBatching
 * every half second.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using static RoomCreator;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.Rendering;
using static Fusion.NetworkProjectConfig;
using static Fusion.NetworkProjectConfig.ImportFlags;
using static RoomCreator.RoomFile;
using static RoomCreator.RoomFile.TileInRoom;
using static WorldGeneratorEvolved.GenerationDetails;
using Newtonsoft.Json;
using Fusion;
using System;
using System.Security.Cryptography;
using Photon.Voice.Unity;
using TMPro;
using UnityEngine.SceneManagement;
using Fusion.Addons.SimpleKCC;

#pragma warning disable CS1998
public partial class WorldGeneratorEvolved : MonoBehaviour
{
    #region World Generation

    /// <summary>
    /// offset.x and offset.z are rounded to the start room's grid position, and 50 - offset.y is
    /// passed to InsertRoomIntoWorld as its height. _yRotationLastFloor is rounded to a number of
    /// quarter turns. The routine ends in an endless loop, so it must be started with
    /// StartCoroutine and stopped from outside.
    /// </summary>
    public IEnumerator WorldGenerationRoutine(int forceSeed, Vector3 offset, float _yRotationLastFloor)
    {
        // Has to run before anything below, which reads seed, worldGenConfig and the grids.
        InitWorldGenerationRoutine(forceSeed, offset);

        #region POI Data

        // Waits one frame after initialization before the POI data is built.
        yield return null;

        // Rebuilt on every run. Entries are removed further down as each POI kind is actually
        // placed, so once a kind has been placed, Contains fails and no further POI of that kind
        // is picked through this list.
        typesOfPOIsToSpawn.Clear();

        if (CanPointsOfInterestSpawn() && worldGenConfig.poiAmount > 0)
        {
            var count = worldGenConfig.poiAmount;
            ADVRLogger.Log("POI", $"Using amount from config: {count}");

            // The distribution is keyed by floor, so only the IDs listed under worldGeneratorFloor
            // are used below.
            var discreteSeed = seed;
            var distribution = GI.poiInterpreter.GetPOIDistributionForSeed(discreteSeed, count);

            if (distribution.TryGetValue(worldGeneratorFloor, out var poiIdsPerFloor))
            {
                foreach (var id in poiIdsPerFloor)
                {
                    typesOfPOIsToSpawn.Add(id);
                }
            }

            // Removes duplicates and sorts ordinally, so the result does not depend on enumeration
            // order or culture. For example, ["secret","deadend","secret"] becomes
            // ["deadend","secret"].
            typesOfPOIsToSpawn = typesOfPOIsToSpawn.Distinct().OrderBy(x => x, System.StringComparer.Ordinal).ToList();
        }

        #endregion

        // Room files are read from disk unless force-spawn mode is on or a debug room creation has
        // just happened.
        if (!FORCE_SPAWN_MODE && !IngameConsole.DID_DEBUG_ROOM_CREATION) ReadRoomsFromDisk();

        //reset for new runs
        if (IngameConsole.DID_DEBUG_ROOM_CREATION)
        {
            // The debug flag is used up here, so the next run reads from disk again.
            IngameConsole.DID_DEBUG_ROOM_CREATION = false;
        }

        // Stays 0 throughout this routine. It is passed as the deepness of the start room and to
        // the POI lookups.
        int currentDeepness = 0;

        //in case of the case bis floor reset the tiles so that it also works in new game plus
        if (worldGeneratorFloor != DUNGEON_FLOOR.OVERGROWN_GATEHOUSE)
        {
            // Every position already in GLOBAL_TILE_GRID, except tiles of afterboss_transition
            // rooms, is added to this generator's _tileGrid as a blocked tile owned by one filler
            // room with deepness 999. Those positions then read as occupied in this floor's grid.
            try
            {
                bool initReset = false;
                // This one bossTile is stored at every copied position. Its offsets come from the
                // first copied tile only.
                TileInRoom bossTile = new TileInRoom()
                {
                    possibleTiles = { BLOCKED },
                    tileId = BLOCKED,
                };
                RoomFile bossRoom = new RoomFile()
                {
                    type = "filler",
                    visited = true
                };
                // Each grid entry is (position, (tile, room, owning generator)). The owning
                // generator is ignored here.
                foreach (var (_pos, (_tile, _room, _generator)) in GLOBAL_TILE_GRID)
                {
                    Vector2Int position = _pos;
                    TileInRoom tileInRoom = _tile;
                    RoomFile roomFile = _room;

                    if (roomFile.type.Contains("afterboss_transition"))
                    {
                        continue;
                    }

                    // Runs only for the first tile that is not skipped. The shared filler room
                    // takes that tile's ground and y offsets and its room's clusterID.
                    if (!initReset)
                    {
                        initReset = true;
                        bossTile.groundOffset = tileInRoom.groundOffset;
                        bossTile.yOffset = tileInRoom.yOffset;
                        bossRoom.baseTiles = new() { bossTile };
                        bossRoom.clusterID = roomFile.clusterID;
                        bossRoom.deepness = 999;
                    }

                    // Dictionary.Add throws if _tileGrid already holds this position. The catch
                    // below then ends the whole copy loop, and the tiles added so far are kept.
                    _tileGrid.Add(position, (bossTile, bossRoom));
                }
            }
            catch
            {
                ADVRLogger.LogError("Could not copy boss room of previous world generator! Ignore this warning when entering dungeon via DebugRunSettings");
            }
        }

        // The "newgameplus" start room is used only on the first floor when newGamePlusLevel is
        // above 0. Every other case uses "normal".
        string startRoomType = GI.playerLiving.newGamePlusLevel > 0 && worldGeneratorFloor == DUNGEON_FLOOR.OVERGROWN_GATEHOUSE ? "newgameplus" : "normal";

        //set start room
        RoomFile startRoom;
        // Debug start rooms apply only on the first floor. The enemy test room takes precedence
        // over the props test room. First throws if no file name contains the search string.
        if ((GI.debugSettings.SpawnDebugStartRoomEnemy || GI.debugSettings.SpawnDebugStartRoomProps) && worldGeneratorFloor == DUNGEON_FLOOR.OVERGROWN_GATEHOUSE)
        {
            var lSearchString = GI.debugSettings.SpawnDebugStartRoomEnemy ? "da_mitenia_start_test_enemy" : "da_mitenia_start_test_props";
            // Initialize runs on the copy returned by DeepCopy, not on the entry held in
            // roomFiles.
            startRoom = roomFiles.First(x => x.fileName.Contains(lSearchString)).DeepCopy();
            startRoom.Initialize();
        }
        else
        {
            // The start room is picked with Util.Hash(seed), so the same seed yields the same
            // start room.
            startRoom = GetRandRoomFileOfType("start", startRoomType, 0, false, Util.Hash(seed));
        }

        // The previous floor's yaw becomes a quarter-turn count. For example, 270 becomes 3 and
        // 180 becomes 2.
        seedRotation = Mathf.RoundToInt(_yRotationLastFloor / 90f);
        startRoom.RotateRoom(seedRotation);

        // The start room opens cluster 1, which is also the starting value of currentClusterId
        // below.
        startRoom.clusterID = 1;

        // Tiles and enemy options are rolled from the seed hash, so they repeat for the same seed.
        startRoom.RollTilesAndEnemyOption(Util.Hash(seed));

        //handle egypt world offset
        if (GI.playerLiving.newGamePlusLevel == 0 && worldGeneratorFloor == DUNGEON_FLOOR.OVERGROWN_GATEHOUSE)
        {
            InsertRoomIntoWorld(startRoom, Mathf.RoundToInt(offset.x), Mathf.RoundToInt(offset.z), 50f - offset.y, currentDeepness);
        }
        else
        {
            // Takes the doors on the side given by the rotation. One of them is picked by the
            // room's hash and becomes the entry. The room is then shifted so that the entry door
            // lands on the rounded offset position.
            var doors = startRoom.GetDoorsAtDirection((DOORDIRECTION)(seedRotation % 4));

            Vector2Int pos = new Vector2Int(Mathf.RoundToInt(offset.x), Mathf.RoundToInt(offset.z));

            if (doors.Length > 0)
            {
                // The same start room and hash always pick the same door.
                var i = startRoom.GetConsistentHashCode() % doors.Length;
                var entryDoor = doors[i];
                // The entry tile stops being a door.
                startRoom.GetTileAt(entryDoor.x, entryDoor.y).isDoor = false;

                // The shift depends on which side the door is on. With rotation 0, a door at (3,0)
                // in a room 5 tiles deep moves the room by x -= 3 and y -= 0 + 5 - 1 = 4. With
                // rotation 1, a door at (0,2) only moves it by y -= 2.
                switch (seedRotation)
                {
                    case 0:
                        pos.x -= entryDoor.x;
                        pos.y -= (entryDoor.y + startRoom.GetRoomDims().y - 1);
                        break;
                    case 1:
                        pos.y -= entryDoor.y;
                        break;
                    case 2:
                        pos.x -= entryDoor.x;
                        break;
                    case 3:
                        pos.x -= (entryDoor.x + startRoom.GetRoomDims().x - 1);
                        pos.y -= entryDoor.y;
                        break;
                }
            }

            // Uses the same height formula as the first-floor branch. Only the grid position was
            // corrected for the entry door.
            InsertRoomIntoWorld(startRoom, pos.x, pos.y, 50f - offset.y, currentDeepness);
        }

        // The nav mesh is built once, over the start room, before any objects are generated.
        navMesh.BuildNavMesh();

        //Init world objects for start room, pretty early
        StartCoroutine(GenerateNoBatching());
        // Both coroutines run alongside this one. The loop below waits for object generation
        // before the player is moved.
        StartCoroutine(UpdateNavmesh());

        //Wait for first set of world objects
        while (!_canGenerateWorldObjects)
        {
            // Checks once per frame until _canGenerateWorldObjects is true, so the start room's
            // objects exist before the teleport.
            yield return null;
        }

        // The player is moved only on the floor where the player began. Later floors leave the
        // player where the floor transition left them.
        if (worldGeneratorFloor == GI.playerLiving.startFloor)
        {
            //attempt finding spawn pos
            var lRoomSpawnsUnsorted = startRoom.baseExtraObjects.FindAll(x => x.identifier == "special_spawn_entrance_dungeon");
            // Sorting by a hash of each position gives the spawn points the same order on every
            // machine, whatever order the list had.
            var lRoomSpawns = lRoomSpawnsUnsorted.OrderBy(x => Util.GetHashFromPosition(x.pos)).ToList();
            // Spawn points are used only when the room holds exactly 4 of them. Any other count
            // falls back to teleporting to the room base.
            if (lRoomSpawns.Count == 4)
            {
                //nur wichtig fuer multiplayer spawning
                var lPossibleSpawnIds = GI.networkHandler.spawnedPlayers.Select(x => x.spawnedPlayerId).OrderBy(x => x.PlayerId).ToList().IndexOf(GI.networkHandler.GetNetworkRunner().LocalPlayer);
                var lChosenPos = lRoomSpawns[lPossibleSpawnIds].pos;

                // The spawn point is local to the room, so the room's world base is added. It is
                // also lifted by 0.05 on the y axis.
                GI.TeleportTo(lChosenPos + startRoom.GetWorldPosBase() + Vector3.up * 0.05f);
            }
            else
            {
                ADVRLogger.LogWarning("Could not find 4 spawn positions... Teleporting to start room...");
                GI.TeleportTo(startRoom.GetWorldPosBase());
                // After teleporting to the room base, the player is moved to the nearest solid
                // tile.
                GI.playerLiving.TeleportToNearestSolidTile();
            }
        }

        // Temporary result of the latest placement attempt. It is reset to null after each use, so
        // a stale room never carries over to the next step.
        RoomFile endRoom = null;

        // Rooms in this set are skipped in every later pass.
        HashSet<RoomFile> roomsConsidered = new();
        int currentClusterId = 1;
        // Cluster IDs that already have an end room. Rooms of those clusters are skipped entirely
        // in later passes.
        List<int> placedEndRooms = new();

        // Declared outside the pass loop and never reset. Once any transition succeeds, the
        // closing fallback further down stops running for the rest of the generation.
        bool couldPlaceTransition = false;
        bool hasFinishedGenerating = false;
        // Room count after each pass. It is the only signal that ends the growth loop.
        List<int> amountRoomsInWorldEachTick = new();

        // Raised after the start room is placed but before any cluster is grown.
        DungeonGenerated?.Invoke();

        // Each pass takes a new snapshot of the start room's successors. Rooms added during a pass
        // are examined in the next pass.
        while (!hasFinishedGenerating)
        {
            // Reset at the start of every pass, not per cluster. After the first successful
            // transition in a pass, every later direction in that pass has to pass the extra
            // probability check.
            int lTransitionsPlacedForThisCluster = 0;

            List<RoomFile> lRoomsToCheck = startRoom.GetAllSuccessors();
            // Taken once per pass, so cluster ends created during the pass are handled in the next
            // pass.
            List<RoomFile> lEndRooms = GetClusterEnds(startRoom);

            for (int j = 0; j < lRoomsToCheck.Count; j++)
            {
                RoomFile lConsiderRoom = lRoomsToCheck[j];

                if (placedEndRooms.Contains(lConsiderRoom.clusterID))
                    continue;

                if (roomsConsidered.Contains(lConsiderRoom))
                    continue;

                if (lConsiderRoom.dontCheckOnGeneration)
                    continue;

                // A room at the end-room deepness triggers end-room placement for its whole
                // cluster. Because of placedEndRooms, this happens at most once per cluster.
                if (lConsiderRoom.deepness == generationDetails.deepnessForEndRoom)
                {
                    endRoom = null;

                    var lRoomsInCluster = GetAllRoomsInCluster(lConsiderRoom);
                    // Candidates are tried farthest from the triggering room first. Ties are
                    // broken by x and then y, so the order does not depend on the order the
                    // cluster list came in.
                    var lSortedRoomsToCheck = lRoomsInCluster.OrderByDescending(x => (x.globalPos - lConsiderRoom.globalPos).sqrMagnitude).ThenBy(x => x.globalPos.x).ThenBy(x => x.globalPos.y).ToArray();

                    for (int i = 0; i < lSortedRoomsToCheck.Length; i++)
                    {
                        // Transition and secret rooms are never used as the anchor for an end
                        // room.
                        if (lSortedRoomsToCheck[i].type == "transition" || lSortedRoomsToCheck[i].type == "secret")
                         continue;

                        var lEndRoomVariant = GI.IsSinglePlayer() ? "normal" : "multiplayer";

                        // These two floors always use the "normal" variant, even in multiplayer.
                        if (worldGeneratorFloor == DUNGEON_FLOOR.THE_CRADLE || worldGeneratorFloor == DUNGEON_FLOOR.ARENA)
                            lEndRoomVariant = "normal";

                        // Attempts go one per frame. The loop stops at the first candidate that
                        // accepts the end room.
                        endRoom = TryPlaceRoomAt(lSortedRoomsToCheck[i], generationDetails.endRoomType, lEndRoomVariant, lSortedRoomsToCheck[i].deepness, 0, false, lSortedRoomsToCheck[i].clusterID);
                        yield return null;

                        if (endRoom != null)
                            break;
                    }

                    if (endRoom != null)
                    {
                        placedEndRooms.Add(lConsiderRoom.clusterID);
                    }
                    else
                    {
                        ADVRLogger.LogWarning("COULD NOT PLACE END ROOM, SAD!");
                    }

                    // Added here and again at the end of the iteration. The set ignores the
                    // duplicate.
                    roomsConsidered.Add(lConsiderRoom);

                    //Spawn weapon master item room for arena
                    if (worldGeneratorFloor == DUNGEON_FLOOR.ARENA && endRoom != null)
                    {
                        // On the arena floor, two item rooms are attached to the end room's
                        // predecessor. The results are only logged, and failures are not retried.
                        var lItemRoom = TryPlaceRoomAt(endRoom.predecessor, "item", "normal", endRoom.deepness, 0, false, endRoom.clusterID, true);
                        var lItemRoom2 = TryPlaceRoomAt(endRoom.predecessor, "item", "normal", endRoom.deepness, 0, false, endRoom.clusterID, true);

                        ADVRLogger.Log("BOSS ROOM", $"Placed item room at {lItemRoom}");
                        ADVRLogger.Log("BOSS ROOM", $"Placed item room at {lItemRoom2}");
                    }

                    //Refresh doors when a boss room is added!
                    for (int i = 0; i < _placedDoorParents.Count; i++)
                    {
                        // Null parents are skipped. Each door refresh runs as its own coroutine,
                        // started one frame apart.
                        var lParent = _placedDoorParents[i];
                        if (lParent != null)
                        {
                            StartCoroutine(RefreshDoor(lParent));
                            yield return null;
                        }
                    }

                    // Cleared so that the growth branch below does not see this end room.
                    endRoom = null;
                }

                // A cluster-end room below the end-room deepness grows a new room in up to four
                // directions. The directions are tried in an order given by the room's hash.
                if (lConsiderRoom.deepness < generationDetails.deepnessForEndRoom && lEndRooms.Contains(lConsiderRoom))
                {
                    var lConsistentHash = lConsiderRoom.GetConsistentHashCode();

                    // Sorting 0..3 by Util.Hash(hash + direction) gives each room its own fixed
                    // direction order.
                    List<int> lDirectionHashes = Enumerable
                    .Range(0, 4)
                    .OrderBy(x => Util.Hash(lConsistentHash + x)) // rotates deterministisch
                    .ToList();

                    foreach (var i in lDirectionHashes)
                    {
                        // In multiplayer the probability is 0. The check only matters once a
                        // transition has already been placed in this pass.
                        var lBossRoomProbability = GI.IsMultiPlayer() ? 0 : generationDetails.probabilityForMoreThanOneTransitionAtEnd;
                        if (lTransitionsPlacedForThisCluster > 0 && !Util.IsValidWithHash(lBossRoomProbability, Util.Hash(lConsistentHash + i)))
                            continue;

                        var direction = (DOORDIRECTION)i;

                        string lRoomVariant = "normal";

                        // The start room never gets a transition. Instead it gets an enemy room
                        // with the same deepness in the current cluster, so cluster 1 grows beyond
                        // the start room.
                        if (lConsiderRoom.type == "start")
                        {
                            var lEnemyRoomVariant = generationDetails.roomMappings.First(x => x.identifier == "enemy").GetWeightedVariation(this, Util.Hash(lConsistentHash + i));

                            // Whether the room may have wall space is decided by the same hash as
                            // its direction.
                            var lAllowWallPlacement = Util.IsValidWithHash(generationDetails.probabilityOfRoomHavingWallSpace, Util.Hash(lConsistentHash + i));

                            endRoom = PlaceRoomAt(lConsiderRoom, direction, "enemy", lEnemyRoomVariant.id, lConsiderRoom.deepness, 0, lAllowWallPlacement, currentClusterId, true, true, false, null);
                        }
                        else if (generationDetails.CanGenerateTransitions())
                        {
                            // The new ID is taken before the attempt, so a failed transition still
                            // uses up a cluster ID.
                            currentClusterId++;
                            endRoom = PlaceRoomAt(lConsiderRoom, direction, "transition", lRoomVariant, lConsiderRoom.deepness + 1, 0, false, currentClusterId);
                            yield return null;
                        }
                        else
                        {
                            var lAllowWallPlacement = Util.IsValidWithHash(generationDetails.probabilityOfRoomHavingWallSpace, Util.Hash(lConsistentHash + i));
                            // When transitions are disabled, a corridor one level deeper is added,
                            // and it stays in the current cluster.
                            endRoom = PlaceRoomAt(lConsiderRoom, direction, "corridor", "normal", lConsiderRoom.deepness + 1, 0, lAllowWallPlacement, currentClusterId, false, true, false, null);
                        }

                        // Yields once more after every attempt, so the transition branch yields
                        // twice.
                        yield return null;

                        if (endRoom != null)
                        {
                            // The new room seeds a cluster with the special rooms configured for
                            // its deepness.
                            var lSpawnedClusterRooms = GenerateCluster(currentClusterId, endRoom, endRoom.deepness, generationDetails.GetSpecialRoomsForDeepness(endRoom.deepness));
                            yield return null;

                            // If growth produced at most one room while clusters are configured
                            // larger than 2, the attempt is undone. The new room and its direct
                            // successors are removed from both grids, but a new room that is not a
                            // transition is kept.
                            if (lSpawnedClusterRooms.Count <= 1 && generationDetails.roomClusterSize > 2)
                            {
                                // The loop walks a ToArray snapshot, so entries can be removed
                                // from the dictionary while it runs.
                                foreach (var (pos, (_, room)) in _tileGrid.ToArray())
                                {
                                    if (room == null)
                                        continue;

                                    if (room == endRoom && room.type != "transition")
                                        continue;

                                    if (room == endRoom || (endRoom.successors != null && endRoom.successors.Contains(room)))
                                    {
                                        _tileGrid.Remove(pos);
                                        GLOBAL_TILE_GRID.Remove(pos);
                                    }
                                }
                            }
                            else
                            {
                                // Growth from the start room does not count as a placed
                                // transition, and it does not use up the per-pass allowance.
                                if (lConsiderRoom.type != "start")
                                {
                                    couldPlaceTransition = true;
                                    lTransitionsPlacedForThisCluster++;
                                }

                                yield return null;

                                //Spawn one deadend to each cluster "end" (e.g. in corridors)
                                var lNewClusterEnds = GetClusterEnds(endRoom);

                                // A copy of the configured dead-end entries. Entries are removed
                                // from it as they are used, so each entry is placed at most once
                                // in this cluster.
                                var lPossibleDeadends = new List<GenerationDetails.SpecialRoomsForDeepness.RoomEntry>();
                                SpecialRoomsForDeepness lSpecialRoomsForDeepness = generationDetails.GetSpecialRoomsForDeepness(endRoom.deepness);
                                if (lSpecialRoomsForDeepness.deadends != null)
                                    lPossibleDeadends = lSpecialRoomsForDeepness.deadends.ToList();

                                var lRoomsToSpawnDeadends = GetAllRoomsInCluster(endRoom).Where(x => !lNewClusterEnds.Contains(x));
                                // Rooms are visited in hash order with a position tie-break. Each
                                // room gets one dead-end, secret, special event or POI attempt.
                                foreach (var lRoom in lRoomsToSpawnDeadends.OrderBy(x => Util.Hash(x.GetConsistentHashCode())).ThenBy(x => x.globalPos.x).ThenBy(x => x.globalPos.y).ToList())
                                {
                                    yield return null;
                                    string lVariantToPlace = "deadend";
                                    string sideQuestIdToPlace = null;

                                    SpecialRoomsForDeepness.RoomEntry lRandomLastEntry = null;

                                    //Get a random spot for a deadend or secret
                                    lPossibleDeadends = lPossibleDeadends.OrderBy(x => Util.Hash(Util.GetDeterministicStringHash(x.name) + lRoom.GetConsistentHashCode())).ToList();
                                    if (lPossibleDeadends.Count > 0)
                                    {
                                        // The first entry whose probability check passes is
                                        // chosen. Each entry is rolled with the room hash plus its
                                        // 1-based position. For example, if entry 1 fails and
                                        // entry 2 passes, entry 2's name is used, having been
                                        // rolled with hash + 2. If none passes, "deadend" stays.
                                        int executionCounter = 0;
                                        foreach (var entry in lPossibleDeadends)
                                        {
                                            executionCounter++;
                                            var discreteRandomHash = Util.Hash(lRoom.GetConsistentHashCode() + executionCounter);
                                            if (Util.IsValidWithHash(entry.probability, discreteRandomHash))
                                            {
                                                lVariantToPlace = entry.name;
                                                lRandomLastEntry = entry;
                                                break;
                                            }
                                        }
                                    }

                                    // The variation is rolled with the hash and direction of the
                                    // considered room, not of lRoom. First throws if no mapping
                                    // has this identifier.
                                    var chosenRoomMappingVariation = generationDetails.roomMappings.First(x => x.identifier == lVariantToPlace).GetWeightedVariation(this, Util.Hash(lConsistentHash + i));

                                    //only secret room type has a variant currently! => rare loot
                                    if (chosenRoomMappingVariation != null)
                                    {
                                        // lRoomVariant belongs to the current direction. When no
                                        // variation is returned, it keeps the value set for an
                                        // earlier room in this loop, or "normal".
                                        lRoomVariant = chosenRoomMappingVariation.id;
                                    }

                                    //handle special event
                                    SpecialEventGraph.SpecialEventEntry specialEvent = null;
                                    // A special event is tried only while none has spawned on this
                                    // floor and the config names a nonzero event ID.
                                    if (!_hasSpawnedSpecialEventThisFloor && worldGenConfig.nextEventId != 0)
                                        specialEvent = GI.specialEventsGraph.GetEntryById(worldGenConfig.nextEventId);

                                    if (specialEvent != null)
                                    {
                                        ADVRLogger.LogEditor($"Found Special Event from config: {specialEvent.id}");

                                        // Lore events become "lore" rooms carrying a lore page ID.
                                        // Any other event type becomes a "ghost" room with either
                                        // an "INVARIANT" variant or one keyed by the event ID.
                                        if (specialEvent.type == SpecialEventGraph.EVENT_TYPE.LORE)
                                        {
                                            lVariantToPlace = "lore";
                                            lRoomVariant = "lore";
                                            sideQuestIdToPlace = "lore_page_id:" + specialEvent.id;
                                        }
                                        else
                                        {
                                            lVariantToPlace = "ghost";
                                            lRoomVariant = specialEvent.UseInvariantRoomType ? "INVARIANT" : $"id_{specialEvent.id}";
                                            sideQuestIdToPlace = $"id_{specialEvent.id}";
                                        }
                                    }

                                    // Keeps the kind chosen before any POI replaces it, so that
                                    // the right POI kind can be taken off the list after
                                    // placement.
                                    string filledPlaceVariant = lVariantToPlace;

                                    //handle pois here
                                    if (CanPointsOfInterestSpawn() && specialEvent == null)
                                    {
                                        POIInterpreter.POIDiskRepresentation lPOIToPlace = null;

                                        // A POI replaces a dead end or secret only while that kind
                                        // is still listed in typesOfPOIsToSpawn. A room that
                                        // received a special event never becomes a POI.
                                        if (lVariantToPlace == "deadend" && typesOfPOIsToSpawn.Contains("deadend"))
                                        {
                                            lPOIToPlace = GI.poiInterpreter.GetRandomPOIForFloor(worldGeneratorFloor, lRoom.GetConsistentHashCode() + i, currentDeepness, "deadend");
                                        }
                                        else if (lVariantToPlace == "secret" && typesOfPOIsToSpawn.Contains("secret"))
                                        {
                                            lPOIToPlace = GI.poiInterpreter.GetRandomPOIForFloor(worldGeneratorFloor, lRoom.GetConsistentHashCode() + i, currentDeepness, "secret");
                                        }

                                        if (lPOIToPlace != null)
                                        {
                                            ADVRLogger.Log($"Trying to place {lVariantToPlace} POI after room: {lRoom.GetShortenedFileName()}");
                                            lVariantToPlace = "poi";
                                            lRoomVariant = lPOIToPlace.id;
                                            sideQuestIdToPlace = null;

                                            // The debug override replaces the rolled POI ID, but
                                            // only when a POI was actually found.
                                            if (GI.debugSettings.ForcePOI.Length > 0)
                                            {
                                                lRoomVariant = GI.debugSettings.ForcePOI;
                                            }
                                        }
                                    }

                                    // The side-quest ID goes along as customData. It stays null
                                    // for POIs and for plain dead ends.
                                    var AfterPlacing = TryPlaceRoomAt(lRoom, lVariantToPlace, lRoomVariant, lRoom.deepness, 0, false, lRoom.clusterID, customData: sideQuestIdToPlace);

                                    if (AfterPlacing != null)
                                    {
                                        // The chosen entry is removed only when placement
                                        // succeeds. A failed attempt leaves it available for later
                                        // rooms.
                                        if(lRandomLastEntry != null)
                                            lPossibleDeadends.Remove(lRandomLastEntry);

                                        if (AfterPlacing.type == "poi")
                                        {
                                            if (filledPlaceVariant == "deadend")
                                            {
                                                typesOfPOIsToSpawn.Remove("deadend");
                                            }
                                            else if (filledPlaceVariant == "secret")
                                            {
                                                typesOfPOIsToSpawn.Remove("secret");
                                            }
                                        }

                                        //Fillers and secret rooms get ignored on "closing" generation
                                        if (AfterPlacing.GetAmountOfDoors() <= 1 || AfterPlacing.type == "secret")
                                        {
                                            roomsConsidered.Add(AfterPlacing);
                                            AfterPlacing.dontCheckOnGeneration = true;
                                        }

                                        if (AfterPlacing.type == "lore" || AfterPlacing.type == "ghost")
                                        {
                                            // Placing a lore or ghost room ends special events for
                                            // this floor through the check above.
                                            _hasSpawnedSpecialEventThisFloor = true;

                                            if (AfterPlacing.type == "ghost") GI.specialEventsGraph.hasFoundGhostEventThisRun = true;
                                        }

                                        else if (AfterPlacing.type == "unlock")
                                        {
                                            _hasSpawnedWeaponUnlockThisFloor = true;
                                        }
                                    }
                                }

                                endRoom = null;
                            }
                        }
                    }

                    // The closing fallback runs only while no transition has ever been placed, and
                    // never for the start room. It tries to attach one transition or corridor
                    // somewhere in this room's cluster.
                    if (!couldPlaceTransition && lConsiderRoom.type != "start")
                    {
                        // Candidates are ordered by hash and then by position. The fallback uses
                        // currentClusterId without incrementing it.
                        var lRoomsToPlaceClosingsFor = GetAllRoomsInCluster(lConsiderRoom).OrderBy(x => x.GetConsistentHashCode()).ThenBy(x => x.globalPos.x).ThenBy(x => x.globalPos.y).ToList();

                        foreach (var lRoom in lRoomsToPlaceClosingsFor)
                        {
                            string lRoomTypeToPlace = generationDetails.CanGenerateTransitions() ? "transition" : "corridor";

                            var placedEnd = TryPlaceRoomAt(lRoom, lRoomTypeToPlace, "normal", lConsiderRoom.deepness + 1, 0, false, currentClusterId);

                            if (placedEnd != null)
                            {
                                var lSpawnedClusterRooms = GenerateCluster(currentClusterId, placedEnd, placedEnd.deepness, generationDetails.GetSpecialRoomsForDeepness(placedEnd.deepness));

                                // Stops at the first placement whose cluster grew past one room,
                                // or at any placement when clusters are configured at size 2 or
                                // less. Otherwise the placement is undone in the same way as
                                // above, and the next room is tried.
                                if (lSpawnedClusterRooms.Count > 1 || generationDetails.roomClusterSize <= 2)
                                    break;

                                foreach (var (pos, (_, room)) in _tileGrid.ToArray())
                                {
                                    if (room == null)
                                        continue;

                                    if (room == placedEnd && room.type != "transition")
                                        continue;

                                    if (room == placedEnd || (placedEnd.successors != null && placedEnd.successors.Contains(room)))
                                    {
                                        _tileGrid.Remove(pos);
                                        GLOBAL_TILE_GRID.Remove(pos);
                                    }
                                }
                            }
                        }
                    }

                    // Yields once per cluster-end room handled in this pass.
                    yield return null;
                }

                roomsConsidered.Add(lConsiderRoom);
            }

            yield return null;
            // Records this pass's total room count, measured after one more frame.
            amountRoomsInWorldEachTick.Add(GetAllRoomsInWorld().Count);

            int lListLength = amountRoomsInWorldEachTick.Count;

            //if world generation has finished
            if (lListLength >= 3)
            {
                // Generation stops once three recorded passes in a row have the same count. For
                // example, with counts 12, 18, 18, 18 it stops after the fourth pass, but with 12,
                // 18, 18 it continues.
                hasFinishedGenerating = (amountRoomsInWorldEachTick[lListLength - 1] == amountRoomsInWorldEachTick[lListLength - 2]) &&
                                        (amountRoomsInWorldEachTick[lListLength - 2] == amountRoomsInWorldEachTick[lListLength - 3]);

                if (hasFinishedGenerating)
                {
                    // Distinct IDs, in ascending order, of every cluster that has a room at the
                    // end-room deepness. Each one is checked for an end room.
                    var lAllClustersAtBossDeepness = GetAllRoomsInWorld().Where(x => x.deepness == generationDetails.deepnessForEndRoom).Select(x => x.clusterID).Distinct().OrderBy(x => x);
                    yield return null;

                    foreach (var clusterId in lAllClustersAtBossDeepness)
                    {
                        var lBossRoomExists = false;
                        // Sorted farthest from the start room first, with a position tie-break.
                        // All three fallbacks below use this order.
                        var lRooms = GetAllRoomsInCluster(clusterId).OrderByDescending(x => (x.globalPos - startRoom.globalPos).sqrMagnitude).ThenBy(x => x.globalPos.x).ThenBy(x => x.globalPos.y).ToList();

                        foreach (var lRoom in lRooms)
                        {
                            if (lRoom.type == generationDetails.endRoomType)
                            {
                                lBossRoomExists = true;
                            }
                        }

                        // The fallbacks take their variants from generationDetails, unlike the
                        // "normal" and "multiplayer" strings used in the first attempt.
                        string lRoomVariant = GI.IsSinglePlayer() ? generationDetails.endRoomVariantSingleplayer : generationDetails.endRoomVariantMultiplayer;

                        //Some Safety for boss room fail safe
                        if (!lBossRoomExists)
                        {
                            // First fallback: the same placement as before, but over every
                            // non-transition, non-secret room of the cluster.
                            ADVRLogger.LogError($"Boss room does not exist in cluster {clusterId}. Trying to force add...");

                            for (int i = 0; i < lRooms.Count; i++)
                            {
                                if (lRooms[i].type == "transition" || lRooms[i].type == "secret")
                                    continue;

                                endRoom = TryPlaceRoomAt(lRooms[i], generationDetails.endRoomType, lRoomVariant, lRooms[i].deepness, 0, false, lRooms[i].clusterID);
                                yield return null;

                                if (endRoom != null)
                                {
                                    lBossRoomExists = true;
                                    placedEndRooms.Add(lRooms[i].clusterID);
                                    ForceRefreshDoors();
                                    ADVRLogger.Log("Fixed Boss room and force placed one!");
                                    break;
                                }

                                endRoom = null;
                            }
                        }

                        if (!lBossRoomExists)
                        {
                            // Second fallback: a leaf room of one of the listed types is removed,
                            // and the end room is placed on its predecessor.
                            ADVRLogger.LogError($"Boss room STILL does not exist in cluster {clusterId}. Aggressively trying to force add...");

                            for (int i = 0; i < lRooms.Count; i++)
                            {
                                if (lRooms[i] == null)
                                    continue;

                                if (lRooms[i].type != "deadend" &&
                                    lRooms[i].type != "corridor" &&
                                    lRooms[i].type != "enemy" &&
                                    lRooms[i].type != "secret" &&
                                    lRooms[i].type != "shop")
                                    continue;

                                // Only rooms without successors are removed, so no branch loses
                                // its connection.
                                if (lRooms[i].successors != null && lRooms[i].successors.Count > 0)
                                    continue;

                                endRoom = lRooms[i].predecessor;
                                RemoveRoomFromWorld(lRooms[i]);

                                var lPlacedEndRoom = TryPlaceRoomAt(endRoom, generationDetails.endRoomType, lRoomVariant, endRoom.deepness, 0, false, endRoom.clusterID);
                                yield return null;

                                if (lPlacedEndRoom != null)
                                {
                                    lBossRoomExists = true;
                                    placedEndRooms.Add(endRoom.clusterID);
                                    ForceRefreshDoors();
                                    ADVRLogger.Log("Fixed Boss room and force placed one!");
                                    break;
                                }
                                endRoom = null;
                            }
                        }

                        if (!lBossRoomExists)
                        {
                            yield return null;

                            ADVRLogger.LogError($"Boss room STILL STILL does not exist in cluster {clusterId}. VERY Aggressively trying to force add...");

                            // Third fallback: up to three rounds over every non-transition leaf
                            // room that has a predecessor.
                            for (int tries = 0; tries < 3; tries++)
                            {
                                if (lBossRoomExists)
                                    break;

                                for (int i = 0; i < lRooms.Count; i++)
                                {
                                    if (lRooms[i] == null)
                                        continue;

                                    if (lRooms[i].type == "transition")
                                        continue;

                                    if (lRooms[i].successors != null && lRooms[i].successors.Count > 0)
                                        continue;

                                    RoomFile lPredecessor = lRooms[i].predecessor;

                                    if (lPredecessor == null)
                                        continue;

                                    RemoveRoomFromWorld(lRooms[i]);
                                    print($"trying to place boss room at room {lPredecessor.fileName}");

                                    endRoom = TryPlaceRoomAt(lPredecessor, generationDetails.endRoomType, lRoomVariant, lPredecessor.deepness, 0, false, lPredecessor.clusterID);
                                    yield return null;

                                    if (endRoom != null)
                                    {
                                        lBossRoomExists = true;
                                        placedEndRooms.Add(lPredecessor.clusterID);
                                        ADVRLogger.Log("Fixed Boss room and force placed one!");
                                        ForceRefreshDoors();
                                        break;
                                    }

                                    endRoom = null;
                                }
                            }
                        }

                        //Spawn shop
                        if (Util.IsValidWithHash(generationDetails.probabilityForShop, Util.Hash(seed + (int)worldGeneratorFloor)) && worldGeneratorFloor != DUNGEON_FLOOR.ARENA)
                        {
                            // Shop candidates are the cluster's rooms at the end-room deepness, in
                            // hash order with a position tie-break.
                            var lRandomRoomSort = lRooms.Where(x => x.deepness == generationDetails.deepnessForEndRoom).OrderBy(x => x.GetConsistentHashCode()).ThenBy(x => x.globalPos.x).ThenBy(x => x.globalPos.y).ToList();

                            for (int i = 0; i < lRandomRoomSort.Count; i++)
                            {
                                //Boss entrance for this cluster
                                var lEntry = generationDetails.GetRoomMappingEntry(lRandomRoomSort[i].type);

                                // A shop is attached only after a room whose mapping enables
                                // spawnShop. At most one shop is added per cluster.
                                if (lEntry != null && lEntry.spawnShop)
                                {
                                    string lRoomTypeToPlace = "shop";

                                    // The shop variation is weighted by the candidate's hash.
                                    string lRoomVariantWithSubtype = generationDetails.GetRoomMappingEntry("shop").GetWeightedVariation(this, lRandomRoomSort[i].GetConsistentHashCode()).id;

                                    // A shop POI replaces the shop only while "shop" is still
                                    // listed. It is taken off the list only after a successful
                                    // placement.
                                    if (CanPointsOfInterestSpawn() && typesOfPOIsToSpawn.Contains("shop"))
                                    {
                                        var lPOIToPlace = GI.poiInterpreter.GetRandomPOIForFloor(worldGeneratorFloor, lRandomRoomSort[i].GetConsistentHashCode(), lRandomRoomSort[i].deepness, "shop");

                                        if (lPOIToPlace != null)
                                        {
                                            ADVRLogger.Log($"Trying to place shop POI after room: {lRandomRoomSort[i].GetShortenedFileName()}");
                                            lRoomTypeToPlace = "poi";
                                            lRoomVariantWithSubtype = lPOIToPlace.id;

                                            if (GI.debugSettings.ForcePOI.Length > 0)
                                            {
                                                lRoomVariantWithSubtype = GI.debugSettings.ForcePOI;
                                            }
                                        }
                                    }

                                    endRoom = TryPlaceRoomAt(lRandomRoomSort[i], lRoomTypeToPlace, lRoomVariantWithSubtype, lRandomRoomSort[i].deepness, 0, false, lRandomRoomSort[i].clusterID);
                                    yield return null;

                                    if (endRoom != null)
                                    {
                                        if(lRoomTypeToPlace == "poi") typesOfPOIsToSpawn.Remove("shop");

                                        break;
                                    }

                                    endRoom = null;
                                }
                            }
                        }

                        // Handled inside the per-cluster loop. The first cluster processes and
                        // clears all queued requests, one per frame.
                        if (_pendingWallSpaceRequests.Count > 0)
                        {
                            foreach (var request in _pendingWallSpaceRequests)
                            {
                                SpawnWallSpaces(request.Item1, request.Item2);
                                yield return null;
                            }
                            _pendingWallSpaceRequests.Clear();
                        }
                    }

                    //set closings
                    List<RoomFile> lSpawnedClusterRooms = GetAllRoomsInWorld().Where(x => x.successors != null && x.successors.Count > 0).Where(x => x.type == "corridor").OrderBy(x => x.GetConsistentHashCode()).ThenBy(x => x.globalPos.x).ThenBy(x => x.globalPos.y).ToList();
                    yield return new WaitForSeconds(1f);

                    foreach (RoomFile lRoomSpawned in lSpawnedClusterRooms)
                    {
                        Vector2Int lRoomSpawnedPos = lRoomSpawned.globalPos;

                        // Doors whose rule is "none", or that border a filler tile, are skipped.
                        foreach (var lDoor in lRoomSpawned.baseTiles.Where(x => x.isDoor))
                        {
                            if (lDoor.customRule == "none")
                                continue;

                            var lNeighBoringTiles = GetNeighboringTiles(lDoor.pos.x + lRoomSpawnedPos.x, lDoor.pos.y + lRoomSpawnedPos.y);
                            if (lNeighBoringTiles.Any(x => x.isFillerTile))
                                continue;

                            // Every base tile sharing the door's rule with generation step 0 is
                            // turned into an empty non-door tile with no wall inset, no ground and
                            // no ceiling.
                            foreach (var lExitBaseTile in lRoomSpawned.baseTiles.ToList())
                            {
                                if (lExitBaseTile.customRule != lDoor.customRule)
                                    continue;

                                if (lExitBaseTile.generationStep > 0)
                                    continue;

                                var lPos = lExitBaseTile.pos + lRoomSpawnedPos;
                                var tile = TG(lPos).Item1;
                                tile.tileId = EMPTY;
                                tile.possibleTiles = new List<string> { EMPTY };
                                tile.wallInset = 0;
                                tile.ground = "none";
                                tile.ceiling = "none";
                                tile.isDoor = false;
                            }
                        }
                    }


                    // Set before the log line and the void-clearer move below.
                    hasFinishedGeneration = true;
                    ADVRLogger.Log($"Generation has finished! Total number of steps: {lListLength} End room amount: {amountRoomsInWorldEachTick[lListLength - 1]} Hash: {GetGeneratedWorldHash()}");

                    //fix void clearer
                    var lLowestRoom = GetAllRoomsInWorld().Min(x => x.GetRoomYPos());

                    // The clearer sits 100 below the lowest room, or 100 below 0 if every room is
                    // higher. For example, a lowest room at -12 puts it at -112, and one at 5 puts
                    // it at -100.
                    var yRoomPos = Mathf.Min(lLowestRoom, 0);

                    GameHandler.INSTANCE.currentWorldGenerator.voidClearer.position = new Vector3(transform.position.x, yRoomPos - 100, transform.position.z);

                    StartCoroutine(GenerateNoBatching());
                }
            }
        }

        // Both are raised after growth has finished, and before the player's room has been found.
        GI.InvokeModdingEvent(GI.e_onDungeonGenerated, this);
        GI.TryInvokeRunStart();

        // Polls until the player is in a room that is not filler. Each check waits for
        // _canGenerateWorldObjects and then starts object generation again.
        var lPlayerRoomStart = GetRoomAtRealPos(GI.playerController.transform.position);
        while (lPlayerRoomStart == null || lPlayerRoomStart.type == "filler")
        {
            yield return new WaitUntil(() => _canGenerateWorldObjects);
            lPlayerRoomStart = GetRoomAtRealPos(GI.playerController.transform.position);

            StartCoroutine(GenerateNoBatching());
        }

        while (true)
        {
            // Checks the player's room every quarter second.
            yield return new WaitForSeconds(0.25f);

            var playerPos = GI.playerController.transform.position;
            RoomFile currentPlayerRoom = GetRoomAtRealPos(playerPos);

            if (currentPlayerRoom != null)
            {
                if (currentPlayerRoom.type != "filler")
                {
                    // For the start room of a later floor, the player must be within 2 units of
                    // the room's height. For example, with the room at -40 and the player at -37,
                    // the difference is 3, so polling continues.
                    if (currentPlayerRoom.type == "start") //fix for transition between floors, at least somewhat works
                    {
                        if (worldGeneratorFloor != DUNGEON_FLOOR.OVERGROWN_GATEHOUSE && worldGeneratorFloor != DUNGEON_FLOOR.ARENA && Mathf.Abs(currentPlayerRoom.GetRoomYPos() - playerPos.y) >= 2f)
                            continue;

                        // Only the start-room path sets the current floor. Any other non-filler
                        // room ends the polling without setting it.
                        GI.currentFloor = worldGeneratorFloor;

                        print("Player is in the start room of the dungeon now!");
                        GI.InvokeModdingEvent(GI.e_onRoomEntered, currentPlayerRoom);

                        //handle multiplayer collapsed transitions
                        if (GI.IsMasterClient() && GI.IsMultiPlayer() && worldGeneratorFloor != DUNGEON_FLOOR.OVERGROWN_GATEHOUSE && worldGeneratorFloor != DUNGEON_FLOOR.ARENA)
                        {
                            // Only the master client in multiplayer, and only on floors other than
                            // the first floor and the arena, disables the collapsed transition
                            // nearest to the local player.
                            var allCollapsedTransitions = FindObjectsOfType<CollapsedTransitionMultiplayerHelper>().OrderBy(x => Vector3.Distance(x.transform.position, GI.playerController.transform.position));

                            if (allCollapsedTransitions.Count() > 0)
                                allCollapsedTransitions.ElementAt(0).Rpc_DisableTransition();
                        }
                    }

                    break;
                }
            }
        }

        // Registers this generator as current only after the player has reached one of its rooms.
        GI.currentWorldGenerator = this;

        foreach (var particleChange in FindObjectsOfType<ParticleMaterialOnGenerationChange>())
        {
            particleChange.UpdateMaterialColor(worldGeneratorFloor);
        }

        GI.playerController.minimap.CreateMinimap();

        var runSaveManager = GI.runSaveManager;

        // On the first floor, or while a saved run is loading, the weapon tutorial is shown once
        // per weapon combo, outside challenge runs. The title then follows 2 seconds later.
        if (worldGeneratorFloor == DUNGEON_FLOOR.OVERGROWN_GATEHOUSE || runSaveManager.isInLoadRoutine)
        {
            var currentCombo = GI.GetPlayerWeaponCombo();
            if (currentCombo != null && !ES3.Load($"has_seen_weapon_tutorial_{currentCombo.id}", false, GI.e3Settings) && !GI.IN_CHALLENGE_RUN)
            {
                yield return new WaitForSeconds(3f);

                GameObject weaponTutorial = Instantiate(GI.weaponTutorialUIPrefab, GI.playerHeadset.position, Quaternion.identity);
                weaponTutorial.transform.forward = -GI.playerHeadset.forward;
                weaponTutorial.GetComponent<WeaponTutorialsUI>().InitWeaponTutorial();

                // weaponTutorial compares equal to null once Unity has destroyed the object, so
                // this loop waits until the tutorial is closed.
                while (weaponTutorial != null)
                {
                    yield return new WaitForSeconds(0.1f);
                }
            }

            // Invoke calls the method by name after 2 seconds, while this routine carries on.
            Invoke(nameof(ShowDungeonTitleAndPlayMusic), 2f);
        }
        else
        {
            ShowDungeonTitleAndPlayMusic();
        }

        yield return null;

        //Save checkpoint when entering new floor
        if (worldGeneratorFloor != DUNGEON_FLOOR.OVERGROWN_GATEHOUSE || GI.playerLiving.newGamePlusLevel > 0)
        {
            if (worldGeneratorFloor != DUNGEON_FLOOR.ARENA && runSaveManager.CanSaveRun() && !runSaveManager.ShouldSkipAutoSave())
            {
                runSaveManager.StoreSavedRunForCurrentMode(true);
            }
        }

        yield return null;


        // Debug path: loads the TestArea scene additively, teleports to its SPAWN_HERE object and
        // fills a 32 by 32 grid of ground tiles around the player.
        if (GameHandler.INSTANCE.debugSettings.SpawnTestArea)
        {
            SceneManager.LoadScene("TestArea", LoadSceneMode.Additive);
            yield return new WaitForSeconds(3f);

            GI.TeleportTo(GameObject.Find("SPAWN_HERE").transform.position);

            // Both navmesh size settings are set to the same value.
            NAVMESH_SIZE_HIGH_PERFORMANCE = NAVMESH_SIZE_LOW_PERFORMANCE = new(BASE_Y_OFFSET, 12);

            for (int i = -16; i < 16; i++)
            {
                for (int j = -16; j < 16; j++)
                {
                    // Grid cells are 4 units wide. For example, a player at x = 10 gives
                    // RoundToInt(2.5) = 2, which rounds to even, so the keys run from -14 to 17.
                    var lNewKey = new Vector2Int(Mathf.RoundToInt(GI.playerController.transform.position.x / 4) + i, Mathf.RoundToInt(GI.playerController.transform.position.z / 4) + j);

                    // fillerTileBase is given the same values on every iteration. Each new key
                    // gets it, paired with the start room.
                    fillerTileBase.possibleTiles = new List<string> { GROUND };
                    fillerTileBase.tileId = GROUND;
                    fillerTileBase.ceilOffset = 8;
                    fillerTileBase.wall = "default";

                    (TileInRoom tile, RoomFile room) lVal = (fillerTileBase, startRoom);

                    // TryAdd leaves existing tiles untouched. Only keys that are actually added
                    // are also written to GLOBAL_TILE_GRID.
                    if (_tileGrid.TryAdd(lNewKey, lVal))
                    {
                        GLOBAL_TILE_GRID.Add(lNewKey, (lVal.tile, lVal.room, this));
                    }
                }
            }
        }

        // Never exits. Every half second it starts another GenerateNoBatching, but only while
        // _canGenerateWorldObjects is true.
        while (true)
        {
            yield return new WaitForSeconds(0.5f);

            if (_canGenerateWorldObjects)
            {
                StartCoroutine(GenerateNoBatching());
            }
        }
    }

    #endregion

}
