/*
 * Turns the grid of room tiles into scene objects, as one Unity coroutine that spreads its work
 * over many frames. It takes the grid tiles not yet built and runs its passes in order: floors and
 * ceilings, edge walls, inset filler walls, room extra objects, enemy spawn points, door holders,
 * and step walls where neighbouring ceiling or ground heights differ. After those come vegetation,
 * wall and ceiling decorators, mesh overrides, removal of overlapping objects and static batching.
 * The passes share _clusterParent, the lists of grounds, ceilings and walls to decorate, and the
 * tilesToMark list, whose tiles are stamped as built only at the very end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using static RoomCreator;
using TMPro;
using UnityEngine;

public partial class WorldGeneratorEvolved : MonoBehaviour
{
    /// <summary>
    /// Each yield return null hands control back to Unity until the next frame, and
    /// FastGenerationSpeed skips most of these yields. The method reads _tileGrid, _tmpSpawnedRooms
    /// and _extraObjectsToSpawn. Near the end it waits on _generationRoutineRunning, so the
    /// decorating components must clear that flag before it can finish.
    /// </summary>
    IEnumerator GenerateNoBatching()
    {
        // Stays false through every yield and wait until the final line, so any code that reads it
        // sees generation as still running for the whole coroutine.
        _canGenerateWorldObjects = false;
        // The decorate lists start empty each run. The passes below fill them, and the decorator
        // components receive them near the end.
        _wallsToDecorate.Clear();
        _groundsToVegetate.Clear();
        _ceilingsToVegetate.Clear();
        
        // Holds the tiles this run handled. Their generationStep is set to 1 only after every
        // pass, so the extra-object pass can still tell which unbuilt tiles belong to this run. A
        // tile can appear more than once, because several passes add it, and stamping it twice
        // changes nothing.
        var tilesToMark = new List<RoomFile.TileInRoom>();
        // Has one slot per spawned player. A slot stays Vector3.zero when that player or its
        // object is null, and the whole array stays zero in FORCE_SPAWN_MODE.
        var playerPositions = new Vector3[GI.networkHandler.spawnedPlayers.Count];
        if (!FORCE_SPAWN_MODE)
        {
            for (var index = 0; index < playerPositions.Length; index++)
            {
                if (GI.networkHandler &&
                    GI.networkHandler.spawnedPlayers[index] != null &&
                    GI.networkHandler.spawnedPlayers[index].spawnedPlayer != null)
                    playerPositions[index] =
                        GI.networkHandler.spawnedPlayers[index].spawnedPlayer.transform.position;
            }
        }

        #region Main Generation

        // A single counter runs across all passes and goes up once per work item. The test
        // stepIndex % 2 == 0 yields on every second item, and that rhythm carries on from one pass
        // into the next.
        var stepIndex = 0;

        yield return null;
        
        // Keeps only keys whose x and y are whole numbers. The two "% 1 > 0" tests repeat the "% 1
        // == 0" tests, so, for example, (3, 5) is kept and (3.5, 5) is left out. Later passes walk
        // this list, and the neighbour lookups still read the full grid through TileAt. Tiles an
        // earlier pass built (generationStep 1) are left out, so each tile is built once.
        _subTileGrid = _tileGrid
            .Where(kvp => kvp.Key.x % 1 == 0 && kvp.Key.y % 1 == 0 && !(kvp.Key.x % 1 > 0) && !(kvp.Key.y % 1 > 0) && kvp.Value.Item1.generationStep < 0)
            .ToList();

        // This is the root for everything instantiated below. The door pass swaps it for a door
        // holder, then steps back up to that holder's parent.
        _clusterParent = transform.gameObject;

        yield return null;
        
        // Each value pairs the tile with its owning room, and the room can be null.
        foreach (var (pos, (tile, baseRoom)) in _subTileGrid)
        {
            stepIndex++;
            // Blocked and empty tiles get no geometry but are still marked, so they are stamped as
            // built and the next run's filter leaves them out.
            if (tile.tileId == BLOCKED)
            {
                tilesToMark.Add(TileAt(pos.x, pos.y));
                continue;
            }

            if (tile.tileId == EMPTY)
            {
                tilesToMark.Add(TileAt(pos.x, pos.y));
                continue;
            }

            // Joins the room flags with '#' and then appends the tile's extra flags with no
            // separator between the two groups. Room flags [a, b] and extra flags [c] give 'a#bc'.
            // Either part is empty when its room or array is null.
            var roomFlagCode = baseRoom?.roomFlags == null ? "" : string.Join("#", baseRoom.roomFlags);
            roomFlagCode += tile.extraFlags == null ? "" : string.Join("#", tile.extraFlags);

            // A ground named 'none' means no floor here. A ground whose gameObject4x4 is missing
            // places nothing.
            if (tile.ground != "none")
            {
                var ground = generationDetails.GetGround(tile.ground);
                var prefabG = ground.gameObject4x4;

                if (prefabG)
                {
                    // A grid cell spans 4 world units on x and z, so tile (3, 5) lands at world
                    // (12, ground offset, 20), turned around y by the tile's rot.
                    var pos3 = new Vector3(pos.x * 4f, tile.GetGroundOffset(), pos.y * 4f);
                    var rot3 = Quaternion.Euler(0f, tile.rot, 0f);
                    var t3 = GI.QueueInstantiate(prefabG, pos3, rot3, _clusterParent.transform);
                    // Tiles whose customRule is "nextdungeon" are never vegetated. Tiles with no
                    // owning room get no vegetation and no cluster parent.
                    if (baseRoom != null && ground.shouldVegetate && tile.customRule != "nextdungeon")
                        _groundsToVegetate.Add((t3.transform, baseRoom.clusterID, tile.belongsToSubgroup,
                            ground.doVegetateRaycast));

                    if (baseRoom != null) AddClusterParentTo(t3, baseRoom.clusterID);
                    TryQueueForStaticBatching(t3);
                    UpdateMat(t3, (tile, baseRoom));
                    // Joining a single string returns it unchanged, so the name gains '#' followed
                    // by the flag code.
                    t3.name = t3.name + "#" + string.Join("#", roomFlagCode);
                }
            }

            if (tile.ceiling != "none")
            {
                // The ceiling uses the same cell position and rotation as the ground, at the
                // ceiling offset. Its name also carries the tile id before the flags.
                var pos2 = new Vector3(pos.x * 4f, tile.GetCeilOffset(), pos.y * 4f);
                var rot2 = Quaternion.Euler(0f, tile.rot, 0f);
                var ceiling = generationDetails.GetCeiling(tile.ceiling);
                var t2 = GI.QueueInstantiate(ceiling.gameObject, pos2, rot2, _clusterParent.transform);
                if (baseRoom != null && ceiling.shouldVegetate && tile.customRule != "nextdungeon")
                    _ceilingsToVegetate.Add((t2.transform, baseRoom.clusterID, tile.belongsToSubgroup));

                if (baseRoom != null) AddClusterParentTo(t2, baseRoom.clusterID);
                t2.name = t2.name + tile.tileId + "#" + string.Join("#", roomFlagCode);
                TryQueueForStaticBatching(t2);
                UpdateMat(t2, (tile, baseRoom));
            }

            // Yields after every second tile, unless FastGenerationSpeed is set.
            if (stepIndex % 2 == 0 && !GI.debugSettings.FastGenerationSpeed)
                yield return null;

            tilesToMark.Add(TileAt(pos.x, pos.y));
        }

        yield return null;

        // Outlives this loop. The ceiling and ground step passes later pass along whatever it
        // holds after the last tile that reached the assignment below, or the empty array if no
        // tile did.
        string[] procW = Array.Empty<string>();
        foreach (var item in _subTileGrid)
        {
            var currentItem = item.Value;

            stepIndex++;
            // Empty, blocked and door tiles, and any tile id containing 'NOWALL', get no walls
            // here. The first pass already marked them. Door tiles are handled in the door pass.
            if (currentItem.Item1.tileId == EMPTY || currentItem.Item1.tileId == BLOCKED || currentItem.Item1.isDoor ||
                currentItem.Item1.tileId.Contains("NOWALL"))
                continue;

            // Uses the raw offset fields rather than GetCeilOffset and GetGroundOffset. The
            // difference is the height handed to GetWallOfHeight together with the tile's wall
            // mapping.
            var heightDiff = currentItem.Item1.ceilOffset - currentItem.Item1.groundOffset;
            var wallMap = generationDetails.GetWallMapping(currentItem.Item1.wall);
            var tallHorWall = GetWallOfHeight(heightDiff, wallMap);
            var roomFlags = new List<string>();
            
            // The 'type:' entry is added only when the room has a non-null roomFlags array. A room
            // without flags contributes nothing, not even its type.
            if (currentItem.Item2 != null && currentItem.Item2.roomFlags != null)
            {
                roomFlags.Add("type:" + currentItem.Item2.type);
                roomFlags.AddRange(currentItem.Item2.roomFlags);
            }
            
            if (currentItem.Item1.extraFlags != null)
                roomFlags.AddRange(currentItem.Item1.extraFlags);
            
            procW = roomFlags.ToArray();

            // A roomless tile has no cluster to join, so it gets no walls but is still marked.
            if (currentItem.Item2 == null)
            {
                tilesToMark.Add(TileAt(item.Key.x, item.Key.y));
                continue;
            }
            
            // Receives the tile's coordinates, wall prefab, inset, flags and the mapping's
            // decorate setting. The walls it returns are parented to the room's cluster and given
            // materials below.
            var walls = CheckAllWallsAndPlace( 
                item.Key.x, item.Key.y, tallHorWall, currentItem.Item1.wallInset, procW, wallMap.decorate,
                EMPTY, BLOCKED, "corridor", "shop", "corr_dirv");

            if (stepIndex % 2 == 0 && !GI.debugSettings.FastGenerationSpeed)
                yield return null;

            foreach (var wall in walls)
            {
                AddClusterParentTo(wall, currentItem.Item2.clusterID);
                UpdateMat(wall, currentItem);
            }

            tilesToMark.Add(TileAt(item.Key.x, item.Key.y));
        }

        yield return null;

        #endregion

        #region Wall Insets

        foreach (var item in _subTileGrid)
        {
            stepIndex++;

            // For a tile with a non-zero inset, this pass adds procWall filler pieces along the
            // edges it shares with a solid neighbour whose inset is larger or whose diagonal cells
            // are occupied.
            var wallInset = item.Value.Item1.wallInset;

            if (wallInset == 0f) continue; // wall won't even reach up

            // hBase is the floor height the filler pieces start from. hNonBase is the
            // floor-to-ceiling span, which sets their height.
            var hBase = item.Value.Item1.GetGroundOffset();
            var hNonBase = item.Value.Item1.GetCeilOffset() - hBase;

            var index = item.Key.x;
            var index2 = item.Key.y;

            // Neighbours by coordinate: above is (x, y-1), left is (x-1, y), right is (x+1, y) and
            // bot is (x, y+1). A null neighbour skips its whole block below.
            var above = TileAt(index, index2 - 1);
            var left = TileAt(index - 1, index2);
            var right = TileAt(index + 1, index2);
            var bot = TileAt(index, index2 + 1);
            // The diagonal names do not follow the names above: aboveLeft is (x+1, y-1),
            // aboveRight is (x-1, y-1), botRight is (x+1, y+1) and botLeft is (x-1, y+1).
            var aboveLeft = TileAt(index + 1, index2 - 1);
            var aboveRight = TileAt(index - 1, index2 - 1);
            var botRight = TileAt(index + 1, index2 + 1);
            var botLeft = TileAt(index - 1, index2 + 1);

            // Each flag is true when its diagonal is empty or blocked: emptyRight for (x+1, y-1),
            // emptyLeft for (x-1, y-1), emptyUp for (x+1, y+1) and emptydo for (x-1, y+1).
            var emptyRight = IsEmptyOrBlocked(aboveLeft);
            var emptyLeft = IsEmptyOrBlocked(aboveRight);
            var emptyUp = IsEmptyOrBlocked(botRight);
            var emptydo = IsEmptyOrBlocked(botLeft);

            // Handles the edge toward (x, y-1), rotated 180. The two sub-blocks cover that edge's
            // end toward x+1 and its end toward x-1, each only when the side cell there is empty
            // or blocked.
            if (above != null && (above.wallInset > wallInset || !emptyRight || !emptyLeft) &&
                !IsEmptyOrBlocked(above))
            {
                // Example: inset 0.25, above inset 0.5, and both (x+1, y) and (x+1, y-1) empty.
                // Then dFixed is 0.25 and dX is 0.5, so the piece sits at x + 0.5 + 0.5 - 0.125 =
                // x + 0.875, y - 0.5, with size (16, hNonBase * 16).
                var dFixed = above.wallInset - wallInset;

                if (IsEmptyOrBlocked(right))
                {
                    var dX = above.wallInset;

                    // With that diagonal occupied, the piece starts at the tile edge and its
                    // length becomes -wallInset. That length is positive only for a negative
                    // inset, so a positive inset places nothing here.
                    if (!emptyRight)
                    {
                        dX = 0;
                        dFixed = -wallInset;
                    }

                    // Only a positive length places a piece. Equal insets, or a smaller neighbour
                    // inset, give none.
                    if (dFixed > 0)
                    {
                        // The first size component is 64 per grid unit of length, matching the 64
                        // the step walls use for one full cell edge. The second is 16 per unit of
                        // height.
                        var gO = PlaceWall(index + 0.5f + dX - dFixed * 0.5f, index2 - 0.5f, 180,
                            generationDetails.procWall, null, hBase, new Vector2(dFixed * 64, hNonBase * 16));
                        AddClusterParentTo(gO, item.Value.Item2.clusterID);
                        UpdateMat(gO, item.Value);
                        // Yields after each piece placed, not every second one, unless
                        // FastGenerationSpeed is set.
                        if (!GI.debugSettings.FastGenerationSpeed) yield return null;
                    }
                }

                // Reset here because the branch above may have replaced dFixed with -wallInset.
                dFixed = above.wallInset - wallInset;

                // Mirrors the branch above: the piece shifts toward x - 0.5, and its occupancy
                // test uses the (x-1, y-1) diagonal.
                if (IsEmptyOrBlocked(left))
                {
                    var dX = above.wallInset;

                    if (!emptyLeft)
                    {
                        dX = 0;
                        dFixed = -wallInset;
                    }

                    if (dFixed > 0)
                    {
                        var gO = PlaceWall(index - 0.5f - dX + dFixed * 0.5f, index2 - 0.5f, 180,
                            generationDetails.procWall, null, hBase, new Vector2(dFixed * 64, hNonBase * 16));
                        AddClusterParentTo(gO, item.Value.Item2.clusterID);
                        UpdateMat(gO, item.Value);
                        if (!GI.debugSettings.FastGenerationSpeed) yield return null;
                    }
                }
            }

            // Same scheme for the edge toward (x-1, y), rotated 270. Its ends run along y, toward
            // (x, y+1) and (x, y-1), and are tested with the (x-1, y+1) and (x-1, y-1) diagonals.
            if (left != null && (left.wallInset > wallInset || !emptyLeft || !emptydo) &&
                !IsEmptyOrBlocked(left))
            {
                var dFixed = left.wallInset - wallInset;

                if (IsEmptyOrBlocked(bot))
                {
                    var dX = left.wallInset;

                    if (!emptydo)
                    {
                        dX = 0;
                        dFixed = -wallInset;
                    }

                    if (dFixed > 0)
                    {
                        var gO = PlaceWall(index - 0.5f, index2 + 0.5f + dX - dFixed * 0.5f, 270,
                            generationDetails.procWall, null, hBase, new Vector2(dFixed * 64, hNonBase * 16));
                        AddClusterParentTo(gO, item.Value.Item2.clusterID);
                        UpdateMat(gO, item.Value);
                        if (!GI.debugSettings.FastGenerationSpeed) yield return null;
                    }
                }

                dFixed = left.wallInset - wallInset;

                if (IsEmptyOrBlocked(above))
                {
                    var dX = left.wallInset;

                    if (!emptyLeft)
                    {
                        dX = 0;
                        dFixed = -wallInset;
                    }

                    if (dFixed > 0)
                    {
                        var gO = PlaceWall(index - 0.5f, index2 - 0.5f - dX + dFixed * 0.5f, 270,
                            generationDetails.procWall, null, hBase, new Vector2(dFixed * 64, hNonBase * 16));
                        AddClusterParentTo(gO, item.Value.Item2.clusterID);
                        UpdateMat(gO, item.Value);
                        if (!GI.debugSettings.FastGenerationSpeed) yield return null;
                    }
                }
            }

            // Edge toward (x+1, y), rotated 90. Its ends toward (x, y+1) and (x, y-1) are tested
            // with the (x+1, y+1) and (x+1, y-1) diagonals.
            if (right != null && (right.wallInset > wallInset || !emptyRight || !emptyUp) &&
                !IsEmptyOrBlocked(right))
            {
                var dFixed = right.wallInset - wallInset;

                if (IsEmptyOrBlocked(bot))
                {
                    var dX = right.wallInset;

                    if (!emptyUp)
                    {
                        dX = 0;
                        dFixed = -wallInset;
                    }

                    if (dFixed > 0)
                    {
                        var gO = PlaceWall(index + 0.5f, index2 + 0.5f + dX - dFixed * 0.5f, 90,
                            generationDetails.procWall, null, hBase, new Vector2(dFixed * 64, hNonBase * 16));
                        AddClusterParentTo(gO, item.Value.Item2.clusterID);
                        UpdateMat(gO, item.Value);
                        if (!GI.debugSettings.FastGenerationSpeed) yield return null;
                    }
                }

                dFixed = right.wallInset - wallInset;

                if (IsEmptyOrBlocked(above))
                {
                    var dX = right.wallInset;

                    if (!emptyRight)
                    {
                        dX = 0;
                        dFixed = -wallInset;
                    }

                    if (dFixed > 0)
                    {
                        var gO = PlaceWall(index + 0.5f, index2 - 0.5f - dX + dFixed * 0.5f, 90,
                            generationDetails.procWall, null, hBase, new Vector2(dFixed * 64, hNonBase * 16));
                        AddClusterParentTo(gO, item.Value.Item2.clusterID);
                        UpdateMat(gO, item.Value);
                        if (!GI.debugSettings.FastGenerationSpeed) yield return null;
                    }
                }
            }

            // Edge toward (x, y+1), rotated 0. Its ends toward (x+1, y) and (x-1, y) are tested
            // with the (x+1, y+1) and (x-1, y+1) diagonals.
            if (bot != null && (bot.wallInset > wallInset || !emptyUp || !emptydo) &&
                !IsEmptyOrBlocked(bot))
            {
                var dFixed = bot.wallInset - wallInset;

                if (IsEmptyOrBlocked(right))
                {
                    var dX = bot.wallInset;

                    if (!emptyUp)
                    {
                        dX = 0;
                        dFixed = -wallInset;
                    }

                    if (dFixed > 0)
                    {
                        var gO = PlaceWall(index + 0.5f + dX - dFixed * 0.5f, index2 + 0.5f, 0,
                            generationDetails.procWall, null, hBase, new Vector2(dFixed * 64, hNonBase * 16));
                        AddClusterParentTo(gO, item.Value.Item2.clusterID);
                        UpdateMat(gO, item.Value);
                        if (!GI.debugSettings.FastGenerationSpeed) yield return null;
                    }
                }

                dFixed = bot.wallInset - wallInset;

                if (IsEmptyOrBlocked(left))
                {
                    var dX = bot.wallInset;

                    if (!emptydo)
                    {
                        dX = 0;
                        dFixed = -wallInset;
                    }

                    if (dFixed > 0)
                    {
                        var gO = PlaceWall(index - 0.5f - dX + dFixed * 0.5f, index2 + 0.5f, 0,
                            generationDetails.procWall, null, hBase, new Vector2(dFixed * 64, hNonBase * 16));
                        AddClusterParentTo(gO, item.Value.Item2.clusterID);
                        UpdateMat(gO, item.Value);
                        if (!GI.debugSettings.FastGenerationSpeed) yield return null;
                    }
                }
            }

            tilesToMark.Add(TileAt(index, index2));
        }

        yield return null;

        #endregion

        #region Extra Objects & Enemies

        // The enemy pass walks this copy while removing each room it holds from _tmpSpawnedRooms.
        // Each room's baseExtraObjects are queued here, paired with that room.
        var spawnedRoomsCopy = new List<(RoomFile, Vector3)>();
        foreach (var spawnedRoom in _tmpSpawnedRooms)
        {
            spawnedRoomsCopy.Add(spawnedRoom);
            foreach (var extraObject in spawnedRoom.Item1.baseExtraObjects)
                _extraObjectsToSpawn.Add((extraObject, spawnedRoom.Item1));
        }

        yield return null;

        // Walks backward, so RemoveAt(i) never shifts an entry not yet visited. Entries deferred
        // by the tile test below are not removed and stay queued for a later run.
        for (var i = _extraObjectsToSpawn.Count - 1; i >= 0; i--)
        {
            stepIndex++;
            // Guards against the list having shrunk while this coroutine was paused.
            if (i >= _extraObjectsToSpawn.Count) continue;
            var tempExtraObject = _extraObjectsToSpawn[i].Item1;
            var tempRoom = _extraObjectsToSpawn[i].Item2;

            // Enemy spawn markers in the extra-object list are dropped here. Enemies come from
            // enemiesToSpawn in the next loop instead. The room editor's forced spawn places them
            // as the objects it edits.
            if (tempExtraObject.identifier.Contains("enemy_spawn") && !FORCE_SPAWN_MODE)
            {
                _extraObjectsToSpawn.RemoveAt(i);
                continue;
            }

            // Finds the tile under the object's world position, which is the room base plus the
            // object's local offset.
            var tempTileSpawn = GetTileAtRealPos(tempExtraObject.pos + tempRoom.GetWorldPosBase());

            // An object over a tile that is still unbuilt and was not touched this run stays
            // queued until a run builds that tile. An object with no tile under it spawns now.
            if (tempTileSpawn != null && tempTileSpawn.generationStep < 0 && !tilesToMark.Contains(tempTileSpawn))
                continue;

            var nextObject = GetBuildingBlock(tempExtraObject.identifier);

            if (!nextObject)
            {
                ADVRLogger.LogEditor($"{tempExtraObject.identifier} is missing its mapping in the room builder, skipping...");
                _extraObjectsToSpawn.RemoveAt(i);
                continue;
            }

            if (stepIndex % 2 == 0 && !GI.debugSettings.FastGenerationSpeed)
                yield return null;

            // The same guard is repeated after the possible yield above.
            if (i >= _extraObjectsToSpawn.Count) continue;

            // A networked identifier is spawned only on the master client. Other clients drop the
            // entry without spawning anything.
            var isNetworked = GI.stringToObjectMapper.networkedObjects.Contains(tempExtraObject.identifier);
            if (isNetworked && !GI.IsMasterClient())
            {
                _extraObjectsToSpawn.RemoveAt(i);
                continue;
            }

            var onBeforeSpawned = DestroyOnHostMigration.OnBeforeSpawned(nextObject, isNetworked);
            // The room editor's objects stay outside the generator, which each regeneration clears.
            var spawnedObject = GI.QueueInstantiate(nextObject, tempExtraObject.pos + tempRoom.GetWorldPosBase(),
                Quaternion.Euler(tempExtraObject.rot), FORCE_SPAWN_MODE ? null : _clusterParent.transform, onBeforeSpawned, isNetworked);

            // QueueInstantiate can return null. The entry is removed at the end of the loop either
            // way, so a failed spawn is not retried.
            if (spawnedObject != null)
            {
                AddClusterParentTo(spawnedObject, tempRoom.clusterID);
                // The name is the identifier followed directly by the flags. Identifier 'crate' in
                // a room of type 'hall' with flags [lit] gives 'cratetype:hall#lit'.
                var objectFlags = new List<string> { "type:" + tempRoom.type };
                if (tempRoom.roomFlags != null)
                    objectFlags.AddRange(tempRoom.roomFlags);
                // Custom data is attached under the key '__generator__', and only when the entry
                // has any.
                if (tempExtraObject.customData != null)
                    GI.helperMethods.AttachCustomData(spawnedObject, "__generator__", tempExtraObject.customData);
                spawnedObject.name = tempExtraObject.identifier + string.Join("#", objectFlags);
                TryQueueForStaticBatching(spawnedObject);
                // The material comes from the tile and room found at the object's spawned
                // position, not from tempRoom.
                UpdateMat(spawnedObject, GetTGAtRealPos(spawnedObject.transform.position));
                // In the room editor each object carries its entry, which saving reads back
                // (SyncExtraObjects), and a spawn shows the enemies its entry holds.
                if (FORCE_SPAWN_MODE)
                {
                    spawnedObject.AddComponent<ExtraObject>().extraObject = tempExtraObject;
                    // FirstOrDefault on a tuple list returns a default tuple when nothing matches.
                    // Its Item1 is then null, and the spawn setup below is skipped.
                    var lEnemies = tempRoom.enemiesToSpawn.FirstOrDefault(x => x.Item2 == tempExtraObject).Item1;
                    if (lEnemies != null && spawnedObject.TryGetComponent(out EnemySpawnPosition lSpawn))
                    {
                        lSpawn.enemyEntries = GI.enemyRegistry.GetEntriesFromStringList(lEnemies.possibleEnemies);
                        lSpawn.spawnOption = lEnemies.spawnOption;
                    }
                }
            }

            _extraObjectsToSpawn.RemoveAt(i);
        }

        yield return null;

        // Walks the copy backward. Every room in it is removed from _tmpSpawnedRooms, whether or
        // not any enemies spawn.
        for (var i = spawnedRoomsCopy.Count - 1; i >= 0; i--)
        {
            stepIndex++;
            var randomTuple = spawnedRoomsCopy[i];
            // The room is removed from _tmpSpawnedRooms on every client. Only the master client
            // creates enemy spawn points (the room editor's come from the object pass).
            _tmpSpawnedRooms.Remove(randomTuple);

            if (GI.IsMasterClient() && !FORCE_SPAWN_MODE)
            {
                if (randomTuple.Item1.enemiesToSpawn != null && randomTuple.Item1.enemiesToSpawn.Count > 0)
                    foreach (var pair in randomTuple.Item1.enemiesToSpawn)
                    {
                        stepIndex++;
                        // Only entries whose spawnOption equals the room's rolledSpawnOption are
                        // spawned.
                        if (pair.Item1.spawnOption != randomTuple.Item1.rolledSpawnOption) continue;

                        if (stepIndex % 2 == 0 && !GI.debugSettings.FastGenerationSpeed)
                            yield return null;

                        // The position is the room position plus the entry's offset plus the
                        // room's y base. A room at (40, 0, 80) with offset (2, 0, 3) and y base 4
                        // gives (42, 4, 83).
                        var finalEnemyPos = randomTuple.Item2 + pair.Item2.pos +
                                            new Vector3(0f, randomTuple.Item1.GetRoomYBase(), 0f);

                        var newEnemySpawn = GI.QueueInstantiate(enemySpawnPositionPrefab, finalEnemyPos,
                            Quaternion.identity, _clusterParent.transform);

                        // A null spawn is skipped, and later entries still run.
                        if (newEnemySpawn == null) continue;
                        AddClusterParentTo(newEnemySpawn, randomTuple.Item1.clusterID);

                        var enemySpawnScript = newEnemySpawn.GetComponent<EnemySpawnPosition>();

                        enemySpawnScript.enemyEntries =
                            GI.enemyRegistry.GetEntriesFromStringList(pair.Item1.possibleEnemies);
                        enemySpawnScript.spawnOption = pair.Item1.spawnOption;
                    }
            }
        }

        yield return null;

        #endregion

        #region Doors

        // Holds the bounding box of every grid key, with the minimum in Item1 and the maximum in
        // Item2. It starts from the extreme ints so the first key replaces both. Only room editor
        // mode fills it, and only that mode reads it.
        var borders = (new Vector2Int(int.MaxValue, int.MaxValue), new Vector2Int(int.MinValue, int.MinValue));
        if (FORCE_SPAWN_MODE)
        {
            foreach (var gridItem in _tileGrid)
            {
                borders.Item1.x = Mathf.Min(borders.Item1.x, gridItem.Key.x);
                borders.Item2.x = Mathf.Max(borders.Item2.x, gridItem.Key.x);
                borders.Item1.y = Mathf.Min(borders.Item1.y, gridItem.Key.y);
                borders.Item2.y = Mathf.Max(borders.Item2.y, gridItem.Key.y);
            }
        }

        foreach (var currentItem in _subTileGrid)
        {
            stepIndex++;
            var tileGridItem = currentItem.Value;
            var x = currentItem.Key.x;
            var y = currentItem.Key.y;
            // Only door tiles are handled here. Other tiles pass through without a yield.
            if (!tileGridItem.Item1.isDoor) continue;

            if (!GI.debugSettings.FastGenerationSpeed) yield return null;

            // In room editor mode, a door on the outer edge of the grid gets a labelled doorCube
            // on each outward side. Example: keys spanning x from 0 to 5 and a door at (0, 2). The
            // (-1, 0) direction gives -1 < 0, so a cube goes at (-0.5, 2) turned 90. A corner door
            // gets two cubes.
            if (FORCE_SPAWN_MODE)
            {
                Vector2Int[] allowedDirs =
                {
                    new(-1, 0),
                    new(1, 0),
                    new(0, 1),
                    new(0, -1)
                };
                var wallsCreated = new List<GameObject>();
                foreach (var vDir in allowedDirs)
                {
                    // Each direction tests both axes, but a zero component keeps that axis inside
                    // the box, so only the direction's own axis can place a cube.
                    if (vDir.x + x < borders.Item1.x)
                        wallsCreated.Add(PlaceWall(x - 0.5f, y, 90, doorCube, null,
                            tileGridItem.Item1.GetGroundOffset(), Vector2.zero));
                    else if (vDir.x + x > borders.Item2.x)
                        wallsCreated.Add(PlaceWall(x + 0.5f, y, 270, doorCube, null,
                            tileGridItem.Item1.GetGroundOffset(), Vector2.zero));

                    if (vDir.y + y < borders.Item1.y)
                        wallsCreated.Add(PlaceWall(x, y - 0.5f, 0, doorCube, null,
                            tileGridItem.Item1.GetGroundOffset(), Vector2.zero));
                    else if (vDir.y + y > borders.Item2.y)
                        wallsCreated.Add(PlaceWall(x, y + 0.5f, 180, doorCube, null,
                            tileGridItem.Item1.GetGroundOffset(), Vector2.zero));
                }

                foreach (var wallO in wallsCreated)
                    wallO.GetComponentInChildren<TextMeshPro>().text = "door: " +currentItem.Value.Item1.customRule;
            }

            #region DoorCode

            // Builds the same wall height and flag list as the wall pass, but stores them on the
            // door's DoorWallParent instead of placing walls now.
            var heightDiff = tileGridItem.Item1.ceilOffset - tileGridItem.Item1.groundOffset;
            var wallMap = generationDetails.GetWallMapping(tileGridItem.Item1.wall);
            var tallHorWall = GetWallOfHeight(heightDiff, wallMap);
            var roomFlags = new List<string>();
            
            if (tileGridItem.Item2 != null && tileGridItem.Item2.roomFlags != null)
            {
                roomFlags.Add("type:" + tileGridItem.Item2.type);
                roomFlags.AddRange(tileGridItem.Item2.roomFlags);
            }
            
            if (tileGridItem.Item1.extraFlags != null)
                roomFlags.AddRange(tileGridItem.Item1.extraFlags);
            
            var doorFlags = roomFlags.ToArray();

            // Creates one holder per door at world (x*4, 0, y*4). For example, DoorParent_3,5 sits
            // at (12, 0, 20).
            var doorObject = new GameObject("DoorParent_" + x + "," + y);
            doorObject.transform.parent = _clusterParent.transform;
            doorObject.transform.position = new Vector3(x * 4, 0, y * 4);
            // While the holder is _clusterParent, including across the yield below, anything that
            // reads _clusterParent places its objects under it.
            _clusterParent = doorObject;

            if (!GI.debugSettings.FastGenerationSpeed) yield return null;

            var gettingDoor = generationDetails.GetDoor(tileGridItem.Item1.doorType);

            GameObject objToSpawn = null;

            // Only the first entry of possibleObjects is used. With none, doorObj stays null.
            if (gettingDoor.possibleObjects.Length > 0)
                objToSpawn = gettingDoor.possibleObjects[0];


            var addDoorScript = doorObject.AddComponent<DoorWallParent>();
            addDoorScript.doorObj = objToSpawn;
            addDoorScript.wallHeightObj = tallHorWall;
            addDoorScript.tile = tileGridItem.Item1;
            addDoorScript.correspondingRoom = tileGridItem.Item2;
            addDoorScript.flagArray = doorFlags;
            addDoorScript.x = x;
            addDoorScript.y = y;
            _placedDoorParents.Add(addDoorScript);
            if (tileGridItem.Item2 != null) AddClusterParentTo(doorObject, tileGridItem.Item2.clusterID);
            // StartCoroutine runs RefreshDoor up to its first yield right here, while
            // _clusterParent still points at the door holder.
            StartCoroutine(RefreshDoor(addDoorScript));

            // Steps _clusterParent back up to the door holder's current parent.
            _clusterParent = _clusterParent.transform.parent.gameObject;

            tilesToMark.Add(TileAt(x, y));

            #endregion
        }

        yield return null;

        #endregion
        
        #region Ceilings

        foreach (var item in _subTileGrid)
        {
            // Only tiles with a room get step walls, and rooms of type 'afterboss_transition' are
            // excluded.
            if (IsEmptyOrBlocked(item.Value.Item1.tileId) || item.Value.Item2 == null || item.Value.Item2.type == "afterboss_transition") continue;

            var index = item.Key.x;
            var index2 = item.Key.y;
            var ceil = item.Value.Item1.GetCeilOffset();

            // These names follow their own scheme: aboveCeil is (x-1, y), leftCeil is (x+1, y),
            // rightCeil is (x, y-1) and botCeil is (x, y+1). The tests below treat a height of
            // float.MinValue as no neighbour.
            var aboveCeil = GetCeilHeight(index - 1, index2);
            var leftCeil = GetCeilHeight(index + 1, index2);
            var rightCeil = GetCeilHeight(index, index2 - 1);
            var botCeil = GetCeilHeight(index, index2 + 1);
            var wallMap = generationDetails.GetWallMapping("default");

            // A wall goes only toward a lower neighbour ceiling and spans from that ceiling up to
            // this one. Only the higher tile builds it, and equal heights build nothing, so each
            // step is built once.
            if (rightCeil > float.MinValue && rightCeil < ceil)
            {
                // Example: this ceiling at 6 and (x, y-1) at 4 give diff 2. That places a wall at
                // (x, y-0.5), turned 0, based at 4, with size (64, 32).
                var diff = Mathf.Abs(rightCeil - ceil);

                // procW is the flag array left by the wall pass, not this tile's own flags.
                var gO = PlaceWall(index, index2 - .5f, 0, GetWallOfHeight(diff, wallMap), procW,
                    rightCeil, new Vector2(64, diff * 16));
                // Added to _wallsToDecorate, which WallPlacer.Place and the WallDecorator
                // components receive below.
                _wallsToDecorate.Add((gO.transform, item.Value.Item2.clusterID,
                    item.Value.Item1.belongsToSubgroup));
                AddClusterParentTo(gO, item.Value.Item2.clusterID);
                UpdateMat(gO, item.Value);
                if (!GI.debugSettings.FastGenerationSpeed) yield return null;
            }

            if (botCeil > float.MinValue && botCeil < ceil)
            {
                var diff = Mathf.Abs(botCeil - ceil);

                var gO = PlaceWall(index, index2 + .5f, 180, GetWallOfHeight(diff, wallMap), procW,
                    botCeil, new Vector2(64, diff * 16));
                _wallsToDecorate.Add((gO.transform, item.Value.Item2.clusterID,
                    item.Value.Item1.belongsToSubgroup));
                AddClusterParentTo(gO, item.Value.Item2.clusterID);
                UpdateMat(gO, item.Value);
                if (!GI.debugSettings.FastGenerationSpeed) yield return null;
            }

            if (aboveCeil > float.MinValue && aboveCeil < ceil)
            {
                var diff = Mathf.Abs(aboveCeil - ceil);

                var gO = PlaceWall(index - .5f, index2, 90, GetWallOfHeight(diff, wallMap), procW,
                    aboveCeil, new Vector2(64, diff * 16));
                _wallsToDecorate.Add((gO.transform, item.Value.Item2.clusterID,
                    item.Value.Item1.belongsToSubgroup));
                AddClusterParentTo(gO, item.Value.Item2.clusterID);
                UpdateMat(gO, item.Value);
                if (!GI.debugSettings.FastGenerationSpeed) yield return null;
            }

            if (leftCeil > float.MinValue && leftCeil < ceil)
            {
                var diff = Mathf.Abs(leftCeil - ceil);

                var gO = PlaceWall(index + .5f, index2, 270, GetWallOfHeight(diff, wallMap), procW,
                    leftCeil, new Vector2(64, diff * 16));
                _wallsToDecorate.Add((gO.transform, item.Value.Item2.clusterID,
                    item.Value.Item1.belongsToSubgroup));
                AddClusterParentTo(gO, item.Value.Item2.clusterID);
                UpdateMat(gO, item.Value);
                if (!GI.debugSettings.FastGenerationSpeed) yield return null;
            }
        }

        yield return null;

        #endregion

        #region Ground Steps

        // Mirrors the ceiling pass for floors. A riser goes toward a lower neighbour floor and
        // starts at that floor's height. It is placed only when the neighbour cell is neither
        // empty nor blocked.
        foreach (var item in _subTileGrid)
        {
            if (IsEmptyOrBlocked(item.Value.Item1.tileId) || item.Value.Item2 == null || item.Value.Item2.type == "afterboss_transition") continue;

            stepIndex++;

            var index = item.Key.x;
            var index2 = item.Key.y;
            var groundHeight = item.Value.Item1.GetGroundOffset();

            // Here the names match the coordinates: left is (x-1, y), right is (x+1, y), below is
            // (x, y-1) and above is (x, y+1). The rotations differ from the ceiling pass: the (x,
            // y-1) side is turned 180 here but 0 there.
            var leftGround = GetGroundHeight(index - 1, index2);
            var rightGround = GetGroundHeight(index + 1, index2);
            var belowGround = GetGroundHeight(index, index2 - 1);
            var aboveGround = GetGroundHeight(index, index2 + 1);
            var wallMap = generationDetails.GetWallMapping("default");

            if (belowGround < groundHeight && !IsEmptyOrBlocked(index, index2 - 1))
            {
                // Example: ground at 2 and (x, y-1) at 0 give diff 2. That places a riser at (x,
                // y-0.5), turned 180, based at 0, with size (64, 32).
                var diff = Mathf.Abs(belowGround - groundHeight);

                var gO = PlaceWall(index, index2 - .5f, 180, GetWallOfHeight(diff, wallMap), procW,
                    belowGround, new Vector2(64, diff * 16));
                // A tile whose customRule is 'nextdungeon' still gets the riser, but the riser is
                // left out of the decorate list.
                if (item.Value.Item1.customRule != "nextdungeon")
                    _wallsToDecorate.Add((gO.transform, item.Value.Item2.clusterID,
                        item.Value.Item1.belongsToSubgroup));
                AddClusterParentTo(gO, item.Value.Item2.clusterID);
                UpdateMat(gO, item.Value);
                if (!GI.debugSettings.FastGenerationSpeed) yield return null;
            }

            if (aboveGround < groundHeight && !IsEmptyOrBlocked(index, index2 + 1))
            {
                var diff = Mathf.Abs(aboveGround - groundHeight);

                var gO = PlaceWall(index, index2 + .5f, 0, GetWallOfHeight(diff, wallMap), procW,
                    aboveGround, new Vector2(64, diff * 16));
                if (item.Value.Item1.customRule != "nextdungeon")
                    _wallsToDecorate.Add((gO.transform, item.Value.Item2.clusterID,
                        item.Value.Item1.belongsToSubgroup));
                AddClusterParentTo(gO, item.Value.Item2.clusterID);
                UpdateMat(gO, item.Value);
                if (!GI.debugSettings.FastGenerationSpeed) yield return null;
            }

            if (leftGround < groundHeight && !IsEmptyOrBlocked(index - 1, index2))
            {
                var diff = Mathf.Abs(leftGround - groundHeight);

                var gO = PlaceWall(index - .5f, index2, 270, GetWallOfHeight(diff, wallMap), procW,
                    leftGround, new Vector2(64, diff * 16));
                if (item.Value.Item1.customRule != "nextdungeon")
                    _wallsToDecorate.Add((gO.transform, item.Value.Item2.clusterID,
                        item.Value.Item1.belongsToSubgroup));
                AddClusterParentTo(gO, item.Value.Item2.clusterID);
                UpdateMat(gO, item.Value);
                if (!GI.debugSettings.FastGenerationSpeed) yield return null;
            }

            if (rightGround < groundHeight && !IsEmptyOrBlocked(index + 1, index2))
            {
                var diff = Mathf.Abs(rightGround - groundHeight);

                var gO = PlaceWall(index + .5f, index2, 90, GetWallOfHeight(diff, wallMap), procW,
                    rightGround, new Vector2(64, diff * 16));
                if (item.Value.Item1.customRule != "nextdungeon")
                    _wallsToDecorate.Add((gO.transform, item.Value.Item2.clusterID,
                        item.Value.Item1.belongsToSubgroup));
                AddClusterParentTo(gO, item.Value.Item2.clusterID);
                UpdateMat(gO, item.Value);
                if (!GI.debugSettings.FastGenerationSpeed) yield return null;
            }
        }

        #endregion
        
        #region Grass & Walls

        // Every Vegetater component starts on the ground list at once.
        var gs = GetComponents<Vegetater>();

        foreach (var g in gs)
            StartCoroutine(g.Vegetate(_groundsToVegetate, this));

        // Waits for the flag to clear before setting it for WallPlacer. Each later wait ends only
        // when code outside this method sets _generationRoutineRunning to false. Nothing in this
        // method clears it after it is set.
        while (_generationRoutineRunning)
            yield return null;

        _generationRoutineRunning = true;

        // WallPlacer receives the walls the step passes queued, and the wall decorators then
        // receive the same list.
        StartCoroutine(GetComponent<WallPlacer>().Place(this, _wallsToDecorate));

        while (_generationRoutineRunning)
            yield return null;
        // One extra frame passes after each wait before the next stage starts.
        yield return null;

        var wallDecorators = GetComponents<WallDecorator>();

        foreach (var wallDecorator in wallDecorators)
            StartCoroutine(wallDecorator.Decorate(this, _wallsToDecorate));

        while (_generationRoutineRunning)
            yield return null;
        yield return null;

        #endregion
        
        #region Decorator Ceilings

        var db = GetComponents<CeilingDecorator>();

        foreach (var db2 in db)
            StartCoroutine(db2.Decorate(_ceilingsToVegetate, this));

        while (_generationRoutineRunning)
            yield return null;
        yield return null;

        #endregion

        #region Optimization

        // Only grounds flagged with doVegetateRaycast contribute their MeshFilter.
        var allChildMeshFilter = new List<MeshFilter>();
        allChildMeshFilter.AddRange(_groundsToVegetate
            .Where(item => item.Item4).Select(item => item.Item1.GetComponent<MeshFilter>()));

        yield return null;

        // For each override rule, meshes whose object name contains the rule's prefabName,
        // ignoring case, can have their shared mesh swapped.
        var allRules = overrideRules;
        for (var i = 0; i < allRules.Length; i++)
        {
            var lRule = allRules[i];

            var allInstances = allChildMeshFilter
                .Where(item => item.gameObject.name.ToLower().Contains(lRule.prefabName.ToLower())).ToArray();

            for (var j = 0; j < allInstances.Length; j++)
            {
                stepIndex++;
                // Yields on every second instance, even when FastGenerationSpeed is set.
                if (stepIndex % 2 == 0)
                {
                    yield return null;
                }

                // j restarts for every rule, so each rule sees the same hash inputs. Seed 100
                // gives 100, 143 and 186 for j = 0, 1 and 2. The chosen mesh is the hash modulo
                // possibleMeshes.Length.
                var randomHashAll = Util.Hash(seed + j * 43);

                // The instance must still exist and must already have a shared mesh.
                if (allInstances[j] && Util.IsValidWithHash(lRule.probToOverride, randomHashAll) &&
                    allInstances[j].sharedMesh)
                    allInstances[j].sharedMesh =
                        lRule.possibleMeshes[randomHashAll % lRule.possibleMeshes.Length];
            }
        }

        #endregion

        #region Optimization Part 2

        yield return null;
        yield return null;

        // Deduplication. Objects closer together than 0.05 units are treated as overlapping. The
        // entry at the outer index is always destroyed. The inner entry is also destroyed when
        // their y rotations differ by more than 10 degrees. Destroy takes effect at the end of the
        // frame, so the destroyed outer entry is removed from the list at once.
        for (var index = samePositionCheckerList.Count - 1; index >= 0; index--)
        {
            stepIndex++;
            // Yields on every fourth step, even when FastGenerationSpeed is set.
            if (stepIndex % 4 == 0)
                yield return null;

            // Entries destroyed in an earlier frame compare equal to null under Unity's == and are
            // dropped here.
            if (samePositionCheckerList.Count > index && samePositionCheckerList[index] == null)
            {
                samePositionCheckerList.RemoveAt(index);
                continue;
            }

            for (var currentIndex = samePositionCheckerList.Count - 1; currentIndex >= 0; currentIndex--)
            {
                // Destroy is deferred, so an inner entry destroyed earlier in this same frame is
                // not yet null and can still match.
                if (samePositionCheckerList[currentIndex] == null) continue;

                if (index == currentIndex ||
                    Vector3.Distance(samePositionCheckerList[index].transform.position,
                        samePositionCheckerList[currentIndex].transform.position) >= .05f) continue;

                if (Mathf.Abs(samePositionCheckerList[index].transform.eulerAngles.y -
                              samePositionCheckerList[currentIndex].transform.eulerAngles.y) > 10)
                    Destroy(samePositionCheckerList[currentIndex].gameObject);
                Destroy(samePositionCheckerList[index].gameObject);
                samePositionCheckerList.RemoveAt(index);
                // Stops after the first match, because the outer entry has just been destroyed and
                // removed.
                break;
            }
        }

        yield return null;

        // Tiles are stamped only now, so the next run's starting filter leaves them out and its
        // extra-object test treats them as built.
        foreach (var markedTile in tilesToMark)
            markedTile.generationStep = 1;

        yield return null;
        yield return null;

        if (_objsToStaticBatch.Count > 0)
        {
            yield return null;

            // Entries destroyed by deduplication read as null and are removed before combining.
            for (var i = _objsToStaticBatch.Count - 1; i >= 0; i--)
            {
                if (_objsToStaticBatch[i] == null)
                    _objsToStaticBatch.RemoveAt(i);
            }

            // Combines the remaining objects under this component's object as the static batch
            // root, then empties the list for the next run.
            StaticBatchingUtility.Combine(_objsToStaticBatch.ToArray(), gameObject);
            _objsToStaticBatch.Clear();
        }

        #endregion

        // Generation is reported finished only after batching is done.
        _canGenerateWorldObjects = true;
    }
}
