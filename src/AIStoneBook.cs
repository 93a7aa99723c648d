/*
 * A turning enemy. While the networked has-seen-target flag is set, it adds up time and fires the
 * animator's attack trigger each time the total passes shootDelay, turning about Y toward the
 * local player.
 */
using Fusion;
using UnityEngine;

public class AIStoneBook : AI
{
    [Header("Stone Book Specific")]
    public GameObject bulletToShoot;
    public int projectilesToShootAtOnce = 1;
    public float shootDelay;
    public Transform shootPos;

    [Header("Audio")]
    public ADSoundEffect shootingSound;

    private float _shootDelayCounter;

    public override void Spawned()
    {
        base.Spawned();

        // Starts one second short of shootDelay. With shootDelay 3, the first attack comes just
        // over a second after the target is seen, and losing the target sets it back to the same
        // value.
        _shootDelayCounter = shootDelay - 1f;
        transform.rotation = Quaternion.identity;
    }

    public override void OnLooseTarget()
    {
        _shootDelayCounter = shootDelay - 1f;
    }

    public override void OnSeeTarget()
    {
    }

    public void Fire()
    {
    }

    public override void Update()
    {
        base.Update();
        if (networkedHasSeenTarget)
        {
            _shootDelayCounter += GameHandler.DELTA_TIME;
            if (_shootDelayCounter > shootDelay)
            {
                _shootDelayCounter = 0;
                animo.SetTrigger("attack");
            }

            Quaternion q = SmoothLookY((GameHandler.INSTANCE.playerLiving.transform.position - this.transform.position), 4f);
            // Only the yaw comes from the smoothed look; pitch and roll are kept from the
            // rigidbody.
            transform.eulerAngles = new Vector3(rigidb.rotation.eulerAngles.x, q.eulerAngles.y, rigidb.rotation.eulerAngles.z);
        }
    }
}
