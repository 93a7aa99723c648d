using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A named loot table from gamedata/droptables.json: entries with weights for normal, hard mode and
/// multiplayer runs. Object ids are object mapper ids, optionally "id:forced" for a forced relic or
/// orb.
/// </summary>
[Serializable]
public class DropTable
{
    public string dropTableName;
    public List<DropEntry> dropEntries = new List<DropEntry>();

    [Serializable]
    public class DropEntry
    {
        public string objectId;
        public int weight;
        public int hardModeWeight;
        public int multiplayerWeight;
        public int minAmount = 1;
        public int maxAmount = 1;

        public DropEntry()
        {
        }

        public DropEntry(string objectId, int weight, int hardModeWeight, int multiplayerWeight, int minAmount, int maxAmount)
        {
            this.objectId = objectId;
            this.weight = weight;
            this.hardModeWeight = hardModeWeight;
            this.multiplayerWeight = multiplayerWeight;
            this.minAmount = minAmount;
            this.maxAmount = maxAmount;
        }

        /// <summary>
        /// The hard mode weight in hard mode, else the multiplayer weight with more than one
        /// player, else the normal weight.
        /// </summary>
        public float GetWeight()
        {
            GameHandler gi = GameHandler.INSTANCE;
            if (gi != null && gi.playerLiving != null && gi.playerLiving.inHardMode) return hardModeWeight;
            if (gi != null && gi.IsMultiPlayer()) return multiplayerWeight;
            return weight;
        }
    }

    /// <summary>
    /// The item of an entry picked by weight from the hash, or null when nothing can drop or its
    /// object has no item.
    /// </summary>
    public ItemBase GetDrop(int pHash)
    {
        float lTotal = dropEntries.Sum(x => x.GetWeight());
        if (lTotal <= 0) return null;

        float lRoll = (pHash & 0x7fffffff) % 10000 / 10000f * lTotal;
        DropEntry lDrop = dropEntries.FirstOrDefault(x => (lRoll -= x.GetWeight()) < 0) ?? dropEntries.Last(x => x.GetWeight() > 0);
        var lObject = GameHandler.INSTANCE.GetObjectMapping(lDrop.objectId.Split(':')[0]);
        return lObject != null ? lObject.GetComponent<ItemBase>() : null;
    }
}
