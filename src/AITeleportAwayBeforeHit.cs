/*
 * Moves an enemy away when a rigidbody tagged PlayerWeapon enters its trigger, at most once per
 * timeBetweenTeleportAway seconds on the peer that detects the hit. That peer sends one of two
 * RPCs to all peers. Each peer then spawns particles, plays a sound, searches for a landing point
 * with line and ground casts, and moves the parent transform there. Non-authority peers first set
 * a 0.4 second interrupt timer on the network transform, and death clears isEnabled.
 */
using UnityEngine;
using Fusion;
using System.Linq;

public class AITeleportAwayBeforeHit : ADVRNetworkBehaviourSimple
{
    public float timeBetweenTeleportAway = 5f;
    public float teleportRadius = 6f;
    [Networked]
    public NetworkBool isEnabled { get; set; } = true;

    public GameObject teleportParticles;

    public enum TeleportStyle
    {
        AWAY_FROM_PLAYER,
        RANDOM_CIRCLE
    }
    private ADVRNetworkTransformSpecial _networkTransformSpecial;
    private float _lastTeleportTime;
    private EnemyBase _enemyBase;

    public TeleportStyle teleportStyle;

    public override void Spawned()
    {
        base.Spawned();

        _networkTransformSpecial = GetComponentInParent<ADVRNetworkTransformSpecial>();
        _enemyBase = GetComponentInParent<EnemyBase>();
        if (_enemyBase)
        {
            _enemyBase.DeathEventNetwork += _enemyBase_DeathEventNetwork;
        }
    }

    private void _enemyBase_DeathEventNetwork(LivingBase l)
    {
        enabled = false;
        // Unity still sends trigger messages to disabled components, so this networked flag,
        // checked first in OnTriggerEnter, is what stops further teleports.
        isEnabled = false;
    }

    private void OnTriggerEnter(Collider other)
    {
        if (!isEnabled) return;
        if (other.attachedRigidbody == null)
        {
            return;
        }
        if (other.attachedRigidbody.CompareTag("PlayerWeapon"))
        {
            if (Time.time - _lastTeleportTime > timeBetweenTeleportAway)
            {
                _lastTeleportTime = Time.time;

                if (teleportStyle == TeleportStyle.RANDOM_CIRCLE)
                {
                    // The start angle, 0 to 359 degrees, is drawn once here and sent so every peer
                    // begins its search from the same direction.
                    Rpc_DoTeleportCircle(UnityEngine.Random.Range(0, 360));
                }
                else
                {
                    Rpc_DoTeleportAroundAwayFromPlayer();
                }
            }
        }
    }

    [Rpc(RpcSources.All, RpcTargets.All)]
    private void Rpc_DoTeleportCircle(int pAngle)
    {
        if (!Object.HasStateAuthority && _networkTransformSpecial != null)
        {
            _networkTransformSpecial.SetInterruptAdjustmentTimer(0.4f);
        }

        //Find a position over a cliff!
        Vector3 position = transform.position + (Vector3.up * 0.25f);

        var p = GI.QueueInstantiate(teleportParticles, transform.position, Quaternion.identity);
        Destroy(p, 1f);

        AudioManager.INSTANCE.PlaySoundLocal("enemy_ld_slime_crystal_teleport", transform.position, 1.7f);

        // Up to ten candidates, turning 33 degrees after each failure, so a start of 0 tries 0,
        // 33, 66 and on to 297. If all fail, the enemy stays put, although the effects have
        // already played.
        for (int loops = 10; loops > 0; loops--) //Try at most 10 times
        {
            // With teleportRadius 6 the distance falls between 2 and 6.
            var newDistance = UnityEngine.Random.Range((teleportRadius / 3f), teleportRadius);
            var newPositionDir = new Vector3(Mathf.Cos(pAngle * Mathf.Deg2Rad), 0, Mathf.Sin(pAngle * Mathf.Deg2Rad)) * newDistance;
            Vector3 newPosition = transform.position + newPositionDir;


            // The sight line runs half a unit past the candidate, so there must be clear space
            // just beyond it.
            Vector3 raycheckoffset = newPositionDir.normalized * 0.5f;
            if (!Physics.Linecast(position, newPosition + raycheckoffset, LayerMask.GetMask("Static"), QueryTriggerInteraction.Ignore))
            {
                if (Physics.Raycast(newPosition + (Vector3.up * 0.15f), Vector3.down, out RaycastHit hit, 3f, LayerMask.GetMask("Ground", "Static"), QueryTriggerInteraction.Ignore))
                {
                    var closestDistance = GI.GetClosestPlayerDistanceFrom(hit.point);
                    // A spot within 1.5 units of the closest player is rejected and the next angle
                    // is tried.
                    if (closestDistance < 1.5f)
                    {
                        pAngle += 33;
                        continue;
                    }

                    // The parent is moved to the ground hit point, and the return ends the search
                    // at the first valid spot.
                    transform.parent.position = hit.point;
                    return; //We tried and succeeded, so don't do any more
                }
            }
            //Try another direction
            pAngle += 33;
        }
    }

    [Rpc(RpcSources.All, RpcTargets.All)]
    private void Rpc_DoTeleportAroundAwayFromPlayer()
    {
        if (!Object.HasStateAuthority)
        {
            _networkTransformSpecial.SetInterruptAdjustmentTimer(0.4f);
        }

        //Find a position over a cliff!
        Vector3 possible = transform.position + (Vector3.up * 0.25f);

        var p = GI.QueueInstantiate(teleportParticles, transform.position, Quaternion.identity);
        Destroy(p, 1f);

        AudioManager.INSTANCE.PlaySoundLocal("enemy_ld_slime_crystal_teleport", transform.position);

        Vector3 closestPlayerDir = transform.position - GameHandler.INSTANCE.GetClosestPlayerFrom(transform.position).playerController.transform.position;
        // Flattened to the horizontal so the search runs along the ground, straight away from the
        // closest player.
        closestPlayerDir.y = 0;
        closestPlayerDir = closestPlayerDir.normalized;

        // Tries distances 6, 5, 4, 3 and 2, farthest first, and takes the first one with a path
        // clear of Static geometry and ground within 2 units below. This search uses fixed
        // distances instead of teleportRadius and lands at the raised start height, not on the
        // ground point.
        for (int i = 6; i > 1; i--)
        {
            if (!Physics.Linecast(possible, possible + closestPlayerDir * i, LayerMask.GetMask("Static"), QueryTriggerInteraction.Ignore))
            {
                if (Physics.Raycast(possible + (closestPlayerDir * i), Vector3.down, 2f, LayerMask.GetMask("Ground", "Static"), QueryTriggerInteraction.Ignore))
                {
                    transform.parent.position = possible + (closestPlayerDir * i);
                    break;
                }
            }
        }
    }
}
