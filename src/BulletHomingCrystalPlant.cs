/*
 * Moves a crystal bullet through three phases on the state-authority peer: it rises about two
 * units, hovers in place for hoverDuration, then homes toward a player. Spawned turns gravity off
 * on every peer. Spawned also picks a rise target that fans neighbouring bullets out in four
 * horizontal directions. Update advances _bulletState once per frame, and each phase switches only
 * to the next one. The homing phase pushes and caps speed the same way as the plain homing bullet.
 * It also shares that bullet's once-per-second closest-player cache.
 */
using Fusion;
using UnityEngine;

public class BulletHomingCrystalPlant : BulletBase
{
    /// <summary>
    /// Phases only move forward, Rising then Hovering then Homing, and there is no way back.
    /// </summary>
    private enum BulletState { Rising, Hovering, Homing }

    [Header("Hover Settings")]
    public float hoverDuration = 2f;
    public float riseSpeed = 2f;

    [Header("Homing Settings")]
    public float homingFactor;
    public Transform homingTarget;

    private float _hoverStartTime;
    private BulletState _bulletState;
    private float _lastClosestPlayerCheckTime;
    private Vector3 _closestCachedPlayerPosition;
    private Vector3 _initialPosition;
    private Vector3 _targetPosition;

    public override void Spawned()
    {
        base.Spawned();
        _bulletState = BulletState.Rising;
        _initialPosition = transform.position;
        rigidb.useGravity = false;

        if (!HasStateAuthority)
            return;

        // Only bullets on the EnemyBullet layer within 2.5 units are counted. The count decides
        // the rise target's sideways direction.
        var nearbyBullets = Physics.OverlapSphere(
            transform.position,
            2.5f,
            LayerMask.GetMask("EnemyBullet")
        );
        // _targetPosition is set only on the authority peer. That is enough, because Update
        // returns early everywhere else.
        _targetPosition = _initialPosition + new Vector3(0, 2f, 0);

        // The count modulo 4 picks the direction. For example, 5 nearby bullets gives 5 % 4 = 1,
        // so the target moves 1.25 units left, and 6 gives forward.
        if (nearbyBullets.Length % 4 == 0)
            _targetPosition += Vector3.right * 1.25f;
        else if (nearbyBullets.Length % 4 == 1)
            _targetPosition += Vector3.left * 1.25f;
        else if (nearbyBullets.Length % 4 == 2)
            _targetPosition += Vector3.forward * 1.25f;
        else if (nearbyBullets.Length % 4 == 3)
            _targetPosition += Vector3.back * 1.25f;
    }

    public override void Update()
    {
        base.Update();
        if (GI.playerHeadset == null || !HasStateAuthority)
            return;

        switch (_bulletState)
        {
            case BulletState.Rising:
                // Only height is compared, so rising ends once the target's y is reached, whether
                // or not the sideways offset has been covered.
                if (transform.position.y < _targetPosition.y)
                {
                    Vector3 direction = (_targetPosition - transform.position).normalized;
                    // Setting the velocity directly at riseSpeed, instead of adding force, keeps
                    // the rise speed constant while the direction keeps re-aiming at the target
                    // each frame.
                    rigidb.linearVelocity = direction * riseSpeed;
                }
                else
                {
                    _bulletState = BulletState.Hovering;
                    _hoverStartTime = Time.time;
                    rigidb.linearVelocity = Vector3.zero;
                }
                break;

            case BulletState.Hovering:
                // Measured from the frame the rise ended. With hoverDuration 2, homing starts two
                // seconds later.
                if (Time.time - _hoverStartTime >= hoverDuration)
                {
                    _bulletState = BulletState.Homing;
                    // Plays once, because the state changes to Homing in this same step and the
                    // Hovering branch never runs again.
                    AudioManager.INSTANCE.PlaySoundNetwork(
                        "enemy_ld_plant_crystal_hit",
                        transform.position,
                        1f,
                        1f
                    );
                }
                else
                {
                    // The velocity is zeroed every hovering frame, so the bullet holds still until
                    // the delay ends.
                    rigidb.linearVelocity = Vector3.zero;
                }
                break;

            case BulletState.Homing:
                if (homingFactor > 0f && !wasInverted)
                {
                    Vector3 targetPosition = (homingTarget == null)
                        ? GetClosestPlayerPosition(transform.position)
                        : homingTarget.position;

                    // Aims half a unit below the target point with mass-independent acceleration
                    // scaled by homingFactor.
                    rigidb.AddForce(
                        -(transform.position - (targetPosition + Vector3.down * 0.5f)).normalized * homingFactor,
                        ForceMode.Acceleration
                    );

                    if (maxSpeed != 0 && rigidb.linearVelocity.magnitude > maxSpeed)
                    {
                        // Scales the velocity down to maxSpeed. For example, speed 15 with
                        // maxSpeed 5 is multiplied by 1/3, and a maxSpeed of 0 turns the cap off.
                        rigidb.linearVelocity *= (maxSpeed / rigidb.linearVelocity.magnitude);
                    }
                }
                break;
        }
    }

    private Vector3 GetClosestPlayerPosition(Vector3 pPosition)
    {
        // The lookup runs at most once per second. If nothing is found, the previous position is
        // returned, and before the first refresh that is Vector3.zero.
        if (Time.time - _lastClosestPlayerCheckTime > 1f)
        {
            _lastClosestPlayerCheckTime = Time.time;
            NetworkHandler.SpawnedPlayerInfo closestInfo =
                GameHandler.INSTANCE.GetClosestPlayerFrom(pPosition);
            if (closestInfo != null)
            {
                _closestCachedPlayerPosition =
                    closestInfo.playerHead.transform.position;
            }
        }
        return _closestCachedPlayerPosition;
    }
}
