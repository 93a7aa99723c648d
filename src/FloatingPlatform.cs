/*
 * Drops a networked platform when a living player enters its trigger. Only the peer with state
 * authority sets the animator's "drop" trigger. PlayRumbleSound and PlayFallingDownSound play
 * local sounds, and the rumble call also starts the drop cooldown.
 */
using UnityEngine;

public class FloatingPlatform : ADVRNetworkBehaviour
{
    private ADVRNetworkAnimator _advrNetworkAnimator;

    /// <summary>
    /// Only PlayRumbleSound sets this, so the 3 s cooldown counts from the last rumble sound.
    /// </summary>
    private float _lastTimeDrop;

    private void Start()
    {
        _advrNetworkAnimator = GetComponent<ADVRNetworkAnimator>();
    }

    private void OnTriggerEnter(Collider other)
    {
        // The player check looks for a PlayerLiving among the collider's children and skips dead
        // players.
        if (HasStateAuthority && Util.IsPlayerOrMPPlayerTag(other.gameObject) && Time.time - _lastTimeDrop > 3f &&
            !other.GetComponentInChildren<PlayerLiving>().isDead)
        {
            _advrNetworkAnimator.SetTrigger("drop");
        }
    }

    public void PlayRumbleSound()
    {
        _lastTimeDrop = Time.time;
        AudioManager.INSTANCE.PlaySoundLocal("prop_falling_platform_rumble", transform.position, 1f, 1f);
    }

    public void PlayFallingDownSound()
    {
        AudioManager.INSTANCE.PlaySoundLocal("prop_falling_platform_fall", transform.position, 1f, 1f, transform);
    }
}
