/*
 * Freezes the parent Animator at its first frame. With a lock assigned, the door's own collider
 * stays off and the blocking collider stays in place until that lock's LivingBase dies; then the
 * blocking collider is removed, the door collider is enabled and the animation plays. Without a
 * lock, the blocking collider is destroyed at once.
 */
using UnityEngine;

public class PrisonDoor : MonoBehaviour
{
    public Lock correspondingLock;
    public GameObject closedCollider;
    Collider _thisCollider;

    Animator _animo;
    void Start()
    {
        if (correspondingLock)
        {
            
            _thisCollider = GetComponent<Collider>();
            _thisCollider.enabled = false;
            correspondingLock.GetComponent<LivingBase>().DeathEventNetwork += PrisonDoor_DeathEvent;
        }
        else
        {
            Destroy(closedCollider);
        }
        _animo = transform.parent.GetComponent<Animator>();
        // Playback time 0 and speed 0 hold the door at its start pose until the death handler sets
        // speed back to 1.
        _animo.playbackTime = 0f;
        _animo.speed = 0f;
    }

    private void PrisonDoor_DeathEvent(LivingBase l)
    {
        Destroy(closedCollider);
        _thisCollider.enabled = true;
        _animo.speed = 1f;
    }
}
