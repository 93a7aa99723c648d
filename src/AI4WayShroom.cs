/*
 * Drives a turret-like enemy that fires a volley from several points at once. Update counts the
 * shot timer down, and seeing a target with the timer at or below zero only triggers the "Attack"
 * animation and restarts the timer. Shoot plays the spit sound on every peer, but only the state
 * authority spawns the projectiles.
 */
using UnityEngine;

public class AI4WayShroom : AI
{
    [Header("Configuration")] [SerializeField]
    public GameObject projectile;

    [SerializeField] public float projectileSpeed;
    [SerializeField] public float timeBetweenShots;
    [SerializeField] public Transform[] shootPositions;
    [SerializeField] public float playerDirFactor;

    Collider[] _colls;
    float _shootTimer;
    LivingBase _lb;
    ADVRNetworkAnimator _advrNetworkAnimator;

    public override void Spawned()
    {
        base.Spawned();

        _colls = GetComponentsInChildren<Collider>();
        _lb = GetComponent<LivingBase>();
        // Gives a 1.5 second delay before the first attack can trigger.
        _shootTimer = 1.5f;
        _advrNetworkAnimator = GetComponent<ADVRNetworkAnimator>();
        _lb.DeathEventPredicted += _lb_DeathEventPredicted;
    }

    private void _lb_DeathEventPredicted(LivingBase l)
    {
        if (collToDisableOnDeath)
            collToDisableOnDeath.enabled = false;
    }

    void Shoot()
    {
        AudioManager.INSTANCE.PlaySoundLocal(_lb.livingSoundId + "_spit", shootPositions[0].position);
        // The sound above plays on all peers, so this early return only skips spawning
        // projectiles.
        if (HasStateAuthority == false)
            return;

        foreach (Transform spPos in shootPositions)
        {
            // Blends the point's forward with the raw, unnormalized offset to the target, so
            // distance adds weight: a playerDirFactor of 0 fires straight forward, and larger
            // values bend shots toward the target.
            Vector3 dir =
                (spPos.forward + (networkedCustomTarget.transform.position - spPos.position) * playerDirFactor)
                .normalized;
            var projInstance = GameHandler.INSTANCE.FireProjectile(_lb.networkObject, dir, projectile,
                spPos.transform.position, _colls, projectileSpeed);
            projInstance.GetComponent<Rigidbody>().AddTorque(8, 8, 8);
        }
    }

    public override void Update()
    {
        base.Update();

        _shootTimer -= GameHandler.DELTA_TIME;
    }

    public override void OnSeeTarget()
    {
        if (_shootTimer <= 0)
        {
            _advrNetworkAnimator.SetTrigger("Attack");
            _shootTimer = timeBetweenShots;
        }
    }

    public override void OnLooseTarget()
    {
    }
}
