/*
 * Builds a sprite minimap of the current dungeon floor under this transform and keeps it updated
 * while play goes on. After CreateMinimap runs, Update moves one icon per player every frame.
 * Every updateInterval, MapCreationStep reveals floor cells in a 7x7 square around each player
 * that pass a grid line-of-sight test, adding one sprite per cell whose shape and rotation follow
 * its open neighbours. Tiles, point-of-interest icons and player markers share one grid: world x
 * and z divided by 4, taken relative to the first cell placed on the floor and multiplied by
 * _scaleOfTile. Icons wait in a queue until their cell has a tile, RevealCurrentFloorMap adds
 * every remaining cell faded, and OnGUI can draw a debug copy in screen space.
 */
#define ADVR_LOGGING_ERROR

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Fusion;
using static RoomCreator.RoomFile;

public partial class Minimap : MonoBehaviour
{
    /// <summary>
    /// Kinds of point-of-interest icon; each value except NONE maps to one sprite field in
    /// CreateObjectToShowOnMap, and NONE makes AddObjectToShowOnMap ignore the object.
    /// </summary>
    public enum MinimapIconType
    {
        NONE,
        LOCK,
        GOLDEN_CHEST,
        NORMAL_CHEST,
        CHALLENGE_CHEST,
        SACRIFICE_STATUE,
        RELIC
    }

    /// <summary>
    /// Local units per grid cell. One cell spans 4 world units on x and z, so moving 4 world units
    /// shifts a marker by 0.02 before the map's own scale is applied.
    /// </summary>
    private const float _scaleOfTile       = 0.02f;
    /// <summary>
    /// Alpha given by RevealCurrentFloorMapRoutine to cells no player has seen yet; MapCreationStep
    /// raises it to 1 once a player sees the cell.
    /// </summary>
    private const float _fogOfWarAlpha     = 0.35f;
    /// <summary>
    /// Offsets from -3 to +3 on both axes are checked around each player's cell, a 7x7 square, and
    /// each cell must still pass HasLineOfSight.
    /// </summary>
    private const int   _sightRadius       = 3;

    public WristInfo quickInventory;
    public GameObject minimapTile;
    /// <summary>
    /// One icon per player slot, indexed like GetAllPlayers. playerLabelTransforms must have at
    /// least as many entries, because both arrays are read with the same index.
    /// </summary>
    public Transform[] playerPositions;
    public Transform[] playerLabelTransforms;
    /// <summary>
    /// Time between reveal steps, accumulated from GameHandler.DELTA_TIME. The timer must exceed
    /// this value, so with 0.6 a step runs on the first frame after 0.6 has built up.
    /// </summary>
    public float updateInterval = 0.6f;
    /// <summary>
    /// Offset of each nickname label from its player icon; it is multiplied by 0.005 before being
    /// added to the icon's local position.
    /// </summary>
    public Vector3 playerLabelPadding;

    #region Mesh Settings

    [Header("Mesh Settings")]
    public Sprite tileNowall;
    public Sprite tile1Wall;
    public Sprite tileCorner;
    public Sprite tileDeadend;
    public Sprite tileCorridor4;
    public Sprite tileCorridor2;
    public Sprite iconLock;
    public Sprite iconGoldenChest;
    public Sprite iconNormalChest;
    public Sprite iconSacrificeStatue;
    public Sprite iconRelic;
    public Sprite iconChallengeChest;
    public Sprite iconHiddenPOI;
    /// <summary>
    /// Gate for Update. CreateMinimap sets it and ResetState clears it, so nothing moves or reveals
    /// until a map has been created.
    /// </summary>
    public bool shouldUpdateMap = false;
    private Coroutine _creationRoutine;
    /// <summary>
    /// Handle of the running full-floor reveal. It lets RevealCurrentFloorMap start only one at a
    /// time and lets ResetState stop it.
    /// </summary>
    private Coroutine _revealMapRoutine;
    /// <summary>
    /// Grid cell (x, 0, z) of the first tile placed on the current floor, used as the origin for
    /// every marker. Vector3.one means unset; a real value always has y = 0, so it can never equal
    /// that marker.
    /// </summary>
    private Vector3 _offsetPosOfPreviousFloor;
    #endregion

    #region Private Fields

    /// <summary>
    /// World generator captured by InitMapCreation. MapCreationStep reads tiles, rooms and blocking
    /// from it, so CreateMinimap must run before updates begin.
    /// </summary>
    private WorldGeneratorEvolved                                _cwg;
    /// <summary>
    /// One sprite per placed grid cell, keyed by cell. Its keys also give the bounds used to scale
    /// and centre the map and to lay out the debug view.
    /// </summary>
    private readonly Dictionary<Vector2Int, SpriteRenderer>      _minimapRepresentation  = new Dictionary<Vector2Int, SpriteRenderer>();
    /// <summary>
    /// Cells a player has actually seen. These stay at full alpha, while cells added only by the
    /// full-floor reveal are faded.
    /// </summary>
    private readonly HashSet<Vector2Int>                         _tilesRevealed          = new HashSet<Vector2Int>();
    /// <summary>
    /// Icons requested for cells that have no tile yet; AddTileToMinimap creates them and drops
    /// them from this list once their cell appears.
    /// </summary>
    private readonly List<(GameObject, MinimapIconType)>         _tmpObjectQueueToAdd    = new List<(GameObject, MinimapIconType)>();
    private float                                                _updateIntervalTimer    = 0;
    #endregion

    /// <summary>
    /// List with all object that need to be shown on this minimap
    /// </summary>
    [NonSerialized]
    public Dictionary<GameObject, GameObject> objectsToShowOnMap = new Dictionary<GameObject, GameObject>();

    /// <summary>
    /// These subscriptions are undone in OnDisable, which also clears the whole map, so a
    /// re-enabled minimap stays empty until CreateMinimap runs again.
    /// </summary>
    private void OnEnable()
    {
        GameHandler.INSTANCE.PlayerJoined += NetworkHandler_PlayerJoined;
        GameHandler.INSTANCE.PlayerLeft += NetworkHandler_PlayerLeft;
        GameHandler.INSTANCE.RunStarted += Instance_RunStarted;
        UpdateAmountPlayersOnMinimap();
    }

    private void Update()
    {
        if (!shouldUpdateMap)
            return;

        UpdatePlayerIcons();
        UpdateMapTiles();
    }

    /// <summary>
    /// Adds frame time and runs one reveal step once the total passes updateInterval. The timer
    /// then restarts from zero instead of carrying over the remainder.
    /// </summary>
    private void UpdateMapTiles()
    {
        _updateIntervalTimer += GameHandler.DELTA_TIME;
        if (_updateIntervalTimer <= updateInterval)
            return;

        _updateIntervalTimer = 0;
        MapCreationStep();
    }

    /// <summary>
    /// Runs every frame while the map is active and returns early until both a local player and a
    /// world generator exist. Each slot with a real, spawned player gets its position, rotation and
    /// scale refreshed.
    /// </summary>
    private void UpdatePlayerIcons()
    {
        var generator = GameHandler.INSTANCE.currentWorldGenerator;
        if (GameHandler.INSTANCE.playerLiving == null || !generator)
            return;
        
        var allPlayers = GameHandler.INSTANCE.GetAllPlayers();
        for (int i = 0; i < playerPositions.Length; i++)
        {
            // Slots beyond the player count are hidden, and on the home base every slot is hidden.
            playerPositions[i].gameObject.SetActive(i < allPlayers.Count && GameHandler.INSTANCE.currentFloor != DUNGEON_FLOOR.HOME_BASE);
            if (allPlayers.Count <= i)
                continue;

            var player = allPlayers[i];
            if (player == null || player.spawnedPlayer == null || !player.spawnedPlayerId.IsRealPlayer)
                continue;

            var target = playerPositions[i];
            // The formula equals (worldX / 4 - origin.x) * 0.02, the same mapping the tiles use.
            // With world x 40 and origin x 5, (40 - 20) * 0.02 * 0.25 = 0.1, which matches the
            // tile of cell 10 at (10 - 5) * 0.02.
            float newPositionX = (player.spawnedPlayer.transform.position.x - (_offsetPosOfPreviousFloor.x * 4)) * _scaleOfTile * 0.25f;
            float newPositionY = (player.spawnedPlayer.transform.position.z - (_offsetPosOfPreviousFloor.z * 4)) * _scaleOfTile * 0.25f;
            Vector3 newPosition = new Vector3(newPositionX, newPositionY, -0.001f);
            // The local player's icon is drawn at 0.0175 and every other player's icon at 0.01.
            Vector3 newScale = player.spawnedPlayerId ==  GameHandler.INSTANCE.playerLiving.LocalPlayerRef ? (Vector3.one * 0.0175f) : (Vector3.one * 0.01f);

            target.transform.localPosition = newPosition;
            target.transform.localEulerAngles = new Vector3(0, 0, -player.playerHead.transform.eulerAngles.y);
            target.transform.localScale = newScale;

            var paddingScale = playerLabelPadding * 0.005f;
            // The label takes the icon's position plus the scaled padding and the icon's scale.
            // The local player's label is skipped inside the call.
            UpdatePlayerNicknameLabel(i, player, newPosition + paddingScale, newScale);
        }
    }

    private void OnDisable()
    {
        GameHandler.INSTANCE.PlayerJoined -= NetworkHandler_PlayerJoined;
        GameHandler.INSTANCE.PlayerLeft -= NetworkHandler_PlayerLeft;
        GameHandler.INSTANCE.RunStarted -= Instance_RunStarted;
        ResetState();
    }

    private void ClearMapRevealRoutine()
    {
        if (_revealMapRoutine != null)
            StopCoroutine(_revealMapRoutine);
        
        _revealMapRoutine = null;
    }

    /// <summary>
    /// Destroys every tile and icon object the map owns and empties its bookkeeping, so the next
    /// map starts with a fresh origin and no faded or revealed cells. It runs both from OnDisable
    /// and before each new map is built.
    /// </summary>
    private void ResetState()
    {
        // Restores the unset marker so the first tile of the next map becomes its origin.
        _offsetPosOfPreviousFloor = Vector3.one;
        foreach (var tile in _minimapRepresentation.Values)
            Destroy(tile.gameObject);

        _minimapRepresentation.Clear();
        shouldUpdateMap = false;
        _updateIntervalTimer = 0;
        
        foreach (var pair in objectsToShowOnMap)
            Destroy(pair.Value);
        
        objectsToShowOnMap.Clear();
        _tmpObjectQueueToAdd.Clear();
        _tilesRevealed.Clear();
        ClearMapRevealRoutine();
    }

    private void Instance_RunStarted()
    {
        UpdateAmountPlayersOnMinimap();
    }

    /// <summary>
    /// Only other players' labels follow their icons. The local player's label is left alone, and
    /// UpdateAmountPlayersOnMinimap keeps it hidden.
    /// </summary>
    private void UpdatePlayerNicknameLabel(int index, NetworkHandler.SpawnedPlayerInfo playerInfo, Vector3 newPosition, Vector3 newScale)
    {
        if (playerInfo.spawnedPlayerId == GameHandler.INSTANCE.playerLiving.LocalPlayerRef)
            return;

        var target = playerLabelTransforms[index];
        target.localPosition = newPosition;
        target.localScale = newScale;
    }

    /// <summary>
    /// Registers an object to be drawn as an icon. Nothing is shown while the "carto_graphix"
    /// progress exists and is not bought by every player; if that progress is not found, icons are
    /// allowed. If the object's cell already has a tile the icon is created now, otherwise it waits
    /// in the queue.
    /// </summary>
    public void AddObjectToShowOnMap(GameObject g, MinimapIconType type)
    {
        var cartoGraphix = GameHandler.INSTANCE.progressHandler.GetProgressById("carto_graphix");
        if (cartoGraphix != null && !cartoGraphix.IsBoughtByAllPlayers())
            return;

        if (type == MinimapIconType.NONE)
            return;

        // The cell is world x and z divided by 4 and rounded. For example, world (9.9, z 2.1)
        // gives (2.475, 0.525), which rounds to cell (2, 1).
        Vector2Int gridPos = Vector2Int.RoundToInt(new Vector2(g.transform.position.x, g.transform.position.z) / 4);
        if (_minimapRepresentation.ContainsKey(gridPos))
        {
            CreateObjectToShowOnMap(g, type);
            return;
        }
        
        // The queue does not check for repeats. A repeated request still gives only one icon,
        // because CreateObjectToShowOnMap skips objects already in objectsToShowOnMap.
        _tmpObjectQueueToAdd.Add((g, type));
    }

    /// <summary>
    /// Creates one icon per object. It uses the unrounded world position divided by 4, relative to
    /// the origin, so the icon sits where the object is inside its cell. Sorting order 1 draws it
    /// over renderers with a lower order, and a type with no case keeps the prefab's sprite.
    /// </summary>
    private void CreateObjectToShowOnMap(GameObject gObj, MinimapIconType type)
    {
        if (objectsToShowOnMap.ContainsKey(gObj))
            return;

        // The icon is parented to the map so it moves and scales with it; the local position set
        // next replaces whatever position Instantiate kept.
        GameObject _minimapTile = Instantiate(minimapTile, transform, true);
        _minimapTile.transform.localPosition = new Vector3(
            (-_offsetPosOfPreviousFloor.x + (gObj.transform.position.x / 4)) * _scaleOfTile,
            (-_offsetPosOfPreviousFloor.z + (gObj.transform.position.z / 4)) * _scaleOfTile,
            0f);
        
        
        _minimapTile.transform.localScale = new Vector3(_scaleOfTile, _scaleOfTile, _scaleOfTile) * 1.0f;
        _minimapTile.transform.localRotation = Quaternion.identity;
        SpriteRenderer spriteRenderer = _minimapTile.GetComponent<SpriteRenderer>();
        spriteRenderer.sortingOrder = 1;
        switch (type)
        {
            case MinimapIconType.LOCK:
                spriteRenderer.sprite = iconLock;
                break;
            case MinimapIconType.GOLDEN_CHEST:
                spriteRenderer.sprite = iconGoldenChest;
                break;
            case MinimapIconType.NORMAL_CHEST:
                spriteRenderer.sprite = iconNormalChest;
                break;
            case MinimapIconType.CHALLENGE_CHEST:
                spriteRenderer.sprite = iconChallengeChest;
                break;
            case MinimapIconType.SACRIFICE_STATUE:
                spriteRenderer.sprite = iconSacrificeStatue;
                break;
            case MinimapIconType.RELIC:
                spriteRenderer.sprite = iconRelic;
                break;
            default:
                break;
        } 

        objectsToShowOnMap.Add(gObj, _minimapTile);
    }

    /// <summary>
    /// Removes the object from the waiting queue as well as destroying its icon, so a removed
    /// object cannot appear later when its cell is revealed.
    /// </summary>
    public void RemoveObjectToShowOnMap(GameObject g)
    {
        if (_tmpObjectQueueToAdd.Any(x => x.Item1 == g))
            _tmpObjectQueueToAdd.RemoveAll(x => x.Item1 == g);

        if (!objectsToShowOnMap.TryGetValue(g, out var mTile))
            return;
        
        Destroy(mTile);
        objectsToShowOnMap.Remove(g);
    }

    private void NetworkHandler_PlayerLeft(PlayerRef pPlayerRef)
    {
        UpdateAmountPlayersOnMinimap();
    }

    private void NetworkHandler_PlayerJoined(PlayerRef pPlayerRef)
    {
        UpdateAmountPlayersOnMinimap();
    }

    /// <summary>
    /// Turns on one icon slot per player and a name label only for other real, spawned players,
    /// writing their display names; on the home base it hides every slot. It runs on enable, run
    /// start, join and leave.
    /// </summary>
    private void UpdateAmountPlayersOnMinimap()
    {
        if (GameHandler.INSTANCE.currentFloor == DUNGEON_FLOOR.HOME_BASE)
        {
            for (var i = 0; i < playerPositions.Length; i++)
            {
                playerPositions[i].gameObject.SetActive(false);
                playerLabelTransforms[i].gameObject.SetActive(false);
            }

            return;
        }

        var players = GameHandler.INSTANCE.GetAllPlayers();
        for (var i = 0; i < playerPositions.Length; i++)
        {
            var iconTransform = playerPositions[i];
            var labelTransform = playerLabelTransforms[i];
            var isSpawnedInAvailablePlayer = i < players.Count;
            iconTransform.gameObject.SetActive(isSpawnedInAvailablePlayer);

            if(players.Count <= i)
            {
                labelTransform.gameObject.SetActive(false);
                continue;
            }

            var player = players[i];
            if (player == null || player.spawnedPlayer == null || !player.spawnedPlayerId.IsRealPlayer || player.spawnedPlayerId == GameHandler.INSTANCE.playerLiving.LocalPlayerRef)
            {
                labelTransform.gameObject.SetActive(false);
                continue;
            }

            labelTransform.gameObject.SetActive(true);
            labelTransform.GetComponent<TMPro.TextMeshPro>().text = player.playerController.GetPlayerDisplayName();
        }
    }
    
    /// <summary>
    /// ContextMenu lets this be run from the component's inspector menu. It clears any previous
    /// map, captures the generator and enables updates; tiles then appear on the following reveal
    /// steps.
    /// </summary>
    [ContextMenu("GenerateMinimap")]
    public void CreateMinimap()
    {
        InitMapCreation();
        shouldUpdateMap = true;
    }

    private void InitMapCreation()
    {
        ResetState();
        _cwg = GameHandler.INSTANCE.currentWorldGenerator;
        // A missing world is only logged; updates are still enabled afterwards.
        if (_cwg.GetWorld() == null)
            ADVRLogger.LogError("Could not generate minimap");
    }

    /// <summary>
    /// Fits the map into a fixed area using the bounds of the placed cells. Width and height are
    /// max minus min, so a map spanning two cells or fewer on either axis gets scale zero and is
    /// hidden. An empty map is hidden the same way, because its bounds stay inverted.
    /// </summary>
    private void UpdateMinimapPositionAndScale()
    {
        Vector2 minBounds = new Vector2(int.MaxValue, int.MaxValue);
        Vector2 maxBounds = new Vector2(int.MinValue, int.MinValue);
        
        foreach (var tile in _minimapRepresentation)
        {
            minBounds = new Vector2(Mathf.Min(tile.Key.x, minBounds.x), Mathf.Min(tile.Key.y, minBounds.y));
            maxBounds = new Vector2(Mathf.Max(tile.Key.x, maxBounds.x), Mathf.Max(tile.Key.y, maxBounds.y));
        }
        
        var worldWidth = maxBounds.x - minBounds.x;
        var worldHeight = maxBounds.y - minBounds.y;
        
        // Set scale of minimap tile
        if (worldWidth <= 1 || worldHeight <= 1)
        {
            transform.localScale = Vector3.zero;
            return;
        }
        
        var maxDimension = Mathf.Max(worldWidth, worldHeight);
        // The larger span is fitted to 15 cells, capped at 1, then multiplied by 1.2. A span of 30
        // gives 15 / 30 = 0.5, then 0.6; a span of 10 gives 1.5, capped to 1, then 1.2.
        var mapScale = Mathf.Min(15 / maxDimension, 1);
        mapScale *= 1.2f;
        
        // The negative y scale flips the map vertically.
        transform.localScale = new Vector3(mapScale, -mapScale, mapScale);

        // The map is centred horizontally on its bounds and anchored vertically at its lowest row,
        // raised by 0.075 local units.
        var centerX = ((minBounds.x + maxBounds.x) * 0.5f) - _offsetPosOfPreviousFloor.x;
        var centerY = minBounds.y - _offsetPosOfPreviousFloor.z;
        var posX = -centerX * _scaleOfTile * mapScale;
        var posY = -centerY * _scaleOfTile * mapScale + 0.075f;
        var position = new Vector3(posX, posY, transform.localPosition.z);
        
        transform.localPosition = position;
    }

    /// <summary>
    /// One reveal pass. It rescales first, using the tiles placed so far, then checks the 7x7
    /// square around each spawned player. The player's cell comes from playerLiving here, while
    /// UpdatePlayerIcons uses spawnedPlayer.
    /// </summary>
    private void MapCreationStep()
    {
        UpdateMinimapPositionAndScale();

        foreach (var player in GameHandler.INSTANCE.networkHandler.spawnedPlayers)
        {
            Vector3 playerPosition = player.playerLiving.transform.position;
            Vector2Int playerGridPosition = new Vector2Int(Mathf.RoundToInt(playerPosition.x / 4), Mathf.RoundToInt(playerPosition.z / 4));
            
            for (int dx = -_sightRadius; dx <= _sightRadius; dx++)
            {
                for (int dy = -_sightRadius; dy <= _sightRadius; dy++)
                {
                    Vector2Int tileGridPosition = new Vector2Int(playerGridPosition.x + dx, playerGridPosition.y + dy);
                    
                    if (_tilesRevealed.Contains(tileGridPosition))  continue;
                    if (_cwg.IsEmptyOrBlocked(tileGridPosition.x, tileGridPosition.y))  continue;
                    if (!HasLineOfSight(_cwg, playerGridPosition, tileGridPosition))  continue;
                    
                    var tile = _cwg.TileAt(tileGridPosition.x, tileGridPosition.y);
                    if (tile == null)  continue;
                    
                    var room = _cwg.RoomAt(tileGridPosition.x, tileGridPosition.y);
                    // Players never reveal tiles in secret or wall_space rooms by sight; such
                    // tiles only appear through RevealCurrentFloorMapRoutine.
                    if (room != null && (room.type is "secret" or "wall_space"))  continue;
                    
                    _tilesRevealed.Add(tileGridPosition);
                    // The cell may already hold a faded tile from the full-floor reveal; in that
                    // case only its alpha is raised.
                    if (!_minimapRepresentation.ContainsKey(tileGridPosition))
                        AddTileToMinimap(tile, room, _cwg, tileGridPosition.x, tileGridPosition.y);
                    if (_minimapRepresentation.TryGetValue(tileGridPosition, out var spriteRenderer))
                    {
                        var color = spriteRenderer.color;
                        color.a = 1.0f;
                        spriteRenderer.color = color;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Starts the full-floor reveal unless one is already running; the routine clears its own
    /// handle when it finishes.
    /// </summary>
    public void RevealCurrentFloorMap()
    {
        if(_revealMapRoutine != null)
            return;

        _revealMapRoutine = StartCoroutine(RevealCurrentFloorMapRoutine());
    }

    /// <summary>
    /// Adds every non-empty cell not yet on the map, yielding one frame after each added cell;
    /// cells that are skipped cost no frame. Cells no player has seen are faded to _fogOfWarAlpha,
    /// and the map is rescaled once at the end.
    /// </summary>
    private IEnumerator RevealCurrentFloorMapRoutine()
    {
        var worldGenerator = GameHandler.INSTANCE.currentWorldGenerator;
        if (worldGenerator == null)
            yield break;
            
        var world = worldGenerator.GetWorld();
        
        foreach (var pair in world)
        {
            int px = pair.Key.x;
            int py = pair.Key.y;
            Vector2Int gridPos = new Vector2Int(px, py);

            if (_minimapRepresentation.ContainsKey(gridPos))
                continue;

            if (pair.Value.Item1 == null || worldGenerator.IsEmptyOrBlocked(pair.Value.Item1))
                continue;

            // Passing false makes neighbours in secret or wall_space rooms count as openings, and
            // these tiles themselves are added here as well.
            AddTileToMinimap(pair.Value.Item1, pair.Value.Item2, worldGenerator, px, py, false);
            if (!_tilesRevealed.Contains(gridPos))
            {
                if (_minimapRepresentation.TryGetValue(gridPos, out var spriteRenderer))
                {
                    var color = spriteRenderer.color;
                    color.a = _fogOfWarAlpha;
                    spriteRenderer.color = color;
                }
            }
            yield return null;
        }
        
        UpdateMinimapPositionAndScale();
        _revealMapRoutine = null;
    }

    /// <summary>
    /// Walks the grid from the player's cell to the target with Bresenham's line algorithm. From
    /// (0,0) to (3,1): dx 3, dy 1, err 2, and the walk visits (1,0), (2,1) and (3,1) in that order,
    /// checking each cell.
    /// </summary>
    private static bool HasLineOfSight(WorldGeneratorEvolved cwg, Vector2Int from, Vector2Int to)
    {
        int x0 = from.x, y0 = from.y;
        int x1 = to.x, y1 = to.y;
        int dx = Mathf.Abs(x1 - x0);
        int dy = Mathf.Abs(y1 - y0);
        int x = x0 < x1 ? 1 : -1;
        int y = y0 < y1 ? 1 : -1;
        int err = dx - dy;

        while (true)
        {
            // The start cell is never checked, so the cell the player stands in cannot block its
            // own sight.
            if (x0 != from.x || y0 != from.y)
            {
                if (cwg.IsEmptyOrBlocked(x0, y0)) return false;
                var t = cwg.TileAt(x0, y0);
                // Filler tiles whose door type sets preventsMinimapLineOfSight block sight even
                // though they are not empty. The target cell is checked too, so such a cell is
                // never revealed by sight.
                if (t != null && t.isFillerTile && cwg.generationDetails.GetDoor(t.doorType).preventsMinimapLineOfSight) return false;
            }

            if (x0 == x1 && y0 == y1) break;

            // The doubled error decides whether to step in x, in y or in both; both happen on a
            // diagonal step.
            int e2 = 2 * err;
            if (e2 > -dy)
            {
                err -= dy;
                x0 += x;
            }
            if (e2 < dx)
            {
                err += dx;
                y0 += y;
            }
        }

        return true;
    }

    /// <summary>
    /// Places one tile sprite for cell (px, py), picking its shape and rotation from which of the
    /// four neighbours count as connections, then tints it by room type. It also creates any queued
    /// icons for this cell. skipSpecialTypes is passed on to IsValidConnection.
    /// </summary>
    private void AddTileToMinimap(TileInRoom tile, RoomCreator.RoomFile currentRoom, WorldGeneratorEvolved cwg, int px, int py, bool skipSpecialTypes = true)
    {
        if (cwg.IsEmptyOrBlocked(tile.tileId))
            return;

        // The first tile placed on a floor becomes the grid origin. All tiles, icons and arrows
        // are positioned relative to it, so it is set before any waiting icon is placed.
        if (_offsetPosOfPreviousFloor == Vector3.one)
            _offsetPosOfPreviousFloor = new Vector3(px, 0, py);

        // Check if any waiting objects can now be displayed
        for (int i = _tmpObjectQueueToAdd.Count - 1; i >= 0; i--)
        {
            // The loop runs backwards so RemoveAt does not shift entries that have not been
            // visited yet. Unity's bool test on a destroyed object is false, so objects destroyed
            // while waiting are dropped here.
            if (!_tmpObjectQueueToAdd[i].Item1)
            {
                _tmpObjectQueueToAdd.RemoveAt(i);
                continue;
            }
            
            var objPos = _tmpObjectQueueToAdd[i].Item1.transform.position;
            // Uses the same rounding as AddObjectToShowOnMap, so a queued object matches exactly
            // the cell it was queued for.
            if (Mathf.RoundToInt(objPos.x / 4) == px && Mathf.RoundToInt(objPos.z / 4) == py)
            {
                CreateObjectToShowOnMap(_tmpObjectQueueToAdd[i].Item1, _tmpObjectQueueToAdd[i].Item2);
                _tmpObjectQueueToAdd.RemoveAt(i);
            }
        }
        
        GameObject _minimapTile = Instantiate(minimapTile, transform, true);
        _minimapTile.transform.localPosition = new Vector3(
            (-_offsetPosOfPreviousFloor.x + px) * _scaleOfTile,
            (-_offsetPosOfPreviousFloor.z + py) * _scaleOfTile,
            0f);

        // Tiles are 1.5% larger in x and y than the cell spacing, so neighbouring sprites overlap
        // slightly.
        _minimapTile.transform.localScale = new Vector3(_scaleOfTile * 1.015f, _scaleOfTile * 1.015f, _scaleOfTile);

        SpriteRenderer spriteRenderer = _minimapTile.GetComponent<SpriteRenderer>();
        var above = cwg.TileAt(px, py + 1);
        var below = cwg.TileAt(px, py - 1);
        var left = cwg.TileAt(px - 1, py);
        var right = cwg.TileAt(px + 1, py);
        var current = cwg.TileAt(px, py);

        int numberOfConnections = 0;

        bool connectionAbove = IsValidConnection(above, cwg.RoomAt(px, py + 1), cwg, skipSpecialTypes);
        bool connectionBelow = IsValidConnection(below, cwg.RoomAt(px, py - 1), cwg, skipSpecialTypes);
        bool connectionLeft = IsValidConnection(left, cwg.RoomAt(px - 1, py), cwg, skipSpecialTypes);
        bool connectionRight = IsValidConnection(right, cwg.RoomAt(px + 1, py), cwg, skipSpecialTypes);

        if (connectionAbove)
            numberOfConnections++;
        if (connectionBelow)
            numberOfConnections++;
        if (connectionRight)
            numberOfConnections++;
        if (connectionLeft)
            numberOfConnections++;

        // Four connections use the open sprite. Fewer use a base sprite turned so its closed sides
        // face the missing neighbours, in grid terms where above is +y.
        if (numberOfConnections == 4)
        {
            spriteRenderer.sprite = tileNowall;
            _minimapTile.transform.localEulerAngles = new Vector3(0, 0, 0);
        }
        else if (numberOfConnections == 3)
        {
            // With three connections, rotation 0 puts the single wall on the above side.
            spriteRenderer.sprite = tile1Wall;
            if (!connectionAbove)
                _minimapTile.transform.localEulerAngles = new Vector3(0, 0, 0);
            if (!connectionBelow)
                _minimapTile.transform.localEulerAngles = new Vector3(0, 0, 180f);
            if (!connectionRight)
                _minimapTile.transform.localEulerAngles = new Vector3(0, 0, -90f);
            if (!connectionLeft)
                _minimapTile.transform.localEulerAngles = new Vector3(0, 0, 90f);
        }
        else if (numberOfConnections == 2)
        {
            // Straight corridors choose tileCorridor2 when the cell's wallInset is over 0.2, and
            // tileCorridor4 otherwise.
            bool wallInset = current.wallInset > 0.2f;
            if (connectionAbove && connectionBelow)
            {
                spriteRenderer.sprite = wallInset ? tileCorridor2 : tileCorridor4;
                _minimapTile.transform.localEulerAngles = new Vector3(0, 0, 90f);
            }
            else if (connectionLeft && connectionRight)
            {
                spriteRenderer.sprite = wallInset ? tileCorridor2 : tileCorridor4;
                _minimapTile.transform.localEulerAngles = new Vector3(0, 0, 0);
            }
            else if (connectionAbove && connectionLeft)
            {
                // Corner sprites at rotation 0 open above and to the left; each other pair of
                // sides turns the sprite in 90-degree steps.
                spriteRenderer.sprite = tileCorner;
                _minimapTile.transform.localEulerAngles = new Vector3(0, 0, 0);
            }
            else if (connectionAbove && connectionRight)
            {
                spriteRenderer.sprite = tileCorner;
                _minimapTile.transform.localEulerAngles = new Vector3(0, 0, -90f);
            }
            else if (connectionBelow && connectionRight)
            {
                spriteRenderer.sprite = tileCorner;
                _minimapTile.transform.localEulerAngles = new Vector3(0, 0, 180f);
            }
            else if (connectionBelow && connectionLeft)
            {
                spriteRenderer.sprite = tileCorner;
                _minimapTile.transform.localEulerAngles = new Vector3(0, 0, 90f);
            }
        }
        else if (numberOfConnections == 1)
        {
            // The dead end at rotation 0 opens to the right. With zero connections no branch runs,
            // and the sprite from the prefab is kept.
            spriteRenderer.sprite = tileDeadend;
            if (connectionBelow)
                _minimapTile.transform.localEulerAngles = new Vector3(0, 0, 270f);
            if (connectionAbove)
                _minimapTile.transform.localEulerAngles = new Vector3(0, 0, 90f);
            if (connectionRight)
                _minimapTile.transform.localEulerAngles = new Vector3(0, 0, 0);
            if (connectionLeft)
                _minimapTile.transform.localEulerAngles = new Vector3(0, 0, 180f);
        }

        var pos = new Vector2Int(px, py);
        // A duplicate cell is only logged. Both callers check ContainsKey before calling, so this
        // fires only if that check is bypassed.
        if (!_minimapRepresentation.TryAdd(pos, spriteRenderer))
            ADVRLogger.LogError($"Trying to add duplicate minimap key {pos}");
        
        // The tile is reset to opaque white, then tinted by room type; null rooms and types not
        // listed stay white. Callers apply fog alpha afterwards.
        spriteRenderer.color = new Color(1f, 1f, 1f, 1f);

        if (currentRoom == null)
            return;

        spriteRenderer.color = currentRoom.type switch
        {
            "shop"         => new Color(1f, 1f, 0.2f, 1f),
            "secret"       => new Color(0.9607843f, 0.61960787f, 1f, 1f),
            "lore"         => new Color(0.75f, 0.75f, 1f, 1f),
            "ghost"        => new Color(0.75f, 0.75f, 1f, 1f),
            "locked_loot"  => new Color(0.796f, 0.988f, 0.773f, 1f),
            "poi"          => new Color(0.7f, 0.9f, 1f, 1f),
            "boss"         => new Color(1f, 0.5f, 0.5f, 1f),
            "sealed"       => new Color(0.9490196f, 0.70980394f, 0.23529412f, 1f),
            _              => spriteRenderer.color
        };
    }

    /// <summary>
    /// A neighbour counts as a connection when it has a non-empty tile. With skipSpecialTypes,
    /// neighbours in secret or wall_space rooms do not count, so tiles revealed by sight show
    /// closed sides toward those rooms.
    /// </summary>
    private bool IsValidConnection(TileInRoom tile, RoomCreator.RoomFile room, WorldGeneratorEvolved wge, bool skipSpecialTypes = true)
    {
        if (tile == null || wge.IsEmptyOrBlocked(tile.tileId))
            return false;

        return !skipSpecialTypes || room == null || room.type is not ("secret" or "wall_space");
    }
    
    // Debug minimap visualization
    private Texture2D _debugMinimapTileTexture;
    /// <summary>
    /// The three debug textures are created on the first OnGUI call that needs them and reused
    /// after that.
    /// </summary>
    private Texture2D _debugMinimapPlayerArrowTexture;
    private Texture2D _debugMinimapCircleTexture;

    /// <summary>
    /// Draws a screen-space copy of the map in the bottom-left corner, but only when the debug
    /// setting is on and tiles exist. Tiles use their sprite's colour, including fog alpha. Icons
    /// are drawn as circles over the tiles, and players as rotated arrows on top.
    /// </summary>
    private void OnGUI()
    {
        if (!GameHandler.INSTANCE.debugSettings.ShowDebugMinimap)
            return;
        
        if (_minimapRepresentation.Count == 0)
            return;

        // Create tile texture if needed
        if (!_debugMinimapTileTexture)
        {
            _debugMinimapTileTexture = new Texture2D(1, 1);
            _debugMinimapTileTexture.SetPixel(0, 0, Color.white);
            _debugMinimapTileTexture.Apply();
        }
        
        // Create player arrow texture if needed
        if (!_debugMinimapPlayerArrowTexture)
            _debugMinimapPlayerArrowTexture = CreateArrowTexture(32);

        // Create circle texture for cartoGraphix items if needed
        if (!_debugMinimapCircleTexture)
            _debugMinimapCircleTexture = CreateCircleTexture(32);

        // Calculate bounds
        int minX = int.MaxValue;
        int minY = int.MaxValue;
        int maxX = int.MinValue;
        int maxY = int.MinValue;

        foreach (var tilePair in _minimapRepresentation)
        {
            minX = Mathf.Min(minX, tilePair.Key.x);
            minY = Mathf.Min(minY, tilePair.Key.y);
            maxX = Mathf.Max(maxX, tilePair.Key.x);
            maxY = Mathf.Max(maxY, tilePair.Key.y);
        }

        // Unlike UpdateMinimapPositionAndScale, +1 counts cells inclusively, so a single cell
        // gives a width of 1.
        int worldWidth = maxX - minX + 1;
        int worldHeight = maxY - minY + 1;

        if (worldWidth <= 0 || worldHeight <= 0)
            return;

        // Calculate tile size to fit in reasonable GUI space
        float maxMinimapSize = 12f;
        float tileSize = maxMinimapSize;
        float minimapWidth = worldWidth * tileSize;
        float minimapHeight = worldHeight * tileSize;

        // Scale down if too big
        float maxGUISize = 400f;
        // Tiles start at 12 px and shrink so the larger side is 400 px. For 50 by 20 cells, 600 by
        // 240 px becomes scale 400 / 600, which gives 8 px tiles.
        if (minimapWidth > maxGUISize || minimapHeight > maxGUISize)
        {
            float scale = maxGUISize / Mathf.Max(minimapWidth, minimapHeight);
            tileSize *= scale;
        }

        // Final tile size and minimap dimensions after scaling
        float finalTileSize = tileSize;
        float finalMinimapWidth = worldWidth * finalTileSize;
        float finalMinimapHeight = worldHeight * finalTileSize;

        // Position in bottom-left corner
        float startX = 10f;
        // GUI y grows downward, so the map's top edge is the screen height minus the map height
        // minus a 10 px margin.
        float startY = Screen.height - finalMinimapHeight - 10f;

        // Draw background
        Color oldColor = GUI.color;
        GUI.color = new Color(0, 0, 0, 0.4f);
        GUI.DrawTexture(new Rect(startX - 5, startY - 5, finalMinimapWidth + 10, finalMinimapHeight + 10), _debugMinimapTileTexture);
        GUI.color = oldColor;

        // Draw tiles
        int intTileSize = Mathf.CeilToInt(finalTileSize) + 1;
        foreach (var tilePair in _minimapRepresentation)
        {
            int screenX = Mathf.RoundToInt((tilePair.Key.x - minX) * finalTileSize + startX);
            // Rows are flipped so higher grid y is drawn higher on screen.
            int screenY = Mathf.RoundToInt(startY + finalMinimapHeight - (tilePair.Key.y - minY + 1) * finalTileSize);
            
            // Try to get tile color if sprite renderer exists
            GUI.color = tilePair.Value != null ? tilePair.Value.color : Color.white;
            GUI.DrawTexture(new Rect(screenX, screenY, intTileSize, intTileSize), _debugMinimapTileTexture);
        }

        // Draw cartoGraphix items on top of tiles but under players
        DrawCartoGraphixItems(minX, minY, startX, startY, finalMinimapHeight, finalTileSize);

        // Draw players with custom arrow on top
        var allPlayers = GameHandler.INSTANCE.GetAllPlayers();
        foreach (var player in allPlayers)
        {
            if (player == null || player.spawnedPlayer == null) continue;
            
            var playerPos = player.spawnedPlayer.transform.position;
            // The origin is subtracted here and added back below, so it cancels: the screen x is
            // (world x / 4 - minX) tiles, plus half a tile to centre the arrow in its cell.
            float playerWorldX = (playerPos.x - _offsetPosOfPreviousFloor.x * 4) / 4f;
            float playerWorldY = (playerPos.z - _offsetPosOfPreviousFloor.z * 4) / 4f;
            
            float screenX = (playerWorldX + _offsetPosOfPreviousFloor.x - minX) * finalTileSize + startX + finalTileSize * 0.5f;
            float screenY = startY + finalMinimapHeight - (playerWorldY + _offsetPosOfPreviousFloor.z - minY + 0.5f) * finalTileSize;
            
            var isLocalPlayer = GameHandler.INSTANCE.playerLiving != null && player.spawnedPlayerId == GameHandler.INSTANCE.playerLiving.LocalPlayerRef;
            // The local player's arrow is 1.8 tiles wide and drawn red; other players' arrows are
            // 1.2 tiles wide and drawn in blue.
            float arrowSize = isLocalPlayer ? finalTileSize * 1.8f : finalTileSize * 1.2f;
            
            float playerRotation = player.playerHead != null ? player.playerHead.transform.eulerAngles.y : 0;
            
            Vector2 pivotPoint = new Vector2(screenX, screenY);
            Rect playerRect = new Rect(screenX - arrowSize * 0.5f, screenY - arrowSize * 0.5f, arrowSize, arrowSize);
            
            GUI.color = isLocalPlayer ? new Color(1f, 0.2f, 0.2f, 1f) : new Color(0.0f, 0.8f, 1f, 1f);
            
            // The rotation is applied through GUI.matrix and restored right after, so only this
            // arrow is rotated.
            var oldMatrix = GUI.matrix;
            GUIUtility.RotateAroundPivot(playerRotation, pivotPoint);
            GUI.DrawTexture(playerRect, _debugMinimapPlayerArrowTexture);
            GUI.matrix = oldMatrix;
        }

        GUI.color = oldColor;
    }

    /// <summary>
    /// Builds a triangle pointing toward higher rows with a black outline. For size 32: centre 16,
    /// base at dy -6.4, tip at dy 12.8, half-width 8 at the base shrinking linearly to 0 at the
    /// tip, and an outline 2.56 px thick. Pixels outside the triangle stay transparent.
    /// </summary>
    private Texture2D CreateArrowTexture(int size)
    {
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        Color[] pixels = new Color[size * size];
        
        // Initialize all pixels to transparent
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = Color.clear;
        
        float centerX = size / 2f;
        float centerY = size / 2f;
        float arrowWidth = size * 0.25f;     // Width of arrowhead base
        float arrowHeight = size * 0.4f;     // Height of arrowhead
        float blackOutlineThickness = size * 0.08f;  // Thicker outline for better visibility
        
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - centerX;
                float dy = y - centerY;
                
                // Create arrow shape - modern style pointing up with padding
                // Arrow tip at top with some padding from edge
                // Arrow base with some padding from bottom edge
                float arrowTipY = centerY + arrowHeight;      // Top tip
                float arrowBaseY = centerY - arrowHeight * 0.5f;  // Base with padding
                
                float totalArrowHeight = arrowTipY - arrowBaseY;
                
                // Main arrow body (triangle-like shape)
                bool inArrowBody = dy >= arrowBaseY - centerY && dy <= arrowTipY - centerY;
                if (inArrowBody)
                {
                    // normalizedY is 0 at the base and 1 at the tip. For size 32, dy 3.2 gives
                    // (3.2 + 6.4) / 19.2 = 0.5, so the half-width there is 4.
                    float normalizedY = (dy - (arrowBaseY - centerY)) / totalArrowHeight;
                    float widthAtY = arrowWidth * (1f - normalizedY); // Narrows as it goes up
                    bool inArrowWidth = Mathf.Abs(dx) <= widthAtY;
                    
                    if (inArrowWidth)
                    {
                        // Check if we're at the outline
                        float distanceFromCenter = widthAtY - Mathf.Abs(dx);
                        float heightFromTip = (arrowTipY - centerY) - dy;
                        float heightFromBase = dy - (arrowBaseY - centerY);
                        
                        bool isOutline = distanceFromCenter < blackOutlineThickness || 
                                       heightFromTip < blackOutlineThickness || 
                                       heightFromBase < blackOutlineThickness;
                        
                        pixels[y * size + x] = isOutline ? Color.black : Color.white;
                    }
                }
            }
        }
        
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }

    

    /// <summary>
    /// Draws a circle for every icon whose object and icon still exist. It uses the same position
    /// mapping as the player arrows, makes each circle 0.8 of a tile wide, and colours it from the
    /// icon's sprite.
    /// </summary>
    private void DrawCartoGraphixItems(int minX, int minY, float startX, float startY, float minimapHeight, float finalTileSize)
    {
        // Calculate circle size based on tile size - make it slightly smaller than the tile
        float circleSize = finalTileSize * 0.8f;
        
        // Draw circles for all cartoGraphix items
        foreach (var kvp in objectsToShowOnMap)
        {
            var itemObj = kvp.Key;
            var mapTile = kvp.Value;
            
            if (itemObj == null || mapTile == null) continue;
            
            // Get the sprite to determine color
            var spriteRenderer = mapTile.GetComponent<SpriteRenderer>();
            if (spriteRenderer == null) continue;
            
            // Determine color based on sprite type
            Color itemColor = GetCartoGraphixIconColor(spriteRenderer.sprite);
            
            // Calculate screen position using same logic as players
            float itemWorldX = (itemObj.transform.position.x - _offsetPosOfPreviousFloor.x * 4) / 4f;
            float itemWorldY = (itemObj.transform.position.z - _offsetPosOfPreviousFloor.z * 4) / 4f;
            
            float screenX = (itemWorldX + _offsetPosOfPreviousFloor.x - minX) * finalTileSize + startX + finalTileSize * 0.5f;
            float screenY = startY + minimapHeight - (itemWorldY + _offsetPosOfPreviousFloor.z - minY + 0.5f) * finalTileSize;
            
            Rect circleRect = new Rect(screenX - circleSize * 0.5f, screenY - circleSize * 0.5f, circleSize, circleSize);
            
            GUI.color = itemColor;
            GUI.DrawTexture(circleRect, _debugMinimapCircleTexture);
        }
    }
    
    /// <summary>
    /// Maps an icon's sprite back to a debug colour by reference. Sprites not listed, such as
    /// iconHiddenPOI, fall back to white.
    /// </summary>
    private Color GetCartoGraphixIconColor(Sprite sprite)
    {
        // Match colors to the icon sprites
        if (sprite == iconGoldenChest)
            return new Color(1f, 0.84f, 0f, 1f); // Gold color
        
        if (sprite == iconNormalChest)
            return new Color(0.6f, 0.4f, 0.2f, 1f); // Brown color
        
        if (sprite == iconChallengeChest)
            return new Color(0.8f, 0.2f, 0.8f, 1f); // Purple color
        
        if (sprite == iconSacrificeStatue)
            return new Color(0.8f, 0.1f, 0.1f, 1f); // Dark red color
        
        if (sprite == iconRelic)
            return new Color(0.2f, 0.8f, 0.2f, 1f); // Green color
        
        if (sprite == iconLock)
            return new Color(0.5f, 0.5f, 0.5f, 1f); // Gray color
        
        // Default fallback
        return Color.white;
    }

    /// <summary>
    /// Builds a filled white disc of radius 0.4 size with a black ring 0.1 size thick, leaving
    /// everything outside transparent. For size 32 the radius is 12.8 and the ring covers distances
    /// from 9.6 to 12.8.
    /// </summary>
    private Texture2D CreateCircleTexture(int size)
    {
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        Color[] pixels = new Color[size * size];
        
        float centerX = size / 2f;
        float centerY = size / 2f;
        float radius = size * 0.4f;
        float outlineThickness = size * 0.1f;
        
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - centerX;
                float dy = y - centerY;
                float distance = Mathf.Sqrt(dx * dx + dy * dy);
                
                if (distance <= radius)
                {
                    // Check if we're at the outline
                    bool isOutline = distance > radius - outlineThickness;
                    pixels[y * size + x] = isOutline ? Color.black : Color.white;
                }
                else
                {
                    pixels[y * size + x] = Color.clear;
                }
            }
        }
        
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }
}
