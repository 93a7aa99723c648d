/*
 * Runs a room editor on top of a world generator. It loads a room file and has the current
 * generator spawn it. Left clicks pick grid tiles whose settings the panels edit, and runtime
 * selection events turn placed prefabs into extra objects such as enemy spawns. The room is
 * written back as indented JSON. _loadedRoomFile is the shared model: most edits change it and
 * then call Regenerate, which strips empty tiles, respawns through SetupMap, rebuilds dropdowns,
 * highlighters and visibility, and waits in a coroutine for the generator before tinting subgroup
 * objects. While editing, extra objects live as scene components; SyncExtraObjects copies them
 * into the file right before a save, and OpenFile and the save paths empty those file lists again
 * afterwards. Group id 0 means the base tiles, group n maps to groups[n - 1], and a subgroup
 * variant index of -1 means no single variant is being edited.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using RLD;
using SFB;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using WattleScript.Interpreter;
using Button = UnityEngine.UI.Button;
using Random = UnityEngine.Random;
using Slider = UnityEngine.UI.Slider;
using Toggle = UnityEngine.UI.Toggle;

/// <summary>
/// Singleton-style MonoBehaviour: Awake stores the first instance in INSTANCE and destroys the
/// GameObject of any later one, and many UI callbacks and helper components reach this handler.
/// </summary>
public class ModdingHandlerRooms : MonoBehaviour
{
    #region VARIABLES

    #region CONFIG

    /// <summary>
    /// Set through SetCurrentModeTo; only TILE_PLACING lets left clicks in Update select tiles or
    /// place hanging rings, while EXTRA_OBJECTS enables runtime object selection and the hierarchy
    /// list.
    /// </summary>
    public CURRENT_MODE currentMode;
    /// <summary>
    /// In PREVIEW_MODE, Update ignores tile clicks and OnSubgroupSelectedForEditing clears the
    /// subgroup selection instead of entering it; SetSubgroupEditModeTo sets it from a dropdown
    /// index.
    /// </summary>
    public CURRENT_SUBGROUP_MODE currentSubgroupMode;

    /// <summary>
    /// Pairs a theme id with a generator; the id is the text shown in the theme dropdown and the
    /// value a room file stores as its theme, and OpenFile, SwitchWorldGenerator and SaveFile all
    /// look entries up or write them by this id.
    /// </summary>
    [Serializable]
    public class WorldGenEntry
    {
        public string id;
        public WorldGeneratorEvolved worldGenerator;
    }

    /// <summary>
    /// Start copies this into a new array in the same order; entry 0 is the generator LoadRoutine
    /// selects first and the entry Start picks as the initial theme.
    /// </summary>
    public WorldGenEntry[] worldGeneratorList;
    /// <summary>
    /// Spawns the room, supplies the materials and mappings behind the dropdowns, and exposes
    /// _canGenerateWorldObjects, which several coroutines poll before touching spawned objects.
    /// </summary>
    public WorldGeneratorEvolved currentWorldGenerator;
    /// <summary>
    /// Disabled at the start of each SetupMap and enabled again by EnableGroundClicker once the
    /// generator flag is true; Update accepts a tile click only when the ray also hits an object
    /// named GroundClicker.
    /// </summary>
    public GameObject groundClicker;
    public ProcObjectHandler procObjectHandler;
    public Canvas extraObjectsCanvas;
    public HelperMethods helperMethods;
    public GameHandler gameHandlerPrefabCopy;
    public AudioMixer audioMixer;
    public ModdingHandlerRoomsCustomVegeAndWallDeco moddingHandlerRoomsAndCustomWallDeco;
    [Header("Material Settings")]
    public Material baseReplaceMat;
    /// <summary>
    /// Instantiated once per building tile id in LoadRoutine; the ModTileButton of each copy is
    /// kept in spawnedBuildingTiles.
    /// </summary>
    public GameObject prefabButtonTileID;
    [Header("UI Stuff")]
    public GameObject hintsObject;
    public Transform tileIDButtonParent;
    public TextMeshProUGUI btnRegenerateText;
    public GameObject popupObject;
    
    [Header("UI Group Settings")]
    public Button btnDeleteGroup;
    public GameObject buttonGroupPrefab;
    [Header("Generation Materials")]
    public Material baseWorldMaterial;
    public Material baseGrassMaterial;
    public Material baseColormapMaterial;
    
    [Header("UI Tile Settings")]
    public TMP_Dropdown extraFlagsDropdown;
    public TextMeshProUGUI extraFlagsText;
    public Toggle isDoorToggle;
    public TextMeshProUGUI txtGroundHeight;
    public TextMeshProUGUI txtCeilHeight;
    public TextMeshProUGUI txtWallInset;

    [Header("Custom Data")]
    public TMP_InputField customDataInput;
    public TextMeshProUGUI customDataObjectCurrent;
    public GameObject customDataPanel;
    public Transform presetLayoutGroup;
    public GameObject presetLayoutButtonPrefab;

    [Header("UI Room Settings")]
    public GameObject controlsRoom;
    public Button buttonCurrentMode;
    
    public TMP_Dropdown roomFlagsDropdown;
    public Slider slideProbability;
    public TextMeshProUGUI sliderProbabilityValue;
    public Toggle allowDuplicatesToggle;
    public TMP_Dropdown roomTypeDropdown;
    public TMP_Dropdown roomVariantDropdown;
    public TMP_Dropdown roomThemeDropdown;
    public TMP_Dropdown poiTextureOverrideDropdown;
    public GameObject tileSettingsPanel;
    public GameObject enemySettingsPanel;
    public GameObject pointerModel;
    public GameObject enemyButtonPrefab;
    public TextMeshProUGUI txtRoomInfos;

    
    [Header("Enemy Placing Helper")]
    public GameObject[] enemySpawnPositions;
    public Transform enemyPlacingHelperHierarchy;
    public Button enemyPlacingHelperToggleType;
    public int enemyPlacingHelperCurrentType;
    public TextMeshProUGUI txtEnemyDensity;

    [Header("Room Creator stuff")]
    public Camera camToRaycastFrom;
    /// <summary>
    /// Marks the tile under the last click; clones of it mark multi-selected tiles and are tracked
    /// in multiSelectSelectionCubes.
    /// </summary>
    public Transform selectionCube;
    public Transform subGroupCube;
    public GameObject blockedTileVis;
    public Light envLight;

    [Header("Subgroup Stuff")]
    public Button btnCreateSubgroupFromSelection;
    public TMP_Dropdown dropdownSubgroupMode;
    public GameObject overlayWhenPreviewModeActive;
    public GameObject overlayWhenSingleIndexEditActive;
    public GameObject buttonDeleteSubgroup;
    public GameObject overlaySubgroupPreferences;
    public Button btnSubgroupPreferences;
    public Button btnSubgroupPreferences_VisualIntensity;

    [Header("Tile Stuff")]
    public GameObject buttonSelectTileSetting;
    public Transform parentLayoutWallSettings;
    public Transform parentLayoutGroundSettings;
    public Transform parentLayoutCeilingSettings;
    public Transform parentLayoutDoorTypeSettings;
    public Transform parentLayoutCustomRuleSettings;
    
    public GameObject buttonBuildingBlockPrefab;
    public Toggle canSpawnSecretToggle;

    public GameObject noMeshfilterObj;
    public GameObject hierarchyEntry;
    public Transform hierarchyParent;
    
    [Header("Quick Player Help")] public GameObject hangingRing;
    /// <summary>
    /// While true, Update turns each TILE_PLACING left click into a hanging ring placed on the hit
    /// surface and skips normal tile selection entirely.
    /// </summary>
    public bool hangingRingHelperActive;
    /// <summary>
    /// 0 selects the base tiles; a value n greater than 0 selects _loadedRoomFile.groups[n - 1], so
    /// ids run one ahead of list indices.
    /// </summary>
    public int currentGroupId;
    /// <summary>
    /// SetSubgroupsEnabled stores the inverse of its argument here; creating a subgroup from the
    /// selection needs this to be true and sets it back to false.
    /// </summary>
    public bool preventSubgroupsFromSpawning;


    #endregion

    #region RUNTIME STUFF

    /// <summary>
    /// Regenerate passes this as the seed to SetupMap; RegenerateIncreaseHash and Ctrl+R increment
    /// it so another roll of the random content is spawned.
    /// </summary>
    [NonSerialized] [Header("Runtime Stuff")] public int randomSeedOffset = 1;
    public GameObject currentActiveCustomDataObject;
    public GameObject currentActiveEnemy;
    /// <summary>
    /// Filled by LoadRoutine; UpdateTileSettings colours a button green when the selected tile's
    /// possibleTiles contains that button's tileID.
    /// </summary>
    public List<ModTileButton> spawnedBuildingTiles;
    public List<GameObject> spawnedWorldTiles;
    /// <summary>
    /// Position of the chosen subgroup in the current group's subgroups list, or -1 when none is
    /// chosen.
    /// </summary>
    public int currentSubgroupId = -1;
    /// <summary>
    /// Position of the variant inside that subgroup's list that is being edited alone; -1 means no
    /// single-variant edit, and many checks here test &gt;= 0 to detect that mode.
    /// </summary>
    public int currentSubgroupIdIndex = -1;
    /// <summary>
    /// Last tile clicked without Ctrl; the first Ctrl+click adds this tile to the multi-selection
    /// as well, so the earlier plain click counts as the first pick.
    /// </summary>
    private Vector2Int _oldCurrentSelectedTile = new Vector2Int(int.MinValue, int.MinValue);

    /// <summary>
    /// Tiles edited together with currentSelectedTile; each tile setter writes the single tile
    /// first and then loops over this list, which may also contain the single tile itself.
    /// </summary>
    public List<RoomCreator.RoomFile.TileInRoom> multiSelectTileList = new List<RoomCreator.RoomFile.TileInRoom>();
    /// <summary>
    /// Marker cubes for the multi-selection; ClearTileSelection, SelectAreaFromSelectedTiles and
    /// the Ctrl+click handler add and destroy them alongside the tile list.
    /// </summary>
    public List<GameObject> multiSelectSelectionCubes = new List<GameObject>();
    /// <summary>
    /// Rebuilt from scratch by RefreshSubgroupHighlighters, one cube per tile returned by the
    /// generator's GetWorld.
    /// </summary>
    public List<ModdingSubgroupCube> subgroupHighlighters = new List<ModdingSubgroupCube>();

    [Header("Configuration")]
    public Dictionary<RoomCreator.RoomFile, List<Collider>> globalCollisionCheckDict =
        new Dictionary<RoomCreator.RoomFile, List<Collider>>();

    /// <summary>
    /// UpdateSeed sets it to a random int from int.MinValue up to but not including int.MaxValue.
    /// </summary>
    public int seed;
    public MD5 md5;
    /// <summary>
    /// Full path chosen in OpenFile; used as the default name in both save dialogs and replaced by
    /// an empty string when no file was opened.
    /// </summary>
    private string _openedFileName;
    private POIInterpreter _poiInterpreter;
    /// <summary>
    /// What ForceSpawnRoom returned for the last SetupMap; RefreshExtraObjectVisibility reads its
    /// rolledSubgroups to know which variant was rolled for each subgroup.
    /// </summary>
    private RoomCreator.RoomFile _currentGeneratedRoom;
    public RoomCreator.RoomFile.TileInRoom currentSelectedTile;
    /// <summary>
    /// The editable room model; SetupMap creates it through the generator's roomCreator when it is
    /// null, OpenFile replaces it, and SaveFile serializes it.
    /// </summary>
    public RoomCreator.RoomFile _loadedRoomFile;
    /// <summary>
    /// null stands for the None entry at index 0 of the POI dropdown.
    /// </summary>
    public POIInterpreter.POIDiskRepresentation currentSelectedPOI;
    public static ModdingHandlerRooms INSTANCE;

    /// <summary>
    /// Collected once in Awake; IsPointerOnUI is true when any of them has pointerEntered set, and
    /// that blocks tile clicks.
    /// </summary>
    private PointerStatusCheck[] _pointerStatusChecks;
    /// <summary>
    /// Its id is written into the room's theme field by SaveFile and DuplicateCurrentSelectedGroup.
    /// </summary>
    private WorldGenEntry _currentSelectedWorldGenEntry;

    #endregion


    public enum CURRENT_MODE
    {
        TILE_PLACING,
        EXTRA_OBJECTS,
        ENEMIES,
    }

    public enum CURRENT_SUBGROUP_MODE
    {
        EDIT_MODE,
        PREVIEW_MODE
    }

    #endregion

    /// <summary>
    /// Walks every MeshRenderer under g and replaces only shared materials that are the placeholder
    /// by reference; renderers with any other material keep it.
    /// </summary>
    public void ApplyMaterial(GameObject g, DUNGEON_FLOOR floor)
    {
        var renderers = g.GetComponentsInChildren<MeshRenderer>();

        foreach (var meshRenderer in renderers)
        {
            var mat = currentWorldGenerator.generationDetails.baseMaterial;

            if (meshRenderer.sharedMaterial == baseReplaceMat)
            {
                meshRenderer.sharedMaterial = mat;
            }
        }
    }

    public static bool IS_QUERTZ = true;

    /// <summary>
    /// Toggles between TILE_PLACING and EXTRA_OBJECTS; any mode other than TILE_PLACING switches
    /// back to TILE_PLACING.
    /// </summary>
    public void OnCurrentModePress()
    {
        SetCurrentModeTo(currentMode == CURRENT_MODE.TILE_PLACING ? CURRENT_MODE.EXTRA_OBJECTS : CURRENT_MODE.TILE_PLACING);
    }
    
    /// <summary>
    /// async void, so the call returns at the first await; in the EXTRA_OBJECTS branch the caller
    /// continues before UpdateHierarchy runs.
    /// </summary>
    private async void SetCurrentModeTo(CURRENT_MODE mode)
    {
        currentMode = mode;
            
        switch (mode)
        {
            case CURRENT_MODE.TILE_PLACING:
                enemySettingsPanel.SetActive(false);
                customDataPanel.SetActive(false);
                
                buttonCurrentMode.GetComponentInChildren<TextMeshProUGUI>().text = "Current Mode: Tile Placing";
                RTObjectSelection.Get.SetEnabled(false);
                extraObjectsCanvas.enabled = false;
                controlsRoom.gameObject.SetActive(true);
                hierarchyParent.gameObject.SetActive(false);
                break;
            case CURRENT_MODE.EXTRA_OBJECTS:
                buttonCurrentMode.GetComponentInChildren<TextMeshProUGUI>().text = "Current Mode: Extra Objects";
                RTObjectSelection.Get.SetEnabled(true);
                extraObjectsCanvas.enabled = true;
                controlsRoom.gameObject.SetActive(false);
                hierarchyParent.gameObject.SetActive(true);
                // Leaving tile placing drops every tile selection and hides the tile settings
                // panel through ClearTileSelection.
                ClearTileSelection();
                // The hierarchy list is rebuilt about 100 ms after the switch rather than within
                // this call.
                await Task.Delay(100);
                UpdateHierarchy();
                break;
        }
    }

    /// <summary>
    /// Resets single and multi selection: destroys the marker clones, nulls currentSelectedTile,
    /// hides the tile panel and moves the main cube to (10000, 10000, 10000). Code that later reads
    /// currentSelectedTile must expect null after this.
    /// </summary>
    public void ClearTileSelection()
    {
        multiSelectTileList.Clear();
        foreach (var selectionCube in multiSelectSelectionCubes)
        {
            Destroy(selectionCube);
        }
        multiSelectSelectionCubes.Clear();
        currentSelectedTile = null;
        tileSettingsPanel.gameObject.SetActive(false);
        selectionCube.position = Vector3.one * 10000;
    }

    /// <summary>
    /// Group 0 gives the base tile list; any other id indexes groups with the id exactly as passed.
    /// </summary>
    public List<RoomCreator.RoomFile.TileInRoom> GetTilesOfGroup(int groupId)
    {
        if (groupId == 0)
        {
            
            return _loadedRoomFile.baseTiles;
        }
        else
        {
            return _loadedRoomFile.groups[groupId].groupTiles;
        }
    }

    public static Vector2Int INIT_SIZE = new Vector2Int(1, 1);

    /// <summary>
    /// When true, Update skips its keyboard shortcuts (F, F1, U and R) but still processes mouse
    /// clicks and UI state.
    /// </summary>
    public static bool PREVENT_KEY_PRESSES = false;

    /// <summary>
    /// Also stores the id as rolledGroup on the room file, then drops the tile selection and
    /// rebuilds the hierarchy; it does not respawn the room.
    /// </summary>
    public void SetCurrentGroupID(int val)
    {
        currentGroupId = val;
        _loadedRoomFile.rolledGroup = val;
        ClearTileSelection();
        UpdateHierarchy();
    }

    /// <summary>
    /// Decides for each scene extra object whether it is shown and clickable by comparing its
    /// group, subgroup and variant ids with the current group and subgroup selection.
    /// </summary>
    public void RefreshExtraObjectVisibility()
    {
        var extraObjects = FindObjectsOfType<ExtraObject>();

        foreach (var extraObject in extraObjects)
        {
            var groupID = extraObject.extraObject.groupID;
            var subgroup = extraObject.extraObject.subgroupID;
            var subgroupIndex = extraObject.extraObject.subgroupIDIndex;

            
            //we are in base group
            if (groupID == 0)
            {
                // Base objects stay visible in every group but are clickable only while the base
                // group itself (id 0) is being edited.
                extraObject.SetActive(true);
                extraObject.SetClickable(currentGroupId == 0);
            }
            //we are in an actual group
            else if (groupID == currentGroupId)
            {
                //applies to whole group
                if (subgroup < 0)
                {
                    //in preview or edit mode
                    extraObject.SetActive(currentSubgroupIdIndex < 0);
                }
                else
                {
                    //single index edit mode
                    if (currentSubgroupIdIndex >= 0)
                    {
                        // Group-wide objects of the current group show only outside single-variant
                        // edit. In single-variant edit, an object shows only when both its
                        // subgroup and its variant index match the selection.
                        extraObject.SetActive(subgroupIndex == currentSubgroupIdIndex && subgroup == currentSubgroupId);
                    }
                    //full scale edit mode
                    else
                    {
                        // Full edit: the generated room's group is groups[groupID - 1], and an
                        // object shows, unclickable, only when its variant index equals the
                        // variant rolled for its subgroup. Example: rolledSubgroups[2] == 1 shows
                        // subgroup 2 variant 1 and hides variant 0; a subgroup with no rolled
                        // entry hides all its objects.
                        if (!_currentGeneratedRoom.groups[groupID - 1].rolledSubgroups.ContainsKey(subgroup))
                        {
                            extraObject.SetActive(false);
                        }
                        else if (_currentGeneratedRoom.groups[groupID - 1].rolledSubgroups[subgroup] == subgroupIndex)
                        {
                            extraObject.SetActive(true);
                            extraObject.SetClickable(false);
                        }
                        else
                        {
                            extraObject.SetActive(false);
                        }
                    }
                }
            }
            else
            {
                // Objects of any other group are hidden.
                extraObject.SetActive(false);
            }
        }
    }
    
    /// <summary>
    /// Writes the message into the popup's first TextMeshProUGUI, red when isError is set and white
    /// otherwise, and prints it to the log as well.
    /// </summary>
    public void ShowPopup(string message, bool isError = false)
    {
        print("Popup: " + message);
        popupObject.SetActive(true);
        var txt = popupObject.GetComponentInChildren<TextMeshProUGUI>();
        txt.text = message;
        
        txt.color = isError ? Color.red : Color.white;
        
    }

    /// <summary>
    /// Waits for the POI interpreter's disk read to complete before filling the dropdown, because
    /// RefreshPOIDropdown reads poisOnDisk.
    /// </summary>
    private IEnumerator ReadPOIsAndRefreshDropdownRoutine()
    {
        UnityEngine.Coroutine coroutine3 = StartCoroutine(_poiInterpreter.ReadPOISFromDisk());
        yield return coroutine3;
        RefreshPOIDropdown();
    }

    /// <summary>
    /// True when any pointer check reports the pointer inside its area; false when the array is
    /// empty.
    /// </summary>
    private bool IsPointerOnUI()
    {
        return _pointerStatusChecks.Any(pointerStatusCheck => pointerStatusCheck.pointerEntered);
    }

    /// <summary>
    /// LoadRoutine, started in Awake, has already run up to its first yield, so
    /// currentWorldGenerator is set here. Start wires the selection events, initializes the enemy
    /// registry that RefreshEnemyPanel reads later, fills the theme dropdown and starts the POI
    /// read.
    /// </summary>
    void Start()
    {
        Shader.DisableKeyword("ADVR_WORLD_FOG");
        DebugManager.instance.enableRuntimeUI = false;
        audioMixer.SetFloat("MasterVolume", -50f);
        RTObjectSelection.Get.SetEnabled(false);
        extraObjectsCanvas.enabled = false;
        // Selection changes, library spawns, duplications and deletions all feed back into the
        // ExtraObject data and the hierarchy list.
        RTObjectSelection.Get.Changed += Get_Changed;
        RTPrefabLibDb.Get.PrefabSpawned += Get_PrefabSpawned;
        RTObjectSelection.Get.Duplicated += Get_Duplicated;
        RTObjectSelection.Get.Deleted += Get_Deleted;
        
        
        gameHandlerPrefabCopy.GetComponent<EnemyRegistry>().InitializeRegistry();
        var wgList = new List<WorldGenEntry>();
        foreach (var gen in worldGeneratorList)
        {
            wgList.Add(gen);
        }
        roomThemeDropdown.ClearOptions();
        
        // Option texts equal the entry ids, and SwitchWorldGenerator maps a dropdown index back to
        // its entry through that text.
        roomThemeDropdown.AddOptions(wgList.Select(x=>x.id).ToList());
        worldGeneratorList = wgList.ToArray();
        _currentSelectedWorldGenEntry = worldGeneratorList[0];
        
        GenericRepresentation.RegisterUserData();

        _poiInterpreter = GetComponent<POIInterpreter>();
     
        StartCoroutine(ReadPOIsAndRefreshDropdownRoutine());
    }

    /// <summary>
    /// Rebuilds the POI options with None at index 0, followed by the ids of POIs whose floor
    /// equals the current generator's floor. If the selected POI is no longer listed it is reset to
    /// null; otherwise the dropdown is moved to it without raising its change event.
    /// </summary>
    private void RefreshPOIDropdown()
    {
        poiTextureOverrideDropdown.ClearOptions();
        poiTextureOverrideDropdown.AddOptions(new List<string>(){"None"});
        
        // Until the generator and the POI data are ready, only None is offered.
        if (currentWorldGenerator == null || _poiInterpreter == null || _poiInterpreter.poisOnDisk == null)
        {
            return;
        }
        
        var poisForThisFloor = _poiInterpreter.poisOnDisk.Where(x => x.correspondingFloor == currentWorldGenerator.worldGeneratorFloor).ToList();
        if (poisForThisFloor.Count > 0)
            poiTextureOverrideDropdown.AddOptions(poisForThisFloor.Select(x=>x.id).ToList());
      
        if (currentSelectedPOI != null)
        {
            var index = poiTextureOverrideDropdown.options.FindIndex(x=>x.text == currentSelectedPOI.id);
            if (index == -1)
            {
                currentSelectedPOI = null;
                return;
            }
            poiTextureOverrideDropdown.SetValueWithoutNotify(index);
        }
        
    }

    /// <summary>
    /// The hierarchy is rebuilt through UpdateHierarchyDelayed rather than immediately.
    /// </summary>
    private void Get_Deleted()
    {
        UpdateHierarchyDelayed();
    }

    /// <summary>
    /// async void: the caller continues at once, and the hierarchy is rebuilt roughly 100 ms later.
    /// </summary>
    private async void UpdateHierarchyDelayed()
    {
        await Task.Delay(100);
        UpdateHierarchy();
    }

    private void Get_Duplicated(ObjectSelectionDuplicationResult result)
    {
        UpdateHierarchy();
    }

    /// <summary>
    /// Turns a prefab spawned from the runtime library into a room extra object: clickable layer,
    /// current theme materials, and ExtraObject data tagged with the current group and, only in
    /// single-variant edit, the current subgroup and variant.
    /// </summary>
    private void Get_PrefabSpawned(RTPrefab prefab, GameObject spawnedObject)
    {
        spawnedObject.layer = LayerMask.NameToLayer("RoomModderClickable");
        currentWorldGenerator.UpdateMat(spawnedObject, (null, null), false);

        var eo = spawnedObject.AddComponent<ExtraObject>();
        // The identifier is the mapper key whose value is this prefab; First throws
        // InvalidOperationException when the prefab is not in the current generator's
        // stringToObjectDict. Outside single-variant edit both subgroup fields end up -1.
        eo.extraObject = new RoomCreator.RoomFile.ExtraObjectsInRoom()
        {
            identifier = currentWorldGenerator.stringToObjectMapper.stringToObjectDict.First(x=>x.Value == prefab.UnityPrefab).Key,
            groupID = this.currentGroupId,
            subgroupID = currentSubgroupIdIndex >= 0 ? this.currentSubgroupId : -1,
            subgroupIDIndex = this.currentSubgroupIdIndex,
        };
        // Mirrors the subgroup id, -1 outside single-variant edit; Co_LateRegenerate tints only
        // objects whose value is 0 or more.
        var modBelongsToSubgroup = spawnedObject.AddComponent<ModdingBelongsToSubgroup>();
        modBelongsToSubgroup.belongToSubgroup = currentSubgroupIdIndex >= 0 ? this.currentSubgroupId : -1;

        UpdateHierarchy();
    }


    /// <summary>
    /// Runs on every selection change. It first copies the current transform of deselected and
    /// selected objects into their ExtraObject data, so the data follows moves made with the gizmo,
    /// then opens the enemy or custom data panel for what was selected and rebuilds the hierarchy.
    /// </summary>
    void Get_Changed(ObjectSelectionChangedEventArgs args)
    {
        void TryUpdateExtraObject(List<GameObject> objects)
        {
            foreach (var o in objects)
            {
                var eo = o.GetComponent<ExtraObject>();
                if (eo == null)
                    continue;
                eo.extraObject.pos = o.transform.position;
                eo.extraObject.rot = o.transform.eulerAngles;
            }
        }
        TryUpdateExtraObject(args.ObjectsWhichWereDeselected);
        TryUpdateExtraObject(args.ObjectsWhichWereSelected);

        // The enemy panel is closed on every change and reopened for an EnemySpawnPosition; with
        // several selected, the last one wins and the panel moves to its screen position.
        currentActiveEnemy = null;
        enemySettingsPanel.SetActive(false);
        foreach (var objectSelected in args.ObjectsWhichWereSelected)
        {
            if (objectSelected.GetComponent<EnemySpawnPosition>())
            {
                currentActiveEnemy = objectSelected;
                enemySettingsPanel.SetActive(true);

                var screenPos = camToRaycastFrom.WorldToScreenPoint(objectSelected.transform.position);
                enemySettingsPanel.transform.position = screenPos;
                
                foreach (var b in enemySettingsPanel.GetComponentsInChildren<ButtonSetEnemy>())
                {
                    b.UpdateColor();
                }
            }
        }

        currentActiveCustomDataObject = null;
        customDataPanel.SetActive(false);
        // RTInput stays disabled only while the custom data panel is open; ApplyCustomData or the
        // next selection change turns it back on.
        RTInput.isEnabled = true;

        // Holding C while selecting opens the custom data editor loaded with the object's current
        // customData; with several ExtraObjects selected, the last one wins.
        if (Keyboard.current[Key.C].isPressed)
        {
            foreach (var objectSelected in args.ObjectsWhichWereSelected)
            {
                if (objectSelected.GetComponent<ExtraObject>() != null)
                {
                    RTInput.isEnabled = false;
                    customDataPanel.gameObject.SetActive(true);
                    currentActiveCustomDataObject = objectSelected;
                
                    customDataObjectCurrent.text = $"Setting custom data for: {currentActiveCustomDataObject.name}";
                    customDataInput.text = currentActiveCustomDataObject.GetComponent<ExtraObject>().extraObject.customData;
                }
            }
        }

        UpdateHierarchy();
    }

    /// <summary>
    /// Context menu entries: one only reports duplicate extra objects in all room files, the other
    /// also removes them and rewrites the files.
    /// </summary>
    [ContextMenu("Sanity Check Room Files")]
    private void SanityCheck()
    {
        CheckAndFixRoomFiles(false);
    }
    [ContextMenu("Sanity Check AND FIX Room Files")]
    private void SanityCheckAndFix()
    {
        CheckAndFixRoomFiles(true);
    }

    public void ToggleObject(GameObject g)
    {
        g.SetActive(!g.activeSelf);
    }
    /// <summary>
    /// Spawns the ring through the runtime spawn utility, moves it onto the raycast hit and gives
    /// it ExtraObject data tagged like a library spawn.
    /// </summary>
    public void HangingRingHelper_AddHangingRing(RaycastHit raycastHit)
    {
        var obj = ObjectSpawnUtil.SpawnInFrontOfCamera(hangingRing, RTFocusCamera.Get.TargetCamera,
            ObjectSpawnUtil.DefaultConfig);
        new PostObjectSpawnAction(new List<GameObject>() {obj}).Execute();

        obj.layer = LayerMask.NameToLayer("RoomModderClickable");
        obj.transform.position = raycastHit.point;
        // The ring's up axis points against the surface normal; example: a hit on a ceiling with
        // normal (0, -1, 0) gives up (0, 1, 0).
        obj.transform.up = -raycastHit.normal;

        currentWorldGenerator.UpdateMat(obj, (null, null), false);

        var eo = obj.AddComponent<ExtraObject>();
        eo.extraObject = new RoomCreator.RoomFile.ExtraObjectsInRoom()
        {
            identifier = currentWorldGenerator.stringToObjectMapper.stringToObjectDict.First(x=>x.Value == hangingRing).Key,
            groupID = this.currentGroupId,
            subgroupID = currentSubgroupIdIndex >= 0 ? this.currentSubgroupId : -1,
            subgroupIDIndex = this.currentSubgroupIdIndex,
        };
        var modBelongsToSubgroup = obj.AddComponent<ModdingBelongsToSubgroup>();
        modBelongsToSubgroup.belongToSubgroup = currentSubgroupIdIndex >= 0 ? this.currentSubgroupId : -1;


        UpdateHierarchy();
    }

    /// <summary>
    /// Adds one enemy spawn of the current helper type per selected tile, at the tile's world
    /// centre plus a random offset of up to one unit on x and z.
    /// </summary>
    public void EnemyPlaceHelper_AddRandomPos()
    {
        var tileList = multiSelectTileList.ToList();
        
        // currentSelectedTile may already be in the multi-selection; Distinct drops the second
        // copy.
        tileList.Add(currentSelectedTile);

        foreach (var tile in tileList.Distinct().ToList())
        {
            // Grid coordinates map to world by a factor of 4 on x and z, and y is the tile's
            // ground height. Example: tile (2, 3) centres at (8, ground, 12); Random.Range(-1, 1f)
            // uses the float overload, so the offset spans -1 to 1.
            var pos = new Vector3(tile.pos.x * 4, tile.GetGroundOffset(), tile.pos.y * 4);
            
            pos += new Vector3(
                Random.Range(-1,1f),
                0,
                Random.Range(-1f,1f)
            );


            var obj = ObjectSpawnUtil.SpawnInFrontOfCamera(enemySpawnPositions[enemyPlacingHelperCurrentType], RTFocusCamera.Get.TargetCamera,
                ObjectSpawnUtil.DefaultConfig);
            new PostObjectSpawnAction(new List<GameObject>() {obj}).Execute();

            obj.layer = LayerMask.NameToLayer("RoomModderClickable");
            obj.transform.position = pos;

            currentWorldGenerator.UpdateMat(obj, (null, null), false);

            var eo = obj.AddComponent<ExtraObject>();
            eo.extraObject = new RoomCreator.RoomFile.ExtraObjectsInRoom()
            {
                identifier = currentWorldGenerator.stringToObjectMapper.stringToObjectDict.First(x=>x.Value == enemySpawnPositions[enemyPlacingHelperCurrentType]).Key,
                groupID = this.currentGroupId,
                subgroupID = currentSubgroupIdIndex >= 0 ? this.currentSubgroupId : -1,
                subgroupIDIndex = this.currentSubgroupIdIndex,
            };
            var modBelongsToSubgroup = obj.AddComponent<ModdingBelongsToSubgroup>();
            modBelongsToSubgroup.belongToSubgroup = currentSubgroupIdIndex >= 0 ? this.currentSubgroupId : -1;
        }
        UpdateHierarchy();

    }

    /// <summary>
    /// Cycles 0, 1, 2 and back to 0; the label is one-based, so type index 2 reads "Type: 3".
    /// </summary>
    public void EnemyPlaceHelper_ToggleType()
    {
        enemyPlacingHelperCurrentType += 1;
        enemyPlacingHelperCurrentType %= 3;
        enemyPlacingHelperToggleType.GetComponentInChildren<TextMeshProUGUI>().text = "Type: " + (enemyPlacingHelperCurrentType+1);
    }

    /// <summary>
    /// Scans every .room file under the streaming assets folder, including subfolders, for extra
    /// objects in one list that share position and identifier. It logs each duplicate set and, with
    /// andFix, removes all but the first occurrence and rewrites the file.
    /// </summary>
    private void CheckAndFixRoomFiles(bool andFix = false)
    {
        // Process the list of files found in the directory.
        string[] fileEntries = Directory.GetFiles(Application.streamingAssetsPath, "*.room", SearchOption.AllDirectories);
        foreach (string fileName in fileEntries)
        {
            string contents = "";
            // Read the contents of the file into a stream
            try
            {
                using (StreamReader sr = new StreamReader(fileName))
                {
                    contents = sr.ReadToEnd();
                }
            }
            catch (IOException e)
            {
                Console.WriteLine("The file could not be read:");
                Console.WriteLine(e.Message);
                // break leaves the foreach, so a read failure ends the scan of the remaining files
                // as well.
                break;
            }

            // lRoom is edited in place by the check below, and this same object is what gets
            // written back.
            var lRoom = JsonUtility.FromJson(contents, typeof(RoomCreator.RoomFile)) as RoomCreator.RoomFile;

            void CheckExtraObjectsInRoom(ref List<RoomCreator.RoomFile.ExtraObjectsInRoom> lList, int group, int subgroup,
                int subgroupIndex)
            {
                // Keys are (position, identifier) tuples compared field by field with
                // Vector3.Equals, so positions must match exactly.
                Dictionary<(Vector3, string), List<RoomCreator.RoomFile.ExtraObjectsInRoom>> duplicates =
                    new Dictionary<(Vector3, string), List<RoomCreator.RoomFile.ExtraObjectsInRoom>>();

                foreach (var obj in lList)
                {
                    // The first occurrence only creates the key with an empty list and later
                    // matches are appended, so the count is the number of extra copies. Example:
                    // three objects at one spot log "[2 Dupes]", and fixing keeps one.
                    if (duplicates.ContainsKey((obj.pos, obj.identifier)))
                    {
                        duplicates[(obj.pos, obj.identifier)].Add(obj);
                    }
                    else
                    {
                        //Just add the key no value
                        duplicates.Add((obj.pos,obj.identifier), new List<RoomCreator.RoomFile.ExtraObjectsInRoom>());
                    }
                }

                foreach (var dupe in duplicates)
                {
                    if (dupe.Value.Count > 0)
                    {
                        print(
                            $"[{dupe.Value.Count} Dupes] Duplicate positions in {fileName.Split("gamedata")[1]}" +
                            $" group {group} subgroup {subgroup}, {subgroupIndex} for: {dupe.Key.Item2}");
                        if (andFix)
                        {
                            foreach (var tuple in dupe.Value)
                            {
                                lList.Remove(tuple);
                            }
                            //write out fixed stuff
                            using (var sr = new StreamWriter(fileName))
                            {
                                // The whole room is written again for each duplicate set that was
                                // fixed, each time including every removal made so far.
                                sr.Write(JsonUtility.ToJson(lRoom, true));
                                sr.Close();
                            }
                            
                        }
                    }
                }
            }

            // Walks the base list, each group's list and every subgroup variant's list, passing
            // the ids that appear in the log line.
            CheckExtraObjectsInRoom(ref lRoom.baseExtraObjects, 0, -1, -1);
            for (var i = 0; i < lRoom.groups.Count; i++)
            {
                CheckExtraObjectsInRoom(ref lRoom.groups[i].groupExtraObjects, i + 1, -1, -1);

                for (var j = 0; j < lRoom.groups[i].subgroups.Count; j++)
                {
                    for (var k = 0; k < lRoom.groups[i].subgroups[j].list.Count; k++)
                    {
                        CheckExtraObjectsInRoom(ref lRoom.groups[i].subgroups[j].list[k].subgroupExtraObjects, i, j, k);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Loads the first .png in the persistent data debug folder and gives the debug theme a copy of
    /// its base material with that texture as _BaseMap, point filtered. new Material(source) copies
    /// the material, so the original asset is left unchanged.
    /// </summary>
    private void LoadDebugTextureFromFile()
    {
        var p = Application.persistentDataPath + "/debug";
        if (!Directory.Exists(p))
        {
            Debug.LogError("Can't find debug folder!");
            return;
        }

        // With no .png in the folder, reading element [0] throws IndexOutOfRangeException.
        var filePath = Directory.GetFiles(Path.Combine(Application.persistentDataPath, "debug"), "*.png")[0];

        byte[] bytes = File.ReadAllBytes(filePath);

        // LoadImage resizes the 2x2 placeholder texture to the image's real size.
        Texture2D texture = new Texture2D(2, 2)
        {
            filterMode = FilterMode.Point
        };
        bool success = texture.LoadImage(bytes);

        if (success)
        {
            var mat = new Material(worldGeneratorList.First(x => x.id == "debug").worldGenerator.generationDetails.baseMaterial);
            mat.SetTexture("_BaseMap", texture);
            worldGeneratorList.First(x => x.id == "debug").worldGenerator.generationDetails.baseMaterial = mat;
        }
        else
        {
            Debug.LogError("Failed to load texture from bytes.");
        }
    }


    /// <summary>
    /// Matches the frame rate to the display, sets up the singleton, starts LoadRoutine, which runs
    /// synchronously up to its first yield, collects pointer checks and builds the custom data
    /// preset buttons.
    /// </summary>
    private void Awake()
    {
        //Set framerate to display framerate
        Application.targetFrameRate = Screen.currentResolution.refreshRate;
        
        if (INSTANCE == null)
        {
            INSTANCE = this;
        }
        else if (INSTANCE != this)
        {
            // Destroy is deferred to the end of the frame, so the rest of Awake still executes on
            // this duplicate.
            Destroy(gameObject);
        }

        
        
        StartCoroutine(LoadRoutine());
        _pointerStatusChecks = FindObjectsOfType<PointerStatusCheck>();
        
        // Each preset button writes JsonUtility.ToJson of a fresh default object into the custom
        // data input, showing that type's serialized fields with default values.
        CreateCustomDataPreset("none", null);
        CreateCustomDataPreset("portal", new Teleporter.TeleportInfos());
        CreateCustomDataPreset("beast spawn info", new BossBeastSpawnEnemy.BeastSpawnInformation());
        CreateCustomDataPreset("scale", new CustomDataScale());

        customDataPanel.gameObject.SetActive(false);
    }

    /// <summary>
    /// The click lambda captures o, so a button writes the JSON of the same instance on every
    /// press.
    /// </summary>
    private void CreateCustomDataPreset(string title, object o)
    {
        var g = Instantiate(presetLayoutButtonPrefab, presetLayoutGroup, true);
        g.GetComponentInChildren<TextMeshProUGUI>().text = title;
        g.GetComponentInChildren<Button>().onClick.AddListener(() =>
        {
            customDataInput.text = JsonUtility.ToJson(o, true);
        });
    }

    /// <summary>
    /// Rebuilds the wall, ground, ceiling, door and custom rule option buttons from the current
    /// generator's mappings merged with its base generator objects. When a room is loaded it also
    /// rebuilds the room type and variant dropdowns and the POI list. Ids present in both sources
    /// get one button.
    /// </summary>
    private void RefreshDropdowns()
    {
        // The while loop needs DestroyImmediate: Destroy would leave childCount unchanged until
        // the end of the frame and the loop would never end.
        while (parentLayoutWallSettings.childCount > 0)
            DestroyImmediate(parentLayoutWallSettings.GetChild(0).gameObject);
        
        List<string> wallIdentifiers = currentWorldGenerator.generationDetails.wallMappings.Select(x=>x.wallType).ToList();
        wallIdentifiers.AddRange(currentWorldGenerator.generationDetails.baseGeneratorObjects.wallMappings.Select(x=>x.wallType).ToList());
        
        foreach (var wallEntry in wallIdentifiers.ToList().Distinct())
        {
            var b = Instantiate(buttonSelectTileSetting, parentLayoutWallSettings)
                .GetComponent<ButtonSelectTileSetting>();
            b.InitButton(wallEntry, ButtonSelectTileSetting.SELECTION_TYPE.WALL);
        }
        
        while (parentLayoutGroundSettings.childCount > 0)
            DestroyImmediate(parentLayoutGroundSettings.GetChild(0).gameObject);
        
        List<string> groundIdentifiers = currentWorldGenerator.generationDetails.groundMappings.Select(x=>x.identifier).ToList();
        groundIdentifiers.AddRange(currentWorldGenerator.generationDetails.baseGeneratorObjects.groundMappings.Select(x=>x.identifier).ToList());
        
        foreach (var groundEntry in groundIdentifiers.ToList().Distinct())
        {
            var g = Instantiate(buttonSelectTileSetting, parentLayoutGroundSettings)
                .GetComponent<ButtonSelectTileSetting>();
            g.InitButton(groundEntry, ButtonSelectTileSetting.SELECTION_TYPE.GROUND);
        }
        
        while (parentLayoutCeilingSettings.childCount > 0)
            DestroyImmediate(parentLayoutCeilingSettings.GetChild(0).gameObject);
        
        List<string> ceilingIdentifiers = currentWorldGenerator.generationDetails.ceilingMappings.Select(x=>x.identifier).ToList();
        ceilingIdentifiers.AddRange(currentWorldGenerator.generationDetails.baseGeneratorObjects.ceilingMappings.Select(x=>x.identifier).ToList());
        
        foreach (var ceilEntry in ceilingIdentifiers.ToList().Distinct())
        {
            var b = Instantiate(buttonSelectTileSetting, parentLayoutCeilingSettings)
                .GetComponent<ButtonSelectTileSetting>();
            b.InitButton(ceilEntry, ButtonSelectTileSetting.SELECTION_TYPE.CEILING);
        }
        
        while (parentLayoutDoorTypeSettings.childCount > 0)
            DestroyImmediate(parentLayoutDoorTypeSettings.GetChild(0).gameObject);
        
        List<string> doorIdentifiers = currentWorldGenerator.generationDetails.doorMappings.Select(x=>x.doorType).ToList();
        doorIdentifiers.AddRange(currentWorldGenerator.generationDetails.baseGeneratorObjects.doorMappings.Select(x=>x.doorType).ToList());
        
        foreach (var doorEntry in doorIdentifiers.ToList().Distinct())
        {
            var d = Instantiate(buttonSelectTileSetting, parentLayoutDoorTypeSettings)
                .GetComponent<ButtonSelectTileSetting>();
            d.InitButton(doorEntry, ButtonSelectTileSetting.SELECTION_TYPE.DOOR);
        }
        
        while (parentLayoutCustomRuleSettings.childCount > 0)
            DestroyImmediate(parentLayoutCustomRuleSettings.GetChild(0).gameObject);

        // Custom rules are two fixed entries followed by check_door_0, check_door_1, and so on,
        // one per door tile of the current group in list order. Example: door tiles at list
        // positions 3 and 7 yield check_door_0 and check_door_1.
        var ccRules = new List<string>(){"none", "nextdungeon"};
        // index is captured by the Select lambda and incremented while AddRange enumerates, so
        // numbering restarts from 0 on every call.
        var index = 0;
        if (_loadedRoomFile != null)
        {
            if (currentGroupId == 0)
                ccRules.AddRange(_loadedRoomFile.baseTiles.Where(tileInRoom => tileInRoom.isDoor).Select(tileInRoom => "check_door_" + index++));
            else
                ccRules.AddRange(_loadedRoomFile.groups[currentGroupId-1].groupTiles.Where(tileInRoom => tileInRoom.isDoor).Select(tileInRoom => "check_door_" + index++));
        }
        
        foreach (var customRuleEntry in ccRules)
        {
            var d = Instantiate(buttonSelectTileSetting, parentLayoutCustomRuleSettings)
                .GetComponent<ButtonSelectTileSetting>();
            d.InitButton(customRuleEntry, ButtonSelectTileSetting.SELECTION_TYPE.CUSTOMRULE);
        }
        

        if (_loadedRoomFile != null)
        {
            // Room types combine roomMappings and wallspaceMappings; the loaded type is matched by
            // text, and FindIndex returns -1 when nothing matches.
            roomTypeDropdown.ClearOptions();
            var list = currentWorldGenerator.generationDetails.roomMappings.ToList();
            list.AddRange(currentWorldGenerator.generationDetails.wallspaceMappings.ToList());
            roomTypeDropdown.AddOptions(list.Select(x => x.identifier).ToList());
            
            var ind = roomTypeDropdown.options.FindIndex(x => x.text == _loadedRoomFile.type);
            roomTypeDropdown.SetValueWithoutNotify(ind);
            
            
            roomVariantDropdown.ClearOptions();
            var variations = currentWorldGenerator.generationDetails.roomMappings[0].variations;
            roomVariantDropdown.AddOptions(variations.Select(x => x.id).ToList());
            
            // DropdownRoomtypeChanged writes the matched type back into the file, using option 0
            // when there is no match, and refills the variants for it. DropdownRoomVariantChanged
            // then likewise writes the variant.
            DropdownRoomtypeChanged(ind, false);
            var variantIndex = roomVariantDropdown.options.FindIndex(x => x.text == _loadedRoomFile.variant);
            roomVariantDropdown.SetValueWithoutNotify(variantIndex);
            DropdownRoomVariantChanged(variantIndex);

            RefreshPOIDropdown();
        }
    }

    /// <summary>
    /// Initializes every generator, selects the first, clears and rebuilds the tile buttons, builds
    /// the enemy panel and spawns the room with SetupMap.
    /// </summary>
    IEnumerator LoadRoutine()
    {
        BetterStreamingAssets.Initialize();
        foreach (var entry in worldGeneratorList)
        {
            entry.worldGenerator.InitValues();
        }

        currentWorldGenerator = worldGeneratorList[0].worldGenerator;
        
        ADVRLogger.Log("Current WG: " + currentWorldGenerator);
        
        md5 = MD5.Create();
        spawnedBuildingTiles = new List<ModTileButton>();
        spawnedWorldTiles = new List<GameObject>();


        RenderSettings.fog = false;
        
        RefreshDropdowns();
        
        while (tileIDButtonParent.childCount > 0)
            DestroyImmediate(tileIDButtonParent.GetChild(0).gameObject);
        
        // Only clears the enemy panel's content; the enemy buttons are created later by
        // RefreshEnemyPanel.
        while (enemySettingsPanel.GetComponentInChildren<VerticalLayoutGroup>().transform.childCount > 0)
            DestroyImmediate(enemySettingsPanel.GetComponentInChildren<VerticalLayoutGroup>().transform.GetChild(0).gameObject);
        

        // Start runs before the routine resumes from this yield, so the registry and theme
        // dropdown are ready before RefreshEnemyPanel and SetupMap.
        yield return null;
        foreach (var tile in currentWorldGenerator.buildingTiles)
        {
            var obj = Instantiate(prefabButtonTileID, tileIDButtonParent, false);
            var btn = obj.GetComponent<ModTileButton>();
            btn.txtName.text = tile;

            btn.tileID = tile;

            spawnedBuildingTiles.Add(btn);
        }

     
        
        yield return null;
        RefreshEnemyPanel();
        SetupMap();
    }

    public void BackToStart()
    {
        SceneManager.LoadScene("ADModderStart");
    }

    /// <summary>
    /// Clears the enemy panel's layout group and creates one ButtonSetEnemy per enemy registry
    /// entry, leaving the panel hidden.
    /// </summary>
    public void RefreshEnemyPanel()
    {
        if (enemySettingsPanel != null)
        {
            var enemyPanelContentTransform = enemySettingsPanel.GetComponentInChildren<VerticalLayoutGroup>().transform;
            // The loop runs 100 times and removes the first child while any remain, so at most 100
            // children are removed per call.
            for (int i = 0; i < 100; i++)
            {
                if (enemyPanelContentTransform.childCount > 0)
                    DestroyImmediate(enemyPanelContentTransform.GetChild(0).gameObject);
            }

            enemySettingsPanel.SetActive(false);
        
            foreach (var enemyEntry in gameHandlerPrefabCopy.GetComponent<EnemyRegistry>().enemyRegistryEntries)
            {
                var btn = Instantiate(enemyButtonPrefab, enemyPanelContentTransform, false);
                var btnEnemy = btn.GetComponent<ButtonSetEnemy>();
                btnEnemy.SetupButton(enemyEntry);
            }
        }
    }

   

    /// <summary>
    /// Copies each edit straight into the open object's customData; it requires
    /// currentActiveCustomDataObject to be set.
    /// </summary>
    public void OnCustomDataValueChanged(string s)
    {
        currentActiveCustomDataObject.GetComponent<ExtraObject>().extraObject.customData = s;
    }

    public void ApplyCustomData()
    {
        currentActiveCustomDataObject.GetComponent<ExtraObject>().extraObject.customData = customDataInput.text;
        customDataPanel.gameObject.SetActive(false);
        RTInput.isEnabled = true;
    }

    

    /// <summary>
    /// Writes the flag to the selected tile and then to each multi-selected tile; it requires a
    /// selected tile and, unlike the offset setters, does not regenerate.
    /// </summary>
    public void CanSpawnSecretToggled(bool b)
    {
        currentSelectedTile.canSpawnSecret = b;

        foreach (RoomCreator.RoomFile.TileInRoom tile in multiSelectTileList)
        {
            tile.canSpawnSecret = b;
        }
    }
    
    /// <summary>
    /// Copies the active spawn's enemy entries to every other EnemySpawnPosition in the scene and
    /// refreshes their modder info.
    /// </summary>
    public void ApplyEnemySettingsToAll()
    {
        var lAllEnemySpawns = FindObjectsOfType<EnemySpawnPosition>();
        var activeEnemy = currentActiveEnemy.GetComponent<EnemySpawnPosition>();
        foreach (var enemySpawnPosition in lAllEnemySpawns)
        {
            if (enemySpawnPosition == activeEnemy)
                continue;
            // Select(x => x).ToList() builds a new list for each spawn, so changing one spawn's
            // list later leaves the others alone.
            enemySpawnPosition.enemyEntries = activeEnemy.enemyEntries.Select(x => x).ToList();
            enemySpawnPosition.UpdateModderInfos(enemySpawnPosition.enemyEntries.ToArray());
        }
    }


    public void RegenerateIncreaseHash()
    {
        randomSeedOffset++;
        Regenerate();
    }

    /// <summary>
    /// Removes tiles with no possible tiles, or only "empty", from the base list, every group and
    /// every subgroup variant. The selected tile is exempt, so a tile being edited survives
    /// regeneration.
    /// </summary>
    public void ClearEmptyTilesFromFile()
    {
        bool IsTileEmpty(RoomCreator.RoomFile.TileInRoom pTile)
        {
            if (pTile == currentSelectedTile)
                return false;

            return pTile.possibleTiles.Count == 0 || (pTile.possibleTiles.Count == 1 && pTile.possibleTiles[0] == "empty");
        }

        // ToList snapshots each list so Remove can run while it is being looped over.
        foreach(var baseTile in _loadedRoomFile.baseTiles.ToList())
        {
            if (IsTileEmpty(baseTile))
                _loadedRoomFile.baseTiles.Remove(baseTile);
        }

        for (var i = 0; i < _loadedRoomFile.groups.Count; i++)
        {
            foreach (var groupTile in _loadedRoomFile.groups[i].groupTiles.ToList())
            {
                if (IsTileEmpty(groupTile))
                    _loadedRoomFile.groups[i].groupTiles.Remove(groupTile);
            }

            for (int j = 0; j < _loadedRoomFile.groups[i].subgroups.Count; j++)
            {
                for (int k = 0; k < _loadedRoomFile.groups[i].subgroups[j].list.Count; k++)
                {
                    foreach (var subgroupTile in _loadedRoomFile.groups[i].subgroups[j].list[k].subgroupTiles.ToList())
                    {
                        if (IsTileEmpty(subgroupTile))
                            _loadedRoomFile.groups[i].subgroups[j].list[k].subgroupTiles.Remove(subgroupTile);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The order matters: empty tiles are removed first so SetupMap spawns from the cleaned file,
    /// and the UI is rebuilt from the new state. The coroutine then finishes the steps that need
    /// the generator's flag to be set.
    /// </summary>
    public void Regenerate()
    {
        ClearEmptyTilesFromFile();
        
        SetupMap(randomSeedOffset);

        RefreshDropdowns();
        RefreshSubgroupHighlighters();
        RefreshExtraObjectVisibility();
        StartCoroutine(Co_LateRegenerate());
    }

    /// <summary>
    /// Density per enemy type is the number of that spawn identifier in the current group divided
    /// by the group's ground-capable tiles. Example: 6 enemy_spawn objects over 20 ground tiles
    /// show G1 0.30. Every scene object with the group id counts, whatever its subgroup.
    /// </summary>
    private void CalculateEnemyDifficulty()
    {
        if (_loadedRoomFile.groups.Count == 0 || currentGroupId == 0)
        {
            txtEnemyDensity.text = "density calculation only in groups";
            return;
        }
        float totalTilesCurrentGroup = _loadedRoomFile.groups[currentGroupId - 1].groupTiles.Count(x => x.possibleTiles.Contains("ground"));

        var allEnemyObjs = FindObjectsOfType<ExtraObject>();
        float enemyCountO1 = allEnemyObjs.Count(x=>x.extraObject.identifier == "enemy_spawn" && x.extraObject.groupID == currentGroupId);
        float enemyCountO2 = allEnemyObjs.Count(x=>x.extraObject.identifier == "enemy_spawn_o2" && x.extraObject.groupID == currentGroupId);
        float enemyCountO3 = allEnemyObjs.Count(x=>x.extraObject.identifier == "enemy_spawn_o3" && x.extraObject.groupID == currentGroupId);
        
        // Float division: a group with no ground tiles gives NaN for a zero count and infinity
        // otherwise.
        float enemyDensityO1 = enemyCountO1 / totalTilesCurrentGroup;
        float enemyDensityO2 = enemyCountO2 / totalTilesCurrentGroup;
        float enemyDensityO3 = enemyCountO3 / totalTilesCurrentGroup;

        txtEnemyDensity.text = $"Enemy Density (goal ~0.3)\n" +
                               $"G1: {enemyDensityO1:F2}\t" +
                               $"G2: {enemyDensityO2:F2}\t" +
                               $"G3: {enemyDensityO3:F2}";

        
    }

    /// <summary>
    /// Waits until the generator sets its flag, then updates the density text and gives every
    /// object with belongToSubgroup &gt;= 0 an emission tint of its subgroup's highlight colour
    /// scaled by the intensity setting.
    /// </summary>
    private IEnumerator Co_LateRegenerate()
    {
        yield return new WaitUntil(() => currentWorldGenerator._canGenerateWorldObjects);
        
        CalculateEnemyDifficulty();
        
        var allModdingSubgroupSettings = FindObjectsOfType<ModdingSubgroupSettings>();
        
        FindObjectsOfType<ModdingBelongsToSubgroup>().ToList().ForEach(lBelongs =>
        {
            if (lBelongs.belongToSubgroup >= 0)
            {
                var meshRenderers = lBelongs.GetComponentsInChildren<MeshRenderer>();
                foreach (var meshRenderer in meshRenderers)
                {
                    // Accessing .material creates a per-renderer instance, so the tint does not
                    // change shared materials.
                    meshRenderer.material.EnableKeyword("_EMISSION");
                    // The enum value acts as a percentage: LOW 1 gives 0.01, MEDIUM 6 gives 0.06,
                    // HIGH 40 gives 0.4, and OFF gives black emission.
                    var multiplyFactor = (int) visualSubgroupColorIntensity / 100f;
                    // First throws when no ModdingSubgroupSettings has a matching subgroupId.
                    meshRenderer.material.SetColor("_EmissionColor",  allModdingSubgroupSettings.First(
                            lSetting => {
                        return lBelongs.belongToSubgroup == lSetting.subgroupId;
                    }).colorToHighlightGroup * multiplyFactor);
                }
            }
        });
    }
    
    /// <summary>
    /// The values are percentages of the highlight colour used as emission;
    /// ToggleVisualSubgroupColorIntensity cycles through them in declaration order.
    /// </summary>
    public enum VISUAL_SUBGROUP_COLOR_INTENSITY
    {
        OFF = 0,
        LOW = 1,
        MEDIUM = 6,
        HIGH = 40
    }
    [NonSerialized]
    public VISUAL_SUBGROUP_COLOR_INTENSITY visualSubgroupColorIntensity = VISUAL_SUBGROUP_COLOR_INTENSITY.LOW;
    
    
    
    /// <summary>
    /// Destroys every entry tracked in the static list and adds one entry per extra object visible
    /// under the current selection, sorted by identifier. Enemy spawns also get an entry in the
    /// enemy helper list while that panel is active. Ends by recomputing density.
    /// </summary>
    public void UpdateHierarchy()
    {
        foreach (var entry in ModHierarchyEntry.MOD_HIERARCHY_ENTRIES)
        {
            // Unity's overloaded bool check skips entries whose objects were already destroyed.
            if(entry)
                DestroyImmediate(entry.gameObject);
        }
        ModHierarchyEntry.MOD_HIERARCHY_ENTRIES.Clear();
        
        foreach (var extraObject in GetAllActiveExtraObjects().OrderBy(x=>x.extraObject.identifier))
        {
            var entry = Instantiate(hierarchyEntry, hierarchyParent, false).GetComponent<ModHierarchyEntry>();
            entry.objectToWatch = extraObject.gameObject;
            //We have an enemy spawn and want to set it up for the helper
            if (extraObject.extraObject.identifier.Contains("enemy_spawn") && enemyPlacingHelperHierarchy.gameObject.activeInHierarchy)
            {
                var entry2 = Instantiate(hierarchyEntry, enemyPlacingHelperHierarchy, false).GetComponent<ModHierarchyEntry>();
                entry2.objectToWatch = extraObject.gameObject;
                entry2.extraObject = extraObject;
            }
        }

        CalculateEnemyDifficulty();
    }

    /// <summary>
    /// In single-variant edit, returns objects of that subgroup and variant whatever their group
    /// id; otherwise returns objects of the current group with a variant index below 0.
    /// </summary>
    public List<ExtraObject> GetAllActiveExtraObjects()
    {
        var allObjects = FindObjectsOfType<ExtraObject>();
        var currentList = new List<ExtraObject>();
        foreach (var extraObject in allObjects)
        {
            if (currentSubgroupIdIndex >= 0)
            {
                if (extraObject.extraObject.subgroupIDIndex == currentSubgroupIdIndex && extraObject.extraObject.subgroupID == currentSubgroupId)
                    currentList.Add(extraObject);
            }
            else if (extraObject.extraObject.groupID == currentGroupId && extraObject.extraObject.subgroupIDIndex < 0)
            {
                currentList.Add(extraObject);
            }
        }

        return currentList;
    }
    
    
    /// <summary>
    /// The None option clears the POI; any other option is looked up by id among all POIs on disk,
    /// and First throws if that id is missing.
    /// </summary>
    public void SwitchPOITexOverride(int i)
    {
        var id = poiTextureOverrideDropdown.options[i].text;
        if (id == "None")
        {
            currentSelectedPOI = null;
            return;
        }
            
        var poi = _poiInterpreter.poisOnDisk.First(x=>x.id == id);
        currentSelectedPOI = poi;
    }

    /// <summary>
    /// Changes theme: finds the entry by option text, reloads the debug texture for the debug theme
    /// and re-materials every scene extra object. It then rebuilds dropdowns, reinitializes all
    /// generators, rebuilds the enemy panel and respawns the room.
    /// </summary>
    public void SwitchWorldGenerator(int i)
    {
        var gen = worldGeneratorList.First(x => x.id == roomThemeDropdown.options[i].text);
        currentWorldGenerator = gen.worldGenerator;


        if (gen.id == "debug")
        {
            LoadDebugTextureFromFile();
        }

        foreach (var comp in FindObjectsOfType<ExtraObject>())
        {
            // The mapper key is the object's name without "(Clone)" and cut before the first
            // "type". Example: "crate(Clone)" gives "crate" and "walltype2" gives "wall".
            var matchingName = comp.gameObject.name.Replace("(Clone)", string.Empty).Split("type")[0];
            var obj = currentWorldGenerator.stringToObjectMapper.GetObject(matchingName);
            if (obj != null)
            {
                // When the new theme maps that key to an object, the first renderer takes that
                // object's shared material.
                var mr = comp.gameObject.GetComponentInChildren<MeshRenderer>();
                if (mr != null)
                {
                    var mr2 = obj.GetComponentInChildren<MeshRenderer>();
                    if (mr2 != null)
                    {
                        mr.sharedMaterial = mr2.sharedMaterial;
                    }
                }
            }

            // UpdateMat then runs with the tile information found at the object's world position.
            currentWorldGenerator.UpdateMat(comp.gameObject, currentWorldGenerator.GetTGAtRealPos(comp.gameObject.transform.position), false);
        }

        _currentSelectedWorldGenEntry = gen;
        

        RefreshDropdowns();

        // InitValues runs on every generator after the dropdowns were rebuilt for the new one.
        foreach (var entry in worldGeneratorList)
        {
            entry.worldGenerator.InitValues();
        }
        RefreshEnemyPanel();
        SetupMap();
    }

    /// <summary>
    /// Sets the height on the selected tile and on every multi-selected tile, refreshes the panel
    /// text, and regenerates so the spawned room matches.
    /// </summary>
    public void UpdateGroundOffset(float v)
    {
        currentSelectedTile.groundOffset = v;

        foreach (RoomCreator.RoomFile.TileInRoom tile in multiSelectTileList)
        {
            tile.groundOffset = v;
        }

        //Update all
        UpdateTileSettings();
        Regenerate();
    }

    /// <summary>
    /// Same pattern as UpdateGroundOffset for the ceiling offset.
    /// </summary>
    public void UpdateCeilingOffset(float v)
    {
        currentSelectedTile.ceilOffset = v;
        foreach (RoomCreator.RoomFile.TileInRoom tile in multiSelectTileList)
        {
            tile.ceilOffset = v;
        }
        //Update all
        UpdateTileSettings();
        Regenerate();
    }

    /// <summary>
    /// Same pattern as UpdateGroundOffset for the wall inset.
    /// </summary>
    public void UpdateWallInset(float v)
    {
        currentSelectedTile.wallInset = v;
        foreach (RoomCreator.RoomFile.TileInRoom tile in multiSelectTileList)
        {
            tile.wallInset = v;
        }
        
        //Update all
        UpdateTileSettings();
        Regenerate();
    }

    /// <summary>
    /// Spawns the current group's view of the room with the given seed, creating a new room file
    /// when none is loaded. It disables the ground clicker until the generator is ready, replaces
    /// placeholder materials, rebuilds the hierarchy, runs the flag setup if one exists and updates
    /// the info text.
    /// </summary>
    public void SetupMap(int forceSeed = 1)
    {
        groundClicker.SetActive(false);
        if (_loadedRoomFile == null)
        {
            _loadedRoomFile = currentWorldGenerator.roomCreator.SetupRoomFile();
        }

        // The returned room records which subgroup variants were rolled;
        // RefreshExtraObjectVisibility reads it later.
        var result = currentWorldGenerator.ForceSpawnRoom(_loadedRoomFile, forceSeed, currentGroupId);
        _currentGeneratedRoom = result;
        
        // GetComponentsInChildren includes the generator's own transform, and ApplyMaterial
        // searches children itself, so nested renderers are visited several times; each visit only
        // replaces the placeholder.
        foreach (var t in currentWorldGenerator.GetComponentsInChildren<Transform>())
        {
            ApplyMaterial(t.gameObject, currentWorldGenerator.worldGeneratorFloor);
        }

        
        StartCoroutine(EnableGroundClicker());

        UpdateHierarchy();


        var setup = FindAnyObjectByType<ModdingHandlerRoomsFlagSetup>();
        if (setup)
        {
            setup.Setup();
        }

        
        //Calc dims
        Vector2 minPos = new Vector2(), maxPos = new Vector2();

        // Bounds of the non-empty base tiles start at (0, 0), so the origin always lies within
        // them.
        foreach (var tile in _loadedRoomFile.baseTiles)
        {
            if (tile.tileId == "empty")
                continue;
            
            minPos.x = Mathf.Min(tile.pos.x, minPos.x);
            maxPos.x = Mathf.Max(tile.pos.x, maxPos.x);
            
            minPos.y = Mathf.Min(tile.pos.y, minPos.y);
            maxPos.y = Mathf.Max(tile.pos.y, maxPos.y);
        }

        var dims = maxPos - minPos;

        txtRoomInfos.text = "[Room Info] Dims: " + _loadedRoomFile.GetRoomDims();
    }

    
    /// <summary>
    /// Normalizes the file's origin and rotation, then regenerates from the changed file.
    /// </summary>
    public void FixPositions()
    {
        _loadedRoomFile.FixOriginAndRotation();
        Regenerate();
    }

    /// <summary>
    /// Waits at least one frame and then until the generator's flag is true, so clicks only
    /// register once the new spawn allows world objects.
    /// </summary>
    private IEnumerator EnableGroundClicker()
    {
        yield return null;

        while (!currentWorldGenerator._canGenerateWorldObjects)
        {
            yield return null;
        }
        groundClicker.SetActive(true);
    }

    public void ToggleEnvironmentLight(bool v)
    {
        envLight.gameObject.SetActive(v);
    }

    /// <summary>
    /// FixPositions already regenerates once, then the file is rotated and respawned again.
    /// </summary>
    public void ButtonRotate90()
    {
        FixPositions();
        _loadedRoomFile.RotateRoom();
        SetupMap();
    }


    /// <summary>
    /// Resets to tile placing and the base group, asks for a .room file, deletes every scene extra
    /// object, and parses the JSON. It drops extra objects with broken positions, selects the
    /// file's theme, respawns through SwitchWorldGenerator and syncs the UI.
    /// </summary>
    public void OpenFile()
    {
        //reset to base on open
        SetCurrentModeTo(CURRENT_MODE.TILE_PLACING);
        currentGroupId = 0;
        
        var extensions = new[] {
            new ExtensionFilter("Room Files", "room"),
        };
        var path = StandaloneFileBrowser.OpenFilePanel("Open Room File", "", extensions, false);
        // An empty result means the dialog was cancelled; nothing has been deleted at that point.
        if (path.Length == 0)
        {
            return;
        }
        string contents = "";
        // Read the contents of the file into a stream
        try
        {
            using (StreamReader sr = new StreamReader(path[0]))
            {
                contents = sr.ReadToEnd();
                // Only the first selected path is read.
                _openedFileName = path[0];
            }
        }
        catch (IOException e)
        {
            Console.WriteLine("The file could not be read:");
            Console.WriteLine(e.Message);
            // On a read error the scene's extra objects stay in place.
            return;
        }

        //Delete all extra objects
        foreach (var extraObject in FindObjectsOfType<ExtraObject>())
        {
            DestroyImmediate(extraObject.gameObject);
        }
        
        var fromJson = JsonUtility.FromJson(contents, typeof(RoomCreator.RoomFile)) as RoomCreator.RoomFile;

        //Remove broken pos
        fromJson.baseExtraObjects = fromJson.baseExtraObjects.Where(x => !IsBrokenPos(x.pos)).ToList();

        foreach (var group in fromJson.groups)
        {
            group.groupExtraObjects =
                group.groupExtraObjects.Where(extraObject => !IsBrokenPos(extraObject.pos)).ToList();
            foreach (var subgroup in group.subgroups)
            {
                foreach (var subgroupInfo in subgroup.list)
                {
                    subgroupInfo.subgroupExtraObjects =
                        subgroupInfo.subgroupExtraObjects.Where(extragroup => !IsBrokenPos(extragroup.pos)).ToList();
                }
            }
        }
        
        // First throws when the file's theme matches no generator entry.
        _currentSelectedWorldGenEntry = worldGeneratorList.First(x => x.id == fromJson.theme);
        currentWorldGenerator = _currentSelectedWorldGenEntry.worldGenerator;
        _loadedRoomFile = fromJson;
        // _loadedRoomFile is already set, so the respawn inside SwitchWorldGenerator uses the
        // opened file.
        SwitchWorldGenerator(roomThemeDropdown.options.FindIndex(x=>x.text == fromJson.theme));
        slideProbability.SetValueWithoutNotify(fromJson.probability);

        sliderProbabilityValue.SetText((Mathf.RoundToInt(fromJson.probability * 100)).ToString() + "%");
        allowDuplicatesToggle.SetIsOnWithoutNotify(fromJson.allowDuplicates);

        roomThemeDropdown.SetValueWithoutNotify(roomThemeDropdown.options.FindIndex(x=>x.text == fromJson.theme));
        RefreshSubgroupHighlighters();
        FindObjectsOfType<ModdingSubgroupSettings>().ToList().ForEach(x=>x.RefreshSubgroupButtons());

        // One frame later the file's extra object lists are emptied; from then on the scene
        // objects are the working copy, and SyncExtraObjects rebuilds the lists from them on save.
        IEnumerator showTilesRoutine()
        {
            yield return null;
            foreach (var grp in _loadedRoomFile.groups)
            {
                grp.groupExtraObjects.Clear();
                foreach (var subgroup in grp.subgroups)
                {
                    foreach (var subgroupInfo in subgroup.list)
                    {
                        subgroupInfo.subgroupExtraObjects.Clear();
                    }
                }
            }
            _loadedRoomFile.baseExtraObjects.Clear();
        }
        
        StartCoroutine(showTilesRoutine());

        RefreshDropdowns();
        moddingHandlerRoomsAndCustomWallDeco.RefreshUI();
    }

    /// <summary>
    /// Sets the door flag on the selected and multi-selected tiles and respawns, since door tiles
    /// feed the custom rule list and the save checks.
    /// </summary>
    public void ToggleIsDoorChanged(bool s)
    {
        currentSelectedTile.isDoor = s;
        
        foreach (var tile in multiSelectTileList)
        {
            tile.isDoor = s;
        }

        SetupMap();
    }
    /// <summary>
    /// A position counts as broken when any component is NaN or beyond ±9999. Example: (0, 5,
    /// 12000) is broken, (0, 5, 9999) is not, and infinities are caught by the range test.
    /// </summary>
    private bool IsBrokenPos(Vector3 pos)
    {
        var isBroken = pos.x > 9999 || pos.y > 9999 || pos.z > 9999 ||
                       pos.x < -9999 || pos.y < -9999 || pos.z < -9999 ||
                       float.IsNaN(pos.x) || float.IsNaN(pos.y) || float.IsNaN(pos.z);
        if (isBroken)
        {
            ADVRLogger.LogError("Broken pos: " + pos);
        }
        return isBroken;
    }

    
    /// <summary>
    /// Rebuilds every extra object list of the file from the scene. Group 0 objects go to the base
    /// list, group objects with subgroupID &lt; 0 go to the group list, and others go to the
    /// matching subgroup variant. Then each enemy spawn's enemy ids and spawn option are stored as
    /// JSON in its customData.
    /// </summary>
    private void SyncExtraObjects()
    {
        var objects = FindObjectsOfType<ExtraObject>();
        
        _loadedRoomFile.baseExtraObjects = new List<RoomCreator.RoomFile.ExtraObjectsInRoom>();
        foreach (var grp in _loadedRoomFile.groups)
        {
            grp.groupExtraObjects = new List<RoomCreator.RoomFile.ExtraObjectsInRoom>();
            foreach (var subgroup in grp.subgroups)
            {
                foreach (var subgroupInfo in subgroup.list)
                {
                    subgroupInfo.subgroupExtraObjects = new List<RoomCreator.RoomFile.ExtraObjectsInRoom>();
                }
            }
        }

        foreach (var extraObject in objects)
        {
            extraObject.Refresh();
            var eoExtra = extraObject.extraObject;
            if (eoExtra.groupID == 0)
            {
                _loadedRoomFile.baseExtraObjects.Add(extraObject.extraObject);
                continue;
            }

            // Objects whose group id is past the last group are not filed.
            if (eoExtra.groupID > _loadedRoomFile.groups.Count)
                continue;

            var groupIndex = eoExtra.groupID - 1;
            if (extraObject.extraObject.subgroupID < 0)
            {
                _loadedRoomFile.groups[groupIndex].groupExtraObjects.Add(extraObject.extraObject);
            }
            else
            {
                // Subgroup objects are filed by subgroupID and then subgroupIDIndex; both must be
                // valid indices, or this line throws.
                _loadedRoomFile.groups[groupIndex].subgroups[eoExtra.subgroupID].list[eoExtra.subgroupIDIndex].subgroupExtraObjects.Add(extraObject.extraObject);
            }
        }
        
        
        
        //Enemy spawns
        _loadedRoomFile.enemiesToSpawn = new List<(RoomCreator.RoomFile.EnemiesInRoom, RoomCreator.RoomFile.ExtraObjectsInRoom)>();

        // enemiesToSpawn is reset to an empty list, and each spawn's enemy choice is carried in
        // its ExtraObject customData instead.
        var allEnemySpawnPositions = FindObjectsOfType<EnemySpawnPosition>();
        foreach (var enemySpawnPosition in allEnemySpawnPositions)
        {
            var entry = new RoomCreator.RoomFile.EnemiesInRoom()
            {
                possibleEnemies = enemySpawnPosition.enemyEntries.Select(x=>x.registryId).ToList(),
                spawnOption = enemySpawnPosition.spawnOption,
            };

            enemySpawnPosition.GetComponent<ExtraObject>().extraObject.customData = JsonUtility.ToJson(entry, true);
        }
    }

    /// <summary>
    /// Saving is refused unless north doors exist: in the base tiles when the room has no groups
    /// and the floor is not ARENA, and in every group. It then asks for a path, sets the theme,
    /// strips empty tiles, normalizes origin and rotation, syncs scene objects, writes indented
    /// JSON and respawns.
    /// </summary>
    public void SaveFile()
    {
        // Item1 of GetDoorDirections is the north flag, meaning a door on the lowest y row of the
        // ground bounds.
        if (_loadedRoomFile.groups.Count == 0 && currentWorldGenerator.worldGeneratorFloor != DUNGEON_FLOOR.ARENA &&
            !GetDoorDirections(_loadedRoomFile.baseTiles).Item1)
        {
            ShowPopup("No north door set in base tiles! Please fix before saving!");
            ADVRLogger.LogError("No north door in base tiles! Please fix before saving!");
            return;
        }
        
        for (var index = 0; index < _loadedRoomFile.groups.Count; index++)
        {
            RoomCreator.RoomFile.Group group = _loadedRoomFile.groups[index];
            if (!GetDoorDirections(group.groupTiles).Item1)
            {
                ShowPopup($"No north door set in group {index + 1}! Please fix before saving!");
                ADVRLogger.LogError($"No north door in group {index + 1}! Please fix before saving!");
                return;
            }
        }

        if (_openedFileName == null)
            _openedFileName = "";
        
        var path = StandaloneFileBrowser.SaveFilePanel("Save Room File", "", _openedFileName, "room");
        if (string.IsNullOrEmpty(path))
            return;
        _loadedRoomFile.theme = _currentSelectedWorldGenEntry.id;
        _loadedRoomFile.ClearEmptyTiles();
        
        _loadedRoomFile.FixOriginAndRotation();
        
        SyncExtraObjects();

        using (var sr = new StreamWriter(path))
        {
            sr.Write(JsonUtility.ToJson(_loadedRoomFile, true));
            sr.Close();
        }

        // After writing, the file's extra object lists are emptied again, as after OpenFile, and
        // the scene objects remain the working copy.
        VoidExtraObjects();
        SetupMap();
    }

    private void VoidExtraObjects()
    {
        _loadedRoomFile.baseExtraObjects.Clear();
        foreach (var grp in _loadedRoomFile.groups)
        {
            grp.groupExtraObjects.Clear();
            foreach (var subgroup in grp.subgroups)
            {
                foreach (var subgroupInfo in subgroup.list)
                {
                    subgroupInfo.subgroupExtraObjects.Clear();
                }
            }
        }    
    }

    /// <summary>
    /// Takes the bounding box of ground-capable tiles and flags a side when a door tile lies on
    /// that edge: Item1 north at min y, Item2 south at max y, Item3 west at min x, Item4 east at
    /// max x. Example: ground x 0..3, y 0..2 with one door at (1, 0) gives (true, false, false,
    /// false).
    /// </summary>
    public (bool, bool, bool, bool) GetDoorDirections(List<RoomCreator.RoomFile.TileInRoom> tiles) //(N, S, W, E)
    {
        (bool, bool, bool, bool) doors = (false, false, false, false);


        
        Vector2Int max = Vector2Int.zero, min = new Vector2Int(1000,1000);

        //Get Min max
        foreach (var tile in  tiles.Where(x=>x.possibleTiles.Contains("ground")))
        {
            max.x = Mathf.Max(max.x, tile.pos.x);
            max.y = Mathf.Max(max.y, tile.pos.y);

            min.x = Mathf.Min(min.x, tile.pos.x);
            min.y = Mathf.Min(min.y, tile.pos.y);
        }
        
        // max is raised by one and later compared as max - 1, so the tests use the largest
        // coordinate itself.
        max.x += 1;
        max.y += 1;

        foreach (var tile in tiles)
        {
            if (tile.isDoor)
            {
                print(tile.pos.x + "," + tile.pos.y);
                
                if(tile.pos.x == min.x)
                    doors.Item3 = true;
                if(tile.pos.y == min.y)
                    doors.Item1 = true;
                if(tile.pos.x == max.x -1)
                    doors.Item4 = true;
                if(tile.pos.y == max.y -1)
                    doors.Item2 = true;
            }
        }
        
        print("Dims: " + max + " " + min + " " + doors);
        return doors;
    }


    /// <summary>
    /// The dropdown works as a toggle list: choosing a flag adds it to roomFlags or removes it if
    /// present, then the dropdown returns to option 0, the label.
    /// </summary>
    public void FlagsDropdownChanged(int v)
    {
        if (v > 0) //0 is label
        {
            var str = roomFlagsDropdown.options[v].text;
        
            var r = _loadedRoomFile;
            if (r.roomFlags.Contains(str))
            {
                var listNotContainStr = r.roomFlags.ToList();
                listNotContainStr.Remove(str);
                r.roomFlags = listNotContainStr.ToArray();
            }
            else
            {
                var listContainStr = r.roomFlags.ToList();
                listContainStr.Add(str);
                r.roomFlags = listContainStr.ToArray();
            }
            
            roomFlagsDropdown.SetValueWithoutNotify(0);
        }
    }


    /// <summary>
    /// Replaces the multi-selection with every existing tile in the inclusive rectangle spanned by
    /// the first two selected tiles. Example: tiles (1, 2) and (3, 0) cover x 1..3 and y 0..2, up
    /// to nine tiles. Fewer than two selected tiles does nothing.
    /// </summary>
    public void SelectAreaFromSelectedTiles()
    {
        if (multiSelectTileList.Count < 2)
            return;
        
        var tile1 = multiSelectTileList[0];
        var tile2 = multiSelectTileList[1];

        int minX = Mathf.Min(tile1.pos.x, tile2.pos.x);
        int maxX = Mathf.Max(tile1.pos.x, tile2.pos.x);
        int minZ = Mathf.Min(tile1.pos.y, tile2.pos.y);
        int maxZ = Mathf.Max(tile1.pos.y, tile2.pos.y);

        foreach (var selectionCube in multiSelectSelectionCubes)
        {
            Destroy(selectionCube);
        }
        multiSelectSelectionCubes.Clear();
        multiSelectTileList.Clear();

        
        for (int x = minX; x <= maxX; x++)
        {
            for (int z = minZ; z <= maxZ; z++)
            {
                var lTile = _loadedRoomFile.GetTileAt(x, z);
                
                if(lTile == null)
                    continue;
                
                multiSelectTileList.Add(lTile);
                // Instantiating the cube's Transform returns the clone's Transform; its GameObject
                // is what gets tracked.
                var g = Instantiate(selectionCube, new Vector3(lTile.pos.x * 4, lTile.GetGroundOffset(), lTile.pos.y * 4), Quaternion.identity);
                multiSelectSelectionCubes.Add(g.gameObject);
            }   
        }
        UpdateTileSettings();
    }

    /// <summary>
    /// Stores the 0 to 1 probability; the label shows it rounded to a whole percent, e.g. 0.374
    /// shows 37%.
    /// </summary>
    public void ProbabilitySliderChanged(float v)
    {
        sliderProbabilityValue.text = (Mathf.RoundToInt(v * 100)) + "%";
        _loadedRoomFile.probability = v;
    }

    public void AllowDuplicatesChanged(bool s)
    {
        _loadedRoomFile.allowDuplicates = s;
    }

    /// <summary>
    /// Writes the chosen type into the file and refills the variants from the room mapping with
    /// that id. A negative index, as FindIndex returns on no match, is treated as 0.
    /// </summary>
    public void DropdownRoomtypeChanged(int v, bool update = true)
    {
        if (v < 0)
            v = 0;
        var type = roomTypeDropdown.options[v].text;
        _loadedRoomFile.type = type;
        roomVariantDropdown.ClearOptions();


        try
        {
            var variations = currentWorldGenerator.generationDetails.roomMappings.First(x => x.identifier == type).variations;
            roomVariantDropdown.AddOptions(variations.Select(x => x.id).ToList());
        }
        catch
        {
            // Reached when no room mapping has this id; a type found in neither list throws from
            // this First.
            var variations = currentWorldGenerator.generationDetails.wallspaceMappings.First(x => x.identifier == type).variations;
            roomVariantDropdown.AddOptions(variations.Select(x => x.id).ToList());
        }
    }

    /// <summary>
    /// Same clamp of -1 to 0; stores the chosen variant text in the file.
    /// </summary>
    public void DropdownRoomVariantChanged(int v)
    {
        if (v < 0)
            v = 0;
        var variant = roomVariantDropdown.options[v].text;
        _loadedRoomFile.variant = variant;
    }

    /// <summary>
    /// Single-argument overload so it can be bound as a dropdown's value-changed callback.
    /// </summary>
    public void DropdownRoomtypeChanged(int v)
    {
        DropdownRoomtypeChanged(v, true);
    }

    public void UpdateSeed()
    {
        seed = Random.Range(int.MinValue, int.MaxValue);
    }
    
    /// <summary>
    /// Wraps the text from the inputCustomCode field in a main function and defines it with
    /// DoString. It exposes the room file, this handler and Debug.Log as room, modder and debugLog,
    /// then calls main. The globals are set after DoString but before the call, so main sees them.
    /// </summary>
    public void RunCustomCode()
    {
        GenericRepresentation.RegisterUserData();
        var code = GameObject.Find("inputCustomCode").GetComponent<TMP_InputField>().text;

        Script script = new Script();
        // Example: the text debugLog(room.type) becomes a main function whose body is that one
        // line.
        var functionCode = $"function main()\n\t{code}\nend";
        print(functionCode);
        script.DoString(functionCode);
        script.Globals["room"] = _loadedRoomFile;
        script.Globals["modder"] = this;
        script.Globals["debugLog"] = (Action<string>)Debug.Log;
        script.Call(script.Globals["main"]);
    }

    public void DebugChangeLightsTo(float r, float g, float b)
    {
        FindObjectsByType<Light>(FindObjectsSortMode.None).ToList().ForEach(x=>x.color = new Color(r,g,b));
    }


    /// <summary>
    /// Shows the single selected tile in the panel: building buttons are green where the id is
    /// possible, offsets have up to two decimals (1.5 shows "1.5", 2 shows "2"), and toggles are
    /// set without firing callbacks. It requires currentSelectedTile and ignores the
    /// multi-selection.
    /// </summary>
    public void UpdateTileSettings()
    {
        foreach (var spawnedBuildingTile in spawnedBuildingTiles)
        {
            spawnedBuildingTile.GetComponent<Button>().GetComponent<Image>().color =
                currentSelectedTile.possibleTiles.Contains(spawnedBuildingTile.tileID) ? Color.green : Color.white;
        }

        var refTile = currentSelectedTile;

        // Flags are joined with #, so flags a and b show as a#b; null flags show nothing.
        extraFlagsText.text = refTile.extraFlags != null ? string.Join("#", refTile.extraFlags) : "";

        txtGroundHeight.text = refTile.groundOffset.ToString("0.##");
        txtCeilHeight.text = refTile.ceilOffset.ToString("0.##");
        txtWallInset.text = refTile.wallInset.ToString("0.##");

        canSpawnSecretToggle.SetIsOnWithoutNotify(refTile.canSpawnSecret);
        isDoorToggle.SetIsOnWithoutNotify(refTile.isDoor);
        
        RefreshDropdowns();
    }

    /// <summary>
    /// Removes groups[currentGroupId - 1], destroys that group's scene objects, and lowers the
    /// group id of later groups' objects by one so ids match list positions again. Example:
    /// deleting group 2 of 4 turns group 3 objects into group 2 and group 4 into 3. It needs
    /// currentGroupId &gt; 0.
    /// </summary>
    public void DeleteCurrentSelectedGroup()
    {
        var deletedGroupId = currentGroupId;
        _loadedRoomFile.groups.RemoveAt(currentGroupId - 1);
        foreach (var eo in FindObjectsOfType<ExtraObject>())
        {
            if (eo.extraObject.groupID == deletedGroupId)
                DestroyImmediate(eo.gameObject);
            else if (eo.extraObject.groupID > deletedGroupId)
                eo.extraObject.groupID--;
        }
        currentSubgroupIdIndex = -1;
        SetCurrentGroupID(0);
    }

    /// <summary>
    /// Syncs scene objects into the file, deep copies the current group, gives all its extra
    /// objects the new group id, appends it and asks where to save. Saving writes the file and then
    /// calls OpenFile, which asks for a file again; the file just saved can be picked to continue
    /// with the copy.
    /// </summary>
    public void DuplicateCurrentSelectedGroup()
    {
        SyncExtraObjects();
        // A JSON round trip yields a copy that shares no lists or tiles with the original group.
        var copyGroup = JsonUtility.FromJson<RoomCreator.RoomFile.Group>(
            JsonUtility.ToJson(_loadedRoomFile.groups[currentGroupId - 1], true));

        for (int i = 0; i < copyGroup.groupExtraObjects.Count; i++)
        {
            ADVRLogger.Log($"old id: {copyGroup.groupExtraObjects[i].groupID} new id: {_loadedRoomFile.groups.Count + 1}");

            // The new id is the group count before adding plus one; example: with 3 groups the
            // copy becomes group 4.
            copyGroup.groupExtraObjects[i].groupID = _loadedRoomFile.groups.Count + 1;
        }
        
        for (int i = 0; i < copyGroup.subgroups.Count; i++)
        {
            for (int j = 0; j < copyGroup.subgroups[i].list.Count; j++)
            {
                for (int k = 0; k < copyGroup.subgroups[i].list[j].subgroupExtraObjects.Count; k++)
                {
                    ADVRLogger.Log($"old id: {copyGroup.subgroups[i].list[j].subgroupExtraObjects[k].groupID} new id: {_loadedRoomFile.groups.Count + 1}");

                    copyGroup.subgroups[i].list[j].subgroupExtraObjects[k].groupID = _loadedRoomFile.groups.Count + 1;
                }
            }
        }
        
        _loadedRoomFile.groups.Add(copyGroup);

        if (_openedFileName == null)
            _openedFileName = "";
        
        var path = StandaloneFileBrowser.SaveFilePanel("Save Room File", "", _openedFileName, "room");
        if (string.IsNullOrEmpty(path))
        {
            // Cancelling removes the copy again and empties the extra object lists that
            // SyncExtraObjects filled.
            _loadedRoomFile.groups.Remove(copyGroup);
            VoidExtraObjects();
            return;
        }
        _loadedRoomFile.theme = _currentSelectedWorldGenEntry.id;
        _loadedRoomFile.ClearEmptyTiles();
        
        _loadedRoomFile.FixOriginAndRotation();

        using (var sr = new StreamWriter(path))
        {
            sr.Write(JsonUtility.ToJson(_loadedRoomFile, true));
            sr.Close();
        }

        VoidExtraObjects();
        SetupMap();
        
        // OpenFile first resets the mode and the group and then opens its own dialog.
        OpenFile();
    }
    
    
    
	
	
    /// <summary>
    /// Runs shortcuts, keeps overlays and button states in line with the selection every frame, and
    /// turns left clicks into hanging ring placement or tile selection.
    /// </summary>
    private void Update()
    {
        if (!PREVENT_KEY_PRESSES)
        {
            if (Keyboard.current[Key.F].wasPressedThisFrame)
            {
                RefreshDropdowns();
                RenderSettings.fog = !RenderSettings.fog;
            }
            if (Keyboard.current[Key.F1].wasPressedThisFrame)
            {
                hintsObject.SetActive(!hintsObject.activeSelf);
            }
            if (Keyboard.current[Key.U].wasPressedThisFrame)
            {
                UpdateHierarchy();
            }
            
            // R rotates the selected tile by 90 degrees, wrapping at 360 (270 becomes 0), and
            // regenerates; left Ctrl also raises the seed offset. Without a selected tile, R only
            // regenerates.
            if (Keyboard.current[Key.R].wasPressedThisFrame)
            {
                if (Keyboard.current[Key.LeftCtrl].isPressed)
                {
                    randomSeedOffset++;
                }
                //rotate the selected tile 90
                if (currentSelectedTile != null)
                {
                    currentSelectedTile.rot += 90;
                    currentSelectedTile.rot %= 360;
                }
            
                Regenerate();
            }
        }

        overlayWhenSingleIndexEditActive.SetActive(currentSubgroupIdIndex >= 0);
        // While the preview or single-variant overlay is active, panels found by name are hidden
        // every frame; nothing here shows them again.
        if (overlayWhenPreviewModeActive.activeInHierarchy || overlayWhenSingleIndexEditActive.activeInHierarchy)
        {
            var enemyPlacingTool = GameObject.Find("EnemyPlaceHelperTool");
            var roomSettings = GameObject.Find("RoomSettings");
            var vege = GameObject.Find("CustomVegeAndWallInfos");
            if(enemyPlacingTool)
                enemyPlacingTool.SetActive(false);
            if(roomSettings)
                roomSettings.SetActive(false);
            if(vege)
                vege.SetActive(false);
        }

        btnRegenerateText.text = currentSubgroupIdIndex >= 0 ? "Exit Mode" : "Regenerate";
        btnDeleteGroup.interactable = currentGroupId != 0;
        buttonDeleteSubgroup.gameObject.SetActive(currentSubgroupIdIndex >= 0);
        // Creating a subgroup needs subgroup spawning switched off, a real group, a chosen
        // subgroup, at least one selected tile and edit mode.
        btnCreateSubgroupFromSelection.interactable = preventSubgroupsFromSpawning && currentGroupId != 0 && currentSubgroupId >= 0  && (multiSelectTileList.Count > 0 || currentSelectedTile != null) && currentSubgroupMode == CURRENT_SUBGROUP_MODE.EDIT_MODE;
        dropdownSubgroupMode.interactable = currentGroupId != 0 && currentSubgroupIdIndex < 0;


        // The ring helper takes over the click: it casts 25 units against Ground and Static and
        // returns, so tile selection is skipped even when the ray misses.
        if (hangingRingHelperActive)
        {
            if (Mouse.current.leftButton.wasPressedThisFrame && currentMode == CURRENT_MODE.TILE_PLACING)
            {
                var ray = camToRaycastFrom.ScreenPointToRay(Mouse.current.position.ReadValue());
                var hits = Physics.Raycast(ray, out var hit, 25,
                    LayerMask.GetMask("Ground", "Static"));
                if (hits)
                {
                    HangingRingHelper_AddHangingRing(hit);
                }   
            }
            return;
        }
        //button press
        if (Mouse.current.leftButton.wasPressedThisFrame && !IsPointerOnUI() && currentMode == CURRENT_MODE.TILE_PLACING)
        {
            // Preview mode ignores tile clicks.
            if (currentSubgroupMode == CURRENT_SUBGROUP_MODE.PREVIEW_MODE)
            {
                return;
            }

            var ray = camToRaycastFrom.ScreenPointToRay(Mouse.current.position.ReadValue());
            // All Ground hits within 1000 units are gathered; one must be the GroundClicker, but
            // the nearest other Ground hit, if any, supplies the point used.
            var hits = Physics.RaycastAll(ray, 1000, LayerMask.GetMask("Ground"));
            if (hits.Length == 0)
                return;

            RaycastHit hit;
            try
            {
                // First throws when no hit is the clicker; the catch logs and drops this click.
                hit = hits.First(x => x.transform.name == "GroundClicker");
            }
            catch
            {
                ADVRLogger.LogError("no hit found");
                return;
            }

            // Ordered by distance with the clicker excluded, so the nearest spawned ground wins
            // over the clicker hit.
            var hitsOrdered = hits.OrderBy(x => x.distance).Where(x => x.transform.name != "GroundClicker");
            if (hitsOrdered.Count() > 0)
            {
                hit = hitsOrdered.ElementAt(0);
            }

            if (hit.transform == null)
                return;
            // World to grid divides by 4 and rounds; example: a hit at x 9.9, z -1.9 selects tile
            // (2, 0).
            var x = Mathf.RoundToInt(hit.point.x / 4f);
            var y = Mathf.RoundToInt(hit.point.z / 4f);
            // Only plain clicks move the anchor that the first Ctrl+click adds.
            if (!Keyboard.current[Key.LeftCtrl].isPressed)
            {
                _oldCurrentSelectedTile = new Vector2Int(x, y);
            }

            tileSettingsPanel.gameObject.SetActive(true);
            // GetTileAt gives null where the file has no tile; the else branch then hides the
            // panel and moves the cube to (1000, 1000, 1000).
            currentSelectedTile = _loadedRoomFile.GetTileAt(x, y);
            if (currentSelectedTile != null)
            {
                tileSettingsPanel.SetActive(true);
                selectionCube.position = new Vector3(x * 4, currentSelectedTile.GetGroundOffset(), y * 4);

                UpdateTileSettings();

                // Shift+click flood fills connected ground-capable tiles through the four
                // neighbours; without A held, neighbours must also share the clicked tile's ground
                // offset and ground value.
                if (Keyboard.current[Key.LeftShift].isPressed)
                {
                    GetTiles(x, y, !Keyboard.current[Key.A].isPressed);
                }

                if (Keyboard.current[Key.LeftCtrl].isPressed)
                {
                    if (multiSelectTileList.Count == 0)
                    {
                        //First tile we always add so the user doesn't have to select 2 tiles if they never messed with multi selecting
                        var tileToAdd = _loadedRoomFile.GetTileAt(_oldCurrentSelectedTile.x, _oldCurrentSelectedTile.y);
                        multiSelectTileList.Add(tileToAdd);
                        var g = Instantiate(selectionCube,
                            new Vector3(tileToAdd.pos.x * 4, tileToAdd.GetGroundOffset(), tileToAdd.pos.y * 4),
                            Quaternion.identity);
                        multiSelectSelectionCubes.Add(g.gameObject);
                    }

                    if (!multiSelectTileList.Contains(currentSelectedTile))
                    {
                        multiSelectTileList.Add(currentSelectedTile);
                        var g = Instantiate(selectionCube, selectionCube.position, Quaternion.identity);
                        multiSelectSelectionCubes.Add(g.gameObject);
                    }
                    else
                    {
                        // Ctrl+click on an already selected tile deselects it, destroying the
                        // marker clone nearest the tile's world position.
                        multiSelectTileList.Remove(currentSelectedTile);
                        var objToDelete = multiSelectSelectionCubes
                            .OrderBy(x => Vector3.Distance(x.transform.position, new Vector3(
                                currentSelectedTile.pos.x * 4, currentSelectedTile.GetGroundOffset(),
                                currentSelectedTile.pos.y * 4)))
                            .ElementAt(0);
                        multiSelectSelectionCubes.Remove(objToDelete);
                        selectionCube.position = Vector3.one * 1000;
                        Destroy(objToDelete);
                    }

                    // With Alt also held, the first two selected tiles are expanded into their
                    // rectangle.
                    if (Keyboard.current[Key.LeftAlt].isPressed)
                    {
                        SelectAreaFromSelectedTiles();
                    }
                }
                else if (!Keyboard.current[Key.LeftShift].isPressed)
                {
                    // A click with neither Ctrl nor Shift drops the multi-selection.
                    multiSelectTileList.Clear();
                    foreach (var selectionCube in multiSelectSelectionCubes)
                    {
                        Destroy(selectionCube);
                    }

                    multiSelectSelectionCubes.Clear();
                }
            }
            else
            {
                tileSettingsPanel.SetActive(false);
                selectionCube.transform.position = Vector3.one * 1000;
            }
        }


        // Recursive depth-first fill: a neighbour is followed only when it qualifies and
        // AddSameHeight newly adds it, so each tile is entered once and the recursion ends.
        void GetTiles(int x, int y, bool sameHeightAndGround)
        {
            List<Vector2Int> tilesAround = new List<Vector2Int>();
            tilesAround.Add(new Vector2Int(x, y + 1));
            tilesAround.Add(new Vector2Int(x, y - 1));
            tilesAround.Add(new Vector2Int(x - 1, y));
            tilesAround.Add(new Vector2Int(x + 1, y));

            foreach (var tilePos in tilesAround)
            {
                var lTile = _loadedRoomFile.GetTileAt(tilePos.x, tilePos.y);
                // && binds tighter than ||, so this reads ((same offset and same ground) or no
                // match required) and ground-capable and newly added; AddSameHeight runs last, so
                // only qualifying tiles get added.
                if ((lTile.groundOffset == currentSelectedTile.groundOffset &&
                     lTile.ground == currentSelectedTile.ground || !sameHeightAndGround) &&
                    lTile.possibleTiles.Contains("ground") && AddSameHeight(lTile))
                {
                    GetTiles(tilePos.x, tilePos.y, sameHeightAndGround);
                }
            }
        }

        // Adds the tile with a marker clone when it is not yet selected and reports whether it
        // did.
        bool AddSameHeight(RoomCreator.RoomFile.TileInRoom leTile)
        {
            if (!multiSelectTileList.Contains(leTile))
            {
                multiSelectTileList.Add(leTile);
                var g = Instantiate(selectionCube,
                    new Vector3(leTile.pos.x * 4, leTile.GetGroundOffset(), leTile.pos.y * 4), Quaternion.identity);
                multiSelectSelectionCubes.Add(g.gameObject);
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Passes the selected tiles, or the single selected tile, to the group's AddSubgroup under
    /// currentSubgroupId and removes them from the group's own tiles. Then it re-enables subgroup
    /// spawning, regenerates, clears the selection and refreshes the subgroup buttons.
    /// </summary>
    public void CreateSubgroupFromSelection()
    {
        if (multiSelectTileList.Count == 0)
        {
            multiSelectTileList.Add(currentSelectedTile);
        }
        // The group is groups[currentGroupId - 1], so this requires a non-base group.
        _loadedRoomFile.groups[currentGroupId - 1].AddSubgroup(multiSelectTileList, currentSubgroupId);
        
        multiSelectTileList.ForEach(x=>_loadedRoomFile.groups[currentGroupId - 1].groupTiles.Remove(x));
        preventSubgroupsFromSpawning = false;
        Regenerate();
        ClearTileSelection();
        FindObjectsOfType<ModdingSubgroupSettings>().ToList().ForEach(x=>x.RefreshSubgroupButtons());

    }

    /// <summary>
    /// Destroys the old highlighters and creates one per world tile of the generator, set from the
    /// tile's belongsToSubgroup and overridesSubgroups using every subgroup settings component.
    /// </summary>
    public void RefreshSubgroupHighlighters()
    {
        foreach (var subgroupHighlighter in subgroupHighlighters)
        {
            Destroy(subgroupHighlighter.gameObject);
        }
        subgroupHighlighters.Clear();

        var world = currentWorldGenerator.GetWorld();
        var allModdingSubgroupSettings = FindObjectsOfType<ModdingSubgroupSettings>();
        foreach (var worldTuple in world)
        {
            var subgroupHighlighter = Instantiate(subGroupCube, new Vector3(
                worldTuple.Value.tile.pos.x * 4,
                worldTuple.Value.tile.GetGroundOffset(),
                worldTuple.Value.tile.pos.y * 4), Quaternion.identity).GetComponent<ModdingSubgroupCube>();

            subgroupHighlighter.SetTo(allModdingSubgroupSettings, worldTuple.Value.tile.belongsToSubgroup, worldTuple.Value.tile.overridesSubgroups);

            subgroupHighlighters.Add(subgroupHighlighter);
        }
    }

    /// <summary>
    /// Edit mode enters single-variant edit for the given subgroup and index; preview mode clears
    /// the subgroup selection. After regenerating, edit mode waits for the generator flag plus 50
    /// ms and then greys out objects and highlighters of other subgroups.
    /// </summary>
    public async void OnSubgroupSelectedForEditing(int subGroupId, int subgroupIdIndex)
    {
        if (currentSubgroupMode == CURRENT_SUBGROUP_MODE.EDIT_MODE)
        {
            currentSubgroupId = subGroupId;
            currentSubgroupIdIndex = subgroupIdIndex;
            //disable highlighting in single index mode
            FindObjectsOfType<ModdingSubgroupSettings>().ToList().ForEach(x=>x.HighlightSubgroupRoll(null));
        }
        else if (currentSubgroupMode == CURRENT_SUBGROUP_MODE.PREVIEW_MODE)
        {
            currentSubgroupId = -1;
            currentSubgroupIdIndex = -1;
        }

        
        Regenerate();

        
        if (currentSubgroupMode == CURRENT_SUBGROUP_MODE.EDIT_MODE)
        {
            // Polls every 10 ms; as async void, the caller does not wait for any of this.
            while (!currentWorldGenerator._canGenerateWorldObjects)
            {
                await Task.Delay(10);
            }
            // wait for extra objs to fully complete
            await Task.Delay(50);
            RefreshSubgroupHighlighters();
            // Objects of any other subgroup, including those with -1, lose emission and turn grey
            // (0.45, 0.45, 0.45).
            FindObjectsOfType<ModdingBelongsToSubgroup>().ToList().ForEach(x =>
            {
                if (x.belongToSubgroup != subGroupId)
                {
                    foreach (var meshRenderer in x.GetComponentsInChildren<MeshRenderer>())
                    {
                        meshRenderer.material.DisableKeyword("_EMISSION");
                        meshRenderer.material.color = new Color(0.45f, 0.45f, 0.45f);
                    }
                }
            });

            foreach (var subgroupHighlighter in subgroupHighlighters)
            {
                if (subgroupHighlighter.subgroupId != subGroupId && currentSubgroupMode == CURRENT_SUBGROUP_MODE.EDIT_MODE)
                {
                    subgroupHighlighter.SetToDisabledState();
                }
            }
            
        }
    }

    public void SetSubgroupsEnabled(bool pVal)
    {
        // Stored inverted: enabling subgroups clears the prevent flag.
        preventSubgroupsFromSpawning = !pVal;
    }

    public void ResetCurrentSubgroupIndex()
    {
        currentSubgroupIdIndex = -1;
    }

    /// <summary>
    /// The dropdown index maps directly onto the enum: 0 is edit mode, 1 is preview mode.
    /// </summary>
    public void SetSubgroupEditModeTo(int pIndex)
    {
        currentSubgroupMode = (CURRENT_SUBGROUP_MODE) pIndex;
        overlayWhenPreviewModeActive.SetActive(currentSubgroupMode == CURRENT_SUBGROUP_MODE.PREVIEW_MODE);
        ClearTileSelection();

        Regenerate();
    }

    /// <summary>
    /// Removes the current variant, and its whole subgroup when no variant remains. The deleted
    /// variant's objects are destroyed and later variants of that subgroup shift their index down
    /// by one. Example: deleting variant 1 of variants 0..2 turns variant 2 into 1.
    /// </summary>
    public void DeleteSelectedSubgroup()
    {
        var removedSubgroupId = currentSubgroupId;
        var removedIndex = currentSubgroupIdIndex;
        var subgroupRemoved = false;
        _loadedRoomFile.groups[currentGroupId - 1].subgroups[currentSubgroupId].list.RemoveAt(currentSubgroupIdIndex);

        // Removing a whole subgroup shifts later subgroups down one position, which the object
        // loop below mirrors in subgroupID and ModdingBelongsToSubgroup.
        if (_loadedRoomFile.groups[currentGroupId - 1].subgroups[currentSubgroupId].list.Count == 0)
        {
            _loadedRoomFile.groups[currentGroupId - 1].subgroups.RemoveAt(currentSubgroupId);
            currentSubgroupId = -1;
            subgroupRemoved = true;
        }

        // Objects of other groups and group-wide objects with subgroupID < 0 are left untouched.
        foreach (var eo in FindObjectsOfType<ExtraObject>())
        {
            var data = eo.extraObject;
            if (data.groupID != currentGroupId || data.subgroupID < 0)
                continue;
            if (data.subgroupID == removedSubgroupId)
            {
                if (data.subgroupIDIndex == removedIndex)
                {
                    DestroyImmediate(eo.gameObject);
                    continue;
                }
                if (data.subgroupIDIndex > removedIndex)
                    data.subgroupIDIndex--;
            }
            else if (subgroupRemoved && data.subgroupID > removedSubgroupId)
            {
                data.subgroupID--;
                var belongs = eo.GetComponent<ModdingBelongsToSubgroup>();
                if (belongs != null)
                    belongs.belongToSubgroup = data.subgroupID;
            }
        }

        currentSubgroupIdIndex = -1;
        FindObjectsOfType<ModdingSubgroupSettings>().ToList().ForEach(x => x.RefreshSubgroupButtons());
        ClearTileSelection();
        Regenerate();
    }
    
    /// <summary>
    /// Cycles OFF, LOW, MEDIUM, HIGH and back to OFF, then regenerates so Co_LateRegenerate applies
    /// the new tint.
    /// </summary>
    public void ToggleVisualSubgroupColorIntensity()
    {
        switch (visualSubgroupColorIntensity)
        {
            case VISUAL_SUBGROUP_COLOR_INTENSITY.OFF:
                visualSubgroupColorIntensity = VISUAL_SUBGROUP_COLOR_INTENSITY.LOW;
                break;
            case VISUAL_SUBGROUP_COLOR_INTENSITY.LOW:
                visualSubgroupColorIntensity = VISUAL_SUBGROUP_COLOR_INTENSITY.MEDIUM;
                break;
            case VISUAL_SUBGROUP_COLOR_INTENSITY.MEDIUM:
                visualSubgroupColorIntensity = VISUAL_SUBGROUP_COLOR_INTENSITY.HIGH;
                break;
            case VISUAL_SUBGROUP_COLOR_INTENSITY.HIGH:
                visualSubgroupColorIntensity = VISUAL_SUBGROUP_COLOR_INTENSITY.OFF;
                break;
        }

        // TextMeshPro rich text shows the enum name in yellow.
        btnSubgroupPreferences_VisualIntensity.GetComponentInChildren<TextMeshProUGUI>().text = $"Color Intensity: <color=yellow>{visualSubgroupColorIntensity}";
        Regenerate();
    }

    public void ToggleSubgroupPreferences()
    {
        overlaySubgroupPreferences.gameObject.SetActive(!overlaySubgroupPreferences.gameObject.activeSelf);
    }
}
