/*
 * On the state-authority peer, turns the spawned object about its local Z axis by one angle picked
 * at random from possibleZRots.
 */
using Fusion;
using UnityEngine;

public class CrystalElementalAttack : NetworkBehaviour
{
    public float[] possibleZRots;

    public override void Spawned()
    {
        base.Spawned();
        if (HasStateAuthority)
        {
            // Random.Range with int arguments excludes the upper bound, so with three entries the
            // index is 0 to 2. The array must not be empty, or the indexing throws.
            transform.Rotate(
                new Vector3(
                    0f,
                    0f,
                    possibleZRots[Random.Range(0, possibleZRots.Length)]
                ),
                Space.Self
            );
        }
    }
}
