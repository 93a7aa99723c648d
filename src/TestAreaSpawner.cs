/*
 * Lays out labelled spawner objects in a row for a test area. Start walks every entry's spawn ids
 * in order and queues one prefab instance per id along the z axis, spaced by spawnCubeDistance.
 * Each instance gets a label, the entry's colour, the object mapped from its id, and the
 * pointToSpawnAt position. The context-menu action appends a new entry whose spawn ids are the
 * names of the addTo objects.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public class TestAreaSpawner : MonoBehaviour {

    [System.Serializable]
    public class SpawnEntry {
        public string id;
        public Color color;
        public string[] spawns;
    }


    public GameObject[] addTo;
    public SpawnEntry[] spawnEntries; //remember color for every one since we do want to see on one spot the entry exits
    public GameObject spawnPrefab; //shows the name
    public float spawnCubeDistance = 0.3f;
    public Transform pointToSpawnAt;

    [ContextMenu("Add To new entry")]
    void AddToNewEntry() {
        List<SpawnEntry> entries = spawnEntries.ToList();
        SpawnEntry entry = new SpawnEntry();
        entry.spawns = addTo.Select(x => x.gameObject.name).ToArray();
        entries.Add(entry);
        spawnEntries = entries.ToArray();
    }

    // Start is called before the first frame update
    void Start() {
        float spawnOffset = 0;
        foreach (SpawnEntry entry in spawnEntries) {
            foreach (var toSpawn in entry.spawns) {
                if(GameHandler.INSTANCE) {
                    GameObject spawner = GameHandler.INSTANCE.QueueInstantiate(spawnPrefab, transform.position + new Vector3(0, 0, spawnOffset), Quaternion.identity);
                    spawner.GetComponentInChildren<TextMeshPro>().text = "Spawn:\n"+toSpawn;
                    spawner.GetComponent<MeshRenderer>().material.SetColor("_BaseColor", entry.color);
                    SpawnGameobject spawn = spawner.GetComponent<SpawnGameobject>();
                    spawn.objToSpawn = GameHandler.INSTANCE.stringToObjectMapper.GetObject(toSpawn);
                    spawn.pointToSpawnAt = pointToSpawnAt.position;
                }
                // The offset grows even when no GameHandler exists, so each spawner's position
                // stays tied to its place in the overall list.
                spawnOffset += spawnCubeDistance;
            }
        }
    }
}
