/*
 * Raises the modding collision event, passing itself and the collision, when the state authority's
 * object hits something in layerMask faster than minVelocity.
 */
using Fusion;
using UnityEngine;

public class CollisionModdingHelper : MonoBehaviour
{
    public float minVelocity;
    public int layerMask;
    private NetworkObject _networkObject;

    public GameHandler GI
    {
        get
        {
            return GameHandler.INSTANCE;
        }
    }

    private void Start()
    {
        _networkObject = GetComponent<NetworkObject>();
    }
    public bool IsInLayerMask(GameObject obj, LayerMask layerMask)
    {
        // Tests the bit for the object's layer, e.g. layer 8 passes only when mask bit 256 is set.
        return ((layerMask.value & (1 << obj.layer)) != 0);
    }
    private void OnCollisionEnter(Collision pCollision)
    {
        if (_networkObject != null && _networkObject.HasStateAuthority && IsInLayerMask(pCollision.gameObject, layerMask))
        {
            if (pCollision.relativeVelocity.magnitude > minVelocity)
            {
                GI.InvokeModdingEvent(GI.e_onObjectCollide, new object[] { this, pCollision });
            }
        }
    }
}
