/*
 * Drops items from a named drop table when a watched LivingBase dies. The drop happens only on the
 * state-authority peer. Spawned subscribes to the watched LivingBase's DeathEventNetwork, using
 * the assigned livingToWatch, or the component on this object, or logging a warning if neither
 * exists. Each drop is keyed by a hash, which either comes from the position or is set through
 * OverrideHash. The hash is passed to the drop call, so the same key gives the same key on later
 * drops.
 */
using UnityEngine;
using Fusion;

public partial class DropOnDeath : NetworkBehaviour
{
    public LivingBase livingToWatch;

    [Droptable]
    public string dropTableName;
    public Vector3 dropOffset;

    /// <summary>
    /// A hash of 0 means not yet set. Start treats it that way and fills it in.
    /// </summary>
    protected int hash;

    public override void Spawned()
    {
        base.Spawned();
        SubscribeEvents();
    }

    public void SubscribeEvents()
    {
        if (livingToWatch != null)
        {
            livingToWatch.GetComponent<LivingBase>().DeathEventNetwork += DropTable_DeathEvent;
        }
        else if (GetComponent<LivingBase>() != null)
        {
            GetComponent<LivingBase>().DeathEventNetwork += DropTable_DeathEvent;
        }
        else
        {
            ADVRLogger.LogEditor(name + " Droptable has no enemy to watch!");
        }
    }

    private void Start()
    {
        // The hash comes from the position in Start, after Spawned, unless an OverrideHash call
        // made before Start has set it already.
        if (hash == 0)
            hash = Util.GetHashFromPosition(transform.position);
    }

    /// <summary>
    /// To last, this must be called before Start, because Start keeps any non-zero hash.
    /// </summary>
    public void OverrideHash(int h)
    {
        this.hash = h;
    }

    public int GetHash()
    {
        return hash;
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        base.Despawned(runner, hasState);
    }

    public virtual void DropTable_DeathEvent(LivingBase l)
    {
        if (HasStateAuthority)
        {
            // TransformVector applies rotation and scale to dropOffset. For example, an offset of
            // (1,0,0) on an unrotated object with scale 2 lands 2 units along world X, then 0.05
            // units higher.
            Vector3 localOffsetPos = transform.position + transform.TransformVector(dropOffset) + Vector3.up * 0.05f;
            GameHandler.INSTANCE.DropItemsFromTable(dropTableName, localOffsetPos, Vector3.zero, hash);
        }
    }
}
