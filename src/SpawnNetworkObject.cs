/*
 * Once at Start, and only on the master client, spawns either the networked prefab or, when no
 * prefab is set, the item named by idToSpawn, at this object's position plus offset.
 */
using UnityEngine;

public partial class SpawnNetworkObject : MonoBehaviour
{
    public GameObject networkPrefabToSpawn;
    public string idToSpawn;
    public Vector3 offset;

    void Start()
    {
        if (GameHandler.INSTANCE.IsMasterClient())
        {
            if (networkPrefabToSpawn != null)
            {
                var destroyOnHostMigration =
                    DestroyOnHostMigration.OnBeforeSpawned(networkPrefabToSpawn);

                GameObject networkSpawn = GameHandler.INSTANCE.QueueInstantiate(networkPrefabToSpawn,
                    transform, true, beforeSpawned: destroyOnHostMigration, prewarm: true);
                // The offset is added to this object's world position after queuing, not applied
                // as a local offset under the parent.
                networkSpawn.transform.position = transform.position + offset;
            }
            else if (idToSpawn != null)
            {
                GameHandler.INSTANCE.DropItem(idToSpawn, transform.position + offset);
            }
        }
    }
}
