/*
 * Once the network id is valid, the state authority writes its position and rotation into the
 * synced values each frame, and every other client applies them.
 */
using Fusion;

public class ADVRNetworkPositionRotation : ADVRInitialNetworkPositionRotation
{
    private void Update()
    {
        if (Id.IsValid)
        {
            if (HasStateAuthority)
            {
                _syncedPosition = transform.position;
                _syncedRotation = transform.rotation;
            }
            else
            {
                transform.position = _syncedPosition;
                transform.rotation = _syncedRotation;
            }
        }
    }
}
