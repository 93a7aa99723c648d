using UnityEngine;

/// <summary>
/// The trigger the generator keeps 100 units below the lowest room: a player falling into it is
/// put back on the nearest solid tile, anything else that falls that far is removed.
/// </summary>
public class VoidClearer : MonoBehaviour
{
    private void OnTriggerEnter(Collider other)
    {
        GameHandler gi = GameHandler.INSTANCE;
        if (!gi) return;

        if (Util.IsPlayerTag(other.gameObject))
        {
            if (gi.playerLiving) gi.playerLiving.TeleportToNearestSolidTile();
            return;
        }

        GameObject lFallen = other.attachedRigidbody ? other.attachedRigidbody.gameObject : other.gameObject;
        // Networked objects are removed by their state authority only.
        var lNetworkObject = lFallen.GetComponent<Fusion.NetworkObject>();
        if (lNetworkObject && lNetworkObject.IsValid)
        {
            if (lNetworkObject.HasStateAuthority) gi.networkHandler.GetNetworkRunner().Despawn(lNetworkObject);
            return;
        }

        Destroy(lFallen);
    }
}
