/*
 * Boots the game from a coroutine: it starts a single-player network session and waits for it,
 * moves the rig so the headset stands over the origin, switches to the mock controller when no XR
 * device is loaded, caches component references and reads game data from disk, partly in sequence
 * and partly in parallel. It then handles the save version upgrade, blocks until a controller
 * preset exists, loads the HomeBase scene additively and wires menus, floors, canvases and
 * controller input. Only at the end is initialized set and the initialization events raised. Three
 * helpers publish the headset family, enable graphics features and re-find rig references.
 */
#define ADVR_LOGGING_DEBUG
using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.XR;

public partial class GameHandler : MonoBehaviour
{
    /// <summary>
    /// afterLoadBehavior holds one of these; in this startup only SHOW_MAIN_MENU is tested, adding
    /// a 0.6 second pause before HomeBase loads and choosing the main menu theme over the home base
    /// music.
    /// </summary>
    public enum LOAD_BEHAVIOR
    {
        SHOW_MAIN_MENU,
        SPAWN_DEFAULT_POSITION,
        SPAWN_CHALLENGE_RUN
    }
    public delegate void OnPlayerRigRespawned();
    public delegate void OnEntityDeath(LivingBase livingBase, PlayerRef killer, DamageType attackType);
    public delegate void OnRunStarted();
    public delegate void OnObjectsSpawned(GameObject g);

    public delegate void OnNetworkEventBasic();
    public delegate void OnNetworkPlayerStateEvent(PlayerRef pPlayerRef);

    /// <summary>
    /// Each bare yield return null ends the frame there, spreading the boot work over several
    /// frames instead of one long stall.
    /// </summary>
    private System.Collections.IEnumerator OnStartup()
    {
        // Time.time is scaled game time; the final log reports the difference from this value as
        // the load duration.
        timeToLoad = Time.time;
        ADVRLogger.Log("This is a SteamVR build!");
        AuthenticationHandler.InitializeAuthentication();
        networkHandler = FindAnyObjectByType<NetworkHandler>();
        // Cleared before connecting so the wait loop below only ends once this connection sets it
        // again, not on a value left over from before.
        networkHandler.initialized = false;
        networkHandler.ConnectSingleplayer();
        // The true argument also unloads the assets already loaded from those bundles.
        AssetBundle.UnloadAllAssetBundles(true);
        ResetRunStates();
        while (!networkHandler.initialized)
        {
            yield return null;
        }

        // TryInitializePremiumAddons is passed as the callback of the asynchronous server info
        // load; startup does not wait for it.
        playerController.EnsurePlayerServerInfosLoadedAsync(TryInitializePremiumAddons);

        FaceInDir(0);
        // Only the horizontal headset offset is removed: with the headset at (0.4, 1.7, -0.2) the
        // rig shifts by (-0.4, 0, 0.2), putting the head above the origin while the height stays
        // untouched.
        Vector3 playerPosition = playerHeadset.position;
        playerPosition.y = 0;
        playerController.transform.position -= playerPosition;
        // An empty device name means no XR device is loaded; the mock controller takes over and
        // every tracked pose driver is disabled so absent tracking no longer drives the
        // transforms.
        if (XRSettings.loadedDeviceName.Length == 0)
        {
            playerController.playerMockController.enabled = true;
            foreach (var trackedPoseDriver in FindObjectsOfType<UnityEngine.InputSystem.XR.TrackedPoseDriver>())
            {
                trackedPoseDriver.enabled = false;
            }
        }

        // Seeds the catch-all key of the death listener table with an empty list.
        e_onEntityDeath.Add("__all__", new List<GenericRepresentation>());
        playerHeadset = GameObject.FindGameObjectWithTag("MainCamera").transform;
        playerStatistics = GetComponent<PlayerStatistics>();
        modLoader = GetComponent<ModLoader>();
        enemyRegistry = GetComponent<EnemyRegistry>();
        potionInterpreter = GetComponent<PotionInterpreter>();
        runModifierInterpreter = GetComponent<RunModifierInterpreter>();
        weaponComboInterpreter = GetComponent<WeaponComboInterpreter>();
        localizationInterpreter = GetComponent<LocalizationInterpreter>();
        challengeInterpreter = GetComponent<ChallengeInterpreter>();
        homeBaseStoryHandler = GetComponent<HomeBaseStoryHandler>();
        journalInterpreter = GetComponent<JournalInterpreter>();
        achievementInterpreter = GetComponent<AchievementInterpreter>();
        poiInterpreter = GetComponent<POIInterpreter>();
        baseScriptInterpreter = GetComponent<BaseScriptInterpreter>();
        itemInterpreter = GetComponent<ItemInterpreter>();
        relicColorManager = GetComponent<RelicColorManager>();
        effectHelper = GetComponent<EffectHelper>();
        runSaveManager = GetComponent<RunSaveManager>();
        teleportLocomotion = FindAnyObjectByType<TeleportLocomotion>();
        specialEventsGraph = GetComponent<SpecialEventGraph>();
        cameraRig = playerController.transform;

        yield return null;

        FaceInDir(0);
        yield return null;

        BetterStreamingAssets.Initialize();
        yield return null;

        enemyRegistry.InitializeRegistry();
        playerStatistics.InitStatistics();
        Bestiary.LoadKillCounts();
        playerLiving = FindAnyObjectByType<PlayerLiving>();
        yield return null;

        globalEnemyList = new List<EnemyBase>();
        globalLivingList = new List<LivingBase>();
        grassCutUpdateList = new List<GrassCut>();
        modLoader = GetComponent<ModLoader>();
        yield return null;

        // Mods are initialized before each loaded mod reads its setting values.
        modLoader.Initialize();
        foreach (ModLoader.Mod mod in modLoader.loadedMods)
        {
            mod.LoadModSettingValues();
        }

        yield return null;
        // Pickup tracking starts empty, both the ordered list and the per-player counts.
        itemInterpreter.activePickupsInOrder = new List<ItemInterpreter.PickupDiskRepresentation>();
        itemInterpreter.activePickupsFromPlayers = new Dictionary<PlayerRef, Dictionary<ItemInterpreter.PickupDiskRepresentation, int>>();

        dropTableHandler.InitDropTables();
        relicColorManager.Initialize();

        // The flag keeps RegisterUserData from running again while it stays set.
        if (!USER_DATA_REGISTERED)
        {
            GenericRepresentation.RegisterUserData();
            USER_DATA_REGISTERED = true;
        }
        // Languages, items and potions load strictly one after another; the seven loaders below
        // are all started first and only then awaited, so they run side by side and the waits end
        // once the slowest is done.
        yield return StartCoroutine(localizationInterpreter.ReadLanguagesFromDisk());
        yield return StartCoroutine(itemInterpreter.ReadItemsFromDisk());
        yield return StartCoroutine(potionInterpreter.ReadPotionsFromDisk());
        var journalInterpreterFinish = StartCoroutine(journalInterpreter.ReadJournalsFromDisk());
        var progressFinished = StartCoroutine(progressHandler.ReadProgressesFromDisk());
        var runModifierFinished = StartCoroutine(runModifierInterpreter.ReadRunModifiersFromDisk());
        var challengeFinished = StartCoroutine(challengeInterpreter.ReadChallengesFromDisk());
        var achievementFinished = StartCoroutine(achievementInterpreter.ReadAchievementsFromDisk());
        var poiFinished = StartCoroutine(poiInterpreter.ReadPOISFromDisk());
        var weaponComboFinished = StartCoroutine(weaponComboInterpreter.ReadWeaponCombosFromDisk());
        yield return journalInterpreterFinish;
        yield return progressFinished;
        yield return runModifierFinished;
        yield return challengeFinished;
        yield return achievementFinished;
        yield return weaponComboFinished;
        yield return poiFinished;


        // Base scripts load only after every data loader above has finished.
        yield return StartCoroutine(baseScriptInterpreter.LoadBaseScripts());

        modLoader.LoadBaseModFiles();
        yield return null;

        specialEventsGraph.Initialize();
        specialEventsGraph.InitializeAugmentCrystals(this);
        // Game versions are ordered by descending GetCharsetLength, and the first one passing
        // CheckSaveFileNameIsBeforeVersion gives the save version used for the upgrade and for the
        // settings.
        var lastCachedMatch = GameVersions.OrderByDescending(GetCharsetLength).FirstOrDefault(CheckSaveFileNameIsBeforeVersion);
        int saveVersion = lastCachedMatch.Key;
        // When the upgrade reports earlyUpgrade, the found special events are not loaded from the
        // save.
        HandleSaveVersionUpgrade(saveVersion, SaveGameHandler.GetLastUsedSlotIndex(), out bool earlyUpgrade);
        if (!earlyUpgrade)
        {
            specialEventsGraph.LoadFoundEvents();
        }
        Bestiary.GenerateInitialBestiary();

        // Every achievement that unlocks an item and is not yet completed and claimed puts that
        // item on the locked list; null or empty item names are skipped.
        foreach (var achievement in achievementInterpreter.achievementsOnDisk)
        {
            var uName = achievement.unlocksItem;
            if (uName != null && uName.Length > 0 &&
                achievement.CompletionStatus != AchievementInterpreter.AchievementDiskRepresentation.CompletionStatusEnum.CompletedAndClaimed)
            {
                lockedItems.Add(achievement.unlocksItem);
            }
        }
        if (playerController)
            playerController.RefreshInput();

        // A stored preset of none means no controller preset has been chosen; canvases get the
        // main camera, the UI pointer is registered and the prompt is shown, then the setting is
        // polled every 0.2 seconds of real time, unaffected by time scale, until something else
        // writes a preset.
        var preset = ES3.Load<string>("settings_controller_preset", "none", INSTANCE.e3Settings);
        if (preset == "none")
        {
            foreach (var canvas in GameObject.FindObjectsOfType<Canvas>())
            {
                canvas.worldCamera = Camera.main;
            }
            playerController.RegisterForUiPointer(_uiPointerId);
            selectPresetPrompt.SetActive(true);
            while (preset == "none")
            {
                preset = ES3.Load<string>("settings_controller_preset", "none", INSTANCE.e3Settings);
                yield return new WaitForSecondsRealtime(.2f);
            }
            playerController.UnregisterForUiPointer(_uiPointerId);
            playerController.RefreshInput();
        }

        // Runs after the preset wait so the published configuration reflects the chosen preset.
        RefreshNetworkedSystemConfiguration();

        // Paired with FadeScreen(false, 1) near the end, bracketing the scene load and setup.
        playerLiving.playerHitEffect.FadeScreen(true, 2);

        if (afterLoadBehavior == LOAD_BEHAVIOR.SHOW_MAIN_MENU)
        {
            yield return new WaitForSecondsRealtime(.6f);
        }
        Destroy(GameObject.Find("DestroyAfterInit"));
        // LoadScene completes on the next frame, so the yield below lets the HomeBase objects
        // exist before the searches that follow.
        SceneManager.LoadScene("HomeBase", LoadSceneMode.Additive);

        yield return null;

        playerLiving.ResetPlayerStats();
        ItemHightlightInfo[] itemHightlightInfo = FindObjectsOfType<ItemHightlightInfo>();
        // With fewer than two highlight infos found, neither side is assigned; otherwise the first
        // goes to the left hand and the second to the right.
        if (itemHightlightInfo.Length >= 2)
        {
            itemHighlightInfoLeft = itemHightlightInfo[0];
            itemHighlightInfoRight = itemHightlightInfo[1];
            itemHighlightInfoLeft.Initialize(playerController.leftHand);
            itemHighlightInfoRight.Initialize(playerController.rightHand);
        }

        mainMenu = FindAnyObjectByType<UIMainMenu>();
        bool mpBetaSaveUpgrade = ES3.Load<bool>("mp_beta_save_upgrade_check", false, e3Settings);
        // The beta save transfer panel appears only while the check flag is not stored as true and
        // some file in the persistent data path matches IsMultiplayerSaveFile.
        if (!mpBetaSaveUpgrade && ES3.GetFiles(Application.persistentDataPath).Any(IsMultiplayerSaveFile))
        {
            mainMenu.multiplayerBetaSaveTransfer.gameObject.SetActive(true);
        }
        homeBaseObject = GameObject.Find("HomeBaseObject");
        howToPlay = FindAnyObjectByType<HowToPlay>();
        pauseScreen = FindAnyObjectByType<PauseScreen>();
        if (pauseScreen)
        {
            pauseScreen.gameObject.SetActive(false);
        }

        mainMenu.settingsObject.InitSettings(saveVersion);
        RefreshAndRespawnWorldGenerators();

        // One empty list per generator floor; Dictionary.Add throws if two generators share a
        // floor.
        killAfterFloorComplete = new Dictionary<DUNGEON_FLOOR, List<GameObject>>();
        foreach (var worldGeneratorEvolved in worldGeneratorList)
        {
            killAfterFloorComplete.Add(worldGeneratorEvolved.worldGeneratorFloor, new List<GameObject>());
        }

        yield return null;
        playerController.minimap.gameObject.SetActive(false);

        // Broken mod errors are concatenated, starting from an empty string, into the text of the
        // modding errors panel.
        if (modLoader.brokenMods.Count > 0)
        {
            mainMenu.moddingErrorsObj.SetActive(true);
            var errorString = modLoader.brokenMods.Aggregate("", AppendModInitializationError);
            mainMenu.moddingErrorsObj.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = errorString;
        }
        foreach (var canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
        {
            // The ModdingHandler canvas keeps its camera, and no canvas is changed while the main
            // camera's object is inactive.
            if (canvas.gameObject.name != "ModdingHandler" && Camera.main.gameObject.activeInHierarchy)
            {
                canvas.worldCamera = Camera.main;
            }
        }

        // Each button is bound on both hands, performed to the pressed handler and canceled to the
        // released handler.
        playerController.InputActions.LeftHand.PrimaryButton.performed += ControllerButtonOnePressedLeft;
        playerController.InputActions.RightHand.PrimaryButton.performed += ControllerButtonOnePressedRight;
        playerController.InputActions.LeftHand.PrimaryButton.canceled += ControllerButtonOneReleasedLeft;
        playerController.InputActions.RightHand.PrimaryButton.canceled += ControllerButtonOneReleasedRight;

        playerController.InputActions.LeftHand.SecondaryButton.performed += ControllerButtonTwoPressedLeft;
        playerController.InputActions.RightHand.SecondaryButton.performed += ControllerButtonTwoPressedRight;
        playerController.InputActions.LeftHand.SecondaryButton.canceled += ControllerButtonTwoReleasedLeft;
        playerController.InputActions.RightHand.SecondaryButton.canceled += ControllerButtonTwoReleasedRight;

        playerController.InputActions.LeftHand.Trigger.performed += ControllerTriggerPressedLeft;
        playerController.InputActions.RightHand.Trigger.performed += ControllerTriggerPressedRight;
        playerController.InputActions.LeftHand.Trigger.canceled += ControllerTriggerReleasedLeft;
        playerController.InputActions.RightHand.Trigger.canceled += ControllerTriggerReleasedRight;

        playerController.InputActions.LeftHand.Grip.performed += ControllerGripPressedLeft;
        playerController.InputActions.RightHand.Grip.performed += ControllerGripPressedRight;
        playerController.InputActions.LeftHand.Grip.canceled += ControllerGripReleasedLeft;
        playerController.InputActions.RightHand.Grip.canceled += ControllerGripReleasedRight;

        yield return null;
        if (ModdingHandlerRooms.INSTANCE == null)
        {
            // No music crossfade happens when a ModdingHandlerRooms instance exists; otherwise the
            // track depends on afterLoadBehavior and fades over 1.25 seconds.
            AudioManager.INSTANCE.CrossFadeMusicTo(afterLoadBehavior == LOAD_BEHAVIOR.SHOW_MAIN_MENU ? AudioManager.INSTANCE.mainMenuTheme : AudioManager.INSTANCE.homebaseMusic, 1.25f);
        }

        playerLiving.playerHitEffect.FadeScreen(false, 1);
        RefreshGraphicsSettingsForPlatform();

        OnPreRunEnd += ForcePersistLivTablet;

        // Set before the events are raised so listeners already see the handler as initialized.
        initialized = true;
        GameHandlerInitializedListeners.RaiseEvent(true);
        InvokeModdingEvent(e_onGameInitialized);

        // Hooking into a function to check for player server info is dumb in this case, because this is the canonical source and the stuff that implicitly
        // causes player server info to load is a bunch of functions that are pretty much guaranteed to start running long before we actually get here at runtime.
        // That said we still need to hook into it because our queue can get wiped by something else invoking the event or the user can mod an event opportunistically
        if (playerController.HasLoadedPlayerServerInfo())
        {
            InvokeModdingEvent(e_onPlayerServerInfoLoaded);
        } else
        {
            playerController.OnPlayerServerInfoLoaded += WhenPlayerServerInfoIsLoadedRunCallbacks;
        }
        yield return null;

        SetHomeBaseMovementSpeed();
        HandleRespawnLocation();
        ADVRLogger.Log("Time to load: " + (Time.time - timeToLoad));
    }

    /// <summary>
    /// Tells the other players which headset family this player uses, taken from the controller
    /// preset chosen at first start (none chosen: UNDEFINED).
    /// </summary>
    private void RefreshNetworkedSystemConfiguration()
    {
        if (!playerController) return;

        // Any preset string other than the four known ones, including none, maps to UNDEFINED.
        playerController.networkedSystemConfiguration = ES3.Load("settings_controller_preset", "none", e3Settings) switch
        {
            "rift" => SystemConfiguration.OCULUS_RIFT,
            "vive" => SystemConfiguration.HTC_VIVE,
            "index" => SystemConfiguration.VALVE_INDEX,
            "wmr" => SystemConfiguration.WINDOWS_MIXED_REALITY,
            _ => SystemConfiguration.UNDEFINED
        };
    }

    /// <summary>
    /// PC headsets get the full picture: post-processing on, and shadows as the settings say.
    /// </summary>
    private void RefreshGraphicsSettingsForPlatform()
    {
        if (globalVolume) globalVolume.SetActive(true);
        ToggleShadowsForObjectsInScene(true);
    }

    /// <summary>
    /// Looks up again the references that live on the player rig, after a new rig has spawned.
    /// </summary>
    private void RefreshAllInstanceGlobals()
    {
        playerHeadset = GameObject.FindGameObjectWithTag("MainCamera").transform;
        teleportLocomotion = FindAnyObjectByType<TeleportLocomotion>();
        // cameraRig itself is not re-found here, so the estimator is searched under the rig stored
        // at startup.
        cameraRigVelocity = cameraRig.GetComponentInChildren<VelocityEstimator>();
    }
}
