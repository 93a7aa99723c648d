/*
 * Serializable list of id, prefab and category entries edited as an asset. It can be read either
 * as a dictionary or as a plain sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[CreateAssetMenu(fileName = "StringToObjectMappings", menuName = "BELLEMEX/String To Object Mappings Asset")]
public class StringToObjectMappingsAsset : ScriptableObject
{
    [Serializable]
    public class Mapping
    {
        public string id;
        public GameObject obj;
        public WorldGeneratorEvolved.BuildingBlockCategory category;
    }

    public Mapping[] mappings = Array.Empty<Mapping>();

    public Dictionary<string, GameObject> ToDictionary()
    {
        var dict = new Dictionary<string, GameObject>();

        foreach (var m in mappings)
        {
            // Entries with empty ids or null prefabs are dropped, and the first of any duplicate
            // id wins.
            if (!string.IsNullOrEmpty(m.id) && m.obj != null && !dict.ContainsKey(m.id))
            {
                dict.Add(m.id, m.obj);
            }
        }

        return dict;
    }

    /// <summary>
    /// Gives an empty sequence when the array is null.
    /// </summary>
    public IEnumerable<Mapping> All() => mappings ?? Enumerable.Empty<Mapping>();
}
