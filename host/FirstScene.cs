// The first scene, built in code: the objects and inspector references the engine would load before it calls Awake.
// Scenes and art are not written: objects the game only shows (panels, texts, buttons of its screens) are created
// plain, as the scene would hold them. Everything created here is the game's own classes.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Fusion;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static partial class FirstScene
{
    /// <summary>The prefabs the game finds by name (StringToObjectMapper's asset), gathered while the scene is built.</summary>
    static readonly System.Collections.Generic.List<StringToObjectMappingsAsset.Mapping> mappings = new();

    public static string FindStreamingAssets([System.Runtime.CompilerServices.CallerFilePath] string thisFile = "")
    {
        foreach (var start in new[] { Environment.CurrentDirectory, AppContext.BaseDirectory, Path.GetDirectoryName(thisFile) })
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, "StreamingAssets", "gamedata"))) return Path.Combine(dir.FullName, "StreamingAssets");
        throw new DirectoryNotFoundException("StreamingAssets/gamedata not found above " + Environment.CurrentDirectory);
    }

    /// <summary>Sets the paths, creates the first scene's objects and activates them (Awake, OnEnable); the player
    /// loop then starts them. presetChoice is the controller preset the player clicks when the game asks for one.</summary>
    public static GameHandler Load(string streamingAssets, string persistentData, string presetChoice)
    {
        Application.streamingAssetsPath = streamingAssets;
        Directory.CreateDirectory(persistentData);
        Application.persistentDataPath = persistentData;
        FirstScene.presetChoice = presetChoice;
        SceneManager.sceneLoaded += OnSceneLoaded;
        return BuildFirstScene();
    }

    static string presetChoice;

    /// <summary>The scenes the game loads: the additive "HomeBase", and the first scene again (by index 0 or its name),
    /// which the engine builds anew after it destroyed the old one's objects.</summary>
    static void OnSceneLoaded(Scene loaded, LoadSceneMode mode)
    {
        if (loaded.name == "HomeBase") LoadHomeBase();
        else if (loaded.buildIndex == 0) BuildFirstScene();
    }

    static GameHandler BuildFirstScene()
    {
        mappings.Clear();
        // Prefabs are assets: they sit under an inactive root so that they run no callbacks until instantiated.
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        var scene = new GameObject("Scene");
        scene.SetActive(false);

        var networkHandlerPrefab = New("NetworkHandler", prefabs.transform);
        var networkHandlerTemplate = networkHandlerPrefab.AddComponent<NetworkHandler>();
        networkHandlerTemplate.playerPrefab = CreatePlayer(prefabs.transform).GetComponent<NetworkObject>();
        // The stat screen and the stand-in rig shown while connecting are art only: blank placeholders.
        networkHandlerTemplate.statScreenPrefab = New("StatScreen", prefabs.transform);
        networkHandlerTemplate.playerRigPrefabDummyForConnecting = New("ConnectingRig", prefabs.transform);
        UnityEngine.Object.Instantiate(networkHandlerPrefab, scene.transform).name = "NetworkHandler";

        CreateAudio(scene.transform, prefabs.transform);
        New("DestroyAfterInit", scene.transform);
        New("VoidClearer", scene.transform).AddComponent<VoidClearer>();
        New("RoomCreator", scene.transform).AddComponent<RoomCreator>();

        var ghObject = New("GameHandler", scene.transform);
        var gh = ghObject.AddComponent<GameHandler>();
        foreach (var t in new[] { typeof(PlayerStatistics), typeof(ModLoader), typeof(EnemyRegistry), typeof(PotionInterpreter),
                     typeof(RunModifierInterpreter), typeof(WeaponComboInterpreter), typeof(LocalizationInterpreter), typeof(ChallengeInterpreter),
                     typeof(HomeBaseStoryHandler), typeof(JournalInterpreter), typeof(AchievementInterpreter), typeof(POIInterpreter),
                     typeof(BaseScriptInterpreter), typeof(ItemInterpreter), typeof(RelicColorManager), typeof(EffectHelper),
                     typeof(RunSaveManager), typeof(SpecialEventGraph), typeof(ADVRObjectInterestHandler) })
            ghObject.AddComponent(t);
        gh.networkHandlerPrefab = networkHandlerPrefab;
        gh.allWorldGenerators = new[] { CreateWorldGenerator(prefabs.transform, DUNGEON_FLOOR.OVERGROWN_GATEHOUSE, "overgrown_gatehouse"),
            CreateWorldGenerator(prefabs.transform, DUNGEON_FLOOR.INFESTED_DUNGEON, "infested_dungeon"), CreateArenaGenerator(prefabs.transform) };
        gh.debugSettings.debugVersionCode = "";
        gh.currentFloor = DUNGEON_FLOOR.HOME_BASE;
        gh.impactHandler = CreateImpactHandler(ghObject);
        gh.dropTableHandler = ghObject.AddComponent<DropTableHandler>();
        gh.progressHandler = ghObject.AddComponent<ProgressHandler>();
        gh.premiumAddonManager = ghObject.AddComponent<PremiumAddonManager>();
        gh.helperMethods = ghObject.AddComponent<HelperMethods>();
        gh.stringToObjectMapper = ghObject.AddComponent<StringToObjectMapper>();
        // Art the game shows but that is not here, as blank placeholders: the first run's control hints, the weapon tutorial.
        Map("look_at_hint", New("LookAtHint", prefabs.transform)).AddComponent<TMPro.TextMeshPro>();
        CreateDungeonObjects(gh, prefabs.transform);
        CreateChallengeRoomObjects(gh, prefabs.transform);
        CreateSpecialRoomObjects(gh, prefabs.transform);
        CreateWeapons(prefabs.transform);
        MapRoomEditorObjects(prefabs.transform);
        gh.weaponTutorialUIPrefab = New("WeaponTutorial", prefabs.transform);
        gh.weaponTutorialUIPrefab.AddComponent<WeaponTutorialsUI>();
        gh.hitSplash = CreateHitSplash("HitSplash", prefabs.transform);
        gh.exclamationMark = CreateHitSplash("ExclamationMark", prefabs.transform);
        gh.worldMessagePopup = New("WorldMessagePopup", prefabs.transform);
        gh.worldMessagePopup.AddComponent<WorldMessagePopup>().text = New("Text", gh.worldMessagePopup.transform).AddComponent<TMPro.TextMeshPro>();
        gh.worldMessagePopupStat = New("WorldMessagePopupStat", prefabs.transform);
        var statPopup = gh.worldMessagePopupStat.AddComponent<WorldMessagePopupStat>();
        statPopup.text = New("Text", statPopup.transform).AddComponent<TMPro.TextMeshPro>();
        statPopup.statNameText = New("StatName", statPopup.transform).AddComponent<TMPro.TextMeshPro>();
        FillSceneReferences(statPopup, false);
        CreateItems(prefabs.transform);
        CreateProps(prefabs.transform);

        // The controller-preset prompt: its button applies the player's choice through the prompt's own Settings
        // (whose preset buttons are unassigned in this scene), as the click would.
        gh.selectPresetPrompt = New("SelectPresetPrompt", scene.transform);
        var promptSettings = gh.selectPresetPrompt.AddComponent<Settings>();
        New("Preset_" + presetChoice, gh.selectPresetPrompt.transform).AddComponent<Button>()
            .onClick.AddListener(() => { promptSettings.SetControllerPresetTo(presetChoice); gh.selectPresetPrompt.SetActive(false); });
        gh.selectPresetPrompt.SetActive(false);

        CreateHomeBase(prefabs.transform, scene.transform, gh.GetComponent<HomeBaseStoryHandler>());
        gh.stringToObjectMapper.mappingsAsset = ScriptableObject.CreateInstance<StringToObjectMappingsAsset>();
        gh.stringToObjectMapper.mappingsAsset.mappings = mappings.ToArray();
        scene.SetActive(true);
        return gh;
    }

    /// <summary>Runs frames until the game reports it is initialized; when the controller-preset prompt shows, the
    /// player's click on its button is delivered, as the engine would deliver it.</summary>
    public static bool RunUntilInitialized(GameHandler gh, int maxFrames = 20000)
    {
        return PlayerLoopRunner.RunUntil(() =>
        {
            if (gh.selectPresetPrompt.activeInHierarchy) gh.selectPresetPrompt.GetComponentInChildren<Button>().onClick.Invoke();
            return gh.initialized;
        }, maxFrames);
    }

    /// <summary>The additive "HomeBase" scene: the main menu with its settings and how-to-play screens and its dialogs
    /// (FirstScene.Menu.cs), the pause screen, the home base's networked objects (none authored here) and the named
    /// spots the game finds.</summary>
    static void LoadHomeBase()
    {
        var scene = new GameObject("HomeBase");
        scene.SetActive(false);
        var mainMenuObject = New("MainMenu", scene.transform);
        var mainMenu = mainMenuObject.AddComponent<UIMainMenu>();
        mainMenu.settingsObject = New("Settings", mainMenuObject.transform).AddComponent<Settings>();
        mainMenu.howToPlay = New("HowToPlay", mainMenuObject.transform).AddComponent<HowToPlay>();
        mainMenu.firstTimeSetup = New("FirstTimeSetup", mainMenuObject.transform);
        mainMenu.firstTimeSetup.AddComponent<UIMainMenuFirstTimeSetup>().settingsObject = mainMenu.settingsObject;
        // The settings' per-weapon row templates: a label, then the row's control (two hand buttons, or a slider).
        var settings = mainMenu.settingsObject;
        settings.settingsCombatGroup = New("Combat", settings.transform).transform;
        settings.dominantHandSettingsGroup = Row("DominantHand", settings, false);
        settings.primaryHoldAngleSettingsGroup = Row("PrimaryHoldAngle", settings, true);
        settings.secondaryHoldAngleSettingsGroup = Row("SecondaryHoldAngle", settings, true);
        BuildSettingsRows(settings);
        settings.tabs = new[] { "Misc", "Audio", "Controls" }.Select(t => New("Tab" + t, settings.transform)).ToArray();
        settings.buttonTabs = settings.tabs.Select(t => (Button)Control(New("Button" + t.name, settings.transform), typeof(Button))).ToArray();
        New("PauseScreen", scene.transform).AddComponent<PauseScreen>();
        New("HomebaseNetworkedObjects", scene.transform).AddComponent<HomebaseNetworkedObjects>();
        New("SpawnOnStartup", scene.transform);
        Ground(New("Floor", scene.transform), 60);
        New("HomeBaseObject", scene.transform);
        var prefabs = New("Prefabs", scene.transform);
        prefabs.SetActive(false);
        BuildMainMenuScreens(mainMenu, prefabs.transform);
        Fill(scene.transform);
        WireSettings(settings, mainMenu.howToPlay);
        LoadHomeBaseObjects(scene.transform);
        scene.SetActive(true);
    }

    static GameObject Row(string name, Settings settings, bool slider)
    {
        var row = New(name, settings.settingsCombatGroup);
        New("Label", row.transform).AddComponent<TMPro.TextMeshProUGUI>();
        var control = New("Control", row.transform);
        if (slider)
        {
            control.AddComponent<TMPro.TextMeshProUGUI>();
            SettingsSliderFor(control, settings, null, -90, 90); // a hold angle in whole degrees
        }
        else
            for (int i = 0; i < 2; i++) Control(New("Button" + i, control.transform), typeof(Button));
        return row;
    }

    static GameObject CreatePlayer(Transform parent)
    {
        var player = New("Player", parent);
        player.AddComponent<NetworkObject>();
        player.AddComponent<PlayerController>();
        player.AddComponent<PlayerNetworkHelper>();
        player.AddComponent<CharacterController>().center = Vector3.up; // the rig's origin is at the feet
        var vrRoot = New("VRRoot", player.transform);
        var head = New("Headset", vrRoot.transform);
        head.tag = "MainCamera";
        head.AddComponent<Camera>();
        head.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
        head.AddComponent<NetworkObject>();
        foreach (var side in new[] { PlayerHand.HandType.Left, PlayerHand.HandType.Right })
        {
            var hand = New("Hand" + side, vrRoot.transform);
            hand.tag = "PlayerHands"; // what the hand touches finds it by its tag and trigger collider
            hand.AddComponent<VelocityEstimator>();
            hand.AddComponent<SphereCollider>().isTrigger = true;
            hand.AddComponent<PlayerHand>().handType = side;
            New("ItemHighlightInfo" + side, vrRoot.transform).AddComponent<ItemHightlightInfo>();
            var slot = New("Slot" + side, player.transform);
            New("Sprite", slot.transform).AddComponent<SpriteRenderer>();
            slot.AddComponent<Slot>().slotID = side == PlayerHand.HandType.Left ? Slot.SLOT_ID.LEFT_HAND : Slot.SLOT_ID.RIGHT_HAND;
        }
        var livingObject = New("PlayerLiving", player.transform);
        livingObject.tag = "PlayerCollisionObject"; // what touches the player finds it by this tag and trigger
        var living = livingObject.AddComponent<PlayerLiving>();
        living.livingTrigger = livingObject.AddComponent<CapsuleCollider>();
        living.livingTrigger.isTrigger = true;
        living.destroyOnDeath = false; // the rig stays when the player dies: the game-over screen follows
        living.hitCooldown = 1; // a touch costs one heart, not one each frame
        var gameOver = New("GameOverUI", parent);
        gameOver.AddComponent<NetworkObject>();
        gameOver.AddComponent<DestroyOnHostMigration>();
        gameOver.AddComponent<Animator>();
        gameOver.AddComponent<GameOverUI>();
        Fill(gameOver.transform); // the screen's table entries, then their texts
        living.gameOverUI = gameOver;
        var controller = player.GetComponent<PlayerController>();
        controller.playerHeadset = head.transform; // the tracked headset is the rig's camera
        controller.playerMockController = New("MockController", player.transform).AddComponent<PlayerMockController>();
        controller.minimap = New("Minimap", player.transform).AddComponent<Minimap>();
        controller.minimap.minimapTile = New("MinimapTile", parent);
        controller.minimap.minimapTile.AddComponent<SpriteRenderer>();
        New("Model", player.transform).AddComponent<PlayerNetworkModel>();
        var wrist = New("Inventory", player.transform);
        wrist.AddComponent<NetworkObject>(); // the inventory finds its owner (and so its slots) through its own NetworkObject
        var inventory = wrist.AddComponent<Inventory>();
        wrist.AddComponent<ActivePickupSlot>();
        // One row per player (at most four) in the wrist inventory's relic and stat lists.
        inventory.uiParentOfPickupPlayers = Enumerable.Range(0, 4).Select(i => New("PickupsOfPlayer" + i, wrist.transform).AddComponent<GridLayoutGroup>().transform).ToArray();
        inventory.uiParentOfPickupPlayerNameAndSettings = Enumerable.Range(0, 4).Select(i => New("PlayerSettings" + i, wrist.transform).AddComponent<StatScreen_PlayerSettings>()).ToArray();
        inventory.networkedPlayerStats = Enumerable.Range(0, 4).Select(i => New("PlayerStats" + i, wrist.transform).AddComponent<NetworkedPlayerStatUI>()).ToArray();
        BuildPlayerScreens(controller, inventory);
        Fill(player.transform, 3);
        player.GetComponentInChildren<ComfortVignette>(true).gameObject.AddComponent<MeshRenderer>();
        inventory.pickupInfosObj.AddComponent<Image>(); // the relic icon the wrist inventory lists
        inventory.pickupInfosObj.AddComponent<UIPickupImage>();
        RunEndAndRevive(living, gameOver.GetComponent<GameOverUI>(), inventory);
        return player;
    }

    /// <summary>Lists a prefab in the StringToObjectMapper under an id.</summary>
    static GameObject Map(string id, GameObject prefab)
    {
        mappings.Add(new StringToObjectMappingsAsset.Mapping { id = id, obj = prefab });
        return prefab;
    }

    /// <summary>A prefab the game spawns over the network by an id: mapped, with its NetworkObject, and destroyed on a
    /// host migration.</summary>
    static GameObject Networked(string id, string name, Transform prefabs)
    {
        var prefab = Map(id, New(name, prefabs));
        prefab.AddComponent<NetworkObject>();
        prefab.AddComponent<DestroyOnHostMigration>();
        return prefab;
    }

    static GameObject New(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    /// <summary>A scene object's authored parts: each empty reference to a plain object, an asset, a text, button
    /// or other engine component (and, inside a prefab, to the game's own helper behaviours) gets a child object
    /// that holds it, as the scene's hierarchy would.</summary>
    public static void FillSceneReferences(Component owner, bool withBehaviours)
    {
        for (var type = owner.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || (!f.IsPublic && !f.IsDefined(typeof(SerializeField)))) continue;
                if (f.GetValue(owner) is UnityEngine.Object existing && existing != null) continue;
                Type t = f.FieldType;
                if (t == typeof(GameObject)) f.SetValue(owner, New(f.Name, owner.transform));
                else if (typeof(ScriptableObject).IsAssignableFrom(t) && !t.IsAbstract) f.SetValue(owner, ScriptableObject.CreateInstance(t));
                else if (t == typeof(UnityEngine.Audio.AudioMixerGroup)) f.SetValue(owner, new UnityEngine.Audio.AudioMixerGroup(mixer));
                else if (typeof(Component).IsAssignableFrom(t) && !t.IsAbstract && (IsUi(t) || !typeof(MonoBehaviour).IsAssignableFrom(t)
                             || withBehaviours && !typeof(NetworkBehaviour).IsAssignableFrom(t) && t.Assembly == owner.GetType().Assembly))
                    f.SetValue(owner, Control(New(f.Name, owner.transform), t));
            }
    }

    /// <summary>A control as the editor creates it: a button, toggle or slider comes with its Image.</summary>
    static Component Control(GameObject go, Type t)
    {
        if (typeof(Selectable).IsAssignableFrom(t)) go.AddComponent<Image>();
        if (t == typeof(SettingsSlider)) Control(go, typeof(Slider));
        return go.AddComponent(t);
    }

    static bool IsUi(Type t) => t.Namespace == "UnityEngine.UI" || t.Namespace == "TMPro";
}
