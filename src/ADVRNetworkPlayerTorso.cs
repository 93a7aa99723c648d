/*
 * Puts a torso under the tracked head after each frame's updates, shifted forward and down, and
 * turns it to the head's yaw only so it stays upright.
 */
using UnityEngine;

public class ADVRNetworkPlayerTorso : MonoBehaviour
{
    [Header("Settings")]
    public bool adjustForNeck;
    public float torsoNeckOffset = -0.05f;
    public float bodyOffset;
    public float downOffset;

    [Header("References")]
    public Transform head;

    private void LateUpdate()
    {
        var position = head.position + transform.forward * bodyOffset + -transform.up * downOffset;
        
        if (adjustForNeck)
        {
            position += AdjustPositionForNeck();   
        }

        transform.position = position;

        var eulerAngles = head.eulerAngles;
        var yRotation = eulerAngles.y;
        transform.eulerAngles = new Vector3(0, yRotation, 0);
    }

    private Vector3 AdjustPositionForNeck()
    {
        // With d as the dot of head forward and down, remap is 1 - d²: looking level gives 1 and
        // the full offset, looking straight down gives 0.
        var headDirectionAlignment = 1f - Vector3.Dot(head.forward, Vector3.down);
        var headVerticalAlignment = 1f - headDirectionAlignment;
        var remap = 1f - headVerticalAlignment * headVerticalAlignment;
        return transform.forward * (torsoNeckOffset * remap);
    }
}
