/*
 * Drives an enemy that, once it has seen a target, repeatedly spawns a ring of projectiles around
 * itself, grows them from tiny to full size while they are frozen in place, then launches them
 * outward. Update adds to a timer and starts ShootRoutine only while no routine is running. The
 * routine fills the shared _projectiles list, clears it after launching, and resets _isShooting at
 * its very end. Spawned has to run first, because it creates the list and caches the collider and
 * components the routine uses. On death, any projectiles still in the list are killed.
 */
using System.Collections;
using System.Collections.Generic;
using Fusion;
using UnityEngine;

public class AIRandDirectionBud : AI
{
    [Header("Configuration")] 
    public int amountToShoot;
    public float shootInterval;
    public float unitCircleRadius = 1f;
    public Vector3 shootOffset;
    public float timeBetweenSpawnAndShoot = 1.5f;
    public float timeToGrow = 0.5f;
    public GameObject shootProjectile;
    public float shootSpeed = 4f;
    public float delayBetweenSingleProjectileShoot;
    public bool doAnimation;
    public ParticleSystem shootParticles;
    public ParticleSystem chargeParticles;
    
    [Header("Audio")] public ADSoundEffect growSound;
    public ADSoundEffect shootSound;

    /// <summary>
    /// Adds GameHandler.DELTA_TIME only while networkedHasSeenTarget is true, so losing the target
    /// pauses the count instead of resetting it.
    /// </summary>
    private float _shootTimer;
    private Collider _thisColl;
    private RotateWhenIdle _rotWhenIdle;

    private LivingBase _living;
    
    private List<GameObject> _projectiles;
    private bool _isShooting;

    public override void Update()
    {
        base.Update();
        
        if (networkedHasSeenTarget)
        {
            // The timer keeps running while a volley is in progress, so the next volley can start
            // as soon as _isShooting clears if shootInterval has already passed.
            _shootTimer = _shootTimer + GameHandler.DELTA_TIME;
            if (_shootTimer >= shootInterval && !_isShooting)
            {
                _shootTimer = 0;
                // A new routine starts only once the previous one has finished, since both would
                // use the same _projectiles list.
                _isShooting = true;
                StartCoroutine(ShootRoutine());
            }
        }
    }

    IEnumerator ShootRoutine()
    {
        float scale = 0.01f;
        for (int i = 0; i < amountToShoot; i++)
        {
            // The offsets are spread evenly on a circle in the XZ plane. With amountToShoot 4 the
            // angles are 0, 90, 180 and 270 degrees, which give (0,0,1), (1,0,0), (0,0,-1) and
            // (-1,0,0) times unitCircleRadius.
            Vector3 posAround = new Vector3(Mathf.Sin(2f * Mathf.PI / amountToShoot * i), 0,
                Mathf.Cos(2f * Mathf.PI / amountToShoot * i)) * unitCircleRadius;
            // Each projectile faces outward along its own offset, and that forward direction later
            // becomes its launch direction.
            GameObject instP = GameHandler.INSTANCE.QueueInstantiate(shootProjectile,
                posAround + transform.position + shootOffset,
                Quaternion.LookRotation(posAround, transform.up));
            Physics.IgnoreCollision(_thisColl, instP.GetComponent<Collider>());
            // Freezing the position holds the ring in place while it grows. The constraints are
            // cleared again at launch.
            instP.GetComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezePosition;
            instP.transform.localScale = Vector3.one * scale;
            _projectiles.Add(instP);
        }

        // Every ordered pair is visited, so n projectiles make n*(n-1) IgnoreCollision calls, and
        // each pair is set twice.
        foreach (GameObject p1 in _projectiles)
        {
            Collider p1Coll = p1.GetComponent<Collider>();
            foreach (GameObject p2 in _projectiles)
            {
                if (p1 != p2)
                {
                    // ignore other projectiles
                    Physics.IgnoreCollision(p1Coll, p2.GetComponent<Collider>());
                }
            }
        }

        // If a RotateWhenIdle is present, it stays off from the start of growth until just before
        // the projectiles are released.
        if (_rotWhenIdle)
            _rotWhenIdle.enabled = false;
        
        growSound.PlaySoundAt(transform.position);

        while (scale < 1f)
        {
            // Each frame adds DELTA_TIME/timeToGrow. For example, timeToGrow 0.5 with a DELTA_TIME
            // of 0.02 adds 0.04 per frame, so scale goes from 0.01 to 1 in about 25 frames.
            scale += GameHandler.DELTA_TIME / timeToGrow;
            foreach (GameObject p in _projectiles)
            {
                p.transform.localScale = Vector3.one * scale;
            }

            if (doAnimation)
                transform.localScale = Vector3.one * (1f - scale * 0.5f);

            yield return null;
        }

        scale = 1f;
        
        chargeParticles.Stop();

        yield return new WaitForSeconds(timeBetweenSpawnAndShoot);

        if (_rotWhenIdle)
            _rotWhenIdle.enabled = true;
        
        shootParticles.Play();

        // With no per-projectile delay, one sound covers the whole volley. Otherwise a sound plays
        // for each projectile, followed by the delay.
        if (delayBetweenSingleProjectileShoot <= 0f)
            shootSound.PlaySoundAt(transform.position);

        foreach (GameObject p in _projectiles)
        {
            Rigidbody pRig = p.GetComponent<Rigidbody>();
            pRig.constraints = RigidbodyConstraints.None;
            pRig.linearVelocity = p.transform.forward * shootSpeed;

            if (delayBetweenSingleProjectileShoot > 0f)
            {
                shootSound.PlaySoundAt(transform.position);
                yield return new WaitForSeconds(delayBetweenSingleProjectileShoot);
            }
        }
        
        // Once cleared, these projectiles are no longer killed by this enemy's death handler.
        _projectiles.Clear();

        yield return new WaitForSeconds(0.25f);
        
        chargeParticles.Play();
        // Clearing the flag is what lets Update start the next volley.
        _isShooting = false;
    }

    public override void Spawned()
    {
        base.Spawned();
        // Starting at 80% of the interval means the first volley comes after only 20% of
        // shootInterval. For example, an interval of 5 gives a first volley after 1 second of
        // seeing the target.
        _shootTimer = shootInterval * 0.8f;
        _thisColl = GetComponent<Collider>();
        _rotWhenIdle = GetComponent<RotateWhenIdle>();
        _living = GetComponent<LivingBase>();
        _projectiles = new List<GameObject>();
        _living.DeathEventNetwork += _living_DeathEvent;
    }

    private void _living_DeathEvent(LivingBase l)
    {
        foreach (GameObject p in _projectiles)
        {
            // The null check skips projectiles that have already been destroyed.
            if (p != null)
            {
                p.GetComponent<LivingBase>().OnDeath();
            }
        }
    }

    public override void OnLooseTarget()
    {
    }

    public override void OnSeeTarget()
    {
    }
}
