/// <summary>
/// Manages the pause screen UI
/// </summary>
using TMPro;
using UnityEngine;

public class PauseScreen : MonoBehaviour
{
    public void OnContinueClick()
    {
        GameHandler.INSTANCE.OnPausedResumePress();
    }

    /// <summary>
    /// Once the game is initialized and a headset exists, the screen moves to the headset every
    /// frame and turns toward the direction it faces.
    /// </summary>
    void Update()
    {
        if (GameHandler.INSTANCE.initialized && GameHandler.INSTANCE.playerHeadset != null)
        {
            transform.position = GameHandler.INSTANCE.playerHeadset.position;
            Vector3 vector = GameHandler.INSTANCE.playerHeadset.transform.forward;
            // Zeroing y keeps the screen upright when the player looks up or down. Lerping at 3 ×
            // DELTA_TIME makes it turn gradually instead of snapping.
            vector.y = 0;
            transform.forward = Vector3.Lerp(transform.forward, vector.normalized, 3 * GameHandler.DELTA_TIME);
        }
    }
}
