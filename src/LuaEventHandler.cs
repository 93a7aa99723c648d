/*
 * Routes Unity physics, lifecycle and per-frame messages on this GameObject to named script
 * functions. A caller first stores a GenericRepresentation through RegisterEventHandler, then maps
 * fixed event keys such as "onTriggerEnter" or "update" to function names with AddListener. Each
 * Unity message looks up its own key and, when found, passes the stored name, plus the message's
 * collider, collision or pause flag if it has one, to representation.Execute. Each key holds one
 * function name at a time.
 */
using System.Collections.Generic;
using UnityEngine;

public class LuaEventHandler : MonoBehaviour
{
    /// <summary>
    /// Key is the event name and value is the function name; lookups use the default ordinal
    /// comparer, so "OnTriggerEnter" does not match "onTriggerEnter".
    /// </summary>
    private readonly Dictionary<string, string> _listeners = new Dictionary<string, string>();
    public GenericRepresentation representation;

    public void RegisterEventHandler(GenericRepresentation r)
    {
        representation = r;
    }
    
    public void AddListener(string type, string methodName)
    {
        // TryAdd keeps an existing entry, so a second AddListener for the same type is ignored
        // until RemoveListener clears it.
        _listeners.TryAdd(type, methodName);
    }

    public void RemoveListener(string type)
    {
        // Removing a key that was never added simply returns without effect.
        if (!_listeners.ContainsKey(type))
            return;
        _listeners.Remove(type);
    }
    
    private void OnTriggerEnter(Collider other)
    {
        if (_listeners.TryGetValue("onTriggerEnter", out var value))
            representation.Execute(value, other);
    }

    private void OnTriggerExit(Collider other)
    {
        if (_listeners.TryGetValue("onTriggerExit", out var value))
            representation.Execute(value, other);
    }

    private void OnTriggerStay(Collider other)
    {
        if (_listeners.TryGetValue("onTriggerStay", out var value))
            representation.Execute(value, other);
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (_listeners.TryGetValue("onCollisionEnter", out var value))
            representation.Execute(value, collision);
    }

    private void OnCollisionExit(Collision collision)
    {
        if (_listeners.TryGetValue("onCollisionExit", out var value))
            representation.Execute(value, collision);
    }

    private void OnCollisionStay(Collision collision)
    {
        if (_listeners.TryGetValue("onCollisionStay", out var value))
            representation.Execute(value, collision);
    }

    private void OnApplicationPause(bool pause)
    {
        if (_listeners.TryGetValue("onApplicationPause", out var value))
            representation.Execute(value, pause);
    }
    
    private void OnDestroy()
    {
        if (_listeners.TryGetValue("onDestroy", out var value))
            representation.Execute(value);
    }

    /// <summary>
    /// Unity calls OnEnable as soon as an enabled component is added, before AddListener can run,
    /// so an "onEnable" listener only sees later re-enables.
    /// </summary>
    private void OnEnable()
    {
        if (_listeners.TryGetValue("onEnable", out var value))
            representation.Execute(value);
    }

    private void OnDisable()
    {
        if (_listeners.TryGetValue("onDisable", out var value))
            representation.Execute(value);
    }

    private void OnParticleSystemStopped()
    {
        if (_listeners.TryGetValue("onParticleSystemStopped", out var value))
            representation.Execute(value);
    }

    private void Update()
    {
        // Runs every frame, so the "update" function is executed once per frame while registered.
        if (_listeners.TryGetValue("update", out var value))
            representation.Execute(value);
    }
}
