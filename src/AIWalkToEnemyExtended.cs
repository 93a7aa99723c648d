/*
 * Adds a stop distance to the walking enemy. Every twentieth network tick, the distance to the
 * target is compared with stopAtDistance, and a networked counter is pushed positive or negative.
 * A positive counter sets the atStopDist animator flag and fires both stop events.
 */
using Fusion;
using UnityEngine;
using UnityEngine.Events;

public class AIWalkToEnemyExtended : AIWalkToEnemy {
    public delegate void ReachedStopDistance();
    public event ReachedStopDistance OnReachedStoppingDistance;

    [Header("Extended Functionality")]
    public float stopAtDistance;
    private bool _hasAtStopDist;

    public UnityEvent EventReachedStopDistance;

    // Positive when close to target, negative when far away.
    [Networked]
    private int networkedAtStopDistance { get; set; }

    private void OnNetworkedAtStopDistanceChanged() {
        if (animo && _hasAtStopDist) {
            animo.SetBool("atStopDist", networkedAtStopDistance > 0);
        }

        if (networkedAtStopDistance > 0) {
            // Fires on every check while in range, not only on entering it.
            OnReachedStopDistance();
        }
    }

    protected virtual void OnReachedStopDistance() {
        OnReachedStoppingDistance?.Invoke();
        EventReachedStopDistance?.Invoke();
    }

    public override void Spawned() {
        base.Spawned();
        _hasAtStopDist = HasParameter("atStopDist");
    }

    public override void FixedUpdateNetwork() {
        base.FixedUpdateNetwork();
        if (Runner.Tick.Raw % 20 == 0 && networkedCustomTarget != null) {
            // Calculated if distance is smaller than stopping distance BOTH ways for networking!
            if (Vector3.Distance(transform.position, networkedCustomTarget.transform.position) < stopAtDistance) {
                networkedAtStopDistance = Mathf.Max(1, networkedAtStopDistance + 1);
            }
            else {
                networkedAtStopDistance = Mathf.Min(-1, networkedAtStopDistance - 1);
            }

            OnNetworkedAtStopDistanceChanged();
        }
    }

    /// <summary>
    /// Requires networkedCustomTarget to be set.
    /// </summary>
    public bool InReachDistance() {
        return Vector3.Distance(transform.position, networkedCustomTarget.transform.position) < stopAtDistance;
    }
}
