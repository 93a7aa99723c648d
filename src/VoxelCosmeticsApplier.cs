using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds a player's head, torso and cape meshes from their equipped voxel cosmetics and colours.
/// </summary>
public class VoxelCosmeticsApplier : MonoBehaviour
{
    private static readonly int _baseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly Color32 _fallbackSkinTone = new Color32(255, 255, 255, 255);

    public VoxelCosmeticsDatabase database;

    [Header("Targets")]
    public MeshFilter headFilter;
    public MeshFilter torsoFilter;
    public MeshFilter capeFilter;
    [Tooltip("Copies shown to the local player's own camera (optional).")]
    public MeshFilter visibleTorsoFilter;
    public MeshFilter visibleCapeFilter;
    [Tooltip("Moved by the torso's cape offset; the cape filter itself when empty.")]
    public Transform capeOffsetTarget;
    [Tooltip("Renderers tinted with the head's skin tone (hands).")]
    public MeshRenderer[] skinRenderers;

    private Transform _cachedCapeOffsetTarget;
    private Vector3 _capeOffsetTargetBaseLocalPosition;
    private MaterialPropertyBlock _skinPropertyBlock;

    public void ApplyVoxelModel(CloudCosmeticsJson cosmetics)
    {
        if (cosmetics == null || database == null) return;

        var head = Resolve(cosmetics.head, CosmeticSlot.Head);
        var hat = Resolve(cosmetics.hat, CosmeticSlot.Hat);
        var hair = Resolve(cosmetics.hair, CosmeticSlot.Hair);
        var beard = Resolve(cosmetics.beard, CosmeticSlot.Beard);
        var torso = Resolve(cosmetics.torso, CosmeticSlot.Torso);
        var cape = Resolve(cosmetics.cape, CosmeticSlot.Cape);

        var headColors = BuildGroupColors(cosmetics.head, head);
        // Head first, then hair, beard and hat on top, as in the look screen's preview.
        var headMesh = Build((head, headColors), (hair, BuildGroupColors(cosmetics.hair, hair)),
            (beard, BuildGroupColors(cosmetics.beard, beard)), (hat, BuildGroupColors(cosmetics.hat, hat)));
        var torsoMesh = Build((torso, BuildGroupColors(cosmetics.torso, torso)));
        var capeMesh = cape != null ? Build((cape, BuildGroupColors(cosmetics.cape, cape))) : null;

        if (headFilter) headFilter.sharedMesh = headMesh;
        if (torsoFilter) torsoFilter.sharedMesh = torsoMesh;
        if (visibleTorsoFilter) visibleTorsoFilter.sharedMesh = torsoMesh;
        if (capeFilter) capeFilter.sharedMesh = capeMesh;
        if (visibleCapeFilter) visibleCapeFilter.sharedMesh = capeMesh;

        Transform offsetTarget = capeOffsetTarget ? capeOffsetTarget : capeFilter ? capeFilter.transform : null;
        if (offsetTarget)
        {
            // The base position is taken once per target, so repeated applies do not stack offsets.
            if (_cachedCapeOffsetTarget != offsetTarget)
            {
                _cachedCapeOffsetTarget = offsetTarget;
                _capeOffsetTargetBaseLocalPosition = offsetTarget.localPosition;
            }
            offsetTarget.localPosition = _capeOffsetTargetBaseLocalPosition + GetCapeOffsetMeters(torso);
        }

        if (skinRenderers == null) return;
        _skinPropertyBlock ??= new MaterialPropertyBlock();
        _skinPropertyBlock.SetColor(_baseColorId, GetSkinToneColor(head, headColors));
        foreach (var skinRenderer in skinRenderers)
            if (skinRenderer) skinRenderer.SetPropertyBlock(_skinPropertyBlock);
    }

    private VoxelCosmeticData Resolve(CosmeticJson slotJson, CosmeticSlot slot)
    {
        // An id of another slot is ignored, as in the look screen.
        var specific = slotJson != null ? database.GetById(slotJson.id) : null;
        return specific != null && specific.slot == slot ? specific : database.GetDefault(slot);
    }

    private static Mesh Build(params (VoxelCosmeticData data, Dictionary<int, Color32> colors)[] layers)
    {
        var list = new List<VoxelCompositor.CompositeLayer>();
        foreach (var layer in layers)
            if (layer.data != null) list.Add(new VoxelCompositor.CompositeLayer { data = layer.data, playerGroupColors = layer.colors });
        return VoxelCompositor.CompositeAndBuild(list);
    }

    /// <summary>
    /// Colour of each group (id = index + 1): the player's saved colour, else the cosmetic's default
    /// for the group, else the group's own default colour. Null for a cosmetic without groups.
    /// </summary>
    public static Dictionary<int, Color32> BuildGroupColors(CosmeticJson slotJson, VoxelCosmeticData data)
    {
        if (data == null || data.colorGroups == null || data.colorGroups.Count == 0) return null;
        var saved = slotJson?.GetGroupColors();
        var result = new Dictionary<int, Color32>(data.colorGroups.Count);
        for (int i = 0; i < data.colorGroups.Count; i++)
        {
            int groupId = i + 1;
            if (saved != null && saved.TryGetValue(groupId, out var savedColor))
            {
                result[groupId] = savedColor;
                continue;
            }
            var entry = data.defaultGroupColors?.Find(e => e.g == groupId);
            result[groupId] = entry != null && ColorUtility.TryParseHtmlString(entry.c, out var defaultColor)
                ? (Color32)defaultColor
                : data.colorGroups[i].defaultColor;
        }
        return result;
    }

    /// <summary>
    /// The head's skin colour: its group named "skin" (else its first group), else its first palette
    /// colour, else white.
    /// </summary>
    public static Color32 GetSkinToneColor(VoxelCosmeticData headData, Dictionary<int, Color32> headColors)
    {
        if (headData == null) return _fallbackSkinTone;
        if (headData.colorGroups != null && headData.colorGroups.Count > 0)
        {
            int index = headData.colorGroups.FindIndex(g => string.Equals(g.name, "skin", System.StringComparison.OrdinalIgnoreCase));
            int groupId = (index < 0 ? 0 : index) + 1;
            if (headColors != null && headColors.TryGetValue(groupId, out var c)) return c;
            return headData.colorGroups[groupId - 1].defaultColor;
        }
        return headData.palette != null && headData.palette.Length > 1 ? headData.palette[1] : _fallbackSkinTone;
    }

    /// <summary>The torso's cape offset converted from voxels to meters (zero without a torso).</summary>
    public static Vector3 GetCapeOffsetMeters(VoxelCosmeticData torsoData)
    {
        return torsoData == null ? Vector3.zero : torsoData.capeOffset * torsoData.voxelSize;
    }
}
