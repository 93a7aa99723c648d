/*
 * This is a base for networked pickups that drift into a nearby living player and then trigger a
 * subclass's OnSuckIn. The trigger starts a per-object coroutine that pushes the rigidbody toward
 * the player. When the coroutine ends, it asks the state authority to despawn the object.
 * Despawned then calls OnSuckIn only where the collect was finalized.
 */
using System.Collections;
using Fusion;
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
public abstract class GetSuckedInByPlayer : ADVRNetworkBehaviour
{
    private RotateWhenIdle _rotateWhenIdle;
    private Rigidbody _rigidb;
    private bool _coroutineRunning;

    /// <summary>
    /// The first flag is set on the state authority by the RPC. The second blocks pickup for 0.25
    /// seconds after spawn.
    /// </summary>
    private bool _collectFinalized, _isSpawned;

    private int _debugInternalState;

    [Networked(OnChanged = nameof(OnSpawnedPositionChanged))]
    private Vector3 _spawnedPosition { get; set; }

    public abstract void OnSuckIn();


    public override void Spawned()
    {
        base.Spawned();

        _rigidb = GetComponent<Rigidbody>();

        if (HasStateAuthority)
        {
            _spawnedPosition = transform.position;
        }
        else
        {
            // Non-authority peers snap to the authority's spawn position here and again on each
            // later change.
            OnSpawnedPositionChanged();
        }

        RunInSeconds(0.25f, () =>
        {
            _isSpawned = true;
        });
    }

    private void OnSpawnedPositionChanged()
    {
        if (!HasStateAuthority)
        {
            transform.position = _spawnedPosition;
        }
    }

    [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
    private void RpcFinalizeCollect()
    {
        // This will be called when object has arrived at player
        if (!_collectFinalized)
        {
            _collectFinalized = true;

            Runner.Despawn(networkObject);
        }
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        base.Despawned(runner, hasState);

        // Only the peer that set the finalize flag credits the pickup.
        if (_collectFinalized) OnSuckIn();
    }

    private void OnTriggerStay(Collider other)
    {
        if (_coroutineRunning) return;
        if (!_isSpawned) return;
        if (networkObject == null || !networkObject.IsValid) return;

        if (!Util.IsPlayerOrMPPlayerTag(other.gameObject)) return;

        if (!other.TryGetComponent(out PlayerLiving living)) return;
        if (living.isDead) return;
        
        // The flag is never cleared in this class, so each object starts at most one attraction.
        _coroutineRunning = true;
        StartCoroutine(MoveTowardsPlayer(living.networkObject.InputAuthority));
    }

    public IEnumerator MoveTowardsPlayer(PlayerRef pPlayerId)
    {
        yield return null;

        _rigidb.useGravity = false;

        PlayerLiving living = GI.GetPlayerById(pPlayerId).playerLiving;
        if (living != null)
        {
            Vector3 center = living.GetCenterInWorld();
            float speed = 1.5f;

            float distance = Vector3.Distance(transform.position, center);

            // The push is an impulse of the offset times the speed, every 0.25 seconds. Speed
            // climbs from 1.5 by 0.25 per step to 10.
            while (distance > 0.5f && distance < 9 && living.IsValid() && IsValid())
            {
                if (speed < 10)
                {
                    speed += 0.25f;
                }

                center = living.GetCenterInWorld();
                _rigidb.AddForce((center - transform.position) * speed, ForceMode.Impulse);
                yield return new WaitForSeconds(0.25f);

                distance = Vector3.Distance(transform.position, center);
            }

            // The collect is finalized whether the object arrived within 0.5 or drifted beyond 9.
            if (networkObject.IsValid) RpcFinalizeCollect();
        }
    }
}
