/*
 * When a collider enters this trigger, a player is teleported to the nearest solid tile, and an
 * enemy with EnemyBase dies, but only when its state authority is local.
 */
using UnityEngine;

public class ArenaUniversalTile_WallInsideTeleportBack: MonoBehaviour
{
    private void OnTriggerEnter(Collider other)
    {
        if (Util.IsPlayerTag(other.gameObject))
        {
            ArenaManager.INSTANCE.TeleportPlayerToNearestSolidTile(transform.position, true);
        }

        if (other.attachedRigidbody != null)
        {
            var x = other.attachedRigidbody.GetComponent<EnemyBase>();
            if(x != null && x.HasStateAuthority)
                x.OnDeath();
        }
        
        
    }
}
