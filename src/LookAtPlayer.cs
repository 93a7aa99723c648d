/*
 * Turns this transform toward a player's head, or toward customTarget, while the target is closer
 * than distanceToBeginLooking. A coroutine started on enable does the work and is stopped on
 * disable. It waits for the game handler to initialize. Then on each pass it picks a target, lerps
 * the rotation toward it and can clamp the local angles. It polls every frame when the target is
 * near and once a second when far. The network death of livingToWatch removes this component.
 */
using System.Collections;
using System.Collections.Generic;
using Fusion;
using UnityEngine;

public class LookAtPlayer : MonoBehaviour
{
    public float distanceToBeginLooking;
    public float rotationSpeed = 4;
    public bool clampRotation = true;
    public bool turnBodyWhenLookingToFar;
    public Transform customTarget;
    public LivingBase livingToWatch;
    public bool onlyLookAtLocalPlayer;
    /// <summary>
    /// Captured on enable so StopLooking can restore the pose from before any looking.
    /// </summary>
    private Quaternion _initialRotation;

    private void OnEnable()
    {
        _initialRotation = transform.localRotation;
        if (livingToWatch)
            livingToWatch.DeathEventNetwork += LivingToWatch_DeathEvent;
        StartCoroutine(LookTest());
    }

    private void OnDisable()
    {
        if (livingToWatch)
            livingToWatch.DeathEventNetwork -= LivingToWatch_DeathEvent;
        StopAllCoroutines();
    }

    public void StopLooking()
    {
        // No distance is below zero, so the coroutine falls to its one-second poll and never turns
        // again.
        distanceToBeginLooking = 0;
        transform.localRotation = _initialRotation;
    }

    private void LivingToWatch_DeathEvent(LivingBase l)
    {
        // Destroying the component runs OnDisable, which unsubscribes this handler and stops the
        // coroutine.
        Destroy(this);
    }

    private IEnumerator LookTest()
    {
        while (!GameHandler.INSTANCE.initialized)
            yield return new WaitForSeconds(0.25f);

        NetworkHandler.SpawnedPlayerInfo lPlayerInfo = null;
        while (true)
        {
            if (customTarget == null)
            {
                lPlayerInfo = onlyLookAtLocalPlayer ? GameHandler.INSTANCE.GetPlayerById(GameHandler.INSTANCE.networkHandler.GetNetworkRunner().LocalPlayer) : GameHandler.INSTANCE.GetClosestPlayerFrom(transform.position);
                // With no player found the coroutine ends, and looking resumes only after the
                // component is enabled again.
                if (lPlayerInfo == null)
                    yield break;
            }

            Vector3 lTargetPos = (customTarget ? customTarget.position : lPlayerInfo.playerHead.transform.position) - new Vector3(0, 0.1f, 0);
            float lDistance = Vector3.Distance(transform.position, lTargetPos);
            if (lDistance < distanceToBeginLooking)
            {
                //https://forum.unity.com/threads/how-to-get-clamp-the-up-down-left-right-rotation-of-a-body.1117961/
                Vector3 lDir = lTargetPos - transform.position;

                transform.rotation = SmoothLook(lDir);
                Vector3 lLocalRotation = transform.localEulerAngles;
                // localEulerAngles gives 0 to 360, so 350 would clamp to 20, the wrong side.
                // Mapping values above 180 to negatives turns 350 into -10, which lets Clamp limit
                // both sides around the rest pose.
                if (lLocalRotation.x > 180)
                    lLocalRotation.x -= 360;
                if (lLocalRotation.y > 180)
                    lLocalRotation.y -= 360;
                if (lLocalRotation.z > 180)
                    lLocalRotation.z -= 360;

                // The clamp acts on local angles after the world rotation is set, so the limits
                // are relative to the parent.
                if (clampRotation)
                    transform.localEulerAngles = new Vector3(Mathf.Clamp(lLocalRotation.x, -20, 20), Mathf.Clamp(lLocalRotation.y, -70, 70), Mathf.Clamp(lLocalRotation.z, -25, 25));

                yield return null;
            }
            else
            {
                yield return new WaitForSeconds(1);
            }
        }
    }

    public Quaternion SmoothLook(Vector3 newDirection)
    {
        return Quaternion.Lerp(transform.rotation, Quaternion.LookRotation(newDirection), rotationSpeed * GameHandler.DELTA_TIME);
    }
}
