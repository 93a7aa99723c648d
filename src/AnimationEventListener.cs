using System;
using UnityEngine;

/// <summary>
/// Receives the events an animation clip fires on this object and passes their name on to code.
/// </summary>
public class AnimationEventListener : MonoBehaviour
{
    public event Action<string> OnAnimationEvent;

    /// <summary>
    /// The function the clips' animation events call, with the event name as argument.
    /// </summary>
    public void TriggerAnimationEvent(string type)
    {
        OnAnimationEvent?.Invoke(type);
    }
}
