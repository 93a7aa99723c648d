/*
 * Holds an inspector-editable block of debug switches alongside GameHandler coroutines and helpers
 * for fading to the lobby, refreshing home-base UI, resuming from pause and starting a session
 * automatically. Most getters on DebugSettings check the master enabled flag first, so with it off
 * they yield a neutral value (false, 0, empty, null, NONE, DEFAULT, or 1 for enemy health)
 * whatever the serialized fields hold. The auto-start coroutines read those getters. The
 * multiplayer path joins or creates a room named by DefaultRoomCode, then waits on player count,
 * the run-preparation UI and initialization before the shared-mode master client presses start.
 * The single-player path closes the main menu and presses start directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using Unity.Multiplayer.Playmode;
using UnityEngine;

public partial class GameHandler : MonoBehaviour
{
    /// <summary>
    /// Serializable so Unity shows and stores it in the inspector; most raw fields are private or
    /// internal and are read through the gated getters further down.
    /// </summary>
    [Serializable]
    public class DebugSettings
    {
        public enum STATIC_SEED_TYPE
        {
            NO,
            ONLY_INTEGER_SEED,
            FULL_ENCODED_SEED,
        }
        /// <summary>
        /// WeaponIdToEquip casts this to int, so declaration order is the id: SWORD_KNIFE 0,
        /// CROSSBOW_DAGGER 1, MAGIC_BOOK 2, FLAIL_BOMB 3. Reordering members changes the ids, and 0
        /// is also what the getter returns when disabled.
        /// </summary>
        public enum WEAPON_TO_ID
        {
            SWORD_KNIFE,
            CROSSBOW_DAGGER,
            MAGIC_BOOK,
            FLAIL_BOMB
        }

        /// <summary>
        /// Any member except OFF turns auto join on; AutoJoinAllowMods and AutoJoinAllowMonke each
        /// match two members, and ON_ALLOW_MODS_AND_MONKE sets both.
        /// </summary>
        public enum MULTIPLAYER_AUTO_JOIN_MODE
        {
            OFF,
            ON_ALLOW_MODS,
            ON_ALLOW_MONKE,
            ON_ALLOW_MODS_AND_MONKE,
        }

        public enum LAUNCH_MODE
        {
            DEFAULT,
            FLATSCREEN_BUT_VR_SIMULATED,
        }

        public enum LOAD_MODE
        {
            DEFAULT,
            FAST,
            EXTREME,
        }

        public enum AUTO_START
        {
            NONE,
            DUNGEON,
            ARENA,
        }

        public enum SAVE_SIMULATION
        {
            NO_SIMULATION,
            DONT_SAVE_OVER_CURRENT_SAVE,
            FRESH_SAVE,
            AFTER_FIRST_RUN,
            NORMAL_SAVE,
            HUNDRED_PERCENT_SAVE,
        }

        [SerializeField]
        public string debugVersionCode;

        [SerializeField]
        private string _defaultRoomCode = "TEST";

        /// <summary>
        /// Multiplayer auto start waits until at least this many players are spawned; the getter
        /// gives 0 when disabled, so that wait passes as soon as playerController exists.
        /// </summary>
        [SerializeField] private int _amountPlayersToAutoStartDungeon = 2;

        [SerializeField] public LAUNCH_MODE launchMode;

        [SerializeField] internal CONNECT_TYPE _connectType;

        [SerializeField] private DUNGEON_FLOOR _startFloor = DUNGEON_FLOOR.OVERGROWN_GATEHOUSE;

        /// <summary>
        /// Master switch: while false, the gated getters return their neutral values.
        /// AutoJoinAllowMods, AutoJoinAllowMonke and IsFlatscreenMode do not read it.
        /// </summary>
        [SerializeField] public bool enabled;

        [SerializeField] public MULTIPLAYER_AUTO_JOIN_MODE _autoJoinMultiplayerSession;

        [SerializeField] private bool _speedUpArenaWaves;

        [SerializeField] private bool _playerAlwaysReadyInRunPreparation;

        [SerializeField] private AUTO_START _autoStart;

        [SerializeField] private LOAD_MODE _loadMode;

        [SerializeField] private bool _speedUpAnimationsAndTransitions;

        [SerializeField] private bool _nonHostPlayersFollowHost;

        [SerializeField] WEAPON_TO_ID _weaponIdToEquip;

        [Range(0, 10)] [SerializeField] private int _newGamePlusLevel;

        [SerializeField] private bool _sceneViewFollowsPlayerView;

        [SerializeField] private bool _applyBatEarRelicAutomatically;

        [SerializeField] private bool _speedupGhostFights;

        [SerializeField] private bool _enableKeyDebugPresses;

        [SerializeField] private bool _automaticallyKillEnemies;

        [SerializeField] private bool _consoleUsageDisablesSaving;

        [SerializeField] private bool _forceOculusOpenXR;

        [SerializeField] private bool _showAuthorityColorsOnObjects;

        [SerializeField] private bool _equipWeaponsInHomebase;

        [SerializeField] private bool _startRunAsRichPerson;

        [SerializeField] private bool _startRunAsInvinciblePerson;

        [SerializeField] private bool _startRunAsNearlyDeadPerson;

        [SerializeField] private bool _showDebugInfosOnScreen;

        [SerializeField] private bool _useDifferentSaveFileInBuild;

        [SerializeField] private bool _enableIngameConsoleInMP;

        [SerializeField] private bool _allow1PlayerMultiplayerGames;

        [SerializeField] private bool _freezeEnemyMovement;

        /// <summary>
        /// The field defaults to 0, but EnemyHealthMultiplier returns 1 when disabled, so a 0
        /// multiplier only comes through while enabled is true.
        /// </summary>
        [Range(0, 10)] [SerializeField] private float _enemyHealthMultiplier;

        [SerializeField] private bool _dontGoToDeathScreenAfterDeathInMP;

        [SerializeField] private bool _speedUpBossFights;

        [SerializeField] private bool _showHealthOfEnemies;

        [SerializeField] private bool _showDebugMinimap;

        [SerializeField] private bool _displayNetworkedMenuScreen;

        [SerializeField] private bool _displayUiPointerIds;

        [SerializeField] private bool _alwaysFetchNewsFromGitHub;

        [SerializeField] SAVE_SIMULATION _saveSimulation;

        [SerializeField] bool _spawnDebugStartRoomProps;
        [SerializeField] bool _spawnDebugStartRoomEnemy;
        [SerializeField] bool _fastGenerationSpeed;
        [SerializeField] public bool _spawnTestArea;

        [SerializeField] STATIC_SEED_TYPE _staticSeedType = STATIC_SEED_TYPE.NO;

        /// <summary>
        /// StaticEncodedConfig turns both a null and an empty value here into null.
        /// </summary>
        [SerializeField] string _staticEncodedConfig;
        [SerializeField] bool _onlySpawnBossRooms;
        [SerializeField] string _attachAfterStartRoom;
        [SerializeField] string _forcePOI;

        [Range(0, 30)] [SerializeField] int _amountOfPOIsInDungeon;

        [SerializeField] private ArenaWaveGraph _arenaWaveGraphForStartNode;

        [SerializeField] string _startArenaNodeGuid;

        [SerializeField] bool _useDebugTextureForFloors;

        [SerializeField] private bool _simulateUnlocks1;

        [SerializeField] private bool _simulateUnlocks2;

        [SerializeField] private bool _simulateUnlocks3;

        [SerializeField] private bool _simulateUnlocks4;

        /// <summary>
        /// One array per player slot, 1 to 4, with the special event arrays below following the
        /// same layout.
        /// </summary>
        [SerializeField] string[] _unlockedInsightUpgradesPlayer1;
        [SerializeField] string[] _unlockedInsightUpgradesPlayer2;
        [SerializeField] string[] _unlockedInsightUpgradesPlayer3;
        [SerializeField] string[] _unlockedInsightUpgradesPlayer4;
        
        [SerializeField] SpecialEventGraph.FoundSpecialEventData[] _specialEventGraphPlayer1;
        [SerializeField] SpecialEventGraph.FoundSpecialEventData[] _specialEventGraphPlayer2;
        [SerializeField] SpecialEventGraph.FoundSpecialEventData[] _specialEventGraphPlayer3;
        [SerializeField] SpecialEventGraph.FoundSpecialEventData[] _specialEventGraphPlayer4;




        public bool ApplyBatEarRelicAutomatically => enabled && _applyBatEarRelicAutomatically;
        public bool SpeedUpArenaWaves => enabled && _speedUpArenaWaves;

        /// <summary>
        /// True only when enabled and the mode is not OFF. The two getters below skip the enabled
        /// check and report the stored mode even while debugging is off.
        /// </summary>
        public bool AutoJoinMultiplayerSession => enabled && _autoJoinMultiplayerSession != MULTIPLAYER_AUTO_JOIN_MODE.OFF;

        /// <summary>
        /// Example: ON_ALLOW_MODS makes only this true, while ON_ALLOW_MODS_AND_MONKE makes both
        /// this and AutoJoinAllowMonke true.
        /// </summary>
        public bool AutoJoinAllowMods => _autoJoinMultiplayerSession == MULTIPLAYER_AUTO_JOIN_MODE.ON_ALLOW_MODS || _autoJoinMultiplayerSession == MULTIPLAYER_AUTO_JOIN_MODE.ON_ALLOW_MODS_AND_MONKE;
        public bool AutoJoinAllowMonke => _autoJoinMultiplayerSession == MULTIPLAYER_AUTO_JOIN_MODE.ON_ALLOW_MONKE || _autoJoinMultiplayerSession == MULTIPLAYER_AUTO_JOIN_MODE.ON_ALLOW_MODS_AND_MONKE;

        /// <summary>
        /// Disabled gives an empty string; DoMultiplayerAutoStart then creates a room named BURP
        /// instead, because it tests Length &gt; 0.
        /// </summary>
        public string DefaultRoomCode => enabled ? _defaultRoomCode.ToUpper() : "";

        public AUTO_START AutoStart => enabled ? _autoStart : AUTO_START.NONE;

        public int AmountPlayersToAutoStartDungeon => enabled ? _amountPlayersToAutoStartDungeon : 0;

        public LOAD_MODE LoadMode => enabled ? _loadMode : LOAD_MODE.DEFAULT;

        public bool SpeedUpAnimationsAndTransitions => enabled && _speedUpAnimationsAndTransitions;

        public bool NonHostPlayersFollowHost => enabled && _nonHostPlayersFollowHost;

        public int WeaponIdToEquip => enabled ? (int)_weaponIdToEquip : 0;

        public int NewGamePlusLevel => enabled ? _newGamePlusLevel : 0;

        public bool SceneViewFollowsPlayerView => enabled && _sceneViewFollowsPlayerView;

        public bool SpeedupGhostFights => enabled && _speedupGhostFights;

        public bool AutomaticallyKillEnemies => enabled && _automaticallyKillEnemies;

        public bool ConsoleUsageDisablesSaving => enabled && _consoleUsageDisablesSaving;

        public SAVE_SIMULATION SaveSimulation => enabled ? _saveSimulation : SAVE_SIMULATION.NO_SIMULATION;

        public bool ShowHealthOfEnemies => enabled && _showHealthOfEnemies;

        public bool ShowDebugMinimap => enabled && _showDebugMinimap;

        public bool EnableKeyDebugPresses => enabled && _enableKeyDebugPresses;

        public bool ForceOculusOpenXR => enabled && _forceOculusOpenXR;

        public bool ShowAuthorityColorsOnObjects => enabled && _showAuthorityColorsOnObjects;

        public bool PlayerAlwaysReadyInRunPreparation => enabled && _playerAlwaysReadyInRunPreparation;

        public bool EquipWeaponsInHomebase => enabled && _equipWeaponsInHomebase;

        public bool StartRunAsRichPerson => enabled && _startRunAsRichPerson;

        public bool StartRunAsInvinciblePerson => enabled && _startRunAsInvinciblePerson;

        public bool StartRunAsNearlyDeadPerson => enabled && _startRunAsNearlyDeadPerson;

        public bool ShowDebugInfosOnScreen => enabled && _showDebugInfosOnScreen;

        public bool UseDifferentSaveFileInBuild => enabled && _useDifferentSaveFileInBuild;

        public bool EnableIngameConsoleInMP => enabled && _enableIngameConsoleInMP;

        public bool Allow1PlayerMultiplayerGames => enabled && _allow1PlayerMultiplayerGames;

        public bool FreezeEnemyMovement => enabled && _freezeEnemyMovement;

        /// <summary>
        /// Unlike the other numeric getters, the neutral value here is 1f rather than 0, so
        /// multiplying by it leaves a value unchanged.
        /// </summary>
        public float EnemyHealthMultiplier => enabled ? _enemyHealthMultiplier : 1f;

        public bool DontGoToDeathScreenAfterDeathInMP => enabled && _dontGoToDeathScreenAfterDeathInMP;

        public bool SpeedUpBossFights => enabled && _speedUpBossFights;

        public bool DisplayNetworkedMenuScreen => enabled && _displayNetworkedMenuScreen;

        public bool DisplayUiPointerIds => enabled && _displayUiPointerIds;

        public bool AlwaysFetchNewsFromGitHub => enabled && _alwaysFetchNewsFromGitHub;

        public string ForcePOI => enabled ? _forcePOI : "";

        public int AmountOfPOIsInDungeon => enabled ? _amountOfPOIsInDungeon : 0;

        public bool UseDebugTextureForFloors => enabled && _useDebugTextureForFloors;

        public bool SpawnDebugStartRoomProps => enabled && _spawnDebugStartRoomProps;

        public bool SpawnDebugStartRoomEnemy => enabled && _spawnDebugStartRoomEnemy;

        public bool FastGenerationSpeed => enabled && _fastGenerationSpeed;

        public bool SpawnTestArea => enabled && _spawnTestArea;

        public STATIC_SEED_TYPE UseStaticSeed => enabled ? _staticSeedType : STATIC_SEED_TYPE.NO;

        /// <summary>
        /// Returns null, never an empty string, when disabled or when the field is null or empty,
        /// so callers need only a null check.
        /// </summary>
        public string StaticEncodedConfig => enabled && !String.IsNullOrEmpty(_staticEncodedConfig) ? _staticEncodedConfig : null;

        public bool OnlySpawnBossRooms => enabled && _onlySpawnBossRooms;

        public string AttachAfterStartRoom => enabled ? _attachAfterStartRoom : "";

        /// <summary>
        /// Falls back to the same floor as the field's default, so disabled and untouched settings
        /// agree.
        /// </summary>
        public DUNGEON_FLOOR StartFloor => enabled ? _startFloor : DUNGEON_FLOOR.OVERGROWN_GATEHOUSE;

        public ArenaWaveGraph ArenaWaveGraphForStartNode => enabled ? _arenaWaveGraphForStartNode : null;

        public string StartArenaNodeGuid => enabled ? _startArenaNodeGuid : null;

        public string[] DebugUnlockedInsightUpgrades
        {
            get
            {
                return null;
            }
            set
            {
            }
        }

        public SpecialEventGraph.FoundSpecialEventData[] DebugSpecialEventGraph
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Reads launchMode directly, so it reports flatscreen mode even when enabled is false.
        /// </summary>
        public bool IsFlatscreenMode()
        {
            return launchMode == LAUNCH_MODE.FLATSCREEN_BUT_VR_SIMULATED;
        }
    }

    /// <summary>
    /// Starts the fade with the arguments true and 6f, then waits 0.75 seconds so the fade is under
    /// way before ForceReloadGame(true) runs.
    /// </summary>
    private IEnumerator DoFadeToLobbyLocal()
    {
        playerLiving.playerHitEffect.FadeScreen(true, 6f);

        yield return new WaitForSeconds(0.75f);

        ForceReloadGame(true);
    }

    /// <summary>
    /// Refreshes each home-base panel whose bit is set in flags, yielding a frame after each one to
    /// spread the work over frames. A panel whose reference fails EnsureUINotNull is skipped.
    /// Example: Quests|Statistics refreshes quests, waits a frame, then refreshes statistics and
    /// waits a frame.
    /// </summary>
    private IEnumerator RefreshHomeBaseUICoroutine(HomeBaseUIFlags flags)
    {
        // Runs first so the cached fields tested below are filled before they are checked.
        CacheHomeBaseUIReferences();

        if ((flags & HomeBaseUIFlags.Quests) != 0 && EnsureUINotNull(_cachedQuestUI, "questui"))
        {
            _cachedQuestUI.RefreshQuests();
            yield return null;
        }
        if ((flags & HomeBaseUIFlags.Compendium) != 0 && EnsureUINotNull(_cachedCompendium, "compendium"))
        {
            _cachedCompendium.RefreshItems();
            yield return null;
        }
        if ((flags & HomeBaseUIFlags.ProgressShop) != 0 && EnsureUINotNull(_cachedProgressShopInsight, "progress"))
        {
            _cachedProgressShopInsight.SetupShop();
            yield return null;
        }
        if ((flags & HomeBaseUIFlags.BeastBlood) != 0 && EnsureUINotNull(_cachedProgressShopBeastBlood, "beastblood"))
        {
            _cachedProgressShopBeastBlood.SetupShop(true);
            yield return null;
        }
        // Challenges maps to seerUI, a field read directly rather than one of the _cached
        // references.
        if ((flags & HomeBaseUIFlags.Challenges) != 0 && EnsureUINotNull(seerUI, nameof(seerUI)))
        {
            seerUI.RefreshUi();
            yield return null;
        }
        if ((flags & HomeBaseUIFlags.Statistics) != 0 && EnsureUINotNull(_cachedStatisticsUI, "statistics"))
        {
            _cachedStatisticsUI.RefreshStatistics();
            yield return null;
        }
        // The last step does not yield, so the coroutine ends in the same frame as the journal
        // refresh.
        if ((flags & HomeBaseUIFlags.Journals) != 0 && EnsureUINotNull(_cachedJournalPages, "journals"))
        {
            _cachedJournalPages.Refresh();
        }

        // Cleared on completion so the stored handle no longer refers to a finished coroutine.
        _refreshHomeBaseUICoroutine = null;
    }

    /// <summary>
    /// Continue on the pause screen: hides it and lets time run again (only single player stops
    /// time).
    /// </summary>
    public void OnPausedResumePress()
    {
        // Unity's implicit bool check skips a missing or destroyed pause screen.
        if (pauseScreen) pauseScreen.gameObject.SetActive(false);
        if (IsSinglePlayer()) Time.timeScale = 1f;
    }

    /// <summary>
    /// Deletes the save slot's files; the slot in use can not be reset.
    /// </summary>
    public void ResetSaveSlot(int slotIndex)
    {
        SaveGameHandler.ResetSaveSlot(slotIndex);
    }

    /// <summary>
    /// True once the network runner's current tick has reached 15; any earlier tick gives false.
    /// </summary>
    private bool HangTickNumberBugCheck()
    {
        return networkHandler.GetNetworkRunner().Tick >= 15;
    }

    private void TryInitializePremiumAddons()
    {
        premiumAddonManager.InitializeAddons();
    }

    /// <summary>
    /// Predicate over a key/value entry: true when the cached save file name contains the entry's
    /// string; the int key is not read.
    /// </summary>
    private bool CheckSaveFileNameIsBeforeVersion(KeyValuePair<int, string> x)
    {
        return currentlyCachedSaveFileName.Contains(x.Value);
    }

    /// <summary>
    /// Unsubscribes itself before raising the modding event, so one subscription leads to one
    /// invocation even if OnPlayerServerInfoLoaded fires again.
    /// </summary>
    private void WhenPlayerServerInfoIsLoadedRunCallbacks()
    {
        playerController.OnPlayerServerInfoLoaded -= WhenPlayerServerInfoIsLoadedRunCallbacks;

        InvokeModdingEvent(e_onPlayerServerInfoLoaded);
    }

    private IEnumerator DoMultiplayerAutoStart()
    {
        // FUSION_DEBUG connections wait an extra second before the canvas is opened.
        if (GetConnectTypeForPlatform() == CONNECT_TYPE.FUSION_DEBUG)
        {
            yield return new WaitForSeconds(1f);
        }

        mainMenu.multiplayerCanvas.gameObject.SetActive(true);

        // Waits one frame with the canvas active before the dialog lookup below.
        yield return null;

        if(GetConnectTypeForPlatform() == CONNECT_TYPE.OCULUS)
        {
            // On OCULUS, blocks until the fourth item of oculusAuthValues becomes true.
            yield return new WaitUntil(() => oculusAuthValues.Item4);
        }

        var connectDialog = FindAnyObjectByType<UIMultiplayerConnectDialog>();

        // Instances tagged Proxy through Multiplayer Playmode join an existing room, and all
        // others create it.
        if (CurrentPlayer.ReadOnlyTags().Contains("Proxy"))
        {
            connectDialog.SetCurrentRegionTo("eu");
            // Both branches apply the same settings: true, 4, and the mods/monke flags, which
            // ignore enabled.
            connectDialog.SetLobbySettings(true, 4, debugSettings.AutoJoinAllowMods, debugSettings.AutoJoinAllowMonke);
            // Hides child 2 and shows child 1 of the dialog, so this depends on the dialog's child
            // order.
            connectDialog.transform.GetChild(2).gameObject.SetActive(false);
            connectDialog.transform.GetChild(1).gameObject.SetActive(true);
            connectDialog.JoinPublicRoomsLobby();

            print("Joining public rooms lobby...");

            yield return new WaitForSeconds(1f);

            var canConnect = false;

            // Polls once a frame with no timeout until a session named exactly DefaultRoomCode
            // appears. Because that code is upper-cased, a session named "test" would never match
            // "TEST".
            while (!canConnect)
            {
                var sessionList = connectDialog.GetCurrentSessionList();

                if (sessionList == null)
                {
                    print("Session list is null, waiting for it to be populated...");
                    yield return null;
                }
                else
                {
                    foreach (var session in sessionList)
                    {
                        if (session.Name == debugSettings.DefaultRoomCode)
                        {
                            connectDialog.JoinRoom(session.Name);
                            canConnect = true;
                            break;
                        }
                    }
                    yield return null;
                }
            }
        }
        else
        {
            connectDialog.SetCurrentRegionTo("eu");
            connectDialog.SetLobbySettings(true, 4, debugSettings.AutoJoinAllowMods, debugSettings.AutoJoinAllowMonke);
            connectDialog.transform.GetChild(2).gameObject.SetActive(false);
            connectDialog.transform.GetChild(1).gameObject.SetActive(true);
            connectDialog.JoinPublicRoomsLobby();

            yield return new WaitForSeconds(1f);

            // An empty code, as returned while disabled, falls back to BURP.
            connectDialog.CreateRoom(debugSettings.DefaultRoomCode.Length > 0 ? debugSettings.DefaultRoomCode : "BURP");
        }

        // Runs only after the join or create step; each wait below gates on a later stage of
        // startup.
        if (debugSettings.AutoStart != GameHandler.DebugSettings.AUTO_START.NONE)
        {
            yield return new WaitForSeconds(0.5f);

            // Example: with AmountPlayersToAutoStartDungeon at 2, this waits until two players are
            // spawned and the local playerController exists.
            yield return new WaitUntil(() => networkHandler.spawnedPlayers.Count >= debugSettings.AmountPlayersToAutoStartDungeon && playerController != null);

            yield return new WaitUntil(() => FindAnyObjectByType<UIPrepareRun>() != null);

            yield return new WaitUntil(() => initialized);

            yield return new WaitForSeconds(0.75f);

            // Only the shared-mode master client presses start; other clients go straight on to
            // the menu and movement setup below.
            if (networkHandler.GetNetworkRunner().IsSharedModeMasterClient)
            {
                if (debugSettings.AutoStart == GameHandler.DebugSettings.AUTO_START.DUNGEON)
                {
                    FindAnyObjectByType<UIPrepareRun>().OnStartClick();
                }
                else if (debugSettings.AutoStart == GameHandler.DebugSettings.AUTO_START.ARENA)
                {
                    FindAnyObjectByType<UIPrepareArena>().OnStartClick();
                }
            }

            yield return new WaitForSeconds(0.5f);

            // Runs on every client after the half-second pause: leaves the main menu state,
            // reapplies move speed from playerLiving and turns gravity back on.
            mainMenu.inMainMenu = false;

            ChangePlayerMoveSpeed(playerLiving.MoveSpeed.GetValueFloat());
            playerController.useGravity = true;
        }
    }

    /// <summary>
    /// No session or player-count waits here: after 0.75 seconds it closes the menu and presses
    /// start on the prepare UI matching AutoStart, and does nothing for NONE.
    /// </summary>
    private IEnumerator DoSingleplayerAutoStart()
    {
        yield return new WaitForSeconds(0.75f);

        mainMenu.CloseMainMenu();

        switch (debugSettings.AutoStart)
        {
            case DebugSettings.AUTO_START.DUNGEON:
                FindAnyObjectByType<UIPrepareRun>().OnStartClick();
                break;
            case DebugSettings.AUTO_START.ARENA:
                FindAnyObjectByType<UIPrepareArena>().OnStartClick();
                break;
        }
    }
}
