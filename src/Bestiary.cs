/*
 * Keeps a static map from enemy living id to how many times the player has killed that enemy,
 * persisted with ES3 under the "bestiary" key. GenerateInitialBestiary rebuilds the key set from
 * the enemy registry, adding zero counts for newly listed enemies and dropping ids no longer
 * listed. Because it saves at its end, calling it before LoadKillCounts would overwrite stored
 * counts with whatever is in memory. RecordKill saves after every kill, but SetKillCount only
 * changes memory until the next save. A WattleScript callback overload exposes the counts to
 * scripts as a table.
 */
using System.Collections.Generic;
using System.Linq;

public class Bestiary
{
    private static Dictionary<string, int> _enemyKillCount = new();

    public static void GenerateInitialBestiary()
    {
        // The set keeps a prefab once even if several registry entries or possibilities spawn it.
        HashSet<UnityEngine.GameObject> lEnemyPossibilities = new();
        foreach (EnemyRegistry.EnemyRegistryEntry lRegistryEntry in GameHandler.INSTANCE.enemyRegistry.enemyRegistryEntries)
        {
            if (!lRegistryEntry.showInBestiary)
                continue;
            
            foreach (EnemyRegistry.EnemyRegistryEntry.EnemyPossibility lEnemyPossibility in lRegistryEntry.possibilities)
            {
                if (lEnemyPossibility != null)
                    lEnemyPossibilities.Add(lEnemyPossibility.objToSpawn);
            }
        }

        List<string> lAllIds = new();
        foreach (UnityEngine.GameObject lEnemyPrefab in lEnemyPossibilities)
        {
            LivingBase lLivingBase = lEnemyPrefab.GetComponentInChildren<LivingBase>();
            if (lLivingBase == null)
                continue;
            
            lAllIds.Add(lLivingBase.livingId);

            if (!_enemyKillCount.ContainsKey(lLivingBase.livingId))
            {
                _enemyKillCount.Add(lLivingBase.livingId, 0);
            }
        }

        // now remove any values from the dictionary that aren't in the allIds list
        List<string> lKeysToRemove = new();
        foreach (string key in _enemyKillCount.Keys)
        {
            if (!lAllIds.Contains(key))
            {
                lKeysToRemove.Add(key);
            }
        }
        // Filtering into a new dictionary replaces the static instance, so a reference returned
        // earlier by GetAllKillCounts stops seeing later updates.
        _enemyKillCount = _enemyKillCount.Where(x => !lKeysToRemove.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value);

        SaveKillCounts();
    }

    public static void RecordKill(string enemyId)
    {
        // Only a known id at count 0 is reported as a new bestiary entry for this run; an id
        // missing from the map gets counted but is not reported.
        if (_enemyKillCount.ContainsKey(enemyId) && _enemyKillCount[enemyId] == 0)
        {
            GameHandler.INSTANCE.playerLiving.statsNewBestiaryEntriesThisRun.Add(enemyId);
        }

        // An absent id starts at 1, while an existing id is incremented, so a count of 2 becomes
        // 3.
        if (!_enemyKillCount.TryAdd(enemyId, 1))
        {
            _enemyKillCount[enemyId]++;
        }

        SaveKillCounts();
    }

    public static void SetKillCount(string enemyId, int count)
    {
        _enemyKillCount[enemyId] = count;
    }

    public static int GetKillCount(string enemyId)
    {
        return _enemyKillCount.GetValueOrDefault(enemyId, 0);
    }

    public static Dictionary<string, int> GetAllKillCounts()
    {
        // The live dictionary is returned rather than a copy, so changes made by callers alter the
        // stored counts.
        return _enemyKillCount;
    }

    public static int GetUniqueEnemiesKilledAmount()
    {
        // Counts only entries with at least one kill, whereas GetBestiaryEntryCount counts every
        // listed entry, killed or not.
        return _enemyKillCount.Count(x => x.Value > 0);
    }

    public static int GetBestiaryEntryCount()
    {
        return _enemyKillCount.Count;
    }

    public static void SaveKillCounts()
    {
        ES3.Save("bestiary", _enemyKillCount, GameHandler.INSTANCE.e3Settings);
    }

    public static void LoadKillCounts()
    {
        if (ES3.KeyExists("bestiary", GameHandler.INSTANCE.e3Settings))
        {
            _enemyKillCount = ES3.Load<Dictionary<string, int>>("bestiary", GameHandler.INSTANCE.e3Settings);
        }
        else
        {
            // With no saved key, the counts are reset to empty rather than keeping the values
            // already in memory.
            _enemyKillCount.Clear();
        }
    }

    public static WattleScript.Interpreter.Table GetAllKillCounts(WattleScript.Interpreter.ScriptExecutionContext executionContext, WattleScript.Interpreter.CallbackArguments args)
    {
        WattleScript.Interpreter.Table outTable = new(executionContext.GetScript());
        foreach (KeyValuePair<string, int> pair in _enemyKillCount)
        {
            outTable[pair.Key] = pair.Value;
        }

        return outTable;
    }
}
