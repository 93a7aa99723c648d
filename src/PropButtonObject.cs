/*
 * Provides the networked logic of a pressable button. Any peer can send RpcButtonPressed, and
 * every peer drops it while the button is disabled or still cooling down, then records the time
 * and raises both the C# event and the UnityEvent.
 */
using System;
using Fusion;
using UnityEngine;
using UnityEngine.Events;

public class PropButtonObject : ADVRNetworkBehaviourSimple
{
    public UnityEvent OnClickedEvent;
    public event Action OnClicked;
    public float timeBetweenClicks = 0.5f;

    [Networked] public float networkedLastClickTime { get; set; }

    private bool _enabled = true;
    private PropButtonMovePart _propButtonMovePart;

    public override void Spawned()
    {
        base.Spawned();
        _propButtonMovePart = GetComponent<PropButtonMovePart>();
    }

    public void SetButtonEnabled(bool enabled)
    {
        _enabled = enabled;
    }

    [Rpc(sources: RpcSources.All, targets: RpcTargets.All)]
    public void RpcButtonPressed()
    {
        if (!_enabled)
        {
            return;
        }

        // Example: with a cooldown of 0.5 and the last click at 10.0, a press at 10.3 is ignored
        // and one at 10.6 is accepted.
        if (Time.time - networkedLastClickTime < timeBetweenClicks)
        {
            return;
        }

        networkedLastClickTime = Time.time;
        OnClicked?.Invoke();
        OnClickedEvent?.Invoke();
    }
}
