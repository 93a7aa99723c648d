/*
 * Once spawned, fires objToShoot forward from the first child's position, starting after 1 second
 * and then every shootInterval seconds. The interval is read only at spawn, and although every
 * peer runs the timer, only the state authority fires.
 */
using Fusion;
using UnityEngine;

public class DebugProjectileShooter : ADVRNetworkBehaviourSimple
{
    public float shootInterval = 3.0f;
    public float shootSpeed = 5.0f;
    public GameObject objToShoot;

    public override void Spawned()
    {
        base.Spawned();
        InvokeRepeating(nameof(Shoot), 1f, shootInterval);
    }

    void Shoot()
    {
        if (HasStateAuthority)
        {
            GI.FireProjectile(networkObject, transform.forward, objToShoot, transform.GetChild(0).position, null, shootSpeed);
        }
    }
}
