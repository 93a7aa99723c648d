// Stand-in for Photon Fusion 2 (networking library): NetworkObject and the behaviour base classes.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Fusion
{
    public abstract class Behaviour : MonoBehaviour { }

    // Runtime network state is kept in a link object that names its owner: Object.Instantiate copies the stand-ins'
    // fields, and a copy (whose link names the original) must not count as attached.
    internal sealed class BehaviourLink
    {
        public SimulationBehaviour Owner;
        public NetworkRunner Runner;
        public NetworkObject Object;
        public int Index;
        public Dictionary<string, object> Refs;
    }

    public abstract class SimulationBehaviour : Behaviour
    {
        [NonSerialized] BehaviourLink _link;
        internal BehaviourLink Link { get => _link != null && ReferenceEquals(_link.Owner, this) ? _link : null; set => _link = value; }
        public NetworkRunner Runner => Link?.Runner;
        public virtual void FixedUpdateNetwork() { }
        public virtual void Render() { }
    }

    public abstract class NetworkBehaviour : SimulationBehaviour
    {
        public NetworkObject Object => Link?.Object;
        public bool HasStateAuthority => Object != null && Object.HasStateAuthority;
        public bool HasInputAuthority => Object != null && Object.HasInputAuthority;
        public NetworkBehaviourId Id => Link is { } l ? new NetworkBehaviourId { Object = l.Object.Id, Behaviour = l.Index } : new NetworkBehaviourId { Behaviour = -1 };
        /// <summary>Networked state may be edited in the inspector (only before spawning).</summary>
        public bool IsEditorWritable => Object == null;
        /// <summary>Weaved RPC bodies run when this is set: a call of an RPC method is its local invocation when the local
        /// peer is among the RPC's targets (an RPC to the proxies does not run on the authority that sends it).</summary>
        protected bool InvokeRpc
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                var rpc = new System.Diagnostics.StackFrame(1).GetMethod()?.GetCustomAttribute<RpcAttribute>();
                if (rpc == null || Object == null) return true;
                return (rpc.Targets & RpcTargets.StateAuthority) != 0 && HasStateAuthority || (rpc.Targets & RpcTargets.InputAuthority) != 0 && HasInputAuthority
                    || (rpc.Targets & RpcTargets.Proxies) != 0 && !HasStateAuthority && !HasInputAuthority;
            }
            set { }
        }

        public virtual void Spawned() { }
        public virtual void Despawned(NetworkRunner runner, bool hasState) { }

        sealed class Box<T> { public T Value; }

        /// <summary>Storage of a ref-returning networked property (one slot per property of this behaviour).</summary>
        protected ref T MakeRef<T>([CallerMemberName] string property = null)
        {
            // Before spawning (no link) each call gets a fresh slot, like reading default state.
            var refs = Link?.Refs ?? new Dictionary<string, object>();
            if (!refs.TryGetValue(property ?? "", out var box)) refs[property ?? ""] = box = new Box<T>();
            return ref ((Box<T>)box).Value;
        }

        object ReadMember(string name)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, all);
                if (f != null) return f.GetValue(this);
                var p = t.GetProperty(name, all);
                if (p != null) return p.GetValue(this);
            }
            throw new MissingMemberException(GetType().Name, name);
        }

        // Per type: the [Networked] properties that need work when an object is attached.
        static readonly Dictionary<Type, (PropertyInfo prop, string def, FieldInfo array, int length)[]> _stateCache = new();

        // Called by the runner when the object is attached: fresh networked state for this instance.
        internal void ResetNetworkState()
        {
            if (!_stateCache.TryGetValue(GetType(), out var props))
            {
                var list = new List<(PropertyInfo, string, FieldInfo, int)>();
                for (var t = GetType(); t != typeof(NetworkBehaviour); t = t.BaseType)
                    foreach (var p in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var def = p.GetCustomAttribute<NetworkedAttribute>()?.Default;
                        var cap = p.GetCustomAttribute<CapacityAttribute>();
                        var g = p.PropertyType.IsGenericType ? p.PropertyType.GetGenericTypeDefinition() : null;
                        bool isArray = cap != null && (g == typeof(NetworkArray<>) || g == typeof(NetworkDictionary<,>));
                        var field = isArray ? t.GetField($"<{p.Name}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic) : null;
                        if ((def != null && p.CanWrite) || field != null) list.Add((p, p.CanWrite ? def : null, field, cap?.Length ?? 0));
                    }
                _stateCache[GetType()] = props = list.ToArray();
            }
            foreach (var (prop, def, array, length) in props)
            {
                if (array != null) array.SetValue(this, Activator.CreateInstance(prop.PropertyType, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { length }, null));
                if (def != null) prop.SetValue(this, ReadMember(def));
            }
        }
    }

    internal sealed class ObjectLink
    {
        public NetworkObject Owner;
        public NetworkRunner Runner;
        public NetworkId Id;
        public PlayerRef StateAuthority, InputAuthority;
        public NetworkBehaviour[] Behaviours;
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        [NonSerialized] ObjectLink _link;
        internal ObjectLink Link { get => _link != null && ReferenceEquals(_link.Owner, this) ? _link : null; set => _link = value; }
        internal NetworkBehaviour[] Behaviours => Link?.Behaviours ?? Array.Empty<NetworkBehaviour>();

        public NetworkRunner Runner => Link?.Runner;
        public NetworkId Id => Link?.Id ?? default;
        public PlayerRef StateAuthority => Link?.StateAuthority ?? default;
        public PlayerRef InputAuthority => Link?.InputAuthority ?? default;
        public bool IsValid => Link != null;
        public bool HasStateAuthority => Link is { } l && l.StateAuthority == l.Runner.LocalPlayer;
        public bool HasInputAuthority => Link is { } l && l.InputAuthority.IsRealPlayer && l.InputAuthority == l.Runner.LocalPlayer;

        public static implicit operator NetworkId(NetworkObject obj) => obj != null ? obj.Id : default;

        public void AssignInputAuthority(PlayerRef player)
        {
            if (Link is { } l) l.InputAuthority = player;
        }

        /// <summary>The local peer is the only one, so it takes the authority at once.</summary>
        public void RequestStateAuthority()
        {
            if (!(Link is { } l) || HasStateAuthority) return;
            l.StateAuthority = l.Runner.LocalPlayer;
            foreach (var b in l.Behaviours)
                if (b is IStateAuthorityChanged c) NetworkRunner.Safe(c.StateAuthorityChanged);
        }

        void OnDestroy()
        {
            Link?.Runner.Detach(this, false);
        }
    }
}
