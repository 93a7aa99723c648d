using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

/// <summary>
/// A point where an enemy appears. The world generator places one per enemy spawn of a room with
/// the enemies that may come there; in the dungeon the master client spawns one of them when a
/// player comes near (sealed rooms spawn their waves through PlayerLiving instead). Arena, bosses
/// and events spawn given enemies through it with the spawn effect.
/// </summary>
public class EnemySpawnPosition : MonoBehaviour
{
    private const float ACTIVATION_DISTANCE = 12f;

    public List<EnemyRegistry.EnemyRegistryEntry> enemyEntries = new List<EnemyRegistry.EnemyRegistryEntry>();
    public int spawnOption;

    [Header("Spawning")] public GameObject spawnEffect;
    public float spawnDelay = 1f;

    [Header("Room editor")] public TextMeshPro modderInfoText;

    [NonSerialized] public RoomCreator.RoomFile correspondingRoom;

    private bool _hasSpawned;

    private GameHandler GI => GameHandler.INSTANCE;

    private void Start()
    {
        if (!GI) return;

        var lGenerator = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position);
        if (lGenerator) correspondingRoom = lGenerator.GetRoomAtRealPos(transform.position);
    }

    private void Update()
    {
        if (_hasSpawned || enemyEntries.Count == 0 || !GI || ModdingHandlerRooms.INSTANCE || !GI.IsMasterClient()) return;
        if (correspondingRoom == null || correspondingRoom.type == RoomTypes.SEALED) return;
        if (!GI.GetAllAlivePlayers().Any(x => Vector3.Distance(x.playerLiving.transform.position, transform.position) < ACTIVATION_DISTANCE)) return;

        _hasSpawned = true;
        // The enemy is chosen from the spawn's position, so every run of a seed picks the same one.
        var lEnemy = GI.enemyRegistry.GetRandomEnemyFromList(enemyEntries, GI.enemyRegistry.GetCurrentChampionProbability(), Util.GetHashFromPosition(transform.position));
        if (lEnemy != null) SpawnEnemyWithAnimation(lEnemy.objToSpawn, null);
    }

    /// <summary>
    /// Spawns the enemy here at once and returns it (null for a missing prefab).
    /// </summary>
    public GameObject SpawnEnemy(GameObject pEnemyPrefab)
    {
        return GI.QueueInstantiate(pEnemyPrefab, transform.position, transform.rotation);
    }

    /// <summary>
    /// Plays the spawn effect, spawns the enemy after spawnDelay and hands it to the callback.
    /// </summary>
    public void SpawnEnemyWithAnimation(GameObject pEnemyPrefab, Action<GameObject> pOnSpawned)
    {
        StartCoroutine(SpawnRoutine());

        IEnumerator SpawnRoutine()
        {
            if (spawnEffect) Instantiate(spawnEffect, transform.position, Quaternion.identity);
            yield return new WaitForSeconds(spawnDelay);

            GameObject lEnemy = SpawnEnemy(pEnemyPrefab);
            if (lEnemy) pOnSpawned?.Invoke(lEnemy);
        }
    }

    /// <summary>
    /// Shows the room editor which enemies and spawn option this spawn has.
    /// </summary>
    public void UpdateModderInfos(EnemyRegistry.EnemyRegistryEntry[] pEntries)
    {
        if (modderInfoText) modderInfoText.text = string.Join("\n", pEntries.Select(x => x.registryId)) + "\noption " + spawnOption;
    }
}
