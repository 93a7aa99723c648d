/*
 * Adds helpers for networked objects: a delayed despawn that a proxy hands to the state authority
 * through an RPC, and coroutines that run an action when a condition holds, after some seconds, or
 * once an object of a type exists. Each coroutine helper first checks that the GameObject is
 * active and logs a warning instead.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using Fusion;
using UnityEngine;

public class ADVRNetworkBehaviourSimple : NetworkBehaviour
{
    [NonSerialized]
    public NetworkObject networkObject;

    public GameHandler GI => GameHandler.INSTANCE;

    public override void Spawned()
    {
        base.Spawned();
        networkObject = GetComponent<NetworkObject>();
    }

    /// <summary>
    /// Seconds are truncated to whole milliseconds, so 1.5 waits 1500 ms; the wait runs on a task,
    /// not a coroutine, so disabling the object does not stop it.
    /// </summary>
    public async void DespawnAfter(float pTimeInSeconds)
    {
        await Task.Delay((int)(pTimeInSeconds * 1000));
        // Unity's overloaded == also catches a component destroyed during the wait.
        if(this == null || networkObject == null || !networkObject.IsValid)
            return;
        if (!HasStateAuthority) {
            // A proxy cannot despawn, so it asks the state authority, which waits one more second
            // before despawning.
            RpcSendDespawnEvent();
            return;
        }
        Runner.Despawn(networkObject);
    }

    [Rpc(RpcSources.Proxies, RpcTargets.StateAuthority, TickAligned = false)]
    private void RpcSendDespawnEvent() {
        DespawnAfter(1f);
    }

    public void RunWhenValid(Action action)
    {
        if (!CanStartCoroutine())
        {
            return;
        }

        StartCoroutine(RunWhenRoutine(() => networkObject != null && networkObject.IsValid, action));
    }

    public void RunWhen(Func<bool> condition, Action action)
    {
        if (!CanStartCoroutine())
        {
            return;
        }

        StartCoroutine(RunWhenRoutine(condition, action));
    }
    
    private IEnumerator RunWhenRoutine(Func<bool> condition, Action action)
    {
        yield return new WaitUntil(condition);
        action?.Invoke();
    }
    
    public void RunInSeconds(Action action, float timeInSecs)
    {
        if (!CanStartCoroutine())
        {
            return;
        }
        StartCoroutine(Run());
        IEnumerator Run()
        {
            yield return new WaitForSeconds(timeInSecs);
            action?.Invoke();
        }
    }

    public void WaitUntilFindObjectOfType(Type type, Action<UnityEngine.Object> action)
    {
        if (!CanStartCoroutine())
        {
            return;
        }

        StartCoroutine(Wait());
        IEnumerator Wait()
        {
            // Searches once before waiting, so an existing object runs the action at once;
            // otherwise it polls every 0.1 seconds until one appears.
            var obj = FindAnyObjectByType(type);
            while (obj == null)
            {
                yield return new WaitForSeconds(0.1f); 
                obj = FindAnyObjectByType(type);
            }
            action?.Invoke(obj);
        }
    }

    private bool CanStartCoroutine()
    {
        if (gameObject.activeInHierarchy)
        {
            return true;
        }

        ADVRLogger.LogWarning("Can't start coroutine on inactive GameObject '" + name + "'!");
        return false;
    }
}
