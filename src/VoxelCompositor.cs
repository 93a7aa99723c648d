using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Stacks voxel cosmetics (later layers replace earlier ones voxel by voxel, e.g. a hat over hair)
/// and builds one vertex-coloured mesh of the visible voxel faces.
/// </summary>
public static class VoxelCompositor
{
    public class CompositeLayer
    {
        public VoxelCosmeticData data;
        /// <summary>Colour per group id; groups missing here keep the voxel's palette colour.</summary>
        public Dictionary<int, Color32> playerGroupColors;
    }

    private static readonly Vector3Int[] _faceNormals =
    {
        Vector3Int.right, Vector3Int.left, Vector3Int.up, Vector3Int.down, new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1)
    };

    // Corners of each face, counter-clockwise seen from outside, in units of one voxel.
    private static readonly Vector3[][] _faceCorners =
    {
        new[] { new Vector3(1, 0, 0), new Vector3(1, 1, 0), new Vector3(1, 1, 1), new Vector3(1, 0, 1) },
        new[] { new Vector3(0, 0, 1), new Vector3(0, 1, 1), new Vector3(0, 1, 0), new Vector3(0, 0, 0) },
        new[] { new Vector3(0, 1, 0), new Vector3(0, 1, 1), new Vector3(1, 1, 1), new Vector3(1, 1, 0) },
        new[] { new Vector3(0, 0, 1), new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 0, 1) },
        new[] { new Vector3(1, 0, 1), new Vector3(1, 1, 1), new Vector3(0, 1, 1), new Vector3(0, 0, 1) },
        new[] { new Vector3(0, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 0), new Vector3(1, 0, 0) },
    };

    public static Mesh CompositeAndBuild(List<CompositeLayer> layers)
    {
        var grid = new Dictionary<Vector3Int, (Color32 color, bool solid)>();
        float voxelSize = 0f;
        foreach (var layer in layers)
        {
            var data = layer?.data;
            if (data == null || data.voxels == null) continue;
            if (voxelSize <= 0f) voxelSize = data.voxelSize;
            for (int z = 0; z < data.size.z; z++)
            for (int y = 0; y < data.size.y; y++)
            for (int x = 0; x < data.size.x; x++)
            {
                var voxel = data.GetVoxel(x, y, z);
                if (voxel.IsEmpty) continue;
                grid[new Vector3Int(x, y, z) - data.pivot] = (GetVoxelColor(data, voxel, layer.playerGroupColors), voxel.IsSolid);
            }
        }

        var vertices = new List<Vector3>();
        var colors = new List<Color32>();
        var triangles = new List<int>();
        foreach (var pair in grid)
        {
            for (int f = 0; f < 6; f++)
            {
                // A face is hidden only behind a solid neighbour.
                if (grid.TryGetValue(pair.Key + _faceNormals[f], out var neighbour) && neighbour.solid) continue;
                int start = vertices.Count;
                foreach (var corner in _faceCorners[f])
                {
                    vertices.Add(((Vector3)pair.Key + corner) * voxelSize);
                    colors.Add(pair.Value.color);
                }
                triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
                triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
            }
        }

        var mesh = new Mesh { name = "VoxelCosmetic" };
        mesh.vertices = vertices.ToArray();
        mesh.triangles = triangles.ToArray();
        mesh.colors32 = colors.ToArray();
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>
    /// The palette colour, or for a voxel in a colour group the group's colour shifted by the group's
    /// HSV offset for this palette index (hue added, saturation and value multiplied).
    /// </summary>
    private static Color32 GetVoxelColor(VoxelCosmeticData data, CosmeticVoxel voxel, Dictionary<int, Color32> groupColors)
    {
        Color32 baseColor = data.palette != null && voxel.paletteIndex < data.palette.Length ? data.palette[voxel.paletteIndex] : new Color32(255, 255, 255, 255);
        if (voxel.groupId == 0 || groupColors == null || !groupColors.TryGetValue(voxel.groupId, out var groupColor))
            return baseColor;
        int groupIndex = voxel.groupId - 1;
        Vector4 offset = data.colorGroups != null && groupIndex < data.colorGroups.Count
            ? data.colorGroups[groupIndex].GetOffset(voxel.paletteIndex)
            : new Vector4(0, 1, 1, 1);
        Color.RGBToHSV(groupColor, out float h, out float s, out float v);
        h = Mathf.Repeat(h + offset.x, 1f);
        Color result = Color.HSVToRGB(h, Mathf.Clamp01(s * offset.y), Mathf.Clamp01(v * offset.z));
        return result;
    }
}
