/*
 * After the game handler has initialized, each frame turns this object's forward direction toward
 * where the headset faces, but only while the two directions are more than 20 degrees apart.
 */
using UnityEngine;

public class PSVRVRCHint : MonoBehaviour
{
    public GameHandler GI => GameHandler.INSTANCE;
    private void Update()
    {
        if(GI.initialized)
        {
            Vector3 playerForward = GameHandler.INSTANCE.playerHeadset.transform.forward;
            float angleDistance = Vector3.Angle(playerForward, transform.forward);
            if (angleDistance > 20)
            {
                // The turn rate rises with the angle: at 20 degrees the inner Lerp gives 0.25 +
                // 2.75 × 0.33 ≈ 1.17. From 30 degrees up it is clamped at 3. Unscaled delta time
                // keeps the turn going when time is paused.
                transform.forward = Vector3.Lerp(transform.forward, playerForward.normalized, Mathf.Lerp(0.25f, 3, ((angleDistance/15) - 1)) * Time.unscaledDeltaTime);
            }
        }
    }
}
