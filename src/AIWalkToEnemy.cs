/*
 * Drives a networked enemy along a NavMesh path toward its target. When the target is first seen,
 * OnSeeTarget runs on the state authority. It computes a path, copies up to ten corners into a
 * networked array padded with Vector3.zero, and marks the path valid. Each Update reads the corner
 * at the networked index and advances that index on the authority once the enemy is close on the
 * XZ plane. It then hands the corner to MoveRoutine, which either only turns the enemy (root
 * motion) or sets rigidbody velocity and rotation.
 */
using System.Threading.Tasks;
using Fusion;
using UnityEngine;
using UnityEngine.AI;

public class AIWalkToEnemy : AI {
    //Config
    public bool usesRootMotion = false;
    [Header("Configuration")]
    public float moveSpeed = 2f;
    /// <summary>
    /// Horizontal (XZ only) distance at which the current corner counts as reached.
    /// </summary>
    public float minDistanceToWaypointForNext = 0.25f;
    /// <summary>
    /// Half-width of the offset added to animationSpeed for speedMultiplier; with 1 and 0.05, a
    /// hash remainder of 0.07 gives 1 + 0.07 - 0.05 = 1.02.
    /// </summary>
    public float animatorSpeedRandomize = 0.05f;
    public float animationSpeed = 1f;
    public float smoothLookStrength = 4f;
    /// <summary>
    /// When set, OnSeeTarget gives up on a player target that has no usable path and stands more
    /// than 2.5 units higher than this enemy.
    /// </summary>
    public bool ignoresPlayerIfBelow = false;

    public delegate void IgnorePlayerIfBelow();
    public event IgnorePlayerIfBelow OnIgnorePlayerIfBelow;

    public delegate void PathCalculated(bool foundPath);
    /// <summary>
    /// Raised with true when OnSeeTarget accepts a path and false when it gives up on a player;
    /// other failed paths raise nothing.
    /// </summary>
    public event PathCalculated OnPathCalculated;

    /// <summary>
    /// Clears only the local NavMeshPath and the animator flag; the networked corners that Update
    /// follows are not touched here.
    /// </summary>
    public void ClearPath() {
        navPath.ClearCorners();

        if (networkAnimator && _hasSeesTarget) {
            networkAnimator.SetBool("seesTarget", false);
        }
    }

    [Header("Animation")]
    public bool updateIsGrounded = false;

    [Networked]
    private NetworkBool networkedCalculatedPathValid { get; set; }

    [Networked]
    private int networkedCurrentCornerIndex { get; set; } = 1;
    [Networked, Capacity(10)]
    private NetworkArray<Vector3> networkedCalculatedPath { get; }
    private Vector3 _debugStartPos;

    // AI state
    [Header("Helper Stuff")]
    public bool freezeRotX = false;
    public bool freezeRotZ = false;

    [System.NonSerialized] public bool isIgnoringPlayerBecauseBelow;

    [System.NonSerialized] public UnityEngine.AI.NavMeshPath navPath;

    private bool _hasSeesTarget;

    public override void Spawned() {
        navPath = new UnityEngine.AI.NavMeshPath();
        base.Spawned();

        // Run speed change for animator randomly, once only.
        if (HasParameter("speedMultiplier") && Object.HasStateAuthority) {
            RunInSeconds(1f, () => {
                float animoSpeed = animationSpeed + Util.Hash((int)networkObject.Id.Raw) % (animatorSpeedRandomize * 2f) - animatorSpeedRandomize;
                networkAnimator.SetFloat("speedMultiplier", animoSpeed);
            });
        }

        _hasSeesTarget = HasParameter("seesTarget");

        // With the FreezeEnemyMovement debug setting, the position is recorded half a second later
        // and moveSpeed drops to zero.
        if (GI.debugSettings.FreezeEnemyMovement) {
            SetDebugStartPos();
        }
    }

    private async void SetDebugStartPos() {
        await Task.Delay(500);
        _debugStartPos = transform.position;
        moveSpeed = 0;
    }

    public override void FixedUpdateNetwork() {
        base.FixedUpdateNetwork();

        // Update animator
        if (updateIsGrounded) {
            networkAnimator.SetBool("isGrounded", enemyBase.IsGrounded());
        }
    }

    public override void Update() {
        base.Update();

        // Rotation freezes run before the stun check, so they hold even while stunned.
        if (freezeRotX) {
            transform.eulerAngles = new Vector3(0f, transform.eulerAngles.y, transform.eulerAngles.z);
        }

        if (freezeRotZ) {
            transform.eulerAngles = new Vector3(transform.eulerAngles.x, transform.eulerAngles.y, 0f);
        }

        if (IsStunned()) {
            return;
        }

        // Either we never saw the player, or we did not calculate a valid path yet.
        if (!networkedCalculatedPathValid && !networkedHasSeenTarget) {
            return;
        }

        if (networkedCurrentCornerIndex < GetNavPathLength()) {
            // We got a valid path
            Vector3 goalPoint = networkedCalculatedPath[networkedCurrentCornerIndex];
            // Height is ignored: at (0,1,0) with a corner at (0.2,0,0) the distance is 0.2, under
            // the default 0.25, so the index advances.
            var distMoved = new Vector2(transform.position.x - goalPoint.x, transform.position.z - goalPoint.z);
            // We are standing near waypoint, get next!
            if (distMoved.magnitude < minDistanceToWaypointForNext && Object.HasStateAuthority) {
                networkedCurrentCornerIndex++;
            }
            // The corner read before the increment is still used this frame; the next one applies
            // from the following frame.
            MoveRoutine(goalPoint);
        }
        else {
            // Something's broken, most likely impossible/no path
            OnNoPath(true);
        }

        // Root-motion enemies still move with moveSpeed at 0, so X and Z are pinned back to the
        // recorded start; an X of 0 counts as not recorded yet.
        if (GI.debugSettings.FreezeEnemyMovement && usesRootMotion && _debugStartPos.x != 0 ) {
            transform.position = new Vector3(_debugStartPos.x, transform.position.y, _debugStartPos.z);
        }
    }

    /// <summary>
    /// Counts corners up to the first one roughly equal to Vector3.zero, so a corner at the world
    /// origin also ends the path.
    /// </summary>
    private int GetNavPathLength() {
        var count = 0;
        foreach (Vector3 p in networkedCalculatedPath) {
            if (Util.AreVectorsRoughlyEqual(p, Vector3.zero)) {
                return count;
            }
            count++;
        }

        return count;
    }

    public virtual void OnNoPath(bool seesPlayer) { }

    // Simple walk into goal direction routine.
    public virtual void MoveRoutine(Vector3 goalPoint) {
        // Position comes from the animation here, so only the facing is turned, and not while
        // stunned or ignoring the player.
        if (usesRootMotion) {
            // Override default root motion walk, as we are not in default constant walk (we have animations like attack etc.)
            if (!IsStunned() && !isIgnoringPlayerBecauseBelow) {
                transform.rotation = SmoothLookY((goalPoint - transform.position).normalized, smoothLookStrength);
            }
        }
        else {
            var movementDir = (goalPoint - transform.position).normalized * moveSpeed;
            // let gravity drag down enemies still
            if (!rigidb.isKinematic && !enemyBase.isInKnockback) {
                rigidb.linearVelocity = new Vector3(movementDir.x, rigidb.linearVelocity.y, movementDir.z);
            }

            // Rotation is set even when velocity is not.
            rigidb.rotation = SmoothLookY(goalPoint - transform.position, smoothLookStrength);
        }
    }

    // Invoked when AI sees target the FIRST time.
    public override void OnSeeTarget() {
        // Clients get the result only through the networked path properties.
        if (!Object.HasStateAuthority) return;

        var goalPos = new Vector3(networkedCustomTarget.transform.position.x, networkedCustomTarget.transform.position.y, networkedCustomTarget.transform.position.z);
        var heightDiff = networkedCustomTarget.transform.position.y - transform.position.y;
        // The start is raised 0.3 units above the enemy; area mask -1 allows every NavMesh area.
        UnityEngine.AI.NavMesh.CalculatePath(transform.position + new Vector3(0, 0.3f, 0), goalPos, -1, navPath);

        // A partial path counts only when the target is at most 1.95 units higher: 1.5 higher is
        // accepted, 2.0 is not; between 1.95 and 2.5 nothing changes.
        if (navPath.status == NavMeshPathStatus.PathComplete ||
            (navPath.status == NavMeshPathStatus.PathPartial && heightDiff <= 1.95f)) {
            // We have a path we can follow! Tell clients about it
            OnPathCalculated?.Invoke(true);
            if (IsCustomTargetPlayer()) {
                // To reset this if we ignored player and they moved upwards again...
                isIgnoringPlayerBecauseBelow = false;
            }

            networkedCalculatedPathValid = true;
            networkedCurrentCornerIndex = 1;
            // Copies at most ten corners and zeroes the remaining slots, so corners of an older,
            // longer path don't linger.
            for (int i = 0; i < networkedCalculatedPath.Length; i++) {
                if (navPath.corners.Length > i) {
                    networkedCalculatedPath.Set(i, navPath.corners[i]);
                }
                else {
                    networkedCalculatedPath.Set(i, Vector3.zero);
                }
            }

            if (networkAnimator && _hasSeesTarget) {
                networkAnimator.SetBool("seesTarget", true);
            }
        }
        else if (ignoresPlayerIfBelow && heightDiff > 2.5f && IsCustomTargetPlayer()) {
            // We cannot see player, deactivate until they are above us! Only affects players.
            OnPathCalculated?.Invoke(false);
            // The networked path and its valid flag stay as they were.
            isIgnoringPlayerBecauseBelow = true;
            OnIgnorePlayerIfBelow?.Invoke();
            navPath.ClearCorners();

            if (networkAnimator && _hasSeesTarget) {
                networkAnimator.SetBool("seesTarget", false);
            }
        }
    }

    public override void OnLooseTarget() {
        if (networkAnimator && Object.HasStateAuthority && _hasSeesTarget) {
            // We cannot see this enemy anymore, and we never calculated a path, so we look back into idle.
            networkAnimator.SetBool("seesTarget", false);
        }
    }

    /// <summary>
    /// A target counts as a player only when PlayerController sits on its own GameObject.
    /// </summary>
    public bool IsCustomTargetPlayer() {
        if (networkedCustomTarget == null) {
            return false;
        }

        return networkedCustomTarget.GetComponent<PlayerController>() != null;
    }

    public void OnDrawGizmos() {
        // Draws all ten slots, zero-filled ones at the origin included, with the current corner in
        // yellow.
        if (!Application.isPlaying || !networkedCalculatedPathValid) return;

        for (int i = 0; i < networkedCalculatedPath.Length; i++) {
            Gizmos.color = Color.magenta;
            if (i == networkedCurrentCornerIndex) {
                Gizmos.color = Color.yellow;
            }

            Gizmos.DrawWireSphere(networkedCalculatedPath[i], 0.3f);
        }
    }

    /// <summary>
    /// Linear scan of the animator's parameters; false when there is no animator.
    /// </summary>
    public bool HasParameter(string paramName) {
        if (animo == null) return false;
        foreach (AnimatorControllerParameter param in animo.parameters) {
            if (param.name == paramName)
                return true;
        }

        return false;
    }
}
