/*
 * Spins and bobs an object each frame. The rotation accumulates from its own last angles, and the
 * bobbing eases toward a sine offset in world space around the start position or in local space
 * around the local origin.
 */
using UnityEngine;

public class RotateWhenIdle : MonoBehaviour
{
    [Header("Rotation Settings")] public bool shouldRotate = true;
    public Vector3 rotateDir = new Vector3(0, 90f, 0);
    [Header("Movement Settings")] public bool shouldMoveUpDown = true;
    public bool shouldMoveUpDownLocal = false;
    public Vector3 upDownAmount = new Vector3(0, 0.05f, 0);

    private Vector3 _startPos;
    private Vector3 _startRotation;

    private void Start()
    {
        _startPos = transform.position;
        _startRotation = transform.eulerAngles;
    }

    private void Update()
    {
        if (shouldRotate)
        {
            // rotateDir is in degrees per second. For example, 90 on y with a delta of 0.02 adds
            // 1.8 degrees this frame.
            transform.rotation = Quaternion.Euler(_startRotation.x + rotateDir.x * GameHandler.DELTA_TIME,
                _startRotation.y + rotateDir.y * GameHandler.DELTA_TIME,
                _startRotation.z + rotateDir.z * GameHandler.DELTA_TIME);
            // The result is stored back so the next frame adds to the current angle.
            _startRotation = transform.eulerAngles;
        }

        if (shouldMoveUpDown)
        {
            // The lerp eases toward a target that follows a sine of period pi seconds with peak
            // offset upDownAmount, so the actual swing is smoothed and can be smaller.
            transform.position = Vector3.Lerp(transform.position,
                _startPos + Mathf.Sin(Time.time * 2f) * upDownAmount, GameHandler.DELTA_TIME * 1f);
        }

        if (shouldMoveUpDownLocal)
        {
            // This variant bobs around the local origin, not around the start position.
            transform.localPosition = Vector3.Lerp(transform.localPosition,
                Mathf.Sin(Time.time * 2f) * upDownAmount, GameHandler.DELTA_TIME * 1f);
        }
    }

    /// <summary>
    /// Lets callers move the world-space bob center after Start.
    /// </summary>
    public void SetStartPosition(Vector3 position)
    {
        _startPos = position;
    }
}
