/*
 * Drives a companion arm pinned to its owner's right hand that aims at and shoots nearby enemies.
 * Every peer runs the movement loop, which sways the IK target and turns the head. Only the state
 * authority puts the nearest enemy into the networked target, which all peers aim with, and only
 * it fires. Despawning stops both loops.
 */
using Fusion;
using FusionHelpers;
using RootMotion.FinalIK;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem.XR;

public class AICompanionBeastArm : ADVRNetworkBehaviour
{
    public GameObject prefabToShoot;
    [Networked]
    private NetworkObject networkedTarget { get; set; }

    public Transform head;
    public Transform targetHelper;
    public float attackDelay = 8f;
    FABRIK _fabrik;
    NetworkHandler.SpawnedPlayerInfo _owner;

    public override void Spawned()
    {
        base.Spawned();
        
        _fabrik = GetComponent<FABRIK>();
        _fabrik.solver.target = targetHelper;
        // The owner is the player holding state authority over this object; the arm's parent is
        // pinned to that player's right hand with no offset.
        _owner = GI.GetPlayerById(networkObject.StateAuthority);
        transform.parent.SetParent(_owner.playerController.rightHand.transform);
        transform.parent.localRotation = Quaternion.identity;
        transform.parent.localPosition = Vector3.zero;
        // The IK target is detached to world space, so it trails the hand through the Lerp in
        // HandleMovement rather than moving rigidly with it.
        targetHelper.transform.parent = null;

        StartCoroutine(HandleMovement());

        if (!HasStateAuthority)
            return;
       
        StartCoroutine(CheckForEnemy());
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        StopAllCoroutines();
        base.Despawned(runner, hasState);
    }

    IEnumerator CheckForEnemy()
    {
        yield return new WaitForSeconds(attackDelay / 2);
        while (true)
        {
            var enemies = GameHandler.INSTANCE
                .GetEnemiesInRadius(7, head.transform.position)
                .OrderBy(x => Vector3.Distance(x.transform.position, transform.position));

            if (enemies.Count() > 0)
                networkedTarget = enemies.ElementAt(0).networkObject;
            else
            {
                networkedTarget = null;
                yield return new WaitForSeconds(attackDelay / 2);
                continue;
            }

            yield return new WaitForSeconds(attackDelay / 2);

            // With the default attackDelay of 8, a shot comes 4 seconds after a target is picked
            // and the next search 4 seconds later; target and owner are rechecked after the wait.
            if (networkedTarget != null && _owner != null && _owner.playerLiving != null && !_owner.playerLiving.isDead)
            {
                AudioManager.INSTANCE.PlaySoundNetwork("bc_beast_eye_shoot", transform.position, 0.33f, 1.5f);
                var particle = GameHandler.INSTANCE.FireProjectile(
                    networkObject,
                    -(head.transform.position - networkedTarget.GetComponent<LivingBase>().GetCenterInWorld()),
                    prefabToShoot,
                    head.transform.position);
                // Damage is half the player's secondary damage plus one, with integer division: 9
                // gives 4 + 1 = 5.
                particle.GetComponent<ParticleDamage>().damage =
                    (short)(GameHandler.INSTANCE.playerLiving.SecondaryDamage.GetValueShort() / 2 + 1);
            }

            yield return new WaitForSeconds(attackDelay / 2);
        }
    }

    IEnumerator HandleMovement()
    {
        while (_owner != null)
        {
            // Three sine waves of unrelated frequencies, scaled to 0.15, give a wandering offset
            // around a point half a unit above the arm.
            Vector3 target = new Vector3(Mathf.Sin(Time.time * .33f), Mathf.Cos(Time.time * .5f), -Mathf.Sin(Time.time * .1337f)) * 0.15f;
            targetHelper.transform.position = Vector3.Lerp(targetHelper.transform.position, transform.position + Vector3.up * 0.5f + target, GameHandler.DELTA_TIME * 5f);
            if (networkedTarget != null)
            {
                var enemy = networkedTarget.GetComponent<LivingBase>();
                if (enemy != null)
                {
                    Vector3 headLook = head.transform.position - enemy.GetCenterInWorld();
                    head.transform.forward = Vector3.Lerp(head.transform.forward, -headLook.normalized, GameHandler.DELTA_TIME * 10f);
                }
            }
            else
            {
                Vector3 headLook = head.transform.position - _owner.playerHead.transform.position;
                // With no target, the head turns back toward the owner's head at a slower rate.
                head.transform.forward = Vector3.Lerp(head.transform.forward, -headLook, GameHandler.DELTA_TIME * 4f);
            }
            yield return null;
        }
    }
}
