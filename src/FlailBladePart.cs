/*
 * Moves one blade piece of the flail's bomb effect between its slot on the weapon, its slot on the
 * bomb and a free float after an explosion. The setter methods choose a state and record start
 * values, and LateUpdate runs the matching movement every frame until the state changes.
 * IN_TINY_EXPLOSION has no case, so the piece stays still in that state. Flights to the weapon or
 * the bomb follow a quadratic Bezier through a randomly bent midpoint, eased so they start fast
 * and slow down at the end.
 */
using System.Collections;
using System.Collections.Generic;
using Fusion;
using UnityEngine;

public class FlailBladePart : MonoBehaviour {
    public enum MOVE_BACK_STATE {
        NOT_MOVING,
        TO_WEAPON,
        TO_BOMB,
        FLOAT_AFTER_EXPLOSION,
        IN_TINY_EXPLOSION
    }
    
    public Transform positionOnFlail;
    public Transform positionOnBomb;
    public int partIndex;
    public FlailBase flailBase;
    
    public GameHandler GI {
        get => GameHandler.INSTANCE;
    }
    
    private MOVE_BACK_STATE _moveBackState;
    
    /// <summary>
    /// Records the parent as the weapon slot, then waits for frames until the flail has a bomb
    /// before looking up this piece's bomb slot by partIndex; until then, movement to the bomb
    /// returns early.
    /// </summary>
    public IEnumerator Start() {
        positionOnFlail = transform.parent;
        yield return new WaitUntil(() => {
            return flailBase.FlailBombBase != null;
        });
        positionOnBomb = flailBase.FlailBombBase.partPositions[partIndex];
    }
    
    public void OnRelease(float angleOffset, float velocityMagnitude, Vector3 swingDirection, Vector3 spawnPosition) {
        Vector3 forwardVector = GI.playerHeadset.transform.forward;
        Vector3 rotationAxis = Vector3.Cross(forwardVector, swingDirection).normalized;
        Quaternion rotationScatter = Quaternion.AngleAxis(-angleOffset, rotationAxis);
        Vector3 shootDirection = rotationScatter * forwardVector;
    }

    private void LateUpdate() {
        // While the local player is dead, no piece moves in any state.
        if (GI.playerLiving.isDead) return;
        
        switch (_moveBackState) {
            case MOVE_BACK_STATE.TO_WEAPON:
                MoveTowardsVisualCounterpart();
                break;
            case MOVE_BACK_STATE.TO_BOMB:
                MoveTowardsBombHand();
                break;
            case MOVE_BACK_STATE.FLOAT_AFTER_EXPLOSION:
                DoFloatAfterExplosionMovement();
                break;
            case MOVE_BACK_STATE.NOT_MOVING:
                DoIdleMovement();
                break;
        }
    }
    
    private void DoIdleMovement() {
        if (flailBase == null || !flailBase.IsValid()) return;
        FlailBase.BOMB_STATE networkedBombState = flailBase.networkedBombState;
        if (networkedBombState is FlailBase.BOMB_STATE.BOMB_CREATION or FlailBase.BOMB_STATE.RETRACTING) return;
        float speed = 1f;
        float t = Time.time * speed;
        // Noise offsets that differ per part (100 apart) and per axis (0, 100 and 200 on the
        // second coordinate) keep pieces and axes from moving in step.
        float offset = partIndex * 100f;
        if (flailBase.HasStateAuthority) {
            // Each axis adds a second noise layer at 1.7 times the speed and half the strength;
            // centred on zero, this gives about -0.75 to 0.75, so with jitterStrength the piece
            // drifts up to roughly 6 mm around its slot.
            float noiseX = (Mathf.PerlinNoise(t + offset, 0f) - 0.5f) + (Mathf.PerlinNoise((t * 1.7f) + offset, 10f) - 0.5f) * 0.5f;
            float noiseY = (Mathf.PerlinNoise(t + offset, 100f) - 0.5f) + (Mathf.PerlinNoise((t * 1.7f) + offset, 110f) - 0.5f) * 0.5f;
            float noiseZ = (Mathf.PerlinNoise(t + offset, 200f) - 0.5f) + (Mathf.PerlinNoise((t * 1.7f) + offset, 210f) - 0.5f) * 0.5f;
            float jitterStrength = 0.008f;
            transform.localPosition = new Vector3(noiseX, noiseY, noiseZ) * jitterStrength;
        }

        // While the bomb exists, pieces 8 to 11 are shifted on y and z by 1.25 cm or 4 cm. Clients
        // without authority get no jitter, so they reset to zero first; otherwise the push would
        // add up frame after frame.
        if (flailBase.networkedBombState == FlailBase.BOMB_STATE.BOMB_CREATED) {
            if (!flailBase.HasStateAuthority) transform.localPosition = Vector3.zero;
            float lessPushAmount = .0125f;
            float morePushAmount = .04f;
            switch (partIndex) {
                case 8:
                    transform.localPosition += new Vector3(0, lessPushAmount,lessPushAmount);
                    break;
                case 9:
                    transform.localPosition += new Vector3(0,-lessPushAmount,-lessPushAmount);
                    break;
                case 10:
                    transform.localPosition += new Vector3(0, -morePushAmount,-morePushAmount);
                    break;
                case 11:
                    transform.localPosition += new Vector3(0, morePushAmount, morePushAmount);
                    break;
                default: break;
            }
        }
    }
    
    private Vector3 _floatInitialPosition;
    private Quaternion _floatInitialRotation;

    private void DoFloatAfterExplosionMovement() {
        float verticalOffset = Mathf.Sin(Time.time * 2f + partIndex) * 0.1f; // bob up and down
        // sin(2t) repeats every π seconds, about 3.1 s, with a 0.1 m swing; partIndex shifts the
        // phase so the pieces bob out of step.
        transform.position = _floatInitialPosition + Vector3.up * verticalOffset;

        // More chaotic rotation using different sine/cos frequencies and offsets
        Vector3 rotationAxis = new Vector3(
            Mathf.Sin(partIndex * 1f),
            1f,
            Mathf.Cos(partIndex * 1f)
        ).normalized;

        // Spins at 20 degrees per second about an axis that depends on partIndex, with each piece
        // starting 30 degrees further on.
        float rotationAmount = Time.time * 20f + partIndex * 30f;
        Quaternion wobbleRotation = Quaternion.AngleAxis(rotationAmount, rotationAxis);
        transform.rotation = _floatInitialRotation * wobbleRotation;
    }
    
    public void SetExplodedBombSettings() {
        const float maxLength = 1.6f;
        Vector3 origin = flailBase.FlailBombBase.transform.position;
        Vector3 thisPartPosition = transform.position;
        // The direction points from the piece toward the bomb's position. The piece moves 0.8 to
        // 1.6 m along it, or stops on the first static, non-static or ground surface the ray hits
        // within that length.
        Vector3 directionVector = origin - thisPartPosition;
        float length = Random.Range(.8f, maxLength);
        if (Physics.Raycast(transform.position, 
                directionVector.normalized, out RaycastHit hit,
                length, LayerMask.GetMask("NonStatic", "Static", "Ground"))) {
            transform.position = hit.point;
        } else {
            transform.position += directionVector.normalized * length;
        }
        
        // Save initial states for floating animation
        _floatInitialPosition = transform.position;
        _floatInitialRotation = transform.rotation;
        _moveBackState = MOVE_BACK_STATE.FLOAT_AFTER_EXPLOSION;
    }
    
    #region Setter Functions
    public void SetMoveState(MOVE_BACK_STATE state) => _moveBackState = state;
    
    private float _normalizedMoveTime;
    /// <summary>
    /// Unparents the piece and records its start, so the flight to the weapon begins from its
    /// current world position with the timer reset.
    /// </summary>
    public void SetWantsToMoveBack() {
        transform.parent = null;
        _moveBackState = MOVE_BACK_STATE.TO_WEAPON;
        _normalizedMoveTime = 0f;
        _moveBackStartPos = transform.position; 
    }
    
    /// <summary>
    /// Resetting _bombMidPoint to zero makes MoveTowardsBombHand pick a fresh random midpoint for
    /// the new flight.
    /// </summary>
    public void SetFlyToBombSettings() {
        _moveBackStartPos = transform.position;
        _normalizedMoveTime = 0f;
        _bombMidPoint = Vector3.zero;
        _moveBackState = MOVE_BACK_STATE.TO_BOMB;
    }
    #endregion
    
    #region Moving Functions

    /// <summary>
    /// A zero vector here means no midpoint has been chosen yet for the current flight.
    /// </summary>
    private Vector3 _midPoint = Vector3.zero;
    private Vector3 _bombMidPoint = Vector3.zero;
    private Vector3 _moveBackStartPos;
    void MoveTowardsVisualCounterpart() {
        transform.parent = null;
        const float MOVE_TIME = 0.425f;
        _normalizedMoveTime += GameHandler.DELTA_TIME;
        // After 0.425 s of accumulated DELTA_TIME, the piece snaps onto its weapon slot and is
        // reparented, the midpoint is cleared for the next return, and a haptic pulse marks the
        // arrival.
        if (_normalizedMoveTime > MOVE_TIME) {
            _moveBackState = MOVE_BACK_STATE.NOT_MOVING;
            transform.parent = positionOnFlail;
            _midPoint = Vector3.zero;
            transform.position = positionOnFlail.position;
            transform.rotation = positionOnFlail.rotation;
            GI.DoHapticPulseWithMainHand(.5f, .05f, .01f);
            return;
        }

        float arcProgress = _normalizedMoveTime / MOVE_TIME;
        // Ease-out of 1 - (1 - p)^1.5, so halfway in time (p = 0.5) the piece has covered about
        // 0.65 of the path.
        arcProgress = 1 - Mathf.Pow(1 - arcProgress, 1.5f);
        
        if (_midPoint == Vector3.zero) {
            _midPoint = (Vector3.Lerp(_moveBackStartPos, positionOnFlail.position, 0.5f));
            var direction = (positionOnFlail.position - _moveBackStartPos).normalized;
            var angleOffset = Random.Range(0f, 360f);
            Vector3 perpendicular = GetRandomPerpendicular(direction, angleOffset);
            // The midpoint is pushed sideways from the halfway point, in a random direction, by 40
            // to 80 percent of the start-to-target distance, so each return bends differently. The
            // end point is read every frame, so the arc follows a moving weapon.
            _midPoint += perpendicular * (Vector3.Distance(_moveBackStartPos, positionOnFlail.position) * Random.Range(0.4f, 0.8f));
        }

        transform.position = QuadraticBezier(_moveBackStartPos, _midPoint, positionOnFlail.position, arcProgress);

    }

    /// <summary>
    /// At t = 0.5 the result is 0.25*p0 + 0.5*p1 + 0.25*p2, so the curve passes near the control
    /// point p1 but not through it.
    /// </summary>
    public static Vector3 QuadraticBezier(Vector3 p0, Vector3 p1, Vector3 p2, float t)
    {
        float u = 1 - t;
        float tt = t * t;
        return u * u * p0 + 2 * u * t * p1 + tt * p2;
    }
    
    private static Vector3 GetRandomPerpendicular(Vector3 direction, float angleInDegrees)
    {
        // Find an arbitrary perpendicular vector
        Vector3 up = (Mathf.Abs(Vector3.Dot(direction, Vector3.up)) < 0.99f) ? Vector3.up : Vector3.right;
        // When the direction is nearly vertical (absolute dot of 0.99 or more), the right axis is
        // used instead, which keeps the cross product from being close to zero.
        Vector3 perpendicular = Vector3.Cross(direction, up).normalized;

        // Rotate that perpendicular around the direction axis
        Quaternion rotation = Quaternion.AngleAxis(angleInDegrees, direction);
        return rotation * perpendicular;
    }

    void MoveTowardsBombHand() {
        if (flailBase == null || positionOnBomb == null || positionOnFlail == null) return;
        // While the flail is not equipped, the timer does not advance, so the flight pauses.
        if (!flailBase.IsEquipped) return;
        _normalizedMoveTime += GameHandler.DELTA_TIME;
        
        Vector3 moveTarget = positionOnBomb.position;

        const float MOVE_TIME = 0.425f;

        float arcProgress = _normalizedMoveTime / MOVE_TIME;
        // Unlike the return to the weapon, progress is capped and the state never ends here, so
        // after arriving the piece keeps tracking positionOnBomb every frame.
        arcProgress = System.Math.Min(arcProgress, 1f);  // Cap progress at 1
        arcProgress = 1 - Mathf.Pow(1 - arcProgress, 1.5f);
        
        if (_bombMidPoint == Vector3.zero) {
            _bombMidPoint = (Vector3.Lerp(_moveBackStartPos, moveTarget, 0.5f));
            var direction = (moveTarget - _moveBackStartPos).normalized;
            var angleOffset = Random.Range(0f, 360f);
            Vector3 perpendicular = GetRandomPerpendicular(direction, angleOffset);
            _bombMidPoint += perpendicular * (Vector3.Distance(_moveBackStartPos, moveTarget) * Random.Range(0.4f, 0.8f));
        }

        transform.position = QuadraticBezier(_moveBackStartPos, _bombMidPoint, moveTarget, arcProgress);
        
        if (Mathf.Approximately(arcProgress, 1f)) transform.position = positionOnBomb.position;
        // Rotation blends from the weapon slot's rotation to the bomb slot's rotation with the
        // same eased progress.
        transform.rotation = Quaternion.Slerp(positionOnFlail.rotation, positionOnBomb.rotation, arcProgress);
    }
    #endregion
}
