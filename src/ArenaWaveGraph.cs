/*
 * Editable asset that describes arena waves as a graph: nodes joined by edges, a start node,
 * relics to block, perceived difficulty per enemy, and loot weights. The difficulty and relic
 * helpers treat null arrays as empty. They change an array by copying it into a list and back, so
 * each change assigns a fresh array rather than growing the old one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[CreateAssetMenu(fileName = "ArenaWaveGraph", menuName = "Scriptable Objects/Arena Wave Graph")]
public class ArenaWaveGraph : ScriptableObject
{
    /// <summary>
    /// Guid of the node the graph starts from; edges refer to nodes by guid too.
    /// </summary>
    public string startNodeGuid;
    public WaveNode[] nodes = Array.Empty<WaveNode>();
    public WaveEdge[] edges = Array.Empty<WaveEdge>();
    public string[] blockedRelics = Array.Empty<string>();
    public EnemyDifficultyEntry[] perceivedDifficultyEntries = Array.Empty<EnemyDifficultyEntry>();
    /// <summary>
    /// Starts with the six-entry default loot table defined in ArenaWaves.LootWaveWeights.
    /// </summary>
    public ArenaWaves.LootWaveWeights lootWeights = new ArenaWaves.LootWaveWeights();

    // --- Enemy difficulty read/write ---

    public float GetEnemyDifficulty(string enemyId)
    {
        // A linear scan in which the first matching entry wins and null entries are skipped; an
        // empty id, a null array or no match gives 0.
        if (string.IsNullOrEmpty(enemyId) || perceivedDifficultyEntries == null) return 0f;
        for (int i = 0; i < perceivedDifficultyEntries.Length; i++)
        {
            var entry = perceivedDifficultyEntries[i];
            if (entry != null && entry.enemyId == enemyId) return entry.perceivedDifficulty;
        }
        return 0f;
    }

    public void SetEnemyDifficulty(string enemyId, float value)
    {
        if (string.IsNullOrEmpty(enemyId)) return;
        // Clamped to the range 0 to 1,000,000, so -5 becomes 0.
        value = Mathf.Clamp(value, 0f, 1000000f);
        if (perceivedDifficultyEntries == null) perceivedDifficultyEntries = new EnemyDifficultyEntry[0];
        for (int i = 0; i < perceivedDifficultyEntries.Length; i++)
        {
            var entry = perceivedDifficultyEntries[i];
            // An existing entry is updated in place; otherwise a new entry is appended at the end.
            if (entry != null && entry.enemyId == enemyId)
            {
                entry.perceivedDifficulty = value;
                perceivedDifficultyEntries[i] = entry;
                return;
            }
        }
        var list = new List<EnemyDifficultyEntry>(perceivedDifficultyEntries);
        list.Add(new EnemyDifficultyEntry { enemyId = enemyId, perceivedDifficulty = value });
        perceivedDifficultyEntries = list.ToArray();
    }

    // --- Blocked relics ---

    public bool IsRelicBlocked(string relicId)
    {
        if (string.IsNullOrEmpty(relicId)) return false;
        // Uses exact, case-sensitive string comparison.
        return blockedRelics != null && blockedRelics.Length > 0 && blockedRelics.Any(id => id == relicId);
    }

    public void SetRelicBlocked(string relicId, bool blocked)
    {
        if (string.IsNullOrEmpty(relicId)) return;
        if (blockedRelics == null) blockedRelics = new string[0];
        int idx = -1;
        for (int i = 0; i < blockedRelics.Length; i++)
        {
            // Only the first occurrence is found, so with duplicate ids a single removal deletes
            // one copy.
            if (blockedRelics[i] == relicId) { idx = i; break; }
        }
        if (blocked)
        {
            // Adding an id that is already present, or removing one that is absent, leaves the
            // array untouched.
            if (idx >= 0) return;
            var list = new List<string>(blockedRelics);
            list.Add(relicId);
            blockedRelics = list.ToArray();
        }
        else
        {
            if (idx < 0) return;
            var list = new List<string>(blockedRelics);
            list.RemoveAt(idx);
            blockedRelics = list.ToArray();
        }
    }

    // --- Inner types ---

    [Serializable]
    public class WaveEdge
    {
        /// <summary>
        /// Connects two nodes by guid; portKey identifies the port on the source node.
        /// </summary>
        public string fromGuid; public string portKey; public string toGuid;
    }

    [Serializable]
    public class EnemyDifficultyEntry
    {
        public string enemyId; public float perceivedDifficulty;
    }
}
