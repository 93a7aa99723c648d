/*
 * Carries mod-script events between peers of a Fusion session and runs a handshake that marks a
 * player as finished initializing. Each RpcSendModEvent_* method is an RPC whose body runs on its
 * targets. There it first passes a shared counter check in RpcDoPreCheck, then hands its payload
 * to the matching RpcReceivedModEvent_* method. That method looks up a script object by id in
 * GI.globalRPCDictionary and calls its onRPCReceived with the event id, the sending player and any
 * extra payload. A repeating timer started in Spawned clears the counter, so the limit applies per
 * ten-second window.
 */
using Fusion;
using UnityEngine;
using WattleScript.Interpreter;

/// <summary>
/// Senders come in six payload shapes, each with three target sets (all peers, proxies only, state
/// authority only) and one shared receiver method.
/// </summary>
public class PlayerRPCHelper : ADVRNetworkBehaviourSimple {

    /// <summary>
    /// At most this many mod RPC bodies run per window on this instance; in a fresh window the 51st
    /// call is rejected.
    /// </summary>
    public const int MOD_RPC_MAXIMUM_PER_10_SEC = 50;
    /// <summary>
    /// Incremented wherever an RPC body runs, so it limits what this peer executes rather than what
    /// any one sender emits.
    /// </summary>
    private int _amountRPCsSentLast10Secs = 0;

    public override void Spawned()
    {
        base.Spawned();
        // The first reset fires one second after spawn and later ones every ten seconds, so calls
        // in the first second belong to a window that ends at the first reset.
        InvokeRepeating(nameof(ReduceRPCCount), 1.0f, 10.0f);
    }

    /// <summary>
    /// The three steps always leave the counter at zero: 73 caps to 50 and drops to 0, while 20
    /// stays 20, drops to -30 and is clamped to 0.
    /// </summary>
    private void ReduceRPCCount()
    {
        _amountRPCsSentLast10Secs = Mathf.Min(_amountRPCsSentLast10Secs, MOD_RPC_MAXIMUM_PER_10_SEC);
        _amountRPCsSentLast10Secs -= MOD_RPC_MAXIMUM_PER_10_SEC;
        _amountRPCsSentLast10Secs = Mathf.Max(_amountRPCsSentLast10Secs, 0);
    }

    /// <summary>
    /// Handshake request that any peer may send; its body runs only on the state authority.
    /// </summary>
    [Rpc(RpcSources.StateAuthority | RpcSources.InputAuthority | RpcSources.Proxies, RpcTargets.StateAuthority)]
    public void RpcSynPlayerAvailable()
    {
        // The ack is passed to RunWhen with a condition on the state authority's own
        // GI.playerController reporting that it has finished initializing.
        RunWhen(() => GI.playerController.isFinishedInitializing, () =>
        {
            // Runner.LocalPlayer here is the state authority's player, so receivers mark that
            // player as ready, not the requester.
            RpcAckPlayerAvailable(Runner.LocalPlayer);
        });
    }

    /// <summary>
    /// Only the state authority may send this, and all peers are targets, so every machine sets the
    /// flag in its own copy of the player.
    /// </summary>
    [Rpc(RpcSources.StateAuthority, RpcTargets.StateAuthority | RpcTargets.InputAuthority | RpcTargets.Proxies)]
    public void RpcAckPlayerAvailable(PlayerRef pSource)
    {
        ADVRLogger.Log("SOURCE: " + pSource.ToString() + " " + Runner.LocalPlayer.ToString());
        GI.GetPlayerById(pSource).playerController.isFinishedInitializing = true;
    }

    /// <summary>
    /// Returns false once more than MOD_RPC_MAXIMUM_PER_10_SEC calls have been counted since the
    /// last reset.
    /// </summary>
    public bool RpcDoPreCheck()
    {
        // The increment comes before the check, so rejected calls also count toward the window.
        _amountRPCsSentLast10Secs += 1;
        if (_amountRPCsSentLast10Secs > MOD_RPC_MAXIMUM_PER_10_SEC)
        {
            ADVRLogger.LogError("Could not send modding RPC, because we are going over the RPC Limit!");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Targets every peer. The sender passed on to the script is info.Source as Fusion fills it in,
    /// not the pSource argument.
    /// </summary>
    [Rpc(RpcSources.StateAuthority | RpcSources.InputAuthority | RpcSources.Proxies, RpcTargets.StateAuthority | RpcTargets.InputAuthority | RpcTargets.Proxies)]
    public void RpcSendModEvent_ToAll_Simple(int pId, PlayerRef pSource, RpcInfo info = default)
    {
        if(RpcDoPreCheck())
            RpcReceivedModEvent_Simple(pId, info.Source);
    }

    /// <summary>
    /// Proxies are peers that hold neither state nor input authority over this object, so neither
    /// authority runs this body.
    /// </summary>
    [Rpc(RpcSources.StateAuthority | RpcSources.InputAuthority | RpcSources.Proxies, RpcTargets.Proxies)]
    public void RpcSendModEvent_ToProxies_Simple(int pId, PlayerRef pSource, RpcInfo info = default)
    {
        if (RpcDoPreCheck())
            RpcReceivedModEvent_Simple(pId, info.Source);
    }

    /// <summary>
    /// Only the state authority runs this body, so only its scripts see the event.
    /// </summary>
    [Rpc(RpcSources.StateAuthority | RpcSources.InputAuthority | RpcSources.Proxies, RpcTargets.StateAuthority)]
    public void RpcSendModEvent_ToAuthority_Simple(int pId, PlayerRef pSource, RpcInfo info = default)
    {
        if (RpcDoPreCheck())
            RpcReceivedModEvent_Simple(pId, info.Source);
    }

    /// <summary>
    /// An id with no entry in GI.globalRPCDictionary is dropped without logging, after the rate
    /// check has already counted it.
    /// </summary>
    public void RpcReceivedModEvent_Simple(int pId, PlayerRef pSourcePlayer)
    {
        if(GI.globalRPCDictionary.TryGetValue(pId, out var scriptClass))
        {
            // Simple events carry no event id, so the script receives 0 followed by the sender's
            // player object.
            scriptClass.Execute("onRPCReceived", 0, GI.GetPlayerById(pSourcePlayer));
        }
    }

    [Rpc(RpcSources.StateAuthority | RpcSources.InputAuthority | RpcSources.Proxies, RpcTargets.StateAuthority | RpcTargets.InputAuthority | RpcTargets.Proxies)]
    public void RpcSendModEvent_ToAll_WithId(int pId, byte pEventId, PlayerRef pSource, RpcInfo info = default)
    {
        // Same routing and rate check as the Simple variants; the byte event id is passed through
        // unchanged.
        if (RpcDoPreCheck())
            RpcReceivedModEvent_WithId(pId, pEventId, info.Source);
    }

    [Rpc(RpcSources.StateAuthority | RpcSources.InputAuthority | RpcSources.Proxies, RpcTargets.Proxies)]
    public void RpcSendModEvent_ToProxies_WithId(int pId, byte pEventId, PlayerRef pSource, RpcInfo info = default)
    {
        if (RpcDoPreCheck())
            RpcReceivedModEvent_WithId(pId, pEventId, info.Source);
    }

    [Rpc(RpcSources.StateAuthority | RpcSources.InputAuthority | RpcSources.Proxies, RpcTargets.StateAuthority)]
    public void RpcSendModEvent_ToAuthority_WithId(int pId, byte pEventId, PlayerRef pSource, RpcInfo info = default)
    {
        if (RpcDoPreCheck())
            RpcReceivedModEvent_WithId(pId, pEventId, info.Source);
    }

    public void RpcReceivedModEvent_WithId(int pId, byte pEventId, PlayerRef pSourcePlayer)
    {
        if (GI.globalRPCDictionary.TryGetValue(pId, out var scriptClass))
        {
            // The script sees the event id and the sender, with no further arguments.
            scriptClass.Execute("onRPCReceived", pEventId, GI.GetPlayerById(pSourcePlayer));
        }
    }

    [Rpc(RpcSources.StateAuthority | RpcSources.InputAuthority | RpcSources.Proxies, RpcTargets.StateAuthority | RpcTargets.InputAuthority | RpcTargets.Proxies)]
    public void RpcSendModEvent_ToAll_WithIdAndPos(int pId, byte pEventId, Vector3 pPosition, PlayerRef pSource, RpcInfo info = default)
    {
        // The position comes after the event id and the sender in the script call.
        if (RpcDoPreCheck())
            RpcReceivedModEvent_WithIdAndPos(pId, pEventId, pPosition, info.Source);
    }

    [Rpc(RpcSources.StateAuthority | RpcSources.InputAuthority | RpcSources.Proxies, RpcTargets.Proxies)]
    public void RpcSendModEvent_ToProxies_WithIdAndPos(int pId, byte pEventId, Vector3 pPosition, PlayerRef pSource, RpcInfo info = default)
    {
        if (RpcDoPreCheck())
            RpcReceivedModEvent_WithIdAndPos(pId, pEventId, pPosition, info.Source);
    }

    [Rpc(RpcSources.StateAuthority | RpcSources.InputAuthority | RpcSources.Proxies, RpcTargets.StateAuthority)]
    public void RpcSendModEvent_ToAuthority_WithIdAndPos(int pId, byte pEventId, Vector3 pPosition, PlayerRef pSource, RpcInfo info = default)
    {
        if (RpcDoPreCheck())
            RpcReceivedModEvent_WithIdAndPos(pId, pEventId, pPosition, info.Source);
    }

    public void RpcReceivedModEvent_WithIdAndPos(int pId, byte pEventId, Vector3 pPosition, PlayerRef pSourcePlayer)
    {
        if (GI.globalRPCDictionary.TryGetValue(pId, out var scriptClass))
        {
            // The argument order is event id, sender, position; scripts handling several shapes
            // must tell them apart by argument count or event id.
            scriptClass.Execute("onRPCReceived", pEventId, GI.GetPlayerById(pSourcePlayer), pPosition);
        }
    }

    [Rpc(RpcSources.StateAuthority | RpcSources.InputAuthority | RpcSources.Proxies, RpcTargets.StateAuthority | RpcTargets.InputAuthority | RpcTargets.Proxies)]
    public void RpcSendModEvent_ToAll_WithIdAndNetObj(int pId, byte pEventId, NetworkObject pNetObj, PlayerRef pSource, RpcInfo info = default)
    {
        // The NetworkObject reference is serialized by Fusion and reaches the script after the
        // sender.
        if (RpcDoPreCheck())
            RpcReceivedModEvent_WithIdAndNetObj(pId, pEventId, pNetObj, info.Source);
    }

    [Rpc(RpcSources.StateAuthority | RpcSources.InputAuthority | RpcSources.Proxies, RpcTargets.Proxies)]
    public void RpcSendModEvent_ToProxies_WithIdAndNetObj(int pId, byte pEventId, NetworkObject pNetObj, PlayerRef pSource, RpcInfo info = default)
    {
        if (RpcDoPreCheck())
            RpcReceivedModEvent_WithIdAndNetObj(pId, pEventId, pNetObj, info.Source);
    }

    [Rpc(RpcSources.StateAuthority | RpcSources.InputAuthority | RpcSources.Proxies, RpcTargets.StateAuthority)]
    public void RpcSendModEvent_ToAuthority_WithIdAndNetObj(int pId, byte pEventId, NetworkObject pNetObj, PlayerRef pSource, RpcInfo info = default)
    {
        if (RpcDoPreCheck())
            RpcReceivedModEvent_WithIdAndNetObj(pId, pEventId, pNetObj, info.Source);
    }

    public void RpcReceivedModEvent_WithIdAndNetObj(int pId, byte pEventId, NetworkObject pNetObj, PlayerRef pSourcePlayer)
    {
        if (GI.globalRPCDictionary.TryGetValue(pId, out var scriptClass))
        {
            // The same handler name, onRPCReceived, serves every payload shape.
            scriptClass.Execute("onRPCReceived", pEventId, GI.GetPlayerById(pSourcePlayer), pNetObj);
        }
    }

    [Rpc(RpcSources.StateAuthority | RpcSources.InputAuthority | RpcSources.Proxies, RpcTargets.StateAuthority | RpcTargets.InputAuthority | RpcTargets.Proxies)]
    public void RpcSendModEvent_ToAll_WithIdPosAndNetObj(int pId, byte pEventId, Vector3 pPosition, NetworkObject pNetObj, PlayerRef pSource, RpcInfo info = default)
    {
        // The position comes before the network object both in the signature and in the script
        // call.
        if (RpcDoPreCheck())
            RpcReceivedModEvent_WithIdPosAndNetObj(pId, pEventId, pPosition, pNetObj, info.Source);
    }

    [Rpc(RpcSources.StateAuthority | RpcSources.InputAuthority | RpcSources.Proxies, RpcTargets.Proxies)]
    public void RpcSendModEvent_ToProxies_WithIdPosAndNetObj(int pId, byte pEventId, Vector3 pPosition, NetworkObject pNetObj, PlayerRef pSource, RpcInfo info = default)
    {
        if (RpcDoPreCheck())
            RpcReceivedModEvent_WithIdPosAndNetObj(pId, pEventId, pPosition, pNetObj, info.Source);
    }

    [Rpc(RpcSources.StateAuthority | RpcSources.InputAuthority | RpcSources.Proxies, RpcTargets.StateAuthority)]
    public void RpcSendModEvent_ToAuthority_WithIdPosAndNetObj(int pId, byte pEventId, Vector3 pPosition, NetworkObject pNetObj, PlayerRef pSource, RpcInfo info = default)
    {
        if (RpcDoPreCheck())
            RpcReceivedModEvent_WithIdPosAndNetObj(pId, pEventId, pPosition, pNetObj, info.Source);
    }

    public void RpcReceivedModEvent_WithIdPosAndNetObj(int pId, byte pEventId, Vector3 pPosition, NetworkObject pNetObj, PlayerRef pSourcePlayer)
    {
        if (GI.globalRPCDictionary.TryGetValue(pId, out var scriptClass))
        {
            // The script gets event id, sender, position and network object in that order.
            scriptClass.Execute("onRPCReceived", pEventId, GI.GetPlayerById(pSourcePlayer), pPosition, pNetObj);
        }
    }

    /// <summary>
    /// The string senders are internal, unlike the other senders, so only code in the same assembly
    /// can call them.
    /// </summary>
    [Rpc(RpcSources.StateAuthority | RpcSources.InputAuthority | RpcSources.Proxies, RpcTargets.StateAuthority | RpcTargets.InputAuthority | RpcTargets.Proxies)]
    internal void RpcSendModEvent_ToAll_WithIdAndString(int pId, byte pEventId, string pString, PlayerRef pSource, RpcInfo info = default)
    {
        if (RpcDoPreCheck())
            RpcReceivedModEvent_WithIdString(pId, pEventId, pString, info.Source);
    }

    [Rpc(RpcSources.StateAuthority | RpcSources.InputAuthority | RpcSources.Proxies, RpcTargets.StateAuthority)]
    internal void RpcSendModEvent_ToAuthority_WithIdAndString(int pId, byte pEventId, string pString, PlayerRef pSource, RpcInfo info = default)
    {
        // Only the state authority runs this body.
        if (RpcDoPreCheck())
            RpcReceivedModEvent_WithIdString(pId, pEventId, pString, info.Source);
    }

    [Rpc(RpcSources.StateAuthority | RpcSources.InputAuthority | RpcSources.Proxies, RpcTargets.Proxies)]
    internal void RpcSendModEvent_ToProxies_WithIdAndString(int pId, byte pEventId, string pString, PlayerRef pSource, RpcInfo info = default)
    {
        if (RpcDoPreCheck())
            RpcReceivedModEvent_WithIdString(pId, pEventId, pString, info.Source);
    }

    /// <summary>
    /// The receiver's name drops the "And" used by its senders; the script gets event id, sender
    /// and then the string.
    /// </summary>
    public void RpcReceivedModEvent_WithIdString(int pId, byte pEventId, string pString, PlayerRef pSourcePlayer)
    {
        if (GI.globalRPCDictionary.TryGetValue(pId, out var scriptClass))
        {
            scriptClass.Execute("onRPCReceived", pEventId, GI.GetPlayerById(pSourcePlayer), pString);
        }
    }
}
