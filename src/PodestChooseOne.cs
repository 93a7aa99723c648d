/*
 * Networked pedestal offering two items where taking one makes the other vanish. The state
 * authority spawns two drops from the room-type table on either side of center and publishes them
 * through networked properties. Each peer hooks pickup events as those properties change; other
 * peers also run both handlers at spawn. Picking up either item unhooks it and sends an RPC that
 * removes the other: particles, stopped syncing, a move far away, and a despawn by the authority
 * after one second.
 */
using System.Collections;
using Fusion;
using UnityEngine;
using Object = UnityEngine.Object;


public class PodestChooseOne: ADVRNetworkBehaviour
{ 
    public GameObject particlesWitherAway;
    public Transform center;

    /// <summary>
    /// OnChangedRender runs the handler when the replicated value changes, attaching the pickup
    /// hooks on each peer.
    /// </summary>
    [Networked, OnChangedRender(nameof(OnObject1Changed))]
    public NetworkObject Object1 { get; set; }
    
    [Networked, OnChangedRender(nameof(OnObject2Changed))]
    public NetworkObject Object2 { get; set; }

    void OnObject1Changed()
    {
        if (Object1 == null) 
            return;
        RegisterPickupEvents(Object1.GetComponent<BaseInteract>());
    }
    
    void OnObject2Changed()
    {
        if (Object2 == null) 
            return;
        RegisterPickupEvents(Object2.GetComponent<BaseInteract>());
    }
    
    void RegisterPickupEvents(BaseInteract lBase)
    {
        lBase.UseStart += ObjectPickedUp;
        lBase.GripStart += ObjectPickedUp;
    }

    public override void Spawned()
    {
        base.Spawned();

        // Other peers call both handlers directly so that values already present when they spawn
        // still get hooks.
        if (!HasStateAuthority)
        {
            OnObject1Changed();
            OnObject2Changed();
            return;
        }

        string roomTypeTable = "podest";
        var generator = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position);
        if (generator != null)
        {
            var room = generator.GetRoomAtRealPos(transform.position);
            if (room != null)
            {
                // Same mapping as the single pedestal: "secret" and "afterboss_start" pick their
                // own tables, every other room uses "podest".
                roomTypeTable = room.type switch
                {
                    "secret" => "secret",
                    "afterboss_start" => "boss",
                    _ => "podest"
                };
            }
        }

        DropTable dropTable = GI.dropTableHandler.GetDropTableByName(roomTypeTable);
        if (dropTable == null)
            return;

        // Skip further because we don't spawn anything in done runs
        if (GameHandler.INSTANCE.runSaveManager.isInLoadRoutine && GameHandler.INSTANCE.currentFloor == DUNGEON_FLOOR.ARENA)
            return;

        // Adding 1 and subtracting 1 from the position hash gives the two slots different inputs
        // to the table.
        ItemBase drop = dropTable.GetDrop(Util.GetHashFromPosition(transform.position) + 1);
        ItemBase drop2 = dropTable.GetDrop(Util.GetHashFromPosition(transform.position) - 1);
        if (drop != null)
        {
            var dynamicInstanceDataPrefarb = DestroyOnHostMigration.OnBeforeSpawned(drop.gameObject);
            // Places the items 0.375 units apart along world z, 1.1 above the pedestal, then
            // parents them to center while keeping their world pose.
            var gameObject = GI.QueueInstantiate(drop.gameObject, transform.position + Vector3.forward * 0.375f + Vector3.up * 1.1f, Quaternion.identity, dynamicInstanceDataPrefarb);
            gameObject.transform.SetParent(center, true);
            Object1 = gameObject.GetComponent<NetworkObject>();
        }

        if (drop2 != null)
        {
            var dynamicInstanceDataPrefarb = DestroyOnHostMigration.OnBeforeSpawned(drop2.gameObject);
            var gameObject = GI.QueueInstantiate(drop2.gameObject, transform.position + Vector3.forward * -0.375f + Vector3.up * 1.1f, Quaternion.identity, dynamicInstanceDataPrefarb);
            gameObject.transform.SetParent(center, true);
            Object2 = gameObject.GetComponent<NetworkObject>();
        }
    }

    [Rpc(RpcSources.All, RpcTargets.All)]
    private void RpcWitherAway(NetworkObject pObj)
    {
        // The particle instance is destroyed after 5 seconds.
        Destroy(Instantiate(particlesWitherAway, pObj.transform.position, Quaternion.identity), 5);
        pObj.GetComponent<ADVRDynamicNetworkTransform>().StopAllSyncing();
        // Moves the item to (1000, 1000, 1000) on every peer at once, after syncing stops, so it
        // vanishes before the delayed despawn.
        pObj.transform.position = Vector3.one * 1000;

        // Only the state authority despawns, one second later.
        if (Object.HasStateAuthority)
        {
            StartCoroutine(DestroyCor());
            
            IEnumerator DestroyCor()
            {
                yield return new WaitForSeconds(1);
                Runner.Despawn(pObj);
            }
        }
    }

    void ObjectPickedUp(BaseInteract b)
    {
        // Unhooks the taken item so further use or grip on it does nothing here.
        b.UseStart -= ObjectPickedUp;
        b.GripStart -= ObjectPickedUp;
        // Taking Object1 withers Object2; any other item withers Object1. Example: gripping
        // Object2 sends Object1 away, and a later grip cannot fire because the hooks were removed.
        if (Object1 != null && Object1.gameObject == b.gameObject)
        {
            if (Object2 != null)
                RpcWitherAway(Object2);
        }
        else if (Object1 != null)
        {
            RpcWitherAway(Object1);
        }
    }
}
