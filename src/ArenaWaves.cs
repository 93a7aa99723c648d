/*
 * Asset that holds arena waves in groups, where each wave has a type, string entries and a
 * tile-state snapshot. It also holds perceived difficulty per enemy, blocked relics and a weighted
 * loot table. LootWaveWeights picks a loot entry from a hash by walking through the cumulative
 * weights. The difficulty and relic helpers read null arrays as empty and replace the array with a
 * rebuilt copy on each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[CreateAssetMenu(fileName = "ArenaWaves", menuName = "Scriptable Objects/ArenaWaves")]
public class ArenaWaves : ScriptableObject
{
    [System.Serializable]
    public class LootWaveWeights
    {
        [System.Serializable]
        public class LootWaveEntry
        {
            public string lootObject;
            public float weight;

            public LootWaveEntry(string lootObject, float weight)
            {
                this.lootObject = lootObject;
                this.weight = weight;
            }
        }

        /// <summary>
        /// Weights are relative, not percentages: the six defaults add up to 983, so the upgrade
        /// entry at 750 is picked about 76% of the time.
        /// </summary>
        public LootWaveEntry[] possibleLoots = new LootWaveEntry[] {
            new LootWaveEntry("item_food_potato", 100f),
            new LootWaveEntry("item_food_apple", 35f),
            new LootWaveEntry("item_food_steak", 15f),
            new LootWaveEntry("item_food_dragonfruit", 3f),
            new LootWaveEntry("item_upgrade_all", 750f),
            new LootWaveEntry("item_orb", 80f)
        };

        public float GetWeight(string lootObject)
        {
            // First throws InvalidOperationException when no entry has that name; null entries are
            // skipped.
            return possibleLoots.First(x => x != null && x.lootObject == lootObject).weight;
        }

        /// <summary>
        /// Changes only the first matching entry; an unknown name is ignored and no entry is added.
        /// </summary>
        public void SetWeight(string lootObject, float weight)
        {
            for (int i = 0; i < possibleLoots.Length; ++i)
            {
                if (possibleLoots[i] != null && possibleLoots[i].lootObject == lootObject)
                {
                    possibleLoots[i].weight = weight;
                    break;
                }
            }
        }

        public LootWaveEntry GetRandomWeightedLoot(int hash)
        {
            // The hashed value is reduced modulo the total weight, and the loop subtracts each
            // weight until val falls inside one. With the defaults, val 140 passes potato
            // (140-100=40) and apple (40-35=5) and lands on steak, since 5 < 15.
            float totalWeight = possibleLoots.Sum(x => x.weight);
            float val = Util.Hash(hash) % totalWeight;
            foreach (LootWaveEntry loot in possibleLoots)
            {
                float chance = loot.weight;
                if (val < chance)
                {
                    return loot;
                }
                val -= chance;
            }

            // Reached when no entry catches val, for example with an empty table or a total weight
            // of zero.
            return null;
        }
    }

    [System.Serializable]
    public class ArenaWaveGroup
    {
        public ArenaWave[] waves;
    }

    [System.Serializable]
    public class ArenaWave
    {
        [System.Serializable]
        public class ArenaTileStateData
        {
            public int width;
            public int height;
            public int minX;
            public int minY;
            public string signature;
            public ArenaUniversalTile.TILE_SHAPE[] shapes;
            public string[] rules;
            public int[] ceilingHeights;
            public TILE_SHAPE_ATTACHMENT[] attachments;
        }

        public WaveType waveType;
        public string[] entries;
        /// <summary>
        /// The nested tile-state type matches the top-level ArenaTileStateData field for field but
        /// is a separate type, so the two are not interchangeable.
        /// </summary>
        public ArenaTileStateData tileStates;
    }

    public enum WaveType
    {
        ENEMIES,
        RELICS,
        REGION_CHANGE,
        DECIDE,
        CURSES,
        FORCE_SHAPESHIFT,
        NEW_GAME_PLUS
    }

    [System.Serializable]
    public class EnemyDifficultyEntry
    {
        public string enemyId;
        public float perceivedDifficulty;
    }

    public ArenaWaveGroup[] waveGroups;
    public EnemyDifficultyEntry[] perceivedDifficultyEntries;
    public string[] blockedRelics;

    /// <summary>
    /// Returns the perceived difficulty stored for a given enemy id.
    /// Returns 0 if no entry exists for it.
    /// </summary>
    public float GetEnemyDifficulty(string enemyId)
    {
        // Null entries are skipped and the first match wins.
        if (string.IsNullOrEmpty(enemyId) || perceivedDifficultyEntries == null)
            return 0f;
        for (int i = 0; i < perceivedDifficultyEntries.Length; i++)
        {
            var entry = perceivedDifficultyEntries[i];
            if (entry != null && entry.enemyId == enemyId)
                return entry.perceivedDifficulty;
        }
        return 0f;
    }

    /// <summary>
    /// Sets the perceived difficulty for a given enemy id, adding a new entry at the end if not already present.
    /// </summary>
    public void SetEnemyDifficulty(string enemyId, float value)
    {
        if (string.IsNullOrEmpty(enemyId)) return;
        // For example, 2,500,000 is stored as 1,000,000 and any negative value as 0.
        value = Mathf.Clamp(value, 0f, 1000000f);

        if (perceivedDifficultyEntries == null)
            perceivedDifficultyEntries = new EnemyDifficultyEntry[0];

        for (int i = 0; i < perceivedDifficultyEntries.Length; i++)
        {
            var entry = perceivedDifficultyEntries[i];
            if (entry != null && entry.enemyId == enemyId)
            {
                entry.perceivedDifficulty = value;
                perceivedDifficultyEntries[i] = entry;
                return;
            }
        }

        // Copies into a list, appends and assigns a fresh array, so code that still holds the old
        // array does not see the new entry.
        var list = new System.Collections.Generic.List<EnemyDifficultyEntry>(perceivedDifficultyEntries);
        list.Add(new EnemyDifficultyEntry { enemyId = enemyId, perceivedDifficulty = value });
        perceivedDifficultyEntries = list.ToArray();
    }

    /// <summary>
    /// Returns whether the given relic id is currently blocked in this collection.
    /// </summary>
    public bool IsRelicBlocked(string relicId)
    {
        if (string.IsNullOrEmpty(relicId))
            return false;

        // Uses exact string comparison; a null array reads as not blocked.
        return blockedRelics != null && blockedRelics.Length > 0 && blockedRelics.Any(id => id == relicId);
    }

    /// <summary>
    /// Sets or clears a block for the given relic id in this collection.
    /// When blocked is true the relic id is added (if not already present);
    /// when false it is removed (if present).
    /// </summary>
    public void SetRelicBlocked(string relicId, bool blocked)
    {
        if (string.IsNullOrEmpty(relicId))
            return;

        if (blockedRelics == null)
            blockedRelics = new string[0];

        int index = -1;
        // Stops at the first match, so with duplicate ids each call removes only one copy.
        for (int i = 0; i < blockedRelics.Length; ++i)
        {
            if (blockedRelics[i] == relicId)
            {
                index = i;
                break;
            }
        }

        if (blocked)
        {
            // Add if missing
            if (index >= 0)
                return;

            // The array is rebuilt as a new one rather than resized in place.
            var list = new List<string>(blockedRelics);
            list.Add(relicId);
            blockedRelics = list.ToArray();
        }
        else
        {
            // Remove if present
            if (index < 0)
                return;

            var list = new List<string>(blockedRelics);
            list.RemoveAt(index);
            blockedRelics = list.ToArray();
        }
    }
}
