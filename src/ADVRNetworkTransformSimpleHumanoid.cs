/*
 * Keeps a humanoid's transform in step across clients. The state authority copies its position and
 * rotation into networked properties every updateEveryNTicks ticks, as chosen by syncMap. Other
 * clients pick up each change in render callbacks: the first value snaps the transform, and later
 * values start coroutines that ease toward the target once drift passes a distance or angle
 * threshold. Proxies drive AfterAllTicks from FixedUpdate once per new tick. SetDontUpdateTimer
 * blocks these corrections until AfterAllTicks counts the timer down, and a death event disables
 * the component.
 */
using System.Collections;
using Fusion;
using UnityEngine;
using Random = UnityEngine.Random;

public class ADVRNetworkTransformSimpleHumanoid : ADVRNetworkBehaviour, IAfterAllTicks
{
    /// <summary>
    /// Also sets the length of _velocitySamples in Spawned and the duration of both correction
    /// coroutines.
    /// </summary>
    [Range(1, 100)] public int updateEveryNTicks = 20;

    [Range(0f, 1f)] public float distanceToStartCorrecting = 0.25f;
    [Range(0f, 120f)] public float angleToStartCorrecting = 20f;

    [Networked, OnChangedRender(nameof(OnSyncedPositionChanged))] public Vector3 syncedPosition { get; set; }
    [Networked, OnChangedRender(nameof(OnSyncedRotationChanged))] public Quaternion syncedRotation { get; set; }
    public bool ignoreYVelocity = true;
    public SyncMap syncMap;
    private Rigidbody _rigidbody;

    private LivingBase _livingBase;
    private int _tickCounter;
    /// <summary>
    /// Ring buffer of rigidbody velocities, written in AfterAllTicks at index _tickCounter modulo
    /// its length.
    /// </summary>
    private Vector3[] _velocitySamples;

    private bool _hasSetInitialPosition;
    private bool _hasSetInitialRotation;
    /// <summary>
    /// Raw tick last handled on a proxy, so FixedUpdate runs AfterAllTicks at most once per network
    /// tick even when several fixed steps fall in one tick.
    /// </summary>
    private int _previousTick;

    public override void Spawned()
    {
        base.Spawned();

        _rigidbody = GetComponent<Rigidbody>();

        _livingBase = GetComponent<LivingBase>();
        if (_livingBase != null)
        {
            _livingBase.DeathEventNetwork += _livingBase_DeathEventNetwork;
        }

        // Sized once at spawn, so changing updateEveryNTicks later does not resize it.
        _velocitySamples = new Vector3[updateEveryNTicks];

        if (HasStateAuthority)
        {
            if (syncMap.syncPosition)
            {
                syncedPosition = transform.position;
            }

            if (syncMap.syncRotation)
            {
                syncedRotation = transform.rotation;
            }
        }
        else
        {
            // Proxies call the handlers once directly so the values already received are applied
            // as an initial snap.
            OnSyncedPositionChanged();
            OnSyncedRotationChanged();
        }
    }

    private void FixedUpdate()
    {
        if (!HasStateAuthority && _previousTick < Runner.Tick.Raw)
        {
            _previousTick = Runner.Tick.Raw;
            AfterAllTicks(false, 0);
        }
    }

    private void _livingBase_DeathEventNetwork(LivingBase l)
    {
        enabled = false;
    }

    private void OnSyncedPositionChanged()
    {
        if (HasStateAuthority) return;

        // The first value snaps, so the distance check below sees zero and starts no coroutine on
        // that call.
        if (!_hasSetInitialPosition)
        {
            _hasSetInitialPosition = true;
            transform.position = syncedPosition;
        }

        if (Vector3.Distance(transform.position, syncedPosition) > distanceToStartCorrecting)
            StartCoroutine(InterpolateToCorrectPosition());
    }

    /// <summary>
    /// A positive value stops every running coroutine on this behaviour and makes new
    /// interpolations exit at once, until AfterAllTicks has counted the timer below zero.
    /// </summary>
    public void SetDontUpdateTimer(float pValue)
    {
        _dontUpdateTimer = pValue;
        if (_dontUpdateTimer > 0)
        {
            StopAllCoroutines();
        }
    }

    private IEnumerator InterpolateToCorrectPosition()
    {
        if (_dontUpdateTimer > 0)
        {
            yield break;
        }

        var lTimer = 0f;
        // Example: 20 ticks at a tick rate of 60 gives 20/60 × 0.9 = 0.3 s, just under the 0.333 s
        // between authority writes.
        var lTimeUntilNextUpdate = ((float)updateEveryNTicks / Runner.TickRate) * 0.9f;
        var lOffset = syncedPosition - transform.position;

        var lHeightDifference = syncedPosition.y - transform.position.y;
        // If the target is more than 1 unit higher, gravity is switched off and a non-kinematic
        // body's velocity is cleared so it can be moved upward, then gravity comes back after the
        // loop.
        if (_rigidbody && lHeightDifference > 1)
        {
            _rigidbody.useGravity = false;
            if (!_rigidbody.isKinematic)
            {
                _rigidbody.linearVelocity = Vector3.zero;
            }
        }

        while (lTimer < lTimeUntilNextUpdate)
        {
            // Each frame adds offset × dt / duration, so after the full duration the summed steps
            // cover the offset captured at the start.
            transform.position += lOffset * GameHandler.DELTA_TIME / lTimeUntilNextUpdate;
            yield return null;
            lTimer += GameHandler.DELTA_TIME;
        }

        if (_rigidbody)
        {
            _rigidbody.useGravity = true;
        }
    }

    private float _dontUpdateTimer;

    private void OnSyncedRotationChanged()
    {
        if (HasStateAuthority) return;

        if (!_hasSetInitialRotation)
        {
            _hasSetInitialRotation = true;
            transform.rotation = syncedRotation;
            return;
        }

        if (Quaternion.Angle(transform.rotation, syncedRotation) > angleToStartCorrecting)
            StartCoroutine(InterpolateToCorrectRotation());
    }

    private IEnumerator InterpolateToCorrectRotation()
    {
        if (_dontUpdateTimer > 0)
        {
            yield break;
        }

        var lTimer = 0f;
        // Rotation catches up faster. Example: 20/60 × 0.33 ≈ 0.11 s.
        var lTimeUntilNextUpdate = ((float)updateEveryNTicks / Runner.TickRate) * 0.33f;
        var lStartingRotation = transform.rotation;

        while (lTimer < lTimeUntilNextUpdate)
        {
            var lLerpAmount = lTimer / lTimeUntilNextUpdate;
            // Reads syncedRotation every frame, so a newer value received mid-slerp becomes the
            // new target.
            transform.rotation = Quaternion.Slerp(lStartingRotation, syncedRotation, lLerpAmount);
            yield return null;
            lTimer += GameHandler.DELTA_TIME;
        }
    }

    /// <summary>
    /// Snaps both position and rotation to the networked values whatever the authority or syncMap
    /// settings.
    /// </summary>
    public void ForcePositionUpdate()
    {
        transform.position = syncedPosition;
        transform.rotation = syncedRotation;
    }

    public void AfterAllTicks(bool resimulation, int tickCount)
    {
        // Runs once per processed tick, so the timer drops by one tick's delta time each time.
        _dontUpdateTimer -= Runner.DeltaTime;
        _tickCounter++;
        if (_rigidbody != null)
        {
            _velocitySamples[_tickCounter % _velocitySamples.Length] = _rigidbody.linearVelocity;
        }

        // Example: with 20, the authority writes when the counter reaches 20, 40, 60 and so on.
        if (HasStateAuthority && _tickCounter % updateEveryNTicks == 0)
        {
            if (syncMap.syncPosition)
            {
                syncedPosition = transform.position;
            }

            if (syncMap.syncRotation)
            {
                syncedRotation = transform.rotation;
            }
        }
    }

    [System.Serializable]
    public class SyncMap
    {
        public bool syncPosition = true;
        public bool syncRotation = true;
    }
}
