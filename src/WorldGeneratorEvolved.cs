/*
 * Generates dungeon floors from room files. Start sizes the attached NavMeshSurface. The generator
 * keeps a local tile grid and a global one, and both fall back to a default tile at BASE_Y_OFFSET
 * for unknown cells. It also records colliders for each 4-unit grid cell. ForceSpawnRoom sets
 * state up to place one given room. InitWorldGenerationRoutine resets per-floor flags and
 * collision data, initializes any attached decorator components, disables secret rooms when hidden
 * passages are off, and chooses the seed. The feature queries read worldGenConfig, so it must be
 * assigned before they are called.
 */
using System;
using System.Collections.Generic;
using Fusion;
using TMPro;
using Unity.AI.Navigation;
using UnityEngine;
using Random = UnityEngine.Random;

public partial class WorldGeneratorEvolved : MonoBehaviour
{
    public bool TEST_MODE;
    
    public const string EMPTY = "empty";
    public const string BLOCKED = "blocked";
    public const string GROUND = "ground";

    public readonly string[] buildingTiles = new[]
    {
        "open-north.cube",
        "open-east.cube",
        "open-west.cube",
        "open-south.cube",
        "door.cube"
    };

    public const int BASE_Y_OFFSET = 50;
    public event OnDungeonGenerated DungeonGenerated;

    public GenerationDetails generationDetails;

    [Header("Configuration")] public StringToObjectMapper stringToObjectMapper;
    public RoomCreator roomCreator;
    public DUNGEON_FLOOR worldGeneratorFloor;
    public int seed;
    public int seedRotation;
    [NonSerialized] public WorldGenConfig worldGenConfig;

    [Header("World Configuration")] public GameObject enemySpawnPositionPrefab;

    public GameObject doorCube;
    public GameObject blockedObject;
    public Transform voidClearer;

    [Header("Override/Filler Tile Rules")] public OverrideRule[] overrideRules;
    public RoomCreator.RoomFile.TileInRoom fillerTileBase;
    public bool rotateFillerTile;
    public bool overrideFillerTileCeiling;

    [Header("Debugging")] public bool showGenerationGraphInfos;

    [Header("Runtime Vars")] public List<RoomCreator.RoomFile> roomFiles;

    [HideInInspector] public WallPlacer wallPlacer;

    /// <summary>
    /// Maps grid cells to the tile placed there and the room file it came from; TG reads it, so it
    /// must be assigned before any TG call.
    /// </summary>
    private Dictionary<Vector2Int, (RoomCreator.RoomFile.TileInRoom tile, RoomCreator.RoomFile room)> _tileGrid;

    private GameObject _clusterParent;
    private List<DoorWallParent> _placedDoorParents;
    private List<(RoomCreator.RoomFile.ExtraObjectsInRoom, RoomCreator.RoomFile rf)> _extraObjectsToSpawn;
    private List<(RoomCreator.RoomFile rf, Vector2Int pos)> _pendingWallSpaceRequests = new();
    public Dictionary<int, List<GameObject>> _clusterToObjectList = new Dictionary<int, List<GameObject>>();

    [NonSerialized] public NavMeshSurface navMesh;
    private bool _hasSpawnedSpecialEventThisFloor;
    private bool _hasSpawnedWeaponUnlockThisFloor;


    [NonSerialized] public bool _canGenerateWorldObjects;
    [NonSerialized] public bool _generationRoutineRunning;
    [NonSerialized] public List<SamePositionChecker> samePositionCheckerList;
    [NonSerialized] public List<string> typesOfPOIsToSpawn = new();

    [NonSerialized]
    public Dictionary<Vector2Int, HashSet<Collider>> worldCollisionDict =
        new Dictionary<Vector2Int, HashSet<Collider>>();

    public bool visualizeDoors;

    public bool visualizeRoomNames;

    public bool visualizeTileInfos;
    public bool visualizeAllTiles;
    public bool visualizeGlobalTileGrid;
    public int DEBUG_StartROTATION;

    public bool hasFinishedGeneration;
    [NonSerialized] public bool FORCE_SPAWN_MODE;
    public bool printVerboseRoomLogs;
    
    private List<GameObject> _objsToStaticBatch = new();
    private List<(Transform, int, int)> _wallsToDecorate = new();
    private List<(Transform, int, int, bool)> _groundsToVegetate = new();
    private List<(Transform, int, int)> _ceilingsToVegetate = new();
    private List<KeyValuePair<Vector2Int, (RoomCreator.RoomFile.TileInRoom t,RoomCreator.RoomFile rf)>> _subTileGrid;

    public int totalObjectsTracked;
    [NonSerialized] public Vector3 currentGenerationOffset;

    /// <summary>
    /// Every access goes through the singleton, so code that may run without a GameHandler has to
    /// check GI first, as ForceSpawnRoom does.
    /// </summary>
    public GameHandler GI => GameHandler.INSTANCE;


    private void Start()
    {
        wallPlacer = GetComponent<WallPlacer>();
        navMesh = GetComponent<NavMeshSurface>();
        voidClearer = FindAnyObjectByType<VoidClearer>().transform;
        roomCreator = FindAnyObjectByType<RoomCreator>();

        // Arena floors get a fixed size; other floors are sized by the player's system
        // configuration. In each tuple Item1 is used for both x and z and Item2 for the height.
        if (worldGeneratorFloor == DUNGEON_FLOOR.ARENA)
        {
            navMesh.size = new Vector3(NAVMESH_SIZE_ARENA.Item1, NAVMESH_SIZE_ARENA.Item2, NAVMESH_SIZE_ARENA.Item1);
        }
        else
        {
            navMesh.size = GI.playerController.networkedSystemConfiguration switch
            {
                SystemConfiguration.OCULUS_QUEST or SystemConfiguration.OCULUS_QUEST_2 => new Vector3(NAVMESH_SIZE_LOW_PERFORMANCE.Item1, NAVMESH_SIZE_LOW_PERFORMANCE.Item2, NAVMESH_SIZE_LOW_PERFORMANCE.Item1),
                _ => new Vector3(NAVMESH_SIZE_HIGH_PERFORMANCE.Item1, NAVMESH_SIZE_HIGH_PERFORMANCE.Item2, NAVMESH_SIZE_HIGH_PERFORMANCE.Item1)
            };
        }
    }

    public RoomCreator.RoomFile ForceSpawnRoom(RoomCreator.RoomFile _file, int forceSeed, int forceGroup)
    {
        // A fresh checker list is made before InitValues so the forced room does not match
        // positions left over from an earlier spawn.
        samePositionCheckerList = new List<SamePositionChecker>();

        InitValues();

        FORCE_SPAWN_MODE = true;
        // The room list is replaced by the single file, so only that room can be chosen during the
        // forced spawn.
        roomFiles = new List<RoomCreator.RoomFile> { _file };

        // GI may be absent here; the floor and this generator (whose seed the room's hashes read)
        // are only recorded when it exists.
        if (GI)
        {
            GI.currentFloor = worldGeneratorFloor;
            GI.currentWorldGenerator = this;
        }

        return ForceSpawn(forceSeed, forceGroup);
    }

    public (RoomCreator.RoomFile.TileInRoom tile, RoomCreator.RoomFile room) TG(int x, int y)
    {
        var pos = new Vector2Int(x, y);
        return TG(pos);
    }

    /// <summary>
    /// A missing cell returns a new default tile with a null room and does not add it to the grid,
    /// so callers detect empty space by checking the room for null.
    /// </summary>
    public (RoomCreator.RoomFile.TileInRoom tile, RoomCreator.RoomFile room) TG(Vector2Int _pos)
    {
        if (_tileGrid.TryGetValue(_pos, out var t))
        {
            return t;
        }

        return (new RoomCreator.RoomFile.TileInRoom { yOffset = BASE_Y_OFFSET, pos = _pos }, null);
    }
    
    /// <summary>
    /// Works like TG but reads GLOBAL_TILE_GRID and also returns the owning generator, which is
    /// null for unknown cells.
    /// </summary>
    public (RoomCreator.RoomFile.TileInRoom, RoomCreator.RoomFile, WorldGeneratorEvolved) TGGlobal(Vector2Int _pos)
    {
        if (GLOBAL_TILE_GRID.TryGetValue(_pos, out var t))
        {
            return t;
        }

        return (new RoomCreator.RoomFile.TileInRoom { yOffset = BASE_Y_OFFSET, pos = _pos }, null, null);
    }

    public static bool CanSpecialRoomsSpawn()
    {
        // Always returns false, so special rooms are disabled whatever the config says.
        return false;
    }

    public bool CanHiddenPassagesSpawn()
    {
        return worldGenConfig.canHiddenPassagesSpawn;
    }

    public bool CanPointsOfInterestSpawn()
    {
        return worldGenConfig.canPointsOfInterestSpawn;
    }

    public bool IsAnotherInterestingPointUnlocked()
    {
        return worldGenConfig.isAnotherInterestingPointUnlocked;
    }

    /// <summary>
    /// The HashSet ignores a collider that is added twice to the same cell.
    /// </summary>
    public void AddToWorldCollision(Vector2Int pPosition, Collider pCollider)
    {
        if (worldCollisionDict.ContainsKey(pPosition))
        {
            worldCollisionDict[pPosition].Add(pCollider);
        }
        else
        {
            worldCollisionDict.Add(pPosition, new HashSet<Collider> { pCollider });
        }
    }

    /// <summary>
    /// For an unknown cell this returns a new empty set that is never stored, so adding to it
    /// records nothing; use AddToWorldCollision to register colliders.
    /// </summary>
    public HashSet<Collider> GetFromWorldCollision(Vector2Int pPosition)
    {
        if (!worldCollisionDict.TryGetValue(pPosition, out var t))
        {
            return new HashSet<Collider>();
        }

        return t;
    }

    /// <summary>
    /// Cells are 4 world units wide. For example, x 9.9 gives 2.475, which rounds to 2, and z -6
    /// gives -1.5, which Mathf.RoundToInt rounds to the even value -2.
    /// </summary>
    public HashSet<Collider> GetFromWorldCollision(Vector3 pWorldPosition)
    {
        var vec2Int = new Vector2Int(Mathf.RoundToInt(pWorldPosition.x / 4f), Mathf.RoundToInt(pWorldPosition.z / 4f));
        return GetFromWorldCollision(vec2Int);
    }

    public event OnDungeonCompleted DungeonCompleted;

    private void InitWorldGenerationRoutine(int pForceSeed, Vector3 pOffset)
    {
        // Per-floor state is cleared first so that flags and collisions from a previous floor do
        // not carry into this run.
        hasFinishedGeneration = false;
        _hasSpawnedSpecialEventThisFloor = false;
        _hasSpawnedWeaponUnlockThisFloor = false;
        worldCollisionDict.Clear();
        rolledUpgradesSamePositionHashOffset.Clear();

        totalObjectsTracked = 0;
        // Setting the end-room depth to zero lets the boss room be placed straight away when this
        // debug option is on.
        if(GI.debugSettings.OnlySpawnBossRooms)  generationDetails.deepnessForEndRoom = 0;
        if (GI.debugSettings.UseDebugTextureForFloors)
            LoadDebugTextureFromFile();
        GI.InvokeModdingEvent(GI.e_onPreDungeonGenerated, this);
        GI.TryInvokePreRunStart();

        currentGenerationOffset = pOffset;

        // Each decorator component is optional and is initialized only when it is on the same
        // GameObject.
        if (TryGetComponent<Vegetater>(out var veg))
        {
            veg.Initialize();
        }

        if (TryGetComponent<WallDecorator>(out var wd))
        {
            wd.Initialize();
        }

        if (TryGetComponent<WallPlacer>(out var wp))
        {
            wp.Initialize();
        }
        
        if (TryGetComponent<CeilingDecorator>(out var ceilD))
        {
            ceilD.Initialize();
        }

        if (GI.playerLiving)
        {
            GI.playerLiving.SealedRoomStarted = false;
        }

        // The secret entries are set to zero on the shared generationDetails objects. Nothing here
        // restores them, so they stay disabled for later runs on this generator even if hidden
        // passages become allowed.
        if (!CanHiddenPassagesSpawn())
        {
            foreach (var specialRooms in generationDetails.specialRoomsForDeepnesses)
            {
                foreach (var deadEndEntry in specialRooms.deadends)
                {
                    if (deadEndEntry.name == "secret")
                    {
                        deadEndEntry.probability = 0;
                    }
                }

                foreach (var normalRoomEntry in specialRooms.rooms)
                {
                    if (normalRoomEntry.name == "secret")
                    {
                        normalRoomEntry.probability = 0;
                    }
                }
            }

            generationDetails.probabilityForCeilingSecret = 0;
        }

        // Zero means "no forced seed", so a seed of 0 cannot be requested through this parameter.
        if (pForceSeed == 0)
        {
            // The upper bound of the integer Random.Range is exclusive, so int.MaxValue itself is
            // never picked.
            seed = Random.Range(int.MinValue, int.MaxValue);
        }
        else
        {
            seed = pForceSeed;
        }
        ADVRLogger.LogEditor($"Generating world with config: {worldGenConfig.Encode()}");
    }
}
