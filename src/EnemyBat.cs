/*
 * Makes a dead bat drop under gravity with its collision sphere off, both when death is predicted
 * locally and when it arrives over the network.
 */
using UnityEngine;

public class EnemyBat : EnemyBase
{
    [Header("Bat Specific")]
    public Collider collisionSphere;
    public override void OnPredictDeathLocal()
    {
        rigidb.useGravity = true;
        collisionSphere.enabled = false;
        // Only peers without state authority stop rigidbody syncing, so their locally predicted
        // fall runs on its own.
        if (!HasStateAuthority) GetComponent<ADVRNetworkRigidbody>().StopAllSyncing();
        base.OnPredictDeathLocal();
    }
    protected override void OnDeathNetwork()
    {
        rigidb.useGravity = true;
        collisionSphere.enabled = false;

        base.OnDeathNetwork();
    }
}
