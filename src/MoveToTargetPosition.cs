/*
 * Moves its object from where it stood at Start to a target over lifetimeSeconds, by straight Lerp
 * or an upward-bowed Slerp. It follows TargetTransform when one is set and TargetPosition
 * otherwise. Progress is elapsed game time divided by lifetimeSeconds. When it reaches 1 the
 * component fires OnTargetReached, stops the particle systems collected in Awake, and can destroy
 * itself after an extra delay.
 */
using System;
using UnityEngine;

public partial class MoveToTargetPosition : MonoBehaviour
{
    public enum MoveMode
    {
        Invalid,
        Lerp,
        Slerp
    }


    [Header("Settings")]
    public float lifetimeSeconds;

    public          float    additionaLifeTimeBeforeDestroying;
    public MoveMode movementMode;
    public          bool     destroyOnTargetReached;
    public          bool     stopParticleSpawns;
    public          bool     adjustSlerpCenterBasedOnDistance;
    public Vector3           TargetPosition { get; set; }
    public Transform         TargetTransform { get; set; }

    private float                _lifetime;
    private bool                 _hasReachedTarget;
    private Vector3              _initialPosition;
    private ParticleSystem[] _particleSystems;
    public  event Action         OnTargetReached;

    private void Awake()
    {
        this._particleSystems = this.GetComponents<ParticleSystem>();
    }

    private void Start()
    {
        // Invalid is the enum's default value, so a component left unset is removed before it ever
        // moves.
        if (this.movementMode == MoveMode.Invalid)
        {
            ADVRLogger.LogError("Can't use movement mode 'Invalid', please specify a valid movement mode! Destroying game object.");
            Destroy(this.gameObject);
            return;
        }

        this._initialPosition = this.transform.position;
    }

    private void Update()
    {
        this._lifetime += GameHandler.DELTA_TIME;
        if (this._hasReachedTarget)
        {
            // _lifetime keeps counting after arrival, so destruction comes
            // additionaLifeTimeBeforeDestroying seconds after the travel time ends.
            if (this.destroyOnTargetReached && this._lifetime > this.lifetimeSeconds + this.additionaLifeTimeBeforeDestroying)
            {
                Destroy(this.gameObject);
            }

            return;
        }

        var targetPosition = this.GetTargetPosition();
        if (targetPosition == Vector3.positiveInfinity) return;

        var t = this._lifetime / this.lifetimeSeconds;
        switch (this.movementMode)
        {
            case MoveMode.Lerp:
                this.transform.position = Vector3.Lerp(this._initialPosition, targetPosition, t);
                break;
            case MoveMode.Slerp:
                // Slerp turns both ends about a center placed below their midpoint, which bows the
                // path upward. With start (0,0,0), target (4,0,0) and distance adjustment on, the
                // offset is 4.1 up and the center is (2,-4.1,0).
                var centerOffset = Vector3.up * 0.1f;
                if (this.adjustSlerpCenterBasedOnDistance)
                {
                    var distance = Vector3.Distance(this._initialPosition, targetPosition);
                    centerOffset += Vector3.up * distance;
                }

                var center = (this._initialPosition + targetPosition) * 0.5F - centerOffset;
                this.transform.position = Vector3.Slerp(this._initialPosition - center, targetPosition - center, t) + center;
                break;
            default:
                throw new ArgumentOutOfRangeException($"Movement mode {this.movementMode} has not been implemented");
        }

        if (t >= 1f)
        {
            this._hasReachedTarget = true;
            this.OnTargetReached?.Invoke();
            // Handlers are dropped after their single call.
            this.OnTargetReached = null;
            if (this._particleSystems != null)
                foreach (var particleSystem in this._particleSystems)
                    particleSystem.Stop();
        }
    }

    private Vector3 GetTargetPosition()
    {
        // A set TargetTransform takes precedence, so a moving target is followed each frame.
        return this.TargetTransform != null ? this.TargetTransform.position : this.TargetPosition;
    }
}
