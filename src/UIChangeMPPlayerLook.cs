/*
 * Runs a mirror-style character customisation panel. It waits until the player's server info and
 * premium addon data have loaded, then builds a shop list of cosmetics grouped by category from a
 * voxel database. It resolves six slots (head, hat, hair, beard, torso, cape) to cosmetic data,
 * composites preview meshes from them, and copies the live player's head, torso and hand poses
 * onto the preview every frame. HSV sliders write colors into the cached cloud cosmetics JSON,
 * rebuild the preview and mark the edits dirty. Dirty edits are sent to the cloud when the color
 * window closes or the component is disabled, unless an equipped premium cosmetic's addon is not
 * owned; in that case the cache is invalidated and the preview reverted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class UIChangeMPPlayerLook : MonoBehaviour
{
    /// <summary>
    /// Shader property IDs are looked up once. The three HSV IDs are set on each slider's gradient
    /// material, so every slider track reflects the other two channels.
    /// </summary>
    private static readonly int _hue = Shader.PropertyToID("_hue");
    private static readonly int _saturation = Shader.PropertyToID("_saturation");
    private static readonly int _value = Shader.PropertyToID("_value");
    private static readonly int _baseColorId = Shader.PropertyToID("_BaseColor");
    /// <summary>
    /// One property block is shared by all hand renderers. The color is set on it immediately
    /// before each SetPropertyBlock call, so every hand receives the current skin color.
    /// </summary>
    private static MaterialPropertyBlock _handPropertyBlock;
    private static MaterialPropertyBlock HandPropertyBlock => _handPropertyBlock ??= new MaterialPropertyBlock();
    /// <summary>
    /// Distance in world units between the preview parent and the player. Below it the preview
    /// scales up to 25 and the player counts as interacting; at or above it the preview scales to
    /// 0.
    /// </summary>
    private const float _playerDistanceUntilModelAppears = 4f;
    /// <summary>
    /// Group ids start at 1 (list index + 1). -1 means no group is selected, and the sliders then
    /// write the slot's h/s/v fields instead of a group color.
    /// </summary>
    private int _selectedGroupId = -1;
    private readonly List<GameObject> _spawnedGroupButtons = new();
    private Coroutine _scalePlayerPreviewCoroutine;
    /// <summary>
    /// Each tuple holds the category id, the header transform, the layout that parents the cosmetic
    /// buttons, and the DLC buy panel, which is null when the addon is owned or the category is not
    /// DLC.
    /// </summary>
    private List<(string, Transform, Transform, Transform)> _categoryTransforms = new();
    /// <summary>
    /// Filled by UpdateModelVoxel in the order head, hat, hair, beard, torso, cape, and cleared
    /// first on every call. An entry is null when a slot has no resolvable data.
    /// HasPurchasedAllEquippedCosmetics reads this list.
    /// </summary>
    private readonly List<VoxelCosmeticData> _currentEquippedCosmetics = new();

    [Header("Configuration")]
    public Transform previewPlayerParent;
    public Transform prefabBase;

    public MeshFilter previewHeadFilter;
    public MeshFilter previewTorsoFilter;
    public MeshFilter previewCapeFilter;
    public Transform previewCapeOffsetTarget;
    public MeshRenderer previewHeadRenderer;
    public MeshRenderer previewTorsoRendererShirt;
    public MeshRenderer previewCapeRenderer;
    public MeshRenderer previewHandLeftRenderer;
    public MeshRenderer previewHandRightRenderer;

    public RectTransform hoverInformation;
    public GameObject changeLookError;
    public GameObject cosmeticButtonsLayout;

    [Header("Translations")]
    public string unsavedCosmeticChangesTranslationId;
    public string missingPremiumCosmeticChangesTranslationId;

    [Header("Buy Cosmetic Dialog")]
    public GameObject buyCosmeticDialog;
    public TextMeshProUGUI buyCosmeticDialogTitle;
    public TextMeshProUGUI buyCosmeticDialogPrice;
    public Image buyCosmeticIcon;
    public Button buyCosmeticButton;
    public TextMeshProUGUI txtAmountGrandLibraryCoins;
    /// <summary>
    /// The cosmetic whose purchase dialog is open. CloseBuyCosmeticDialog sets it back to null.
    /// </summary>
    private VoxelCosmeticData _pendingBuyCosmetic;

    [Header("Name Tag")]
    public TextMeshProUGUI previewNameTag;
    public Image previewNameTagRoleIcon;
    public PlayerRoleIcons playerRoleIcons;
    public Button buttonHideColorColors;

    [Header("Preview Icons")]
    public UIChangeMPPlayerLook_IconCosmetic hatPreviewIcon;
    public UIChangeMPPlayerLook_IconCosmetic hairPreviewIcon;
    public UIChangeMPPlayerLook_IconCosmetic beardPreviewIcon;
    public UIChangeMPPlayerLook_IconCosmetic torsoPreviewIcon;
    public UIChangeMPPlayerLook_IconCosmetic headPreviewIcon;
    public UIChangeMPPlayerLook_IconCosmetic capePreviewIcon;

    public Button buttonChangeColor;
    public GameObject prefabButtonSelectCosmetic;

    public Image[] presetColorButtonImgs;
    public Slider sliderHue;
    public Slider sliderValue;
    public Slider sliderSaturation;
    public Image sliderHueMaterial;
    public Image sliderValueMaterial;
    public Image sliderSaturationMaterial;
    public GameObject changeColorWindow;
    public GameObject changeCosmeticWindow;
    public Transform cosmeticListContent;
    public GameObject prefabTextCosmeticCategory;
    public GameObject prefabLayoutCosmeticEntries;
    public GameObject prefabBuyCosmeticDLC;

    private CosmeticSlot _currentObjectBeingColorEdited;
    /// <summary>
    /// Records which transform's base local position was captured. This lets the cape offset be
    /// added to the original position instead of piling up across rebuilds.
    /// </summary>
    private Transform _cachedPreviewCapeOffsetTarget;
    private Vector3 _previewCapeOffsetTargetBaseLocalPosition;

    [Header("Player Movement Mirroring")]
    public Transform previewPlayerHead;
    public Transform previewPlayerHandLeft;
    public Transform previewPlayerHandRight;

    [Header("Voxel Cosmetics")]
    [Tooltip("Assign to enable voxel cosmetics UI. When null, old system is used.")]
    public VoxelCosmeticsDatabase voxelDatabase;
    public Shader shaderVertexNoEmissionLit;
    /// <summary>
    /// Not serialized. Start creates it from shaderVertexNoEmissionLit when it is absent and the
    /// shader is assigned.
    /// </summary>
    [NonSerialized] public Material voxelPreviewMaterial;

    [Tooltip("Container for group color buttons inside the color change window.")]
    public Transform groupColorButtonContainer;

    [Tooltip("Prefab for a group color button (needs UIChangeMPPlayerLook_GroupColorButton).")]
    public GameObject prefabGroupColorButton;

    [Header("Debugging")]
    public Color debugColorToSet;

    [Header("Unsaved Changes")]
    [Tooltip("Shown when the player has cosmetic edits not yet saved to cloud.")]
    public GameObject warningIndicator;

    private PremiumAddonManager _premiumAddonManager;
    /// <summary>
    /// Set by MarkCosmeticsDirty; cleared by FlushCosmeticsToCloud and RevertCosmeticChanges.
    /// </summary>
    private bool _cosmeticsDirty;
    /// <summary>
    /// The interacting state from the previous RefreshChangeLookWindow call. It lets
    /// OnPlayerInteractingChanged fire only on a change.
    /// </summary>
    private bool _previouslyInteracting;

    public GameHandler GI => GameHandler.INSTANCE;

    public void HideHoverInformation()
    {
        hoverInformation.gameObject.SetActive(false);
    }

    /// <summary>
    /// The text goes into the first TextMeshProUGUI found under the panel. The position is set in
    /// world space.
    /// </summary>
    public void ShowHoverInformation(string s, Vector3 position)
    {
        hoverInformation.gameObject.SetActive(true);
        hoverInformation.GetComponentInChildren<TextMeshProUGUI>().text = s;
        hoverInformation.transform.position = position;
    }

    private void Start()
    {
        // Each spawned local player's server-info event is wired to UpdateModel. On despawn the
        // same method group is removed; delegate equality matches on target and method, so the
        // removal works even though it runs in a different lambda.
        GI.OnLocalPlayerSpawned += (controller) => { controller.OnPlayerServerInfoLoaded += UpdateModel; };
        GI.OnLocalPlayerDespawned += (controller) => { controller.OnPlayerServerInfoLoaded -= UpdateModel; };

        // The shop build and the first model update wait for both data sources.
        // _premiumAddonManager is only assigned inside this coroutine.
        StartCoroutine(WaitForPlayerDataLoaded());

        changeCosmeticWindow.SetActive(false);
        buyCosmeticDialog.SetActive(false);

        _categoryTransforms.Clear();

        // Auto-create the emission-free preview material
        if (voxelPreviewMaterial == null && shaderVertexNoEmissionLit != null)
        {
            // The preview material is created at runtime from the assigned shader and is later set
            // on the head, torso and cape preview renderers.
            voxelPreviewMaterial = new Material(shaderVertexNoEmissionLit) { name = "VoxelPreviewMaterial (Auto)" };
        }
    }

    private void OnDestroy()
    {
        // The subscription exists only if WaitForPlayerDataLoaded got past its wait, which is what
        // this null check reflects.
        if (_premiumAddonManager != null)
            _premiumAddonManager.OwnedAddonsRefreshed -= OnPremiumAddonsRefreshed;
    }

    private IEnumerator WaitForPlayerDataLoaded()
    {
        var playerController = GI.playerController;
        // The controller is captured once and polled each frame. A null premiumAddonManager counts
        // as not loaded, through the ?? false.
        yield return new WaitUntil(() => playerController.HasLoadedPlayerServerInfo() && (GI.premiumAddonManager?.LoadedOnce ?? false));

        _premiumAddonManager = GI.premiumAddonManager;
        // From here on, every addon refresh rebuilds the shop through OnPremiumAddonsRefreshed.
        _premiumAddonManager.OwnedAddonsRefreshed += OnPremiumAddonsRefreshed;

        BuildCosmeticShopUi();

        UpdateModel();
    }

    private void BuildCosmeticShopUi()
    {
        // The list is rebuilt from scratch. Every existing header, buy panel and cosmetic button
        // is destroyed along with the category table.
        cosmeticListContent.DestroyChildren();
        _categoryTransforms.Clear();

        // Each category adds its header, then a DLC buy panel when the category is DLC and its
        // addon is not owned, then the layout for entries, in that sibling order.
        foreach (var category in voxelDatabase.categories)
        {
            var section = Instantiate(prefabTextCosmeticCategory, cosmeticListContent);

            Transform dlcBuy = null;
            if (category.IsDlc && !_premiumAddonManager.OwnsAddon(category.premiumCategory))
            {
                dlcBuy = Instantiate(prefabBuyCosmeticDLC, cosmeticListContent).transform;

                var premiumAddonPanel = dlcBuy.GetComponent<BuyPremiumAddon>();
                premiumAddonPanel.PremiumAddonId = category.premiumCategory;
                premiumAddonPanel.Initialize(_premiumAddonManager);
            }

            var layout = Instantiate(prefabLayoutCosmeticEntries, cosmeticListContent);

            var textComp = section.GetComponent<TextMeshProUGUI>();
            textComp.text = category.translation;

            // Make category color fully opaque
            Color catColor = category.color;
            // Alpha is forced to 1, so a category color stored with zero alpha still renders
            // visibly.
            catColor.a = 1f;
            textComp.color = catColor;

            _categoryTransforms.Add((category.id, section.transform, layout.transform, dlcBuy));
        }

        // Populate voxel cosmetic buttons
        foreach (var cosmeticData in voxelDatabase.allCosmetics)
        {
            if (cosmeticData == null) continue;

            // Cosmetics with an empty categoryId go under "default". When no category has the key,
            // Find returns a tuple of nulls and the cosmetic gets no button; for example,
            // categoryId "" with no "default" category means it is skipped.
            string catKey = string.IsNullOrEmpty(cosmeticData.categoryId) ? "default" : cosmeticData.categoryId;
            var catInfo = GetCategoryTransform(catKey);
            if (catInfo.Item3 == null) continue;

            var button = Instantiate(prefabButtonSelectCosmetic, catInfo.Item3);
            var vbutton = button.GetComponent<UIChangeMPPlayerLook_VoxelCosmeticButton>();
            vbutton.cosmeticData = cosmeticData;
            vbutton.iconImage.sprite = cosmeticData.uiIcon;
        }
    }

    /// <summary>
    /// After addon ownership changes, the rebuilt buttons all start active. Reapplying the current
    /// slot filter hides the other slots' buttons, and RefreshCosmeticButtons updates each button's
    /// state.
    /// </summary>
    private void OnPremiumAddonsRefreshed()
    {
        BuildCosmeticShopUi();
        SetObjectBeingColorEdited(_currentObjectBeingColorEdited);
        RefreshCosmeticButtons();
    }

    /// <summary>
    /// Returns default values (all nulls) when no category id matches. Callers check Item3 for
    /// null.
    /// </summary>
    private (string, Transform, Transform, Transform) GetCategoryTransform(string categoryName)
    {
        if (string.IsNullOrEmpty(categoryName)) categoryName = "default";
        return _categoryTransforms.Find(t => t.Item1 == categoryName);
    }

    /// <summary>
    /// Called every 30th frame from Update. Without authentication the preview, buttons and name
    /// tag are hidden and an error object is shown instead.
    /// </summary>
    private void RefreshChangeLookWindow()
    {
        if (AuthenticationHandler.IsInitialized)
        {
            previewPlayerParent.gameObject.SetActive(true);
            changeLookError.SetActive(false);
            cosmeticButtonsLayout.SetActive(true);

            RefreshHideRoleColorsButton();

            previewNameTag.gameObject.SetActive(true);
            previewNameTagRoleIcon.gameObject.SetActive(true);


            // Distance from the preview parent to the player decides the interacting state. The
            // scale coroutine is restarted on every call and always lerps from the current scale,
            // so repeated calls with the same target still settle on it.
            float dist = Vector3.Distance(previewPlayerParent.position, GI.playerController.transform.position);
            if (_scalePlayerPreviewCoroutine != null)
            {
                StopCoroutine(_scalePlayerPreviewCoroutine);
            }

            bool interacting = dist < _playerDistanceUntilModelAppears;
            // Only a change of state is reported, so reverting on walk-away happens once per
            // departure rather than every 30 frames.
            if (interacting != _previouslyInteracting)
            {
                OnPlayerInteractingChanged(interacting);
            }

            _previouslyInteracting = interacting;

            _scalePlayerPreviewCoroutine =
                StartCoroutine(ScalePlayerPreviewModel(interacting ? 25f : 0f,
                    0.25f));
        }
        else
        {
            previewPlayerParent.gameObject.SetActive(false);
            changeLookError.SetActive(true);
            cosmeticButtonsLayout.SetActive(false);

            previewNameTag.gameObject.SetActive(false);
            previewNameTagRoleIcon.gameObject.SetActive(false);
            buttonHideColorColors.gameObject.SetActive(false);
        }
    }

    private void OnPlayerInteractingChanged(bool interacting)
    {
        // Only leaving matters. Walking away with an unowned premium cosmetic equipped discards
        // the unsaved edits; walking up does nothing.
        if (!interacting && !HasPurchasedAllEquippedCosmetics())
            RevertCosmeticChanges();
    }

    private void RefreshGrandLibraryCoinsDisplay()
    {
        // The coin count comes from the player's living component and the markup suffix is
        // appended as given.
        if (txtAmountGrandLibraryCoins != null)
            txtAmountGrandLibraryCoins.text = $"{GI.playerLiving.GrandLibraryCoins}<sprite=2>";
    }

    /// <summary>
    /// Lerps from the scale at start to a uniform goal over time seconds. For example, going from 0
    /// to 25 over 0.25 s gives a scale of 10 at elapsed 0.1. The final assignment also covers time
    /// &lt;= 0, when the loop never runs.
    /// </summary>
    private IEnumerator ScalePlayerPreviewModel(float goalScale, float time)
    {
        var fromScale = previewPlayerParent.localScale;
        var toScale = Vector3.one * goalScale;

        float elapsed = 0f;
        while (elapsed < time)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / time);
            previewPlayerParent.localScale = Vector3.Lerp(fromScale, toScale, t);
            yield return null;
        }

        previewPlayerParent.localScale = toScale;
    }

    private void UpdateModel()
    {
        // Silently does nothing until the game handler is initialized. Slider changes, equips,
        // resets and the server-info event all funnel through here.
        if (!GI.initialized) return;

        var playerCosmetics = GI.playerController.GetPlayerCosmetics();
        if (playerCosmetics == null)
        {
            ADVRLogger.LogError("Player Cosmetics not yet set up! Aborting!");
            return;
        }

        UpdateModelVoxel(playerCosmetics);

        previewNameTag.text = GI.playerController.GetPlayerDisplayName();

        string role = GI.playerController.GetPlayerRole(true);
        // The name tag color and icon come from the role returned by GetPlayerRole(true). The icon
        // is hidden when the role has none.
        previewNameTag.color = playerRoleIcons.GetNameTagColorForRole(role);
        var roleIcon = playerRoleIcons.GetIconForRole(role);
        previewNameTagRoleIcon.gameObject.SetActive(roleIcon != null);
        if (roleIcon != null)
            previewNameTagRoleIcon.sprite = roleIcon;

        RefreshHideRoleColorsButton();
    }

    // ---------------------------------------------------------------
    //  Per-slot cosmetic resolution
    // ---------------------------------------------------------------
    private VoxelCosmeticData ResolveVoxelSlot(CosmeticJson slotJson, CosmeticSlot slot)
    {
        // A stored id is used only if the database knows it and it belongs to this slot. Otherwise
        // the slot default is used; for example, a hat id stored in the hair slot falls back to
        // the hair default, which may itself be null.
        if (slotJson != null)
        {
            var specific = voxelDatabase.GetById(slotJson.id);
            if (specific != null && specific.slot == slot)
                return specific;
        }

        return voxelDatabase.GetDefault(slot);
    }

    private void ApplyPreviewCapeOffset(VoxelCosmeticData torsoData)
    {
        // The offset goes on a dedicated target when one is assigned, otherwise on the cape mesh's
        // own transform.
        Transform offsetTarget = previewCapeOffsetTarget != null
            ? previewCapeOffsetTarget
            : previewCapeFilter.transform;

        // The base position is captured the first time a target is seen or when the target
        // changes. Later calls replace the offset instead of adding to it.
        if (_cachedPreviewCapeOffsetTarget != offsetTarget)
        {
            _cachedPreviewCapeOffsetTarget = offsetTarget;
            _previewCapeOffsetTargetBaseLocalPosition = offsetTarget.localPosition;
        }

        offsetTarget.localPosition = _previewCapeOffsetTargetBaseLocalPosition + VoxelCosmeticsApplier.GetCapeOffsetMeters(torsoData);
    }

    /// <summary>
    /// Resolves all six slots, records them for the premium check, builds per-slot group color
    /// dictionaries, composites meshes, applies materials and hand skin tone, then refreshes the
    /// slot icons.
    /// </summary>
    private void UpdateModelVoxel(CloudCosmeticsJson playerCosmetics)
    {
        var headData = ResolveVoxelSlot(playerCosmetics.head, CosmeticSlot.Head);
        var hatData = ResolveVoxelSlot(playerCosmetics.hat, CosmeticSlot.Hat);
        var hairData = ResolveVoxelSlot(playerCosmetics.hair, CosmeticSlot.Hair);
        var beardData = ResolveVoxelSlot(playerCosmetics.beard, CosmeticSlot.Beard);
        var torsoData = ResolveVoxelSlot(playerCosmetics.torso, CosmeticSlot.Torso);
        var capeData = ResolveVoxelSlot(playerCosmetics.cape, CosmeticSlot.Cape);

        _currentEquippedCosmetics.Clear();
        _currentEquippedCosmetics.Add(headData);
        _currentEquippedCosmetics.Add(hatData);
        _currentEquippedCosmetics.Add(hairData);
        _currentEquippedCosmetics.Add(beardData);
        _currentEquippedCosmetics.Add(torsoData);
        _currentEquippedCosmetics.Add(capeData);

        // Group color dictionaries are keyed by group id. Each is used both as that slot's
        // compositor layer colors and, for some slots, for the icon tint.
        var headColorDict = VoxelCosmeticsApplier.BuildGroupColors(playerCosmetics.head, headData);
        var hatColorDict = VoxelCosmeticsApplier.BuildGroupColors(playerCosmetics.hat, hatData);
        var hairColorDict = VoxelCosmeticsApplier.BuildGroupColors(playerCosmetics.hair, hairData);
        var beardColorDict = VoxelCosmeticsApplier.BuildGroupColors(playerCosmetics.beard, beardData);
        var torsoColorDict = VoxelCosmeticsApplier.BuildGroupColors(playerCosmetics.torso, torsoData);
        var capeColorDict = VoxelCosmeticsApplier.BuildGroupColors(playerCosmetics.cape, capeData);

        // ---- Composite head mesh (body skin + hair + beard + hat stacked) ----
        var headLayers = new List<VoxelCompositor.CompositeLayer>();
        // The four head-area slots are passed to the compositor in this order as one mesh. Slots
        // with null data are skipped by AddVoxelLayer.
        AddVoxelLayer(headLayers, headData, headColorDict);
        AddVoxelLayer(headLayers, hairData, hairColorDict);
        AddVoxelLayer(headLayers, beardData, beardColorDict);
        AddVoxelLayer(headLayers, hatData, hatColorDict);

        var headMesh = VoxelCompositor.CompositeAndBuild(headLayers);
        previewHeadFilter.sharedMesh = headMesh;

        // The head filter is reset to identity relative to its parent, so mirroring rotates only
        // the head parent.
        previewHeadFilter.transform.localPosition = Vector3.zero;
        previewHeadFilter.transform.localEulerAngles = Vector3.zero;
        previewHeadFilter.transform.localScale = Vector3.one;

        // ---- Composite torso mesh ----
        var torsoLayers = new List<VoxelCompositor.CompositeLayer>();
        AddVoxelLayer(torsoLayers, torsoData, torsoColorDict);
        var torsoMesh = VoxelCompositor.CompositeAndBuild(torsoLayers);
        previewTorsoFilter.sharedMesh = torsoMesh;

        // ---- Cape mesh ----
        if (previewCapeFilter != null)
        {
            var capeLayers = new List<VoxelCompositor.CompositeLayer>();
            AddVoxelLayer(capeLayers, capeData, capeColorDict);
            // With no cape data the mesh is set to null, which leaves the cape invisible.
            previewCapeFilter.sharedMesh = capeData != null ? VoxelCompositor.CompositeAndBuild(capeLayers) : null;

            ApplyPreviewCapeOffset(torsoData);
            // With a separate offset target, the cape mesh sits at its parent's origin and the
            // parent carries the offset. Without one, the mesh's own localPosition holds the
            // offset and must not be reset.
            if (previewCapeOffsetTarget != null && previewCapeOffsetTarget != previewCapeFilter.transform)
                previewCapeFilter.transform.localPosition = Vector3.zero;
            previewCapeFilter.transform.localEulerAngles = Vector3.zero;
            previewCapeFilter.transform.localScale = Vector3.one;
        }

        // Apply voxel preview material to all renderers
        if (voxelPreviewMaterial != null)
        {
            // Shared material assignment only. The colors come from the compositor's mesh, not
            // from the material.
            previewHeadRenderer.sharedMaterial = voxelPreviewMaterial;
            previewTorsoRendererShirt.sharedMaterial = voxelPreviewMaterial;
            if (previewCapeRenderer != null)
                previewCapeRenderer.sharedMaterial = voxelPreviewMaterial;
        }

        // Skin tone for preview hands
        var skinColor = VoxelCosmeticsApplier.GetSkinToneColor(headData, headColorDict);
        ApplyHandSkinColor(previewHandLeftRenderer, skinColor);
        ApplyHandSkinColor(previewHandRightRenderer, skinColor);
        ApplyHandSkinColor(GI.playerController.leftHand.handModelRenderer, skinColor);
        ApplyHandSkinColor(GI.playerController.rightHand.handModelRenderer, skinColor);

        // Hat, torso and head icons are untinted; hair, beard and cape icons use their first group
        // color.
        hatPreviewIcon.SetIcon(hatData, null);
        hairPreviewIcon.SetIcon(hairData, GetFirstGroupColor(hairData, hairColorDict));
        beardPreviewIcon.SetIcon(beardData, GetFirstGroupColor(beardData, beardColorDict));
        torsoPreviewIcon.SetIcon(torsoData, null);
        headPreviewIcon.SetIcon(headData, null);

        if (capePreviewIcon != null)
            capePreviewIcon.SetIcon(capeData, GetFirstGroupColor(capeData, capeColorDict));
    }

    private static void AddVoxelLayer(List<VoxelCompositor.CompositeLayer> layers,
                                      VoxelCosmeticData data,
                                      Dictionary<int, Color32> groupColors)
    {
        // Null data adds no layer, so empty slots simply drop out of the composite.
        if (data == null) return;
        layers.Add(new VoxelCompositor.CompositeLayer { data = data, playerGroupColors = groupColors });
    }

    private void ApplyHandSkinColor(MeshRenderer handRenderer, Color32 skinColor)
    {
        // Missing renderers are ignored, which covers optional preview hands.
        if (handRenderer == null) return;
        HandPropertyBlock.SetColor(_baseColorId, skinColor);
        handRenderer.SetPropertyBlock(HandPropertyBlock);
    }

    /// <summary>Gets the first assigned color group color, for preview icon tinting.</summary>
    private static Color? GetFirstGroupColor(VoxelCosmeticData data, Dictionary<int, Color32> groupColors)
    {
        // Group id 1 is the first group. The player's stored color wins, then the first group's
        // default; null means no tint when the cosmetic has no groups.
        if (groupColors != null && groupColors.TryGetValue(1, out Color32 c))
            return c;
        if (data != null && data.colorGroups != null && data.colorGroups.Count > 0)
            return data.colorGroups[0].defaultColor;
        return null;
    }

    private void RefreshHideRoleColorsButton()
    {
        string role = GI.playerController.GetPlayerRole(false);
        // The toggle is shown for any role other than "player". Its label reflects the hidden-role
        // flag.
        if (role != "player")
        {
            buttonHideColorColors.gameObject.SetActive(true);
            var text = "";
            if (GI.playerController.GetPlayerRoleHidden())
            {
                text = "Role Colors Disabled";
            }
            else
            {
                text = "Role Colors Enabled";
            }

            buttonHideColorColors.GetComponentInChildren<TextMeshProUGUI>().text = text;
        }
        else
        {
            buttonHideColorColors.gameObject.SetActive(false);
        }
    }


    /// <summary>
    /// Called by UI buttons: select a cosmetic slot to edit.
    /// </summary>
    public void SetObjectBeingColorEdited(string s)
    {
        // Maps the uppercase slot names sent by UI buttons. Any other string is ignored.
        switch (s)
        {
            case "HEAD":
                SetObjectBeingColorEdited(CosmeticSlot.Head);
                break;
            case "HAT":
                SetObjectBeingColorEdited(CosmeticSlot.Hat);
                break;
            case "HAIR":
                SetObjectBeingColorEdited(CosmeticSlot.Hair);
                break;
            case "BEARD":
                SetObjectBeingColorEdited(CosmeticSlot.Beard);
                break;
            case "TORSO":
                SetObjectBeingColorEdited(CosmeticSlot.Torso);
                break;
            case "CAPE":
                SetObjectBeingColorEdited(CosmeticSlot.Cape);
                break;
        }
    }

    public void SetObjectBeingColorEdited(CosmeticSlot slot)
    {
        // GetSlotJson creates an empty slot entry when the cosmetics JSON lacks one. The color
        // button is enabled only when the resolved cosmetic has color groups.
        _currentObjectBeingColorEdited = slot;

        var slotJson = GetSlotJson(GI.playerController.GetPlayerCosmetics(), slot);
        var activeData = ResolveVoxelSlot(slotJson, slot);

        buttonChangeColor.interactable = activeData != null &&
                                           activeData.colorGroups != null &&
                                           activeData.colorGroups.Count > 0;

        // Shows only buttons whose cosmetic belongs to the selected slot, including buttons that
        // are currently inactive.
        foreach (var button in cosmeticListContent.GetComponentsInChildren<UIChangeMPPlayerLook_VoxelCosmeticButton>(true))
            button.gameObject.SetActive(button.cosmeticData != null && button.cosmeticData.slot == slot);

        // Counts active buttons per category to hide empty sections. For example, a category
        // holding only hats, viewed with Hair selected, has 0 active children, so its header and
        // any buy panel are hidden.
        foreach (var category in _categoryTransforms)
        {
            int activeCount = 0;
            for (int i = 0; i < category.Item3.transform.childCount; i++)
            {
                if (category.Item3.transform.GetChild(i).gameObject.activeSelf)
                    activeCount++;
            }

            category.Item2.gameObject.SetActive(activeCount > 0);
            if (category.Item4 != null)
                category.Item4.gameObject.SetActive(activeCount > 0);
        }

        ForceLayoutRebuild();
    }

    private async Task ForceLayoutRebuild()
    {
        // The yield moves the layout rebuild to a later continuation, after the activation changes
        // above have been applied. Each category layout is rebuilt before the outer list.
        await Task.Yield();
        foreach (var category in _categoryTransforms)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(category.Item3 as RectTransform);
        }

        LayoutRebuilder.ForceRebuildLayoutImmediate(cosmeticListContent as RectTransform);
    }

    /// <summary>
    /// The label shows a placeholder. RefreshHideRoleColorsButton restores the real text on its
    /// next run, either through UpdateModel or every 30 frames.
    /// </summary>
    public void ToggleHideRoleStatus()
    {
        GI.playerController.ToggleHideRoleStatusToCloud();
        buttonHideColorColors.GetComponentInChildren<TextMeshProUGUI>().text = "Please Wait...";
    }

    public void UpdatePlayerCosmeticsToCloud()
    {
        GI.playerController.UpdatePlayerCosmeticsToCloud();
    }

    /// <summary>
    /// Fills the preset swatches for the slot being edited, recreates one button per color group,
    /// and loads the sliders from group 1 or from the part's own color.
    /// </summary>
    public void OpenChangeColorWindow()
    {
        changeColorWindow.gameObject.SetActive(true);

        GI.playerController.GetPlayerCosmetics();
        var activePart = GetCurrentActivePart();
        var voxelData = ResolveVoxelSlot(activePart, _currentObjectBeingColorEdited);

        // Update preset buttons based on the controlling slot type
        var presetColors = voxelDatabase != null
            ? voxelDatabase.GetPresetsForSlot(_currentObjectBeingColorEdited)
            : Array.Empty<Color>();

        // Buttons beyond the preset count turn white. For example, 4 presets and 6 buttons leave
        // the last two white.
        for (int i = 0; i < presetColorButtonImgs.Length; i++)
            presetColorButtonImgs[i].color = i < presetColors.Length ? presetColors[i] : Color.white;

        // Clear old group buttons
        ClearGroupButtons();

        // For each group, id = index + 1. The color used is the saved player color if present,
        // else the database per-group default, else the group's own defaultColor.
        if (voxelData != null && voxelData.colorGroups != null && voxelData.colorGroups.Count > 0)
        {
            var savedColors = activePart?.GetGroupColors();

            // Show group color buttons
            if (groupColorButtonContainer != null)
                groupColorButtonContainer.gameObject.SetActive(true);

            for (int i = 0; i < voxelData.colorGroups.Count; i++)
            {
                var group = voxelData.colorGroups[i];
                int groupId = i + 1;

                // Get current color for this group
                Color currentColor = group.defaultColor;
                if (savedColors != null && savedColors.TryGetValue(groupId, out var savedColor))
                {
                    currentColor = savedColor;
                }
                else
                {
                    // Check JSON default with per-group key fallback
                    currentColor = GetDefaultGroupColor(voxelData, groupId, group.defaultColor);
                }

                if (prefabGroupColorButton != null && groupColorButtonContainer != null)
                {
                    var go = Instantiate(prefabGroupColorButton, groupColorButtonContainer);
                    var btn = go.GetComponent<UIChangeMPPlayerLook_GroupColorButton>();
                    btn.Setup(groupId, group.name, currentColor, this);
                    _spawnedGroupButtons.Add(go);
                }
            }

            // Auto-select first group
            SelectColorGroup(1);
        }
        else
        {
            // No color groups — hide group buttons, no editable color
            if (groupColorButtonContainer != null)
                groupColorButtonContainer.gameObject.SetActive(false);

            // With no groups, the sliders write to the slot's h/s/v fields directly.
            _selectedGroupId = -1;

            // No groups — use the part's own color, or white
            SetSliderColors(activePart != null ? activePart.GetColor() : Color.white);
        }
    }

    /// <summary>
    /// Called when a color group button is selected. Updates slider colors.
    /// </summary>
    public void SelectColorGroup(int groupId)
    {
        _selectedGroupId = groupId;

        var activePart = GetCurrentActivePart();
        var voxelData = ResolveVoxelSlot(activePart, _currentObjectBeingColorEdited);

        // Default: white when there is no matching group
        Color colorToShow = Color.white;

        if (voxelData != null && groupId >= 1 && groupId <= voxelData.colorGroups.Count)
        {
            colorToShow = GetDefaultGroupColor(voxelData, groupId,
                voxelData.colorGroups[groupId - 1].defaultColor);
        }

        var savedColors = activePart?.GetGroupColors();
        if (savedColors != null && savedColors.TryGetValue(groupId, out var savedColor))
        {
            colorToShow = savedColor;
        }

        SetSliderColors(colorToShow);

        // Update group button highlights
        for (int i = 0; i < _spawnedGroupButtons.Count; i++)
        {
            var btn = _spawnedGroupButtons[i].GetComponent<UIChangeMPPlayerLook_GroupColorButton>();
            if (btn != null)
            {
                var button = _spawnedGroupButtons[i].GetComponent<UnityEngine.UI.Button>();
                if (button != null)
                {
                    var colors = button.colors;
                    colors.normalColor = (i + 1 == groupId)
                        ? new Color(0.8f, 0.9f, 1f)
                        : Color.white;
                    button.colors = colors;
                }
            }
        }
    }

    private void ClearGroupButtons()
    {
        // Each spawned button is destroyed and the list cleared, so no stale references remain for
        // UpdateVoxelGroupColorFromSliders.
        for (int i = _spawnedGroupButtons.Count - 1; i >= 0; i--)
            Destroy(_spawnedGroupButtons[i]);
        _spawnedGroupButtons.Clear();
    }

    /// <summary>
    /// Looks up per-group default color by group ID, with fallback to group's defaultColor.
    /// </summary>
    private static Color GetDefaultGroupColor(VoxelCosmeticData data, int groupId, Color fallback)
    {
        if (data.defaultGroupColors != null)
        {
            var entry = data.defaultGroupColors.Find(e => e.g == groupId);
            if (entry != null && !string.IsNullOrEmpty(entry.c))
            {
                if (ColorUtility.TryParseHtmlString(entry.c, out var c))
                    return c;
            }
        }
        return fallback;
    }

    /// <summary>
    /// Converts to HSV in the 0–1 range and scales each channel to 0–255; for example, pure red
    /// gives hue 0, saturation 255, value 255. Each slider is set silently and its handler is then
    /// called by hand. Earlier handlers still see the old values of later sliders, so the complete
    /// color is written by the last handler.
    /// </summary>
    private void SetSliderColors(Color pCol)
    {
        Color.RGBToHSV(pCol, out float hue01, out float sat01, out float val01);
        sliderHue.SetValueWithoutNotify(hue01 * 255);
        OnHueSliderChanged(hue01 * 255);
        sliderSaturation.SetValueWithoutNotify(sat01 * 255);
        OnSaturationSliderChanged(sat01 * 255);
        sliderValue.SetValueWithoutNotify(val01 * 255);
        OnValueSliderChanged(val01 * 255);
    }

    private CosmeticJson GetCurrentActivePart()
    {
        return GetSlotJson(GI.playerController.GetPlayerCosmetics(), _currentObjectBeingColorEdited);
    }

    /// <summary>
    /// With a group selected, the color is rebuilt from all three sliders. Otherwise the truncated
    /// hue is stored in the part's h field. The other two slider gradients receive hue normalized
    /// to 0–1.
    /// </summary>
    public void OnHueSliderChanged(float pVal)
    {
        if (_selectedGroupId > 0)
        {
            UpdateVoxelGroupColorFromSliders();
        }
        else
        {
            GetCurrentActivePart().h = (int)pVal;
        }

        sliderSaturationMaterial.material.SetFloat(_hue, pVal / 255f);
        sliderValueMaterial.material.SetFloat(_hue, pVal / 255f);
        
        UpdateModel();
        MarkCosmeticsDirty();
    }

    /// <summary>
    /// Same flow as the hue handler, storing saturation in s and updating the hue and value
    /// gradients.
    /// </summary>
    public void OnSaturationSliderChanged(float pVal)
    {
        if (_selectedGroupId > 0)
        {
            UpdateVoxelGroupColorFromSliders();
        }
        else
        {
            GetCurrentActivePart().s = (int)pVal;
        }

        sliderHueMaterial.material.SetFloat(_saturation, pVal / 255f);
        sliderValueMaterial.material.SetFloat(_saturation, pVal / 255f);
        
        UpdateModel();
        MarkCosmeticsDirty();
    }

    /// <summary>
    /// Same flow as the hue handler, storing value in v and updating the hue and saturation
    /// gradients.
    /// </summary>
    public void OnValueSliderChanged(float pVal)
    {
        if (_selectedGroupId > 0)
        {
            UpdateVoxelGroupColorFromSliders();
        }
        else
        {
            GetCurrentActivePart().v = (int)pVal;
        }

        sliderHueMaterial.material.SetFloat(_value, pVal / 255f);
        sliderSaturationMaterial.material.SetFloat(_value, pVal / 255f);
        
        UpdateModel();
        MarkCosmeticsDirty();
    }

    /// <summary>
    /// Converts the slider values back to RGB and stores them as "#RRGGBB" under the selected
    /// group; for example, sliders 0, 255, 255 give "#FF0000". The map is also recorded per
    /// cosmetic id (when the id is not 0) so the colors come back when the cosmetic is re-equipped.
    /// </summary>
    private void UpdateVoxelGroupColorFromSliders()
    {
        var active = GetCurrentActivePart();
        if (active == null || _selectedGroupId <= 0) return;

        Color pCol = Color.HSVToRGB(
            sliderHue.value / 255f,
            sliderSaturation.value / 255f,
            sliderValue.value / 255f
        );
        Color32 pCol32 = pCol;

        if (active.groupColors == null)
            active.groupColors = new Dictionary<int, string>();

        active.groupColors[_selectedGroupId] = "#" + ColorUtility.ToHtmlStringRGB(pCol32);

        var cloud = GI.playerController.GetPlayerCosmetics();
        if (cloud != null && active.id != 0)
            cloud.SetOwnedColors(active.id, active.groupColors);

        // Update group button swatch color
        int btnIdx = _selectedGroupId - 1;
        // The swatch button index is the group id minus one, matching the creation order in
        // OpenChangeColorWindow.
        if (btnIdx >= 0 && btnIdx < _spawnedGroupButtons.Count)
        {
            var groupBtn = _spawnedGroupButtons[btnIdx].GetComponent<UIChangeMPPlayerLook_GroupColorButton>();
            if (groupBtn != null)
            {
                groupBtn.UpdateColor(pCol);
            }
        }
    }

    /// <summary>
    /// Drops the remembered colors for this cosmetic and rewrites each group's color from the
    /// database default hex or the group's defaultColor. Reopening the window rebuilds the buttons
    /// and sliders from the new values.
    /// </summary>
    public void ResetCurrentCosmeticColors()
    {
        var cloud = GI.playerController.GetPlayerCosmetics();
        if (cloud == null) return;

        var activePart = GetCurrentActivePart();
        if (activePart == null) return;

        var voxelData = ResolveVoxelSlot(activePart, _currentObjectBeingColorEdited);
        if (voxelData == null) return;

        cloud.SetOwnedColors(activePart.id, null);

        // Repopulate the JSON groupColors with JSON defaults, falling back to voxel defaults
        if (voxelData.colorGroups != null && voxelData.colorGroups.Count > 0)
        {
            var resetDict = new Dictionary<int, string>(voxelData.colorGroups.Count);
            for (int i = 0; i < voxelData.colorGroups.Count; i++)
            {
                int groupId = i + 1;
                var jsonEntry = voxelData.defaultGroupColors?.Find(e => e.g == groupId);
                if (jsonEntry != null && !string.IsNullOrEmpty(jsonEntry.c))
                    resetDict[groupId] = jsonEntry.c;
                else
                    resetDict[groupId] = "#" + ColorUtility.ToHtmlStringRGB(voxelData.colorGroups[i].defaultColor);
            }
            // The reset map always has one entry per color group.
            activePart.groupColors = resetDict;
        }
        else
        {
            // Cosmetics without groups end up with no group colors at all.
            activePart.groupColors = null;
        }

        OpenChangeColorWindow();
        UpdateModel();
        MarkCosmeticsDirty();
    }

    public void EquipVoxelCosmetic(VoxelCosmeticData cosmeticData)
    {
        if (cosmeticData == null) return;

        var cloud = GI.playerController.GetPlayerCosmetics();
        if (cloud == null) return;

        var slotJson = GetSlotJson(cloud, cosmeticData.slot);
        if (slotJson != null)
        {
            // Colors are remembered under the current id before it is overwritten, so switching
            // back can restore them.
            cloud.RememberSlotColors(slotJson); // save colors before replacing id
            slotJson.id = cosmeticData.id;
            slotJson.groupColors = null; // clear back to JSON defaults

            // Re-apply saved colors for this cosmetic if any
            var ownedDict = cloud.GetOwnedColors(cosmeticData.id);
            // A copy of the stored map is assigned, so later edits to the slot do not write into
            // the owned-colors store directly.
            if (ownedDict != null && ownedDict.Count > 0)
                slotJson.groupColors = new Dictionary<int, string>(ownedDict);
        }

        // The color button follows the newly equipped cosmetic, not the slot currently selected
        // for editing.
        buttonChangeColor.interactable = cosmeticData.colorGroups != null &&
                                         cosmeticData.colorGroups.Count > 0;

        UpdateModel();
        MarkCosmeticsDirty();
    }

    /// <summary>
    /// Side effect: a missing slot entry is created empty and stored back into the cosmetics
    /// object. Null cosmetics or an unknown slot return null.
    /// </summary>
    private static CosmeticJson GetSlotJson(CloudCosmeticsJson cosmetics, CosmeticSlot slot)
    {
        if (cosmetics == null) return null;
        return slot switch
        {
            CosmeticSlot.Head => cosmetics.head ??= new CosmeticJson(),
            CosmeticSlot.Hat => cosmetics.hat ??= new CosmeticJson(),
            CosmeticSlot.Hair => cosmetics.hair ??= new CosmeticJson(),
            CosmeticSlot.Beard => cosmetics.beard ??= new CosmeticJson(),
            CosmeticSlot.Torso => cosmetics.torso ??= new CosmeticJson(),
            CosmeticSlot.Cape => cosmetics.cape ??= new CosmeticJson(),
            _ => null
        };
    }

    public void OnPresetColorPress(int pIndex)
    {
        // pIndex is 1-based; pressing preset 1 reads the first swatch image.
        SetSliderColors(presetColorButtonImgs[pIndex - 1].color);
    }

    private void Update()
    {
        var head = GI.playerHeadset;

        var playerController = GI.playerController;
        if (!head || !playerController) return;

        // The heavier window refresh and coin text update run only every 30th frame.
        if (Time.frameCount % 30 == 0)
        {
            RefreshChangeLookWindow();
            RefreshGrandLibraryCoinsDisplay();
        }

        // No need to mirror stuff if we're not viewing the character at all
        if (previewPlayerParent.localScale.x < 0.0001f) return;

        previewPlayerHead.transform.rotation = CalculateMirroredRotation(GI.playerHeadset.rotation);
        previewTorsoFilter.transform.rotation = CalculateMirroredRotation(GI.playerLiving.transform.rotation);

        var playerTorso = playerController.playerNetworkModel.torsoFilter.transform;
        UpdatePlayerPreviewHand(previewPlayerHandLeft.transform, playerController.leftHand, playerTorso);
        UpdatePlayerPreviewHand(previewPlayerHandRight.transform, playerController.rightHand, playerTorso);
    }

    private void UpdatePlayerPreviewHand(Transform previewHand, PlayerHand realPlayerHand, Transform playerTorso)
    {
        var realPlayerHandTransform = realPlayerHand.handModelRenderer.transform;
        // The hand offset from the real torso is mirrored across the plane whose normal is the
        // torso's forward. It is then turned into the torso's local frame and adjusted for the
        // preview area's yaw.
        Vector3 relativeHandToTorso = realPlayerHandTransform.position - playerTorso.position;

        Vector3 reflectionPlane = playerTorso.forward;
        previewHand.localPosition = Quaternion.Inverse(playerTorso.rotation) *           // Handle the players rotation
                                    Quaternion.Euler(0, 45 - prefabBase.eulerAngles.y, 0) * // Handle the rotation of the preview area
                                    CalculateReflectionVector(reflectionPlane, relativeHandToTorso);
        previewHand.rotation = CalculateMirroredRotation(realPlayerHandTransform.rotation);
    }

    private static Vector3 CalculateReflectionVector(Vector3 forward, Vector3 offset)
    {
        // Reflects offset across the plane with unit normal forward, using v − 2(v·n)n. For
        // example, n = (0,0,1) and v = (1,2,3) give (1,2,−3).
        return offset - 2 * RLD.Vector3Ex.Dot(offset, forward) * forward;
    }

    /// <summary>
    /// Extra yaw in degrees added to every mirrored rotation.
    /// </summary>
    public float extraMirrorRotation = 0f;

    private Quaternion CalculateMirroredRotation(Quaternion input)
    {
        // Negating x and w equals the rotation mirrored across the plane normal to the x axis. The
        // result is then turned by a yaw of 45 degrees plus extraMirrorRotation plus the preview
        // base's yaw.
        var mirrorRotation = Quaternion.Euler(0, 45 + extraMirrorRotation + prefabBase.eulerAngles.y, 0);
        return mirrorRotation * new Quaternion(
            input.x * -1f,
            input.y,
            input.z,
            input.w * -1f);
    }

    /// <summary>
    /// The warning text depends on ownership: the plain unsaved message, or the missing-premium
    /// message when an equipped premium cosmetic is not owned.
    /// </summary>
    private void MarkCosmeticsDirty()
    {
        _cosmeticsDirty = true;

        string unsavedChangesTranslationId = HasPurchasedAllEquippedCosmetics()
            ? unsavedCosmeticChangesTranslationId
            : missingPremiumCosmeticChangesTranslationId;

        SetWarningIndicator(true, unsavedChangesTranslationId);
    }

    /// <summary>
    /// Does nothing when clean. With an unowned premium cosmetic equipped, the edits are reverted
    /// instead of saved; otherwise the warning is cleared and the cosmetics are uploaded.
    /// </summary>
    public void FlushCosmeticsToCloud()
    {
        if (!_cosmeticsDirty) return;

        if (!HasPurchasedAllEquippedCosmetics())
        {
            RevertCosmeticChanges();
            return;
        }

        _cosmeticsDirty = false;
        SetWarningIndicator(false);
        UpdatePlayerCosmeticsToCloud();
    }

    private void SetWarningIndicator(bool active, string translationId = null)
    {
        // Activating requires a translation id. Deactivating with a null id leaves the existing
        // text in place.
        if (active && translationId == null)
            throw new ArgumentNullException("translationId cannot be null when active is true!");

        warningIndicator.SetActive(active);
        if (translationId == null) return;

        warningIndicator.GetComponentInChildren<TMPro.TMP_Text>().text =
            LocalizationInterpreter.GetTranslation(translationId);
    }

    /// <summary>
    /// True when every non-null equipped cosmetic is non-premium or its addon is owned; an empty
    /// list gives true. This depends on _premiumAddonManager having been set by
    /// WaitForPlayerDataLoaded.
    /// </summary>
    private bool HasPurchasedAllEquippedCosmetics()
    {
        foreach (var cosmetic in _currentEquippedCosmetics)
        {
            if (cosmetic == null) continue;

            if (!PremiumAddonManager.IsPremiumCosmetic(cosmetic, out var requiredAddon)) continue;

            if (!_premiumAddonManager.OwnsAddon(requiredAddon))
                return false;
        }

        return true;
    }

    private void RevertCosmeticChanges()
    {
        // After invalidation, the preview is re-rendered from whatever GetPlayerCosmetics now
        // returns. Only UpdateModelVoxel runs, so the name tag is untouched, and the equipped list
        // is refilled for later checks.
        GI.playerController.InvalidatePlayerCosmeticsCache();
        UpdateModelVoxel(GI.playerController.GetPlayerCosmetics());

        SetWarningIndicator(false);
        _cosmeticsDirty = false;
    }

    public void CloseChangeColorWindow()
    {
        changeColorWindow.gameObject.SetActive(false);
        // Closing the color window is one of the two points where edits are sent to the cloud.
        FlushCosmeticsToCloud();
    }

    public void ShowBuyCosmeticDialog(VoxelCosmeticData cosmeticData)
    {
        _pendingBuyCosmetic = cosmeticData;
        buyCosmeticDialog.SetActive(true);

        buyCosmeticDialogTitle.text = cosmeticData.displayName;
        buyCosmeticIcon.sprite = cosmeticData.uiIcon;

        // The buy button is disabled and the price recolored when the coin balance is below the
        // price.
        bool canAfford = GI.playerLiving.GrandLibraryCoins >= cosmeticData.price;
        buyCosmeticDialogPrice.text = $"Buy {cosmeticData.price} <sprite=2>";
        buyCosmeticDialogPrice.color = canAfford ? Colors.TEXT_COINS : Color.darkRed;
        buyCosmeticButton.interactable = canAfford;
    }

    public void OnBuyCosmeticConfirmed()
    {
        // Affordability is checked again because the balance may have changed since the dialog
        // opened.
        if (_pendingBuyCosmetic == null) return;
        int price = _pendingBuyCosmetic.price;
        if (GI.playerLiving.GrandLibraryCoins < price) return;

        GI.playerLiving.GrandLibraryCoins -= price;
        // The purchase flag is saved under a key built from the cosmetic id.
        ES3.Save($"cosmetic_purchased_{_pendingBuyCosmetic.id}", true, GI.e3Settings);

        // Equipping happens before CloseBuyCosmeticDialog, because closing clears
        // _pendingBuyCosmetic.
        EquipVoxelCosmetic(_pendingBuyCosmetic);
        RefreshCosmeticButtons();
        CloseBuyCosmeticDialog();

        AudioManager.INSTANCE.PlaySoundLocal("shop_default_buy",
            GI.playerHeadset.transform.position);
    }

    public void CloseBuyCosmeticDialog()
    {
        buyCosmeticDialog.SetActive(false);
        _pendingBuyCosmetic = null;
    }

    private void RefreshCosmeticButtons()
    {
        // Includes inactive buttons, so buttons for slots not being viewed are refreshed as well.
        foreach (var button in cosmeticListContent.GetComponentsInChildren<UIChangeMPPlayerLook_VoxelCosmeticButton>(true))
            button.RefreshState();
    }

    private void OnDisable()
    {
        // Pending edits are sent to the cloud or reverted before the equipped list is cleared.
        FlushCosmeticsToCloud();
        _currentEquippedCosmetics.Clear();
    }
}
