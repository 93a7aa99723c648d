using System;
using UnityEngine;

/// <summary>
/// The crossbow's single bolt. Shot from the crossbow it flies until it hits something (or flies
/// too long) and explodes there; after a delay it flies back, and the crossbow catches it when it
/// comes close. Its owner drives it; proxies only show it.
/// </summary>
public class WeaponCrossbowBolt : ADVRNetworkBehaviourSimple
{
    [Header("Flight")]
    public bool hasGravity;
    public float maxFlightTime = 3f;
    public float returnSpeed = 12f;
    [Tooltip("Seconds from the explosion until the bolt flies back, when it hit an enemy / when it missed")]
    public float delayUntilReturnToPlayer = 0.4f;
    public float delayUntilReturnToPlayerMiss = 1.2f;

    [Header("Visuals")]
    public MeshRenderer model;
    public Material boltMaterial;
    public ParticleSystem trail;
    public ParticleSystem collectParticles;
    public AudioSource flightAudioSource;

    [NonSerialized] public bool exploded;
    /// <summary>
    /// Seconds since the explosion.
    /// </summary>
    [NonSerialized] public float afterShootTimer;
    [NonSerialized] public float delayUntilBoltReturnTimer;

    private static readonly int _baseColor = Shader.PropertyToID("_BaseColor");
    private static readonly int _emissionColor = Shader.PropertyToID("_EmissionColor");

    private Rigidbody _rb;
    private CrossbowBase _crossbow;
    private bool _flying;
    private float _flightTime;
    private Material _trailMaterial;

    public override void Spawned()
    {
        base.Spawned();
        _rb = GetComponent<Rigidbody>();
        if (model)
            boltMaterial = model.material;
        if (trail)
        {
            var trailRenderer = trail.GetComponent<ParticleSystemRenderer>();
            _trailMaterial = trailRenderer.trailMaterial = Instantiate(trailRenderer.trailMaterial);
        }

        SetActive(false);
    }

    public void OnShoot(CrossbowBase crossbow)
    {
        _crossbow = crossbow;
        Refresh();
        _flying = true;
        delayUntilBoltReturnTimer = delayUntilReturnToPlayerMiss;
        _rb.isKinematic = false;
        _rb.useGravity = hasGravity;
        _rb.linearVelocity = transform.up * crossbow.shootSpeed;
        if (flightAudioSource)
            flightAudioSource.Play();
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (!HasStateAuthority || !_flying || collision.gameObject.IsPlayerOrMPPlayerTag() ||
            collision.transform.CompareTag("PlayerWeapon"))
            return;
        Explode();
    }

    private void Explode()
    {
        _flying = false;
        exploded = true;
        afterShootTimer = 0;
        _rb.linearVelocity = Vector3.zero;
        _rb.isKinematic = true;
        // The explosion hurts what is around and sets the return delay by whether it hit.
        GI.SpawnObjectNetwork(Objects.EFFECT_EXPLOSION_CROSSBOWBOLT, transform.position);
        if (collectParticles)
            collectParticles.Play();
    }

    private void Update()
    {
        if (!HasStateAuthority || _crossbow == null)
            return;

        if (_flying)
        {
            _flightTime += Time.deltaTime;
            if (_flightTime > maxFlightTime)
                Explode();
            return;
        }

        if (!exploded)
            return;
        afterShootTimer += Time.deltaTime;
        delayUntilBoltReturnTimer -= Time.deltaTime;
        var target = _crossbow.IsEquipped
            ? _crossbow.arrowDecoy.transform.position
            : GI.playerLiving.GetCenterInWorld();
        // Close to the crossbow it pulls the bolt in itself.
        if (delayUntilBoltReturnTimer <= 0 && Vector3.Distance(transform.position, target) >= _crossbow.pullbackDistance)
            MoveTowardsHand(target, returnSpeed);
    }

    /// <summary>
    /// Moves the bolt one frame's way towards the target at the given speed, tip first.
    /// </summary>
    public void MoveTowardsHand(Vector3 target, float speed)
    {
        _rb.isKinematic = true;
        _rb.useGravity = false;
        var direction = target - transform.position;
        if (direction.sqrMagnitude > 0.0001f)
            transform.up = -direction.normalized;
        transform.position = Vector3.MoveTowards(transform.position, target, speed * Time.deltaTime);
    }

    /// <summary>
    /// Readies the bolt for the next shot.
    /// </summary>
    public void Refresh()
    {
        _flying = false;
        _flightTime = 0;
        exploded = false;
        afterShootTimer = 0;
        delayUntilBoltReturnTimer = 0;
        if (collectParticles)
            collectParticles.Stop();
        if (_rb && !_rb.isKinematic)
            _rb.linearVelocity = Vector3.zero;
    }

    /// <summary>
    /// Shows or hides the bolt; a hidden bolt rests in the crossbow and collides with nothing.
    /// </summary>
    public void SetActive(bool active)
    {
        if (model)
            model.enabled = active;
        foreach (var collider in GetComponentsInChildren<Collider>())
            collider.enabled = active;
        if (trail)
        {
            if (active)
                trail.Play();
            else
                trail.Stop();
        }

        if (!active && _rb)
        {
            _rb.isKinematic = true;
            if (flightAudioSource)
                flightAudioSource.Stop();
        }
    }

    public void ClearRetrieveTimeout()
    {
        delayUntilBoltReturnTimer = 0;
    }

    public void SetModelEmission(Color c)
    {
        if (!boltMaterial)
            return;
        boltMaterial.SetColor(_emissionColor, c);
        boltMaterial.EnableKeyword("_EMISSION");
    }

    public void SetTrailEmission(Color c, float intensity, float weight = 0.8f)
    {
        if (!_trailMaterial)
            return;
        var color = Color.Lerp(_trailMaterial.GetColor(_emissionColor), c * intensity, weight);
        _trailMaterial.SetColor(_emissionColor, color);
        _trailMaterial.EnableKeyword("_EMISSION");
    }

    public void SetTrailColor(Color c, float weight = 0.8f)
    {
        if (!_trailMaterial)
            return;
        _trailMaterial.SetColor(_baseColor, Color.Lerp(_trailMaterial.GetColor(_baseColor), c, weight));
    }
}
