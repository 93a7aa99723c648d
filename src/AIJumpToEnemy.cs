/*
 * Moves an enemy toward its goal point by hopping. Whenever it is grounded and the delay counter
 * has expired, it sets a velocity aimed at the goal at moveSpeed horizontally with jumpStrength
 * upward, then waits timeBetweenJumps before the next hop. The _justLanded and _jumpedOnce flags
 * make the land sound and events fire once per landing, and never before the first jump. Update
 * counts the delay down, while MoveRoutine does the jumping.
 */
using UnityEngine;
using UnityEngine.Events;

public class AIJumpToEnemy : AIWalkToEnemy {

    public delegate void OnJump();
    public event OnJump JumpEvent;

    public delegate void OnLand();
    public event OnLand LandEvent;

    #region Inspector
    [Header("Jump Specific")]
    public float jumpStrength = 3;
    public string triggerJump = "";
    public float timeBetweenJumps = 0.25f;
    public float boxCastExtends = 0.25f;
    public bool shouldRotateTowardsTargetWhileInAir = true;
    [Sound]
    public string jumpSound;
    [Sound]
    public string landSound;
    public UnityEvent EventOnLand;
    #endregion

    #region Counters
    private float _jumpDelayCounter;
    bool _justLanded = false;
    bool _jumpedOnce = false;
    #endregion

    #region Events
    public override void MoveRoutine(Vector3 goalPoint) {
        if (ShouldRotateTowardsTarget()) {
            rigidb.rotation = SmoothLookY(goalPoint - transform.position, 4f);
        }

        if (IsJumpEnemyGrounded()) {

            if (!_justLanded && _jumpedOnce) {
                _justLanded = true;
                AudioManager.INSTANCE.PlaySoundLocal(landSound, transform.position);
                LandEvent?.Invoke();
                EventOnLand?.Invoke();
            }

            if (_jumpDelayCounter < 0f) {
                _jumpDelayCounter = timeBetweenJumps;

                Vector3 dir = (goalPoint - transform.position).normalized;
                dir *= moveSpeed;
                // Velocity is left alone while the body is kinematic or in knockback, yet the
                // trigger, sound and JumpEvent still fire and the delay restarts.
                if (!rigidb.isKinematic && !enemyBase.isInKnockback) {
                    rigidb.linearVelocity = new Vector3(dir.x, jumpStrength, dir.z);
                }
                // An empty trigger name skips the animation.
                if (triggerJump.Length > 0) {
                    animo.SetTrigger(triggerJump);
                }
                AudioManager.INSTANCE.PlaySoundLocal(jumpSound, transform.position);
                JumpEvent?.Invoke();
                _jumpedOnce = true;
            }
        } else {
            // Cleared while airborne so the next grounded frame counts as a new landing.
            _justLanded = false;
        }
    }

    public override void Update() {
        base.Update();

        _jumpDelayCounter -= GameHandler.DELTA_TIME;
    }

    bool IsJumpEnemyGrounded() {
        return enemyBase.IsGrounded(false, 0.075f, true, boxCastExtends);
    }

    public bool ShouldRotateTowardsTarget() {
        // On the ground it always turns toward the goal; in the air it turns only when the flag is
        // set.
        return shouldRotateTowardsTargetWhileInAir || IsJumpEnemyGrounded();
    }

    public override void OnNoPath(bool seesPlayer) {
        base.OnNoPath(seesPlayer);
    }
    #endregion
}
