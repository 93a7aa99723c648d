/*
 * Standalone weighted loot table whose entries are read and edited by loot object name; it starts
 * empty, unlike the nested ArenaWaves version.
 */
using Fusion;
using System.Linq;
using UnityEngine;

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

    public LootWaveEntry[] possibleLoots = System.Array.Empty<LootWaveEntry>();

    public float GetWeight(string lootObject)
    {
        // First throws InvalidOperationException for an unknown name, so on the empty default
        // table every lookup throws until entries are added.
        return possibleLoots.First(x => x != null && x.lootObject == lootObject).weight;
    }

    public void SetWeight(string lootObject, float weight)
    {
        // Only the first match changes; unknown names are ignored.
        for (int i = 0; i < possibleLoots.Length; ++i)
        {
            if (possibleLoots[i] != null && possibleLoots[i].lootObject == lootObject)
            {
                possibleLoots[i].weight = weight;
                break;
            }
        }
    }
}
