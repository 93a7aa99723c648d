/*
 * Swings a room door open away from a player who walks into its trigger, or opens it when its lock
 * dies. A lock, a force close, a dead player, an unfinished sealed room in multiplayer and a
 * running sealed room challenge each keep it shut, the last by waiting until the challenge ends.
 * Opening and closing animate the first child's yaw with per-frame Lerp coroutines, and
 * StopAllCoroutines before each start keeps two animations from fighting.
 */
using UnityEngine;
using System.Collections;

public class DoorPropRoomActivator : MonoBehaviour
{
    private bool _openLeft;
    /// <summary>
    /// Set by OpenDoor and cleared only by ForceClose, so an opened door ignores later trigger
    /// entries.
    /// </summary>
    private bool _playerInside;
    private bool _forceClosed;

    [Header("Sounds")]
    [Sound]
    public string openSound;
    [Sound]
    public string openSoundInfested;

    [Header("Lock")]
    public Lock correspondingLock;

    [Header("Shared Material")]
    public Collider doorCollider;
    public PhysicsMaterial doorMaterial;
    public PhysicsMaterial doorMaterialInfested;

    private void Start()
    {
        if (correspondingLock != null)
        {
            correspondingLock.GetComponent<LivingBase>().DeathEventNetwork += DoorPropRoomActivator_DeathEvent;
        }

        if (doorCollider != null)
        {
            doorCollider.sharedMaterial = GameHandler.INSTANCE.currentFloor == DUNGEON_FLOOR.INFESTED_DUNGEON ? doorMaterialInfested : doorMaterial;
        }
    }

    private void DoorPropRoomActivator_DeathEvent(LivingBase l)
    {
        // A positive local x of the player picks the left swing; the lock is then cleared so it no
        // longer blocks trigger entries.
        _openLeft = Vector3.Dot(Vector3.right, transform.InverseTransformPoint(GameHandler.INSTANCE.playerLiving.transform.position)) > 0;
        StopAllCoroutines();
        _playerInside = true;
        if (!_forceClosed)
        {
            StartCoroutine(OpenDoor());
        }
        correspondingLock = null;
    }

    private bool _isWaitingForChallengeToEnd;

    public void ForceClose()
    {
        if (_forceClosed)
        {
            return;
        }

        _forceClosed = true;

        _playerInside = false;
        StopAllCoroutines();
        // StopAllCoroutines above also ends any WaitForChallengeToEnd, so the flag is reset to let
        // a new wait start later.
        _isWaitingForChallengeToEnd = false;
        StartCoroutine(CloseDoor());
    }

    public void ForceOpen()
    {
        _forceClosed = false;
        StartCoroutine(OpenDoor());
    }

    private void OnTriggerEnter(Collider other)
    {
        if (!other.CompareTag("PlayerCollisionObject") && !other.CompareTag("OtherMPPlayer"))
        {
            return;
        }

        if (correspondingLock != null)
        {
            return;
        }

        if (_playerInside)
        {
            return;
        }

        if (_forceClosed)
        {
            return;
        }

        var lPlayerLiving = other.GetComponent<PlayerLiving>();

        if (lPlayerLiving != null && lPlayerLiving.isDead)
        {
            return;
        }

        if (GameHandler.INSTANCE.IsMultiPlayer())
        {
            // In multiplayer, the room 4 units behind the door's parent must either not be sealed
            // or be sealed and complete before the door opens.
            var nextRoom = GameHandler.INSTANCE.currentWorldGenerator.GetRoomAtRealPos(transform.position - transform.parent.forward * 4, true);
            if (nextRoom != null && nextRoom.type == "sealed")
            {
                if (nextRoom.customData != "sealed_room_complete")
                {
                    return;
                }
            }
        }
        
        // While this player's sealed room challenge runs, one waiting coroutine is started, and it
        // opens the door once the challenge ends or the player is gone.
        if (lPlayerLiving != null && lPlayerLiving.SealedRoomStarted)
        {
            if (!_isWaitingForChallengeToEnd)
            {
                _isWaitingForChallengeToEnd = true;
                StartCoroutine(WaitForChallengeToEnd());
            }
            return;
        }

        _openLeft = Vector3.Dot(Vector3.right, transform.InverseTransformPoint(other.transform.position)) > 0;
        StopAllCoroutines();
        StartCoroutine(OpenDoor());

        return;

        IEnumerator WaitForChallengeToEnd()
        {
            yield return new WaitUntil(() => lPlayerLiving == null || lPlayerLiving.SealedRoomStarted == false);
            _isWaitingForChallengeToEnd = false;
            _openLeft = Vector3.Dot(Vector3.right, transform.InverseTransformPoint(other.transform.position)) > 0;
            StopAllCoroutines();
            StartCoroutine(OpenDoor());
        }
    }

    private IEnumerator CloseDoor()
    {
        AudioManager.INSTANCE.PlaySoundLocal(openSound, transform.position);
        
        // Closing returns to 0 from the right swing or to 359.9 from the left one, the same closed
        // pose seen from either side of the 0/360 wrap.
        float targetRotation = _openLeft ? 359.9f : 0;
        float t = transform.GetChild(0).localEulerAngles.y;

        // The loop ends once the door is within 5 degrees of the target.
        while (Mathf.Abs(t - targetRotation) > 5)
        {
            t = Mathf.Lerp(t, targetRotation, GameHandler.DELTA_TIME * 4);

            transform
                .GetChild(0)
                .localRotation = Quaternion.Euler(0, t, 0);

            yield return null;
        }
    }

    public bool IsForceClosed()
    {
        return _forceClosed;
    }

    private IEnumerator OpenDoor()
    {
        _playerInside = true;
        AudioManager.INSTANCE.PlaySoundLocal(GameHandler.INSTANCE.currentFloor == DUNGEON_FLOOR.INFESTED_DUNGEON ? openSoundInfested : openSound
            , transform.position);

        transform.GetChild(0).localRotation = Quaternion.identity;

        // The right swing goes from 0 to 105; the left swing starts at 359 and falls to 255, so
        // both turn about 105 degrees in opposite directions.
        float targetRotation = _openLeft ? 255f : 105f;

        if (_openLeft)
        {
            transform.GetChild(0).localRotation = Quaternion.Euler(0, 359, 0);
        }

        float t = transform.GetChild(0).localEulerAngles.y;

        while (Mathf.Abs(t - targetRotation) > 3)
        {
            // Moves DELTA_TIME times 2 of the remaining angle per frame and ends within 3 degrees.
            t = Mathf.Lerp(t, targetRotation, GameHandler.DELTA_TIME * 2);

            transform
                .GetChild(0)
                .localRotation = Quaternion.Euler(0, t, 0);

            yield return null;
        }
    }
}
