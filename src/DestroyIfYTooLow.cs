/*
 * Checks every ten seconds whether the object has fallen below a height of -500. If so, and if
 * this peer holds valid state authority over its NetworkObject, it despawns the object.
 */
using System.Collections;
using Fusion;
using UnityEngine;

[DisallowMultipleComponent]
public class DestroyIfYTooLow : NetworkBehaviour
{
    private void Start()
    {
        StartCoroutine(PeriodicCheck());
    }

    private IEnumerator PeriodicCheck()
    {
        while (true)
        {
            yield return new WaitForSeconds(10f);
            // A low object on a peer without authority keeps looping. The despawn happens only on
            // the authority peer.
            if (transform.position.y < -500f)
            {
                NetworkObject networkObject = GetComponent<NetworkObject>();
                if (networkObject != null && networkObject.IsValid && networkObject.HasStateAuthority)
                {
                    break;
                }
            }
        }
        Runner.Despawn(GetComponent<NetworkObject>());
    }
}
