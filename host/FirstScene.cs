// The first scene, built in code: the objects and inspector references the engine would load before it calls Awake.
// Scenes and art are not written: objects the game only shows (panels, texts, buttons of its screens) are created
// plain, as the scene would hold them. Everything created here is the game's own classes.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Fusion;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class FirstScene
{
    public static string FindStreamingAssets()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "StreamingAssets", "gamedata"))) return Path.Combine(dir.FullName, "StreamingAssets");
        throw new DirectoryNotFoundException("StreamingAssets/gamedata not found above " + AppContext.BaseDirectory);
    }

    /// <summary>Sets the paths, creates the first scene's objects and activates them (Awake, OnEnable); the player
    /// loop then starts them. presetChoice is the controller preset the player clicks when the game asks for one.</summary>
    public static GameHandler Load(string streamingAssets, string persistentData, string presetChoice)
    {
        Application.streamingAssetsPath = streamingAssets;
        Directory.CreateDirectory(persistentData);
        Application.persistentDataPath = persistentData;

        // Prefabs are assets: they sit under an inactive root so that they run no callbacks until instantiated.
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        var scene = new GameObject("Scene");
        scene.SetActive(false);

        var networkHandlerPrefab = New("NetworkHandler", prefabs.transform);
        var networkHandler = networkHandlerPrefab.AddComponent<NetworkHandler>();
        networkHandler.playerPrefab = CreatePlayer(prefabs.transform).GetComponent<NetworkObject>();
        UnityEngine.Object.Instantiate(networkHandlerPrefab, scene.transform).name = "NetworkHandler";

        New("AudioManager", scene.transform).AddComponent<AudioManager>();
        New("DestroyAfterInit", scene.transform);

        var mainMenuObject = New("MainMenu", scene.transform);
        var mainMenu = mainMenuObject.AddComponent<UIMainMenu>();
        mainMenu.settingsObject = New("Settings", mainMenuObject.transform).AddComponent<Settings>();
        mainMenu.howToPlay = New("HowToPlay", mainMenuObject.transform).AddComponent<HowToPlay>();
        New("PauseScreen", scene.transform).AddComponent<PauseScreen>();
        New("SpawnOnStartup", scene.transform);
        New("HomeBaseObject", scene.transform);
        foreach (var c in mainMenuObject.GetComponentsInChildren<MonoBehaviour>(true)) FillSceneReferences(c);

        var ghObject = New("GameHandler", scene.transform);
        var gh = ghObject.AddComponent<GameHandler>();
        foreach (var t in new[] { typeof(PlayerStatistics), typeof(ModLoader), typeof(EnemyRegistry), typeof(PotionInterpreter),
                     typeof(RunModifierInterpreter), typeof(WeaponComboInterpreter), typeof(LocalizationInterpreter), typeof(ChallengeInterpreter),
                     typeof(HomeBaseStoryHandler), typeof(JournalInterpreter), typeof(AchievementInterpreter), typeof(POIInterpreter),
                     typeof(BaseScriptInterpreter), typeof(ItemInterpreter), typeof(RelicColorManager), typeof(EffectHelper),
                     typeof(RunSaveManager), typeof(SpecialEventGraph), typeof(ADVRObjectInterestHandler) })
            ghObject.AddComponent(t);
        gh.networkHandlerPrefab = networkHandlerPrefab;
        gh.dropTableHandler = ghObject.AddComponent<DropTableHandler>();
        gh.progressHandler = ghObject.AddComponent<ProgressHandler>();
        gh.premiumAddonManager = ghObject.AddComponent<PremiumAddonManager>();
        gh.helperMethods = ghObject.AddComponent<HelperMethods>();
        gh.stringToObjectMapper = ghObject.AddComponent<StringToObjectMapper>();

        // The controller-preset prompt: its button applies the player's choice, as the click would.
        gh.selectPresetPrompt = New("SelectPresetPrompt", scene.transform);
        var presetButton = New("Preset_" + presetChoice, gh.selectPresetPrompt.transform).AddComponent<Button>();
        presetButton.onClick.AddListener(() => mainMenu.settingsObject.SetControllerPresetTo(presetChoice));
        gh.selectPresetPrompt.SetActive(false);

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

    static GameObject CreatePlayer(Transform parent)
    {
        var player = New("Player", parent);
        player.AddComponent<NetworkObject>();
        player.AddComponent<PlayerController>();
        player.AddComponent<PlayerNetworkHelper>();
        var vrRoot = New("VRRoot", player.transform);
        var head = New("Headset", vrRoot.transform);
        head.tag = "MainCamera";
        head.AddComponent<Camera>();
        head.AddComponent<NetworkObject>();
        foreach (var side in new[] { PlayerHand.HandType.Left, PlayerHand.HandType.Right })
            New("Hand" + side, vrRoot.transform).AddComponent<PlayerHand>().handType = side;
        var living = New("PlayerLiving", player.transform);
        living.AddComponent<PlayerLiving>().playerHitEffect = New("HitEffect", living.transform).AddComponent<PlayerHitEffect>();
        New("MockController", player.transform).AddComponent<PlayerMockController>();
        New("Minimap", player.transform).AddComponent<Minimap>();
        return player;
    }

    static GameObject New(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    /// <summary>A screen's authored children: each empty reference to a plain object, text, button or other
    /// component gets a child object that holds it, as the scene's hierarchy would.</summary>
    static void FillSceneReferences(Component owner)
    {
        for (var type = owner.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || (!f.IsPublic && !f.IsDefined(typeof(SerializeField)))) continue;
                if (f.GetValue(owner) is UnityEngine.Object existing && existing != null) continue;
                if (f.FieldType == typeof(GameObject)) f.SetValue(owner, New(f.Name, owner.transform));
                else if (typeof(Component).IsAssignableFrom(f.FieldType) && !f.FieldType.IsAbstract && !typeof(MonoBehaviour).IsAssignableFrom(f.FieldType) || IsUi(f.FieldType))
                    f.SetValue(owner, New(f.Name, owner.transform).AddComponent(f.FieldType));
            }
    }

    static bool IsUi(Type t) => !t.IsAbstract && (t.Namespace == "UnityEngine.UI" || t.Namespace == "TMPro");
}
