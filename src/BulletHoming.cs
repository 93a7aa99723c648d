/*
 * Pushes a bullet toward a player, but only on the peer with state authority and only when a local
 * headset exists. Each Update aims at homingTarget or, if it is unset, at a closest-player
 * position that is refreshed at most once per second. It then caps the speed.
 */
using UnityEngine;
using Fusion;
using static NetworkHandler;

public class BulletHoming : BulletBase
{
    [Header("Homing Settings")]
    public float homingFactor;
    public Transform homingTarget;

    private float _lastClosestPlayerCheckTime;
    private Vector3 _closestCachedPlayerPosition;

    public override void Spawned()
    {
        base.Spawned();
    }

    public override void Update()
    {
        base.Update();

        if (GI.playerHeadset == null)
            return;

        if (!HasStateAuthority)
            return;

        if (homingFactor > 0f && !wasInverted)
        {
            Vector3 targetPosition = (homingTarget == null)
                ? GetClosestPlayerPosition(transform.position)
                : homingTarget.position;

            // Mass-independent acceleration toward a point half a unit below the target. For
            // example, a bullet at (0,0,0) with a target at (0,2,0) aims at (0,1.5,0).
            rigidb.AddForce(
                -(transform.position - (targetPosition + Vector3.down * 0.5f)).normalized * homingFactor,
                ForceMode.Acceleration
            );

            if (maxSpeed != 0 && rigidb.linearVelocity.magnitude > maxSpeed)
            {
                // Rescales the velocity to exactly maxSpeed while keeping its direction: at speed
                // 20 with maxSpeed 10 it is multiplied by 0.5. A maxSpeed of 0 leaves the speed
                // uncapped.
                rigidb.linearVelocity *= (maxSpeed / rigidb.linearVelocity.magnitude);
            }
        }
    }

    private Vector3 GetClosestPlayerPosition(Vector3 pPosition)
    {
        // When no player is found, the previous cached position stays in use. Before the first
        // refresh, the cache returns Vector3.zero.
        if (Time.time - _lastClosestPlayerCheckTime > 1f)
        {
            _lastClosestPlayerCheckTime = Time.time;
            SpawnedPlayerInfo closestInfo = GameHandler.INSTANCE.GetClosestPlayerFrom(pPosition);
            if (closestInfo != null)
            {
                _closestCachedPlayerPosition = closestInfo.playerHead.transform.position;
            }
        }
        return _closestCachedPlayerPosition;
    }
}
