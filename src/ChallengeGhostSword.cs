using UnityEngine;

/// <summary>
/// A ghost sword flying at the player in the challenge ghost fight. Striking it with a player
/// weapon parries it: the event fires once and the sword is gone.
/// </summary>
public class ChallengeGhostSword : MonoBehaviour
{
    public delegate void OnSwordParry();

    public event OnSwordParry SwordParryEvent;

    private bool _parried;

    private void OnCollisionEnter(Collision collision)
    {
        if (_parried || !collision.transform.CompareTag("PlayerWeapon"))
            return;
        _parried = true;

        GameHandler.INSTANCE.DoHapticPulseWithMainHand(1, 0.07f, 0.01f);
        SwordParryEvent?.Invoke();
        Destroy(transform.root.gameObject);
    }
}
