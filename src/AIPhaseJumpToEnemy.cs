/*
 * Adds a dash to an enemy that jumps. Each JumpEvent from AIJumpToEnemy starts a coroutine, unless
 * one is already running. The coroutine turns the body to face its networked target and moves it
 * horizontally toward that target by up to phaseDistance, over about phaseTime seconds, with
 * gravity off. A raycast shortens the dash in front of static or ground geometry, and the
 * coroutine restores gravity and stops the particles when it ends.
 */
using System.Collections;
using Fusion;
using RootMotion.FinalIK;
using UnityEngine;

[RequireComponent(typeof(AIJumpToEnemy))]
public class AIPhaseJumpToEnemy : ADVRNetworkBehaviourSimple
{
    public ParticleSystem phaseParticles;
    public float phaseDistance = 3f;
    public float phaseTime = 0.5f;
    public string dashSoundId;

    /// <summary>
    /// Stops dashes from overlapping; it is cleared when the coroutine finishes.
    /// </summary>
    private bool _isPhasing;
    private AIJumpToEnemy _aiJumpToEnemy;
    private Rigidbody _rb;
    private ADVRNetworkTransformSpecial _advrNetTransformSpecial;
    
    public override void Spawned()
    {
        base.Spawned();

        _rb = GetComponent<Rigidbody>();
        _aiJumpToEnemy = GetComponent<AIJumpToEnemy>();
        _aiJumpToEnemy.JumpEvent += AIPhaseJumpToEnemy_JumpEvent;
        _advrNetTransformSpecial = GetComponent<ADVRNetworkTransformSpecial>();
    }

    private void AIPhaseJumpToEnemy_JumpEvent()
    {
        if (_isPhasing) return;
        _isPhasing = true;
        StartCoroutine(PhaseRoutine());
    }

    private IEnumerator PhaseRoutine()
    {
        _advrNetTransformSpecial.interruptAdjustmentTimer = 0.3f;
        var target = _aiJumpToEnemy.networkedCustomTarget.transform;
        
        var fromPlayerDirection = (transform.position - target.position).normalized;
        // Zeroing y and normalizing again keeps the dash horizontal at the full phaseDistance
        // length.
        fromPlayerDirection.y = 0;
        fromPlayerDirection = fromPlayerDirection.normalized;
        fromPlayerDirection *= phaseDistance;
            
        _rb.useGravity = false;
        _rb.linearVelocity = new Vector3(_rb.linearVelocity.x, 0, _rb.linearVelocity.z);
        if (phaseParticles)
        {
            phaseParticles.Play();
        }

        // The vector points from the target to this enemy, so its negation, used here and in the
        // movement, points at the target.
        transform.forward = -fromPlayerDirection;

        var fullDistance = phaseDistance;

        // Example: with phaseDistance 3 and a wall 2 units ahead, the dash is shortened to 1.85
        // units.
        if (Physics.Raycast(new Ray(transform.position,-fromPlayerDirection), out var hit, phaseDistance, LayerMask.GetMask("Static","Ground"),QueryTriggerInteraction.Ignore))
        {
            fullDistance = hit.distance - 0.15f;
        }
        
        AudioManager.INSTANCE.PlaySoundLocal(dashSoundId,_aiJumpToEnemy.enemyBase.GetCenterInWorld());

        var distanceTraveled = 0f;
        // Each frame moves phaseDistance*DELTA_TIME/phaseTime, so a full dash takes about
        // phaseTime seconds, and the last step can overshoot by under one frame's step. Abs covers
        // a negative distance when the hit is closer than 0.15.
        while (distanceTraveled < Mathf.Abs(fullDistance))
        {
            var vel = fromPlayerDirection * GameHandler.DELTA_TIME / phaseTime;
            distanceTraveled += vel.magnitude;
            if (_rb)
            {
                _rb.MovePosition(transform.position - vel);                             
            }
            yield return null;
        }
        _isPhasing = false;
        _rb.useGravity = true;
        if (phaseParticles)
        {
            phaseParticles.Stop();
        }
    }
}
