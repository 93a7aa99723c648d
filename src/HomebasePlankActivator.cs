/*
 * Breaks a set of planks the first time a player-tagged collider enters the trigger. It plays one
 * sound at the first child body, makes each child rigidbody dynamic and destroys each one seven
 * seconds later.
 */
using UnityEngine;

public class HomebasePlankActivator : MonoBehaviour
{
    /// <summary>
    /// One-shot guard, so a later player entering replays neither the sound nor the destruction.
    /// </summary>
    private bool _activated = false;
    
    private void OnTriggerEnter(Collider other)
    {
        if (_activated)
        {
            return;
        }

        if (Util.IsPlayerTag(other.gameObject))
        {
            _activated = true;

            var childRigidbodies = GetComponentsInChildren<Rigidbody>();
            AudioManager.INSTANCE.PlaySoundLocal("homebase_plank_break", childRigidbodies[0].transform.position);
            foreach (var child in childRigidbodies)
            {
                child.isKinematic = false;
                Destroy(child.gameObject, 7f);
            }
        }
    }
}
