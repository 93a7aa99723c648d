/*
 * Extends the death drop so that each dropped object can be moved randomly, pushed in a local
 * direction, and given its own drop-table hash derived from the parent's hash.
 */
using UnityEngine;

public class DropOnDeathAdvanced : DropOnDeath
{
    [Header("Living Settings")]
    public bool inheritHashFromDrop;
    public Vector3 maxOffsetFromCenter;
    public Vector3 localForceInDirection;

    public override void DropTable_DeathEvent(LivingBase l)
    {
        if (!HasStateAuthority)
        {
            return;
        }

        // Here dropOffset is passed as a separate argument, not folded into the position as the
        // base class does.
        GameObject[] spawned = GameHandler.INSTANCE.DropItemsFromTable(dropTableName, transform.position, dropOffset, hash);

        int i = 0;
        foreach (GameObject g in spawned)
        {
            if (maxOffsetFromCenter != Vector3.zero)
            {
                // Moves each object by a random vector inside the box running from
                // -maxOffsetFromCenter to +maxOffsetFromCenter.
                g.transform.position += Util.RandVector(-maxOffsetFromCenter, maxOffsetFromCenter);
            }

            if (localForceInDirection != Vector3.zero)
            {
                Rigidbody rb = g.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    // VelocityChange ignores mass. The vector is applied in the dropped object's
                    // own local space.
                    rb.AddRelativeForce(localForceInDirection, ForceMode.VelocityChange);
                }
            }

            if (inheritHashFromDrop)
            {
                DropOnDeath d = g.GetComponent<DropOnDeath>();
                if (d)
                {
                    // Each child hash is the parent hash plus its index plus one, then hashed
                    // again. For example, parent hash 100 gives Util.Hash(103) for the third
                    // object. Because the result is non-zero, the child's Start keeps it.
                    d.OverrideHash(Util.Hash(hash + (1 + i)));
                }
            }

            // The index grows for every dropped object, including objects with no DropOnDeath.
            i++;
        }
    }
}
