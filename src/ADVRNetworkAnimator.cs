using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;


[RequireComponent(typeof(Animator))]
public class ADVRNetworkAnimator : NetworkBehaviour
{
    [Serializable]
    public class CooldownSetting
    {
        public string[] parametersToCheck;
        public float    timeToPrevent = 0.7f;
    }
    
    /// <summary>
    /// 255 is reserved to mark a Play call, so parameter indices use the lower byte values.
    /// </summary>
    public const byte INDEX_FOR_ANIMATOR_PLAY = 255;

    public CooldownSetting[] cooldownSettings;
    
    private Animator    _animator;
    private List<string> _activeCooldowns = new List<string>();
    private float       _timeSpawned;

    /// <summary>
    /// Sends an RPC call for everyone to call SetTrigger(..) on their animator. 
    /// </summary>
    /// <param name="pTrigger">Name of the trigger to set.</param>
    public void SetTrigger(string pTrigger)
    {
        // Triggers have no value, so the payload is always 0.
        byte index = GetAnimationParameterIndex(pTrigger);
        RpcSendAnimationInfo(index, 0, Runner.LocalPlayer);
    }

    /// <summary>
    /// Sends an RPC call for everyone to call SetBool(..) on their animator. 
    /// </summary>
    /// <param name="pBool">Name of the bool to set.</param>
    /// <param name="pValue">Value to set.</param>
    public void SetBool(string pBool, bool pValue)
    {
        // Sending happens only when the local value differs. The sender's own animator is updated
        // when the RPC reaches it, because the targets include the sender.
        if (_animator.GetBool(pBool) != pValue)
        {
            byte index = GetAnimationParameterIndex(pBool);
            // Bools travel as 0 or 1, and the receiver treats any nonzero value as true.
            RpcSendAnimationInfo(index, Convert.ToInt32(pValue), Runner.LocalPlayer);
        }
    }

    /// <summary>
    /// Sends an RPC call for everyone to call SetFloat(..) on their animator.
    /// </summary>
    /// <param name="pFloat">Name of the float to set.</param>
    /// <param name="pValue">Value to set.</param>
    public void SetFloat(string pFloat, float pValue)
    {
        if (!Mathf.Approximately(_animator.GetFloat(pFloat), pValue))
        {
            byte index = GetAnimationParameterIndex(pFloat);
            // The float travels as its exact 32-bit pattern inside the int payload and is restored
            // bit for bit.
            RpcSendAnimationInfo(index, BitConverter.SingleToInt32Bits(pValue), Runner.LocalPlayer);
        }
    }

    /// <summary>
    /// Sends an RPC call for everyone to call SetInt(..) on their animator.
    /// </summary>
    /// <param name="pInt">Name of the int to set.</param>
    /// <param name="pValue">The value to set.</param>
    public void SetInt(string pInt, int pValue)
    {
        if (_animator.GetInteger(pInt) != pValue)
        {
            byte index = GetAnimationParameterIndex(pInt);
            RpcSendAnimationInfo(index, pValue, Runner.LocalPlayer);
        }
    }

    public void Play(int stateNameHash)
    {
        RpcSendAnimationInfo(INDEX_FOR_ANIMATOR_PLAY, stateNameHash, Runner.LocalPlayer);
    }

    private byte GetAnimationParameterIndex(string pName)
    {
        for (int i = 0; i < _animator.parameters.Length; i++)
        {
            if (_animator.parameters[i].name == pName)
                return (byte)i;
        }
        
        ADVRLogger.LogError("Animation " + pName + " could not be found. Maybe you specified the wrong name?", null);
        return 0;
    }

    /// <summary>
    /// With TickAligned off, the call runs on arrival instead of waiting for its tick.
    /// </summary>
    [Rpc(RpcSources.All, RpcTargets.All, TickAligned = false)]
    private void RpcSendAnimationInfo(byte pAnimationIndex, int pPayload, PlayerRef pSource)
    {
        // Play calls skip the cooldown checks and apply even while a cooldown is active.
        if (pAnimationIndex == INDEX_FOR_ANIMATOR_PLAY)
        {
            _animator.Play(pPayload);
            return;
        }
        
        // An index beyond this animator's parameter count is ignored.
        if (pAnimationIndex >= _animator.parameters.Length)
            return;
        
        AnimatorControllerParameter animatorControllerParameter = _animator.parameters[pAnimationIndex];

        // Start cooldown, because a non-master client won't be able to enter that state now.
        // This is done to prevent that kind of de-sync
        if (pSource == Runner.LocalPlayer)
        {
            // A local change starts a cooldown for every parameter in each group that lists the
            // changed one, not just for the changed parameter.
            foreach (CooldownSetting cooldownSetting in cooldownSettings)
            {
                if (cooldownSetting.parametersToCheck.Contains(animatorControllerParameter.name))
                {
                    foreach (string setting in cooldownSetting.parametersToCheck)
                    {
                        StartCoroutine(DoCooldownFor(setting, cooldownSetting.timeToPrevent));
                    }
                }
            }
        }
        else
        {
            // This is an attempt to prevent a rare race condition:
            // - Master client enters state and sends an RPC
            // - Non-master client is about to enter the requested state, but the RPC is received too early
            // - Non-master client will always be in the state we assume the master client to be,
            // while actually being in another state
            if (_activeCooldowns.Contains(animatorControllerParameter.name))
            {
                // A blocked remote change is dropped, not queued, so it is never applied later.
                ADVRLogger.Log("[DEBUG] Prevented animation playing from other player RPC");
                return;
            }
        }


        switch (animatorControllerParameter.type)
        {
            case AnimatorControllerParameterType.Float:
            {
                float value = BitConverter.Int32BitsToSingle(pPayload);
                _animator.SetFloat(animatorControllerParameter.name, value);
                break;
            }
            case AnimatorControllerParameterType.Bool:
            {
                bool value = Convert.ToBoolean(pPayload);
                _animator.SetBool(animatorControllerParameter.name, value);
                break;
            }
            case AnimatorControllerParameterType.Int:
            {
                _animator.SetInteger(animatorControllerParameter.name, pPayload);
                break;
            }
            case AnimatorControllerParameterType.Trigger:
            {
                _animator.SetTrigger(animatorControllerParameter.name);
                break;
            }
        }
    }

    /// <summary>
    /// _activeCooldowns is a list, so overlapping cooldowns add duplicate entries. Each removal
    /// drops only one, so a name stays blocked until its last cooldown ends.
    /// </summary>
    private IEnumerator DoCooldownFor(string pCooldownName, float pTime)
    {
        _activeCooldowns.Add(pCooldownName);
        yield return new WaitForSeconds(pTime);
        _activeCooldowns.Remove(pCooldownName);
    }

    public override void Spawned()
    {
        _timeSpawned = Time.time;
        base.Spawned();
    }

    private void Awake()
    {
        _animator = GetComponent<Animator>();
    }
}
