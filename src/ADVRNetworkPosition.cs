/*
 * Once the network id is valid, the state authority writes its position each frame and other
 * clients apply it.
 */
using Fusion;

public class ADVRNetworkPosition : ADVRInitialNetworkPosition
{
    private void Update()
    {
        if (Id.IsValid)
        {
            if (HasStateAuthority)
            {
                _syncedPosition = transform.position;
            }
            else
            {
                transform.position = _syncedPosition;
            }
        }
    }
}
