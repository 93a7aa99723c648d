using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fusion;
using Newtonsoft.Json;
using static RoomCreator;
using UnityEngine;
using UnityEngine.AI;
using Random = System.Random;

public partial class WorldGeneratorEvolved : MonoBehaviour
{
    //Tries to place a new room. This gets called as soon as DOORS are created. Not rooms, doorways.
    public RoomFile PlaceRoomAt(RoomFile pFromRoom, RoomFile.DOORDIRECTION pDoorDirection, string pRoomType,
        string pRoomVariant,
        int pDeepness, int pMinDoors, bool pSpawnWallSpace, int pClusterId, bool pAllowRandomRotations = false,
        bool allowFallbackToEnemyRoom = false,
        bool ignoreDontGenerate = false, string customData = null)
    {
        Vector2Int[] allDoorsOnThisSide =
            pFromRoom.GetDoorsAtDirection(pDoorDirection); //Get all doors at this side, that are not taken yet.
        // An empty array means every door on this side is taken, and no room is attached.
        if (allDoorsOnThisSide.Length == 0)
        {
            //Means this side is full
            if (printVerboseRoomLogs)
                ADVRLogger.Log("No door at direction " + pDoorDirection + " for room " +
                               pFromRoom.GetShortenedFileName());
            return null;
        }

        //Picks a random door out of the available doors on this side. Also very deterministic.
        int randomOverAllDoors = pFromRoom.GetConsistentHashCode() % allDoorsOnThisSide.Length;
        Vector2Int doorTileWhereRoomWillBePut = allDoorsOnThisSide[randomOverAllDoors];

        //Skipping duplicate rooms. For example, the L rooms only have one successor. To mitigate: 2 L rooms are possible.
        if (ignoreDontGenerate && pFromRoom.GetTileAt(doorTileWhereRoomWillBePut.x, doorTileWhereRoomWillBePut.y)
                .doorType == "dont_generate")
        {
            if (printVerboseRoomLogs)
                ADVRLogger.Log("Skipping room " + pFromRoom.GetShortenedFileName() +
                               " because it has a dont_generate door at position " +
                               doorTileWhereRoomWillBePut.x + "," + doorTileWhereRoomWillBePut.y);
            return null;
        }

        Vector2Int whereToTryRoomOn =
            doorTileWhereRoomWillBePut +
            pFromRoom.globalPos; //Another tile we want to try the next room on. We try in the next func if it even fits.

        //Remember the original spot
        Vector2Int originalWhereAttemptWasMade = whereToTryRoomOn;

        int attempts = 0;
        Vector2Int globalPosToTryAt = Vector2Int.zero;
        RoomFile randRoomFile =
            null; //Obviously, every room has a different size. So try until the room fits at the place we want it to.

        bool failedAtAll = false;

        float zPosoffsetForWorld = 0f;

        int typenumberSearch = pRoomType == "transition" ? 0 : 1;
        // Loop until a room is drawn and fits. A null result or a room with no door facing back
        // sets randRoomFile to null, which forces another draw.
        while (randRoomFile == null ||
               !DoesRoomFitAtPosition(randRoomFile, globalPosToTryAt.x, globalPosToTryAt.y, typenumberSearch,
                   pFromRoom))
        {
            attempts++;
            // Past 10 tries the type can fall back to "enemy"/"normal", giving up to five more
            // tries before failedAtAll. Without the fallback, failure returns null right away.
            if (attempts > 10)
            {
                if (allowFallbackToEnemyRoom)
                {
                    pRoomType = "enemy";
                    pRoomVariant = "normal";

                    if (attempts > 15)
                    {
                        failedAtAll = true;
                        break;
                    }
                }
                else
                {
                    if (printVerboseRoomLogs)
                        ADVRLogger.Log("Could not find a position for room " + pFromRoom.GetShortenedFileName() +
                                       " in " + attempts + " tries");

                    return null; //Shit broke
                }
            }

            // The seed mixes room count, attempt number and source-room hash, so each retry draws
            // a different room while a given layout still reproduces for the same seed.
            int seedForFittingRes = Util.Hash(GetAmountOfRoomsHash() + attempts + pFromRoom.GetConsistentHashCode());
            randRoomFile =
                GetRandRoomFileOfType(pRoomType, pRoomVariant, pMinDoors, pAllowRandomRotations, seedForFittingRes);

            if (randRoomFile == null)
            {
                //Probably no room fitted
                if (printVerboseRoomLogs)
                    ADVRLogger.Log("Could not find a room of type " + pRoomType + " with variant " +
                                   pRoomVariant + " in " + attempts + " tries");

                continue;
            }

            //Rotate the room to match the direction.
            switch (pDoorDirection)
            {
                case RoomFile.DOORDIRECTION.EAST:
                    randRoomFile.RotateRoom(3);
                    break;
                case RoomFile.DOORDIRECTION.WEST:
                    randRoomFile.RotateRoom(1);
                    break;
                case RoomFile.DOORDIRECTION.NORTH:
                    randRoomFile.RotateRoom(2);
                    break;
            }
            // Tiles and enemy options are rolled after rotation with the same seed as the room
            // draw, so they follow the final orientation.
            randRoomFile.RollTilesAndEnemyOption(seedForFittingRes);

            var amountOfRoomsHash = GetAmountOfRoomsHash();
            // The secret-ceiling roll uses the attempt number, so each retry can land on a
            // different outcome.
            if (Util.IsValidWithHash(generationDetails.probabilityForCeilingSecret, Util.Hash((pFromRoom.GetConsistentHashCode() + attempts + amountOfRoomsHash))))
            {
                //Then we can add secrets to a valid place
                var goodTilesToPutSecrets = randRoomFile.baseTiles.Where(x => x.canSpawnSecret &&
                                                                              !x.ground.Contains("pit") &&
                                                                              x.ceiling == "stone").OrderBy(x => x.pos.x).ThenBy(x => x.pos.y).ToList();
                if (goodTilesToPutSecrets.Count > 0)
                {
                    // Index is hash modulo the count. The guard above makes sure the count is
                    // non-zero.
                    var hash = Util.Hash(pFromRoom.GetConsistentHashCode() + goodTilesToPutSecrets.Count) % goodTilesToPutSecrets.Count;
                    var randTile = goodTilesToPutSecrets[hash];
                    randTile.ceiling = "secret";
                }
            }

            //Among any door out of this room, try to connect one with our previous room. This is less deterministic.
            //Because we use the bit more unstable GetRandomDoorAtDirection function.
            var doorsOnOppositeSide =
                randRoomFile.GetDoorsAtDirection((RoomFile.DOORDIRECTION)((int)(pDoorDirection + 2) % 4)).OrderBy(_ => rng())
                    .ToArray();
            
            if (doorsOnOppositeSide.Length == 0)
            {
                randRoomFile = null; //So we actually try again
                if (printVerboseRoomLogs)
                    ADVRLogger.Log("Could not find a door at direction " + pDoorDirection + " for room " +
                                   pFromRoom.GetShortenedFileName());
            }
            else
            {
                // The new room is later raised or lowered by its door tile's groundOffset, so that
                // door lines up with the source door height.
                zPosoffsetForWorld = randRoomFile.baseTiles
                    .Where(x => x.pos.x == doorsOnOppositeSide[0].x && x.pos.y == doorsOnOppositeSide[0].y).ElementAt(0)
                    .groundOffset;

                //Set the next tiles to try to be the will we found to be connectable.
                originalWhereAttemptWasMade =
                    whereToTryRoomOn; //Revert, so we dont try over the old one again, imagine the looping

                globalPosToTryAt = whereToTryRoomOn;

                // The 2-tile offset leaves a one-tile gap for the filler tile placed below.
                // Subtracting the door's local coordinates puts that door opposite the source
                // door. For example, heading SOUTH with the door at local x = 3, the origin moves
                // 3 left and 2 down.
                switch (pDoorDirection)
                {
                    //Nice code I made >:().
                    case RoomFile.DOORDIRECTION.NORTH:
                        originalWhereAttemptWasMade.y = originalWhereAttemptWasMade.y - 2;
                        globalPosToTryAt.y -= 2; //Offset the room placement by the padding
                        globalPosToTryAt.y -= doorsOnOppositeSide[0].y; //Position of the door inside the room
                        globalPosToTryAt.x -= doorsOnOppositeSide[0].x; //Position of the door inside the room
                        break;
                    case RoomFile.DOORDIRECTION.EAST:
                        originalWhereAttemptWasMade.x = originalWhereAttemptWasMade.x + 2;
                        globalPosToTryAt.x += 2; //Offset the room placement by the padding
                        globalPosToTryAt.y -= doorsOnOppositeSide[0].y; //Position of the door inside the room
                        break;
                    case RoomFile.DOORDIRECTION.SOUTH:
                        originalWhereAttemptWasMade.y = originalWhereAttemptWasMade.y + 2;
                        globalPosToTryAt.x -= doorsOnOppositeSide[0].x; //Position of the door inside the room
                        globalPosToTryAt.y += 2; //Offset the room placement by the padding
                        break;
                    case RoomFile.DOORDIRECTION.WEST:
                        originalWhereAttemptWasMade.x = originalWhereAttemptWasMade.x - 2;
                        globalPosToTryAt.x -= 2; //Offset the room placement by the padding
                        globalPosToTryAt.x -= doorsOnOppositeSide[0].x; //Position of the door inside the room
                        globalPosToTryAt.y -= doorsOnOppositeSide[0].y; //Position of the door inside the room
                        break;
                }
            }
        }

        if (failedAtAll)
        {
            if (printVerboseRoomLogs)
                ADVRLogger.Log("Skipping room");
            return null; //SHIT BROKE
        }

        // The filler tile bridges the one-tile gap between the source door and the new room. It
        // takes the new room's depth and the source tile's height.
        var tileFiller = new RoomFile.TileInRoom();

        tileFiller.tileId = GROUND;
        tileFiller.ground = fillerTileBase.ground;
        tileFiller.wall = fillerTileBase.wall;
        tileFiller.wallInset = fillerTileBase.wallInset;
        tileFiller.yOffset = TG(whereToTryRoomOn).Item1.GetGroundOffset();
        tileFiller.deepness = pDeepness;
        tileFiller.ceilOffset = fillerTileBase.ceilOffset;

        tileFiller.isFillerTile = true;

        // The filler sits one step from the source door toward the new room, in the middle of the
        // 2-tile offset.
        var posOfFiller = whereToTryRoomOn;

        switch (pDoorDirection)
        {
            case RoomFile.DOORDIRECTION.NORTH:
                if (rotateFillerTile) tileFiller.rot = 90;
                posOfFiller.y -= 1;
                break;
            case RoomFile.DOORDIRECTION.EAST:
                posOfFiller.x += 1;
                break;
            case RoomFile.DOORDIRECTION.SOUTH:
                if (rotateFillerTile) tileFiller.rot = -90;
                posOfFiller.y += 1;
                break;
            case RoomFile.DOORDIRECTION.WEST:
                posOfFiller.x -= 1;
                break;
        }

        tileFiller.pos = posOfFiller;
        if (!string.IsNullOrEmpty(customData))
        {
            randRoomFile.customData = customData;
        }
        
        // The filler is written to both the local and the global grid. CleanDungeon removes global
        // entries by floor, so both stay in sync.
        _tileGrid[posOfFiller] = (tileFiller, randRoomFile); //Fill the gap
        GLOBAL_TILE_GRID[posOfFiller] = (tileFiller, randRoomFile, this); //Fill the gap

        //Create links
        randRoomFile.predecessor = pFromRoom;

        pFromRoom.successors ??= new List<RoomFile>();
        // Successors are sorted by hash and position after insertion, so later walks over them run
        // in a fixed order whatever order rooms were added in.
        pFromRoom.successors.Add(randRoomFile);

        //Insert this randroom into the world
        //otherwise just try out the same random room. This LOOP continues, until we find (or don't) a working room configuration
        InsertRoomIntoWorld(randRoomFile, globalPosToTryAt.x, globalPosToTryAt.y, TG(whereToTryRoomOn).Item1.GetGroundOffset() - zPosoffsetForWorld, pDeepness);


        randRoomFile.clusterID = pClusterId;

        pFromRoom.successors = pFromRoom.successors.OrderBy(x => x.GetConsistentHashCode()).ThenBy(x => x.globalPos.x)
            .ThenBy(x => x.globalPos.y).ToList();

        //Seems to be wrong sometimes?
        (RoomFile.TileInRoom, RoomFile) touchingGridFillerTile = TG(originalWhereAttemptWasMade);
        RoomFile.TileInRoom tileTouchingFiller = TG(whereToTryRoomOn).Item1;

        //Generic tile property inheritance
        tileFiller.doorType = touchingGridFillerTile.Item1.doorType;

        if (pFromRoom.type == "sealed" && randRoomFile.type != "boss" &&
            randRoomFile.type != "shop" && randRoomFile.type != "secret")
        {
            tileFiller.doorType = "sealed";
        }
        

        // Both door tiles are reset to "default" after their type has been copied into the filler.
        tileTouchingFiller.doorType = "default";
        touchingGridFillerTile.Item1.doorType = "default";

        // Pit and step grounds are not copied, so the filler keeps the base filler ground instead.
        if (!touchingGridFillerTile.Item1.ground.Contains("pit") && touchingGridFillerTile.Item1.ground != "step")
        {
            tileFiller.ground = touchingGridFillerTile.Item1.ground;
        }
        
        if (!touchingGridFillerTile.Item1.ceiling.Contains("pit"))
        {
            tileFiller.ceiling = touchingGridFillerTile.Item1.ceiling;
        }

        if (overrideFillerTileCeiling)
        {
            tileFiller.ceiling = fillerTileBase.ceiling; 

            //Cant have secrets behind them
            if (new[] { "secret", "shop", "sealed", "locked_loot" }.Contains(touchingGridFillerTile.Item2.type))
            {
                tileFiller.ceiling = "stone";
            }
        }
        
        // Only transition rooms and rooms leaving the start room get ceiling walls. A side gets a
        // wall when its neighbour's ceiling is higher than the filler's. A neighbour height of
        // float.MinValue counts as no neighbour.
        if (pRoomType == "transition" || pFromRoom.type == "start")
        {
            //Room has ceilwalls?
            var ceilOffset = tileFiller.GetCeilOffset();

            float westHeight = GetCeilHeight(posOfFiller.x - 1, posOfFiller.y);
            float eastHeight = GetCeilHeight(posOfFiller.x + 1, posOfFiller.y);

            float northHeight = GetCeilHeight(posOfFiller.x, posOfFiller.y - 1);
            float southHeight = GetCeilHeight(posOfFiller.x, posOfFiller.y + 1);

            var cw = generationDetails.GetWallMapping("default");

            if (northHeight > float.MinValue && northHeight > ceilOffset)
            {
                var wallHeight = Mathf.Abs(northHeight - ceilOffset);
                // The wall height is the ceiling difference. The UV size scales it by 16 per unit,
                // so a 2-unit gap gives (64, 32).
                var wall = PlaceWall(posOfFiller.x, posOfFiller.y - 0.5f, 180, GetWallOfHeight(wallHeight, cw), null, ceilOffset, new Vector2(64f, wallHeight * 16f), false);
                pFromRoom.AssignWorldObject(wall, randRoomFile.clusterID);
                UpdateMat(wall, (tileFiller, null), false);
            }
            
            if (southHeight > float.MinValue && southHeight > ceilOffset)
            {
                var wallHeight = Mathf.Abs(southHeight - ceilOffset);
                var wall = PlaceWall(posOfFiller.x, posOfFiller.y + 0.5f, 0, GetWallOfHeight(wallHeight, cw), null, ceilOffset, new Vector2(64f, wallHeight * 16f), false);
                pFromRoom.AssignWorldObject(wall, randRoomFile.clusterID);
                UpdateMat(wall, (tileFiller, null), false);
            }

            if (westHeight > float.MinValue && westHeight > ceilOffset)
            {
                var wallHeight = Mathf.Abs(westHeight - ceilOffset);
                var wall = PlaceWall(posOfFiller.x - 0.5f, posOfFiller.y, 270, GetWallOfHeight(wallHeight, cw), null, ceilOffset, new Vector2(64f, wallHeight * 16f), false);
                pFromRoom.AssignWorldObject(wall, randRoomFile.clusterID);
                UpdateMat(wall, (tileFiller, null), false);
            }

            if (eastHeight > float.MinValue && eastHeight > ceilOffset)
            {
                var wallHeight = Mathf.Abs(eastHeight - ceilOffset);
                var wall = PlaceWall(posOfFiller.x + 0.5f, posOfFiller.y, 90, GetWallOfHeight(wallHeight, cw), null, ceilOffset, new Vector2(64f, wallHeight * 16f), false);
                pFromRoom.AssignWorldObject(wall, randRoomFile.clusterID);
                UpdateMat(wall, (tileFiller, null), false);
            }
        }

        // Wall spaces are either built at once in force mode or queued, so they are only added
        // after the rooms exist.
        if (pSpawnWallSpace) //Some filler room for ambience
        {
            if (FORCE_SPAWN_MODE)
                SpawnWallSpaces(randRoomFile, globalPosToTryAt);
            else
                _pendingWallSpaceRequests.Add((randRoomFile, globalPosToTryAt));
        }


        if (printVerboseRoomLogs)
            ADVRLogger.Log("Placed room " + randRoomFile.GetShortenedFileName() + " at position " +
                           globalPosToTryAt.x + "," + globalPosToTryAt.y);

        return randRoomFile;
    }

    private Random _rng;

    // Draws from a random seeded with the floor seed on first use (InitValues drops it), so a seed
    // repeats its layout.
    private int rng() => (_rng ??= new Random(seed)).Next();

    int GetAmountOfRoomsHash()
    {
        return Util.Hash(_tmpSpawnedRooms.Count);
    }

    /// <summary>
    /// Method to spawn filler tiles like vents, electricity boxes, spikes etc
    /// </summary>
    public void SpawnWallSpaces(RoomFile pFromRoom, Vector2Int _goalPos)
    {
        // In force mode the whole body is skipped and no wall space is ever built.
        if (!FORCE_SPAWN_MODE) //Please leave this at the top. Not allowed to remove for debugging
        {
            if (pFromRoom != null && !generationDetails.GetRoomType(pFromRoom.type).spawnWallspace) return;
            // Rooms with no successors get no wall space.
            if (pFromRoom?.successors == null || pFromRoom.successors.Count == 0) return;

            var roomDims = pFromRoom.GetRoomDims();
            var possiblePositions = new List<Vector2Int>();
            // The candidates form a ring one tile outside the room. Note the far edges use dims +
            // 1, not dims.
            for (int x = 0; x < roomDims.x; x++)
            {
                possiblePositions.Add(new Vector2Int(x, -1));
                possiblePositions.Add(new Vector2Int(x, roomDims.y + 1));
            }

            for (int y = 0; y < roomDims.y; y++)
            {
                possiblePositions.Add(new Vector2Int(-1, y));
                possiblePositions.Add(new Vector2Int(roomDims.x + 1, y));
            }

            var lConsistentHash = pFromRoom.GetConsistentHashCode();
            // A hash-based shuffle gives each room a fixed but varied order for trying candidates.
            possiblePositions = possiblePositions.OrderBy(x => Util.Hash(lConsistentHash + (x.x * 5) + (x.y * 32)))
                .ToList();

            foreach (var pos_rel in possiblePositions)
            {
                var pos = _goalPos + pos_rel;

                var g1 = TG(pos.x, pos.y);
                // A candidate must be empty and touch exactly one tile.
                if (GetAmountOfNeighbouringTiles(pos.x, pos.y, false) != 1) continue;
                if (g1.Item1.tileId != EMPTY) continue;

                Vector2Int[] neighbours = new Vector2Int[]
                {
                    new Vector2Int(pos.x - 1, pos.y),
                    new Vector2Int(pos.x + 1, pos.y),
                    new Vector2Int(pos.x, pos.y + 1),
                    new Vector2Int(pos.x, pos.y - 1),
                };

                var yOffset = 0f;
                bool found = true;

                RoomFile.TileInRoom thatTile = null;

                // Every non-empty neighbour must belong to pFromRoom and be a plain, solid,
                // non-door, non-filler tile with no inset. The last one that passes sets the
                // height.
                foreach (var neighbour_pos in neighbours)
                {
                    var tileFound = TileAt(neighbour_pos);
                    if (tileFound.tileId != EMPTY)
                    {
                        if (RoomAt(neighbour_pos.x, neighbour_pos.y) != pFromRoom)
                        {
                            found = false;
                            break;
                        }

                        if (!tileFound.canSpawnSecret || tileFound.ground == "step" ||
                            tileFound.isDoor ||
                            tileFound.isFillerTile || !Mathf.Approximately(tileFound.wallInset, 0f))
                        {
                            found = false;
                            break;
                        }

                        var groundFinder = generationDetails.GetGround(tileFound.ground);
                        if (!groundFinder.isSolid)
                        {
                            found = false;
                            break;
                        }

                        thatTile = tileFound;
                        yOffset = tileFound.GetGroundOffset();
                    }
                }

                if (!found) continue;

                //Fill in the tile
                RoomMapping.RoomMappingEntry finalSelectedRoom = null;

                int minDistanceBetweenWallspaces = generationDetails.minDistBetweenWallSpaces;

                var allowedToSpawn = true;
                // Any wall space of any mapped type inside the minDist square around the candidate
                // blocks it.
                foreach (var e in generationDetails.wallspaceMappings)
                {
                    if (DoesAreaContainRoomType(pos.x - minDistanceBetweenWallspaces / 2,
                            pos.y - minDistanceBetweenWallspaces / 2, minDistanceBetweenWallspaces,
                            minDistanceBetweenWallspaces, e.identifier))
                    {
                        //Found room type in this area
                        allowedToSpawn = false;
                    }
                }

                if (!allowedToSpawn) continue;
                int seedForWallspaceRoot = Util.Hash(lConsistentHash + (pos_rel.x * 22) + (pos_rel.y * 65));
                finalSelectedRoom =
                    generationDetails.wallspaceMappings[seedForWallspaceRoot % generationDetails.wallspaceMappings.Length];
                var randRoom = GetRandRoomFileOfType(finalSelectedRoom.identifier, "normal",
                    0, false, Util.Hash(pFromRoom.GetConsistentHashCode() + GetAmountOfRoomsHash()));
                if (randRoom == null) continue;

                randRoom.RollTilesAndEnemyOption(seedForWallspaceRoot);

                if (!DoesRoomFitAtPosition(randRoom, pos.x, pos.y))
                    continue;

                // The room is turned toward the first side that is not the same wall space type or
                // is an open tile with no room. It stays unturned if no side matches.
                if (!RoomAtType(pos.x - 1, pos.y, finalSelectedRoom.identifier, true) ||
                    RoomAt(pos.x - 1, pos.y) == null && !IsEmptyOrBlocked(TileAtId(pos.x - 1, pos.y)))
                    randRoom.RotateRoom(1);
                else if (!RoomAtType(pos.x + 1, pos.y, finalSelectedRoom.identifier, true) ||
                         RoomAt(pos.x + 1, pos.y) == null && !IsEmptyOrBlocked(TileAtId(pos.x + 1, pos.y)))
                    randRoom.RotateRoom(3);
                else if (!RoomAtType(pos.x, pos.y - 1, finalSelectedRoom.identifier, true) ||
                         RoomAt(pos.x, pos.y - 1) == null && !IsEmptyOrBlocked(TileAtId(pos.x, pos.y - 1)))
                    randRoom.RotateRoom(2);
                else if (!RoomAtType(pos.x, pos.y + 1, finalSelectedRoom.identifier, true) ||
                         RoomAt(pos.x, pos.y + 1) == null && !IsEmptyOrBlocked(TileAtId(pos.x, pos.y + 1)))
                    randRoom.RotateRoom(0);

                randRoom.dontCheckOnGeneration = true;
                InsertRoomIntoWorld(randRoom, pos.x, pos.y, yOffset, pFromRoom.deepness);

                if (thatTile != null)
                {
                    thatTile.doorType = TileAt(pos.x, pos.y).doorType;
                }

                randRoom.clusterID = pFromRoom.clusterID;
                randRoom.deepness = pFromRoom.deepness;
                // At most one wall space is placed per call.
                return;
            }
        }
    }

    /// <summary>
    /// Force spawns all possible rooms. Expensive as shit.
    /// </summary>
    /// <param name="forceSeed">Seed value (0 = random seed)</param>
    /// <param name="forceGroup">The floor.</param>
    public RoomFile ForceSpawn(int forceSeed, int forceGroup)
    {
        _clusterParent = null;

        // A seed of 0 means a random seed. The log prints forceSeed, not the seed actually used.
        seed = forceSeed == 0 ? UnityEngine.Random.Range(int.MinValue, int.MaxValue) : forceSeed;
        ADVRLogger.Log("Force spawning with seed: " + forceSeed);
        _tileGrid = new Dictionary<Vector2Int, (RoomFile.TileInRoom, RoomFile)>();
        // Room file 0 is deep-copied as the root, so the shared template is never changed.
        var root = roomFiles[0].DeepCopy();
        root.Initialize(seed, forceGroup); //From room 0 = the room file
        root.RollTilesAndEnemyOption(seed);
        InsertRoomIntoWorld(root, 0, 0, 0, 0);

        _clusterToObjectList = new Dictionary<int, List<GameObject>>();

        StartCoroutine(GenerateNoBatching());

        return root;
    }

    RoomFile GetClusterRoot(RoomFile _r, int _baseDeepness)
    {
        if (_r == null)
        {
            ADVRLogger.LogError("Cluster root search broken!");
            return null;
        }

        var root = _r;
        // Walks up through predecessors while they stay at _baseDeepness. The first room outside
        // that depth stops the walk.
        while (true)
        {
            if (root.predecessor == null) break;
            if (root.predecessor.deepness != _baseDeepness)
                break;
            root = root.predecessor;
        }

        return root;
    }

    public int GetRoomClusterSize(RoomFile _r, int _baseDeepness)
    {
        // Counts only rooms at _baseDeepness and only goes down through them, so deeper branches
        // are cut off.
        int SubClusterSize(RoomFile _s)
        {
            int count = 0;
            if (_s.successors != null)
                foreach (var s in _s.successors)
                    if (s.deepness == _baseDeepness)
                        count += SubClusterSize(s);

            if (_s.deepness == _baseDeepness)
                return count + 1;
            return count;
        }

        var root = GetClusterRoot(_r, _baseDeepness);

        return SubClusterSize(root);
    }

    public RoomFile GetPredecessorRoot(RoomFile _r)
    {
        if (_r.predecessor != null) return GetPredecessorRoot(_r.predecessor);
        return _r;
    }

    public void GenerateWorld(string encodedConfig)
    {
        worldGenConfig = WorldGenConfig.Decode(encodedConfig);
        _clusterParent = null;
        samePositionCheckerList = new List<SamePositionChecker>();

        //Reset global variables
        InitValues(); //Call this first
        var _offset = worldGenConfig.GetOffset();
        var _rot = worldGenConfig.GetRotationDegrees();
        StartCoroutine(WorldGenerationRoutine(worldGenConfig.seed, _offset, _rot));
    }

    void LoadDebugTextureFromFile()
    {
        if (!Directory.Exists(Application.persistentDataPath + "/debug"))
        {
            Debug.LogError("Can't find debug folder!");
            //Ignore for players lmao
            return;
        }

        string path = Path.Combine(Application.persistentDataPath, "debug");
        string[] pngFiles = Directory.GetFiles(path, "*.png", SearchOption.TopDirectoryOnly);

        // Load the first found PNG file
        if (pngFiles.Length > 0)
        {
            byte[] pngBytes = File.ReadAllBytes(pngFiles[0]);
            Texture2D importedTexture = new Texture2D(2, 2)
            {
                filterMode = FilterMode.Point
            };

            if (importedTexture.LoadImage(pngBytes))
            {
                // The shared base material is copied rather than edited, so the texture change
                // does not write into the asset.
                var newMat = new Material(generationDetails.baseMaterial); //We need a new mat here instead of editing

                newMat.SetTexture("_BaseMap", importedTexture);
                generationDetails.baseMaterial = newMat;
            }
            else
            {
                Debug.LogError("Failed to load texture from bytes.");
            }
        }
    }

#if OTHER_VERSION_GENERATION // another version's floor teardown (persistent object cache, medals, BASEMENT): not built; BossRoom uses CollapseOldDungeon
    public IEnumerator DisablePreviousWorldGeneratorRoutine(bool ngPlus)
    {
        //Take care of upgrades etc
        //Only destroy non NG+ when we know it is no NG+
        if (!ngPlus)
        {
            foreach (var obj in PersistentObjectCacheManager.Instance.persistentObjectCache.ascensionUpgradeInteractablesInScene)
            {
                PersistentObjectCacheManager.Instance.persistentObjectCache.RegisterObjectForCleanupAtStageChange(
                    obj.gameObject);
                PersistentObjectCacheManager.Instance.persistentObjectCache.RequestObjectDestructionAtStageChange(
                    obj.gameObject);
            }
            
            foreach (var obj in PersistentObjectCacheManager.Instance.persistentObjectCache.cursedInteractablesInScene)
            {
                PersistentObjectCacheManager.Instance.persistentObjectCache.RegisterObjectForCleanupAtStageChange(
                    obj.gameObject);
                PersistentObjectCacheManager.Instance.persistentObjectCache.RequestObjectDestructionAtStageChange(
                    obj.gameObject);
            }

            //Post ascend scene fixes
            if (worldGeneratorFloor == DUNGEON_FLOOR.BASEMENT)
            {
                if (ADVR_SaveManager.currentSaveState.medals.Contains(GameMedal.CellForTheMage.ToString()))
                {
                    var ka = UnityEngine.Object.FindObjectOfType<MT_Kaizo_EK>(includeInactive: true);
                    if (ka != null)
                    {
                        //Clean up bubbles
                        ADVRLogger.Log("Found kaizo EK!");

                        //Get rid of bubbles
                        var bubbles = ka.bubble_parents;
                        foreach (var par in bubbles)
                        {
                            // Children are walked in reverse, so indices stay valid if objects are
                            // removed while the loop runs.
                            for (int i = par.transform.childCount - 1; i >= 0; i--)
                            {
                                PersistentObjectCacheManager.Instance.persistentObjectCache.RegisterObjectForCleanupAtStageChange(
                                    par.transform.GetChild(i).gameObject);
                                PersistentObjectCacheManager.Instance.persistentObjectCache.RequestObjectDestructionAtStageChange(
                                    par.transform.GetChild(i).gameObject);
                            }
                        }
                        
                        //Clean pie menu buttons
                        var bub = ka.AchievementBubbles;
                        foreach (var par in bub)
                        {
                            for (int i = par.content_trans.childCount - 1; i >= 0; i--)
                            {
                                PersistentObjectCacheManager.Instance.persistentObjectCache.RegisterObjectForCleanupAtStageChange(
                                    par.content_trans.GetChild(i).gameObject);
                                PersistentObjectCacheManager.Instance.persistentObjectCache.RequestObjectDestructionAtStageChange(
                                    par.content_trans.GetChild(i).gameObject);
                            }
                        }
                    }
                }
                else
                {
                    var ka = UnityEngine.Object.FindObjectOfType<MT_Kaizo_EK>(includeInactive: true);
                    if (ka != null)
                    {
                        //Clean up bubbles
                        ADVRLogger.Log("Found kaizo EK!");
                        //Get rid of just bubbles
                        var bubbles = ka.bubble_parents;
                        foreach (var par in bubbles)
                        {
                            for (int i = par.transform.childCount - 1; i >= 0; i--)
                            {
                                PersistentObjectCacheManager.Instance.persistentObjectCache.RegisterObjectForCleanupAtStageChange(
                                    par.transform.GetChild(i).gameObject);
                                PersistentObjectCacheManager.Instance.persistentObjectCache.RequestObjectDestructionAtStageChange(
                                    par.transform.GetChild(i).gameObject);
                            }
                        }
                    }
                }
            }
        }

        yield break;
    }
#endif

    public void CleanDungeon(bool pWithBossRoom)
    {
        // Stops any running generation coroutine before its objects and grid are torn down.
        StopAllCoroutines(); //Should prob not happen

        PurgeObjectsFromDungeon(worldGeneratorFloor, transform, pWithBossRoom);
        // Keys are copied with ToList first, so the dictionary is not changed while it is being
        // read. Only this floor's entries are removed.
        foreach (var key in GLOBAL_TILE_GRID.Where(t => t.Value.Item3.worldGeneratorFloor == worldGeneratorFloor)
                     .Select(t => t.Key).ToList())
            GLOBAL_TILE_GRID.Remove(key);

        _tileGrid?.Clear();
    }
}
