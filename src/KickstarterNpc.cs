/*
 * Networked home-base NPC whose model shows only while its identifier matches the story handler's
 * current kickstarter NPC. The state-authority peer subscribes to changes and sets the networked
 * Visible flag; every peer applies Visible to the first child through the change callback, and
 * once on spawn.
 */
using Fusion;
using UnityEngine;

public partial class KickstarterNpc : ADVRNetworkBehaviourSimple
{
    [Header("Settings")]
    public string identifier;

    private GameObject _model;
    /// <summary>
    /// Only the authority subscribes, so Despawned unsubscribes only when this is set.
    /// </summary>
    private bool _registeredEvents;
    [Networked, OnChangedRender(nameof(OnVisibilityChanged))] public NetworkBool Visible { get; set; }

    public override void Spawned()
    {
        base.Spawned();
        _model = transform.GetChild(0).gameObject;
        if (HasStateAuthority)
        {
            HomeBaseStoryHandler handler = GameHandler.INSTANCE.homeBaseStoryHandler;
            handler.OnKickstarterNpcChanged += ChangedNpcVisibility;
            _registeredEvents = true;
            ChangedNpcVisibility(handler.KickstarterNpc);
        }
        OnVisibilityChanged();
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        base.Despawned(runner, hasState);
        if(!_registeredEvents) return;
        GameHandler.INSTANCE.homeBaseStoryHandler.OnKickstarterNpcChanged -= ChangedNpcVisibility;
    }

    private void ChangedNpcVisibility(string newId)
    {
        Visible = identifier.Equals(newId);
    }

    private void OnVisibilityChanged()
    {
        _model.SetActive(Visible);
    }
}
