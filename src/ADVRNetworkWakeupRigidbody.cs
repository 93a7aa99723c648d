/*
 * Wakes this object's Rigidbody when the watched LivingBase raises its networked death event, so a
 * sleeping body starts simulating again. Only the state-authority peer acts on the event.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Fusion;

[RequireComponent(typeof(Rigidbody))]
public class ADVRNetworkWakeupRigidbody : NetworkBehaviour
{
    public LivingBase objectToWatch;

    private Rigidbody _rigidbody;
    
    public override void Spawned()
    {
        base.Spawned();

        _rigidbody = GetComponent<Rigidbody>();
        
        StartCoroutine(RegisterDeathEventAfterDelay());
    }
    
    private void ObjectToWatch_DeathEventNetwork(LivingBase l)
    {
        if (_rigidbody != null && HasStateAuthority)
        {
            _rigidbody.WakeUp();
        }
    }
    
    private IEnumerator RegisterDeathEventAfterDelay()
    {
        // objectToWatch is read once, half a second after Spawned, so assigning it later never
        // subscribes the handler.
        yield return new WaitForSeconds(0.5f);
        
        if (objectToWatch != null)
        {
            objectToWatch.DeathEventNetwork += ObjectToWatch_DeathEventNetwork;
        }
    }
}
