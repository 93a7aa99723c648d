/*
 * Gives a networked player its cosmetic look and hides parts of its body from the owning player's
 * own camera. On spawn it finds the parent PlayerController, applies default cosmetics, then
 * applies them again whenever the controller raises its server-info-loaded event. When this
 * instance has state authority, the shirt, cape and face move to a camera-invisible layer, the tag
 * is turned off, and separate visible torso objects follow the graphics setting. Cosmetics are
 * applied only through the voxel applier.
 */
using UnityEngine;

public class PlayerNetworkModel : ADVRNetworkBehaviour
{
    [Header("References")] public MeshFilter torsoFilter;
    public MeshRenderer faceRenderer;
    public MeshRenderer torsoRendererShirt;
    public MeshRenderer capeRenderer;
    public MeshRenderer visibleBodyTorsoRendererShirt;
    public MeshRenderer visibleCapeRenderer;
    public GameObject localPlayerTag;

    [Header("Prefabs")] public Material baseMaterial;
    public Mesh headScalp;
    public Mesh headBase;

    [Header("Voxel Cosmetics")]
    [Tooltip("When assigned, voxel cosmetics will be used instead of mesh-based cosmetics.")]
    public VoxelCosmeticsApplier voxelApplier;

    private static readonly int _baseColor = Shader.PropertyToID("_BaseColor");
    private PlayerController _playerController;

    private static int InvisibleToCameraLayer => LayerMask.NameToLayer("InvisibleToCamera");

    public override void Spawned()
    {
        base.Spawned();

        _playerController = GetComponentInParent<PlayerController>();

        // Gives the model a look right away; the server-info handler replaces it once real
        // cosmetics load.
        ApplyModel(_playerController.GetPlayerDefaultCosmeticsWhenNoConnection());

        _playerController.OnPlayerServerInfoLoaded += OnPlayerServerInfoLoaded;

        if (!HasStateAuthority) return;

        HideBodyPartsForLocalPlayer();
        localPlayerTag.SetActive(false);
        // False unless GI is initialized, a main menu exists and the setting returns true.
        var visible = GI.initialized && GI.mainMenu && GI.mainMenu.settingsObject.IsGraphicsBodyVisible();
        ToggleTorsoToCameraVisible(visible);
    }

    private void OnPlayerServerInfoLoaded()
    {
        ApplyModel(_playerController.GetPlayerCosmetics());
    }

    private void HideBodyPartsForLocalPlayer()
    {
        HideBodyPart(torsoRendererShirt);
        HideBodyPart(capeRenderer);
        HideBodyPart(faceRenderer);
    }

    private void LateUpdate()
    {
        //emergency hovering in the case the player static hovering is not moving
        transform.position = transform.parent.position + transform.parent.transform.up * -0.3f;
    }

    public void ToggleTorsoToCameraVisible(bool visible)
    {
        ToggleVisibleTorsoObject(visibleBodyTorsoRendererShirt.gameObject, visible);
        ToggleVisibleTorsoObject(visibleCapeRenderer.gameObject, visible);
    }

    private static void ToggleVisibleTorsoObject(GameObject gameObject, bool visible)
    {
        gameObject.SetActive(visible);
    }

    private static void HideBodyPart(MeshRenderer mesh)
    {
        // Sets the layer only on this renderer's GameObject, not on its children.
        mesh.gameObject.layer = InvisibleToCameraLayer;
    }

    public void ApplyModel(CloudCosmeticsJson cosmeticsJson)
    {
        // A null input keeps the current look.
        if (cosmeticsJson == null) return;

        // ---- Voxel Cosmetics (replaces mesh system) ----
        if (voxelApplier != null && voxelApplier.database != null)
        {
            voxelApplier.ApplyVoxelModel(cosmeticsJson);
            return;
        }

        // No voxel system configured — nothing to apply.
        ADVRLogger.LogError(
            "PlayerNetworkModel: voxelApplier is not configured! Cannot apply cosmetics.",
            null);
    }
}
