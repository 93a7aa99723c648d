/*
 * Runs a rooted plant enemy. While it sees the player it turns toward them and triggers an attack
 * animation every timeBetweenShots seconds. Within distUntilMeleeAttack it instead lunges its head
 * at the player by moving the FABRIK target with the animator disabled. Shoot plays particles and
 * a spit sound. On death the FABRIK solver is removed and the dismember objects are destroyed one
 * by one.
 */
using System.Collections;
using RootMotion.FinalIK;
using UnityEngine;

public class AIPossessedPlant : AI
{
    [Header("Configuration")]
    public ParticleSystem shootParticles;
    public float projectileSpeed;
    public float timeBetweenShots;
    public Transform shootPosition;
    public float distUntilMeleeAttack = 4;
    public float meleeMoveSpeed = 1.2f;
    public Transform headMoveTarget;

    private Collider[] _colls;
    private float _lastShotTime;
    private LivingBase _lb;
    private FABRIK _fabrik;
    private bool _inMeleeAttack;
    private Vector3 _correctedShootPos;
    private Vector3 _goalForward;

    public override void Spawned()
    {
        base.Spawned();

        _fabrik         = GetComponent<FABRIK>();
        _colls          = GetComponentsInChildren<Collider>();
        _lb             = GetComponent<LivingBase>();
        _lb.DeathEventNetwork += _lb_DeathEvent;
        // Gives each plant a random animation speed between 0.8 and 1.2.
        animo.speed = Random.Range(0.8f, 1.2f);
    }

    private void _lb_DeathEvent(LivingBase l)
    {
        Destroy(GetComponent<FABRIK>());
        StartCoroutine(DestroyAllChildren());
    }

    private IEnumerator DestroyAllChildren()
    {
        foreach (var child in _lb.objToDismemberOnDeath)
        {
            // Waits 0.2 seconds before each destruction and skips entries that are already
            // destroyed.
            yield return new WaitForSeconds(0.2f);
            if (child == null) continue;
            Destroy(child.gameObject);
        }
    }

    private void Shoot()
    {
        shootParticles.Play();
        StartCoroutine(EndParticles());
        AudioManager.INSTANCE.PlaySoundLocal(_lb.livingSoundId + "_spit", _correctedShootPos);
    }

    private IEnumerator EndParticles()
    {
        yield return new WaitForSeconds(0.4f);
        shootParticles.Stop();
    }

    private void LateUpdate() {
       // Read in LateUpdate so Shoot uses the shoot point after animation has posed it.
       _correctedShootPos  = shootPosition.position;
    }

    public void Update() {
        // The Lerp factor is DELTA_TIME, so each frame the body turns a fraction of the remaining
        // way toward _goalForward.
        transform.forward   = Vector3.Lerp(transform.forward, _goalForward, GameHandler.DELTA_TIME);
    }

    public override void OnSeeTarget() {
        if (_inMeleeAttack) return;
        _goalForward        = GameHandler.INSTANCE.playerLiving.transform.position - transform.position;
        _goalForward.y      = 0;
        _goalForward        = _goalForward.normalized;
        if (Vector3.Distance(transform.position, GameHandler.INSTANCE.playerLiving.transform.position) < distUntilMeleeAttack) 
        {
            _inMeleeAttack  = true;
            StartCoroutine(DoMeleeAttack());
            // Resetting the shot timer delays the next ranged attack until timeBetweenShots after
            // the lunge starts.
            _lastShotTime   = Time.time;
            return;
        }

        // Example: with timeBetweenShots 2, a shot at 10 s allows the next one only after 12 s.
        if (!(Time.time - _lastShotTime > timeBetweenShots)) return;
        animo.SetTrigger("attack");
        _lastShotTime       = Time.time;
    }

    private IEnumerator DoMeleeAttack() 
    {
        var goalPoint       = GameHandler.INSTANCE.playerLiving.transform.position;
        // Waiting for the end of the frame reads the head target after this frame's animation,
        // just before the animator is turned off.
        yield return new WaitForEndOfFrame();
        var startPoint      = headMoveTarget.position;
        animo.enabled       = false;


        var distTraveled    = 0f;
        // distTraveled is the lerp factor; going to 1.1 pushes the head slightly past the goal.
        // With meleeMoveSpeed 1.2 the outward move takes about 0.92 s.
        while (distTraveled < 1.1f) 
        {
            distTraveled    += GameHandler.DELTA_TIME * meleeMoveSpeed;
            headMoveTarget.transform.position = Vector3.LerpUnclamped(startPoint, goalPoint, distTraveled);
            yield return null;
        }

        // Returns along the same line until the factor reaches zero or just below.
        while (distTraveled > 0) 
        {
            distTraveled    -= GameHandler.DELTA_TIME * meleeMoveSpeed;
            headMoveTarget.transform.position = Vector3.LerpUnclamped(startPoint, goalPoint, distTraveled);
            yield return null;
        }

        animo.enabled = true;
        _inMeleeAttack = false;

    }

    public override void OnLooseTarget() { }
}
