/*
 * Runs only on peers without state authority. After a 1.5 second wait it finds the world generator
 * covering this object's position and asks it to update the object's material for that position's
 * TG.
 */
using System.Collections;
using System.Collections.Generic;
using Fusion;
using Photon.Voice.Fusion;
using UnityEngine;
using UnityEngine.Scripting;
using Random = UnityEngine.Random;

public class ADVRNetworkUpdateMaterial : NetworkBehaviour
{
    public override void Spawned()
    {
        base.Spawned();

        if (!HasStateAuthority)
        {
            StartCoroutine(UpdateMaterialAfterDelay());
        }
    }
    
    private IEnumerator UpdateMaterialAfterDelay()
    {
        yield return new WaitForSeconds(1.5f);
        
        WorldGeneratorEvolved obtainedGenerator = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position);

        // Authority is checked again because it may have changed during the wait. A missing
        // GameHandler, or no generator at this position, skips the update without logging.
        if (!HasStateAuthority && GameHandler.INSTANCE != null && obtainedGenerator != null)
        {
            obtainedGenerator.UpdateMat(gameObject, obtainedGenerator.GetTGAtRealPos(transform.gameObject.transform.position), false);
        }
    }
}
