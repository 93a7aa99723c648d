using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One voxel cosmetic: its shop data, its voxel grid (palette indices with colour groups) and the
/// colour groups the player can recolour.
/// </summary>
[CreateAssetMenu(fileName = "VoxelCosmetic", menuName = "Scriptable Objects/Voxel Cosmetic")]
public class VoxelCosmeticData : ScriptableObject
{
    public int id;
    public CosmeticSlot slot;
    public string displayName;
    /// <summary>Category the shop lists it under; empty means "default".</summary>
    public string categoryId;
    public int price;
    public bool isBuyable;
    public bool isDefault;
    public Sprite uiIcon;

    [Header("Voxels")]
    /// <summary>Grid size; voxels are stored x first, then y, then z.</summary>
    public Vector3Int size;
    /// <summary>Edge length of one voxel in meters.</summary>
    public float voxelSize = 0.0125f;
    /// <summary>Grid position (in voxels) that sits at the model origin, so layers of one slot line up.</summary>
    public Vector3Int pivot;
    /// <summary>Base colours; index 0 is the empty voxel.</summary>
    public Color32[] palette;
    public CosmeticVoxel[] voxels;

    [Header("Colours")]
    /// <summary>Group ids are the list index plus 1.</summary>
    public List<CosmeticColorGroup> colorGroups = new();
    /// <summary>Per-group default colours ("#RRGGBB"), preferred over the group's own default.</summary>
    public List<GroupColorEntry> defaultGroupColors = new();

    [Header("Torso")]
    /// <summary>How far (in voxels) this torso pushes the cape away from the body.</summary>
    public Vector3 capeOffset;

    public CosmeticVoxel GetVoxel(int x, int y, int z) => voxels[x + size.x * (y + size.y * z)];
}
