using System;

/// <summary>
/// Per-voxel flags of a cosmetic. A solid voxel hides the faces of the voxels touching it.
/// </summary>
[Flags]
public enum VoxelFlags : byte
{
    None = 0,
    Solid = 1
}
