/*
 * Runs a networked arena mode by walking a wave graph node by node on the state authority and
 * mirroring each step to every peer through RPCs. Spawned picks the start node and starts
 * ArenaGraphRoutine, which on every peer waits, gathers arena tiles, spawn points, doors and shop
 * stands, then on the authority alone loops over nodes: enemy waves, relic and curse pickups,
 * region changes, forced shape-shifts, decisions and new-game-plus steps. Enemy spawns feed a
 * shared alive counter that death and transform handlers keep current, and the loop waits on it.
 * Tile shapes come from a rule-to-shape map rebuilt per node and applied tile by tile, farthest
 * from the manager first. A seed-derived hash advances after every node, so graph choices and lock
 * charges follow the world seed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

public partial class ArenaManager : ADVRNetworkBehaviourSimple
{
    /// <summary>
    /// Set at the end of Spawned and cleared in Despawned only while it still points at this
    /// instance, so a newer manager is not wiped by an older one's despawn.
    /// </summary>
    public static ArenaManager INSTANCE;
    /// <summary>
    /// Enemy GameObjects spawned through SpawnEnemy; entries move over on transform, leave on death
    /// only for destroy-on-death enemies, and are deleted in bulk by ClearSpawnedEnemies before a
    /// region change.
    /// </summary>
    private readonly HashSet<GameObject> _spawnedEnemies = new();
    /// <summary>
    /// Spawn-animation objects created by SpawnEnemy; DoRegionChange destroys the ones still
    /// present. Entries are never removed, so destroyed ones stay as nulls that the region change
    /// skips.
    /// </summary>
    private List<EnemySpawnPosition> _existingSpawnPositions = new();
    /// <summary>
    /// Maps a tile's custom rule string to the shape, ceiling height and attachment for the current
    /// node; rebuilt by the BuildCurrentTileShapeMap methods and read through
    /// GetCurrentTileShapeForRule.
    /// </summary>
    private Dictionary<string, (ArenaUniversalTile.TILE_SHAPE shape, int ceilingHeight, TILE_SHAPE_ATTACHMENT attachment)> _currentTileShapesByRule = new();

    /// <summary>
    /// Every ArenaUniversalTile in the scene, sorted by InitializeShapeShiftingFields from farthest
    /// to nearest to the manager; that order is the order in which tiles change shape in
    /// DoShapeShiftingRoutine.
    /// </summary>
    private List<ArenaUniversalTile> _currentUniversalTiles = new();

    [Header("Configuration")]
    public ArenaWaves arenaWaves;

    [Header("Graph Configuration")]
    public ArenaWaveGraph waveGraph;

    [Header("Arena Values")]
    public ArenaRuntimeValues runtimeValues = new();

    [Serializable]
    public class ArenaRuntimeValues
    {
        public int maxConcurrentEnemies = 3;
        public float timeBetweenEnemySpawns = 2.5f;
        /// <summary>
        /// Scales each spawned enemy's max health in SpawnEnemy; every NEW_GAME_PLUS node
        /// multiplies it by 1.8, so two such nodes give 3.24.
        /// </summary>
        public float enemyHealthMultiplier = 1f;

        public ArenaWaves.LootWaveWeights lootWaveWeights = new();

        // Dynamic values, not meant to be edited
        public int newGamePlusLevel;

        /// <summary>
        /// Updated at the end of DoRegionChange; RpcUpdateVisualsTo uses it to pick the music for
        /// the region.
        /// </summary>
        public DUNGEON_FLOOR currentRegion = DUNGEON_FLOOR.OVERGROWN_GATEHOUSE;

        /// <summary>
        /// Returns maxConcurrentEnemies plus one per completed span of each ramp plus a
        /// player-count bonus. Each ramp counts waves from its start up to one before the next
        /// ramp's start, so the first ramp stops at 23 waves. At wave 30: the first ramp gives 23 /
        /// 19 = 1 and the second 6 / 32 = 0; with two players the bonus is 1, giving 3 + 1 + 1 = 5.
        /// At wave 60 the second ramp adds 36 / 32 = 1 more.
        /// </summary>
        public int GetAdjustedMaxConcurrentEnemies(int currentWave)
        {
            // Debug speed-up lifts the cap so a wave never waits on it.
            if (GameHandler.INSTANCE.debugSettings.SpeedUpArenaWaves) return 99;

            var ramps = new[]
            {
                (start: 0, spanSize: 19), // each +1 enemy per are every 19 waves
                (start: 24, spanSize: 32) // each +1 enemy per area every 32 waves
            };

            var currentWaveModifier = 0;
            for (var i = 0; i < ramps.Length; i++)
            {
                var (start, spanSize) = ramps[i];
                var end = (i + 1 < ramps.Length) ? ramps[i + 1].start : int.MaxValue;
                if (currentWave >= start)
                {
                    var progress = Mathf.Min(currentWave, end - 1) - start;
                    currentWaveModifier += progress / spanSize;
                }
            }

            // Player counts of zero or above four fall to the default and add nothing.
            var playerCount = GameHandler.INSTANCE.GetAllPlayers().Count;

            var playerCountModifier = playerCount switch
            {
                1 => 0,
                2 => 1,
                3 => 1,
                4 => 2,
                _ => 0,
            };

            return maxConcurrentEnemies + currentWaveModifier + playerCountModifier;
        }

        /// <summary>
        /// Shrinks the base delay linearly by up to 80% as the wave nears 80, then scales it by
        /// player count. Mathf.Lerp clamps its factor, so waves past 80 keep the 0.2 floor. At wave
        /// 40 with two players: 2.5 × (1 − 0.4) × 0.725 ≈ 1.09 seconds.
        /// </summary>
        public float GetAdjustedTimeBetweenEnemySpawns(int currentWave)
        {
            if (GameHandler.INSTANCE.debugSettings.SpeedUpArenaWaves) return 0.1f;

            var playerCount = GameHandler.INSTANCE.GetAllPlayers().Count;
            var adjustmentMultiplier = playerCount switch
            {
                1 => 1f,
                2 => 0.725f,
                3 => 0.6f,
                4 => 0.5f,
                _ => 1f
            };
            return (timeBetweenEnemySpawns
                    * (1f - Mathf.Lerp(0f, 0.8f, currentWave / 80f)))
                   * adjustmentMultiplier;
        }
    }

    [Header("Visuals")]
    public ParticleSystem particlesEnemyWave;

    public ParticleSystem particlesExplodeEnemyWave;
    public TextMeshProUGUI textCurrentKills;

    public ParticleSystem particlesCollectRelics;
    public TextMeshProUGUI textCollectRelics;

    public ParticleSystem particlesCurse;
    public TextMeshProUGUI textChooseCurse;

    public ParticleSystem particlesDecide;
    public TextMeshProUGUI textDecide;

    public Light pointLight;

    /// <summary>
    /// Ties a dungeon floor to the material its geometry uses and the particle tint shown while
    /// DoRegionChange swaps it; the material is also how the current region is recognised.
    /// </summary>
    [Serializable]
    public class RegionChange
    {
        public DUNGEON_FLOOR floor;
        public Material regionMaterial;
        public Color particleColor;
    }

    /// <summary>
    /// Looked up with First by floor or by material, so each region used needs a matching entry or
    /// the lookup throws; the first match wins.
    /// </summary>
    public RegionChange[] regionChanges;

    /// <summary>
    /// Played network-wide at the manager when an enemy phase starts.
    /// </summary>
    [Sound] public string soundSpawnWave;

    public ParticleSystem particlesRegionChange;

    public Transform saveAndQuitPosition;
    public GameObject saveAndQuitPrefab;

    /// <summary>
    /// Prefab carrying an EnemySpawnPosition that plays the spawn animation before the enemy
    /// appears.
    /// </summary>
    public GameObject enemySpawnObject;

    /// <summary>
    /// Handles relic and curse pedestals; its networked count of items left to pick up ends relic
    /// and curse phases.
    /// </summary>
    public PodestGroupArenaMode podestGroupArenas;

    /// <summary>
    /// Count of graph nodes passed, including DECIDE and other non-enemy nodes; it drives the
    /// spawn-rate and concurrency ramps and the first-node pause.
    /// </summary>
    [Networked]
    public int networkedCurrentWave { get; set; } = 0;

    /// <summary>
    /// Guid of the node the authority is running, holding up to 32 characters; Spawned seeds it and
    /// the graph loop updates it per node.
    /// </summary>
    [Networked]
    public NetworkString<_32> networkedCurrentGuid { get; set; }

    /// <summary>
    /// Kills counted by the authority in OnDeathEventNetwork; shown on the kill text and used to
    /// seed relic loot rolls and the stored kill record.
    /// </summary>
    [Networked]
    public int networkedCurrentKills { get; set; } = 0;

    /// <summary>
    /// Raised when a spawn is queued, before the enemy exists, and lowered on death, so wave waits
    /// count pending spawns as alive.
    /// </summary>
    private int _enemiesAlive = 0;
    /// <summary>
    /// Shop stands paired with their original position, filled in ArenaGraphRoutine; RestockShop
    /// rebinds or respawns stands whose item has gone.
    /// </summary>
    private List<(BuyItem buyItem, Vector3 point)> _shopBuyAreas;

    /// <summary>
    /// A fixed spawn point paired with its nearest arena tile; correspondingEnemy marks it taken
    /// until that enemy dies.
    /// </summary>
    public class SpawnPosition
    {
        public Vector3 position;
        public ArenaUniversalTile correspondingUniversalTile;
        public LivingBase correspondingEnemy;
    }

    /// <summary>
    /// Built by InitializeShapeShiftingFields; null until then.
    /// </summary>
    private SpawnPosition[] _spawnPositions;
    private GameObject _saveAndQuit;
    private int _lastSpawnIndex = 0;
    /// <summary>
    /// Doors sorted by x then z in ArenaGraphRoutine so every peer walks them in the same order.
    /// </summary>
    private DoorPropRoomActivator[] _doorsInArena;
    private ArenaWaves.ArenaWave _currentWave;
    /// <summary>
    /// Kind of the running node; lock death handlers read it to open doors only during relic and
    /// curse phases.
    /// </summary>
    private WaveNodeKind _currentPhaseType;

    /// <summary>
    /// Only the authority chooses the start node: the graph's declared start, else the root found
    /// by ComputeAutoStartGuid, with a debug guid overriding both. The authority also drops the
    /// manager onto ground found within 100 units below it. Every peer starts the graph routine and
    /// registers for run end.
    /// </summary>
    public override void Spawned()
    {
        base.Spawned();
        GI.playerController.UpdatePlayerViewDistance();

        if (HasStateAuthority)
        {
            networkedCurrentGuid =
                !string.IsNullOrEmpty(waveGraph.startNodeGuid)
                    ? waveGraph.startNodeGuid
                    : ComputeAutoStartGuid();
            if (!string.IsNullOrEmpty(GI.debugSettings.StartArenaNodeGuid))
            {
                networkedCurrentGuid = GI.debugSettings.StartArenaNodeGuid;
            }
        }

        // Started on every peer; proxies run only its setup part and leave before the node loop.
        StartCoroutine(ArenaGraphRoutine());
        if (HasStateAuthority)
        {
            if (Physics.Raycast(new Ray(transform.position, Vector3.down), out var hit, 100f,
                    LayerMask.GetMask("Ground")))
            {
                transform.position = new Vector3(transform.position.x, hit.point.y, transform.position.z);
            }
            else
            {
                Debug.LogError("No ground found for ArenaManager");
            }
        }

        GI.playerLiving.RunEnded += PlayerLivingOnRunEnded;

        AlterDropTablesForArena();

        // Assigned only after setup above has run.
        INSTANCE = this;
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        base.Despawned(runner, hasState);
        GI.playerLiving.RunEnded -= PlayerLivingOnRunEnded;
        // Removes every EnemySpawnPosition in the scene, not only ones this manager created.
        foreach (var spawnPosition in FindObjectsByType<EnemySpawnPosition>(FindObjectsSortMode.None))
        {
            Destroy(spawnPosition.gameObject);
        }

        if (INSTANCE == this)
        {
            INSTANCE = null;
        }
    }

    /// <summary>
    /// Saves the kill count under the active weapon combo, split by single or multiplayer.
    /// </summary>
    private void PlayerLivingOnRunEnded()
    {
        TryUpdateArenaKillRecord(GI.weaponComboInterpreter.currentSelectedWeaponCombo.id, networkedCurrentKills,
            GI.IsSinglePlayer());
    }

    /// <summary>
    /// Creates the save-and-quit object only when none is held, and deletes the held one when
    /// hidden.
    /// </summary>
    public void SetSaveAndQuitVisibility(bool visible)
    {
        if (visible && _saveAndQuit == null)
        {
            _saveAndQuit = GI.QueueInstantiate(saveAndQuitPrefab, saveAndQuitPosition);
        }
        else if (!visible && _saveAndQuit != null)
        {
            GI.Delete(_saveAndQuit);
        }
    }

    /// <summary>
    /// Moves the player onto the GROUND tile nearest the given position, 0.15 units above its
    /// pivot, and by default deals one point of damage. Raised ground does not count here. With no
    /// GROUND tile it only logs.
    /// </summary>
    public void TeleportPlayerToNearestSolidTile(Vector3 position, bool dealDamage = true)
    {
        var solidTiles = _currentUniversalTiles
            .Where(x => x.currentTileShape == ArenaUniversalTile.TILE_SHAPE.GROUND)
            .OrderBy(x => Vector3.Distance(x.transform.position, position))
            .ToArray();

        if (solidTiles.Length == 0)
        {
            ADVRLogger.Log("No solid tiles found for teleporting player");
            return;
        }

        GI.TeleportTo(solidTiles[0].transform.position + Vector3.up * 0.15f);

        if (dealDamage)
        {
            GI.playerLiving.DoHit(null, 1);
        }
    }

    /// <summary>
    /// Needs the arena tiles and spawn markers to exist; ArenaGraphRoutine calls it after a
    /// four-second delay. Each marker is paired with the tile nearest to it, or null if no tiles
    /// were found. Only marker positions are kept, not the markers themselves.
    /// </summary>
    private void InitializeShapeShiftingFields()
    {
        _currentUniversalTiles = FindObjectsByType<ArenaUniversalTile>(FindObjectsSortMode.None)
            .OrderByDescending(x => Vector3.Distance(x.transform.position, transform.position))
            .ToList();

        var allSpawns = FindObjectsByType<EnemySpawnPosition>(FindObjectsSortMode.None)
            .Select(x => x.transform.position)
            .ToArray();

        _spawnPositions = new SpawnPosition[allSpawns.Length];
        for (var index = 0; index < allSpawns.Length; index++)
        {
            _spawnPositions[index] = new SpawnPosition()
            {
                position = allSpawns[index],
                correspondingUniversalTile = _currentUniversalTiles.OrderBy(x =>
                        Vector3.Distance(x.transform.position, allSpawns[index]))
                    .FirstOrDefault()
            };
        }
    }

    /// <summary>
    /// Relies on _shopBuyAreas from ArenaGraphRoutine. Entries whose BuyItem is gone are first
    /// rebound to any BuyItem within 0.5 units of their point. Entries still empty get a new shop
    /// stand spawned at their point. The list then keeps the live entries and appends each new
    /// stand with its current position.
    /// </summary>
    public void RestockShop()
    {
        var possibleBuyAreas = FindObjectsByType<BuyItem>(FindObjectsSortMode.None);
        for (var i = 0; i < _shopBuyAreas.Count; i++)
        {
            if (_shopBuyAreas[i].buyItem == null)
            {
                var correctBuyArea = possibleBuyAreas.Where(
                    x => Vector3.Distance(_shopBuyAreas[i].point, x.transform.position) < 0.5f).ToArray();
                if (correctBuyArea.Length > 0)
                {
                    _shopBuyAreas[i] = (correctBuyArea[0], _shopBuyAreas[i].point);
                }
            }
        }

        var cleared = new List<BuyItem>();
        foreach (var shopBuyArea in _shopBuyAreas)
        {
            if (shopBuyArea.buyItem == null)
            {
                var shopBuyItem =
                    GI.QueueInstantiate(GI.GetObjectMapping("shop_buy_area"), shopBuyArea.point, Quaternion.identity);
                cleared.Add(shopBuyItem.GetComponent<BuyItem>());
            }
        }

        _shopBuyAreas = _shopBuyAreas.Where(x => x.buyItem != null).ToList();
        foreach (var item in cleared)
        {
            _shopBuyAreas.Add((item, item.transform.position));
        }
    }

    /// <summary>
    /// Runs on all peers. Closing force-closes every door not yet force-closed; opening reopens
    /// only force-closed doors that have no lock, so locked doors stay shut until their lock dies.
    /// Proxies wait half a second first.
    /// </summary>
    [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
    private void RpcSetArenaDoorsState(bool isOpen)
    {
        StartCoroutine(Do());
        return;

        IEnumerator Do()
        {
            if (!HasStateAuthority)
            {
                yield return new WaitForSeconds(0.5f);
            }

            foreach (var door in _doorsInArena)
            {
                if (!door.IsForceClosed() && !isOpen)
                {
                    door.ForceClose();
                    continue;
                }

                if (!door.IsForceClosed() || !isOpen || door.correspondingLock != null) continue;
                door.ForceOpen();
            }

            // After the doors settle, a player standing in any known room other than the start
            // room is moved to the nearest ground tile without damage; a null room skips the
            // teleport.
            yield return new WaitForSeconds(0.5f);
            var currentPlayerRoom =
                GI.currentWorldGenerator.GetRoomAtRealPos(GI.playerHeadset.transform.position);
            if (currentPlayerRoom is { type: not "start" })
            {
                TeleportPlayerToNearestSolidTile(GI.playerHeadset.transform.position, false);
            }
        }
    }

    /// <summary>
    /// Applies the current rule map to every tile in _currentUniversalTiles order, farthest from
    /// the manager first. Only tiles whose SetShape reports a change cost a 0.25-second pause, so
    /// 10 changed tiles take about 2.5 seconds while unchanged ones pass at once.
    /// </summary>
    private IEnumerator DoShapeShiftingRoutine()
    {
        // get all tiles.
        // loop through their custom rule
        // grab the last possible shape
        // call the shapeshifting YIELD, wait for it to change. 
        foreach (var tile in _currentUniversalTiles)
        {
            var rule = tile.GetCustomRule();
            var shape = GetCurrentTileShapeForRule(rule);
            // check if, we should update the shape
            if (tile.SetShape(shape.shape, shape.ceilingHeight, shape.attachment))
            {
                yield return new WaitForSeconds(0.25f);
            }
        }
    }

    /// <summary>
    /// Authority side of a shape-shift; the caller yields on it so the next step waits until all
    /// tiles are done. Proxies do the same work through RpcStartShapeShiftingProxiesGraph.
    /// </summary>
    private IEnumerator StartShapeShiftingAuthorityGraph(string nodeGuid)
    {
        var node = GetGraphNode(nodeGuid);
        BuildCurrentTileShapeMapFromGraph(node);
        yield return StartCoroutine(DoShapeShiftingRoutine());
    }

    /// <summary>
    /// Hides the four phase texts, then shows the one for the new phase with its particles, light
    /// colour and music. Music comes from the first dungeonMusicInfos entry whose floor matches the
    /// region; no match throws. Kinds without a case leave every text hidden and particles as they
    /// were.
    /// </summary>
    [Rpc(sources: RpcSources.StateAuthority, targets: RpcTargets.All)]
    public void RpcUpdateVisualsTo(WaveNodeKind waveType)
    {
        var currentRegion = GetRegion(runtimeValues.currentRegion);
        textChooseCurse.gameObject.SetActive(false);
        textCollectRelics.gameObject.SetActive(false);
        textCurrentKills.gameObject.SetActive(false);
        textDecide.gameObject.SetActive(false);
        switch (waveType)
        {
            case WaveNodeKind.ENEMIES:
                AudioManager.INSTANCE.PlaySoundNetwork(soundSpawnWave, transform.position);
                AudioManager.INSTANCE.CrossFadeMusicToInstant(AudioManager.INSTANCE.dungeonMusicInfos.First(x => x.dFloor == currentRegion.floor).trapRoom);
                particlesExplodeEnemyWave.Play();
                particlesCollectRelics.Stop();
                particlesCurse.Stop();
                particlesEnemyWave.Play();
                particlesDecide.Stop();

                textCurrentKills.gameObject.SetActive(true);
                textCurrentKills.text = $"{networkedCurrentKills}";
                pointLight.color = Color.red;
                break;

            case WaveNodeKind.RELICS:
                AudioManager.INSTANCE.CrossFadeMusicToInstant(AudioManager.INSTANCE.dungeonMusicInfos.First(x => x.dFloor == currentRegion.floor).music);
                particlesExplodeEnemyWave.Stop();
                particlesEnemyWave.Stop();
                particlesCollectRelics.Play();
                particlesDecide.Stop();

                textCollectRelics.gameObject.SetActive(true);
                // Set once per call from the podest group's count at that moment.
                textCollectRelics.text = $"Collect\n{podestGroupArenas.networkedStuffLeftToPickUp}";
                pointLight.color = Color.cyan;
                break;

            case WaveNodeKind.CURSES:
                AudioManager.INSTANCE.CrossFadeMusicToInstant(AudioManager.INSTANCE.dungeonMusicInfos.First(x => x.dFloor == currentRegion.floor).music);
                particlesCurse.Play();
                particlesExplodeEnemyWave.Stop(true);
                particlesCollectRelics.Stop(true);
                particlesEnemyWave.Stop(true);
                particlesDecide.Stop();

                textChooseCurse.gameObject.SetActive(true);
                pointLight.color = Color.darkRed;
                break;

            case WaveNodeKind.DECIDE:
                AudioManager.INSTANCE.CrossFadeMusicToInstant(AudioManager.INSTANCE.dungeonMusicInfos.First(x => x.dFloor == currentRegion.floor).music);
                particlesDecide.Play();
                particlesExplodeEnemyWave.Stop(true);
                particlesCollectRelics.Stop(true);
                particlesCurse.Stop(true);
                particlesEnemyWave.Stop(true);

                textDecide.gameObject.SetActive(true);
                pointLight.color = Color.green;
                break;
        }
    }

    /// <summary>
    /// Picks a random free spawn point whose tile suits the enemy; free means no enemy or a dead
    /// one. Flying enemies accept any non-wall tile, walkers only ground or raised ground, and both
    /// need no attachment. Returns null when none fit, and the graph loop retries every frame.
    /// </summary>
    private ArenaManager.SpawnPosition GetRandomPositionInArena(bool isFlyingEnemy)
    {
        var spawnsToUse = _spawnPositions
            .Where(x => x.correspondingEnemy == null || x.correspondingEnemy.isDead)
            .ToArray();
        if (isFlyingEnemy)
        {
            spawnsToUse = spawnsToUse
                .Where(x =>
                    x.correspondingUniversalTile.currentTileShape != ArenaUniversalTile.TILE_SHAPE.WALL &&
                    x.correspondingUniversalTile.currentTileAttachment == TILE_SHAPE_ATTACHMENT.NONE)
                .ToArray();
        }
        else
        {
            spawnsToUse = spawnsToUse
                .Where(x =>
                    (x.correspondingUniversalTile.currentTileShape == ArenaUniversalTile.TILE_SHAPE.GROUND ||
                     x.correspondingUniversalTile.currentTileShape ==
                     ArenaUniversalTile.TILE_SHAPE.RAISED_GROUND) &&
                    x.correspondingUniversalTile.currentTileAttachment == TILE_SHAPE_ATTACHMENT.NONE)
                .ToArray();
        }


        if (spawnsToUse.Length == 0)
        {
            return null;
        }

        return spawnsToUse[UnityEngine.Random.Range(0, spawnsToUse.Length)];
    }

    /// <summary>
    /// Authority only. The point is reserved at once with the local player's LivingBase so it is
    /// not picked again during the spawn animation; the callback replaces it with the real enemy.
    /// The callback also tracks the enemy, hooks its death and transform events, parents it to the
    /// world generator, widens AI detection to 999 and scales health.
    /// </summary>
    private void SpawnEnemy(GameObject objToSpawn, ArenaManager.SpawnPosition spawnPosition, Vector3 desiredPosition)
    {
        if (!HasStateAuthority)
        {
            return;
        }

        spawnPosition.correspondingEnemy = GI.playerLiving;
        // With no living players nothing spawns and the alive counter is left as it was.
        if (GI.GetAllAlivePlayers().Count <= 0)
        {
            return;
        }

        var spawnObject = GameHandler.INSTANCE.QueueInstantiate(enemySpawnObject, desiredPosition, Quaternion.identity);
        var enemySpawn = spawnObject.GetComponent<EnemySpawnPosition>();

        enemySpawn.SpawnEnemyWithAnimation(objToSpawn, spawnedEnemy =>
        {
            _spawnedEnemies.Add(spawnedEnemy);

            var livingBase = spawnedEnemy.GetComponent<LivingBase>();
            livingBase.DeathEventNetwork += OnDeathEventNetwork;
            livingBase.LivingBaseTransformed += SpawnedEnemyTransformed;

            spawnPosition.correspondingEnemy = livingBase;
            spawnedEnemy.transform.parent = GI.currentWorldGenerator.transform;
            var ai = spawnedEnemy.GetComponent<AI>();
            if (ai)
            {
                ai.looseDistance = 999;
                ai.recognitionDistance = 999;
            }

            // Health is scaled after a 0.25s delay and then refilled to the new maximum. The value
            // is clamped to 32767 before the cast back to short.
            RunInSeconds(() =>
            {
                // Example: 100 max health at multiplier 1.8 becomes 180; 20000 would give 36000
                // and be clamped.
                livingBase.MaxHealth = (short)Mathf.Min(livingBase.MaxHealth * runtimeValues.enemyHealthMultiplier, short.MaxValue);
                livingBase.Health = livingBase.MaxHealth;
            }, 0.25f);
        });

        // Counted before the animation finishes, so the concurrency cap and end-of-wave wait treat
        // the enemy as alive right away.
        _existingSpawnPositions.Add(enemySpawn);
        _enemiesAlive++;
    }

    /// <summary>
    /// Moves tracking and both event handlers to the replacement so its death still lowers the
    /// alive count and it can still be cleared later.
    /// </summary>
    private void SpawnedEnemyTransformed(LivingBase old, LivingBase newLiving)
    {
        _spawnedEnemies.Remove(old.gameObject);
        _spawnedEnemies.Add(newLiving.gameObject);

        old.DeathEventNetwork -= OnDeathEventNetwork;
        old.LivingBaseTransformed -= SpawnedEnemyTransformed;
        newLiving.DeathEventNetwork += OnDeathEventNetwork;
        newLiving.LivingBaseTransformed += SpawnedEnemyTransformed;
    }

    /// <summary>
    /// Unhooks the dead enemy so this handler does not run for it again. Enemies that stay in the
    /// scene remain in _spawnedEnemies so ClearSpawnedEnemies can delete them later. Kills only
    /// change while the network object is valid, since the counter is a networked property.
    /// </summary>
    private void OnDeathEventNetwork(LivingBase l)
    {
        l.DeathEventNetwork -= OnDeathEventNetwork;
        l.LivingBaseTransformed -= SpawnedEnemyTransformed;
        if (l.destroyOnDeath)
        {
            _spawnedEnemies.Remove(l.gameObject);
        }

        _enemiesAlive--;
        if (Object == null || !Object.IsValid) return;
        networkedCurrentKills++;
        textCurrentKills.text = $"{networkedCurrentKills}";
    }

    /// <summary>
    /// Proxies refresh the kill text every 80th frame from the networked value; the authority
    /// updates it on each death.
    /// </summary>
    private void Update()
    {
        if (Time.frameCount % 80 == 0)
        {
            if (!HasStateAuthority)
            {
                textCurrentKills.text = $"{networkedCurrentKills}";
            }
        }
    }

    /// <summary>
    /// Rebuilds the rule map from a wave's tile states. Pairs are read up to the shorter of rules
    /// and shapes, and ceilingHeights and attachments are indexed with the same i. Empty rules are
    /// skipped and a repeated rule keeps its last entry. A null wave or missing data leaves the map
    /// empty, so every tile falls back to plain ground.
    /// </summary>
    private void BuildCurrentTileShapeMap(ArenaWaves.ArenaWave wave)
    {
        _currentTileShapesByRule.Clear();

        if (wave == null) return;
        var data = wave.tileStates;
        if (data == null || data.rules == null || data.shapes == null) return;

        var count = Mathf.Min(data.rules.Length, data.shapes.Length);
        for (var i = 0; i < count; i++)
        {
            var rule = data.rules[i];
            if (string.IsNullOrEmpty(rule)) continue;
            _currentTileShapesByRule[rule] = (data.shapes[i], data.ceilingHeights[i], data.attachments[i]);
        }
    }

    /// <summary>
    /// Empty rules and rules absent from the map both give ground with ceiling height 6 and no
    /// attachment.
    /// </summary>
    public (ArenaUniversalTile.TILE_SHAPE shape, int ceilingHeight, TILE_SHAPE_ATTACHMENT attachment)
        GetCurrentTileShapeForRule(string customRule)
    {
        if (string.IsNullOrEmpty(customRule))
        {
            return (ArenaUniversalTile.TILE_SHAPE.GROUND, 6, TILE_SHAPE_ATTACHMENT.NONE);
        }

        if (_currentTileShapesByRule != null && _currentTileShapesByRule.TryGetValue(customRule, out var match))
        {
            return match;
        }

        return (ArenaUniversalTile.TILE_SHAPE.GROUND, 6, TILE_SHAPE_ATTACHMENT.NONE);
    }

    /// <summary>
    /// Deletes every tracked enemy still present and empties the set; the graph loop calls it
    /// before a region change.
    /// </summary>
    private void ClearSpawnedEnemies()
    {
        ADVRLogger.LogEditor($"Clearing {_spawnedEnemies.Count} spawned arena enemies");
        foreach (var enemy in _spawnedEnemies)
        {
            if (enemy == null) continue;
            GI.Delete(enemy);
        }

        _spawnedEnemies.Clear();
    }

    /// <summary>
    /// Sent to all peers including the authority, so each runs the region blend locally.
    /// </summary>
    [Rpc(sources: RpcSources.StateAuthority, targets: RpcTargets.All)]
    private void RpcInitRegionChange(DUNGEON_FLOOR region)
    {
        StartCoroutine(DoRegionChange(region));
    }

    /// <summary>
    /// Blends the world from the current region to the given one over about 3.5 seconds. The
    /// current region is found by the generator's base material, and its decorator prefab names
    /// decide which objects to remove. Renderers with the old material get the new one and
    /// removable objects are destroyed, both ordered by distance from the manager so the change
    /// spreads outward. Proxies also recolour door frame meshes.
    /// </summary>
    public IEnumerator DoRegionChange(DUNGEON_FLOOR region)
    {
        // Spawn animation objects from earlier waves are removed first.
        foreach (var existingSpawnPosition in _existingSpawnPositions.Where(existingSpawnPosition => existingSpawnPosition != null))
        {
            Destroy(existingSpawnPosition.gameObject);
        }

        var oldRegion = regionChanges.First(x => x.regionMaterial == GI.currentWorldGenerator.generationDetails.baseMaterial);
        var newRegion = regionChanges.First(x => x.floor == region);

        var newWorldGen = GI.worldGeneratorList.First(x =>
            x.generationDetails.baseMaterial == newRegion.regionMaterial);
        var oldWorldGen = GI.worldGeneratorList.First(x =>
            x.generationDetails.baseMaterial == oldRegion.regionMaterial);
        var objectNamesToRemove = GetRegionObjectNames(oldWorldGen);

        var meshRenderers = GI.currentWorldGenerator.transform.GetComponentsInChildren<MeshRenderer>(true)
            .Where(x => x.sharedMaterial == oldRegion.regionMaterial);

        // add walls
        if (!HasStateAuthority)
        {
            try
            {
                // Renderers under the door parents except TextMeshPro labels; a failure is written
                // to the console and the blend goes on without them.
                var doorTransforms = _doorsInArena.Where(x => x != null).Select(x => x.transform.parent).ToArray();
                var wallMeshRenderers = doorTransforms
                    .SelectMany(x => x.GetComponentsInChildren<MeshRenderer>(true).Where(meshRenderer =>
                        meshRenderer.GetComponent<TextMeshPro>() == null)).ToArray();
                meshRenderers = meshRenderers.Concat(wallMeshRenderers);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        var meshRenderersToChange = meshRenderers.OrderBy(x =>
            Vector3.Distance(x.transform.position, transform.position)).ToArray();
        // Yields a frame between the heavy scene queries.
        yield return null;

        var allGeneratorObjects = GI.currentWorldGenerator.transform.GetComponentsInChildren<MeshRenderer>();
        var decoLayer = LayerMask.NameToLayer("Deco");
        var nonStaticLayer = LayerMask.NameToLayer("NonStatic");
        // Matches by name containment, so spawned copies whose names include a prefab name are
        // caught, but only on the Deco or NonStatic layer.
        var allChildrenToRemove = objectNamesToRemove
            .SelectMany(objectName => allGeneratorObjects.Where(x =>
                x.gameObject.name.Contains(objectName) &&
                (x.gameObject.layer == decoLayer || x.gameObject.layer == nonStaticLayer)))
            .OrderBy(x => Vector3.Distance(x.transform.position, transform.position))
            .ToArray();
        yield return null;

        ADVRLogger.Log($"Found {meshRenderersToChange.Length} objects to change region");
        ADVRLogger.Log($"Found {allChildrenToRemove.Length} objects to remove");
        // Both lists are walked in one loop by index, so the longer one sets the step count.
        var allObjects = Mathf.Max(meshRenderersToChange.Length, allChildrenToRemove.Length);

        // set visuals early:
        GI.currentWorldGenerator.generationDetails.baseMaterial = newWorldGen.generationDetails.baseMaterial;
        GI.currentWorldGenerator.generationDetails.grassMaterial = newWorldGen.generationDetails.grassMaterial;
        GI.currentWorldGenerator.generationDetails.colormapMaterial = newWorldGen.generationDetails.colormapMaterial;
        var lastEffectTime = 0f;

        const float regionChangeTimeSeconds = 3.5f;

        const float objectsPerTickSize = 20f;
        // Objects per second to finish in 3.5 seconds, then per 1/20-second tick. Example: 700
        // objects give 200 per second and ceil(200 / 20) = 10 per tick, so 70 waits of 0.05
        // seconds take 3.5 seconds. Zero objects means the loop does not run.
        var divisorAmount = (allObjects / regionChangeTimeSeconds);
        var objectsCompletedPerTick = (int)Mathf.Ceil((divisorAmount) / objectsPerTickSize);
        var main = particlesRegionChange.main;
        main.startColor = new ParticleSystem.MinMaxGradient(newRegion.particleColor);
        ADVRLogger.Log($"Changing region in {regionChangeTimeSeconds} seconds with {divisorAmount} objects per second ({objectsCompletedPerTick} per tick)");
        var skippedOverCount = 0;
        for (var i = 0; i < allObjects; i++)
        {
            if (i < meshRenderersToChange.Length)
            {
                var toBlend = meshRenderersToChange[i];
                if (toBlend == null) continue;

                // The sound plays at most every 0.1 seconds and not while a saved run is loading.
                if (Time.time - lastEffectTime > 0.1f && !GI.runSaveManager.isInLoadRoutine)
                {
                    AudioManager.INSTANCE.PlaySoundLocal("boss_queen_fly_spit", toBlend.transform.position);
                    lastEffectTime = Time.time;
                }

                toBlend.sharedMaterial = newRegion.regionMaterial;

                particlesRegionChange.transform.position = toBlend.transform.position;
                particlesRegionChange.Emit(20);
            }

            if (i < allChildrenToRemove.Length)
            {
                var toRemove = allChildrenToRemove[i];
                if (toRemove == null) continue;
                particlesRegionChange.transform.position = toRemove.transform.position;
                particlesRegionChange.Emit(20);
                // Networked objects are left in place; only local objects are destroyed here.
                var netObj = toRemove.GetComponent<NetworkObject>();
                if (netObj == null)
                {
                    Destroy(toRemove.gameObject);
                }
            }

            var waitTime = 1f / objectsPerTickSize;
            // While a saved run loads, batches run with no delay.
            if (GI.runSaveManager.isInLoadRoutine)
            {
                waitTime = 0f;
            }

            skippedOverCount++;
            if (skippedOverCount < objectsCompletedPerTick) continue;
            skippedOverCount = 0;
            yield return new WaitForSeconds(waitTime);
        }

        // Recorded only after the whole blend, so region lookups keep the old region until then.
        runtimeValues.currentRegion = region;
    }

    /// <summary>
    /// Collects the prefab names each decorator component of the generator can place: vegetation,
    /// wall decorations, wall objects and ceiling vegetation. Missing components add nothing, and
    /// names may repeat.
    /// </summary>
    internal static string[] GetRegionObjectNames(WorldGeneratorEvolved worldGenerator)
    {
        var objectNames = new List<string>();

        var vegetater = worldGenerator.GetComponent<Vegetater>();
        if (vegetater)
        {
            objectNames.AddRange(vegetater.vegetationInfos
                .SelectMany(x => x.vegetationObjects)
                .Select(x => x.gameObject.name));
        }

        var wallDecorator = worldGenerator.GetComponent<WallDecorator>();
        if (wallDecorator)
        {
            objectNames.AddRange(wallDecorator.decorationInfos
                .SelectMany(x => x.possibleDecos)
                .Select(x => x.gameObject.name));
        }

        var wallPlacer = worldGenerator.GetComponent<WallPlacer>();
        if (wallPlacer)
        {
            objectNames.AddRange(wallPlacer.placeEntries
                .SelectMany(x => x.possibleObjects)
                .Select(x => x.gameObject.name));
        }

        var ceilingDecorator = worldGenerator.GetComponent<CeilingDecorator>();
        if (ceilingDecorator)
        {
            objectNames.AddRange(ceilingDecorator.decorationInfos
                .SelectMany(x => x.vegetationObjects)
                .Select(x => x.gameObject.name));
        }

        return objectNames.ToArray();
    }

    /// <summary>
    /// Loads the saved map of best kills per weapon and mode key, or the null default when nothing
    /// is stored.
    /// </summary>
    public static Dictionary<string, int> GetArenaKillRecords()
    {
        return ES3.Load<Dictionary<string, int>>("arena_kill_records", null, GameHandler.INSTANCE.e3Settings);
    }

    private RegionChange GetRegion(DUNGEON_FLOOR floor)
    {
        return regionChanges.First(x => x.floor == floor);
    }

    /// <summary>
    /// Only vanilla runs count. The key is the weapon id plus _sp or _mp, and a count is saved only
    /// when it beats the stored one. Example: sword_sp holding 35 and a run of 40 kills saves 40; a
    /// run of 35 leaves the save untouched.
    /// </summary>
    public static void TryUpdateArenaKillRecord(string weaponId, int kills, bool singleplayer)
    {
        if (!GameHandler.INSTANCE.IsVanillaRun()) return;

        var killRecords = GetArenaKillRecords() ?? new Dictionary<string, int>();
        var keyToCheck = weaponId + (singleplayer ? "_sp" : "_mp");

        if (killRecords.TryGetValue(keyToCheck, out var currentKillRecord) && currentKillRecord >= kills)
            return;

        killRecords[keyToCheck] = kills;

        ES3.Save("arena_kill_records", killRecords, GameHandler.INSTANCE.e3Settings);
    }

    private void AlterDropTablesForArena()
    {
        // Takes this item out of every drop table once, when the manager spawns.
        GI.dropTableHandler.RemoveObjectFromAllDropTables("item_food_potato");
    }

    /// <summary>
    /// Nearest tile to a point, or null when no tiles are known, as before
    /// InitializeShapeShiftingFields runs.
    /// </summary>
    public ArenaUniversalTile GetClosestUniversalTile(Vector3 position)
    {
        return _currentUniversalTiles.OrderBy(x => Vector3.Distance(x.transform.position, position))
            .FirstOrDefault();
    }

    /// <summary>
    /// Setup runs on every peer; the node loop runs only on the authority. Setup waits 4 seconds,
    /// then gathers tiles, spawn points, doors and shop stands, hooks lock deaths and sets lock
    /// charges. The authority waits a further 2.5 seconds and for any save load to finish before
    /// running nodes.
    /// </summary>
    private IEnumerator ArenaGraphRoutine()
    {
        particlesCollectRelics.Stop();
        particlesCurse.Stop();
        particlesDecide.Stop();
        particlesEnemyWave.Play();

        yield return new WaitForSeconds(4f);
        InitializeShapeShiftingFields();

        if (HasStateAuthority)
        {
            yield return new WaitForSeconds(2.5f);
        }

        // Seed-derived hash for lock charges, advanced with Util.Hash after each use.
        var randHash = Util.Hash(GI.currentWorldGenerator.seed);

        _doorsInArena = FindObjectsByType<DoorPropRoomActivator>(FindObjectsSortMode.None)
            .OrderBy(x => x.transform.position.x)
            .ThenBy(x => x.transform.position.z)
            .ToArray();
        // Counter locks draw charges from this pool without repeats. Example: a hash of 10 picks
        // index 10 % 4 = 2, charge 12, leaving 5, 8 and 18 for the next lock.
        var possibleChargeNumbers = new List<int>() { 5, 8, 12, 18 };

        foreach (var door in _doorsInArena)
        {
            // Only locks this peer has authority over are hooked and given charges.
            if (door.correspondingLock == null || !door.correspondingLock.HasStateAuthority) continue;
            // A lock destroyed in a relic or curse phase opens its door for good and reopens all
            // unlocked doors; in other phases its death changes nothing here.
            door.correspondingLock.GetComponent<LivingBase>().DeathEventNetwork += _ =>
            {
                switch (_currentPhaseType)
                {
                    case WaveNodeKind.RELICS:
                    case WaveNodeKind.CURSES:
                        door.ForceOpen();
                        door.correspondingLock = null;
                        RpcSetArenaDoorsState(true);
                        break;
                }
            };

            if (door.correspondingLock is CounterLock counterLock)
            {
                var chargeNumber = possibleChargeNumbers[randHash % possibleChargeNumbers.Count];
                counterLock.networkedCharges = chargeNumber;
                possibleChargeNumbers.Remove(chargeNumber);
                randHash = Util.Hash(randHash);
            }
        }

        _shopBuyAreas = new List<(BuyItem buyItem, Vector3 point)>();
        var sBuyAreas = FindObjectsByType<BuyItem>(FindObjectsSortMode.None);
        foreach (var item in sBuyAreas)
        {
            _shopBuyAreas.Add((item, item.transform.position));
        }

        // Proxies stop here and follow the run through RPCs and networked properties.
        if (!HasStateAuthority)
        {
            yield break;
        }

        while (GI.runSaveManager.isInLoadRoutine)
        {
            yield return null;
        }

        var currentGuid = networkedCurrentGuid.Value;
        // Reset to the seed hash so node choices start from the same value however many locks drew
        // from it above.
        randHash = Util.Hash(GI.currentWorldGenerator.seed);

        while (!string.IsNullOrEmpty(currentGuid))
        {
            var node = GetGraphNode(currentGuid);
            // An unknown guid ends the loop.
            if (node == null)
            {
                break;
            }

            networkedCurrentGuid = currentGuid;

            var allPlayersInRoom = false;
            // wait for players to get in the arena
            while (allPlayersInRoom == false)
            {
                // Rooms are compared as references; every player must be in the manager's room
                // before the node starts.
                allPlayersInRoom = GI.GetAllPlayers().All(x =>
                    (object)GI.currentWorldGenerator.GetRoomAtRealPos(x.playerController.transform.position) ==
                    GI.currentWorldGenerator.GetRoomAtRealPos(transform.position));
                if (!allPlayersInRoom)
                {
                    yield return new WaitForSeconds(0.25f);
                }
            }

            // Enemy and forced shape-shift nodes close the doors and reshape the arena first,
            // starting proxies and then waiting on the authority's own run.
            switch (node.kind)
            {
                case WaveNodeKind.FORCE_SHAPESHIFT:
                case WaveNodeKind.ENEMIES:
                    RpcSetArenaDoorsState(false);

                    RpcStartShapeShiftingProxiesGraph(node.guid);
                    yield return StartShapeShiftingAuthorityGraph(node.guid);
                    yield return new WaitForSeconds(1f);
                    break;
            }

            switch (node.kind)
            {
                case WaveNodeKind.RELICS:
                case WaveNodeKind.CURSES:
                    // If it's at the center, then move it.
                    if (CheckMoveRelicsOrCurseSpawnTile())
                    {
                        // The graph loop gives the tile four seconds to settle before going on.
                        RpcCheckMoveRelicsOrCurseSpawnTileProxies();
                        // wait for collapse
                        yield return new WaitForSeconds(4f);
                    }

                    break;
            }

            // The very first node gets a two-second pause unless debug speed-up is on.
            if (networkedCurrentWave == 0 && !GI.debugSettings.SpeedUpArenaWaves)
            {
                yield return new WaitForSeconds(2f);
            }

            // Set before the visuals RPC so lock handlers see the new phase; save-and-quit shows
            // only in relic, curse and decide phases.
            _currentPhaseType = node.kind;
            SetSaveAndQuitVisibility(_currentPhaseType is WaveNodeKind.RELICS or WaveNodeKind.CURSES
                or WaveNodeKind.DECIDE);

            RpcUpdateVisualsTo(_currentPhaseType);
            switch (node.kind)
            {
                case WaveNodeKind.ENEMIES:
                    RpcSetArenaDoorsState(false);
                    // select random enemies
                    var selectedSet = ArenaGraphRuntime.PickEnemySet(node, randHash);
                    // A missing set or id list gives an empty list.
                    var selected = selectedSet?.enemyIds != null ? selectedSet.enemyIds.ToList() : new();

                    // Extra enemies scale with the set size for two to four players; one player
                    // adds none. Example: six ids with three players give 4.5, and new-game-plus
                    // level 1 adds 4.5 × 1 × 0.8 = 3.6 for 8.1, truncated to 8 extra spawns.
                    var playerCount = GI.GetAllPlayers().Count;
                    var extraEnemies = playerCount switch
                    {
                        2 => 0.5f * selected.Count,
                        3 => 0.75f * selected.Count,
                        4 => 1f * selected.Count,
                        _ => 0f
                    };

                    if (runtimeValues.newGamePlusLevel > 0)
                    {
                        extraEnemies += (extraEnemies * runtimeValues.newGamePlusLevel) * 0.8f;
                    }

                    // Extra enemies copy non-boss ids only. If the set holds nothing but bosses,
                    // no extra enemies are added.
                    for (var i = 0; i < (int)extraEnemies; i++)
                    {
                        var nonBossEnemies = selected.Where(x => x.Contains("boss") == false).ToList();
                        if (nonBossEnemies.Count == 0) break;
                        selected.Add(nonBossEnemies[UnityEngine.Random.Range(0, nonBossEnemies.Count)]);
                    }

                    // bosses have to be the first enemy in the list to spawn. 
                    selected = selected
                        .OrderBy(x => x != null && x.Contains("boss") ? -1 : UnityEngine.Random.value)
                        .ToList();
                    foreach (var enemyId in selected)
                    {
                        // Each spawn waits the ramped delay, then until the alive count is under
                        // the ramped cap; both are re-read from the current wave number.
                        yield return new WaitForSeconds(runtimeValues.GetAdjustedTimeBetweenEnemySpawns(networkedCurrentWave));
                        if (_enemiesAlive >= runtimeValues.GetAdjustedMaxConcurrentEnemies(networkedCurrentWave))
                        {
                            yield return new WaitUntil(() =>
                                _enemiesAlive < runtimeValues.GetAdjustedMaxConcurrentEnemies(networkedCurrentWave));
                        }

                        // Retries one frame at a time until a fitting spawn point is free.
                        SpawnPosition randomPosition = null;
                        while (randomPosition == null)
                        {
                            var entry = GI.enemyRegistry.GetEntryFromId(enemyId);
                            var isFlyingEnemy = entry != null && entry.isFlyingEnemy;
                            randomPosition = GetRandomPositionInArena(isFlyingEnemy);
                            yield return null;
                        }

                        // if the object has some ground right below it, set the transform below it to that. 
                        var transform1 = randomPosition.position;
                        // Casts from 5.5 units above the spawn point over 10 units, so ground up
                        // to 4.5 units below it is found; the enemy lands 0.01 above the hit.
                        if (Physics.Raycast(
                                new Ray(randomPosition.position + Vector3.up * 5.5f, Vector3.down),
                                out var hit, 10, LayerMask.GetMask("Ground")))
                        {
                            transform1 = hit.point + Vector3.up * 0.01f;
                        }

                        // The registry picks the spawn object for this single id using the current
                        // champion probability.
                        SpawnEnemy(
                            GI.enemyRegistry.GetRandomEnemyFromArray(new string[] { enemyId }, GI.enemyRegistry.GetCurrentChampionProbability()).objToSpawn,
                            randomPosition, transform1
                        );
                        randomPosition = null;
                    }

                    // wait for all enemies to die
                    yield return new WaitUntil(() => _enemiesAlive == 0);
                    // Played once the alive count reaches zero, which includes enemies still in
                    // their spawn animation.
                    AudioManager.INSTANCE.PlaySoundNetwork("arena_finished_wave_sting", transform.position);
                    break;

                case WaveNodeKind.RELICS:
                    yield return new WaitForSeconds(1.25f);
                    RpcSetArenaDoorsState(true);

                    // Per player count, spawnAmount loot entries are rolled and take is passed to
                    // InitializeSpawns. Example: two players get three entries and a take of two.
                    var playerCount2 = GI.GetAllPlayers().Count;
                    (int spawnAmount, int take) arenaSettings = playerCount2 switch
                    {
                        1 => (2, 1),
                        2 => (3, 2),
                        3 => (4, 2),
                        4 => (4, 2),
                        _ => (2, 1)
                    };
                    var extraItems = new List<ArenaWaves.LootWaveWeights.LootWaveEntry>();
                    for (var i = 0; i < arenaSettings.spawnAmount; i++)
                    {
                        // Each roll gets its own seed from kills, slot index and world seed, e.g.
                        // 40 kills and seed 1000 give 1040, 1041 and 1042.
                        extraItems.Add(runtimeValues.lootWaveWeights.GetRandomWeightedLoot(
                            networkedCurrentKills + i + GI.currentWorldGenerator.seed));
                    }

                    podestGroupArenas.InitializeSpawns(extraItems, arenaSettings.take);
                    // Auto-saves after the pickups are placed, then waits until nothing remains to
                    // pick up.
                    yield return StartCoroutine(RunAutoSave());

                    yield return new WaitUntil(() => podestGroupArenas.networkedStuffLeftToPickUp <= 0);
                    yield return new WaitForSeconds(2f);
                    break;
                case WaveNodeKind.REGION_CHANGE:
                    RpcSetArenaDoorsState(false);
                    // An id that does not parse as a floor falls back to the same floor
                    // currentRegion starts with.
                    if (!Enum.TryParse(node.regionId, out DUNGEON_FLOOR region))
                    {
                        region = DUNGEON_FLOOR.OVERGROWN_GATEHOUSE;
                    }

                    ClearSpawnedEnemies();
                    RpcInitRegionChange(region);
                    // Five seconds covers the roughly 3.5-second blend started on every peer.
                    yield return new WaitForSeconds(5f);
                    break;
                case WaveNodeKind.CURSES:
                    // Curse phases restock the shop, open the doors and offer two curse upgrades
                    // with a take of one.
                    RestockShop();
                    RpcSetArenaDoorsState(true);
                    yield return new WaitForSeconds(1f);
                    const int curseAmounts = 2;
                    var curses = new List<ArenaWaves.LootWaveWeights.LootWaveEntry>();
                    for (var i = 0; i < curseAmounts; i++)
                    {
                        curses.Add(new ArenaWaves.LootWaveWeights.LootWaveEntry("item_upgrade_curses", 0f));
                    }

                    podestGroupArenas.InitializeSpawns(curses, 1);
                    yield return StartCoroutine(RunAutoSave());

                    yield return new WaitUntil(() => podestGroupArenas.networkedStuffLeftToPickUp <= 0);
                    break;

                case WaveNodeKind.FORCE_SHAPESHIFT:
                    yield return new WaitForSeconds(1f);
                    break;

                case WaveNodeKind.DECIDE:
                    // Decide nodes always follow the first option's label and resolve the next
                    // node themselves, skipping the weighted pick at the loop end; the wave
                    // counter and hash still advance.
                    RpcSetArenaDoorsState(true);
                    // If the node has decide options, pass the first one down as the preferred label.
                    string chosenLabel = null;
                    if (node.decideOptions != null && node.decideOptions.Length > 0)
                    {
                        chosenLabel = node.decideOptions[0]?.label;
                    }

                    currentGuid = ArenaGraphRuntime.ResolveNext(waveGraph, node.guid, chosenLabel);
                    networkedCurrentWave++;
                    randHash = Util.Hash(randHash);
                    yield return null;
                    continue;
                case WaveNodeKind.NEW_GAME_PLUS:
                    yield return new WaitForSeconds(1f);
                    // Each new-game-plus node makes later enemies 1.8 times tougher and raises the
                    // extra-enemy bonus.
                    runtimeValues.enemyHealthMultiplier *= 1.8f;
                    runtimeValues.newGamePlusLevel++;
                    break;
            }

            // The weighted pick uses the advancing hash, so the same seed takes the same path; an
            // empty result ends the loop.
            currentGuid = ArenaGraphRuntime.ResolveNextDefaultWeighted(waveGraph, node, randHash);
            networkedCurrentWave++;
            randHash = Util.Hash(randHash);
            yield return null;
        }
    }

    /// <summary>
    /// Returns at once when the run cannot or should not be saved; otherwise stores the run and
    /// waits until the save callback has fired.
    /// </summary>
    private IEnumerator RunAutoSave()
    {
        var rsm = GI.runSaveManager;

        if (!rsm.CanSaveRun() || rsm.ShouldSkipAutoSave()) yield break;

        var saved = false;
        rsm.StoreSavedRunForCurrentMode(true, _ => saved = true);

        yield return new WaitUntil(() => saved);
    }

    /// <summary>
    /// Finds a root of the wave graph: the first non-null node that no edge points to. Null edges
    /// and edges without a target are ignored. If every node has an incoming edge, the first node's
    /// guid is used, which is null when that slot is null. An empty graph returns null.
    /// </summary>
    private string ComputeAutoStartGuid()
    {
        if (waveGraph == null || waveGraph.nodes == null || waveGraph.nodes.Length == 0) return null;

        // Build a set of to-guids (nodes that are referenced as targets)
        var hasIncoming = new HashSet<string>();
        if (waveGraph.edges != null)
        {
            for (int i = 0; i < waveGraph.edges.Length; i++)
            {
                var e = waveGraph.edges[i];
                if (e == null || string.IsNullOrEmpty(e.toGuid)) continue;
                hasIncoming.Add(e.toGuid);
            }
        }

        // Pick the first node that has no incoming edges
        for (int i = 0; i < waveGraph.nodes.Length; i++)
        {
            var n = waveGraph.nodes[i];
            if (n == null) continue;
            if (!hasIncoming.Contains(n.guid)) return n.guid;
        }

        // Fallback: first node
        return waveGraph.nodes[0]?.guid;
    }

    /// <summary>
    /// Linear search by guid; null when the graph, its nodes or a match are missing.
    /// </summary>
    private WaveNode GetGraphNode(string guid)
    {
        if (waveGraph == null || waveGraph.nodes == null) return null;
        for (int i = 0; i < waveGraph.nodes.Length; i++)
        {
            var n = waveGraph.nodes[i];
            if (n != null && n.guid == guid) return n;
        }
        return null;
    }

    /// <summary>
    /// Proxies only; the authority has already run the check itself.
    /// </summary>
    [Rpc(sources: RpcSources.StateAuthority, targets: RpcTargets.Proxies)]
    private void RpcCheckMoveRelicsOrCurseSpawnTileProxies()
    {
        CheckMoveRelicsOrCurseSpawnTile();
    }

    /// <summary>
    /// Looks up the tile at the manager's position and the current shape for its rule. If that
    /// leaves no clear ground there, namely a ceiling of 2 or less, any shape but ground or any
    /// attachment, the nearest universal tile is set to ground with ceiling 6 and no attachment,
    /// and true is returned.
    /// </summary>
    public bool CheckMoveRelicsOrCurseSpawnTile()
    {
        var tileBelowPlayer = GI.currentWorldGenerator.GetTileAtRealPos(transform.position);
        var currentLevelShape = GetCurrentTileShapeForRule(tileBelowPlayer.customRule);
        if (currentLevelShape.ceilingHeight <= 2 ||
            currentLevelShape.shape != ArenaUniversalTile.TILE_SHAPE.GROUND ||
            currentLevelShape.attachment != TILE_SHAPE_ATTACHMENT.NONE)
        {
            var starterTile = GetClosestUniversalTile(transform.position);
            starterTile.SetShape(ArenaUniversalTile.TILE_SHAPE.GROUND, 6, TILE_SHAPE_ATTACHMENT.NONE);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Same rules as BuildCurrentTileShapeMap, reading the node's tile states; a null node or
    /// missing data leaves every tile at plain ground.
    /// </summary>
    private void BuildCurrentTileShapeMapFromGraph(WaveNode node)
    {
        _currentTileShapesByRule.Clear();
        if (node == null) return;
        var data = node.tileStates;
        if (data == null || data.rules == null || data.shapes == null) return;
        var count = Mathf.Min(data.rules.Length, data.shapes.Length);
        for (var i = 0; i < count; i++)
        {
            var rule = data.rules[i];
            if (string.IsNullOrEmpty(rule)) continue;
            _currentTileShapesByRule[rule] = (data.shapes[i], data.ceilingHeights[i], data.attachments[i]);
        }
    }

    /// <summary>
    /// Proxies rebuild the map for the node and shape-shift without anyone waiting on them.
    /// </summary>
    [Rpc(sources: RpcSources.StateAuthority, targets: RpcTargets.Proxies)]
    private void RpcStartShapeShiftingProxiesGraph(string nodeGuid)
    {
        var node = GetGraphNode(nodeGuid);
        BuildCurrentTileShapeMapFromGraph(node);
        StartCoroutine(DoShapeShiftingRoutine());
    }

    /// <summary>
    /// Appends the arena state to the run data lists without clearing them. Each door is stored by
    /// position with its charges for counter locks, 1 for other locks and 0 when unlocked. Chests
    /// store position, whether unlocked and whether the name contains golden. Relics store item id
    /// and position, skipping shop items, items within 5 units of the manager and items with no
    /// rolled id.
    /// </summary>
    public void SaveExtraObjectsAndRelicState(RunSaveManager.SavedRun.ArenaRunData runData)
    {
        // get all door states 
        var worldGenObjects = FindObjectsByType<ItemUpgrade>(FindObjectsSortMode.None);
        var chestObjects = FindObjectsByType<Chest>(FindObjectsSortMode.None);
        var doorStates = runData.ArenaDoorStates;
        foreach (var door in _doorsInArena)
        {
            if (door.correspondingLock != null)
            {
                if (door.correspondingLock is CounterLock counterLock)
                {
                    doorStates.Add((door.transform.position, counterLock.networkedCharges));
                }
                else
                {
                    doorStates.Add((door.transform.position, 1));
                }
            }
            else
            {
                doorStates.Add((door.transform.position, 0));
            }
        }

        var chestStates = runData.ArenaChestStates;
        foreach (var chest in chestObjects)
        {
            var pos = chest.transform.position;
            var isGolden = chest.name.Contains("golden");
            var unlocked = chest.correspondingLock == null;
            chestStates.Add((pos, unlocked, isGolden));
        }

        var relicStates = runData.ArenaRelicStates;
        foreach (var obj in worldGenObjects)
        {
            if (obj.currentlyInShop) continue;
            if (Vector3.Distance(obj.transform.position, transform.position) < 5f) continue;
            var itemId = obj.rolledItem?.id;
            if (itemId != null)
            {
                var pos = obj.transform.position;
                relicStates.Add((itemId, pos));
            }
        }
    }
}
