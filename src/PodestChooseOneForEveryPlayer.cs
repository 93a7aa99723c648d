/*
 * Stocks a podium with one item per player (at most four) for players to choose from. On spawn,
 * the state-authority instance picks a drop table from the room at its position, rolls four drops
 * seeded by a position hash, spawns the needed ones around the center, and stores them in four
 * networked slots. Each slot's change callback subscribes the item's use and grip start events.
 * When any stocked item is picked up, all stocked items are locked and made semi-transparent.
 */
using Fusion;
using UnityEngine;
using UnityEngine.InputSystem;

public class PodestChooseOneForEveryPlayer : ADVRNetworkBehaviourSimple
{
    public Transform center;

    [Networked, OnChangedRender(nameof(OnObject1Changed)), DrawIf(nameof(IsEditorWritable), true)]
    public NetworkObject Object1 { get; set; }

    [Networked, OnChangedRender(nameof(OnObject2Changed)), DrawIf(nameof(IsEditorWritable), true)]
    public NetworkObject Object2 { get; set; }

    [Networked, OnChangedRender(nameof(OnObject3Changed)), DrawIf(nameof(IsEditorWritable), true)]
    public NetworkObject Object3 { get; set; }

    [Networked, OnChangedRender(nameof(OnObject4Changed)), DrawIf(nameof(IsEditorWritable), true)]
    public NetworkObject Object4 { get; set; }

    /// <summary>
    /// Fires when the networked reference changes. A non-null item gets its pickup events wired to
    /// ObjectPickedUp.
    /// </summary>
    private void OnObject1Changed()
    {
        if (Object1 != null) RegisterPickupEvents(Object1.GetComponent<BaseInteract>());
    }

    private void OnObject2Changed()
    {
        if (Object2 != null) RegisterPickupEvents(Object2.GetComponent<BaseInteract>());
    }

    private void OnObject3Changed()
    {
        if (Object3 != null) RegisterPickupEvents(Object3.GetComponent<BaseInteract>());
    }

    private void OnObject4Changed()
    {
        if (Object4 != null) RegisterPickupEvents(Object4.GetComponent<BaseInteract>());
    }

    private void RegisterPickupEvents(BaseInteract lBase)
    {
        lBase.UseStart += ObjectPickedUp;
        lBase.GripStart += ObjectPickedUp;
    }

    public override void Spawned()
    {
        base.Spawned();
        // Peers without state authority only wire events for slots already filled, then return.
        // Spawning is done by the authority alone.
        if (!HasStateAuthority)
        {
            OnObject1Changed();
            OnObject2Changed();
            OnObject3Changed();
            OnObject4Changed();
            return;
        }

        // Secret rooms use "secret" and "afterboss_start" rooms use "boss". Other room types, or
        // no generator or room here, keep "podest".
        var lTable = "podest";
        var lMap = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position);
        if (lMap != null)
        {
            var lRoom = lMap.GetRoomAtRealPos(transform.position);
            if (lRoom != null)
            {
                lTable = lRoom.type switch
                {
                    "secret" => "secret",
                    "afterboss_start" => "boss",
                    _ => lTable
                };
            }
        }

        var lDropTable = GI.dropTableHandler.GetDropTableByName(lTable);

        // Without a table nothing is spawned and all four slots stay null.
        if (lDropTable == null)
        {
            return;
        }

        // The player count decides how many rolls are used. With three players, drops 0 to 2 are
        // spawned and the fourth is ignored. With more than four players, still only four are
        // spawned.
        var lCount = GI.GetAllPlayers().Count;
        // The same position always gives the same hash, so the same drops. Multiplying by 1 to 4
        // gives each slot its own seed.
        var lHash = Util.GetHashFromPosition(transform.position);
        var lDrops = new[]
        {
            lDropTable.GetDrop(lHash * 1),
            lDropTable.GetDrop(lHash * 2),
            lDropTable.GetDrop(lHash * 3),
            lDropTable.GetDrop(lHash * 4),
        };

        // A null drop leaves this slot empty, while later slots keep their own index offsets,
        // leaving a gap.
        if (lDrops[0] != null && lCount >= 1)
        {
            var onBeforeSpawned = DestroyOnHostMigration.OnBeforeSpawned(lDrops[0].gameObject, true);
            GameObject lItem1 = GI.QueueInstantiate(lDrops[0].gameObject,
                transform.position + CalculatePositionOffset(0, lCount) + Vector3.up * 1.1f,
                Quaternion.identity, onBeforeSpawned);
            // Parenting to center keeps the world pose, so the item follows the center from then
            // on.
            lItem1.transform.SetParent(center, true);
            // Setting the networked slot triggers OnObject1Changed, which subscribes the pickup
            // events.
            Object1 = lItem1.GetComponent<NetworkObject>();
        }

        if (lDrops[1] != null && lCount >= 2)
        {
            var onBeforeSpawned = DestroyOnHostMigration.OnBeforeSpawned(lDrops[1].gameObject, true);
            GameObject lItem2 = GI.QueueInstantiate(lDrops[1].gameObject,
                transform.position + CalculatePositionOffset(1, lCount) + Vector3.up * 1.1f,
                Quaternion.identity, onBeforeSpawned);
            lItem2.transform.SetParent(center, true);
            Object2 = lItem2.GetComponent<NetworkObject>();
        }

        if (lDrops[2] != null && lCount >= 3)
        {
            var onBeforeSpawned = DestroyOnHostMigration.OnBeforeSpawned(lDrops[2].gameObject, true);
            GameObject lItem3 = GI.QueueInstantiate(lDrops[2].gameObject,
                transform.position + CalculatePositionOffset(2, lCount) + Vector3.up * 1.1f,
                Quaternion.identity, onBeforeSpawned);
            lItem3.transform.SetParent(center, true);
            Object3 = lItem3.GetComponent<NetworkObject>();
        }

        if (lDrops[3] != null && lCount >= 4)
        {
            var onBeforeSpawned = DestroyOnHostMigration.OnBeforeSpawned(lDrops[3].gameObject, true);
            GameObject lItem4 = GI.QueueInstantiate(lDrops[3].gameObject,
                transform.position + CalculatePositionOffset(3, lCount) + Vector3.up * 1.1f,
                Quaternion.identity, onBeforeSpawned);
            lItem4.transform.SetParent(center, true);
            Object4 = lItem4.GetComponent<NetworkObject>();
        }
    }

    /// <summary>
    /// Offsets lie on the XZ plane at radius 0.375. For three items, index 1 gives 120°: sin is
    /// 0.866 and cos is -0.5, so the offset is about (0.325, 0, -0.19). Counts of 0 or above 4 fall
    /// through to the four-direction layout, and an index above 3 there gives zero.
    /// </summary>
    public static Vector3 CalculatePositionOffset(int index, int totalItems)
    {
        // For one item, place in the center
        if (totalItems == 1)
        {
            return Vector3.zero;
        }

        // For two items, place on opposite sides
        if (totalItems == 2)
        {
            return index == 0 ? Vector3.left * 0.375f : Vector3.right * 0.375f;
        }

        // For three items, place in a triangle with 120 degree spacing
        if (totalItems == 3)
        {
            float angle = 120f * index;
            return new Vector3(
                Mathf.Sin(angle * Mathf.Deg2Rad),
                0f,
                Mathf.Cos(angle * Mathf.Deg2Rad)
            ) * 0.375f;
        }

        // For four items, place on cardinal directions
        return index switch
        {
            0 => Vector3.forward * 0.375f,
            1 => Vector3.back * 0.375f,
            2 => Vector3.left * 0.375f,
            3 => Vector3.right * 0.375f,
            _ => Vector3.zero
        };
    }

    /// <summary>
    /// Clears both grab and use flags and sets half transparency on every filled slot, including
    /// the item just picked up.
    /// </summary>
    private void MakeAllUnobtainable()
    {
        static void MakeUnobtainable(NetworkObject lObj)
        {
            var lUpgrade = lObj.GetComponent<ItemUpgrade>();
            lUpgrade.isGrabbable = lUpgrade.isUsable = false;
            lObj.GetComponentInChildren<ItemCreator>().SetTransparent(true, 0.5f);
        }

        if (Object1 != null) MakeUnobtainable(Object1);
        if (Object2 != null) MakeUnobtainable(Object2);
        if (Object3 != null) MakeUnobtainable(Object3);
        if (Object4 != null) MakeUnobtainable(Object4);
    }

    /// <summary>
    /// The interactor argument is ignored, so any use or grip start on any slot locks them all.
    /// </summary>
    private void ObjectPickedUp(BaseInteract b)
    {
        MakeAllUnobtainable();
    }
}
