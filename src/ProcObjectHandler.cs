/*
 * Builds vertical wall meshes from stacked textured quads and caches them by dimension.
 * GenerateWallMesh splits the height into a bottom band, a top band and middle bands. Each band
 * comes from CreateQuad plus UVs taken from the generator's atlas start points. The working lists
 * are shared fields that are cleared before each build.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public class ProcObjectHandler : MonoBehaviour
{
    public Dictionary<Vector2Int, Mesh> proceduralWallMeshes = new();
    
    /// <summary>
    /// The cache key is dim, but a new mesh is built from generator.desiredDimensions, so a later
    /// call with the same dim returns the first mesh whatever generator is passed.
    /// </summary>
    public Mesh GetWallWithDimension(Vector2Int dim, ProceduralWallGenerator generator)
    {
        if (proceduralWallMeshes.ContainsKey(dim))
        {
            return proceduralWallMeshes[dim];
        }
        else
        {
            var wallMesh = GenerateWallMesh(generator);
            proceduralWallMeshes.Add(dim, wallMesh);
            return wallMesh;
        }
    }

    private List<Vector3> _verts = new();
    private List<int> _tris = new();
    private List<Vector2> _uvs = new();
    /// <summary>
    /// Equal to 2^-14; it insets every UV corner so sampling stays inside the intended atlas
    /// region.
    /// </summary>
    private float _eps = 0.00006103515625f;
    
    [ContextMenu("SetHeight")]
    
    public Mesh GenerateWallMesh(ProceduralWallGenerator _g)
    {
        // Dividing the dimensions by 16 gives mesh units, and each unit then spans 1/64 of the
        // texture in UV space.
        float width = _g.desiredDimensions.x / 16;

        void AddUVs(Vector2 _start, float _tmpHeight)
        {
            // The corners follow CreateQuad's vertex order, and the first (bottom-left) vertex
            // takes the right-hand u, so the texture is mirrored across the wall.
            _uvs.Add(_start + new Vector2(width / 64f - _eps, _eps));
            _uvs.Add(_start + new Vector2(_eps, _eps));
            _uvs.Add(_start + new Vector2(_eps, _tmpHeight / 64f - _eps));
            _uvs.Add(_start + new Vector2(width / 64f - _eps, _tmpHeight / 64f - _eps));
        }

        float height = _g.desiredDimensions.y / 16;
        _verts.Clear();
        _tris.Clear();
        _uvs.Clear();
        
        // Example: a height of 6 gives a 1-unit bottom at y 0, a 1-unit top at y 5 and one 4-unit
        // middle quad at y 1. A height of 1 or less gives only the bottom quad, and middle quads
        // are at most 4 units tall.
        float bottomHeight = Mathf.Min(height, 1);
        CreateQuad(width, bottomHeight, 0);
        AddUVs(_g.uvStartsBottom, bottomHeight);
        
        // Top Quad
        float topHeight = Mathf.Min(height - 1, 1);
        if (height > 1)
        {
            CreateQuad(width, topHeight , height - topHeight);
            AddUVs(_g.uvStartsTop, topHeight);
        }
        
        // Middle Quads
        float middleHeight = height - 2;
        if (middleHeight > 0)
        {
            for (float i = 0; i < middleHeight; i+=4)
            {
                float currentMiddleHeight = Mathf.Min(middleHeight - i, 4f);
                CreateQuad(width, currentMiddleHeight , bottomHeight + i);
                AddUVs(_g.uvStartsMiddle, currentMiddleHeight);
            }
        }
        
        Mesh tmpMesh = new Mesh();
        tmpMesh.vertices = _verts.ToArray();
        tmpMesh.triangles = _tris.ToArray();
        tmpMesh.uv = _uvs.ToArray();
        tmpMesh.RecalculateBounds();
        tmpMesh.RecalculateNormals();
        return tmpMesh;
    }
    
    private void CreateQuad(float width, float height, float yOffset)
    {
        // v is one below the first new vertex index, so v+1 to v+4 are this quad's corners. The
        // two triangles are (bottom-left, bottom-right, top-right) and (top-right, top-left,
        // bottom-left).
        int v = _verts.Count - 1;
        
        var heightOffset = new Vector3(0, yOffset, 0);
        
        // verts
        _verts.Add(new Vector3(-width / 2, 0, 0) + heightOffset); // bottom left
        _verts.Add(new Vector3(width / 2, 0, 0) + heightOffset);  // bottom right
        _verts.Add(new Vector3(width / 2, height, 0) + heightOffset);   // top right
        _verts.Add(new Vector3(-width / 2, height, 0) + heightOffset);  // top left
        
        // triangles
        /*
        1   4
        [][]
        []
        2 3
        */
        _tris.Add(v+1);
        _tris.Add(v+2);
        _tris.Add(v+3);
        _tris.Add(v+3);
        _tris.Add(v+4);
        _tris.Add(v+1);
    }
}
