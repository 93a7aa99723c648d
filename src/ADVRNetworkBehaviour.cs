using System;
using System.Collections;
using System.Threading.Tasks;
using Fusion;
using UnityEngine;

/// <summary>
/// Base for networked objects that can take state authority from other players, with a cooldown
/// between requests and a networked lock that blocks any switch.
/// </summary>
public class ADVRNetworkBehaviour : NetworkBehaviour, IStateAuthorityChanged
{
    public delegate void OnStateAuthorityEvent();
    public event OnStateAuthorityEvent AuthorityLost;
    public event OnStateAuthorityEvent AuthorityGained;

    [Header("Network Behaviour")]
    public float timeBetweenStateAuthoritySwitch = 0.33f;

    private float _lastTimeStateAuthoritySwitch;

    [Networked]
    private NetworkBool networkedAuthorityLocked { get; set; }

    [NonSerialized]
    public NetworkObject networkObject;

    public GameHandler GI => GameHandler.INSTANCE;

    public override void Spawned()
    {
        base.Spawned();
        networkObject = GetComponent<NetworkObject>();
        // Starting the cooldown at spawn means no switch request is sent in the first
        // timeBetweenStateAuthoritySwitch seconds unless ignoreTime is set.
        _lastTimeStateAuthoritySwitch = Time.time;
    }

    public float GetLastTimeStateAuthoritySwitch()
    {
        return _lastTimeStateAuthoritySwitch;
    }

    public bool IsValid()
    {
        return networkObject && networkObject.IsValid;
    }

    /// <summary>
    /// Returns true only when a request was sent; authority arrives later through
    /// StateAuthorityChanged, so callers must not assume they hold it yet.
    /// </summary>
    public virtual bool TrySwitchStateAuthority(bool ignoreTime = false)
    {
        if (HasStateAuthority)
        {
            return false;
        }

        if (networkedAuthorityLocked)
        {
            return false;
        }

        if (!networkObject || !networkObject.IsValid)
        {
            return false;
        }

        // With the default 0.33 s, a request at 10.0 s blocks the next one until just after 10.33
        // s.
        var canRequest = Time.time - _lastTimeStateAuthoritySwitch > timeBetweenStateAuthoritySwitch || ignoreTime;

        if (!HasStateAuthority && canRequest)
        {
            // The cooldown restarts on every request sent, whether or not authority is granted.
            _lastTimeStateAuthoritySwitch = Time.time;
            networkObject.RequestStateAuthority();
            return true;
        }

        return false;
    }

    public void TrySwitchInputAuthority()
    {
        if (networkedAuthorityLocked)
        {
            return;
        }

        if (!HasStateAuthority)
        {
            ADVRLogger.LogError("Can't switch Input Authority if we do not have State Authority!");
            return;
        }

        // Input authority can only be assigned by the state authority holder, hence the check
        // above.
        networkObject.AssignInputAuthority(Runner.LocalPlayer);
    }

    /// <summary>
    /// Runs the action at once if we hold authority; otherwise requests it and runs the action once
    /// it arrives. If the request is refused by cooldown, lock or invalid object, the action is
    /// dropped silently.
    /// </summary>
    public void RunActionAsAuthorityOrRequestSwitch(Action OnAuthoritySwitch, bool ignoreTime = false,
        bool requestInputAuthority = false)
    {
        if (networkedAuthorityLocked)
        {
            return;
        }

        if (HasStateAuthority)
        {
            OnAuthoritySwitch?.Invoke();
            return;
        }

        if (!CanStartCoroutine())
        {
            return;
        }

        if (TrySwitchStateAuthority(ignoreTime))
        {
            StartCoroutine(SwitchAuthority());
            return;
        }

        IEnumerator SwitchAuthority()
        {
            // 2 Seconds threshold
            var time = 0f;

            // Gives up after about 2 seconds of frame time; the action then never runs.
            while (!HasStateAuthority && time < 2f)
            {
                time += Time.deltaTime;
                yield return null;
            }

            // Attempted even on timeout; TrySwitchInputAuthority then only logs an error.
            if (requestInputAuthority)
            {
                TrySwitchInputAuthority();
            }

            if (HasStateAuthority)
            {
                OnAuthoritySwitch?.Invoke();
            }
        }
    }

    /// <summary>
    /// Implemented by children, called when authority is first gained.
    /// For most network systems this matches the Fusion StateAuthority.
    /// </summary>
    public virtual void StateAuthorityGained()
    {
    }

    /// <summary>
    /// Implemented by children all, called when authority is first lost.
    /// For most network systems this matches the Fusion StateAuthority.
    /// </summary>
    public virtual void StateAuthorityLost()
    {
    }

    /// <summary>
    /// Fires the virtual hook before the event, so subclasses react before outside listeners.
    /// </summary>
    public virtual void StateAuthorityChanged()
    {
        if (HasStateAuthority)
        {
            StateAuthorityGained();
            AuthorityGained?.Invoke();
        }
        else
        {
            StateAuthorityLost();
            AuthorityLost?.Invoke();
        }
    }

    /// <summary>
    /// WARNING: If you do not have state authority, this will not do anything.
    /// </summary>
    public async void DespawnAfter(float timeInSeconds)
    {
        // Task.Delay runs on wall-clock time, not Time.time, so pausing or time scale does not
        // stretch it. Fractions below 1 ms are truncated.
        await Task.Delay((int)(timeInSeconds * 1000));

        // The component or object may have been destroyed or despawned during the wait.
        if (!this || !networkObject || !networkObject.IsValid)
        {
            return;
        }

        if (!HasStateAuthority)
        {
            return;
        }

        Runner.Despawn(networkObject);
    }

    /// <summary>
    /// Run action when the network object is valid
    /// </summary>
    /// <param name="action"></param>
    public void RunWhenValid(Action action)
    {
        if (!CanStartCoroutine())
        {
            return;
        }

        StartCoroutine(RunWhenRoutine(() => networkObject != null && networkObject.IsValid, action));
    }

    /// <summary>
    /// Run action when the codition is met.
    /// </summary>
    /// <param name="condition">Expected function to return true</param>
    /// <param name="action">Action to call when the condition is met</param>
    public void RunWhen(Func<bool> condition, Action action)
    {
        if (!CanStartCoroutine())
        {
            return;
        }

        StartCoroutine(RunWhenRoutine(condition, action));
    }

    /// <summary>
    /// Run action in X amount of seconds.
    /// </summary>
    /// <param name="timeInSecs">Seconds to wait</param>
    /// <param name="action">Action to call after the time has passed.</param>
    public void RunInSeconds(float timeInSecs, Action action)
    {
        if (!CanStartCoroutine())
        {
            return;
        }

        StartCoroutine(Run());
        return;

        IEnumerator Run()
        {
            yield return new WaitForSeconds(timeInSecs);
            action?.Invoke();
        }
    }

    /// <summary>
    /// Run action in X amount of ticks.
    /// </summary>
    /// <param name="ticks">Ticks to wait</param>
    /// <param name="action">Action to call after the time has passed.</param>
    public void RunInTicks(int ticks, Action action)
    {
        if (!CanStartCoroutine())
        {
            return;
        }

        StartCoroutine(Run());

        IEnumerator Run()
        {
            // Counts rendered frames, not Fusion simulation ticks; zero or negative ticks still
            // waits one frame before running.
            for (var i = 0; i < ticks; i++)
            {
                yield return null;
            }

            action?.Invoke();
        }
    }

    //Helpers
    private IEnumerator RunWhenRoutine(Func<bool> condition, Action action)
    {
        // The condition is polled once per frame and may never become true, leaving the coroutine
        // alive until the GameObject is disabled or destroyed.
        yield return new WaitUntil(condition);
        action?.Invoke();
    }

    private bool CanStartCoroutine()
    {
        // StartCoroutine fails on an inactive GameObject, so callers get a warning and nothing
        // runs.
        if (gameObject.activeInHierarchy)
        {
            return true;
        }

        ADVRLogger.LogWarning("Can't start coroutine on inactive GameObject '" + name + "'!");
        return false;
    }

    public void LockAuthority()
    {
        networkedAuthorityLocked = true;
    }

    public void UnlockAuthority()
    {
        networkedAuthorityLocked = false;
    }
}
