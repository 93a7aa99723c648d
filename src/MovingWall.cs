/*
 * Slides a wall out along its forward axis and back in an endless cycle, pushing the player's
 * camera rig along while it extends. The MoveWall coroutine drives _moveOutCounter from 0 up to
 * moveOutAmount and back, pausing switchDelay at each end, and only moves the wall and plays
 * sounds when the player was within 12 units at the start of that cycle. OnTriggerStay reads
 * _isMovingOut to shift the rig, and OnDisable stops the cycle and restores the start position.
 */
using System.Collections;
using UnityEngine;


public partial class MovingWall : MonoBehaviour
{
    [Header("Configuration")] 
    [Range(0.0f, 2f)]
    public float moveOutAmount = 2;
    public float moveSpeed = 1;
    public float switchDelay = 0.5f;
    /// <summary>
    /// Current extension along forward; only MoveWall changes it, and it carries over from one
    /// cycle to the next.
    /// </summary>
    private float _moveOutCounter;
    private bool _isMovingOut;
    private Vector3 _startPos;
    private AudioSource _audioSource;

    void Start()
    {
        StartCoroutine(MoveWall());

        _audioSource = GetComponent<AudioSource>();
    }

    IEnumerator MoveWall()
    {
        // Waits two frames before caching the start position.
        yield return 0;
        yield return 0;
        _startPos = transform.position;

        while (true)
        {
            // wait a bit before new cycle
            yield return new WaitForSeconds(switchDelay);

            // Measured once per cycle, so the near or far decision holds for the whole cycle; far
            // walls still count the timer without moving.
            var playerDistance = Vector3.Distance(GameHandler.INSTANCE.playerLiving.transform.position, transform.position);
            bool closeToPlayer = playerDistance < 12;
            
            if(closeToPlayer)
                AudioManager.INSTANCE.PlaySoundLocal("moving_wall_move_out",transform.position);
            _isMovingOut = true;
            // Example: moveOutAmount 2 and moveSpeed 1 take about 2 s; the last frame's step can
            // overshoot the target slightly.
            while (_moveOutCounter < moveOutAmount)
            {
                if(closeToPlayer)
                    transform.position = _startPos + transform.forward * _moveOutCounter;

                _moveOutCounter += GameHandler.DELTA_TIME * moveSpeed;

                yield return null;
            }

            _isMovingOut = false;
            yield return new WaitForSeconds(switchDelay);
            
            if(closeToPlayer)
                AudioManager.INSTANCE.PlaySoundLocal("moving_wall_move_in", transform.position);
            
            while (_moveOutCounter > 0)
            {
                if(closeToPlayer)
                    transform.position = _startPos + transform.forward * _moveOutCounter;

                _moveOutCounter -= GameHandler.DELTA_TIME * moveSpeed;

                yield return null;
            }

            // Snaps back exactly, since the counter can end slightly below zero.
            transform.position = _startPos;
        }
    }

    void OnTriggerStay(Collider other)
    {
        if (Util.IsPlayerTag(other.gameObject))
        {
            if (_isMovingOut)
            {
                // Moves the rig at moveSpeed per second, the same rate the counter grows, so the
                // player is carried along with the wall.
                GameHandler.INSTANCE.cameraRig.transform.position += transform.forward * moveSpeed * GameHandler.DELTA_TIME;
            }
        }
    }


    void OnDisable()
    {
        StopAllCoroutines();
        // Puts the wall back at the cached start so it does not stay partly extended.
        transform.position = _startPos;
    }
}
