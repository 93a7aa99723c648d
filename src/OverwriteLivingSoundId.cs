/*
 * Overwrites livingSoundId on the LivingBase of this same object, using a value set in the
 * inspector.
 */
using System.Collections;
using Fusion;

public class OverwriteLivingSoundId : NetworkBehaviour
{
    public string livingSoundId;

    private IEnumerator DelayedStart()
    {
        // The assignment runs one frame after Spawned.
        yield return null;
        GetComponent<LivingBase>().livingSoundId = livingSoundId;
    }

    public override void Spawned()
    {
        base.Spawned();
        StartCoroutine(DelayedStart());
    }
}
