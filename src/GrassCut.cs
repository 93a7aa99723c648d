/*
 * Makes grass react to player weapons passing through its trigger. UpdateGrassCollision runs on
 * every trigger frame: it ignores hits above the current cut height, turns the weapon's speed into
 * a normalized force and bends the grass through _hitOffset, with haptics and a throttled rustle
 * sound. OnTriggerEnter also cuts the grass when that force reaches 1, lowering _cutoff and
 * passing the cut height and direction to the shader. ShakeGrass puts the instance on
 * GameHandler's grassCutUpdateList, and UpdateHitReactionSpeed springs the bend back and takes the
 * instance off that list once the player is more than 5 m away.
 */
using UnityEngine;

public partial class GrassCut : MonoBehaviour
{
    public float minVelocityToCut = 4f;
    public float hitStiffness = 2f;
    public float hitDisplacement = 0.15f;
    public float snapBackToPositionFactor = 4f; //Reset back to idle
    public float idleSpeed = 5f;

    public bool forceRotationToIdentity = true;
    
    public PhysicsMaterial materialToImpact;

    [Header("Sound Settings")] [Sound] public string rustlingSound;

    private Material _thisMat;
    private float _cutoff;

    /// <summary>
    /// Shader property IDs are looked up once and shared by all instances.
    /// </summary>
    private static readonly int _factor = Shader.PropertyToID("InvertFactor");
    private static readonly int _offset = Shader.PropertyToID("HitOffset");

    private static readonly int _randomMoveOffset = Shader.PropertyToID("_RandomMoveOffset");

    private static readonly int _cutoff1 = Shader.PropertyToID("Cutoff");
    private static readonly int _rotation = Shader.PropertyToID("Rotation");
    private static readonly int _hitOffsetXyzw = Shader.PropertyToID("HitOffsetXYZW");
    private static readonly int _hitOffsetY = Shader.PropertyToID("HitOffsetY");

    public float GetCutoff()
    {
        return _cutoff;
    }

    private float _lastRustlingTime;
    private bool _addedToList;
    private float _normalizedVelMagnitude;
    private float _invertFactor;
    private Vector3 _closestPoint;
    private Vector3 _vel;
    private Vector3 _hitOffset;

    /// <summary>
    /// Gives every child renderer the same material instance, so one set of shader values drives
    /// the whole clump. The cut height is the collider height times the local Y scale, made
    /// negative when cutting is inverted, e.g. a capsule of height 2 at scale 0.5 gives 1, or −1 if
    /// inverted.
    /// </summary>
    private void Start()
    {
        if (forceRotationToIdentity)
        {
            transform.rotation = _invertFactor < 0 ? Quaternion.Euler(0, 180, 0) : Quaternion.identity;
        }

        _thisMat = GetComponentInChildren<MeshRenderer>().material;
        _invertFactor = cuttingInverted ? -1 : 1;
        foreach (var meshRenderer in GetComponentsInChildren<MeshRenderer>())
        {
            meshRenderer.material = _thisMat;
        }
        var col = GetComponent<Collider>();
        switch (col)
        {
            case CapsuleCollider capsuleCollider:
                _cutoff = capsuleCollider.height * _invertFactor * transform.localScale.y;
                break;
            case BoxCollider boxCollider:
                _cutoff = boxCollider.size.y * _invertFactor * transform.localScale.y;
                break;
            default:
                ADVRLogger.LogError($"{name} has no valid collider attached to be cut");
                break;
        }

        _thisMat.SetFloat(_factor, _invertFactor);
        _thisMat.SetVector(_offset, Vector3.zero);

        if (isRibbon)
        {
            _thisMat.SetFloat(_randomMoveOffset, Random.Range(0, 100));
        }
    }

    public bool cuttingInverted, isRibbon;

    private void OnTriggerStay(Collider other)
    {
        UpdateGrassCollision(other);
    }

    /// <summary>
    /// Returns false when the collider is not a player weapon or touches the grass on the far side
    /// of the current cut height. Otherwise it returns true and leaves _closestPoint, _vel and
    /// _normalizedVelMagnitude set for OnTriggerEnter.
    /// </summary>
    private bool UpdateGrassCollision(Collider other)
    {
        if (!other.tag.Contains("PlayerWeapon"))
        {
            return false;
        }

        // 0 means no hand was found, 1 the left hand and 2 the right, taken from the name of the
        // body the weapon's joint is attached to.
        int handIndex = 0;
        var joint = other.attachedRigidbody.GetComponent<Joint>();
        if (joint != null && joint.connectedBody != null)
        {
            handIndex = joint.connectedBody.gameObject.name switch
            {
                "LeftHandWeaponAttach" => 1,
                "RightHandWeaponAttach" => 2,
                _ => handIndex
            };
        }

        _closestPoint = other.gameObject.GetComponent<Collider>().ClosestPointOnBounds(transform.position);

        Vector3 localPoint = transform.InverseTransformPoint(_closestPoint);
        localPoint.y *= transform.localScale.y;
        if (localPoint.y > _cutoff && _invertFactor > 0)
        {
            return false;
        }

        if (localPoint.y < _cutoff && _invertFactor < 0)
        {
            return false;
        }

        _vel = other.GetComponent<VelocityEstimator>().GetVelocityEstimate();
        // Speed relative to the cutting threshold, e.g. 6 m/s with minVelocityToCut 4 gives 1.5,
        // enough to cut.
        _normalizedVelMagnitude = _vel.magnitude / minVelocityToCut;

        Vector3 offsetMinMax = new Vector3(hitDisplacement, hitDisplacement, hitDisplacement);

        // The target bend is clamped on each axis to ±hitDisplacement, and hitStiffness ×
        // deltaTime sets how fast the bend moves toward it.
        _hitOffset = Vector3.Lerp(
            _hitOffset,
            Vector3.Max(Vector3.Min(_vel.normalized * hitDisplacement * _normalizedVelMagnitude, offsetMinMax),
                -offsetMinMax),
            hitStiffness * Time.deltaTime
        );

        if (handIndex > 0 && other.CompareTag("PlayerWeapon"))
        {
            // Between 0.1 and 1 the pulse strength scales with speed; above 1 it is fixed. A value
            // of exactly 1 gives no pulse.
            switch (_normalizedVelMagnitude)
            {
                case < 1 and > 0.1f:
                    GameHandler.INSTANCE.DoHapticPulse(
                        handIndex == 1 ? PlayerHand.HandType.Left : PlayerHand.HandType.Right,
                        0.08f * _normalizedVelMagnitude, 0.07f, 0.01f);
                    break;
                case > 1:
                    GameHandler.INSTANCE.DoHapticPulse(
                        handIndex == 1 ? PlayerHand.HandType.Left : PlayerHand.HandType.Right,
                        0.175f, 0.1f, 0.01f);
                    break;
            }
        }

        switch (_normalizedVelMagnitude)
        {
            // Fast hits of 1 or more do not rustle here, because OnTriggerEnter cuts them instead.
            // Rustles play at most once every 0.5 s, with a volume of at least 0.35.
            case < 1 and > 0.25f:
            {
                if (Time.time - _lastRustlingTime > 0.5f)
                {
                    _lastRustlingTime = Time.time;
                    AudioManager.INSTANCE.PlaySoundLocal(rustlingSound, transform.position,
                        1 * Mathf.Max(_normalizedVelMagnitude, 0.35f));
                }

                ShakeGrass(_normalizedVelMagnitude, _vel);
                break;
            }
        }

        return true;
    }

    private void OnTriggerEnter(Collider other)
    {
        if (!UpdateGrassCollision(other))
        {
            return;
        }

        // Cutting needs at least the full threshold speed.
        if (_normalizedVelMagnitude < 1) return;

        Vector3 localPoint = transform.InverseTransformPoint(_closestPoint);
        localPoint.y *= transform.localScale.y;
        // Half the distance from the old cut height to the new one sets where the impact effect
        // appears and how many particles it has, e.g. from 1 to 0.4 gives 0.3, 15 + 5 = 20
        // particles.
        var difference = (_cutoff - localPoint.y) * 0.5f;
        GameHandler.INSTANCE.impactHandler.CreateImpactAt(materialToImpact,
            _closestPoint + Vector3.up * (difference), Mathf.RoundToInt(Mathf.Abs(difference * 50f)) + 5,
            true, 1f, ImpactHandler.IMPACT_TYPE.StaticImpact);
        _thisMat.SetFloat(_cutoff1, Mathf.Abs(localPoint.y));
        // Lowering the cut height makes later hits above it fail the check in
        // UpdateGrassCollision.
        _cutoff = localPoint.y;
        // The horizontal part of the swing direction is normalized on its own, and then the
        // vertical part of the normalized velocity is put back.
        Vector3 rotation = _vel.normalized;
        rotation.y = 0;
        rotation = rotation.normalized;
        rotation.y = _vel.normalized.y;
        if (cuttingInverted)
        {
            rotation.x = -rotation.x;
            rotation.z = -rotation.z;
        }

        _thisMat.SetVector(_rotation, rotation);
        ShakeGrass(1f, _vel);
    }

    /// <summary>
    /// The force and velocity arguments are not read; this only registers the instance for
    /// UpdateHitReactionSpeed, once, until it is removed again.
    /// </summary>
    public void ShakeGrass(float normalizedForce, Vector3 _velocity)
    {
        if (_addedToList == false)
        {
            _addedToList = true;
            GameHandler.INSTANCE.grassCutUpdateList.Add(this);
        }
    }

    private void OnDisable()
    {
        GameHandler.INSTANCE.grassCutUpdateList.Remove(this);
    }

    /// <summary>
    /// Meant to be called each frame by whatever iterates grassCutUpdateList. The bend decays
    /// toward zero, and X and Z are flipped for inverted grass before being sent to the shader.
    /// </summary>
    public void UpdateHitReactionSpeed()
    {
        if (_hitOffset.magnitude > 0.0002f)
        {
            _hitOffset = Vector3.Lerp(_hitOffset, Vector3.zero,
                Time.deltaTime * snapBackToPositionFactor);
            float newX = _hitOffset.x * _invertFactor;
            float newZ = _hitOffset.z * _invertFactor;

            var v = new Vector4(newX, _hitOffset.y, newZ, 0f);
            _thisMat.SetVector(_hitOffsetXyzw, v);
            _thisMat.SetFloat(_hitOffsetY, _hitOffset.y);
        }

        // When the player is out of range, the instance leaves the list and clears _addedToList so
        // the next shake can add it again.
        if (GameHandler.INSTANCE.playerLiving &&
            Vector3.Distance(GameHandler.INSTANCE.playerLiving.transform.position, transform.position) > 5f)
        {
            _addedToList = false;
            GameHandler.INSTANCE.grassCutUpdateList.Remove(this);
        }
    }
}
