/*
 * Drives an enemy's dash lunge at its target. GoInDashAnim fires the networked "dash" animator
 * trigger, but only on the state authority and only after the cooldown. DoDashAttack plays the
 * sound and starts DashRoutine, which stops walking, turns the enemy toward the target and slides
 * its rigidbody forward until a wall or the full distance stops it. A predicted hit during a dash
 * sends RpcOnHitDuringDash, which cancels the routine on every peer, restores walking and knocks
 * the enemy back. The cooldown and the hit handler share _lastDashTime, and _currentlyDashing
 * guards against restarts and limits prop destruction to dashes.
 */
using System.Collections;
using Fusion;
using UnityEngine;

[RequireComponent(typeof(AI))]
public class AIDashAttack : ADVRNetworkBehaviour
{
    public ParticleSystem dashParticles;
    public float dashAttackDistance = 3f;
    public float dashAttackTime = 1f;
    public float dashCooldown = 2f;
    public bool canDestroyPropsOnDash = true;
    public string soundID;

    private AI _ai;
    private AIWalkToEnemy _aiWalkToEnemy;
    private Rigidbody _rb;
    private EnemyBase _eb;
    private Animator _animator;
    /// <summary>
    /// Stays set after DashRoutine finishes, so HitEventPredicted also requires walking to be
    /// disabled.
    /// </summary>
    private Coroutine _currentRoutine;
    private ADVRNetworkTransformSimpleHumanoid _networkTransformSimple;
    private ADVRNetworkAnimator _advrNetworkAnimator;
    private float _lastDashTime = 0f;
    private bool _currentlyDashing = false;
    
    public override void Spawned()
    {
        base.Spawned();
        _eb = GetComponent<EnemyBase>();
        _aiWalkToEnemy = GetComponent<AIWalkToEnemy>();
        _ai = GetComponent<AI>();
        _rb = GetComponent<Rigidbody>();
        _animator = GetComponent<Animator>();
        _networkTransformSimple = GetComponent<ADVRNetworkTransformSimpleHumanoid>();
        _advrNetworkAnimator = GetComponent<ADVRNetworkAnimator>();
        _eb.HitEventPredicted += HitEventPredicted;
    }

    void HitEventPredicted(HitEventInfosNetwork infos)
    {
        if (_currentRoutine != null && _aiWalkToEnemy.enabled == false && infos.damageType.doKnockbackAnimations)
            RpcOnHitDuringDash(transform.position, transform.rotation);
    }
    
    [Rpc(sources: RpcSources.All, targets: RpcTargets.All, TickAligned = false)]
    void RpcOnHitDuringDash(Vector3 pPosition, Quaternion pRotation)
    {
        transform.SetPositionAndRotation(pPosition, pRotation);
        if (_currentRoutine != null)
            StopCoroutine(_currentRoutine);
        
        // Restarting the cooldown here makes an interrupted dash wait the full dashCooldown before
        // GoInDashAnim can fire again.
        _lastDashTime = Time.time;
        _aiWalkToEnemy.enabled = true;
        _currentlyDashing = false;
        _animator.SetBool("inDashAttack", false);
        if(dashParticles)
            dashParticles.Stop();
        
        _eb.KnockbackLocal(dashAttackDistance / 2f, _aiWalkToEnemy.networkedCustomTarget.transform.position, 8, KNOCKBACK_TYPE.FORCE_PUSH);
        _networkTransformSimple.SetDontUpdateTimer(0.33f);
    }

    IEnumerator DashRoutine()
    {
        //Windup
        _networkTransformSimple.SetDontUpdateTimer(2f);
        yield return null;
        if (dashParticles)
            dashParticles.Play();
        _animator.SetBool("inDashAttack", true);
        
        _currentlyDashing = true;
        // Points from the target back to the enemy, so the movement below subtracts it. Zeroing y
        // afterwards can make its length shorter than dashAttackDistance.
        var farNormal = (transform.position - _ai.networkedCustomTarget.transform.position).normalized * dashAttackDistance;
        farNormal.y = 0f;
        transform.forward = -farNormal.normalized;
        
        
        var distanceLeft = dashAttackDistance;
        var hitSomething = Physics.Raycast(new Ray(transform.position + _eb.objectCenter, -farNormal), out RaycastHit info, 
            dashAttackDistance,  LayerMask.GetMask("Static", "Ground")
            , QueryTriggerInteraction.Ignore);
        // A wall or ground within dash range shortens the run so it stops 0.3 units before the hit
        // point; a hit at 2.0 leaves 1.7.
        if(hitSomething)
            distanceLeft = info.distance - 0.3f;
        
        var toDashToNow = 0f;
        while (toDashToNow < Mathf.Abs(distanceLeft))
        {
            // Covers the horizontal part of farNormal in dashAttackTime seconds. With distance 3,
            // time 1 and a 0.02 step on flat ground, each frame moves 0.06, so a full dash takes
            // 50 frames.
            var goThisFrame = farNormal * GameHandler.DELTA_TIME / dashAttackTime;
            toDashToNow += goThisFrame.magnitude;
            if(_rb)
                _rb.MovePosition(transform.position - goThisFrame);
            yield return null;
        }

        _currentlyDashing = false;
        _aiWalkToEnemy.enabled = true;
        if(dashParticles)
            dashParticles.Stop();
        
        _networkTransformSimple.SetDontUpdateTimer(0.5f);
        _animator.SetBool("inDashAttack", false);
    }

    public void GoInDashAnim()
    {
        if(Time.time - _lastDashTime >= dashCooldown && HasStateAuthority)
        {
            _lastDashTime = Time.time;
            _advrNetworkAnimator.SetTrigger("dash");
        }
    }

    void OnCollisionEnter(Collision collision)
    {
        // While dashing, props tagged DestroyProp are killed outright unless their MaxHealth is
        // 4999 or more.
        if(canDestroyPropsOnDash && _currentlyDashing && collision.transform.CompareTag("DestroyProp"))
        {
            var lb = collision.transform.GetComponent<LivingBase>();
            if (lb && lb.MaxHealth < 4999)
                lb.OnDeath();
        }
    }

    public void DoDashAttack()
    {
        AudioManager.INSTANCE.PlaySoundLocal(soundID, transform.position, 1, 1, transform);
        // A second call while dashing only replays the sound.
        if(!_currentlyDashing)
        {
            _currentRoutine = StartCoroutine(DashRoutine());
            _aiWalkToEnemy.enabled = false;
        }
    }
}
