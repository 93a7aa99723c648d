/*
 * Keeps a string-to-prefab lookup for the scene, built in Awake from a shared mappings asset.
 * Awake also records the ids whose prefab carries a Fusion NetworkObject. GetObject and AddObject
 * use the dictionary created in Awake, so they need Awake to have run first. Materials are found
 * by scanning their own serialized array. Reverse lookups by prefab search the asset rather than
 * the dictionary.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Fusion;
using System.Linq;



public class StringToObjectMapper : MonoBehaviour
{
    [System.Serializable]
    public class StringToObjectMapping
    {
        public string id;
        public GameObject obj;
        public WorldGeneratorEvolved.BuildingBlockCategory category;
    }

    public StringToObjectMappingsAsset mappingsAsset;

    [System.Serializable]
    public class StringToMaterialMapping
    {
        public string id;
        public Material material;
    }

    public StringToMaterialMapping[] materialMappings;

    public Dictionary<string, GameObject> stringToObjectDict;

    /// <summary>
    /// Ids whose prefab has a NetworkObject component, filled only in Awake.
    /// </summary>
    public HashSet<string> networkedObjects;

    public GameObject[] hostMigrationIgnoredPrefabs;

    public GameObject GetObject(string _objectString)
    {
        // Unknown ids give null rather than throwing.
        return stringToObjectDict.GetValueOrDefault(_objectString);
    }

    public Material GetMaterial(string pMaterialId)
    {
        // A linear scan where the first matching id wins, giving null when none matches.
        return materialMappings.FirstOrDefault(x => x.id == pMaterialId)?.material;
    }

    public void AddObject(GameObject g, string s)
    {
        // A duplicate id keeps its existing prefab instead of being overwritten.
        stringToObjectDict.TryAdd(s, g);
    }

    public string FindIdOfObject(GameObject prefab)
    {
        string idResult = "none";
        if (mappingsAsset == null || mappingsAsset.mappings == null)
            return idResult;

        // Objects added later through AddObject are not searched, since only the asset is scanned.
        var found = mappingsAsset.mappings.FirstOrDefault(x => x.obj == prefab);
        if (found == null)
            return idResult;

        idResult = found.id;
        return idResult;
    }


    void Awake()
    {
        stringToObjectDict = new Dictionary<string, GameObject>();
        networkedObjects = new HashSet<string>();

        if (mappingsAsset != null && mappingsAsset.mappings != null && mappingsAsset.mappings.Length > 0)
        {
            foreach (StringToObjectMappingsAsset.Mapping pair in mappingsAsset.mappings)
            {
                // Empty ids are skipped and the first of any duplicate id wins, but a null prefab
                // is still stored.
                if (!string.IsNullOrEmpty(pair.id) && !stringToObjectDict.ContainsKey(pair.id))
                {
                    stringToObjectDict.Add(pair.id, pair.obj);

                    if (pair.obj != null && pair.obj.GetComponent<NetworkObject>() != null)
                        networkedObjects.Add(pair.id);
                }
            }
        }
    }
}
