/*
 * Drives a mushroom boss that alternates between jumping and dashing at the nearest player. On the
 * state authority, Spawned starts BossRoutine, which rests on the ground, picks an attack and sets
 * animator triggers. The public Jump and Dash methods play a local sound and, only on the state
 * authority, start DoJump or DoDash to move the rigidbody. _closestPlayer is written by
 * BossRoutine and read by Jump and DoDash, so a target must have been chosen before they run. A
 * death event stops every coroutine started on this behaviour.
 */
using Fusion;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class AIBossMushroom : ADVRNetworkBehaviour
{
    public UnityEngine.GameObject shootOnLand;
    public UnityEngine.Transform[] shootPositions;

    ADVRNetworkAnimator _networkAnimator;
    UnityEngine.Rigidbody _rb;
    EnemyBase _enemyBase;
    UnityEngine.Collider[] _colliders;
    /// <summary>
    /// Last attack chosen; BossRoutine checks it so a dash is never picked twice in a row.
    /// </summary>
    string _previousAttack;

    public float timeToStayOnGround = 2f;
    public Vector3 jumpVelocity;
    /// <summary>
    /// Dash length and the chance passed to Util.IsValid when deciding to skip a shoot position;
    /// both change under the clumsy hard-mode setting.
    /// </summary>
    float _dashDistance = 6f;
    float _probabilityToSkipBullet = 0.33f;

    NetworkHandler.SpawnedPlayerInfo _closestPlayer;

    public override void Spawned()
    {
        base.Spawned();
        _rb = GetComponent<UnityEngine.Rigidbody>();
        _enemyBase = GetComponent<EnemyBase>();
        _colliders = GetComponentsInChildren<UnityEngine.Collider>();
        _networkAnimator = GetComponent<ADVRNetworkAnimator>();
        _enemyBase.DeathEventNetwork += _enemyBase_DeathEventNetwork;
        if (HasStateAuthority)
        {
            StartCoroutine(BossRoutine());
        }

        // When the clumsy run modifier exists, its getFinalValue result contains "On" and hard
        // mode is active, the boss gets harsher: longer dash, shorter rest and fewer skipped
        // shots.
        RunModifierInterpreter.RunModifierDiskRepresentation clumsyModifier = GameHandler.INSTANCE.runModifierInterpreter.GetRunModifierById("modifier_clumsy");
        if (clumsyModifier != null)
        {
            WattleScript.Interpreter.Script script = clumsyModifier.script;
            if (script.Call(script.Globals["getFinalValue"]).ToString().Contains("On") && GameHandler.INSTANCE.playerLiving.inHardMode)
            {
                _dashDistance = 8f;
                timeToStayOnGround = 1.25f;
                _probabilityToSkipBullet = 0.15f;
            }
        }
    }

    private void _enemyBase_DeathEventNetwork(LivingBase l)
    {
        StopAllCoroutines();
    }

    IEnumerator BossRoutine()
    {
        while (true)
        {
            // Each cycle starts with a rest of timeToStayOnGround seconds (2 by default, 1.25
            // under the clumsy hard-mode setting).
            yield return new WaitForSeconds(timeToStayOnGround);
            _closestPlayer = GI.GetClosestPlayerFrom(transform.position);
            // With no player found, the cycle simply repeats after the next rest.
            if (_closestPlayer != null)
            {
                string next = "jump";
                // A dash needs all three: Util.IsValid(0.33f) passes, the player's center is
                // closer than 4.5 units, and the last attack was not a dash; otherwise the boss
                // jumps.
                if (Util.IsValid(0.33f) && Vector3.Distance(transform.position, _closestPlayer.playerLiving.GetCenterInWorld()) < 4.5f && _previousAttack != "dash")
                {
                    next = "dash";
                }
                _previousAttack = next;
                yield return null;
                if (next == "jump")
                {
                    _networkAnimator.SetTrigger("jump");
                    // Waits a second after the trigger, then polls each frame until the enemy is
                    // grounded again before the landing volley.
                    yield return new WaitForSeconds(1f);
                    while (!_enemyBase.IsGrounded())
                    {
                        yield return null;
                    }
                    // Projectiles ignore the boss's own colliders and, as each one is fired, the
                    // collider of every earlier projectile from this landing.
                    List<UnityEngine.Collider> thingsToIgnore = new List<UnityEngine.Collider>();
                    thingsToIgnore.AddRange(_colliders);
                    int projectilesSpawned = 0;

                    foreach (Transform shootPosition in shootPositions)
                    {
                        // Up to four shoot positions can be skipped; projectilesSpawned counts
                        // skips, not shots, so with 8 positions at least 4 projectiles are fired.
                        if (Util.IsValid(_probabilityToSkipBullet) && projectilesSpawned < 4)
                        {
                            projectilesSpawned++;
                            continue;
                        }
                        // Each projectile leaves along its shoot position's forward, with a random
                        // speed between 2.1 and 6.
                        UnityEngine.GameObject thingCreated = GameHandler.INSTANCE.FireProjectile(networkObject, shootPosition.forward, shootOnLand, shootPosition.transform.position, thingsToIgnore.ToArray(), UnityEngine.Random.Range(2.1f, 6f));
                        thingsToIgnore.Add(thingCreated.GetComponent<UnityEngine.Collider>());
                    }
                    AudioManager.INSTANCE.PlaySoundNetwork("boss_doomshroom_land", transform.position);
                    _networkAnimator.SetTrigger("land");
                }
                else if (next == "dash")
                {
                    // For one second of GameHandler.DELTA_TIME steps the boss turns toward the
                    // player on the horizontal plane, blending by 4 times delta each frame, before
                    // the dash trigger fires.
                    float time = 0f;
                    while (time < 1f)
                    {
                        Vector3 direction = (_closestPlayer.playerLiving.GetCenterInWorld() - transform.position).normalized;
                        direction.y = 0f;
                        transform.forward = UnityEngine.Vector3.Lerp(transform.forward, direction, GameHandler.DELTA_TIME * 4f);
                        time += GameHandler.DELTA_TIME;
                        yield return null;
                    }
                    _networkAnimator.SetTrigger("dash");
                    // Gives the dash 1.5 seconds to play out before the next rest.
                    yield return new WaitForSeconds(1.5f);
                }
            }
        }
    }

    /// <summary>
    /// Plays the dash sound on every peer; only the state authority moves the boss.
    /// </summary>
    public void Dash()
    {
        AudioManager.INSTANCE.PlaySoundLocal("boss_doomshroom_dash", transform.position, 1f, 1f, transform);
        if (HasStateAuthority)
        {
            StartCoroutine(DoDash());
        }
    }

    public void Jump()
    {
        AudioManager.INSTANCE.PlaySoundLocal("boss_doomshroom_jump", transform.position);
        if (HasStateAuthority)
        {
            // Horizontal velocity is half the offset to the player, e.g. a player 8 units away
            // gives 4 units per second; the vertical part comes from jumpVelocity.y.
            UnityEngine.Vector3 dir = (_closestPlayer.playerLiving.GetCenterInWorld() - transform.position) * 0.5f;
            StartCoroutine(DoJump(dir));
        }
    }

    IEnumerator DoJump(UnityEngine.Vector3 dir)
    {
        UnityEngine.Vector3 oldPosition = transform.position;
        // Velocity is reapplied every frame until the boss is 2 units from its start point, after
        // which physics carries the jump.
        while (Vector3.Distance(oldPosition, transform.position) < 2f)
        {
            _rb.linearVelocity = new Vector3(dir.x, jumpVelocity.y, dir.z);
            yield return null;
        }
    }

    IEnumerator DoDash()
    {
        yield return null;
        float rayDistance = _dashDistance;
        // The direction is flattened to the horizontal plane and scaled to the dash length, and
        // the boss snaps to face it.
        Vector3 fwdRotated = (_closestPlayer.playerLiving.GetCenterInWorld() - transform.position).normalized;
        fwdRotated.y = 0f;
        fwdRotated = fwdRotated.normalized * rayDistance;
        transform.forward = fwdRotated.normalized;

        // A cast from the body center against the Static layer stops the dash 0.3 units short of
        // any wall, e.g. a wall 4.3 away gives a 4-unit dash.
        if (Physics.Raycast(new Ray(transform.position + _enemyBase.objectCenter, fwdRotated), out RaycastHit hit, rayDistance, LayerMask.GetMask("Static"), QueryTriggerInteraction.Ignore))
        {
            rayDistance = hit.distance - 0.3f;
        }
        // Each frame moves fwdRotated*delta/0.6, so speed stays at the full dash length per 0.6 s
        // (10 units/s for 6) even when the ray shortened the distance; movement ends once the
        // summed steps reach it.
        float time = 0.6f;
        float moved = 0f;
        while (moved < Mathf.Abs(rayDistance))
        {
            Vector3 toMove = fwdRotated * GameHandler.DELTA_TIME / time;
            moved += toMove.magnitude;
            if (_rb)
            {
                _rb.MovePosition(transform.position + toMove);
            }
            yield return null;
        }
    }
}
