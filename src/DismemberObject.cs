using UnityEngine;

/// <summary>
/// A part of a creature or prop that can come off: it leaves its parent and falls as its own
/// physics body, then disappears after a while.
/// </summary>
public class DismemberObject : MonoBehaviour
{
    [Tooltip("Weapon hits cut the part off; otherwise it only comes off when its owner dies")]
    public bool dismemberOnHit;
    public float destroyAfterSeconds = 10f;
    public float pushForce = 1f;

    private bool _dismembered;

    public void TryDismember()
    {
        if (dismemberOnHit)
            Dismember();
    }

    public void Dismember()
    {
        if (_dismembered)
            return;
        _dismembered = true;

        transform.SetParent(null, true);
        var collider = GetComponent<Collider>();
        if (collider)
            collider.enabled = true;

        var rb = GetComponent<Rigidbody>();
        if (!rb)
            rb = gameObject.AddComponent<Rigidbody>();
        rb.isKinematic = false;
        rb.useGravity = true;
        rb.AddForce((Vector3.up + Random.insideUnitSphere) * pushForce, ForceMode.VelocityChange);

        if (destroyAfterSeconds > 0f)
            Destroy(gameObject, destroyAfterSeconds);
    }
}
