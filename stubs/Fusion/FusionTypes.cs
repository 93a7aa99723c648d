// Stand-in for Photon Fusion 2 (networking library): value types, enums, attributes and session types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Fusion
{
    public interface INetworkStruct { }

    public struct PlayerRef : IEquatable<PlayerRef>
    {
        int _index; // 0 = none, real players start at 1
        internal PlayerRef(int index) { _index = index; }
        public static PlayerRef None => default;
        public static PlayerRef Invalid => default;
        public int PlayerId => _index;
        public int AsIndex => _index - 1;
        public int RawEncoded => _index;
        public bool IsRealPlayer => _index > 0;
        public bool Equals(PlayerRef other) => _index == other._index;
        public override bool Equals(object obj) => obj is PlayerRef p && p._index == _index;
        public override int GetHashCode() => _index;
        public static bool operator ==(PlayerRef a, PlayerRef b) => a._index == b._index;
        public static bool operator !=(PlayerRef a, PlayerRef b) => a._index != b._index;
        public override string ToString() => _index == 0 ? "[Player:None]" : $"[Player:{_index}]";
    }

    public struct NetworkId : IEquatable<NetworkId>
    {
        public uint Raw;
        public bool IsValid => Raw != 0;
        public bool Equals(NetworkId other) => Raw == other.Raw;
        public override bool Equals(object obj) => obj is NetworkId n && n.Raw == Raw;
        public override int GetHashCode() => (int)Raw;
        public static bool operator ==(NetworkId a, NetworkId b) => a.Raw == b.Raw;
        public static bool operator !=(NetworkId a, NetworkId b) => a.Raw != b.Raw;
        public override string ToString() => $"[Id:{Raw}]";
    }

    public struct NetworkBehaviourId
    {
        internal NetworkId Object;
        internal int Behaviour;
        public bool IsValid => Object.IsValid && Behaviour >= 0;
    }

    public struct NetworkBool : IEquatable<NetworkBool>
    {
        bool _value;
        public NetworkBool(bool value) { _value = value; }
        public static implicit operator bool(NetworkBool v) => v._value;
        public static implicit operator NetworkBool(bool v) => new NetworkBool(v);
        public bool Equals(NetworkBool other) => _value == other._value;
        public override bool Equals(object obj) => obj is NetworkBool b && b._value == _value;
        public override int GetHashCode() => _value ? 1 : 0;
        public override string ToString() => _value.ToString();
    }

    public struct Tick : IEquatable<Tick>
    {
        public readonly int Raw;
        public Tick(int raw) { Raw = raw; }
        public static implicit operator int(Tick t) => t.Raw;
        public static implicit operator Tick(int raw) => new Tick(raw);
        public bool Equals(Tick other) => Raw == other.Raw;
        public override bool Equals(object obj) => obj is Tick t && t.Raw == Raw;
        public override int GetHashCode() => Raw;
        public override string ToString() => $"[Tick:{Raw}]";
    }

    /// <summary>Size marker of a fixed-capacity network string.</summary>
    public interface IFixedStorage { int Capacity { get; } }
    public struct _32 : IFixedStorage { public int Capacity => 32; }
    public struct _64 : IFixedStorage { public int Capacity => 64; }

    /// <summary>A string of at most the size type's capacity in characters; longer values are cut.</summary>
    public struct NetworkString<TSize> : IEquatable<NetworkString<TSize>> where TSize : unmanaged, IFixedStorage
    {
        string _value;
        public NetworkString(string value) { _value = Cut(value); }
        static string Cut(string s) { int cap = default(TSize).Capacity; return s == null ? "" : s.Length > cap ? s.Substring(0, cap) : s; }
        public string Value { get => _value ?? ""; set => _value = Cut(value); }
        public static implicit operator NetworkString<TSize>(string s) => new NetworkString<TSize>(s);
        public static implicit operator string(NetworkString<TSize> s) => s.Value;
        public bool Equals(NetworkString<TSize> other) => Value == other.Value;
        public override bool Equals(object obj) => obj is NetworkString<TSize> o && o.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(NetworkString<TSize> a, NetworkString<TSize> b) => a.Value == b.Value;
        public static bool operator !=(NetworkString<TSize> a, NetworkString<TSize> b) => a.Value != b.Value;
        public override string ToString() => Value;
    }

    internal interface INetworkCollection { object[] Snapshot(); }

    /// <summary>Fixed-length networked array. Copies share storage (as in Fusion, where it points into the state buffer);
    /// the runner gives a [Networked, Capacity(n)] auto-property its storage when the object is spawned.</summary>
    public struct NetworkArray<T> : IEnumerable<T>, INetworkCollection
    {
        readonly T[] _data;
        internal NetworkArray(int length) { _data = new T[length]; }
        public int Length => _data == null ? 0 : _data.Length;
        public T this[int index] { get => _data[index]; set => _data[index] = value; }
        public T Get(int index) => _data[index];
        public T Set(int index, T value) => _data[index] = value;
        public void Clear() { if (_data != null) Array.Clear(_data, 0, _data.Length); }
        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < Length; i++) yield return _data[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        object[] INetworkCollection.Snapshot() { var r = new object[Length]; for (int i = 0; i < r.Length; i++) r[i] = _data[i]; return r; }
    }

    /// <summary>Networked map of fixed capacity; like NetworkArray, copies share storage given by the runner at spawn.</summary>
    public struct NetworkDictionary<K, V> : INetworkCollection
    {
        readonly Dictionary<K, V> _data;
        readonly int _capacity;
        internal NetworkDictionary(int capacity) { _data = new Dictionary<K, V>(); _capacity = capacity; }
        public bool Add(K key, V value)
        {
            if (_data.Count >= _capacity || _data.ContainsKey(key)) return false;
            _data.Add(key, value);
            return true;
        }
        public V Set(K key, V value)
        {
            if (!_data.ContainsKey(key) && _data.Count >= _capacity) throw new InvalidOperationException("NetworkDictionary is full");
            return _data[key] = value;
        }
        public V Get(K key) => _data[key];
        public bool TryGet(K key, out V value)
        {
            if (_data != null) return _data.TryGetValue(key, out value);
            value = default;
            return false;
        }
        public bool Remove(K key) => _data != null && _data.Remove(key);
        object[] INetworkCollection.Snapshot() => _data == null ? new object[0] : _data.Select(kv => (object)kv).ToArray();
    }

    public struct ReliableKey : IEquatable<ReliableKey>
    {
        ulong _a, _b;
        public static ReliableKey FromULongs(ulong key0, ulong key1) => new ReliableKey { _a = key0, _b = key1 };
        public bool Equals(ReliableKey other) => _a == other._a && _b == other._b;
        public override bool Equals(object obj) => obj is ReliableKey k && Equals(k);
        public override int GetHashCode() => HashCode.Combine(_a, _b);
    }

    /// <summary>Every RPC here is invoked on the one local peer, so its info names that peer's player as the source, as
    /// Fusion's info for a locally invoked RPC does.</summary>
    public struct RpcInfo
    {
        public PlayerRef Source => NetworkRunner.LocalPeerPlayer;
    }

    [Flags] public enum RpcSources { StateAuthority = 1, InputAuthority = 2, Proxies = 4, All = 7 }
    [Flags] public enum RpcTargets { StateAuthority = 1, InputAuthority = 2, Proxies = 4, All = 7 }
    public enum RpcChannel { Reliable }

    /// <summary>
    /// This stub has only Single and Shared, unlike Fusion, which also has Server, Host, Client and
    /// AutoHostOrClient modes.
    /// </summary>
    public enum GameMode { Single = 1, Shared }
    /// <summary>
    /// Only the Shared lobby exists in this stub, while Fusion also has ClientServer and Custom
    /// lobbies.
    /// </summary>
    public enum SessionLobby { Shared = 2 }
    public enum ShutdownReason { Ok, Error, GameClosed, GameIsFull, AlreadyRunning, ConnectionTimeout }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class NetworkedAttribute : Attribute
    {
        /// <summary>Name of a field or property whose value the networked property takes when the object is spawned.</summary>
        public string Default { get; set; }
        public NetworkedAttribute(string defaultValue = null) { Default = defaultValue; }
        public string OnChanged { get; set; } // Fusion 1 name; no effect in Fusion 2
        public bool DefaultValueFromProperty { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class OnChangedRenderAttribute : Attribute
    {
        public string MethodName { get; }
        public OnChangedRenderAttribute(string methodName) { MethodName = methodName; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class CapacityAttribute : Attribute
    {
        public int Length { get; }
        public CapacityAttribute(int length) { Length = length; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcSources Sources { get; }
        public RpcTargets Targets { get; }
        public RpcChannel Channel { get; set; }
        public bool InvokeLocal { get; set; } = true;
        public bool TickAligned { get; set; } = true;
        public RpcAttribute() : this(RpcSources.All, RpcTargets.All) { }
        public RpcAttribute(RpcSources sources, RpcTargets targets = RpcTargets.All) { Sources = sources; Targets = targets; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class RpcTargetAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkBehaviourWeavedAttribute : Attribute
    {
        public int WordCount { get; }
        public NetworkBehaviourWeavedAttribute(int wordCount) { WordCount = wordCount; }
    }

    public enum CompareOperator { Equal }
    public enum DrawIfMode { ReadOnly }

    /// <summary>Inspector hint; no effect outside the editor.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public class DrawIfAttribute : Attribute
    {
        public DrawIfAttribute(string propertyPath, bool compareToValue, CompareOperator compare = CompareOperator.Equal, DrawIfMode mode = DrawIfMode.ReadOnly) { }
    }

    public class NetworkProjectConfig
    {
        public class ImportFlags { }
    }

    public class SessionProperty
    {
        public object PropertyValue { get; }
        SessionProperty(object value) { PropertyValue = value; }
        /// <summary>
        /// Only bool converts to and from a property here, unlike Fusion, which also accepts int
        /// and string values.
        /// </summary>
        public static implicit operator SessionProperty(bool v) => new SessionProperty(v);
        public static implicit operator bool(SessionProperty p) => (bool)p.PropertyValue;
        public override string ToString() => PropertyValue?.ToString();
    }

    public class SessionInfo
    {
        internal NetworkRunner Runner;
        internal Dictionary<string, SessionProperty> Props = new Dictionary<string, SessionProperty>();
        public string Name { get; internal set; }
        public string Region { get; internal set; } = "";
        public bool IsOpen { get; set; } = true;
        public int MaxPlayers { get; internal set; }
        /// <summary>
        /// In this stub the count is 1 while this runner is running and 0 otherwise, unlike Fusion,
        /// which reports the number of players in the session.
        /// </summary>
        public int PlayerCount => Runner != null && Runner.IsRunning ? 1 : 0;
        public IReadOnlyDictionary<string, SessionProperty> Properties => Props;
    }

    public class StartGameArgs
    {
        public GameMode GameMode;
        public string SessionName;
        public int? PlayerCount;
        public Dictionary<string, SessionProperty> SessionProperties;
    }

    public class StartGameResult
    {
        public bool Ok => ShutdownReason == ShutdownReason.Ok;
        public ShutdownReason ShutdownReason { get; internal set; }
        internal string ErrorMessage;
        public override string ToString() => Ok ? "Ok" : $"{ShutdownReason}: {ErrorMessage}";
    }

    /// <summary>Runner events. Every member has an empty default, so an implementer writes only those it needs.</summary>
    public interface INetworkRunnerCallbacks
    {
        /// <summary>
        /// In Fusion these callbacks have no default bodies, so an implementer must write each one;
        /// Fusion's interface also has many more members than this stub.
        /// </summary>
        void OnPlayerJoined(NetworkRunner runner, PlayerRef player) { }
        void OnPlayerLeft(NetworkRunner runner, PlayerRef player) { }
        void OnShutdown(NetworkRunner runner, ShutdownReason shutdownReason) { }
        void OnConnectedToServer(NetworkRunner runner) { }
        void OnSessionListUpdated(NetworkRunner runner, List<SessionInfo> sessionList) { }
        void OnReliableDataReceived(NetworkRunner runner, PlayerRef player, ReliableKey key, ArraySegment<byte> data) { }
    }

    public interface IAfterSpawned { void AfterSpawned(); }
    public interface IAfterAllTicks { void AfterAllTicks(bool resimulation, int tickCount); }
    public interface IRemotePrefabCreated { void RemotePrefabCreated(); }
    public interface IStateAuthorityChanged { void StateAuthorityChanged(); }
}

namespace Fusion.Sockets
{
    // The game imports this namespace (connection addresses and failure reasons) but names none of its types.
    internal static class SocketsNamespace { }
}
