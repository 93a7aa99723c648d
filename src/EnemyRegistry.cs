/*
 * Holds the enemy entries set in the inspector and picks enemies from them at random.
 * InitializeRegistry must run first: it links each possibility back to its entry and builds the id
 * dictionary that the lookup, add and string-list methods read. A random pick chooses an entry
 * uniformly, then branches to a multiplayer override, or an aberrant entry when the champion roll
 * passes, or one of the entry's own possibilities. When the entry's probability roll fails, it
 * retries with seed+1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Random = System.Random;
using UnityEngine;
using Unity.Multiplayer.Playmode;

public class EnemyRegistry : MonoBehaviour
{
    [Header("Entries")] 
    public EnemyRegistryEntry[] enemyRegistryEntries;

    private Dictionary<string, EnemyRegistryEntry> _enemyRegistryDict;
    
    /// <summary>
    /// The local player's base chance is scaled by newGamePlusLevel plus one, so 0.05 at level 2
    /// gives 0.15. Returns 0 when there is no local player.
    /// </summary>
    public float GetCurrentChampionProbability()
    {
        float championProb = 0;
        if (GameHandler.INSTANCE.playerLiving)
        {
            championProb = GameHandler.INSTANCE.playerLiving.ProbabilityForChampionEnemy;
            championProb *= (GameHandler.INSTANCE.playerLiving.newGamePlusLevel+1);
        }
        return championProb;
    }

    /// <summary>
    /// Substring checks with the aberrant marker tested first, so an id containing both counts as
    /// aberrant.
    /// </summary>
    public string IsSpecialEnemyLivingId(string livingId)
    {
        if (livingId.Contains("_abberrant"))
        {
            return "aberrant";
        }
        if (livingId.Contains("boss_"))
        {
            return "boss";
        }
        return "basic";
    }

    /// <summary>
    /// Linear scan comparing each spawnable prefab's livingId. The first match wins, and null is
    /// returned when none matches.
    /// </summary>
    public Sprite GetBestiarySpriteById(string livingId)
    {
        foreach (var entry in enemyRegistryEntries)
        {
            foreach (var enemyPossibility in entry.possibilities)
            {
                if (enemyPossibility.objToSpawn == null)
                {
                    continue;
                }
                var l = enemyPossibility.objToSpawn.GetComponent<LivingBase>();
                if (l == null)
                {
                    continue;
                }

                if (l.livingId == livingId)
                {
                    return enemyPossibility.bestiarySprite;
                }
            }
        }
        return null;
    }
    
    /// <summary>
    /// Needs InitializeRegistry first and an existing entryId, or the dictionary indexer throws.
    /// Array sizes are fixed, so the array is rebuilt as a list and reassigned.
    /// </summary>
    public void AddEnemyPossibilityTo(string entryId, GameObject _enemyObj, float _probability)
    {
        var newPossibility = new EnemyRegistryEntry.EnemyPossibility()
        {
            objToSpawn = _enemyObj,
            parent = _enemyRegistryDict[entryId],
            probability = _probability
        };
        var l = _enemyRegistryDict[entryId].possibilities.ToList();
        l.Add(newPossibility);
        _enemyRegistryDict[entryId].possibilities = l.ToArray();
        enemyRegistryEntries.First(x => x.registryId == entryId).possibilities = l.ToArray();
    }
    
    /// <summary>
    /// parent is NonSerialized, so these back-links must be rebuilt at runtime. A duplicate
    /// registryId makes Add throw.
    /// </summary>
    public void InitializeRegistry()
    {
        foreach (var registryEntry in enemyRegistryEntries)
        {
            foreach (var possibility in registryEntry.possibilities)
            {
                possibility.parent = registryEntry;
            }
        }
        _enemyRegistryDict = new Dictionary<string, EnemyRegistryEntry>();
        foreach (var entry in enemyRegistryEntries)
        {
            _enemyRegistryDict.Add(entry.registryId,entry);
        }
    }

    public List<EnemyRegistryEntry> GetEntriesFromStringList(List<string> possibleEnemies)
    {
        var possEnemies = new List<EnemyRegistryEntry>();
        foreach (var pe in possibleEnemies)
        {
            // Unknown ids are logged and skipped, so the result can be shorter than the input.
            if (_enemyRegistryDict.TryGetValue(pe, out var e))
            {
                possEnemies.Add(e);
            }
            else
            {
                ADVRLogger.LogError($"Could not find enemy {pe} in string list!");
            }
        }
        return possEnemies;
    }

    public EnemyRegistryEntry.EnemyPossibility GetRandomEnemyFromArrayWithExclusion(EnemyRegistryEntry[] _enemies
        , float _championProbability, string[] _excludedEntries = null, int seed = 0)
    {
        // A null exclusion list keeps every entry, and the result goes to GetRandomEnemyFromList
        // as it is.
        var possibileEntriesFromArray = _enemies
            .Where(entry => _excludedEntries == null || !_excludedEntries.Contains(entry.registryId)).ToList();

        return GetRandomEnemyFromList(possibileEntriesFromArray, _championProbability, seed);
    }

    public EnemyRegistryEntry.EnemyPossibility GetRandomEnemyFromArray(string[] pIncludedEnemies, float pChampionProbability,int pSeed = 0)
    {
        var possibileEntriesFromArray = enemyRegistryEntries.Where(entry => pIncludedEnemies.Contains(entry.registryId))
            .ToList();
        
        // Returns null when no registry id matches, instead of picking from an empty list.
        if(possibileEntriesFromArray.Count == 0)
            return null;
        
        return GetRandomEnemyFromList(possibileEntriesFromArray, pChampionProbability,pSeed);
    }

    public EnemyRegistryEntry GetEntryFromId(string id)
    {
        return _enemyRegistryDict.GetValueOrDefault(id);
    }

    public bool ContainsEntry(string id)
    {
        return _enemyRegistryDict.ContainsKey(id);
    }

    public EnemyRegistryEntry.EnemyPossibility GetRandomEnemyFromList(List<EnemyRegistryEntry> _l, float championProbability,int seed)
    {
        // Seed 0 means use a random seed. Any other seed gives the same choice for the same list
        // and game mode.
        if (seed == 0)
            seed = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
        
        Random myRnd = new Random(seed);
        var rndEntry = _l[myRnd.Next(0, _l.Count)];
        // In multiplayer, an entry with overrides returns one of them before any champion or
        // probability roll.
        if (rndEntry.multiplayerOverride.Length > 0 && !GameHandler.INSTANCE.IsSinglePlayer())
        {
            return GetWeightedPossibility(rndEntry.multiplayerOverride, myRnd);
        }
        if (Util.IsValid(championProbability, myRnd) && rndEntry.aberrants.Length > 0)
        {
            // Aberrant ids are resolved through the dictionary and picked from recursively with
            // seed+1, so the aberrant pick can roll further aberrants.
            return GetRandomEnemyFromList(GetEntriesFromStringList(rndEntry.aberrants.ToList()), championProbability
                ,seed+1);
        }
        if (Util.IsValid(rndEntry.enemyProbability, myRnd))
        {
            return GetWeightedPossibility(rndEntry.possibilities,myRnd);
        }
        // After a failed probability roll, the whole pick is retried with the next seed, with no
        // attempt limit.
        return GetRandomEnemyFromList(_l, championProbability,seed+1);
    }

    public EnemyRegistryEntry.EnemyPossibility GetWeightedPossibility(EnemyRegistryEntry.EnemyPossibility[] _p, Random _rnd)
    {
        // Picks uniformly and keeps the pick only when Util.IsValid accepts its probability;
        // otherwise it recurses with the same Random.
        var randomPoss = _p[_rnd.Next(0, _p.Length)];
        if (Util.IsValid(randomPoss.probability,_rnd)) return randomPoss;
        return GetWeightedPossibility(_p,_rnd);
    }

    [Serializable]
    public class EnemyRegistryEntry
    {
        public string registryId;
        public bool showInBestiary = true;
        public bool isFlyingEnemy;
        [Range(0,1)]
        public float enemyProbability = 1f;
        
        public EnemyPossibility[] possibilities;
        public string[] aberrants;
        
        public EnemyPossibility[] multiplayerOverride;
        
        public int insightOnFind = 1;
        public int xpOnKill = 1;

        [Serializable]
        public class EnemyPossibility
        {
            [NonSerialized]
            public EnemyRegistryEntry parent;
            
            public GameObject objToSpawn;
            public Sprite bestiarySprite;
            [Range(0,1)]
            public float probability = 1f;
        }
    }
}
