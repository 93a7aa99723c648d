/*
 * Plays the named clip once through the audio manager, at the follow target's position and
 * attached to it, or at this object's position if no target is set.
 */
using UnityEngine;

public class PlaySound : MonoBehaviour
{
    public string clipToPlay;
    [Range(0,1)]public float volume = 1;
    public Transform followObject;

    public void PlayOneShot()
    {
        AudioManager.INSTANCE.PlaySoundLocal(
            clipToPlay, 
            followObject != null ? followObject.position : transform.position, 1, 1,
            followObject != null ? followObject : null);
    }
}
