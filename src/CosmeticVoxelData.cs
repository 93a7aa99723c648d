using UnityEngine;
using Unity.Collections;
using System;

/// <summary>
/// Represents a voxel in cosmetic data with color group information.
/// Each voxel has a palette index (for base color), group ID (for network-synced colors),
/// and flags (for lighting/material effects).
/// </summary>
[Serializable]
public struct CosmeticVoxel
{
    public byte paletteIndex;
    public byte groupId;
    public VoxelFlags flags;
    
    /// <summary>
    /// Palette index 0 is reserved to mean empty, whatever the flags say.
    /// </summary>
    public bool IsEmpty => paletteIndex == 0;
    public bool IsSolid => (flags & VoxelFlags.Solid) != 0;
}

/// <summary>
/// Serializable color group definition for cosmetics.
/// Each group represents a region of the cosmetic that can have its color adjusted independently.
/// </summary>
[Serializable]
public class CosmeticColorGroup
{
    public string name;
    public Color32 defaultColor;
    
    /// <summary>
    /// HSV offsets for each palette index. Xyzw format: [hueOffset, satMult, valMult, 1].
    /// </summary>
    public Vector4[] paletteHsvOffsets;
    
    public Vector4 GetOffset(byte paletteIndex)
    {
        // Indices without an entry get the identity offset: no hue shift, saturation and value
        // multiplied by 1.
        if (paletteHsvOffsets == null || paletteIndex >= paletteHsvOffsets.Length)
            return new Vector4(0, 1, 1, 1);
        return paletteHsvOffsets[paletteIndex];
    }
    
    public void SetOffset(byte paletteIndex, Vector4 offset)
    {
        int oldLength = paletteHsvOffsets == null ? 0 : paletteHsvOffsets.Length;
        if (paletteHsvOffsets == null)
        {
            // The array is sized to fit exactly up to the given index; for example index 5 on a
            // null array gives length 6.
            paletteHsvOffsets = new Vector4[paletteIndex + 1];
        }
        if (paletteIndex >= paletteHsvOffsets.Length)
        {
            // When the array grows, the new slots in between are filled with the identity
            // offset that GetOffset returns for out-of-range indices.
            Array.Resize(ref paletteHsvOffsets, paletteIndex + 1);
        }
        for (int i = oldLength; i < paletteIndex; i++)
            paletteHsvOffsets[i] = new Vector4(0, 1, 1, 1);
        paletteHsvOffsets[paletteIndex] = offset;
    }
}
