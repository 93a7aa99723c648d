/*
 * Forces a speech bubble open and triggers its talk action when the player enters, after
 * initialization, then deactivates itself.
 */
using System.Collections;
using UnityEngine;

public class ForceDialogueCollider : MonoBehaviour
{
    public SpeechbubbleNew bubble;

    /// <summary>
    /// Prevents a second routine from starting while one is already running.
    /// </summary>
    private bool _routineRunning;

    void OnTriggerEnter(Collider other)
    {
        if (!GameHandler.INSTANCE.initialized)
            return;

        if (Util.IsPlayerTag(other.gameObject) && !_routineRunning)
        {
            StartCoroutine(DialogueSFXRoutine());
            _routineRunning = true;
        }
    }

    IEnumerator DialogueSFXRoutine()
    {
        bubble.ReinitializeBubble();
        // Spreads the bubble calls over successive frames.
        yield return null;
        bubble.distUntilClose = 9999f;
        bubble.OpenBubble();
        yield return null;
        bubble.OnPressTalk();
        // Deactivating the object stops further trigger events.
        gameObject.SetActive(false);
        _routineRunning = false;
        gameObject.SetActive(false);
    }
}
