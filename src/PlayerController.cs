/*
 * Drives one player rig in the Fusion session. Awake fills unassigned references from the rig's
 * children. Spawned registers the rig with the NetworkHandler on the runner; on the peer with
 * state authority, it also hooks grip input to climbing and the game's initialization event to the
 * movement settings. Each frame, Update moves only that local rig through the CharacterController,
 * combining fading secondary velocity, joystick sliding or climbing, and gravity.
 * RefreshNetworkHelperVariables fills the per-player collections from the game handler's progress,
 * and networked properties carry screen, inventory, load stage and weapon parts. Despawned undoes
 * the registrations and disposes the input actions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;

/// <summary>
/// The player rig (one per player, spawned by NetworkHandler): hands, input, movement (gravity, sliding, climbing,
/// teleporting), the UI pointer, the player's server info (name, role, cosmetics) and the per-player state other
/// peers read (current screen, inventory, found events and crystals, statistics...). References to the rig's
/// other components are found in its children when not assigned.
/// </summary>
public class PlayerController : NetworkBehaviour
{
    public enum PLAYER_CURRENT_SCREEN { IN_MAIN_MENU, IN_HOME_BASE, IN_DUNGEON, IN_DEATH_SCREEN, IN_JOURNAL_PAGE_SCREEN, IN_SPEECHBUBBLE }

    /// <summary>Older names of the screens.</summary>
    public static class PLAYER_SCREEN
    {
        /// <summary>
        /// In_Game resolves to IN_DUNGEON, so comparisons written with either name agree.
        /// </summary>
        public const PLAYER_CURRENT_SCREEN In_Game = PLAYER_CURRENT_SCREEN.IN_DUNGEON;
    }

    public enum MULTIPLAYER_MODEL_STATE { DEFAULT, DEAD, HIDDEN }

    public enum MovementType { WALKING, CLIMBING }

    /// <summary>How far the player got through loading a saved run; players wait for each other per stage.</summary>
    public struct RunLoadStage
    {
        public byte value;
        /// <summary>
        /// Lets a stage be compared with, or stored into, the byte CurrentRunLoadStage without
        /// reading value.
        /// </summary>
        public static implicit operator byte(RunLoadStage pStage) => pStage.value;
    }

    /// <summary>Where this player sees a special enemy, and at which tick.</summary>
    public struct NetworkSpecialEnemyInfo : INetworkStruct
    {
        public Vector3 position;
        public Tick tick;
    }

    /// <summary>Parts of a weapon found so far and how many can be found.</summary>
    public struct NetworkedWeaponPartData : INetworkStruct
    {
        public byte WeaponId;
        public byte FoundParts;
        public byte MaximumAllowedParts;
    }

    /// <summary>The networked integer statistics (PlayerStatistics.NetworkedIntegerStatistics) of the player.</summary>
    public class NetworkedIntegerStatistics : Dictionary<PlayerStatistics.STATISTIC, int>
    {
        /// <summary>
        /// A statistic that was never written reads as 0 instead of throwing.
        /// </summary>
        public int Get(PlayerStatistics.STATISTIC pStatistic) => this.GetValueOrDefault(pStatistic);
    }

    /// <summary>
    /// Units per second squared, added to _currentGravity each frame in Update; the downward speed
    /// stops at MAX_FALL_SPEED, reached after about 2 seconds of falling (20 / 9.81).
    /// </summary>
    public const float GRAVITY = -9.81f;
    public const float MAX_FALL_SPEED = 20f;
    /// <summary>
    /// Amount per second by which the secondary velocity's length shrinks, so a knockback of speed
    /// 8 dies out after 1 second.
    /// </summary>
    public const float SECONDARY_VELOCITY_DAMPING = 8f;
    /// <summary>
    /// Far clip distances of the headset camera; UpdatePlayerViewDistance picks one from the
    /// extended view setting.
    /// </summary>
    public const float VIEW_DISTANCE = 40f;
    public const float EXTENDED_VIEW_DISTANCE = 80f;

    [Header("References")]
    public PlayerHand leftHand;
    public PlayerHand rightHand;
    public Collider leftHandPhysicsCollider;
    public Collider rightHandPhysicsCollider;
    public Transform playerHeadset;
    public Transform vrRoot;
    public Transform headMPReference;
    public PlayerLiving playerLiving;
    public PlayerNetworkHelper playerNetworkHelper;
    public PlayerNetworkModel playerNetworkModel;
    public PlayerStatsUI playerStatsUI;
    public Minimap minimap;
    public PlayerFog playerFog;
    public PlayerMockController playerMockController;
    public ComfortVignette comfortVignette;
    public IngameConsoleVR ingameConsole;
    public MeshRenderer hitPlaneRenderer;
    public GameObject spectatorCamera;
    public Photon.Voice.Unity.Recorder voiceRecorder;
    public PlayerMPTag[] nameTags;
    /// <summary>
    /// Set in Spawned; Update does nothing while it is null.
    /// </summary>
    [NonSerialized] public NetworkObject networkObject;

    [Header("Movement")]
    /// <summary>Off until the game has placed the player (menu closed, run loaded...).</summary>
    public bool useGravity;
    public bool aprilFoolsGTMovement;

    [NonSerialized] public bool isFinishedInitializing;

    [Networked] public PLAYER_CURRENT_SCREEN networkedPlayerCurrentScreen { get; set; }
    [Networked] public Inventory networkedPlayerInventory { get; set; }
    [Networked] public byte CurrentRunLoadStage { get; set; }
    /// <summary>
    /// Stays UNDEFINED until written; NetworkHandler counts a player as low-performance from this
    /// value.
    /// </summary>
    [Networked] public SystemConfiguration networkedSystemConfiguration { get; set; } = SystemConfiguration.UNDEFINED;
    [Networked] public NetworkBool networkHasUnlockedInsightShop { get; set; }
    [Networked] public NetworkedWeaponPartData NetworkWeaponPartData { get; set; }
    /// <summary>
    /// Keyed by the special enemy's NetworkId, with room for at most 32 entries.
    /// </summary>
    [Networked, Capacity(32)] public NetworkDictionary<NetworkId, NetworkSpecialEnemyInfo> networkedSpecialEnemyInfos { get; }

    /// <summary>
    /// These collections have no [Networked] attribute; RefreshNetworkHelperVariables rebuilds them
    /// from the local game handler, clearing each one first.
    /// </summary>
    public readonly NetworkedIntegerStatistics NetworkedStatistics = new();
    public readonly HashSet<int> networkedBoughtInsightUpgrades = new();
    public readonly HashSet<int> networkedLockedRelics = new();
    public readonly HashSet<AugmentCrystalId> FoundCrystals = new();
    private readonly Dictionary<int, SpecialEventGraph.FoundSpecialEventData> _foundSpecialEvents = new();

    public PlayerInputAction InputActions { get; private set; }
    public PlayerHand.HandType PointerHand { get; private set; } = PlayerHand.HandType.Right;
    /// <summary>
    /// Climbing whenever a hand holds a grip, so _climbingHand alone decides the mode.
    /// </summary>
    public MovementType CurrentMovementType => _climbingHand != null ? MovementType.CLIMBING : MovementType.WALKING;

    /// <summary>Shift from the headset to the rig on the ground, so a teleport puts the player's head over the target.</summary>
    public Vector3 teleportOffset
    {
        get
        {
            // Example: rig at (0,0,0) and headset at (0.5,1.7,0.2) give an offset of
            // (-0.5,0,-0.2). Teleporting to (10,0,10) then puts the rig at (9.5,0,9.8), and the
            // head lands over the target. Y is zeroed so the height comes from the target alone.
            Vector3 offset = transform.position - playerHeadset.position;
            offset.y = 0f;
            return offset;
        }
    }

    public event Action OnPlayerServerInfoLoaded;

    private CharacterController _characterController;
    /// <summary>
    /// A set, so an id registered twice needs only one unregister to be removed.
    /// </summary>
    private readonly HashSet<string> _uiPointerIds = new();
    /// <summary>
    /// A length of 0 or less keeps the ray off even while ids are registered.
    /// </summary>
    private float _uiPointerLength = 5f;
    /// <summary>
    /// Vertical speed, negative when falling; reset to 0 on ground contact, while climbing and on
    /// teleport.
    /// </summary>
    private float _currentGravity;
    private Vector3 _secondaryVelocity;
    private float _slidingMovementSpeed;
    private bool _monkeMovement;
    /// <summary>
    /// The hand gripping something climbable, or null while walking; only one hand climbs at a
    /// time, and the latest successful grip wins.
    /// </summary>
    private PlayerHand _climbingHand;
    /// <summary>
    /// Hand position after the previous frame's move, used for the hand's own movement delta in
    /// Update.
    /// </summary>
    private Vector3 _climbingHandLastPosition;
    /// <summary>
    /// Set once and never reset, so OnPlayerServerInfoLoaded fires at most once per rig.
    /// </summary>
    private bool _serverInfoLoaded;
    private CloudCosmeticsJson _cosmetics;

    private static GameHandler GI => GameHandler.INSTANCE;

    /// <summary>
    /// Runs before Spawned, so the references and input actions exist when Spawned subscribes to
    /// grip input.
    /// </summary>
    private void Awake()
    {
        foreach (PlayerHand hand in GetComponentsInChildren<PlayerHand>(true))
        {
            // Takes only the first hand of each type, and only when none was assigned.
            if (hand.handType == PlayerHand.HandType.Left && leftHand == null) leftHand = hand;
            if (hand.handType == PlayerHand.HandType.Right && rightHand == null) rightHand = hand;
        }
        if (leftHandPhysicsCollider == null && leftHand != null && leftHand.physicsCollider != null) leftHandPhysicsCollider = leftHand.physicsCollider.GetComponent<Collider>();
        if (rightHandPhysicsCollider == null && rightHand != null && rightHand.physicsCollider != null) rightHandPhysicsCollider = rightHand.physicsCollider.GetComponent<Collider>();
        // The first Camera among the children, active or not, becomes the headset.
        if (playerHeadset == null && GetComponentInChildren<Camera>(true) is Camera headsetCamera) playerHeadset = headsetCamera.transform;
        if (vrRoot == null && playerHeadset != null) vrRoot = playerHeadset.parent;
        // Without a separate reference, other peers follow the headset itself.
        if (headMPReference == null) headMPReference = playerHeadset;
        playerLiving = FindInRig(playerLiving);
        playerNetworkHelper = FindInRig(playerNetworkHelper);
        playerNetworkModel = FindInRig(playerNetworkModel);
        playerStatsUI = FindInRig(playerStatsUI);
        minimap = FindInRig(minimap);
        playerFog = FindInRig(playerFog);
        playerMockController = FindInRig(playerMockController);
        comfortVignette = FindInRig(comfortVignette);
        ingameConsole = FindInRig(ingameConsole);
        voiceRecorder = FindInRig(voiceRecorder);
        if (nameTags == null || nameTags.Length == 0) nameTags = GetComponentsInChildren<PlayerMPTag>(true);
        if (playerLiving != null) playerLiving.playerController = this;
        _characterController = GetComponent<CharacterController>();
        // Adds a CharacterController if the rig lacks one, since Update moves the rig only through
        // it.
        if (_characterController == null) _characterController = gameObject.AddComponent<CharacterController>();
        InputActions = new PlayerInputAction();
    }

    /// <summary>
    /// Keeps an assigned reference; otherwise searches the children, inactive ones included, and
    /// returns null if none is found.
    /// </summary>
    private T FindInRig<T>(T pAssigned) where T : Component => pAssigned != null ? pAssigned : GetComponentInChildren<T>(true);

    public override void Spawned()
    {
        base.Spawned();
        // Must be set before AddSpawnedPlayer, which reads networkObject for the player's id and
        // head.
        networkObject = GetComponent<NetworkObject>();
        // Only the owning peer reads input and follows game initialization; remote copies just
        // register.
        if (HasStateAuthority)
        {
            // These subscriptions last until Despawned disposes the input actions.
            InputActions.LeftHand.Grip.performed += _ => TryStartClimbing(leftHand);
            InputActions.RightHand.Grip.performed += _ => TryStartClimbing(rightHand);
            InputActions.LeftHand.Grip.canceled += _ => StopClimbing(PlayerHand.HandType.Left);
            InputActions.RightHand.Grip.canceled += _ => StopClimbing(PlayerHand.HandType.Right);
            GI.GameHandlerInitialized += OnGameHandlerInitialized;
        }
        // Expects the NetworkHandler on the runner's GameObject, where NetworkHandler adds the
        // runner.
        Runner.GetComponent<NetworkHandler>().AddSpawnedPlayer(this);
        // With a null callback, this only marks the server info as loaded and raises
        // OnPlayerServerInfoLoaded.
        EnsurePlayerServerInfosLoadedAsync(null);
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        base.Despawned(runner, hasState);
        NetworkHandler networkHandler = runner.GetComponent<NetworkHandler>();
        if (networkHandler != null) networkHandler.RemoveSpawnedPlayer(this);
        if (HasStateAuthority)
        {
            // Removes the handler added in Spawned, so the game handler no longer calls into a
            // despawned rig.
            GI.GameHandlerInitialized -= OnGameHandlerInitialized;
            GI.InvokeOnLocalPlayerDespawned(this);
        }
        InputActions.Dispose();
    }

    /// <summary>
    /// Applies the movement settings; runs when the game is initialized (or the rig respawned) and when the
    /// movement type setting changes.
    /// </summary>
    public void OnGameHandlerInitialized(bool pFirstLoad)
    {
        // Publishes progress first, then applies the movement style from the settings, then the
        // camera's clip distance.
        RefreshNetworkHelperVariables();
        Settings settings = GI.mainMenu != null ? GI.mainMenu.settingsObject : null;
        // Skipped when the main menu or its settings are missing, which leaves the previous
        // movement style.
        if (settings != null) SetMonkeMovement(settings.IsUsingMonkeMovement());
        UpdatePlayerViewDistance();
    }

    public void RefreshInput()
    {
        // The only Enable call here; until it runs, the grip and joystick actions deliver nothing.
        InputActions.Enable();
    }

    private void Update()
    {
        // Only the peer with state authority moves its rig; remote copies, and a rig before
        // Spawned, skip the frame.
        if (networkObject == null || !HasStateAuthority) return;
        float deltaTime = Time.deltaTime;
        // The secondary velocity applies both while walking and while climbing.
        Vector3 motion = _secondaryVelocity * deltaTime;

        if (_climbingHand != null)
        {
            // The body moves opposite to the gripping hand, so the hand stays where it holds on.
            Vector3 handPosition = _climbingHand.transform.position;
            // Example: if the hand dropped from y=1.0 to y=0.9 since the last frame, the motion
            // gains +0.1 upward, pulling the body up the wall.
            motion -= handPosition - _climbingHandLastPosition;
            // Cleared so that letting go starts a fall from rest.
            _currentGravity = 0f;
        }
        else
        {
            Vector2 stick = InputActions.LeftHand.Joystick.ReadValue<Vector2>();
            if (stick != Vector2.zero && playerHeadset != null)
            {
                // The gaze is flattened onto the ground plane, so looking up or down neither slows
                // nor lifts the slide.
                Vector3 forward = Vector3.ProjectOnPlane(playerHeadset.forward, Vector3.up).normalized;
                // Cross(up, forward) points to the player's right in Unity's left-handed axes; for
                // a forward of (0,0,1) it gives (1,0,0).
                Vector3 right = Vector3.Cross(Vector3.up, forward);
                // Speed comes only from SetSlidingMovementSpeed; it is 0 until then, so the stick
                // has no effect before that.
                motion += (forward * stick.y + right * stick.x) * (_slidingMovementSpeed * deltaTime);
            }
            // Example: falling from rest, _currentGravity is about -9.81 after 1 second and never
            // goes below -20. With gravity off it is held at 0.
            _currentGravity = useGravity ? Mathf.Max(_currentGravity + GRAVITY * deltaTime, -MAX_FALL_SPEED) : 0f;
            motion += Vector3.up * (_currentGravity * deltaTime);
        }

        // Ground contact, reported as CollisionFlags.Below, ends the fall; a zero motion skips
        // Move and keeps the current value.
        if (motion != Vector3.zero && (_characterController.Move(motion) & CollisionFlags.Below) != 0) _currentGravity = 0f;
        // Recorded after the move, so the next frame's delta holds only the hand's own movement,
        // not the body shift just applied.
        if (_climbingHand != null) _climbingHandLastPosition = _climbingHand.transform.position;
        _secondaryVelocity = Vector3.MoveTowards(_secondaryVelocity, Vector3.zero, SECONDARY_VELOCITY_DAMPING * deltaTime);
    }

    public CharacterController GetCharacterController() => _characterController;

    public void SetSlidingMovementSpeed(float pSpeed) => _slidingMovementSpeed = pSpeed;

    /// <summary>Velocity on top of the player's own movement (knockback, dashes); it fades out.</summary>
    public void SetSecondaryVelocity(Vector3 pVelocity) => _secondaryVelocity = pVelocity;

    public void ResetCurrentGravity() => _currentGravity = 0f;

    public void SetMonkeMovement(bool monkeMovement) => _monkeMovement = monkeMovement;

    private void TryStartClimbing(PlayerHand pHand)
    {
        // A grip with nothing climbable is ignored; a grip while already climbing switches to this
        // hand.
        if (pHand == null || pHand.GetBestClimbableObject() == null) return;
        _climbingHand = pHand;
        _climbingHandLastPosition = pHand.transform.position;
    }

    public void StopClimbing(PlayerHand.HandType pHandType)
    {
        // Releasing the other hand's grip does not end the climb.
        if (_climbingHand != null && _climbingHand.handType == pHandType) _climbingHand = null;
    }

    public void TeleportPlayerToLocation(Vector3 pPosition, bool pSkipOffset = false)
    {
        // Without a headset there is no offset, so the rig lands exactly on the target.
        transform.position = pSkipOffset || playerHeadset == null ? pPosition : pPosition + teleportOffset;
        // Clears fall speed and knockback so neither carries over to the new place.
        _currentGravity = 0f;
        _secondaryVelocity = Vector3.zero;
    }

    public void TeleportPlayerWithCameraFade(Vector3 pPosition, float pYaw, bool pSkipOffset, Action pOnFinished)
    {
        StartCoroutine(TeleportWithFade());

        IEnumerator TeleportWithFade()
        {
            // The fade-out takes 1/4 second; the turn and move happen once it has elapsed, then
            // the fade-in is requested.
            const float fadeSpeed = 4f;
            playerLiving.playerHitEffect.FadeScreen(true, fadeSpeed);
            yield return new WaitForSeconds(1f / fadeSpeed);
            GI.FaceInDir(pYaw);
            TeleportPlayerToLocation(pPosition, pSkipOffset);
            playerLiving.playerHitEffect.FadeScreen(false, fadeSpeed);
            pOnFinished?.Invoke();
        }
    }

    #region UI pointer

    /// <summary>While anything has registered, the pointer hand shows its UI ray.</summary>
    public void RegisterForUiPointer(string pId)
    {
        _uiPointerIds.Add(pId);
        RefreshUiPointer();
    }

    public void UnregisterForUiPointer(string pId)
    {
        _uiPointerIds.Remove(pId);
        RefreshUiPointer();
    }

    public void SetUIPointerLength(float pLength) => _uiPointerLength = pLength;

    public void SetPointerHand(PlayerHand.HandType pHandType, bool pRefresh)
    {
        PointerHand = pHandType;
        // With pRefresh false, the ray stays on the old hand until the next refresh.
        if (pRefresh) RefreshUiPointer();
    }

    private void RefreshUiPointer()
    {
        // The ray needs at least one registered id and a positive length; only the pointer hand
        // shows it.
        bool pointerActive = _uiPointerIds.Count > 0 && _uiPointerLength > 0f;
        if (leftHand != null) leftHand.UiLineTracerEnabled = pointerActive && PointerHand == PlayerHand.HandType.Left;
        if (rightHand != null) rightHand.UiLineTracerEnabled = pointerActive && PointerHand == PlayerHand.HandType.Right;
    }

    #endregion

    #region Per-player state

    /// <summary>Copies the local player's progress into the state the other players read.</summary>
    public void RefreshNetworkHelperVariables()
    {
        // Every collection is cleared first, so a missing source leaves its collection empty
        // rather than holding an earlier run's entries.
        _foundSpecialEvents.Clear();
        FoundCrystals.Clear();
        if (GI.specialEventsGraph != null)
        {
            foreach (var foundEvent in GI.specialEventsGraph.specialEventsFound) _foundSpecialEvents[foundEvent.Key] = foundEvent.Value;
            if (GI.specialEventsGraph.FoundCrystals != null) FoundCrystals.UnionWith(GI.specialEventsGraph.FoundCrystals);
        }
        networkedBoughtInsightUpgrades.Clear();
        // Bought insight upgrades are the acolyte's bought progresses, stored by idAsHash.
        if (GI.progressHandler != null && GI.progressHandler.progressesOnDisk != null)
            networkedBoughtInsightUpgrades.UnionWith(GI.progressHandler.GetProgressesByNpc("acolyte").Where(x => x.IsBought()).Select(x => x.idAsHash));
        networkedLockedRelics.Clear();
        if (GI.itemInterpreter != null && GI.itemInterpreter.pickupsOnDisk != null && GI.lockedItems != null)
            networkedLockedRelics.UnionWith(GI.itemInterpreter.pickupsOnDisk.Where(x => !x.HasUnlockedItem()).Select(x => x.idAsHash));
        if (GI.playerStatistics != null)
        {
            foreach (PlayerStatistics.STATISTIC statistic in PlayerStatistics.NetworkedIntegerStatistics)
                NetworkedStatistics[statistic] = GI.playerStatistics.statistics.TryGetValue(statistic, out object value) && value is int count ? count : 0;
        }
        // Reads the saved story flag through Easy Save, with false when the key is absent.
        networkHasUnlockedInsightShop = ES3.Load("story_insightshop", false, GI.e3Settings);
    }

    public bool HasFoundSpecialEvent(int pId) => _foundSpecialEvents.ContainsKey(pId);

    public SpecialEventGraph.FoundSpecialEventData GetFoundSpecialEvent(int pId) => _foundSpecialEvents.GetValueOrDefault(pId);

    public void SetMultiplayerModelState(MULTIPLAYER_MODEL_STATE pState)
    {
        if (playerNetworkModel == null) return;
        // DEAD looks like DEFAULT here; only HIDDEN turns the model's renderers off.
        foreach (Renderer modelRenderer in playerNetworkModel.GetComponentsInChildren<Renderer>(true)) modelRenderer.enabled = pState != MULTIPLAYER_MODEL_STATE.HIDDEN;
    }

    public void UpdatePlayerViewDistance()
    {
        Camera headsetCamera = playerHeadset != null ? playerHeadset.GetComponent<Camera>() : null;
        // Without a camera on the headset, the clip plane is left as it is.
        if (headsetCamera == null) return;
        bool extendedView = GI.mainMenu != null && GI.mainMenu.settingsObject != null && GI.mainMenu.settingsObject.IsExtendedViewEnabled();
        headsetCamera.farClipPlane = extendedView ? EXTENDED_VIEW_DISTANCE : VIEW_DISTANCE;
    }

    public void ToggleMuteUnmute()
    {
        if (voiceRecorder != null) voiceRecorder.RecordingEnabled = !voiceRecorder.RecordingEnabled;
    }

    #endregion

    #region Player server info

    // Names, roles and cosmetics live on the sign-in service; without a session the local defaults stand in.

    public void EnsurePlayerServerInfosLoadedAsync(Action pOnLoaded)
    {
        // The flag is set before invoking, so a listener that calls back in does not raise the
        // event twice.
        if (!_serverInfoLoaded)
        {
            _serverInfoLoaded = true;
            OnPlayerServerInfoLoaded?.Invoke();
        }
        // The callback runs on every call, whether or not the info was loaded before.
        pOnLoaded?.Invoke();
    }

    public bool HasLoadedPlayerServerInfo() => _serverInfoLoaded;

    /// <summary>
    /// Uses Fusion's player id, such as "Player 3", and plain "Player" before Spawned.
    /// </summary>
    public string GetPlayerDisplayName() => networkObject != null ? $"Player {networkObject.StateAuthority.PlayerId}" : "Player";

    public string GetPlayerRole(bool pRespectHidden) => "player";

    public bool GetPlayerRoleHidden() => false;

    /// <summary>Only server-granted roles unlock the premium add-ons; a plain player has none.</summary>
    public bool DoesRoleGrantPremiumAddonAccess(bool pRespectHidden) => false;

    /// <summary>
    /// Built on first read and cached until InvalidatePlayerCosmeticsCache clears it.
    /// </summary>
    public CloudCosmeticsJson GetPlayerCosmetics() => _cosmetics ??= GetPlayerDefaultCosmeticsWhenNoConnection();

    public CloudCosmeticsJson GetPlayerDefaultCosmeticsWhenNoConnection() => new CloudCosmeticsJson
    {
        head = new CosmeticJson(), hat = new CosmeticJson(), hair = new CosmeticJson(),
        beard = new CosmeticJson(), torso = new CosmeticJson(), cape = new CosmeticJson()
    };

    /// <summary>Drops unsaved edits: the next read returns the stored cosmetics.</summary>
    public void InvalidatePlayerCosmeticsCache() => _cosmetics = null;

    public void UpdatePlayerCosmeticsToCloud() => ADVRLogger.LogWarning("Cosmetics are not saved: not signed in.");

    public void ToggleHideRoleStatusToCloud() => ADVRLogger.LogWarning("Role visibility is not saved: not signed in.");

    #endregion

    #region Run requests

    public void SaveLocalState() => GameHandler.SaveAllValuesToFile(GI.IsMultiPlayer());

    /// <summary>The host asks this player to save and send back its part of the run save.</summary>
    [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
    public void RpcRequestSaveGameAndSaveLocalState(RpcInfo info = default)
    {
        // Runs on this rig's state authority. The reply goes to the peer that sent the request,
        // under the key that NetworkHandler passes on to the run save manager.
        SaveLocalState();
        byte[] savedPlayer = RunSaveManager.CreateSerializedSavedPlayer(playerLiving, this, GI.GetLocalPlayerAccountId());
        Runner.SendReliableDataToPlayer(info.Source, RunSaveManager.NetworkedPlayerSaveGameKey, savedPlayer);
    }

    [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
    public void RpcRequestEndRun(string pReasonTranslationKey, GameHandler.LOAD_BEHAVIOR pLoadBehavior)
    {
        ADVRLogger.Log($"Run ended by the host: {pReasonTranslationKey}");
        // Stores where to go after loading on the game handler, then ends the run with a fade-out.
        GI.afterLoadBehavior = pLoadBehavior;
        GI.EndRunWithFadeout(false);
    }

    [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
    public void RpcRequestEndRunHostMigration(string pTranslationKey, bool pReloadingDungeon)
    {
        ADVRLogger.Log($"Run ended by host migration: {pTranslationKey}");
        GI.EndRunWithFadeout(false, true, pReloadingDungeon);
    }

    #endregion
}
