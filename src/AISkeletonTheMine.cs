/*
 * Gives the mine skeleton a single pickaxe throw. Each sighting with a complete nav path advances
 * _pickaxeThrownState, and on the second one the state authority starts PickaxeThrowRoutine. The
 * routine waits, plays the throw animation, hides the decoy on all peers by RPC, and fires the
 * real pickaxe from where the decoy last was. LateUpdate keeps that position current, and the
 * death event stops the routine.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Fusion;
using System.Linq;
using System;

public class AISkeletonTheMine : AISkeletonDefault
{
    [Header("Skele Mine Specific")]
    public GameObject pickaxeToThrow;
    public GameObject decoyPickaxe;
    public float delayToThrowPickaxe;
    public float throwSpeed;

    private int _pickaxeThrownState;

    private Collider[] _skeleColls;
    private Vector3 _pickaxePos;
    public override void Spawned()
    {
        base.Spawned();

        _skeleColls = GetComponentsInChildren<Collider>().ToArray();
        GetComponent<EnemyBase>().DeathEventNetwork += AISkeletonTheMine_DeathEvent;
    }

    private void AISkeletonTheMine_DeathEvent(LivingBase l)
    {
        StopAllCoroutines();
    }

    public override void OnSeeTarget()
    {
        base.OnSeeTarget();

        // The count goes 1, 2, 3 and then stops rising. Only the step to 2 starts the throw, and
        // the RPC later jumps it to 100.
        if (_pickaxeThrownState <= 2 && navPath.status == UnityEngine.AI.NavMeshPathStatus.PathComplete)
        {
            _pickaxeThrownState++;
            if (_pickaxeThrownState == 2 && Object.HasStateAuthority)
            {
                StartCoroutine(PickaxeThrowRoutine());
            }
        }
    }

    private void LateUpdate()
    {
        _pickaxePos = decoyPickaxe.transform.position;
    }

    [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
    private void RpcDisablePickaxe()
    {
        decoyPickaxe.SetActive(false);
        _pickaxeThrownState = 100; //Pickaxe is gone for good!
    }

    IEnumerator PickaxeThrowRoutine()
    {
        yield return new WaitForSeconds(0.5f);
        networkAnimator.SetTrigger("throwPickaxe");
        yield return new WaitForSeconds(delayToThrowPickaxe);

        // The decoy is hidden everywhere even if the skeleton has no health left; the projectile
        // is fired only while it is alive.
        RpcDisablePickaxe();

        if (enemyBase.Health > 0)
        {
            // Aims from the decoy position cached in LateUpdate toward a point 0.25 below the
            // target's head.
            Vector3 dir = (GetCustomTargetHead().position - (Vector3.up * 0.25f) - _pickaxePos).normalized;
            var p = GameHandler.INSTANCE.FireProjectile(networkObject, dir, pickaxeToThrow, _pickaxePos, _skeleColls, throwSpeed);
            p.GetComponent<Rigidbody>().AddRelativeTorque(new Vector3(3600, 0, 0), ForceMode.VelocityChange);
            networkAnimator.SetBool("hasThrownPickaxe", true);
        }
    }
}
