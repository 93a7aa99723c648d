/*
 * Drives the multiplayer menu: room-code entry with an on-screen keypad, lobby settings, region
 * choice, a list of public sessions, and the connected-room panel with player rows, host markers,
 * kick buttons and a mic toggle. The lobby choices build up in the _lobbySettings tuple and the
 * region field until CreateOrJoinRoom checks the code, shuts the current NetworkHandler down and
 * puts a fresh one in its place, which then tries to connect with those settings. On success the
 * connected window is shown. On failure an error message is shown and another new handler is
 * started in singleplayer. Start subscribes to GameHandler.AfterPlayerJoined and OnDestroy removes
 * that handler, while Update keeps the mic icon and the player rows current.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fusion;
using Fusion.Sockets;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using WattleScript.Interpreter;

public class UIMultiplayerConnectDialog : MonoBehaviour
{
    public const float TIMEOUT_DELAY = 6f;
    [Header("Wants to connect window")]
    public GameObject wantsToConnectWindow;
    public TMP_InputField inputFieldRoomCode;
    public Button[] buttonsConnectToRoom;

    public ToggleObjectsOnHover createLobbyHoverInfo;
    public GameObject waitingForConnection;

    [Header("Lobby Settings")]
    public Button btnPrivateLobby;
    public Button btnPublicLobby;
    public Button btnMaxPlayers2;
    public Button btnMaxPlayers3;
    public Button btnMaxPlayers4;
    public Button btnAllowMods;
    public Button btnDisallowMods;
    public Button btnAllowMonke;
    public Button btnDisallowMonke;
    public GameObject allowModsPanel;

    [Header("Select Game Type")]
    public GameObject popupGameType;

    [Header("Region Popup")]
    public GameObject regionPopup;
    public TextMeshProUGUI btnChangeRegionText;

    [Header("Public Lobbies")]
    public GameObject prefabPublicLobbyButton;
    public Transform layoutPublicLobbies;
    public TextMeshProUGUI txtPublicRoomErrorMessage;
    public GameObject warningModsEnabled;
    public GameObject prefabPublicLobbyButtonNoMods;

    [Header("Is connected window")]
    public GameObject isConnectedWindow;
    public TextMeshProUGUI[] txtPlayerNames;
    public GameObject[] hostPlayerIndicators;
    public Button[] buttonsKickPlayer;
    public TextMeshProUGUI textRoomCode;
    public TextMeshProUGUI textLobbyTitle;
    public Sprite micEnabled;
    public Sprite micDisabled;
    public Image imgMicButton;

    [Header("Connection error window")]
    public GameObject connectionErrorWindow;
    public TextMeshProUGUI textErrorCode;
    
    [Header("Misc")]
    public PlayerRoleIcons playerRoleIcons;

    (bool, int, bool, bool) _lobbySettings = (false, 4, false, true);
    
    /// <summary>
    /// Region code passed to JoinLobby and TryConnectMultiplayer; it changes only through
    /// SetCurrentRegionTo, which stores any string without checking it.
    /// </summary>
    string _currentSelectedRegion = "eu";

    public GameHandler GI
    {
        get {
            return GameHandler.INSTANCE;
        }
    }

    /// <summary>
    /// Holds the list last given to InitPublicLobbyList and stays null until then, so
    /// CreateOrJoinRoom null-checks it before searching it for names.
    /// </summary>
    private List<SessionInfo> _sessionList;
    
    private void Start() {
        // Connect buttons start enabled only if the input already holds at least 4 characters.
        foreach (var btnConnect in buttonsConnectToRoom) {
            btnConnect.interactable = IsValidRoomCode();
        }

        foreach (var kickbutton in buttonsKickPlayer) {
            // Kick buttons are shown at first only to the shared-mode master client;
            // RefreshPlayerNames later sets each row on its own.
            kickbutton.gameObject.SetActive(GI.networkHandler.GetNetworkRunner().IsSharedModeMasterClient);
        }

        isConnectedWindow.SetActive(false);
        wantsToConnectWindow.SetActive(false);
        popupGameType.SetActive(true);
        waitingForConnection.SetActive(false);
        regionPopup.SetActive(true);

        txtPublicRoomErrorMessage.text = "";

        foreach (var btnConnect in buttonsConnectToRoom) {
            btnConnect.gameObject.SetActive(true);
        }

        // A debug default room code is written without firing change notifications, so the buttons
        // and the hover hint are set here directly instead of through OnInputFieldChanged.
        if (GI.debugSettings.DefaultRoomCode.Length > 0) {
            inputFieldRoomCode.SetTextWithoutNotify(GI.debugSettings.DefaultRoomCode);
            createLobbyHoverInfo.SetAllowedToDisplay(false);
            foreach (var btnConnect in buttonsConnectToRoom) {
                btnConnect.interactable = true;
            }
        }
        else {
            createLobbyHoverInfo.SetAllowedToDisplay(!IsValidRoomCode());
        }
        
        // Resets both the tuple and the button highlights to private, 4 players, mods off and
        // monke on.
        SetLobbySettings(false, 4, false, true);
        
        warningModsEnabled.SetActive(GI.modLoader.AreModsEnabledOrLoaded());
        
        // Paired with the removal in OnDestroy, so the dialog stops reacting to joins once it is
        // destroyed.
        GI.AfterPlayerJoined += LNetworkHandler_AfterPlayerJoined;
    }

    /// <summary>
    /// Set specific lobby type. i = 0 for private, i = 1 for public lobby.
    /// </summary>
    /// <param name="i"></param>
    public void SetLobbyType(int i)
    {
        Util.HighlightButtonAlt(btnPrivateLobby, i == 0);
        Util.HighlightButtonAlt(btnPublicLobby, i == 1);
        // Item1 is the public flag: any value other than 1 stores private, and a value other than
        // 0 or 1 leaves both buttons unhighlighted.
        _lobbySettings.Item1 = i == 1;
    }
    
    /// <summary>
    /// Sets max players to either 2, 3 or 4.
    /// </summary>
    /// <param name="i"></param>
    public void SetMaxPlayers(int i)
    {
        Util.HighlightButtonAlt(btnMaxPlayers4, i ==4);
        Util.HighlightButtonAlt(btnMaxPlayers3, i ==3);
        Util.HighlightButtonAlt(btnMaxPlayers2, i ==2);
        // Stored as given with no range check; for example, 5 is kept in Item2 while none of the
        // three buttons is highlighted.
        _lobbySettings.Item2 = i;
    }
    
    /// <summary>
    /// Sets custom homebase and worlds/mods to be allowed or not.
    /// </summary>
    /// <param name="pAllow"></param>
    public void SetAllowMods(bool pAllow)
    {
        Util.HighlightButtonAlt(btnAllowMods, pAllow);
        Util.HighlightButtonAlt(btnDisallowMods, !pAllow);
        // Item3 is what CreateOrJoinRoom checks before creating a room while mods are loaded.
        _lobbySettings.Item3 = pAllow;
    }
    
    /// <summary>
    /// Sets if monke is allowed or not
    /// </summary>
    /// <param name="pAllow"></param>
    public void SetAllowMonke(bool pAllow)
    {
        Util.HighlightButtonAlt(btnAllowMonke, pAllow);
        Util.HighlightButtonAlt(btnDisallowMonke, !pAllow);
        // Item4 reaches the connection only inside the settings tuple passed to
        // TryConnectMultiplayer.
        _lobbySettings.Item4 = pAllow;
    }
    
    public void JoinPublicRoomsLobby()
    {
        txtPublicRoomErrorMessage.text = "";
        // Clears the old error text first, then runs the lobby join as a coroutine on this
        // component using the selected region.
        StartCoroutine(GI.networkHandler.JoinLobby(GI.networkHandler.GetNetworkRunner(), _currentSelectedRegion));
    }

    /// <summary>
    /// Get list of currently available shared sessions.
    /// </summary>
    /// <returns></returns>
    public List<SessionInfo> GetCurrentSessionList()
    {
        return _sessionList;
    }

    private void OnDestroy() {
        GI.AfterPlayerJoined -= LNetworkHandler_AfterPlayerJoined;
    }

    public void AddKeyToInput(string pKey)
    {
        // "del" removes the last character, and any other key is appended only while the code is
        // under 8 characters; for example, "ABCDEFGH" plus "X" stays "ABCDEFGH". Setting text this
        // way does not refresh the buttons, so OnInputFieldChanged is called at the end.
        if (pKey == "del") {
            if (inputFieldRoomCode.@text.Length > 0) {
                inputFieldRoomCode.text = inputFieldRoomCode.text.Substring(0, inputFieldRoomCode.text.Length-1);
            }
        }
        else {
            //add letter
            if (inputFieldRoomCode.text.Length < 8) {
                inputFieldRoomCode.text += pKey;
            }
        }
        
        OnInputFieldChanged();
    }

    /// <summary>
    /// Create the buttons for public lobby joins.
    /// </summary>
    /// <param name="pSessionList"></param>
    public void InitPublicLobbyList(List<SessionInfo> pSessionList)
    {
        // Removes old rows back to front with DestroyImmediate, so they are gone before the new
        // rows are created in the same call.
        for (int i = layoutPublicLobbies.childCount - 1; i >= 0; i--) {
            DestroyImmediate(layoutPublicLobbies.GetChild(i).gameObject);
        }
        // An empty list shows the localized no-rooms message but is still stored, so later name
        // checks search an empty list instead of skipping the check.
        txtPublicRoomErrorMessage.text = pSessionList.Count == 0 ? LocalizationInterpreter.GetTranslation("multiplayer_no_public_rooms", "") : "";
        _sessionList = pSessionList;
        foreach (var sessionInfo in pSessionList) {

            sessionInfo.Properties.TryGetValue("allowMods", out var isAllowedMods);
            // With local mods loaded or in flatscreen mode, sessions whose allowMods property
            // compares equal to false get no row.
            if (GI.modLoader.AreModsEnabledOrLoaded() | GI.debugSettings.IsFlatscreenMode()) {
                if (isAllowedMods == false) {
                    continue;
                }
            }
            
            // Sessions allowing more than 4 players, or with names longer than the keypad's
            // 8-character limit, are left out.
            if(sessionInfo.MaxPlayers > 4) continue;
            if(sessionInfo.Name.Length > 8) continue;
            
            sessionInfo.Properties.TryGetValue("isPublicLobby", out var isPublicLobby);
            
            // Only sessions that are both flagged public and open get a join row.
            if (isPublicLobby == true && sessionInfo.IsOpen) {
                var prefabToUse = prefabPublicLobbyButton;
                
                var buttonGo = Instantiate(prefabToUse, layoutPublicLobbies);
                buttonGo.GetComponent<UIMultiplayerConnectDialog_ButtonJoinPublicRoom>().InitButton(sessionInfo, this);
            }
        }
    }

    /// <summary>
    /// Tuple order is (isPublic, maxPlayers, allowMods, allowMonke); this sets all four values and
    /// all nine highlights in one step.
    /// </summary>
    public void SetLobbySettings(bool isPublic, int maxPlayers, bool allowMods, bool allowMonke)
    {
        _lobbySettings.Item1 = isPublic;
        _lobbySettings.Item2 = maxPlayers;
        _lobbySettings.Item3 = allowMods;
        _lobbySettings.Item4 = allowMonke;
        
        Util.HighlightButtonAlt(btnPrivateLobby, !isPublic);
        Util.HighlightButtonAlt(btnPublicLobby, isPublic);
        Util.HighlightButtonAlt(btnMaxPlayers2, maxPlayers == 2);
        Util.HighlightButtonAlt(btnMaxPlayers3, maxPlayers == 3);
        Util.HighlightButtonAlt(btnMaxPlayers4, maxPlayers == 4);
        Util.HighlightButtonAlt(btnAllowMods, allowMods);
        Util.HighlightButtonAlt(btnDisallowMods, !allowMods);
        Util.HighlightButtonAlt(btnAllowMonke, allowMonke);
        Util.HighlightButtonAlt(btnDisallowMonke, !allowMonke);
    }

    /// <summary>
    /// region should be "us", "eu" or "ap"
    /// </summary>
    /// <param name="region"></param>
    public void SetCurrentRegionTo(string region)
    {
        // The label is looked up as "region_" plus the code, for example "eu" gives the key
        // "region_eu".
        _currentSelectedRegion = region;
        btnChangeRegionText.text = LocalizationInterpreter.GetTranslation("region_" + _currentSelectedRegion, "");
        ADVRLogger.Log("Changed region to: " + _currentSelectedRegion);
    }

    /// <summary>
    /// Keeps button interactivity and the create-lobby hover hint opposite to each other: the hint
    /// shows only while the code is too short to connect.
    /// </summary>
    private void OnInputFieldChanged() {

        var validRoomCode = IsValidRoomCode();
        foreach (var btnConnect in buttonsConnectToRoom) {
            btnConnect.interactable = validRoomCode;
        }
       
        createLobbyHoverInfo.SetAllowedToDisplay(!validRoomCode);
    }
    
    private bool IsValidRoomCode() {
        // A valid code needs at least 4 characters; with the keypad's cap of 8, keypad codes are
        // valid at 4 to 8 characters.
        return inputFieldRoomCode.text.Length >= 4;
    }

    public void CreateRoom(string pRoomCode)
    {
        CreateOrJoinRoom(pRoomCode, true);
    }

    public void JoinRoom(string pRoomCode)
    {
        CreateOrJoinRoom(pRoomCode, false);
    }
    
    /// <summary>
    /// Async void, so callers such as CreateRoom, JoinRoom and the public room rows neither wait
    /// for it nor see its exceptions; each refusal below opens the error window and returns before
    /// any network state is touched.
    /// </summary>
    public async void CreateOrJoinRoom(string pRoomCode,  bool pCreate) {
        // An empty argument means the typed code is used; public room rows pass the session name
        // instead.
        if (pRoomCode.Length == 0) {
            pRoomCode = inputFieldRoomCode.text;
        }
        
        // Creating is refused when the name matches a session in the last fetched list; before any
        // list is fetched this check is skipped.
        if (_sessionList != null && _sessionList.Any(x => x.Name == pRoomCode) && pCreate) {
            wantsToConnectWindow.SetActive(true);
            connectionErrorWindow.SetActive(true);
            textErrorCode.text = LocalizationInterpreter.GetTranslation("multiplayer_room_code_already_exists", "");
            return;
        }

        // The bad-word filter applies to both creating and joining.
        if (Crosstales.Common.Util.Singleton<Crosstales.BWF.BWFManager>.Instance.Contains(pRoomCode)) {
            wantsToConnectWindow.SetActive(true);
            connectionErrorWindow.SetActive(true);
            textErrorCode.text = LocalizationInterpreter.GetTranslation("multiplayer_bad_word_filter", "");
            return;
        }
        
        // With mods loaded, creating needs Item3 true, and joining needs the room to be in the
        // fetched list with allowMods true. A join to a room not in that list only logs an error
        // and returns, without showing the error window.
        if (GI.modLoader.AreModsEnabledOrLoaded()) {
            //if creating check flag "allowMods"
            if (pCreate) {
                if (!_lobbySettings.Item3) {
                    wantsToConnectWindow.SetActive(true);
                    connectionErrorWindow.SetActive(true);
                    textErrorCode.text = LocalizationInterpreter.GetTranslation("multiplayer_mods_not_allowed", "");
                    return;
                }
            }
            else {
                //joining -> find selected room and check its allow mods flag
                var session = _sessionList?.FirstOrDefault(x => x.Name == pRoomCode);
                if (session == null) {
                    Debug.LogError("Session not found in session list!");
                    return;
                }

                // allowMods in session properties
                session.Properties.TryGetValue("allowMods", out var allowMods);

                if (!(bool) allowMods) {
                    wantsToConnectWindow.SetActive(true);
                    connectionErrorWindow.SetActive(true);
                    textErrorCode.text = LocalizationInterpreter.GetTranslation("multiplayer_mods_not_allowed", "");
                    return;
                }
            }
        }
        
        // Homebase objects are removed and the player pose is saved before the old handler is shut
        // down, and the awaited shutdown finishes before the replacement is made.
        HomebaseNetworkedObjects.INSTANCE.DestroyHomebaseNetworkObjects();
        NetworkHandler.LAST_SINGLEPLAYER_POSITION_ROTATION = (GI.playerController.transform.position, GI.playerLiving.transform.rotation);
        await GI.networkHandler.ShutdownSafely();

        waitingForConnection.SetActive(true);
        var networkHandlerNew = Instantiate(GI.networkHandlerPrefab).GetComponent<NetworkHandler>();
        // GI reads GameHandler.INSTANCE on every access, so after this assignment every
        // GI.networkHandler call, including those inside the callback, uses the new handler.
        GI.networkHandler = networkHandlerNew;
        // A placeholder rig stands at the saved pose while connecting; both callback branches
        // destroy it.
        var dummyTransform = Instantiate(GI.networkHandler.playerRigPrefabDummyForConnecting,NetworkHandler.LAST_SINGLEPLAYER_POSITION_ROTATION.Item1, NetworkHandler.LAST_SINGLEPLAYER_POSITION_ROTATION.Item2);
        // Arguments after the callback: room code, region, the settings tuple, and !pCreate, which
        // is true when joining.
        networkHandlerNew.TryConnectMultiplayer((result) =>
        {
            waitingForConnection.SetActive(false);
            // Session info is read before branching because WaitToSetRotation gets it after either
            // outcome.
            var sessionInfo = GI.networkHandler.GetNetworkRunner().SessionInfo;
            // The property pattern is true only when Result is non-null and its Ok flag is set.
            if (result.Result is { Ok: true })
            {
                wantsToConnectWindow.SetActive(false);
                isConnectedWindow.SetActive(true);
                // Shows the name with its region, for example "ABCD (eu)".
                textRoomCode.text = sessionInfo.Name + " (" + sessionInfo.Region + ")";
                sessionInfo.Properties.TryGetValue("isPublicLobby", out var isPublicLobby);
                textLobbyTitle.text = LocalizationInterpreter.GetTranslation(isPublicLobby == true ? "multiplayer_public_lobby" : "multiplayer_private_lobby", "");
                Destroy(dummyTransform);
            }
            else
            {
                wantsToConnectWindow.SetActive(true);
                connectionErrorWindow.SetActive(true);
                // Fusion shutdown reasons map to localized texts, and any other reason shows as
                // "Error: " plus the reason. Without a Result, the string error codes below map
                // the same way, with their own fallback.
                if (result.Result != null) {
                    switch (result.Result.ShutdownReason) {
                        case ShutdownReason.GameClosed:
                            textErrorCode.text = LocalizationInterpreter.GetTranslation("multiplayer_shutdown_reason_game_closed", "");
                            break;
                        case ShutdownReason.ConnectionTimeout:
                            textErrorCode.text = LocalizationInterpreter.GetTranslation("multiplayer_shutdown_reason_connection_timeout", "");
                            break;
                        case ShutdownReason.GameIsFull:
                            textErrorCode.text = LocalizationInterpreter.GetTranslation("multiplayer_shutdown_reason_game_is_full", "");
                            break;
                        case ShutdownReason.Error:
                            textErrorCode.text = LocalizationInterpreter.GetTranslation("multiplayer_shutdown_error", "");
                            break;
                        default:
                            textErrorCode.text =  $"Error: {result.Result!.ShutdownReason}";
                            break;
                    }
                    ADVRLogger.LogError("Shutdown of Network Handler! Reason: " + result.Result.ShutdownReason);
                }
                else if (result.Error != null) {
                    switch (result.Error) {
                        case "steam_not_initialized":
                            textErrorCode.text = LocalizationInterpreter.GetTranslation("multiplayer_steam_not_initialized", "");
                            break;
                        case "oculus_no_auth_values":
                            textErrorCode.text = LocalizationInterpreter.GetTranslation("multiplayer_oculus_no_auth_values", "");
                            break;
                        case "newer_version_please_update":
                            textErrorCode.text = LocalizationInterpreter.GetTranslation("multiplayer_newer_version_please_update", "");
                            break;
                        case "timeout_while_connecting":
                            textErrorCode.text = LocalizationInterpreter.GetTranslation("multiplayer_timeout_while_connecting", "");
                            break;
                        
                        case ("shutdown_CustomAuthenticationFailed") :
                            textErrorCode.text = LocalizationInterpreter.GetTranslation("multiplayer_auth_failed", "");
                            break;

                        case ("shutdown_GameNotFound"):
                            textErrorCode.text = LocalizationInterpreter.GetTranslation("multiplayer_room_not_found", "");
                            break;
                            
                        case ("shutdown_GameClosed"):
                            textErrorCode.text = LocalizationInterpreter.GetTranslation("multiplayer_shutdown_reason_game_closed", "");
                            break;
                            
                        case ("shutdown_ConnectionTimeout"):
                            textErrorCode.text = LocalizationInterpreter.GetTranslation("multiplayer_shutdown_reason_connection_timeout", "");
                            break;
                            
                        case ("shutdown_GameIsFull"):
                            textErrorCode.text = LocalizationInterpreter.GetTranslation("multiplayer_shutdown_reason_game_is_full", "");
                            break;
                        default:
                            textErrorCode.text = $"Error: {result.Error}";
                            break;
                    }
                    ADVRLogger.LogError("Shutdown of Network Handler! Reason: " + result.Error);
                }
                
                // After any failure the UI pointer is re-registered and a fresh handler is started
                // in singleplayer, so the player is not left without a network handler.
                waitingForConnection.SetActive(false);
                GI.mainMenu.RegisterForUiPointer();
                Destroy(dummyTransform);
                
                GI.networkHandler = Instantiate(GI.networkHandlerPrefab).GetComponent<NetworkHandler>();
                GI.networkHandler.ConnectSingleplayer();
            }
            // Runs after both success and failure.
            StartCoroutine(WaitToSetRotation(sessionInfo));
        }, pRoomCode, _currentSelectedRegion, _lobbySettings, !pCreate);
    }

    private IEnumerator WaitToSetRotation(SessionInfo sessionInfo) {
        // Waits half a second and then turns the player to the main menu's yaw.
        yield return new WaitForSeconds(0.5f);
        GI.FaceInDir(GI.mainMenu.transform.eulerAngles.y);

        //disallow monke here, since the prefab is loaded after connecting
        if (sessionInfo.Properties != null) {
            sessionInfo.Properties.TryGetValue("allowMonke", out var allowMonke);
            // A missing allowMonke property leaves movement unchanged; monke movement is switched
            // off only when the session forbids it and the player is using it.
            if (allowMonke != null && (bool)allowMonke == false && GI.mainMenu.settingsObject.IsUsingMonkeMovement()) {
                GI.playerController.SetMonkeMovement(false);
            }
        }
    }

    /// <summary>
    /// Swaps in a new singleplayer handler, then waits 500 ms before facing this dialog's yaw and
    /// another 1000 ms before respawning the homebase objects that CreateOrJoinRoom removed.
    /// </summary>
    public async void ResetToSingleplayer()
    {
        var playerRot = GI.cameraRig.eulerAngles;
        await GI.networkHandler.ShutdownSafely();

        var networkHandlerNew = Instantiate(GI.networkHandlerPrefab).GetComponent<NetworkHandler>();
        GI.networkHandler = networkHandlerNew;
        GI.networkHandler.ConnectSingleplayer();

        await Task.Delay(500);
        GI.FaceInDir(transform.eulerAngles.y);

        await Task.Delay(1000);
        HomebaseNetworkedObjects.INSTANCE.SpawnHomebaseNetworkObjects();
        
    }

    private void Update() {
        
        // The mic icon is synced only in multiplayer when a voice recorder exists.
        if (GI.IsMultiPlayer() && GI.playerController != null && GI.playerController.voiceRecorder != null)
        {
            imgMicButton.sprite = GI.playerController.voiceRecorder.RecordingEnabled ? micEnabled : micDisabled;
        }
        
        // Player rows refresh every 50th frame, which is about 1.2 times a second at 60 fps.
        if (Time.frameCount % 50 == 0) {
            RefreshPlayerNames();
        }
    }

    public void ToggleMutePlayer()
    {
        GI.playerController.ToggleMuteUnmute();
        // Updates the icon at once instead of waiting for the next Update.
        imgMicButton.sprite = GI.playerController.voiceRecorder.RecordingEnabled ? micEnabled : micDisabled;
    }

    /// <summary>
    /// Hidden from WattleScript. Row id selects a label, and the player is found by matching its
    /// display name to that label's text. The kick RPC is sent only when the local player is master
    /// client.
    /// </summary>
    [WattleScriptHidden]
    public void KickPlayer(int id)
    {
        //find player connected to id
        PlayerRef refToKick = GI.GetAllPlayers().First(x => x.playerController.GetPlayerDisplayName() == txtPlayerNames[id].text).spawnedPlayerId;
        
        if(GI.IsMasterClient()) {
            GI.playerController.playerNetworkHelper.RpcKickPlayer(refToKick);
        }
        
    }

    /// <summary>
    /// Row i shows the i-th player from GetAllPlayers, and higher rows are cleared. For example,
    /// with 2 players and 4 rows, rows 2 and 3 are blank with no host marker or kick button. The
    /// indicator and kick arrays must be at least as long as txtPlayerNames.
    /// </summary>
    private void RefreshPlayerNames() {
        var players = GI.GetAllPlayers();
        for (int i = 0; i < txtPlayerNames.Length; i++) {
            var label = txtPlayerNames[i];
            
            if (players.Count > i) {
                var player = players[i];
                label.text = player.playerController.GetPlayerDisplayName();
                label.color = playerRoleIcons.GetNameTagColorForRole(player.playerController.GetPlayerRole(true));
            }
            else {
                label.text = "";
            }

            if (players.Count > i) {
                var player = players[i];
                var isHost = player.IsSharedModeMasterClient();
                //set host indicator active
                hostPlayerIndicators[i].SetActive(isHost);
                // Kick is offered only on non-host rows, and only when the local runner is the
                // shared-mode master client.
                buttonsKickPlayer[i].gameObject.SetActive(!isHost && GI.networkHandler.GetNetworkRunner().IsSharedModeMasterClient);
            }
            else {
                buttonsKickPlayer[i].gameObject.SetActive(false);
                hostPlayerIndicators[i].SetActive(false);
            }
        }
    }

    private void PS5SetPlayerName(PlayerRef pPlayerRef) {
        
    }

    /// <summary>
    /// Ignored once the session is closed. A remote join shows a localized message, with
    /// "&lt;id&gt;" replaced by the name, after that player's server infos load. A local join
    /// re-registers the UI pointer.
    /// </summary>
    private void LNetworkHandler_AfterPlayerJoined(PlayerRef pPlayerRef) {
        if (!GI.networkHandler.GetNetworkRunner().SessionInfo.IsOpen) {
            return;
        }
        if (!GI.networkHandler.IsLocalPlayer(pPlayerRef)) {
            var player = GI.GetPlayerById(pPlayerRef).playerController;
            player.EnsurePlayerServerInfosLoadedAsync((() => {
                var message = LocalizationInterpreter.GetTranslation("multiplayer_player_joined_game", "").Replace("<id>", player.GetPlayerDisplayName());
                GI.ShowMessageInWorld(message, 2f, 6f, Colors.TEXT_DEFAULT, 1f, false);
            }));
        }

        if (GI.networkHandler.IsLocalPlayer(pPlayerRef)) {
            GI.mainMenu.RegisterForUiPointer();
        }
    }

    private void ClearConnectedList() {
        for (int i = 0; i < txtPlayerNames.Length; i++)
        {
            Destroy(txtPlayerNames[i].gameObject);
        }
    }

    /// <summary>
    /// Set once a disconnect starts, so repeated presses during the reload are ignored.
    /// </summary>
    private bool _pressedDisconnect = false;
    public void DisconnectFromRoom()
    {
        if (_pressedDisconnect)
        {
            return;
        }
        // Clears the saved singleplayer pose to the origin with no rotation before the game
        // reloads.
        NetworkHandler.LAST_SINGLEPLAYER_POSITION_ROTATION = (Vector3.zero, Quaternion.identity);
        GI.ForceReloadGameWithFadeout();
        _pressedDisconnect = true;
    }
}
