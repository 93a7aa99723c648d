/*
 * Networked barrier that seals a room while players are in a sealed-room event and opens it
 * afterwards. After spawn it waits for the world generator to finish, plus one more second. It
 * then closes at once if the room behind it is an unfinished sealed room, and starts a watcher
 * coroutine if its sealed room is unfinished. The watcher closes the barrier when any player
 * starts the sealed room, reopens it once none has it started, and marks the room complete through
 * customData. ChangeBarrierState keeps an open flag, so repeated open or close calls do nothing.
 */
using System.Collections;
using System.Linq;
using Fusion;
using static RoomCreator;
using Unity.Collections;
using UnityEngine;

public class MagicBarrier : ADVRNetworkBehaviourSimple
{
    public GameObject wall;
    public GameObject instantBlockade;
    /// <summary>
    /// Cached hash of the "down" trigger, so the string is not hashed again on each open.
    /// </summary>
    private static readonly int _downAnimationId = Animator.StringToHash("down");
    public const string COMPLETED_SEALED_ROOM_IDENTIFIER = "sealed_room_complete";
    
    private Animator _animator;
    /// <summary>
    /// Starts true, matching the blockade hidden in Spawned, so the first OpenBarrier does nothing.
    /// </summary>
    private bool _isOpen = true;
    private Coroutine _activateRoutine;
    public override void Spawned()
    {
        base.Spawned();
        _animator = GetComponent<Animator>();
        instantBlockade.SetActive(false);
        WorldGeneratorEvolved lWorldGenerator = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position);
        RunWhen(() => lWorldGenerator.hasFinishedGeneration, () =>
        {
            RunInSeconds(() => {
                RoomFile _r = GetBackwardsFacingRoom();
                if (_r != null && _r.type == "sealed" &&
                    _r.customData != COMPLETED_SEALED_ROOM_IDENTIFIER)
                {
                    CloseBarrier(true);
                }

                if (GetSealedRoom().customData != COMPLETED_SEALED_ROOM_IDENTIFIER)
                {
                    // Kept so that EnsureOpenBarrier can stop the watcher.
                    _activateRoutine = StartCoroutine(SealedRoomRoutine());
                }
            }, 1);
        
                
        });
    }

    private IEnumerator SealedRoomRoutine()
    {
        while(!GI.GetAllPlayers().Any(x => x.playerLiving.SealedRoomStarted)) yield return new WaitForSeconds(0.25f);
        
        CloseBarrier();
        
        // One frame passes between closing and the first check for players who have left.
        yield return null;
        
        while(GI.GetAllPlayers().Any(x => x.playerLiving.SealedRoomStarted)) yield return new WaitForSeconds(0.5f);

        OpenBarrier();
        
        MarkSealedRoomAsComplete();
    }

    private void MarkSealedRoomAsComplete()
    {
        GetSealedRoom().customData = COMPLETED_SEALED_ROOM_IDENTIFIER;
    }

    public RoomFile GetSealedRoom()
    {
        RoomFile _room = GetBackwardsFacingRoom();
        // The backward room counts only when its type is "sealed"; otherwise the forward room is
        // returned without checking its type, and it may be null.
        if (_room == null || _room.type != "sealed")
        {
            _room = GetForwardsFacingRoom();
        }

        return _room;
    }

    public RoomFile GetBackwardsFacingRoom()
    {
        return GetRoomWithOffset(-transform.forward);
    }
    
    public RoomFile GetForwardsFacingRoom()
    {
        return GetRoomWithOffset(transform.forward);
    }

    private RoomFile GetRoomWithOffset(Vector3 offset)
    {
        // Samples 6 world units along the direction, e.g. forward (0,0,1) from (10,0,10) looks at
        // (10,0,16), and asks the generator at that point for its room.
        return WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position + (offset * 6f))
            .GetRoomAtRealPos(transform.position + offset * 6f, true);
    }
    
    public void CloseBarrier(bool skipAnimation = false)
    {
       ChangeBarrierState(false, "barrier_up", skipAnimation);
    }

    public void OpenBarrier(bool skipAnimation = false)
    {
        ChangeBarrierState(true, "barrier_down", skipAnimation);
    }

    private void ChangeBarrierState(bool open, string soundToPlay, bool skipAnimation)
    {
        if (_isOpen == open)
        {
            return;
        }
        
        _isOpen = open;
        instantBlockade.SetActive(!open);
        AudioManager.INSTANCE.PlaySoundLocal(soundToPlay, transform.position);
        if (open)
        {
            _animator.SetTrigger(_downAnimationId);
        }
        else
        {
            // A normalized start time of 1 jumps to the end of the rise, so skipAnimation affects
            // only closing; opening always uses the trigger.
            _animator.Play("corrupted_spikes_up", -1, skipAnimation ? 1 : 0);
            wall.transform.localPosition = new Vector3(0, 0, -0.5f);
        }
    }

    public void EnsureOpenBarrier()
    {
        // Acts only once the sealed room is marked complete, and stopping the watcher keeps it
        // from closing the barrier again.
        if (GetSealedRoom().customData != COMPLETED_SEALED_ROOM_IDENTIFIER)
        {
            return;
        }
        if (_activateRoutine != null)
        {
            StopCoroutine(_activateRoutine);
            _activateRoutine = null;
        }
        OpenBarrier();
    }
}
