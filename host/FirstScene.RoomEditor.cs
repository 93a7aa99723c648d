// The room editor's start ("ADModderStart"), built in code: the game's first scene, whose GameHandler, VoidClearer and
// RoomCreator the editor's world generator runs on, and once the game handler is initialized the editor's scene:
// ModdingHandlerRooms with its panels, the templates they instantiate and the world generator it edits rooms for.
using System.Linq;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static partial class FirstScene
{
    /// <summary>Builds the room editor's start; a load of "ADModderStart" (the editor's BackToStart) builds it again.</summary>
    public static GameHandler LoadRoomEditor(string streamingAssets, string persistentData, string presetChoice)
    {
        SceneManager.sceneLoaded += (loaded, mode) => { if (loaded.name == "ADModderStart") StartRoomEditor(BuildFirstScene()); };
        return StartRoomEditor(Load(streamingAssets, persistentData, presetChoice));
    }

    static GameHandler StartRoomEditor(GameHandler gh)
    {
        gh.EnsureGameHandlerInitialized(() => LoadRoomEditorScene(gh));
        return gh;
    }

    /// <summary>The objects the room editor places, in the game's StringToObjectMapper: the three enemy spawn
    /// markers (the spawn holds the enemies the editor picks for it), the hanging ring and the start room's player spawn points.</summary>
    static void MapRoomEditorObjects(Transform prefabs)
    {
        foreach (var id in new[] { Objects.ENEMY_SPAWN, Objects.ENEMY_SPAWN_O2, Objects.ENEMY_SPAWN_O3 })
        {
            var spawn = Map(id, New(id, prefabs)).AddComponent<EnemySpawnPosition>();
            spawn.modderInfoText = New("Info", spawn.transform).AddComponent<TMPro.TextMeshPro>();
        }
        Map(Objects.PROP_HANGING_RING, New(Objects.PROP_HANGING_RING, prefabs));
        Map(Objects.SPECIAL_SPAWN_ENTRANCE_DUNGEON, New(Objects.SPECIAL_SPAWN_ENTRANCE_DUNGEON, prefabs));
    }

    static void LoadRoomEditorScene(GameHandler gh)
    {
        var prefabs = new GameObject("RoomEditorPrefabs");
        prefabs.SetActive(false);
        var scene = new GameObject("ADModder");
        scene.SetActive(false);
        var editorObject = New("ModdingHandlerRooms", scene.transform);
        editorObject.AddComponent<POIInterpreter>();
        var editor = editorObject.AddComponent<ModdingHandlerRooms>();
        editor.gameHandlerPrefabCopy = gh;
        editor.helperMethods = gh.helperMethods;
        editor.audioMixer = new UnityEngine.Audio.AudioMixer();
        // The editor's own copies of the floors' generators, each under its rooms' theme (the first word of its folder);
        // their door markers are labelled cubes.
        var doorCube = New("DoorCube", prefabs.transform);
        New("Label", doorCube.transform).AddComponent<TMPro.TextMeshPro>();
        editor.worldGeneratorList = gh.allWorldGenerators.Select(prefab =>
        {
            var generator = Object.Instantiate(prefab, scene.transform).GetComponent<WorldGeneratorEvolved>();
            (generator.stringToObjectMapper, generator.doorCube) = (gh.stringToObjectMapper, doorCube);
            return new ModdingHandlerRooms.WorldGenEntry { id = generator.generationDetails.folderName.Split('_')[0], worldGenerator = generator };
        }).ToArray();
        editor.enemySpawnPositions = new[] { Objects.ENEMY_SPAWN, Objects.ENEMY_SPAWN_O2, Objects.ENEMY_SPAWN_O3 }.Select(gh.stringToObjectMapper.GetObject).ToArray();
        editor.hangingRing = gh.stringToObjectMapper.GetObject(Objects.PROP_HANGING_RING);

        // The templates the panels instantiate, their buttons calling their own handlers.
        var tileButton = Button("ButtonTileID", prefabs.transform).AddComponent<ModTileButton>();
        (editor.prefabButtonTileID, tileButton.txtName) = (tileButton.gameObject, tileButton.GetComponentInChildren<TMPro.TextMeshProUGUI>(true));
        Click(tileButton.GetComponent<Button>(), tileButton.OnClick);
        var settingButton = Button("ButtonSelectTileSetting", prefabs.transform).AddComponent<ButtonSelectTileSetting>();
        editor.buttonSelectTileSetting = Click(settingButton.GetComponent<Button>(), settingButton.OnClick).gameObject;
        var enemyButton = Button("ButtonSetEnemy", prefabs.transform).AddComponent<ButtonSetEnemy>();
        (editor.enemyButtonPrefab, enemyButton.txt) = (enemyButton.gameObject, enemyButton.GetComponentInChildren<TMPro.TextMeshProUGUI>(true));
        Click(enemyButton.GetComponent<Button>(), enemyButton.SelectEnemy);
        editor.presetLayoutButtonPrefab = Button("ButtonPreset", prefabs.transform);
        var entry = Button("HierarchyEntry", prefabs.transform).AddComponent<ModHierarchyEntry>();
        (editor.hierarchyEntry, entry.txtName) = (entry.gameObject, entry.GetComponentInChildren<TMPro.TextMeshProUGUI>(true));
        Click(entry.GetComponent<Button>(), entry.OnClick);
        editor.noMeshfilterObj = New("NoMeshSign", prefabs.transform);
        New("Label", editor.noMeshfilterObj.transform).AddComponent<TMPro.TextMeshPro>();
        editor.subGroupCube = New("SubgroupCube", prefabs.transform).AddComponent<ModdingSubgroupCube>().transform;

        // The panels: room settings, tile settings, the enemy panel (its buttons' layout group on the panel itself),
        // custom data, hierarchy, popup; then the room flag toggles, the vegetation and wall decoration overrides and
        // the subgroup slots.
        FillSceneReferences(editor, false);
        editor.currentActiveEnemy = editor.currentActiveCustomDataObject = null;
        foreach (var button in editor.GetComponentsInChildren<Button>(true)) Labelled(button.gameObject);
        Labelled(editor.popupObject).SetActive(false);
        editor.enemySettingsPanel.AddComponent<VerticalLayoutGroup>();
        foreach (var (name, call) in new (string, UnityAction)[] { ("ButtonOpen", editor.OpenFile), ("ButtonSave", editor.SaveFile), ("ButtonBack", editor.BackToStart),
                     ("ButtonAddEnemySpawns", editor.EnemyPlaceHelper_AddRandomPos) })
            Labelled(Click(NewButton(name, editorObject.transform), call).gameObject);
        UnityEventTools.AddPersistentListener(editor.isDoorToggle.onValueChanged, editor.ToggleIsDoorChanged);
        editor.roomFlagsDropdown.AddOptions(new() { "Room Flags", "NOWALLDECO" });
        editor.dropdownSubgroupMode.AddOptions(new() { "Edit", "Preview" });
        var flagSetup = New("RoomFlags", scene.transform).AddComponent<ModdingHandlerRoomsFlagSetup>();
        flagSetup.toggleParent = flagSetup.transform;
        var flagToggle = Labelled(New("ToggleRoomFlag", prefabs.transform)).AddComponent<ToggleRoomFlag>();
        (flagSetup.toggleRoomFlagPrefab, flagToggle.toggleText) = (flagToggle.gameObject, flagToggle.GetComponentInChildren<TMPro.TextMeshProUGUI>(true));
        UnityEventTools.AddPersistentListener(((Toggle)Control(flagToggle.gameObject, typeof(Toggle))).onValueChanged, flagToggle.Select);
        editor.moddingHandlerRoomsAndCustomWallDeco = New("CustomVegeAndWallInfos", scene.transform).AddComponent<ModdingHandlerRoomsCustomVegeAndWallDeco>();
        FillSceneReferences(editor.moddingHandlerRoomsAndCustomWallDeco, false);
        foreach (var (id, color) in new[] { Color.red, Color.green, Color.blue }.Select((c, i) => (i, c)))
        {
            var slot = New("Subgroup" + id, scene.transform).AddComponent<ModdingSubgroupSettings>();
            (slot.subgroupId, slot.colorToHighlightGroup, slot.buttonParent, slot.buttonPrefab) = (id, color, slot.transform, Button("ButtonRoll", prefabs.transform));
        }
        scene.SetActive(true);
    }

    static GameObject Button(string name, Transform parent) => Labelled(NewButton(name, parent).gameObject);
}
