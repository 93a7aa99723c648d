/*
 * Builds and tracks the dungeon's tile layout, which is world position divided by 4 and rounded.
 * InsertRoomIntoWorld and RemoveRoomFromWorld keep the per-generator _tileGrid, the static
 * GLOBAL_TILE_GRID shared by all generators, and _tmpSpawnedRooms in step. DoesRoomFitAtPosition,
 * GetRoomAtRealPos and GetGeneratorAtRealPos read those grids. Wall placement turns grid
 * coordinates into instantiated, named and batched objects and queues them for decoration.
 * GenerationDetails resolves mapping ids by checking the floor's own lists, then the base objects,
 * then a default. InitValues stops coroutines, destroys children and resets all of this shared
 * state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Serialization;


public partial class WorldGeneratorEvolved : MonoBehaviour
{
    
    #region Serializeable Classes

    /// <summary>
    /// Inspector data pairing a mesh with a chance between 0 and 1 and a set of replacement meshes
    /// and a prefab name.
    /// </summary>
    [Serializable]
    public class OverrideRule
    {
        public Mesh meshToOverride;
        [Range(0.0f, 1.0f)] public float probToOverride;
        public Mesh[] possibleMeshes;
        public string prefabName;
    }

    [Serializable]
    public class BuildingBlock
    {
        public string identifier;
        public GameObject gameObject;
        public BuildingBlockCategory category;
    }

    /// <summary>
    /// Picks rooms by weight using cumulative totals. For weights 3 and 1 the stored totals are 3
    /// and 4. A hash of 10 gives 10 % 4 + 1 = 3, which selects the first room, and a hash of 11
    /// gives 4, which selects the second.
    /// </summary>
    private class WeightedRandomBag
    {
        private struct Entry
        {
            /// <summary>
            /// Running total up to and including this entry, so it is the upper bound of the
            /// entry's slice.
            /// </summary>
            public int accumulatedWeight;
            public RoomCreator.RoomFile room;
        }
 
        private List<Entry> _entries = new List<Entry>();
        private int _accumulatedWeight;

        public void AddEntry(RoomCreator.RoomFile room, int weight)
        {
            // The total is added to before storing it, so each entry keeps the top of its own
            // range rather than the bottom.
            _accumulatedWeight += weight;
            _entries.Add(new Entry() { room = room, accumulatedWeight = _accumulatedWeight });
        }

        public RoomCreator.RoomFile GetRandom(int pHash)
        {
            // For a non-negative hash this is 1 to the total weight inclusive. A negative hash
            // gives a value of 0 or less, which matches the first entry. A total of zero makes the
            // modulo divide by zero.
            int lRand = pHash % _accumulatedWeight + 1;

            // Totals never decrease in insertion order, so the first entry at or above the value
            // is the pick. A zero-weight entry has the same total as the one before it, so it is
            // never chosen.
            return _entries.Where(lEntry => lEntry.accumulatedWeight >= lRand).Select(lEntry => lEntry.room).FirstOrDefault();
        }
        
        public int GetSize() => _entries.Count;
    }


    #endregion

    #region Inspector Arguments

    /// <summary>
    /// Per-floor generation settings edited in the inspector. Lookups check the floor's own mapping
    /// arrays first, then baseGeneratorObjects.
    /// </summary>
    [Serializable]
    public class GenerationDetails
    {
        [Header("General")] public string folderName;
        public Color torchLightColor;
        public Material baseMaterial;
        public Material grassMaterial;
        public Material colormapMaterial;
        public int roomClusterSize;

        [Header("Room Type Settings")] public string endRoomType = "end";
        public int deepnessForEndRoom = 19;
        [Range(0.0f, 1.0f)] public float probabilityOfRoomBecomingBranch = 0.25f;
        /// <summary>
        /// Private, so callers go through CanGenerateTransitions, which also requires single
        /// player. The attribute lets data serialized under the name generateTransitions load into
        /// this field.
        /// </summary>
        [FormerlySerializedAs("generateTransitions")] [SerializeField] private bool _generateTransitions;
        [Range(0.0f, 1.0f)] public float probabilityOfRoomHavingWallSpace = 0.5f;
        [Range(0.0f, 1.0f)] public float probabilityForMoreThanOneTransitionAtEnd = 0.5f;
        [Range(0.0f, 1.0f)] public float probabilityForCorridorSkip = 0.25f;
        [Range(0.0f, 1.0f)] public float probabilityForShop = 1;
        public int branchesPerCluster = 1;
        public int minDistBetweenWallSpaces = 3;
        [Range(0.0f, 1.0f)] public float probabilityForCeilingSecret = 0.15f;
        public float generateObjectDist = 20;
        
        [Serializable]
        public class SpecialRoomsForDeepness
        {
            public int deepnessToSpawnAt;
            public RoomEntry[] rooms;
            public RoomEntry[] deadends;
            
            [Serializable]
            public class RoomEntry
            {
                public string name;
                public float probability = 1;
            }
        }
        [Header("Special Room Settings")] public SpecialRoomsForDeepness[] specialRoomsForDeepnesses;

        [Header("Multiplayer Settings")] public float additionalMultiplayerEnemiesMultiplier;
        
        [Header("Mappings")]
        public BaseGeneratorObjects baseGeneratorObjects;
        public GameObject procWall;
        public RoomMapping roomMappingsPrefab;
        public RoomMapping wallspaceMappingsPrefab;
        /// <summary>
        /// Not serialized. InitValues fills it with a copy of the prefab's entry array via
        /// Array.Clone, which copies only the array, not the entries.
        /// </summary>
        [NonSerialized]
        public RoomMapping.RoomMappingEntry[] roomMappings;
        [NonSerialized]
        public RoomMapping.RoomMappingEntry[] wallspaceMappings;
        
        [Serializable]
        public class CeilingMapping
        {
            public string identifier;
            public GameObject gameObject;
            public bool shouldVegetate = true;
        }
        
        [Serializable]
        public class GroundMapping
        {
            public string identifier;
            public GameObject gameObject4x4;
            public bool doVegetateRaycast;
            public bool isSolid = true;
            public bool shouldVegetate = true;
        }
        
        [Serializable]
        public class DoorMapping
        {
            public string doorType;
            public GameObject[] possibleObjects;
            public bool preventsMinimapLineOfSight = true;
        }

        

        [Serializable]
        public class WallMapping
        {
            public string wallType;
            [Serializable]
            public class WallHeightDifferenceObject
            {
                public float height;
                public GameObject wallObject;
            }
            public WallHeightDifferenceObject[] wallHeights;
            public bool decorate = true;
        }
        
        
        
        /// <summary>
        /// Linear search by identifier that returns null when nothing matches. GetRoomType does the
        /// same search but throws instead.
        /// </summary>
        public RoomMapping.RoomMappingEntry GetRoomMappingEntry(string identifier)
        {
            foreach (var lEntry in roomMappings) {
                if (lEntry.identifier == identifier) {
                    return lEntry;
                }
            }
     
            return null;
        }

        /// <summary>
        /// Lookup order is the floor's wallMappings, then the base mappings. An unknown id returns
        /// the first base mapping rather than null.
        /// </summary>
        public WallMapping GetWallMapping(string id)
        {
            foreach (var lMapping in wallMappings)
            {
                if (lMapping.wallType == id)
                {
                    return lMapping;
                }
            }
            
            foreach (var lMapping in baseGeneratorObjects.wallMappings)
            {
                if (lMapping.wallType == id)
                {
                    return lMapping;
                }
            }

            return baseGeneratorObjects.wallMappings[0];
        }

        /// <summary>
        /// Enumerable.First throws InvalidOperationException when no entry has exactly this
        /// deepness.
        /// </summary>
        public SpecialRoomsForDeepness GetSpecialRoomsForDeepness(int deepness) => specialRoomsForDeepnesses.First(x => x.deepnessToSpawnAt == deepness);
        /// <summary>
        /// Transitions are generated only when the inspector flag is on and the game is single
        /// player.
        /// </summary>
        public bool CanGenerateTransitions() => _generateTransitions && GameHandler.INSTANCE.IsSinglePlayer();
        public RoomMapping.RoomMappingEntry GetRoomType(string id) => roomMappings.First(x => x.identifier == id);
        /// <summary>
        /// Uses the same three-step fallback as GetWallMapping: the floor's list, then the base
        /// list, then the first base ceiling.
        /// </summary>
        public CeilingMapping GetCeiling(string id)
        {
            foreach (var lMapping in ceilingMappings)
            {
                if (lMapping.identifier == id)
                {
                    return lMapping;
                }
            }

            foreach (var lMapping in baseGeneratorObjects.ceilingMappings)
            {
                if (lMapping.identifier == id)
                {
                    return lMapping;
                }
            }

            return baseGeneratorObjects.ceilingMappings[0];
        }
        /// <summary>
        /// Uses the same fallback as the other lookups. An unknown id yields
        /// baseGeneratorObjects.groundMappings[0].
        /// </summary>
        public GroundMapping GetGround(string id)
        {
            foreach (var lMapping in groundMappings)
            {
                if (lMapping.identifier == id)
                {
                    return lMapping;
                }
            }
            
            foreach (var lMapping in baseGeneratorObjects.groundMappings)
            {
                if (lMapping.identifier == id)
                {
                    return lMapping;
                }
            }

            return baseGeneratorObjects.groundMappings[0];
        }
        /// <summary>
        /// Uses the same fallback. Unknown door types resolve to the first base door mapping.
        /// </summary>
        public DoorMapping GetDoor(string id)
        {
            foreach (var lMapping in doorMappings)
            {
                if (lMapping.doorType == id)
                {
                    return lMapping;
                }
            }

            foreach (var lMapping in baseGeneratorObjects.doorMappings)
            {
                if (lMapping.doorType == id)
                {
                    return lMapping;
                }
            }

            return baseGeneratorObjects.doorMappings[0];
        }
        
        public WallMapping[] wallMappings;
        public CeilingMapping[] ceilingMappings;
        public GroundMapping[] groundMappings;
        public DoorMapping[] doorMappings;

        public string endRoomVariantSingleplayer = "normal";
        public string endRoomVariantMultiplayer = "multiplayer";
    }

    #endregion

    /// <summary>
    /// Each entry is a room plus its world origin (globalPos * 4, y = 0). RemoveRoomFromWorld
    /// rebuilds this exact tuple to find an entry, so the two must stay consistent.
    /// </summary>
    private List<(RoomCreator.RoomFile room, Vector3 position)> _tmpSpawnedRooms = new List<(RoomCreator.RoomFile room, Vector3 position)>();

    public static (int x, int z) NAVMESH_SIZE_LOW_PERFORMANCE = (26, 10);
    public static (int x, int z) NAVMESH_SIZE_HIGH_PERFORMANCE = (36, 12);
    public static (int x, int z) NAVMESH_SIZE_ARENA = (50, 10);

    /// <summary>
    /// Static and shared by every generator instance. It records which generator owns each cell, so
    /// lookups can cross floors. InitValues clears it only on the OVERGROWN_GATEHOUSE floor.
    /// </summary>
    public static Dictionary<Vector2Int, (RoomCreator.RoomFile.TileInRoom tile, RoomCreator.RoomFile room, WorldGeneratorEvolved gen)> GLOBAL_TILE_GRID = new Dictionary<Vector2Int, (RoomCreator.RoomFile.TileInRoom tile, RoomCreator.RoomFile room, WorldGeneratorEvolved gen)>();
    
    public Dictionary<Vector3, int> rolledUpgradesSamePositionHashOffset = new Dictionary<Vector3, int>();

    /// <summary>
    /// World to grid is a divide by 4 and round. For example, x 9.9 gives 2 and z -2.1 gives -1.
    /// With includeEmpty false, cells that IsEmptyOrBlocked reports are treated as no room.
    /// </summary>
    public RoomCreator.RoomFile GetRoomAtRealPos(Vector3 pos, bool includeEmpty = true)
    {
        if (_tileGrid == null) {
            return null;
        }

        // Mathf.RoundToInt rounds halves to even, so a coordinate exactly between two tiles, such
        // as x = 2 giving 0.5, goes to the even index.
        Vector2Int checkedPosition = new Vector2Int(Mathf.RoundToInt(pos.x / 4), Mathf.RoundToInt(pos.z / 4));

        if (_tileGrid.ContainsKey(checkedPosition)) {
            if (includeEmpty) {
                return _tileGrid[checkedPosition].room;
            }
            else if (!IsEmptyOrBlocked(_tileGrid[checkedPosition].tile)) {
                return _tileGrid[checkedPosition].room;
            }
        }

        return null;
    }

    /// <summary>
    /// x and y are grid coordinates, scaled by 4 here, while height is used directly as world y.
    /// The method returns null when there is no prefab, no cluster parent, or the queued
    /// instantiate gives nothing.
    /// </summary>
    private GameObject PlaceWall(float x, float y, float yRot, GameObject wallToPlace, string[] flags, float height, Vector2 procDimensions, bool registerNetwork = false)
    {
        if (wallToPlace == null || _clusterParent == null) {
            return null;
        }
        
        Vector3 pos = new Vector3(x * 4, height, y * 4);

        Quaternion rot = Quaternion.Euler(0, yRot, 0);
        NetworkRunner.OnBeforeSpawned lOnBeforeSpawned = DestroyOnHostMigration.OnBeforeSpawned(wallToPlace, registerNetwork);
        GameObject go = GI.QueueInstantiate(wallToPlace, pos, rot, _clusterParent.transform, lOnBeforeSpawned, registerNetwork);

        if (go == null)
        {
            return null;
        }
        
        var wallGenerator = go.GetComponent<ProceduralWallGenerator>();

        if (wallGenerator != null)
        {
            // The procedural generator takes whole-number dimensions, so the float size from the
            // caller is rounded.
            wallGenerator.desiredDimensions.x = Mathf.RoundToInt(procDimensions.x);
            wallGenerator.desiredDimensions.y = Mathf.RoundToInt(procDimensions.y);
        }
        
        // Casts 1.5 units down from one unit forward of and one unit above the wall, against the
        // Ground layer only. A wall with no ground under that point gets a name marker.
        if (!Physics.Raycast(go.transform.position + go.transform.forward + Vector3.up, Vector3.down, 1.5f, LayerMask.GetMask("Ground")))
        {
            go.name += "NoBottomMarker";
        }

        if (flags != null)
        {
            // Flags are appended after any marker, so flags { "a", "b" } produce a name ending in
            // "#a#b".
            go.name += "#" + string.Join("#", flags);
        }

        TryQueueForStaticBatching(go);
        
        return go;
    }
    
    /// <summary>
    /// Registers a generated object with its cluster, the list the ceiling decorator adds to as
    /// well, and counts it for the save routine that waits until the count stops changing.
    /// </summary>
    public void AddClusterParentTo(GameObject pObject, int pClusterId)
    {
        if (!pObject) return;

        if (!_clusterToObjectList.TryGetValue(pClusterId, out var lObjects))
        {
            lObjects = new List<GameObject>();
            _clusterToObjectList.Add(pClusterId, lObjects);
        }

        lObjects.Add(pObject);
        totalObjectsTracked++;
    }

    /// <summary>
    /// Keeps the enemy navmesh around the local player: once a second, while no object pass runs,
    /// the surface's box (sized in Start) is moved to the player and rebuilt. Runs until InitValues.
    /// </summary>
    private IEnumerator UpdateNavmesh()
    {
        while (true)
        {
            // Checked on every loop, so rebuilding pauses whenever _canGenerateWorldObjects is
            // false.
            yield return new WaitUntil(() => _canGenerateWorldObjects);

            if (GI.playerController)
            {
                // The surface center is local to this transform, so the player's world position is
                // converted first. Without a player, the previous center is reused.
                navMesh.center = transform.InverseTransformPoint(GI.playerController.transform.position);
            }

            yield return navMesh.BuildNavMeshAsync();
            yield return new WaitForSeconds(1f);
        }
    }

    public void InitValues()
    {
        // Counts destroyed children so the loop below ends after 100000 iterations even if
        // childCount does not shrink.
        int lCount = 0;
        
        // Stops UpdateNavmesh and any other running passes before their state is replaced below.
        StopAllCoroutines();

        while (transform.childCount > 0)
        {
            lCount++;
            if (lCount > 100000) {
                ADVRLogger.Log("COULD NOT RESET VALUES CORRECTLY BECAUSE I DONT KNOW...");
                break;
            }

            // DestroyImmediate removes the child at once, so index 0 is a new child on each pass.
            DestroyImmediate(transform.GetChild(0).gameObject);
        }

        // Fresh copies each reset, so replacing elements of these arrays does not change the
        // prefab's arrays.
        generationDetails.roomMappings = (RoomMapping.RoomMappingEntry[])generationDetails.roomMappingsPrefab.roomMappingEntries.Clone();
        generationDetails.wallspaceMappings = (RoomMapping.RoomMappingEntry[])generationDetails.wallspaceMappingsPrefab.roomMappingEntries.Clone();

        // Other floors keep their entries in the shared global grid. Only this floor wipes it.
        if (worldGeneratorFloor == DUNGEON_FLOOR.OVERGROWN_GATEHOUSE)
        {
            GLOBAL_TILE_GRID.Clear();
        }

        // Drops the built navmesh so nothing from the previous layout stays walkable.
        NavMeshSurface navMeshSurface = GetComponent<NavMeshSurface>();
        navMeshSurface.RemoveData();
        navMeshSurface.navMeshData = null;

        _tmpSpawnedRooms.Clear();
        // Cleared so the next generation creates a new generator.
        _rng = null;
        totalObjectsTracked = 0;
        _clusterToObjectList = new Dictionary<int, List<GameObject>>();
        _placedDoorParents = new List<DoorWallParent>();
        _tileGrid = new Dictionary<Vector2Int, (RoomCreator.RoomFile.TileInRoom tile, RoomCreator.RoomFile room)>();
        _extraObjectsToSpawn = new List<(RoomCreator.RoomFile.ExtraObjectsInRoom extraObjects, RoomCreator.RoomFile room)>();
        _pendingWallSpaceRequests.Clear();

        _wallsToDecorate.Clear();
        worldCollisionDict.Clear();
        rolledUpgradesSamePositionHashOffset.Clear();
    }

    /// <summary>
    /// Does nothing unless the room is listed at its current globalPos. Changing globalPos after
    /// insertion makes removal miss.
    /// </summary>
    private void RemoveRoomFromWorld(RoomCreator.RoomFile lRoom)
    {
        if (_tmpSpawnedRooms.Remove((lRoom, new Vector3(lRoom.globalPos.x * 4, 0, lRoom.globalPos.y * 4))))
        {
            // Detaches the room from its parent's successor list. The null checks cover root rooms
            // and parents without successors.
            lRoom.predecessor?.successors?.Remove(lRoom);
                        
            foreach (var tileInRoom in lRoom.baseTiles) {
                Vector2Int pos = new Vector2Int(lRoom.globalPos.x + tileInRoom.pos.x, lRoom.globalPos.y + tileInRoom.pos.y);
                    
                // Neighbouring filler tiles are removed by their own pos value, which is used
                // directly as a grid key in both grids.
                foreach (var fillerTile in GetNeighboringTiles(pos).Where(x => x.tileInRoom.isFillerTile)) {
                    if (_tileGrid.ContainsKey(fillerTile.tileInRoom.pos)) {
                        _tileGrid.Remove(fillerTile.tileInRoom.pos);
                        GLOBAL_TILE_GRID.Remove(fillerTile.tileInRoom.pos);
                    }
                }
                
                // Empty tiles were never inserted, so the ContainsKey check skips them.
                if (_tileGrid.ContainsKey(pos)) {
                    _tileGrid.Remove(pos);
                    GLOBAL_TILE_GRID.Remove(pos);
                }
            }

            ADVRLogger.Log("Successfully removed room!");
        }
    }
    /// <summary>
    /// px and py are grid coordinates. Cells already taken are overwritten, so the last room
    /// inserted owns a shared cell in both grids.
    /// </summary>
    private void InsertRoomIntoWorld(RoomCreator.RoomFile _room, int px, int py, float addHeight = 0, int deepness = 0)
    {
        // Avoids listing the same room twice at the same origin when it is inserted again.
        if (!_tmpSpawnedRooms.Contains((_room, new Vector3(px * 4, 0, py * 4)))) {
            _tmpSpawnedRooms.Add((_room, new Vector3(px * 4, 0, py * 4)));    
        }
        
        _room.globalPos = new Vector2Int(px, py);
        _room.deepness = deepness;
        
        // Arena floors skip the extra enemy spawns that every other floor adds per inserted room.
        if (worldGeneratorFloor != DUNGEON_FLOOR.ARENA) {
            _room.AddAdditionalEnemySpawns(this);
        }

        foreach (var tileInRoom in _room.baseTiles)
        {
            // EMPTY tiles take no grid cell, which is why DoesRoomFitAtPosition lets other rooms
            // overlap them.
            if (tileInRoom.tileId == EMPTY) {
                continue;
            }

            var lCoordinate = new Vector2Int(px + tileInRoom.pos.x, py + tileInRoom.pos.y);
            _tileGrid[lCoordinate] = (tileInRoom, _room);
            GLOBAL_TILE_GRID[lCoordinate] = (tileInRoom, _room, this);
            
            // The tuple is a copy, but its tile is a reference (it is compared to null elsewhere),
            // so these writes reach the same tile object held by the room and both grids.
            var tilePosRef = _tileGrid[lCoordinate];
            // Added, not assigned. Inserting the same room twice raises its tiles by addHeight
            // twice.
            tilePosRef.tile.yOffset += addHeight;
            tilePosRef.tile.deepness = deepness;
            tilePosRef.tile.correspondingRoom = _room;
            tilePosRef.tile.globalPos = lCoordinate;
            
            if (FORCE_SPAWN_MODE) {
                tilePosRef.tile.generationStep = -1;
            }
        }
    }

    /// <summary>
    /// Returns the generator that owns the tile under a world position, or the current floor's
    /// generator when none is found.
    /// </summary>
    public static WorldGeneratorEvolved GetGeneratorAtRealPos(Vector3 position)
    {
        if (GLOBAL_TILE_GRID == null) {
            return null;
        }

        // Also tests points half a tile (2 units) away in each direction, so positions near a tile
        // edge or a gap still resolve. The first hit in this order wins.
        Vector3[] offsets = {
            Vector3.zero,
            Vector3.forward * 2.0f,
            -Vector3.forward * 2.0f,
            Vector3.right * 2.0f,
            -Vector3.right * 2.0f
        };

        foreach (var lOffset in offsets)
        {
            Vector2Int lDungeonPos = new Vector2Int(Mathf.RoundToInt((position.x + lOffset.x) / 4.0f), Mathf.RoundToInt((position.z + lOffset.z) / 4.0f));
            if (GLOBAL_TILE_GRID.TryGetValue(lDungeonPos, out var pTile)) {
                return pTile.gen;
            }
        }

        DUNGEON_FLOOR currentFloor = GameHandler.INSTANCE.currentFloor;
        return GameHandler.INSTANCE.currentWorldGenerator;
    }


    // if ignoreRoom is not null and at the position that ignoreRoom would be the room cannot be placed there,
    // the room is still considered to fit - useful for changing room variants
    private bool DoesRoomFitAtPosition(RoomCreator.RoomFile _room, int px, int py, int padding = 0, RoomCreator.RoomFile _ignoreRoom = null)
    {
        var lRoomSize = _room.GetRoomDims();

        // are we checking if the grid positions are taken?
        for (int x = -padding; x < lRoomSize.x + padding; x++)
        {
            for (int y = -padding; y < lRoomSize.y + padding; y++)
            {
                // Skips the padded cells where both x and y are below the box.
                if (x < 0 && y < 0) {
                    continue;
                }

                // Skips padded cells where both x and y lie past the box.
                if (x > lRoomSize.x && y > lRoomSize.y) {
                    continue;
                }

                Vector2Int lPosition = new Vector2Int(px + x, py + y);
                var lToCheckAgainstTile = TG(lPosition).tile;

                if (lToCheckAgainstTile == null) {
                    continue;
                }

                // Cells held by the ignored room count as free, so a room can be checked against
                // its own current footprint.
                if (_ignoreRoom != null && RoomAt(px + x, py + y) == _ignoreRoom) {
                    continue;
                }
                
                // Any occupied cell rejects the placement, and the method returns at the first
                // conflict.
                if (lToCheckAgainstTile.tileId != EMPTY) {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Leaves challenge-ghost music and this floor's boss track playing, and plays nothing in the
    /// home base. Otherwise it cross-fades to the current floor's music.
    /// </summary>
    private void PlayDungeonMusic()
    {
        AudioManager lAm = AudioManager.INSTANCE;

        // First throws if dungeonMusicInfos has no entry for this floor.
        if (lAm.musicSource.clip == lAm.challengeGhostMusic || lAm.musicSource.clip == lAm.dungeonMusicInfos.First(x => x.dFloor == worldGeneratorFloor).boss) {
            return;
        }
        
        if (GameHandler.INSTANCE.currentFloor == DUNGEON_FLOOR.HOME_BASE) {
            return;
        }

        AudioManager.INSTANCE.CrossFadeMusicToInstant(AudioManager.INSTANCE.GetCurrentFloorMusic(), true);
    }

    /// <summary>
    /// Loads this floor's room files plus its points of interest, then counts how many files exist
    /// per mapping variation. roomMappings must already be filled, as InitValues does.
    /// </summary>
    public void ReadRoomsFromDisk()
    {
        string lFolderName = generationDetails.folderName;
        // get room files for assigned dungeon floor
        roomFiles = roomCreator.ReadAllRoomFilesFromDisk(lFolderName).ToList();

        GI.poiInterpreter.poisOnDisk.Where(x => x.correspondingFloor == worldGeneratorFloor).ToList().ForEach(poi => roomFiles.Add(poi.roomFile));

        foreach(var kvp in generationDetails.roomMappings)
        {
            foreach(var variation in kvp.variations)
            {
                // Counters are zeroed first so that reading again does not add to old totals.
                variation.amountInGenerator = 0;
            }
        }

        foreach(var lRoomFile in roomFiles)
        {
            // Wall spaces are skipped because they are counted against no room mapping here.
            if (lRoomFile.type == "wall_space") { continue; }
            try
            {
                // A type or variant with no mapping makes First throw. The empty catch skips that
                // file.
                generationDetails.roomMappings.First(x => x.identifier == lRoomFile.type).variations.First(x => x.id == lRoomFile.variant).amountInGenerator++;
            } catch (Exception)
            {

            }

        }
    }

    /// <summary>
    /// Starts one RefreshDoor coroutine per placed door, waiting a frame between starts to spread
    /// the work. Null entries cost no frame, and Count is reread, so doors added meanwhile are
    /// included.
    /// </summary>
    private IEnumerator RefreshPlacedDoors()
    {
        for (int i = 0; i < _placedDoorParents.Count; i++)
        {
            DoorWallParent lDoorParent = _placedDoorParents[i];
            if (lDoorParent != null)
            {
                StartCoroutine(RefreshDoor(lDoorParent));
                yield return null;
            }
        }
    }

    /// <summary>
    /// Finds the generator for the given floor. With pWithBossRoom it cleans the whole dungeon, and
    /// otherwise it purges objects under that generator. Any exception in the block, including no
    /// generator for the floor, is only logged.
    /// </summary>
    private void DisableGeneratorOfFloor(DUNGEON_FLOOR floor, bool pWithBossRoom)
    {
        try
        {
            WorldGeneratorEvolved lGenerator = GI.worldGeneratorList.First(x => x.worldGeneratorFloor == floor);

            if (pWithBossRoom)
            {
                lGenerator.CleanDungeon(true);
            }
            else
            {
                PurgeObjectsFromDungeon(floor, lGenerator.transform, pWithBossRoom);
            }
        }
        catch
        {
            ADVRLogger.Log("Could not disable previous generator, because it does not exist");
        }
    }

    private void DespawnFloor(DUNGEON_FLOOR floor, bool pWithBossRoom) => DisableGeneratorOfFloor(floor, pWithBossRoom);

    /// <summary>
    /// Tile ids are matched by substring. A tile matches when it contains any checkAgainst entry,
    /// contains no ignore entry, and is not a door.
    /// </summary>
    private bool IsMatchingWallTile(int cx, int cy, ref WallPlacementContext ctx)
    {
        var lTile = TG(cx, cy).Item1;
        return ctx.checkAgainst.Any(lTile.tileId.Contains) && !ctx.ignore.Any(lTile.tileId.Contains) && !lTile.isDoor;
    }

    /// <summary>
    /// Places one wall edge when shouldPlace is true. p1 and p2 say which ends extend, which sets
    /// both the procedural width and an offset toward the extended side.
    /// </summary>
    private void PlaceWallSegment(bool shouldPlace, float xOff, float yOff, float rot, bool p1, bool p2, bool isVert, ref WallPlacementContext ctx)
    {
        if (!shouldPlace)
        {
            return;
        }

        // Width grows by 64 per extended end, scaled by expandWalls. With expandWalls 1, one end
        // gives 128 and both ends give 192.
        float lExpansion = p1 && p2 ? 128f : (p1 || p2 ? 64f : 0f);
        // Written into the shared context, so the width from this call stays in ctx.procDims for
        // the next segment.
        ctx.procDims.x = 64f + ctx.expandWalls * lExpansion;

        float lShift = 0f;
        // A single extended end shifts the wall half of expandWalls toward that end. For example,
        // with expandWalls 1, p1 only and a horizontal wall, the shift is +0.5 grid, or 2 world
        // units. Vertical walls take the opposite sign along y.
        if (p1 && !p2)
        {
            lShift = ctx.expandWalls * (isVert ? -0.5f : 0.5f);
        }
        else if (p2 && !p1)
        {
            lShift = ctx.expandWalls * (isVert ? 0.5f : -0.5f);
        }

        float lX = ctx.x + xOff + (isVert ? 0f : lShift);
        float lY = ctx.y + yOff + (isVert ? lShift : 0f);

        GameObject lWall = PlaceWall(lX, lY, rot, ctx.wallToSpawn, ctx.flags, ctx.groundOffset, ctx.procDims, false);

        if (lWall)
        {
            // Walls on tiles whose rule is "nextdungeon" are not queued for decoration. The others
            // are recorded with their cluster and subgroup.
            if (ctx.decorate && ctx.tg.Item1.customRule != "nextdungeon")
            {
                _wallsToDecorate.Add((lWall.transform, ctx.tg.Item2.clusterID, ctx.tg.Item1.belongsToSubgroup));
            }

            ctx.placedWalls.Add(lWall);
        }
    }
}
