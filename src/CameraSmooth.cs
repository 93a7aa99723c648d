/*
 * Makes this camera follow a target camera as a non-stereo view on display 0 with a fixed
 * 67-degree field of view. Start copies the clip planes and pose from the target once. Update then
 * either eases toward the target's pose with a 5-degree downward pitch and zero roll, or snaps
 * exactly onto the target when smoothing is off or the player mock controller is enabled.
 */
using UnityEngine;

public class CameraSmooth : MonoBehaviour
{
    public Camera cameraTarget;
    public bool lockZ = false;
    public bool enableSmooth = true;
    [Range(0.0f, 12.0f)] public float lerpPositionRate = 8;
    [Range(1.0f, 12.0f)] public float lerpRotationRate = 4;

    public Camera cameraSelf;

    public void Start()
    {
        if (!this.cameraSelf)
            this.cameraSelf = GetComponent<Camera>();
        this.cameraSelf.stereoTargetEye = StereoTargetEyeMask.None;
        this.cameraSelf.targetDisplay = 0;
        this.cameraSelf.fieldOfView = 67f;
        this.cameraSelf.nearClipPlane = this.cameraTarget.nearClipPlane;
        this.cameraSelf.farClipPlane = this.cameraTarget.farClipPlane;
        this.cameraSelf.transform.position = this.cameraTarget.transform.position;
        this.cameraSelf.transform.rotation = this.cameraTarget.transform.rotation;
        this.cameraTarget.targetDisplay = 0;
    }

    public void Update()
    {
        if (!this.cameraTarget) return;
        float rLerpPositionRate = this.lerpPositionRate;
        float rLerpRotationRate = this.lerpRotationRate;
        if (this.enableSmooth && !GameHandler.INSTANCE.playerController.playerMockController.enabled)
        {
            // The factor uses fixedDeltaTime, so each Update moves by the same fraction regardless
            // of frame rate; a rate of 8 with a 0.02 fixed step closes 16% of the remaining gap
            // per frame.
            transform.position = Vector3.Lerp(transform.position, cameraTarget.transform.position, Mathf.Clamp01(rLerpPositionRate * Time.fixedDeltaTime));
            transform.rotation = Quaternion.Slerp(transform.rotation, cameraTarget.transform.rotation * Quaternion.Euler(5f, 0f, 0f), Mathf.Clamp01(rLerpRotationRate * Time.fixedDeltaTime));
            if (this.enableSmooth)
            {
                // Roll is zeroed after the slerp so the view stays level even when the target
                // tilts sideways.
                base.transform.eulerAngles = new Vector3(
                    base.transform.eulerAngles.x,
                    base.transform.eulerAngles.y,
                    0f);
            }
        }
        else
        {
            transform.position = cameraTarget.transform.position;
            transform.rotation = cameraTarget.transform.rotation;
        }
    }
}
