/*
 * Turns this object toward a networked target once the target is closer than a networked distance.
 * A coroutine started in Spawned polls once per frame and eases the rotation toward the target. If
 * livingToWatch is set, its death disables the component and stops the polling for good.
 */
using System.Collections;
using Fusion;
using UnityEngine;

public class LookAtTarget : ADVRNetworkBehaviourSimple
{
    [Networked]
    public float networkedDistanceToBeginLooking { get; set; } = 16;

    [Networked]
    public NetworkObject networkedTarget { get; set; }

    public override void Spawned()
    {
        base.Spawned();
        // Started in Spawned rather than Start, so the networked properties can be read when
        // polling begins.
        StartCoroutine(LookTest());
        
        if (livingToWatch)
        {
            livingToWatch.DeathEventNetwork += LivingToWatch_DeathEventNetwork;
        }
    }

    private void LivingToWatch_DeathEventNetwork(LivingBase l)
    {
        // Disabling the component alone would not stop the coroutine, so StopAllCoroutines is also
        // needed to end the rotation.
        enabled = false;
        StopAllCoroutines();
    }

    private IEnumerator LookTest()
    {
        while (true)
        {
            // With no valid object or no target, it checks every 0.125 seconds instead of every
            // frame.
            if (!networkObject.IsValid || !networkedTarget)
            {
                yield return new WaitForSeconds(0.125f);
                continue;
            }

            if (Vector3.Distance(transform.position, networkedTarget.transform.position)< networkedDistanceToBeginLooking)
            {
                var lookPos = networkedTarget.transform.position - transform.position;
                lookPos = lookPos.normalized;
      
                transform.rotation =SmoothLook(((Vector3)lookPos));
                Vector3 eulerAngles = transform.localEulerAngles;
                if (eulerAngles.x > 180){eulerAngles.x -= 360;}
                if (eulerAngles.y > 180){eulerAngles.y -= 360;}
                if (eulerAngles.z > 180){eulerAngles.z -= 360;}
       
            }

            // Yielding null runs the loop once per frame.
            yield return null;
        }
    }

    [Networked]
    public float networkedRotationSpeed { get; set; } = 4;

    public Quaternion SmoothLook(Vector3 newDirection)
    {
        // Lerp's t is speed times frame time, so speed 4 with a 0.02 s frame gives t = 0.08,
        // covering 8% of the remaining turn each frame.
        return Quaternion.Lerp(transform.rotation, Quaternion.LookRotation(newDirection),
            networkedRotationSpeed *GameHandler.DELTA_TIME);
    }

    public LivingBase livingToWatch;
}
