/*
 * Grabbing or using the item queues an instantiation of objToSpawn at pointToSpawnAt plus a random
 * offset from Util.RandVector. The Unity context menu entry "SPAWN" runs the same spawn from the
 * editor.
 */
using Fusion;
using UnityEngine;

public class SpawnGameobject : ItemBase
{
    public GameObject objToSpawn;
    public Vector3 pointToSpawnAt;

    public override void OnGripStart(bool left)
    {
        base.OnGripStart(left);
        Spawn();
    }

    public override void OnUseStart()
    {
        base.OnUseStart();
        Spawn();
    }

    [ContextMenu("SPAWN")]
    void Spawn()
    {
        GI.QueueInstantiate(objToSpawn, pointToSpawnAt + Util.RandVector(-2.5f, 2.5f, 0, 0, -2.5f, 2.5f), Quaternion.identity);
    }
}
