using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fusion;
using UnityEngine;

/// <summary>
/// Owns the Photon Fusion session: starts the NetworkRunner (single player or a shared multiplayer room),
/// spawns the local player rig when the local player joins, and keeps the list of spawned players.
/// </summary>
public class NetworkHandler : MonoBehaviour, INetworkRunnerCallbacks
{
    /// <summary>
    /// A player whose rig has spawned in the session.
    /// </summary>
    public class SpawnedPlayerInfo
    {
        public PlayerRef spawnedPlayerId;
        /// <summary>Lowest slot (0-3) free when the player spawned; UI rows per player use it.</summary>
        public int spawnedPlayerIndex;
        public NetworkObject spawnedPlayer;
        public NetworkObject playerHead;
        public PlayerController playerController;
        public PlayerLiving playerLiving;

        public bool IsSharedModeMasterClient()
        {
            NetworkRunner runner = spawnedPlayer != null ? spawnedPlayer.Runner : null;
            return runner != null && runner.LocalPlayer == spawnedPlayerId && runner.IsSharedModeMasterClient;
        }
    }

    /// <summary>True while a runner is starting; remote transforms hold still meanwhile.</summary>
    public static bool IS_CONNECTING;
    /// <summary>Where the player stood before the session changed; the next rig spawns there.</summary>
    public static (Vector3, Quaternion) LAST_SINGLEPLAYER_POSITION_ROTATION = (Vector3.zero, Quaternion.identity);

    [Header("Prefabs")]
    public NetworkObject playerPrefab;
    public GameObject playerRigPrefabDummyForConnecting;
    public GameObject statScreenPrefab;

    [NonSerialized] public bool initialized;
    [NonSerialized] public bool IsHostMigration;
    public readonly List<SpawnedPlayerInfo> spawnedPlayers = new();

    private NetworkRunner _runner;

    private static GameHandler GI => GameHandler.INSTANCE;

    public bool isLowPerformancePlayerConnected =>
        spawnedPlayers.Any(x => x.playerController != null && Util.GetSystemPerformanceFor(x.playerController.networkedSystemConfiguration) == 0);

    public NetworkRunner GetNetworkRunner() => _runner;

    public bool IsLocalPlayer(PlayerRef pPlayerRef) => _runner != null && _runner.LocalPlayer == pPlayerRef;

    public bool IsMasterClient() => _runner != null && (_runner.IsSinglePlayer || _runner.IsSharedModeMasterClient);

    public async void ConnectSingleplayer()
    {
        await StartRunner(new StartGameArgs { GameMode = GameMode.Single, SessionName = "singleplayer" });
    }

    /// <summary>
    /// Creates (or, with pJoinOnly, joins) the shared room pRoomCode. The callback gets the runner's result, or an
    /// error key when the session could not be started at all.
    /// </summary>
    public async void TryConnectMultiplayer(Action<(StartGameResult Result, string Error)> pCallback, string pRoomCode, string pRegion,
        (bool isPublic, int maxPlayers, bool allowMods, bool allowMonke) pLobbySettings, bool pJoinOnly)
    {
        _runner = gameObject.AddComponent<NetworkRunner>();
        // Photon admits players with their platform's ticket: Steam needs the Steam client, Oculus the user's auth
        // values; the Fusion debug connection needs neither.
        CONNECT_TYPE connectType = GI.GetConnectTypeForPlatform();
        string error = connectType == CONNECT_TYPE.STEAM && !SteamManager.Initialized ? "steam_not_initialized"
            : connectType == CONNECT_TYPE.OCULUS && string.IsNullOrEmpty(GI.oculusAuthValues.userID) ? "oculus_no_auth_values" : null;
        if (error != null)
        {
            pCallback((null, error));
            Destroy(gameObject);
            return;
        }

        ADVRLogger.Log($"{(pJoinOnly ? "Joining" : "Creating")} room {pRoomCode} in region {pRegion}");
        StartGameResult result = await StartRunner(new StartGameArgs
        {
            GameMode = GameMode.Shared,
            SessionName = pRoomCode,
            PlayerCount = pLobbySettings.maxPlayers,
            SessionProperties = new Dictionary<string, SessionProperty>
            {
                { "isPublicLobby", pLobbySettings.isPublic },
                { "allowMods", pLobbySettings.allowMods },
                { "allowMonke", pLobbySettings.allowMonke }
            }
        });
        pCallback((result, null));
        if (!result.Ok) Destroy(gameObject);
    }

    private async Task<StartGameResult> StartRunner(StartGameArgs pArgs)
    {
        IS_CONNECTING = true;
        if (_runner == null) _runner = gameObject.AddComponent<NetworkRunner>();
        StartGameResult result = await _runner.StartGame(pArgs);
        IS_CONNECTING = false;
        if (!result.Ok) ADVRLogger.LogError($"Could not start the {pArgs.GameMode} session: {result}");
        return result;
    }

    /// <summary>
    /// Lists the public rooms; the list arrives in OnSessionListUpdated.
    /// </summary>
    public IEnumerator JoinLobby(NetworkRunner pRunner, string pRegion)
    {
        Task<StartGameResult> task = pRunner.JoinSessionLobby(SessionLobby.Shared);
        yield return new WaitUntil(() => task.IsCompleted);
        if (!task.Result.Ok) ADVRLogger.LogError($"Could not join the lobby of region {pRegion}: {task.Result}");
    }

    /// <summary>
    /// Ends the session. The runner lives on this handler's GameObject, so the handler goes with it; the caller
    /// creates the next one.
    /// </summary>
    public async Task ShutdownSafely()
    {
        spawnedPlayers.Clear();
        if (_runner != null) await _runner.Shutdown();
        else Destroy(gameObject);
    }

    public void SetMultiplayerRoomOpen(bool pOpen)
    {
        if (_runner != null && !_runner.IsSinglePlayer && IsMasterClient()) _runner.SessionInfo.IsOpen = pOpen;
    }

    /// <summary>
    /// Called by PlayerController.Spawned for every player rig, the local one and the remote ones.
    /// </summary>
    public void AddSpawnedPlayer(PlayerController pPlayerController)
    {
        NetworkObject networkObject = pPlayerController.networkObject;
        var info = new SpawnedPlayerInfo
        {
            spawnedPlayerId = networkObject.StateAuthority,
            spawnedPlayerIndex = Enumerable.Range(0, 4).FirstOrDefault(i => spawnedPlayers.All(x => x.spawnedPlayerIndex != i)),
            spawnedPlayer = networkObject,
            playerHead = pPlayerController.headMPReference != null ? pPlayerController.headMPReference.GetComponentInParent<NetworkObject>() : networkObject,
            playerController = pPlayerController,
            playerLiving = pPlayerController.playerLiving
        };
        spawnedPlayers.Add(info);

        if (pPlayerController.HasStateAuthority)
        {
            // The game's rig setup (GameHandler.InitializePlayerRigLate) takes over the local rig; the startup reads
            // the headset as soon as this handler reports initialized, before that setup reaches it.
            GI.playerHeadset = pPlayerController.playerHeadset;
            GI.StartCoroutine("InitializePlayerRigLate", networkObject);
            initialized = true;
        }
        StartCoroutine(InvokeAfterPlayerJoined(info.spawnedPlayerId));
    }

    /// <summary>
    /// The startup (GameHandler.OnStartup) looks up what the join's listeners read only after this handler reports
    /// initialized: a join during the startup is raised once the game handler is initialized.
    /// </summary>
    private IEnumerator InvokeAfterPlayerJoined(PlayerRef pPlayerRef)
    {
        if (!GI.initialized) yield return new WaitUntil(() => GI.initialized);
        GI.InvokeAfterPlayerJoined(pPlayerRef);
    }

    public void RemoveSpawnedPlayer(PlayerController pPlayerController)
    {
        spawnedPlayers.RemoveAll(x => x.playerController == pPlayerController);
    }

    public void OnPlayerJoined(NetworkRunner runner, PlayerRef player)
    {
        GI.InvokePlayerJoined(player);
        // Every peer spawns its own rig (shared mode).
        if (player == runner.LocalPlayer && playerPrefab != null)
        {
            runner.Spawn(playerPrefab, LAST_SINGLEPLAYER_POSITION_ROTATION.Item1, LAST_SINGLEPLAYER_POSITION_ROTATION.Item2, player);
        }
    }

    public void OnPlayerLeft(NetworkRunner runner, PlayerRef player)
    {
        spawnedPlayers.RemoveAll(x => x.spawnedPlayerId == player);
        GI.InvokePlayerLeft(player);
    }

    public void OnConnectedToServer(NetworkRunner runner) => GI.InvokeConnectedToServer();

    public void OnShutdown(NetworkRunner runner, ShutdownReason shutdownReason)
    {
        ADVRLogger.Log($"Network session ended: {shutdownReason}");
        spawnedPlayers.Clear();
    }

    public void OnSessionListUpdated(NetworkRunner runner, List<SessionInfo> sessionList)
    {
        var connectDialog = FindAnyObjectByType<UIMultiplayerConnectDialog>();
        if (connectDialog != null) connectDialog.InitPublicLobbyList(sessionList);
    }

    public void OnReliableDataReceived(NetworkRunner runner, PlayerRef player, ReliableKey key, ArraySegment<byte> data)
    {
        GI.runSaveManager.OnNetworkDataReceived(runner, player, key, data);
    }
}
