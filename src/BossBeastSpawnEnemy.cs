/*
 * Reads spawn information from the object's custom data at start. When SpawnEnemy is called on the
 * master client, it queues one randomly chosen enemy prefab after a random delay.
 */
using System.Collections;
using UnityEngine;

public class BossBeastSpawnEnemy : MonoBehaviour
{
    public GameObject[] possibleEnemies; //Which enemies it might spawn

    public BeastSpawnInformation beastSpawnInformation;

    void Start()
    {
        beastSpawnInformation = JsonUtility.FromJson((string)GameHandler.INSTANCE.helperMethods.GetCustomData(this.gameObject, "__generator__"), typeof(BeastSpawnInformation)) as BeastSpawnInformation;
    }

    public void SpawnEnemy()
    {
        if (!GameHandler.INSTANCE.IsMasterClient())
        {
            return;
        }

        StartCoroutine(SpawnAfterDelay());
    }

    IEnumerator SpawnAfterDelay()
    {
        yield return new WaitForSeconds(Random.Range(0f, 1.5f));
        //First phase spawns a random enemy
        int whichToSpawn = Random.Range(0, possibleEnemies.Length);
        // The integer Random.Range above excludes its upper bound, so any entry can be chosen; the
        // enemy spawns one unit above this object.
        GameHandler.INSTANCE.QueueInstantiate(this.possibleEnemies[whichToSpawn], transform.position + Vector3.up, Quaternion.identity, this.transform);
    }

    public class BeastSpawnInformation
    {
        public int roomId;
    }
}
