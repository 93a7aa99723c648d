/*
 * Acts only on the peer that holds Fusion state authority, in the chosen mode. At startup it
 * zeroes the rigidbody's center of mass and resets its inertia tensor rotation. Or, in the other
 * mode, every physics step it clears the local x and z Euler angles so that only yaw remains.
 */
using Fusion;
using UnityEngine;

public class RotationWatcher : NetworkBehaviour
{
    public MODE mode;

    private void Start()
    {
        if(mode == MODE.UPDATE_VALUES_ON_STARTUP && HasStateAuthority)
        {
            Rigidbody rigidbody = GetComponent<Rigidbody>();
            rigidbody.centerOfMass = Vector3.zero;
            rigidbody.inertiaTensorRotation = Quaternion.identity;
        }
    }
    private void FixedUpdate()
    {
        if(mode == MODE.FORCE_LOCAL_ROTATION && HasStateAuthority)
        {
            Vector3 rotation = transform.localRotation.eulerAngles;
            rotation.x = rotation.z = 0;
            transform.localRotation = Quaternion.Euler(rotation);
        }
    }
    
    public enum MODE
    {
        UPDATE_VALUES_ON_STARTUP,
        FORCE_LOCAL_ROTATION
    }
}
