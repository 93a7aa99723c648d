/*
 * On start, moves the object so that a point offset from it sits just under the first Static or
 * Ground surface within 25 units straight above.
 */
using UnityEngine;

public partial class AttachToCeilingDuringGen : MonoBehaviour
{
    public Vector3 fruOffset;

    void Start()
    {
        DoAttach();
    }

    public void DoAttach()
    {
        // The offset is in local axes: x along forward, y along right, z along up.
        var mPos = transform.forward * fruOffset.x + transform.right * fruOffset.y + transform.up * fruOffset.z;
        if (Physics.Raycast(new Ray(transform.position + mPos, Vector3.up), out var hit, 25, LayerMask.GetMask("Static", "Ground")))
        {
            transform.position = hit.point - mPos;
        }
    }
}
