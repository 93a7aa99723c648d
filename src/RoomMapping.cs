using System;
using System.Linq;
using UnityEngine;

/// <summary>
/// The room types a floor generates (or the wall space types it fills gaps with), each with the
/// variants that room files of that type name. Generators copy the entries in InitValues.
/// </summary>
public class RoomMapping : MonoBehaviour
{
    public RoomMappingEntry[] roomMappingEntries = Array.Empty<RoomMappingEntry>();

    [Serializable]
    public class RoomMappingEntry
    {
        /// <summary>
        /// The room type, as room files write it in their type field.
        /// </summary>
        public string identifier;
        public bool spawnShop;
        public bool spawnWallspace;
        public Variation[] variations = Array.Empty<Variation>();

        [Serializable]
        public class Variation
        {
            public string id = "normal";
            public float weight = 1f;
            /// <summary>
            /// How many room files of this type and variant the generator read; counted in
            /// ReadRoomsFromDisk.
            /// </summary>
            [NonSerialized] public int amountInGenerator;
        }

        /// <summary>
        /// A variant picked by weight from the hash, among those the generator has room files for;
        /// when none has any, among all. Null only for a mapping without variants.
        /// </summary>
        public Variation GetWeightedVariation(WorldGeneratorEvolved pGenerator, int pHash)
        {
            var lCandidates = variations.Where(x => x.weight > 0 && x.amountInGenerator > 0).ToList();
            if (lCandidates.Count == 0)
            {
                lCandidates = variations.Where(x => x.weight > 0).ToList();
            }

            if (lCandidates.Count == 0)
            {
                return null;
            }

            float lRoll = (pHash & 0x7fffffff) % 10000 / 10000f * lCandidates.Sum(x => x.weight);
            foreach (var lVariation in lCandidates)
            {
                lRoll -= lVariation.weight;
                if (lRoll < 0)
                {
                    return lVariation;
                }
            }

            return lCandidates[lCandidates.Count - 1];
        }
    }
}
