using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fusion;
using OpenXRRuntimeJsons;
using Unity.Services.Authentication;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.XR.Management;
using WattleScript.Interpreter;

public partial class GameHandler : MonoBehaviour
{
    /// <summary>
    /// This takes the last entry in the collection's enumeration order, so the newest version must
    /// come last. An empty collection throws.
    /// </summary>
    public static string GetGameVersionString() => GameVersions.Last().Value;
    /// <summary>
    /// An unknown id yields "undefined" instead of throwing.
    /// </summary>
    public static string GetGameVersionString(int id) => GameVersions.GetValueOrDefault(id, "undefined");

    /// <summary>
    /// Used internally for networking to transfer game versions
    /// Includes debug version code to avoid accidental network issues
    /// </summary>
    public static string GetGameVersionStringForNetwork()
    {
        string gameVersionString = GetGameVersionString();

        // INSTANCE or its settings may not exist yet. In that case the plain version string is
        // returned. Example: version "1.2" with code " beta 3 " becomes "1.2_beta_3".
        string debugVersionCode = INSTANCE != null && INSTANCE.debugSettings != null ? INSTANCE.debugSettings.debugVersionCode : null;

        if (string.IsNullOrEmpty(debugVersionCode))
            return gameVersionString;

        return gameVersionString + "_" + debugVersionCode.Trim().Replace(' ', '_');
    }

    private IEnumerator StartXRRoutine()
    {
        // Simulated mode skips XR setup entirely and caps the frame rate at the monitor's refresh
        // rate.
        if (debugSettings.launchMode == DebugSettings.LAUNCH_MODE.FLATSCREEN_BUT_VR_SIMULATED)
        {
            Application.targetFrameRate = Screen.currentResolution.refreshRate;
            StartCoroutine(OnStartup());
            yield break;
        }

        if (IsRunningOnProton())
        {
            Debug.Log("[XRBootstrapper] Proton detected! Forcing Multi-pass rendering to fix right-eye artifacts.");
            
            // The render mode is changed before the loader is initialized below, so it is in place
            // when XR starts.
            if (UnityEngine.XR.OpenXR.OpenXRSettings.Instance != null) 
            {
                // THIS IS THE CRITICAL FIX :3
                UnityEngine.XR.OpenXR.OpenXRSettings.Instance.renderMode = UnityEngine.XR.OpenXR.OpenXRSettings.RenderMode.MultiPass;
            }
            else
            {
                Debug.LogWarning("[XRBootstrapper] OpenXRSettings.Instance is null. Could not apply fix.");
            }
        }

        ADVRLogger.Log("Initialization complete: " + XRGeneralSettings.Instance.Manager.isInitializationComplete);

        // Initialize and Launch XR if not already done.
        if (!XRGeneralSettings.Instance.Manager.isInitializationComplete && debugSettings.launchMode == DebugSettings.LAUNCH_MODE.DEFAULT)
        {
            ADVRLogger.Log("Initializing XR...");
            yield return XRGeneralSettings.Instance.Manager.InitializeLoader();
            if (XRGeneralSettings.Instance.Manager.activeLoader)
            {
                ADVRLogger.Log("Starting XR...");
                XRGeneralSettings.Instance.Manager.StartSubsystems();
            }
            else
            {
                ADVRLogger.Log("Initializing XR Failed.");
            }
        }

        // OnStartup always runs one frame after the XR step, whether or not XR started.
        yield return null;
        StartCoroutine(OnStartup());
    }


    /// <summary>
    /// The log handler is subscribed only after the queue exists, so it never sees a null queue.
    /// Messages logged before this point, including everything from Awake, are not captured.
    /// </summary>
    void Start()
    {
        initialized = false;
        StartCoroutine(StartXRRoutine());
        _logQueue = new Queue<(string condition, string stackTrace, LogType type)>();
        Application.logMessageReceived += ApplicationOnlogMessageReceived;
    }

    /// <summary>
    /// Publishes the frame time as DELTA_TIME and raises the Lua onGlobalTick for every script whose
    /// own globalTickDelay (0.5 s by default) has passed since its last tick.
    /// </summary>
    void Update()
    {
        DELTA_TIME = Time.deltaTime;
        if (!initialized) return;

        for (int i = 0; i < e_onGlobalTick.Count; i++)
        {
            GenericRepresentation representation = e_onGlobalTick[i];
            if (Time.time - representation.lastGlobalTick < representation.globalTickDelay) continue;
            representation.lastGlobalTick = Time.time;
            representation.Execute("onGlobalTick");
        }
    }

    /// <summary>
    /// Stores received log messages in the log queue
    /// </summary>
    /// <param name="condition">Message Content</param>
    /// <param name="stackTrace">Possible stack trace data</param>
    /// <param name="type">Type of debug error</param>
    private void ApplicationOnlogMessageReceived(string condition, string stackTrace, LogType type)
    {
        // Warnings are dropped, and only the 100 most recent other messages are kept, oldest
        // removed first.
        if (type == LogType.Warning)
            return;

        _logQueue.Enqueue((condition, stackTrace, type));
        if (_logQueue.Count > 100)
        {
            _logQueue.Dequeue();
        }
    }

    public string GetLogQueue()
    {
        // Oldest entries come first. An empty queue yields an empty string.
        return _logQueue.Aggregate("", (current, logEntry) => current + $"[{logEntry.type}] {logEntry.condition}\n{logEntry.stackTrace}\n");
    }

    /// <summary>
    /// Awake runs before Start, so a -nonvrmode argument is already in effect when StartXRRoutine
    /// reads launchMode. The SteamVR OpenXR runtime is selected by default, and -nosteamopenxr
    /// leaves the system's default runtime in place.
    /// </summary>
    void Awake()
    {
        DebugManager.instance.enableRuntimeUI = false;
        CreateModdingEventLists();
        CreateEventNameRefs();
        if (ovrManager != null)
        {
            ovrManager.SetActive(false);
        }

        var args = Environment.GetCommandLineArgs();
        bool enableSteamVR = true;

        foreach (string arg in args)
        {
            switch (arg)
            {
                case "-nosteamopenxr":
                    enableSteamVR = false;
                    break;
                case "-nonvrmode":
                    debugSettings.launchMode = DebugSettings.LAUNCH_MODE.FLATSCREEN_BUT_VR_SIMULATED;
                    break;
            }
        }

        if (enableSteamVR)
        {
            if (OpenXRRuntimeJson.GetRuntimeJsonPaths().ContainsKey(OpenXRRuntimeType.SteamVR))
            {
                OpenXRRuntimeJson.SetRuntimeJsonPath(OpenXRRuntimeType.SteamVR);
            }
            else
            {
                ADVRLogger.LogError("SteamVR runtime not available!!!");
            }

        }

        // Destroy takes effect at the end of the frame, so the rest of Awake still runs on a
        // duplicate instance.
        if (INSTANCE == null)
        {
            INSTANCE = this;
        }
        else if (INSTANCE != this)
        {
            Destroy(gameObject);
        }

        if (debugSettings.SaveSimulation != DebugSettings.SAVE_SIMULATION.NO_SIMULATION && debugSettings.SaveSimulation != DebugSettings.SAVE_SIMULATION.DONT_SAVE_OVER_CURRENT_SAVE)
        {
            switch (debugSettings.SaveSimulation)
            {
                case DebugSettings.SAVE_SIMULATION.FRESH_SAVE:
                    {
                        print("FRESH SAVE SIMULATION " + Time.realtimeSinceStartup);
                        // Only within the first 10 seconds of the app is the temp save deleted and
                        // recreated. A later Awake, such as after the scene reload in
                        // ForceReloadGameRoutine, reuses the existing file, so a fresh save is
                        // made once per launch.
                        if (Time.realtimeSinceStartup < 10.0f)
                        {
                            //Check if we already have a save in TMP
                            if (ES3.FileExists("AncientSave_TMP_DEBUG_SAVE.es3"))
                            {
                                ES3.DeleteFile("AncientSave_TMP_DEBUG_SAVE.es3");
                            }

                            currentlyCachedSaveFileName = SaveGameHandler.LoadSaveGame(
                                "TMP_DEBUG_SAVE",
                                new Dictionary<int, string> { { 999, "TMP_DEBUG_SAVE" } },
                                0);
                        }
                        else
                        {
                            currentlyCachedSaveFileName = "AncientSave_TMP_DEBUG_SAVE.es3";
                        }
                    }
                    break;
                case DebugSettings.SAVE_SIMULATION.AFTER_FIRST_RUN:
                    {
                        // The local copy is always removed first. If the StreamingAssets file is
                        // absent, the cached save name keeps its previous value.
                        if (ES3.FileExists("AncientSave_AFTER_FIRST_RUN.es3"))
                        {
                            ES3.DeleteFile("AncientSave_AFTER_FIRST_RUN.es3");
                        }

                        print("Copying save file from StreamingAssets to ES3 save location...");
                        BetterStreamingAssets.Initialize();
                        if (BetterStreamingAssets.FileExists("AncientSave_AFTER_FIRST_RUN.es3"))
                        {
                            print("File exists, copying...");
                            ES3.SaveRaw(BetterStreamingAssets.ReadAllBytes("AncientSave_AFTER_FIRST_RUN.es3"), "AncientSave_AFTER_FIRST_RUN.es3", e3Settings);
                            ADVRLogger.Log("Copied 'AncientSave_AFTER_FIRST_RUN.es3' from StreamingAssets to ES3 save location as 'AncientSave_AFTER_FIRST_RUN.es3'.");

                            currentlyCachedSaveFileName = SaveGameHandler.LoadSaveGame(
                                "AFTER_FIRST_RUN",
                                new Dictionary<int, string> { { 999, "AFTER_FIRST_RUN" } },
                                0);
                        }
                    }
                    break;
                case DebugSettings.SAVE_SIMULATION.HUNDRED_PERCENT_SAVE:
                    {
                        //SIMULATE 100% COMPLETION SAVES

                        if (ES3.FileExists("AncientSave_HUNDRED_PERCENT.es3"))
                        {
                            ES3.DeleteFile("AncientSave_HUNDRED_PERCENT.es3");
                        }

                        print("Copying save file from StreamingAssets to ES3 save location...");
                        BetterStreamingAssets.Initialize();
                        if (BetterStreamingAssets.FileExists("AncientSave_HUNDRED_PERCENT.es3"))
                        {
                            print("File exists, copying...");
                            ES3.SaveRaw(BetterStreamingAssets.ReadAllBytes("AncientSave_HUNDRED_PERCENT.es3"), "AncientSave_HUNDRED_PERCENT.es3", e3Settings);
                            ADVRLogger.Log("Copied 'AncientSave_HUNDRED_PERCENT.es3' from StreamingAssets to ES3 save location as 'AncientSave_HUNDRED_PERCENT.es3'.");

                            currentlyCachedSaveFileName = SaveGameHandler.LoadSaveGame(
                                "HUNDRED_PERCENT",
                                new Dictionary<int, string> { { 998, "HUNDRED_PERCENT" } },
                                0);
                        }
                    }
                    break;
            }

        }
        else
        {
            SaveGameHandler.CheckAndCreateSaveGameSlots();
            currentlyCachedSaveFileName = SaveGameHandler.LoadSaveGame(GetGameVersionString(), GameVersions, SaveGameHandler.GetLastUsedSlotIndex());
        }
        // Every branch above sets the save file name first. Reads and writes through these
        // settings go to Easy Save's in-memory cache for that file, not straight to disk.
        e3Settings = new ES3Settings(ES3.Location.Cache) { path = currentlyCachedSaveFileName };

        advrObjectInterestHandler = GetComponent<ADVRObjectInterestHandler>();
    }

    public void ForceReloadGameWithFadeout()
    {
        StartCoroutine(ForceReloadGameWithFadeoutRoutine());
    }

    /// <summary>
    /// Returns all generated representations loaded in memory
    /// </summary>
    public IEnumerable<GenericRepresentation> GetAllGenericRepresentations()
    {
        foreach (ItemInterpreter.PickupDiskRepresentation pickupDiskRepresentation in itemInterpreter.pickupsOnDisk)
        {
            yield return pickupDiskRepresentation;
        }

        foreach (ChallengeInterpreter.ChallengeDiskRepresentation challengeDiskRepresentation in challengeInterpreter.challengesOnDisk)
        {
            yield return challengeDiskRepresentation;
        }

        foreach (PotionInterpreter.PotionDiskRepresentation potionDiskRepresentation in potionInterpreter.potionsOnDisk)
        {
            yield return potionDiskRepresentation;
        }

        foreach (WeaponComboInterpreter.WeaponComboDiskRepresentation weaponComboDiskRepresentation in weaponComboInterpreter.weaponCombosOnDisk)
        {
            yield return weaponComboDiskRepresentation;
        }

        foreach (RunModifierInterpreter.RunModifierDiskRepresentation runModifierDiskRepresentation in runModifierInterpreter.runModifiersOnDisk)
        {
            yield return runModifierDiskRepresentation;
        }

        foreach (AchievementInterpreter.AchievementDiskRepresentation achievementDiskRepresentation in achievementInterpreter.achievementsOnDisk)
        {
            yield return achievementDiskRepresentation;
        }

        foreach (ProgressHandler.ProgressDiskRepresentation progressDiskRepresentation in progressHandler.progressesOnDisk)
        {
            yield return progressDiskRepresentation;
        }

        foreach (GenericRepresentation genericRepresentation in baseScriptInterpreter.baseScriptsOnDisk)
        {
            yield return genericRepresentation;
        }
    }

    /// <summary>
    /// Returns 0, 1 or 2, one count per hand touching the item.
    /// </summary>
    public int GetHandCountForItem(ItemBase itemBase)
    {
        int value = 0;
        if (itemHighlightInfoLeft.ContainsTouchedItem(itemBase))
            value++;
        if (itemHighlightInfoRight.ContainsTouchedItem(itemBase))
            value++;
        return value;
    }

    /// <summary>
    /// The priority only matters when the action is deferred. The isReload argument is ignored.
    /// </summary>
    public void EnsureGameHandlerInitialized(Action action, int priority = 0)
    {
        // If gamehandler is initialized, run action immediately and return
        if (initialized)
        {
            action.Invoke();
            return;
        }

        GameHandlerInitializedListeners.AddEventListener(OnInitialized, priority);
        return;

        void OnInitialized(bool isReload)
        {
            action.Invoke();
        }
    }


    public void ForceReloadGame(bool save = true)
    {
        if (!initialized) return;

        // Ensure progress is saved
        if (save)
        {
            SaveAllValuesToFile(false);
        }

        // The save happens while the handler still counts as initialized. Clearing the flag turns
        // any further call during the reload into a no-op.
        initialized = false;
        StartCoroutine(ForceReloadGameRoutine());
    }

    private IEnumerator ForceReloadGameRoutine()
    {
        Task task = networkHandler.GetNetworkRunner().Shutdown(shutdownReason: ShutdownReason.Ok);
        // The runner shuts down before scene 0 loads, so the session ends before its scene objects
        // are replaced. A faulted task also counts as completed, so the scene still loads.
        yield return new WaitUntil(() => task.IsCompleted);

        SceneManager.LoadScene(0);
        yield break;
    }

    private IEnumerator ForceReloadGameWithFadeoutRoutine() => DoFadeToLobbyLocal();

    /// <summary>
    /// Writes Easy Save's cached save file (everything saved through e3Settings) to disk and
    /// refreshes the slot summary of the save slot menu. Nothing is written while console usage has
    /// disabled saving or a debug save simulation must not overwrite the save. inCoopMode marks a
    /// save during a multiplayer session; the local player's own file is written either way. A
    /// failed write is tried again twice, attempt counting the tries so far.
    /// </summary>
    public static void SaveAllValuesToFile(bool inCoopMode, int attempt = 0)
    {
        GameHandler gh = INSTANCE;
        if (gh == null || gh.consoleUsageDisabledSaving || gh.debugSettings.SaveSimulation == DebugSettings.SAVE_SIMULATION.DONT_SAVE_OVER_CURRENT_SAVE)
            return;

        if (!SaveGameHandler.SaveToFile(gh.currentlyCachedSaveFileName, gh.e3Settings))
        {
            if (attempt < 2 && gh.currentlyCachedSaveFileName != "none") SaveAllValuesToFile(inCoopMode, attempt + 1);
            return;
        }

        // The summary reads the catalogues and the local player; before startup has found the player
        // only the file is written (an old save's upgrade saves after that, before initialized).
        if (gh.playerLiving)
            SaveGameHandler.UpdateSlotMetadata(SaveGameHandler.GetLastUsedSlotIndex(), gh.CalculateTotalGameProgress(), gh.playerLiving.Insight, gh.playerLiving.BeastBlood, gh.playerLiving.GrandLibraryCoins);
    }

    public static bool LoadBool(string key, bool defaultValue = false) => ES3.Load(key, defaultValue, INSTANCE.e3Settings);
    public static int LoadInt(string key, int defaultValue) => ES3.Load(key, defaultValue, INSTANCE.e3Settings);
    public static byte LoadByte(string key, byte defaultValue) => ES3.Load(key, defaultValue, INSTANCE.e3Settings);
    public static void SaveInt(string key, int value) => ES3.Save(key, value, INSTANCE.e3Settings);
    public static void SaveByte(string key, byte value) => ES3.Save(key, value, INSTANCE.e3Settings);
    public static void SaveBool(string key, bool value) => ES3.Save(key, value, INSTANCE.e3Settings);

    /// <summary>
    /// Ends a multiplayer run for the player
    /// </summary>
    /// <param name="translationKey"><b>KEY</b> used for reason why the run has ended</param>
    /// <param name="reloadingDungeon">Whether the dungeon is being reloaded</param>
    [WattleScriptHidden]
    public void EndRunHostMigration(string translationKey, bool reloadingDungeon)
    {
        foreach (NetworkHandler.SpawnedPlayerInfo spawnedPlayerInfo in GetAllPlayers())
        {
            spawnedPlayerInfo.playerController.RpcRequestEndRunHostMigration(translationKey, reloadingDungeon);
        }
    }

    /// <summary>
    /// Ends run for all players in the instance
    /// </summary>
    /// <param name="reasonTranslationKey"><b>KEY</b> used for reason why the run has ended</param>
    /// <param name="loadBehavior">Should other players be residing in the same run be reloaded too</param>
    public void EndRunMultiplayer(string reasonTranslationKey, LOAD_BEHAVIOR loadBehavior)
    {
        foreach (NetworkHandler.SpawnedPlayerInfo spawnedPlayerInfo in GetAllPlayers())
        {
            spawnedPlayerInfo.playerController.RpcRequestEndRun(reasonTranslationKey, loadBehavior);
        }
    }


    /// <summary>
    /// Ends the current challenge run
    /// </summary>
    public void EndRunChallengeRun(bool removeSave, bool hostMigration = false, bool reloadingDungeon = false)
    {
        // Send analytics start
        StartCoroutine(ADVRAnalyticsSender.SendChallengeAnalytics("WIN"));

        // Continue regular end run procedure
        EndRunWithFadeout(removeSave, hostMigration, reloadingDungeon);
    }


    /// <summary>
    /// The coroutine runs on this component. If its GameObject is disabled or destroyed within the
    /// second, EndRun never runs.
    /// </summary>
    public void EndRunWithFadeout(bool removeSave, bool hostMigration = false, bool reloadingDungeon = false)
    {
        playerLiving.playerHitEffect.FadeScreen(true);
        StartCoroutine(DelayedEndRunRoutine());
        return;

        IEnumerator DelayedEndRunRoutine()
        {
            yield return new WaitForSeconds(1f);
            EndRun(removeSave, hostMigration, reloadingDungeon);
        }
    }

    /// <summary>
    /// _endRunExceptions also collects handler failures caught inside EndRunInternal, so a reset
    /// that completes can still show the message. The list is cleared after display so the next
    /// EndRun starts empty.
    /// </summary>
    public void EndRun(bool removeSave, bool hostMigration = false, bool reloadingDungeon = false)
    {
        try
        {
            EndRunInternal(removeSave, hostMigration, reloadingDungeon);
        }
        catch (Exception e)
        {
            _endRunExceptions.Add(e);
            ADVRLogger.LogError($"An exception occured in EndRun!\n{e}");
        }

        if (_endRunExceptions.Count == 0)
        {
            return;
        }

        playerLiving.playerHitEffect.DisableActiveEffect();

        var message = LocalizationInterpreter.GetTranslation("end_run_issue_message", "end_run_issue_message") + "<color=\"white\">";
        foreach (var exception in _endRunExceptions)
        {
            message += "\n\n" + exception;
        }

        message += "</color>";

        ShowMessageInWorld(message, 15f, 6f, Colors.RED);
        _endRunExceptions.Clear();
    }

    private void EndRunInternal(bool removeSave, bool hostMigration = false, bool reloadingDungeon = false)
    {
        bool isSinglePlayer = IsSinglePlayer();
        // A single-player session with saving disabled takes the full scene reload path instead of
        // resetting in place. Nothing below runs in that case.
        if (isSinglePlayer && INSTANCE.consoleUsageDisabledSaving)
        {
            ForceReloadGame();
            return;
        }

        // Clearing these flags lets the pre-run and run-start events fire again on the next run.
        _hasPreRunStartInvoked = false;
        _hasRunStartInvoked = false;
        InvokeModdingEvent(e_onPreGameReload);
        try
        {
            OnPreRunEnd?.Invoke();
        }
        catch (Exception e)
        {
            _endRunExceptions.Add(e);
            ADVRLogger.LogError($"Exception occured during {nameof(OnPreRunEnd)}\n{e}");
        }

        // Before stats are set, set current multiplayer screen state
        playerController.networkedPlayerCurrentScreen = PlayerController.PLAYER_CURRENT_SCREEN.IN_HOME_BASE;

        // Remove save if enabled and we are host
        // Dont remove save file if user is in multiplayer and not the host

        if (removeSave && IsMasterClient() && !IsOnePlayerMultiPlayer())
        {
            runSaveManager.RemoveSaveForCurrentMode();
        }

        // For all participating players, do:
        playerStatistics.SetHighLowScore(PlayerStatistics.STATISTIC.LONGEST_RUN_LENGTH, playerLiving.runPlayTime, true);
        playerStatistics.SaveStatistics();

        // Update this on an attempt to end run as well
        if (IsMasterClient() && !IsOnePlayerMultiPlayer())
        {
            // This save comes after the longest-run statistic is recorded and before the player
            // stats are reset below, so it includes this run's value.
            SaveAllValuesToFile(false);
        }

        // For all participating players, end runs locally
        playerLiving.ResetPlayerStats();

        // Reset DialogueGraph state so RunStart special events can fire after reload
        specialEventsGraph.ResetRunState();

        // Clear every players inventory
        foreach (NetworkHandler.SpawnedPlayerInfo spawnedPlayerInfo in GetAllPlayers())
        {
            // Every player's inventory is cleared here, not only the local player's.
            spawnedPlayerInfo.playerController.networkedPlayerInventory.ClearInventory();
        }

        if (!reloadingDungeon)
        {
            audioManager.CrossFadeMusicTo(audioManager.homebaseMusic, 1.25f);
            audioManager.PlaySoundLocal("start_sting_short", playerHeadset.transform.position);
        }

        // Refreshes language (resets some stuff like generic representations)
        localizationInterpreter.RefreshLanguage(localizationInterpreter.currentlySelectedLanguage);

        enemyRegistry.InitializeRegistry();


        // New lists are assigned instead of clearing the old ones. Anything still holding a
        // reference to an old list keeps its contents.
        globalEnemyList = new List<EnemyBase>();
        globalLivingList = new List<LivingBase>();
        grassCutUpdateList = new List<GrassCut>();

        // Modding events are cleared before the representations reload and are registered again
        // near the end of this method.
        GenericRepresentation.ClearModdingEvents();

        // This iterator reads the live interpreter lists. ReloadRepresentation must not add to or
        // remove from any of them, or the enumeration throws InvalidOperationException.
        foreach (GenericRepresentation disposable in GetAllGenericRepresentations())
        {
            disposable.ReloadRepresentation();
        }

        dropTableHandler.InitDropTables();

        //It might be important to leave this here so the host has the correct helper vars :)
        playerController.RefreshNetworkHelperVariables();

        homeBaseStoryHandler.RefreshEvents();

        itemInterpreter.usableSavedCharges.Clear();
        itemInterpreter.spawnedRelicsInDungeon.Clear();

        currentFloor = DUNGEON_FLOOR.HOME_BASE;
        currentWorldGenerator = null;

        RefreshAndRespawnWorldGenerators();

        // THIS ONLY DESPAWNS STUFF FROM THE NETWORK RUNNER
        // RETURNED OBJECTS WITHOUT NETWORK RUNNERS ARE ALL LEFT OUT
        if (hostMigration)
        {
            DestroyOnHostMigration.DestroyAllRegisteredComponents();
        }

        playerController.playerFog.SetFogColorOverTime(Color.black, 0.5f);

        //Reset AchievementInterpreter
        ResetRunStates();
        foreach (AchievementInterpreter.AchievementDiskRepresentation achievement in achievementInterpreter.achievementsOnDisk)
        {
            achievement.Refresh();
        }

        //Recreate the Locked Items cache
        lockedItems = new HashSet<string>();
        // This runs after every achievement has been refreshed, so CompletionStatus is current.
        // Example: an achievement unlocking "x" that is completed but not yet claimed keeps "x"
        // locked.
        foreach (AchievementInterpreter.AchievementDiskRepresentation pAchievement in achievementInterpreter.achievementsOnDisk)
        {
            if (pAchievement.unlocksItem?.Length is null or 0)
                continue;

            if (!pAchievement.unlocksItem.Equals("") && pAchievement.CompletionStatus != AchievementInterpreter.AchievementDiskRepresentation.CompletionStatusEnum.CompletedAndClaimed)
            {
                lockedItems.Add(pAchievement.unlocksItem);
            }
        }

        playerController.minimap.gameObject.SetActive(false);
        foreach (NetworkHandler.SpawnedPlayerInfo spawnedPlayerInfo in GetAllPlayers())
        {
            if (spawnedPlayerInfo.spawnedPlayerId == networkHandler.GetNetworkRunner().LocalPlayer) continue; // Dont do local since weird shit happens if we do
            spawnedPlayerInfo.playerController.SetMultiplayerModelState(PlayerController.MULTIPLAYER_MODEL_STATE.DEFAULT);
        }

        playerController.networkedPlayerInventory.ClearEquippedWeapons();

        homeBaseObject.SetActive(true);
        playerLiving.inMenu = false;

        // To heal all
        if (IsMasterClient())
        {
            foreach (NetworkHandler.SpawnedPlayerInfo spawnedPlayerInfo in GetAllPlayers())
            {
                spawnedPlayerInfo.playerLiving.RpcRevivePlayer(6, 6, false);
            }
        }

        // Destroy enemy spawn prefabs
        foreach (EnemySpawnPosition enemySpawnPosition in UnityEngine.Object.FindObjectsByType<EnemySpawnPosition>(FindObjectsSortMode.None))
        {
            if (enemySpawnPosition != null)
            {
                Delete(enemySpawnPosition.gameObject);
            }
        }

        HandleRespawnLocation();
        SetHomeBaseMovementSpeed();

        // Home base music and fade-in are skipped on a dungeon reload, which handles its own
        // transition.
        if (!reloadingDungeon) playerLiving.playerHitEffect.FadeScreen(false, 2f);
        playerController.UpdatePlayerViewDistance();

        mainMenu.busyWithUpdate = false;

        // The room is reopened only in multiplayer when returning to home base.
        if (!isSinglePlayer && !reloadingDungeon)
        {
            networkHandler.SetMultiplayerRoomOpen(true);
        }

        RefreshHomeBaseUIs();


        // Invoke Game Reload Finished event
        try
        {
            // The listeners are raised only after the world, players and UIs are back in home base
            // state. Each handler call is guarded, so one failure does not stop the rest of the
            // reset. Failures are collected in _endRunExceptions and shown by EndRun.
            GameHandlerInitializedListeners.RaiseEvent();
        }
        catch (Exception e)
        {
            _endRunExceptions.Add(e);
            ADVRLogger.LogError($"Exception occured during game handler initialized event\n{e}");
        }

        try
        {
            GameReloaded?.Invoke();
        }
        catch (Exception e)
        {
            _endRunExceptions.Add(e);
            ADVRLogger.LogError($"Exception occured during {nameof(GameReloaded)}\n{e}");
        }

        // A dungeon reload keeps the host migration flag set.
        if (!reloadingDungeon)
        {
            networkHandler.IsHostMigration = false;
        }

        // Re-register all mod events
        foreach (GenericRepresentation representation in INSTANCE.baseScriptInterpreter.baseScriptsOnDisk)
        {
            representation.UnregisterEvents();
            representation.RegisterEvents();
        }

        foreach (ModLoader.Mod mod in INSTANCE.modLoader.loadedMods)
        {
            if (mod.basemodFiles.Count == 0)
                continue;

            foreach (GenericRepresentation baseScript in mod.basemodFiles)
            {
                ADVRLogger.LogEditor("BASEMOD", $"Registering events for file {baseScript.GetFileName()} after game reload");
                baseScript.UnregisterEvents();
                baseScript.RegisterEvents();
            }
        }

        InvokeModdingEvent(e_onPostGameReload);
    }

    /// <summary>
    /// Clears what belongs to one run: the shop pedestals' purchase counts and the seeded and
    /// challenge run flags.
    /// </summary>
    private void ResetRunStates()
    {
        BuyItem.ClearRunStates();
        IN_SEEDED_RUN = false;
        IN_CHALLENGE_RUN = false;
    }

    /// <summary>
    /// Destroys the generators of the last run with everything they built (it is parented under
    /// them) and creates a fresh generator from each prefab in allWorldGenerators.
    /// </summary>
    private void RefreshAndRespawnWorldGenerators()
    {
        if (worldGeneratorList != null)
        {
            foreach (WorldGeneratorEvolved worldGenerator in worldGeneratorList)
            {
                if (worldGenerator) Destroy(worldGenerator.gameObject);
            }
        }

        worldGeneratorList = (allWorldGenerators ?? Array.Empty<GameObject>()).Select(x => Instantiate(x).GetComponent<WorldGeneratorEvolved>()).ToList();
    }

    /// <summary>
    /// Places the local player as afterLoadBehavior asks after startup or a finished run: in the
    /// main menu, or at the preferred spawn point in the home base.
    /// </summary>
    private void HandleRespawnLocation()
    {
        if (afterLoadBehavior == LOAD_BEHAVIOR.SHOW_MAIN_MENU)
        {
            mainMenu.ResetEnteredOnceThisSession();
            mainMenu.OpenMainMenu();
            return;
        }

        FaceInDir(GetPreferredSpawnLocationYaw());
        TeleportTo(GetPreferredSpawnLocation() + Vector3.up * 0.1f, true);
        playerController.useGravity = true;
        InvokeModdingEvent(e_onSpawnInHomeBase);
    }

    /// <summary>
    /// The player walks at their own speed in the home base, and stands still while the main menu
    /// is open.
    /// </summary>
    private void SetHomeBaseMovementSpeed()
    {
        ChangePlayerMoveSpeed(mainMenu && mainMenu.inMainMenu ? 0 : playerLiving.MoveSpeed.GetValueFloat());
    }

    /// <summary>
    /// The home base spawn point, or in front of the seer when a challenge run brought the player
    /// back (kept at the spawn point's height).
    /// </summary>
    public Vector3 GetPreferredSpawnLocation()
    {
        GameObject spawn = GameObject.Find("SpawnOnStartup");
        Vector3 position = spawn ? spawn.transform.position : Vector3.zero;
        if (afterLoadBehavior != LOAD_BEHAVIOR.SPAWN_CHALLENGE_RUN || !seerUI) return position;

        Vector3 seerFront = seerUI.transform.position - seerUI.transform.forward * 1.5f;
        return new Vector3(seerFront.x, position.y, seerFront.z);
    }

    public float GetPreferredSpawnLocationYaw()
    {
        if (afterLoadBehavior == LOAD_BEHAVIOR.SPAWN_CHALLENGE_RUN && seerUI) return seerUI.transform.eulerAngles.y;
        GameObject spawn = GameObject.Find("SpawnOnStartup");
        return spawn ? spawn.transform.eulerAngles.y : 0f;
    }

    public void ToggleLivSystems()
    {
        // A missing or hidden tablet is shown, spawning it if needed. A visible one is hidden.
        if (_livTablet == null || !_livTablet.activeSelf)
        {
            EnsureLivSystemsEnabledForCapture(true);
        }
        else
        {
            if (_livTablet)
                _livTablet.SetActive(false);
        }
    }

    public void EnsureLivSystemsEnabledForCapture(bool showTablet)
    {
        bool livTabletWasNull = _livTablet == null;

        if (livTabletWasNull)
            SpawnLivObjects();

        if (_livServiceHelper && !_livServiceHelper.activeSelf)
            _livServiceHelper.SetActive(true);

        ApplyLivCameraQualitySettings();

        // On first spawn the tablet's visibility is set to showTablet. For an existing tablet it
        // is only changed when showTablet is true. Example: a visible tablet stays visible after a
        // call with showTablet false.
        if (_livTablet && (showTablet || livTabletWasNull))
            _livTablet.SetActive(showTablet);

        if (showTablet)
            SummonLivTablet();
    }

    private void ApplyLivCameraQualitySettings()
    {
        if (!_livTablet) return;

        var cameraController = _livTablet.GetComponent<Liv.Lck.Tablet.LCKCameraController>();
        if (!cameraController) return;

        var liveCam = cameraController.transform;
        // Inactive child cameras are included, and URP camera data is added where missing. This
        // runs on every call, so the quality settings are reapplied each time.
        foreach (var cam in liveCam.GetComponentsInChildren<Camera>(true))
        {
            var urpCamData = cam.GetComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
            if (!urpCamData)
                urpCamData = cam.gameObject.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
            urpCamData.antialiasing = UnityEngine.Rendering.Universal.AntialiasingMode.FastApproximateAntialiasing;
            urpCamData.renderPostProcessing = true;
            urpCamData.antialiasingQuality = UnityEngine.Rendering.Universal.AntialiasingQuality.Medium;
        }
    }

    public void SummonLivTablet()
    {
        if (!_livTablet) return;

        // A held tablet is released first so the grabbing hand does not keep moving it.
        if (_livTablet.TryGetComponent(out LocalInteractableSource source))
            source.Source.TryReleaseGrabbedObject();

        Vector3 headPos = playerHeadset.position;
        Vector3 flatForward = playerHeadset.forward;
        flatForward.y = 0;
        flatForward.Normalize();

        // The tablet is placed tabletDistance ahead along the horizontal facing and offset
        // vertically. Example: head at (0, 1.6, 0) facing +z, distance 0.5, offset -0.2 gives (0,
        // 1.4, 0.5). Looking straight up or down flattens forward to zero, placing it at head
        // height plus the offset.
        Vector3 spawnPos = headPos + flatForward * tabletDistance;
        spawnPos.y += tabletHeightOffset;

        _livTablet.transform.position = spawnPos;
        // The tablet's forward axis ends up pointing at the player's head.
        _livTablet.transform.LookAt(headPos);
    }


    /// <summary>
    /// Gets the LIV tablet
    /// </summary>
    public static GameObject GetLivTablet() => _livTablet;

    private static void ForcePersistLivTablet()
    {
        if (_livTablet == null) return;
        if (_livTablet.TryGetComponent(out LocalInteractableSource source))
            source.Source.TryReleaseGrabbedObject();
        DontDestroyOnLoad(_livTablet);
    }

    private void SpawnLivObjects()
    {
        _livServiceHelper = SpawnLivObject(livServiceHelperPrefab);
        _livTablet = SpawnLivObject(livTabletPrefab);
        playerController.UpdatePlayerViewDistance();
    }

    /// <summary>
    /// DontDestroyOnLoad keeps these objects alive across SceneManager.LoadScene(0). Because
    /// _livTablet is static, the reference also survives, and the null check in
    /// EnsureLivSystemsEnabledForCapture spawns them only once per app session.
    /// </summary>
    private static GameObject SpawnLivObject(GameObject prefab)
    {
        var spawnedObject = Instantiate(prefab);
        DontDestroyOnLoad(spawnedObject);
        return spawnedObject;
    }

    /// <summary>
    /// Returns null when no player is alive. On equal distances the first player found wins.
    /// </summary>
    public NetworkHandler.SpawnedPlayerInfo GetClosestPlayerFrom(Vector3 pPosition)
    {
        List<NetworkHandler.SpawnedPlayerInfo> allAlivePlayers = GetAllAlivePlayers();
        if (allAlivePlayers.Count == 0)
        {
            return null;
        }

        NetworkHandler.SpawnedPlayerInfo ret = null;
        float minDist = float.MaxValue;

        foreach (NetworkHandler.SpawnedPlayerInfo player in allAlivePlayers)
        {
            if (player == null)
                continue;
            if (player.playerLiving == null)
                continue;

            float dist = Vector3.Distance(player.playerLiving.transform.position, pPosition);
            if (dist < minDist)
            {
                minDist = dist;
                ret = player;
            }
        }

        return ret;
    }

    /// <summary>
    /// With no alive players this returns 0, the same as a player standing on the point. If every
    /// entry is skipped, it returns float.MaxValue.
    /// </summary>
    public float GetClosestPlayerDistanceFrom(Vector3 pPosition)
    {
        List<NetworkHandler.SpawnedPlayerInfo> allPlayers = GetAllAlivePlayers();
        if (allPlayers.Count == 0)
        {
            return 0;
        }

        float minDist = float.MaxValue;

        foreach (NetworkHandler.SpawnedPlayerInfo player in allPlayers)
        {
            if (player == null)
                continue;
            if (player.playerController == null)
                continue;

            float dist = Vector3.Distance(player.playerController.transform.position, pPosition);

            if (minDist > dist)
                minDist = dist;
        }


        return minDist;
    }

    /// <summary>
    /// The network handler's own list of spawned players, not a copy; none before startup has found the handler.
    /// </summary>
    public List<NetworkHandler.SpawnedPlayerInfo> GetAllPlayers() => networkHandler ? networkHandler.spawnedPlayers : new();

    public List<NetworkHandler.SpawnedPlayerInfo> GetAllAlivePlayers() => networkHandler.spawnedPlayers.FindAll(x => x.playerLiving != null && !x.playerLiving.isDead);

    /// <summary>
    /// Adds every spawned player except the local one to pPlayers, which the caller clears.
    /// </summary>
    public void GetAllNonLocalPlayers(List<NetworkHandler.SpawnedPlayerInfo> pPlayers)
    {
        foreach (NetworkHandler.SpawnedPlayerInfo player in networkHandler.spawnedPlayers)
        {
            if (!networkHandler.IsLocalPlayer(player.spawnedPlayerId)) pPlayers.Add(player);
        }
    }

    /// <summary>
    /// Null when no spawned player has this id or index.
    /// </summary>
    public NetworkHandler.SpawnedPlayerInfo GetPlayerById(PlayerRef pPlayerRef) => networkHandler.spawnedPlayers.Find(x => x.spawnedPlayerId == pPlayerRef);
    public NetworkHandler.SpawnedPlayerInfo GetPlayerBySpawnedIndex(int pIndex) => networkHandler.spawnedPlayers.Find(x => x.spawnedPlayerIndex == pIndex);

    public PlayerRef GetLocalPlayer() => networkHandler.GetNetworkRunner().LocalPlayer;

    /// <summary>
    /// In shared mode a peer only knows whether it is the master client itself, so the other peers
    /// get null.
    /// </summary>
    public PlayerRef? GetMasterClient() => IsMasterClient() ? GetLocalPlayer() : null;

    public int TotalConnectedPlayers => networkHandler.spawnedPlayers.Count;

    /// <summary>
    /// Single player until a multiplayer session is running.
    /// </summary>
    public bool IsSinglePlayer()
    {
        NetworkRunner runner = networkHandler ? networkHandler.GetNetworkRunner() : null;
        return !runner || !runner.IsRunning || runner.IsSinglePlayer;
    }

    public bool IsMultiPlayer() => !IsSinglePlayer();
    public bool IsOnePlayerMultiPlayer() => IsMultiPlayer() && TotalConnectedPlayers == 1;
    public bool IsMasterClient() => networkHandler && networkHandler.IsMasterClient();

    /// <summary>
    /// The Unity Services player id, or LOCAL_PLAYER_ACCOUNT_ID while not signed in.
    /// </summary>
    public string GetLocalPlayerAccountId() => AuthenticationHandler.IsInitialized ? AuthenticationService.Instance.PlayerId : LOCAL_PLAYER_ACCOUNT_ID;

    /// <summary>
    /// Other players' ids are the user ids their peers authenticated the session with.
    /// </summary>
    public string GetPlayerAccountId(PlayerRef pPlayerRef) => networkHandler.IsLocalPlayer(pPlayerRef) ? GetLocalPlayerAccountId() : networkHandler.GetNetworkRunner().GetPlayerUserId(pPlayerRef);

    public bool IsInArenaMode() => currentFloor == DUNGEON_FLOOR.ARENA;

    /// <summary>
    /// True while the main menu is open or the player is in any other menu.
    /// </summary>
    public bool IsInMenu() => (mainMenu && mainMenu.inMainMenu) || (playerLiving && playerLiving.inMenu);

    public void OnControllerSet(string _s)
    {
    }

    /// <summary>
    /// A run where no console commands have been 
    /// used and not an event run
    /// The Player should be in control over their run
    /// </summary>
    public bool IsVanillaRun()
    {
        //Networking is truly a preset
        if (IsMultiPlayer()) return true;

        if (HAS_USED_CHEATS || IN_CHALLENGE_RUN || IN_SEEDED_RUN) return false;
        
        return true;
    }

    /// <summary>
    /// Speed is 0 with teleport movement or before the menu is available. Example: val 3 with
    /// teleport gives 0, and with any other movement type gives 3.
    /// </summary>
    public void ChangePlayerMoveSpeed(float val)
    {
        float moveSpeedForVrMode = 0;

        if (initialized && mainMenu != null)
        {
            // is nausea prevention required?
            moveSpeedForVrMode = mainMenu.settingsObject.settings["movement_type"] == "teleport" ? 0 : val;
        }

        if (playerController != null)
        {
            playerController.SetSlidingMovementSpeed(moveSpeedForVrMode);
        }
    }

    public void KillAfterFloorCompleted(GameObject objectToDestroy)
    {
        var floor = WorldGeneratorEvolved.GetGeneratorAtRealPos(objectToDestroy.transform.position).worldGeneratorFloor;
        killAfterFloorComplete[floor].Add(objectToDestroy);
    }

    public void KillAfterFloorCompleted(GameObject objectToDestroy, DUNGEON_FLOOR floor)
    {
        killAfterFloorComplete[floor].Add(objectToDestroy);
    }

    /// <summary>
    /// Plain GameObjects are destroyed directly. Networked ones are despawned only with state
    /// authority, and skipNoAuthority only suppresses the logging coroutine.
    /// </summary>
    public void Delete(GameObject g, bool skipNoAuthority = false)
    {
        NetworkObject lNetworkObject = g.GetComponent<NetworkObject>();
        if (lNetworkObject == null) Destroy(g);
        else
        {
            if (lNetworkObject.HasStateAuthority)
                networkHandler.GetNetworkRunner().Despawn(lNetworkObject);
            else // This breaks skulls
            {
                if (!skipNoAuthority)
                    StartCoroutine(RequestDelete());
                StartCoroutine(DespawnWithStateAuthority(lNetworkObject, g));
            }
        }

        IEnumerator RequestDelete()
        {
            ADVRLogger.Log("Delete was called in authority-less state! " + g.name + " delete event is being registered in weatherDirector");

            yield break;
        }
    }

    public GameObject GetObjectWithTag(string objectTag)
    {
        return GameObject.FindGameObjectWithTag(objectTag);
    }

    public void RefreshHomeBaseUIs()
    {
        RefreshHomeBaseUIs(HomeBaseUIFlags.All);
    }

    /// <summary>
    /// A new request stops any refresh still running. The earlier flags are dropped, not merged, so
    /// callers needing several UIs must pass them together.
    /// </summary>
    public void RefreshHomeBaseUIs(HomeBaseUIFlags flags)
    {
        if (_refreshHomeBaseUICoroutine != null)
            StopCoroutine(_refreshHomeBaseUICoroutine);
        _refreshHomeBaseUICoroutine = StartCoroutine(RefreshHomeBaseUICoroutine(flags));
    }

    /// <summary>
    /// Unity's null check also catches UIs destroyed by a scene reload, so they are looked up
    /// again. FindAnyObjectByType skips inactive objects, so an inactive UI stays null until a
    /// later call.
    /// </summary>
    private void CacheHomeBaseUIReferences()
    {
        if (_cachedQuestUI == null)
            _cachedQuestUI = UnityEngine.Object.FindAnyObjectByType<QuestUI>();
        if (_cachedCompendium == null)
            _cachedCompendium = UnityEngine.Object.FindAnyObjectByType<UnlockCompendium>();
        if (_cachedProgressShopInsight == null)
            _cachedProgressShopInsight = UnityEngine.Object.FindAnyObjectByType<ProgressShopInsight>();
        if (_cachedProgressShopBeastBlood == null)
            _cachedProgressShopBeastBlood = UnityEngine.Object.FindAnyObjectByType<ProgressShopBeastBlood>();
        if (_cachedStatisticsUI == null)
            _cachedStatisticsUI = UnityEngine.Object.FindAnyObjectByType<StatisticsUI>();
        if (_cachedJournalPages == null)
            _cachedJournalPages = UnityEngine.Object.FindAnyObjectByType<UIJournalPages>();
    }

    /// <summary>
    /// if the UI is invalid, log it as an UI that should be refreshed but does not exist
    /// </summary>
    /// <returns>value is true if the UI in question is NOT null</returns>
    private bool EnsureUINotNull(object ui, string uiName)
    {
        // The parameter is typed object, so this uses C# reference equality rather than Unity's
        // overloaded ==. Only a true null reference fails the check; a destroyed Unity object
        // still counts as present.
        if (ui == null)
        {
            ADVRLogger.LogError("The UI \"" + uiName + "\" was attempted to be refreshed but was invalid! This is a bug!");
            return false;
        }
        return true;
    }

    public void TeleportTo(Vector3 position, bool precision = false)
    {
        playerController.TeleportPlayerToLocation(position, false);
    }

    /// <summary>
    /// Turns the rig so that the player looks towards the yaw, keeping the headset's turn inside the
    /// rig. Example: rig at 0 and head turned 30 inside it, FaceInDir(90) sets the rig to 60.
    /// </summary>
    public void FaceInDir(float yaw)
    {
        FaceInDirCameraRig(yaw - (playerHeadset.eulerAngles.y - cameraRig.eulerAngles.y));
    }

    /// <summary>
    /// Sets the rig's yaw, turning it around the headset so the player does not move.
    /// </summary>
    private void FaceInDirCameraRig(float rigYaw)
    {
        cameraRig.RotateAround(playerHeadset.position, Vector3.up, Mathf.DeltaAngle(cameraRig.eulerAngles.y, rigYaw));
    }

    /// <summary>
    /// With snap turning, turns the rig back onto the nearest multiple of the snap angle (a free
    /// FaceInDir leaves it in between), behind a fade of the given speed.
    /// </summary>
    public void RotateTowardsClosestSnapTurnAngle(float fadeSpeed)
    {
        if (!mainMenu || mainMenu.settingsObject.settings["turning_mode"] != "snap") return;
        if (!float.TryParse(mainMenu.settingsObject.settings["snap_turn_angle"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float snapAngle) || snapAngle <= 0) return;

        StartCoroutine(FadeAndFaceInDirCameraRig(Mathf.Round(cameraRig.eulerAngles.y / snapAngle) * snapAngle, fadeSpeed));
    }

    [WattleScriptHidden]
    public void TeleportAllPlayersTo(Vector3 position)
    {
        playerController.playerNetworkHelper.RpcTeleportAllPlayersToLocation(position);
    }
}
