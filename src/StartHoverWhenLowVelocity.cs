/*
 * Polls a networked item once a second, starting 0.05 s after spawn. On the state authority, once
 * the item is idle, non-kinematic and slower than 2 units per second on two consecutive checks, it
 * switches the item to hovering. SetDistanceOverGround then levels the rotation, applies the hover
 * height and enables idle rotation.
 */
using Fusion;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

[RequireComponent(typeof(BaseInteract))]
public class StartHoverWhenLowVelocity : NetworkBehaviour
{
    private Rigidbody _rigidbody;

    private BaseInteract _baseInteract;

    private RotateWhenIdle _rotateWhenIdle;

    /// <summary>
    /// True after one passing check; any failing check clears it, and so does entering hover, so
    /// the next hover needs two passes again.
    /// </summary>
    private bool _firstTimeCheckSuccessful;

    public override void Spawned()
    {
        base.Spawned();
        _rigidbody = GetComponent<Rigidbody>();
        _baseInteract = GetComponent<BaseInteract>();
        _rotateWhenIdle = GetComponentInChildren<RotateWhenIdle>();
        _firstTimeCheckSuccessful = true;

        InvokeRepeating(nameof(CheckForHover), 0.05f, 1f);
    }

    private void CheckForHover()
    {
        if (HasStateAuthority && _baseInteract.NetworkedCurrentState == BaseInteract.STATE_IDLE && !_rigidbody.isKinematic)
        {
            if (_rigidbody.linearVelocity.magnitude < 2f)
            {
                // Start hovering if and only if we pass two low velocity checks because the linear velocity sometimes is wrong on the first check
                if (!_firstTimeCheckSuccessful)
                {
                    // First low velocity check passed, wait for the next one
                    _firstTimeCheckSuccessful = true;
                    return;
                }

                _baseInteract.NetworkedCurrentState = BaseInteract.STATE_HOVERING;
                // Uses the shared default height with a 0.15 s delay.
                SetDistanceOverGround(GameHandler.INSTANCE.defaultItemHoverHeight, 0.15f);
                _firstTimeCheckSuccessful = false;
            }
            else
            {
                _firstTimeCheckSuccessful = false;
            }
        }
        else
        {
            _firstTimeCheckSuccessful = false;
        }
    }
    
    /// <summary>
    /// Can also be called directly; the rotation is reset to identity before the height and delay
    /// are forwarded to BaseInteract.
    /// </summary>
    public void SetDistanceOverGround(float pDistanceOverGround, float pDelayInSeconds)
    {
        transform.rotation = Quaternion.identity;
        _baseInteract.SetDistanceOverGround(pDistanceOverGround, pDelayInSeconds);
        _rotateWhenIdle.enabled = true;
    }
}
