// Stand-in for Photon Fusion 2 (networking library): the NetworkRunner. There is no server: the runner is one local
// peer that is state authority of everything and the only player. Unity's FixedUpdate drives the ticks
// (FixedUpdateNetwork), Update drives OnChangedRender checks and Render.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;

namespace Fusion
{
    public sealed class NetworkRunner : MonoBehaviour
    {
        public delegate void OnBeforeSpawned(NetworkRunner runner, NetworkObject obj);

        readonly List<INetworkRunnerCallbacks> _callbacks = new List<INetworkRunnerCallbacks>();
        readonly List<NetworkObject> _objects = new List<NetworkObject>();
        readonly List<(ReliableKey key, byte[] data)> _reliableQueue = new List<(ReliableKey, byte[])>();
        readonly Dictionary<NetworkBehaviour, object[]> _lastSeen = new Dictionary<NetworkBehaviour, object[]>();
        uint _nextId;
        int _tick;

        bool _isShutdown;
        GameMode _gameMode;

        public bool IsRunning { get; private set; }
        public bool IsSinglePlayer => IsRunning && _gameMode == GameMode.Single;
        /// <summary>In a shared session the only peer is its master client.</summary>
        public bool IsSharedModeMasterClient => IsRunning && _gameMode == GameMode.Shared;
        public PlayerRef LocalPlayer { get; private set; }
        /// <summary>The player of the one local peer, once its runner has started.</summary>
        internal static PlayerRef LocalPeerPlayer => new PlayerRef(1);
        public SessionInfo SessionInfo { get; private set; } = new SessionInfo();
        public Tick Tick => _tick;
        /// <summary>One tick per Unity fixed step.</summary>
        public int TickRate => Mathf.RoundToInt(1f / Time.fixedDeltaTime);
        public float DeltaTime => Time.fixedDeltaTime;

        void Raise(Action<INetworkRunnerCallbacks> call)
        {
            foreach (var c in _callbacks.ToArray()) Safe(() => call(c));
        }

        internal static void Safe(Action a)
        {
            try { a(); } catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>"Connects" locally in any mode: the session is this peer's own, the local player joins it.</summary>
        public Task<StartGameResult> StartGame(StartGameArgs args)
        {
            if (IsRunning || _isShutdown)
                return Task.FromResult(new StartGameResult { ShutdownReason = ShutdownReason.AlreadyRunning, ErrorMessage = "runner already used" });
            _gameMode = args.GameMode;
            LocalPlayer = LocalPeerPlayer;
            SessionInfo = new SessionInfo
            {
                Runner = this, Name = args.SessionName ?? Guid.NewGuid().ToString(), MaxPlayers = args.PlayerCount ?? 1,
                Props = args.SessionProperties != null ? new Dictionary<string, SessionProperty>(args.SessionProperties) : new Dictionary<string, SessionProperty>()
            };
            IsRunning = true;
            // Like Fusion, the runner reports to the INetworkRunnerCallbacks components on its own GameObject.
            foreach (var c in GetComponents<INetworkRunnerCallbacks>()) if (!_callbacks.Contains(c)) _callbacks.Add(c);
            // No scene is handed to a scene manager here, so NetworkObjects placed in a scene stay unattached (IsValid false).
            Raise(c => c.OnConnectedToServer(this));
            Raise(c => c.OnPlayerJoined(this, LocalPlayer));
            // The returned task has already completed and no connection was made. In Fusion,
            // StartGame's task finishes only once the connection to the Photon Cloud has succeeded
            // or failed.
            return Task.FromResult(new StartGameResult { ShutdownReason = ShutdownReason.Ok });
        }

        /// <summary>There is no server to list sessions: the lobby is joined and the list is empty.</summary>
        public Task<StartGameResult> JoinSessionLobby(SessionLobby sessionLobby, string lobbyID = null)
        {
            Raise(c => c.OnSessionListUpdated(this, new List<SessionInfo>()));
            return Task.FromResult(new StartGameResult { ShutdownReason = ShutdownReason.Ok });
        }

        public Task Shutdown(bool destroyGameObject = true, ShutdownReason shutdownReason = ShutdownReason.Ok, bool forceShutdownProcedure = false)
        {
            if (_isShutdown) return Task.CompletedTask;
            bool wasRunning = IsRunning;
            IsRunning = false;
            _isShutdown = true;
            foreach (var no in _objects.ToArray())
            {
                if (no == null) continue;
                Detach(no, false);
                Destroy(no.gameObject);
            }
            if (wasRunning) Raise(c => c.OnShutdown(this, shutdownReason));
            if (destroyGameObject && this != null) Destroy(gameObject);
            return Task.CompletedTask;
        }

        public NetworkObject Spawn(GameObject prefab, Vector3? position = null, Quaternion? rotation = null, PlayerRef? inputAuthority = null, OnBeforeSpawned onBeforeSpawned = null)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            if (prefab.GetComponent<NetworkObject>() == null) throw new ArgumentException($"Prefab '{prefab.name}' has no NetworkObject.");
            if (!IsRunning) { Debug.LogError("Spawn called on a runner that is not running."); return null; }
            var go = Instantiate(prefab, position ?? prefab.transform.position, rotation ?? prefab.transform.rotation);
            var root = go.GetComponent<NetworkObject>();
            var all = go.GetComponentsInChildren<NetworkObject>(true);
            foreach (var no in all) Attach(no, inputAuthority ?? PlayerRef.None);
            if (onBeforeSpawned != null) Safe(() => onBeforeSpawned(this, root));
            foreach (var no in all) SpawnedCallbacks(no);
            return root;
        }

        public NetworkObject Spawn(NetworkObject prefab, Vector3? position = null, Quaternion? rotation = null, PlayerRef? inputAuthority = null, OnBeforeSpawned onBeforeSpawned = null)
            => Spawn(prefab.gameObject, position, rotation, inputAuthority, onBeforeSpawned);

        public T Spawn<T>(T prefab, Vector3? position = null, Quaternion? rotation = null, PlayerRef? inputAuthority = null, OnBeforeSpawned onBeforeSpawned = null) where T : NetworkBehaviour
        {
            var no = Spawn(prefab.gameObject, position, rotation, inputAuthority, onBeforeSpawned);
            return no == null ? null : no.GetComponent<T>();
        }

        public void Despawn(NetworkObject networkObject)
        {
            if (networkObject == null || !networkObject.IsValid || networkObject.Runner != this) return;
            Detach(networkObject, true);
            Destroy(networkObject.gameObject);
        }

        void Attach(NetworkObject no, PlayerRef inputAuthority)
        {
            // Its behaviours: those in its hierarchy whose nearest NetworkObject is this one.
            var behaviours = no.GetComponentsInChildren<NetworkBehaviour>(true).Where(b => Owner(b.transform) == no).ToArray();
            no.Link = new ObjectLink { Owner = no, Runner = this, Id = new NetworkId { Raw = ++_nextId }, StateAuthority = LocalPlayer, InputAuthority = inputAuthority, Behaviours = behaviours };
            for (int i = 0; i < behaviours.Length; i++)
            {
                behaviours[i].Link = new BehaviourLink { Owner = behaviours[i], Runner = this, Object = no, Index = i, Refs = new Dictionary<string, object>() };
                behaviours[i].ResetNetworkState();
            }
            _objects.Add(no);
        }

        static NetworkObject Owner(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                var no = t.GetComponent<NetworkObject>();
                if (no != null) return no;
            }
            return null;
        }

        // The state an object spawns with is OnChangedRender's baseline: what its state authority changes from
        // Spawned on is a change, seen at the next render.
        void SpawnedCallbacks(NetworkObject no)
        {
            foreach (var b in no.Behaviours) if (b != null) _lastSeen[b] = ReadWatched(b);
            foreach (var b in no.Behaviours) if (b != null) Safe(b.Spawned);
            foreach (var b in no.Behaviours) if (b is IAfterSpawned a) Safe(a.AfterSpawned);
        }

        internal void Detach(NetworkObject no, bool hasState)
        {
            if (!_objects.Remove(no)) return;
            foreach (var b in no.Behaviours)
            {
                if (b == null) continue;
                Safe(() => b.Despawned(this, hasState));
                _lastSeen.Remove(b);
            }
            foreach (var b in no.Behaviours) if (b != null) b.Link = null;
            no.Link = null;
        }

        public T TryGetNetworkedBehaviourFromNetworkedObjectRef<T>(NetworkId networkId) where T : class
        {
            var no = networkId.IsValid ? _objects.FirstOrDefault(o => o != null && o.Id == networkId) : null;
            if (no == null) return null;
            foreach (var b in no.Behaviours) if (b is T t) return t;
            return null;
        }

        /// <summary>Photon user id of a player. No one has signed in to Photon here, so there is none.</summary>
        public string GetPlayerUserId(PlayerRef player) => null;

        /// <summary>Data for the local player arrives at its callbacks' OnReliableDataReceived on the next frame; other players do not exist.</summary>
        public void SendReliableDataToPlayer(PlayerRef player, ReliableKey key, byte[] data)
        {
            if (IsRunning && player == LocalPlayer) _reliableQueue.Add((key, data));
        }

        void FixedUpdate()
        {
            if (!IsRunning) return;
            _tick++;
            var objects = _objects.ToArray();
            foreach (var no in objects)
                if (no != null && no.IsValid)
                    foreach (var b in no.Behaviours)
                        if (b != null && b.Object != null && b.isActiveAndEnabled) Safe(b.FixedUpdateNetwork);
            // Each IAfterAllTicks behaviour is always told of one forward tick with no
            // resimulation. In Fusion a client can resimulate several ticks in one update, but
            // this single local peer never resimulates and runs exactly one tick per FixedUpdate.
            foreach (var no in objects)
                if (no != null && no.IsValid)
                    foreach (var b in no.Behaviours)
                        if (b is IAfterAllTicks a && b != null && b.Object != null && b.isActiveAndEnabled) Safe(() => a.AfterAllTicks(false, 1));
        }

        void Update()
        {
            if (!IsRunning) return;
            var queue = _reliableQueue.ToArray();
            _reliableQueue.Clear();
            foreach (var (key, data) in queue) Raise(c => c.OnReliableDataReceived(this, LocalPlayer, key, new ArraySegment<byte>(data)));
            var objects = _objects.ToArray();
            foreach (var no in objects)
                if (no != null && no.IsValid)
                    foreach (var b in no.Behaviours)
                        if (b != null && b.Object != null) DetectChanges(b);
            foreach (var no in objects)
                if (no != null && no.IsValid)
                    foreach (var b in no.Behaviours)
                        if (b != null && b.Object != null && b.isActiveAndEnabled) Safe(b.Render);
        }

        void OnDestroy()
        {
            if (!_isShutdown) Shutdown(false);
        }

        // OnChangedRender: each frame the watched properties are compared with the last values seen.
        static readonly Dictionary<Type, (PropertyInfo prop, MethodInfo method)[]> _watchCache = new Dictionary<Type, (PropertyInfo, MethodInfo)[]>();

        static (PropertyInfo prop, MethodInfo method)[] Watched(Type type)
        {
            if (_watchCache.TryGetValue(type, out var w)) return w;
            var list = new List<(PropertyInfo, MethodInfo)>();
            for (var t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
                foreach (var p in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var attr = p.GetCustomAttribute<OnChangedRenderAttribute>();
                    if (attr == null) continue;
                    MethodInfo m = null;
                    for (var mt = type; m == null && mt != null; mt = mt.BaseType)
                        m = mt.GetMethod(attr.MethodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m == null) Debug.LogError($"OnChangedRender: no method {attr.MethodName}() on {type.Name}");
                    else list.Add((p, m));
                }
            return _watchCache[type] = list.ToArray();
        }

        static object[] ReadWatched(NetworkBehaviour b)
        {
            var w = Watched(b.GetType());
            var values = new object[w.Length];
            for (int i = 0; i < w.Length; i++)
            {
                try
                {
                    var v = w[i].prop.GetValue(b);
                    values[i] = v is INetworkCollection a ? a.Snapshot() : v;
                }
                catch (Exception e) { Debug.LogException(e); }
            }
            return values;
        }

        void DetectChanges(NetworkBehaviour b)
        {
            var w = Watched(b.GetType());
            if (w.Length == 0) return;
            var now = ReadWatched(b);
            if (!_lastSeen.TryGetValue(b, out var before)) { _lastSeen[b] = now; return; }
            _lastSeen[b] = now;
            for (int i = 0; i < w.Length; i++)
            {
                bool same = now[i] is object[] na && before[i] is object[] ba ? na.SequenceEqual(ba) : Equals(now[i], before[i]);
                if (!same) { var m = w[i].method; Safe(() => m.Invoke(b, null)); }
            }
        }
    }
}
