using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// This script is designed to create a 3D mesh-based item (or entity) from a 2D sprite in Unity. 
/// It generates a quad mesh for each non-transparent pixel in the sprite, creating a pixelated or blocky appearance when applied to a 3D object. 
/// The script supports different materials, lighting, and options for customizing sprite alignment, scaling, and item behaviour.
/// 
/// Can be used e.g. for enemies that use 2D sprites, a pixelated ground, ...,
/// to create immersive 3D models without re-sculpting it as a 3D model. 
/// For large models, however, it is recommended to use a dynamically batched sprite shader.
/// </summary>
public class ItemCreator : MonoBehaviour {

    // CONFIG
    [Header("Configuration")]
    public Material sourceMaterial;           // Source material
    public Material sourceMaterialTransparent;// Same as source material but can be tinted
    public Sprite sprite;                     // Sprite to convert to 3D model
    public bool centerSpriteX = true;         // Center sprite on X-axis
    public bool rightAlignSpriteX;            // Align sprite to the right on X-axis
    public bool upAlignSpriteY;               // Align sprite to the top on Y-axis
    public bool centerSpriteY;                // Center sprite on Y-axis
    public bool applyToMeshCollider = true;   // Update mesh collider to match new mesh (removing any manually added triggerboxes is recommended if this is enabled)
    public bool generateOnStart;              // Regenerate item on start of gameplay (not recommended) if not destroying on awake
    public MeshFilter overrideMeshFilter;     // If not null and sprite should be used in multiple locations, allows assigning new location to be changed by code
    public bool ignoreScaling;

    // VARIANCE
    private float _basePixelUnit = 0.03125f;        // The base size of pixel units, used for scaling the sprite mesh
    /// <summary>
    /// Sprites larger than 30 px on either side are scaled so their longest side covers 23 base
    /// pixels. For a 64 px sprite, pixelUnits = 0.03125*23/64 ≈ 0.0112, and the longest side is
    /// 0.71875 units.
    /// </summary>
    private float _spriteSizeThreshold = 30.0f;   // Threshold for resizing sprite based on initial pixel size
    private float _targetSpriteDimension = 23.0f;    // Desired maximum width/height of the sprite before rescaling

    // DATA
    [HideInInspector] public Texture2D _texture;      // Texture from the sprite
    MeshFilter _meshFilter;                   // REference to the mesh filter on the item
    List<Vector3> _verts = new List<Vector3>(); // List of vertices for the mesh
    List<int> _tris = new List<int>();        // List of triangle indices for the mesh    
    List<Vector2> _uvs = new List<Vector2>(); // List of UVs for the mesh
    bool _isTransparent;                      // Determines if the sprite should be applied as transparent

    /// <summary>
    /// Called when the script is first initialized (or regenerated). 
    /// Optionally generate the mesh.
    /// </summary>
    public virtual void Start() {
        if(generateOnStart) CreateItemMesh();
    }

    /// <summary>
    /// Generates item meshes for all ItemCreator instances below the root of this object's hierarchy.
    /// </summary>
    [ContextMenu("Create Item Mesh (All in Scene)")]
    public virtual void CreateItemMeshAllInScene() {
        ItemCreator[] item_list = transform.root.GetComponentsInChildren<ItemCreator>();

        for(int i = 0; i < item_list.Length; i++)
            item_list[i].CreateItemMesh();
    }

    /// <summary>
    /// Creates the item mesh by generating a texture from the sprite's pixels. 
    /// Each pixel in the texture corresponds to a quad in the 3D mesh.
    /// Call update, when manually changing anything.
    /// </summary>
    [ContextMenu("Create Item Mesh")]
    public virtual void CreateItemMesh() {

        // CREATE TEXTURE
        _texture = new Texture2D(Mathf.RoundToInt(sprite.rect.width), Mathf.RoundToInt(sprite.rect.height)) {
            filterMode = FilterMode.Point
        };

        for(int x = 0; x < Mathf.RoundToInt(sprite.rect.width); x++) {
            for(int y = 0; y < Mathf.RoundToInt(sprite.rect.height); y++) {
                // Copies only the sprite's rect out of its source texture. Reading pixels requires
                // Read/Write to be enabled on that texture.
                _texture.SetPixel(x, y, sprite.texture.GetPixel(Mathf.RoundToInt(sprite.rect.x + x), Mathf.RoundToInt(sprite.rect.y + y)));
            }
        }
        UpdateItemMesh();
    }

    /// <summary>
    /// Finalizes setup on the texture apply function and creates the mesh on the mesh filter
    /// </summary>
    public void UpdateItemMesh() {
        _texture.Apply();

        // When an override filter is set, the mesh and material go there instead of to this
        // object.
        _meshFilter = overrideMeshFilter ? overrideMeshFilter : GetComponent<MeshFilter>();
        GenerateMesh();
    }

    public void SetTransparent(bool transparent = true, float alpha = 0.5f) {
        _isTransparent = transparent;

        UpdateItemMesh();

        MeshRenderer renderer = overrideMeshFilter ? overrideMeshFilter.GetComponent<MeshRenderer>() : GetComponent<MeshRenderer>();
        if(renderer && transparent) {
            // renderer.material gives this renderer its own material instance, so the alpha change
            // does not affect other objects.
            Material mat = renderer.material;
            Color color = mat.color;
            color.a = alpha; 
            mat.color = color;
        }
    }

    /// <summary>
    /// Creates a quad on a given position and calculates the UV coords the quad is using
    /// </summary>
    /// <param name="pos">Position of quad</param>
    /// <param name="width">Size of quad in width</param>
    /// <param name="height">Size of quad in height</param>
    /// <param name="flipped">If the mesh should be flipped upside down</param>
    /// <param name="quer">Vertical, Horizontal, Lateral orientation</param>
    /// <param name="uvOffset">UV offset</param>
    /// <param name="scale">Size of one pixel unit</param>
    void CreateQuad(Vector3 pos, float width, float height, bool flipped, int quer, Vector3 uvOffset, float scale) {

        // x is the last existing vertex index, so the triangles below use x+1 to x+4, the four
        // vertices added by this call.
        int x = _verts.Count - 1;

        // UV calculations
        float wx = 1f / width;
        float wy = 1f / height;

        // Vertices are made accordingly how they need to be rotated
        if(flipped) {
            if(quer == 1) {
                _verts.Add(new Vector3(scale, 0, scale) + pos * scale);
                _verts.Add(new Vector3(scale, 0, 0) + pos * scale);
                _verts.Add(new Vector3(0, 0, 0) + pos * scale);
                _verts.Add(new Vector3(0, 0, scale) + pos * scale);
            } else if(quer == 0) {
                _verts.Add(new Vector3(scale, scale, 0) + pos * scale);
                _verts.Add(new Vector3(scale, 0, 0) + pos * scale);
                _verts.Add(new Vector3(0, 0, 0) + pos * scale);
                _verts.Add(new Vector3(0, scale, 0) + pos * scale);
            } else if(quer == 2) {
                _verts.Add(new Vector3(scale, scale, 0) + pos * scale);
                _verts.Add(new Vector3(scale, 0, 0) + pos * scale);
                _verts.Add(new Vector3(scale, 0, scale) + pos * scale);
                _verts.Add(new Vector3(scale, scale, scale) + pos * scale);
            }
        } else {
            if(quer == 1) {
                _verts.Add(new Vector3(0, 0, 0) + pos * scale);
                _verts.Add(new Vector3(scale, 0, 0) + pos * scale);
                _verts.Add(new Vector3(scale, 0, scale) + pos * scale);
                _verts.Add(new Vector3(0, 0, scale) + pos * scale);
            } else if(quer == 0) {
                _verts.Add(new Vector3(0, 0, 0) + pos * scale);
                _verts.Add(new Vector3(scale, 0, 0) + pos * scale);
                _verts.Add(new Vector3(scale, scale, 0) + pos * scale);
                _verts.Add(new Vector3(0, scale, 0) + pos * scale);
            } else if(quer == 2) {
                _verts.Add(new Vector3(scale, 0, scale) + pos * scale);
                _verts.Add(new Vector3(scale, 0, 0) + pos * scale);
                _verts.Add(new Vector3(scale, scale, 0) + pos * scale);
                _verts.Add(new Vector3(scale, scale, scale) + pos * scale);
            }
        }

        // The u coordinate comes from pos.y over width and the v coordinate from pos.x over
        // height. This matches GenerateMesh, where x counts rows and y counts columns.
        float py = pos.y / width + 1f / width + uvOffset.y / width;
        float px = pos.x / height + 1f / height + uvOffset.x / height;
        // Each corner is inset by 0.01 of a texel in UV space so the quad samples only from inside
        // its own texel.
        float offsetPx = 0.01f;
        float offsetU = offsetPx * wx;
        float offsetV = offsetPx * wy;

        _uvs.Add(new Vector2(py - wx + offsetU, px - offsetV));
        _uvs.Add(new Vector2(py - wx + offsetU, px - wy + offsetV));
        _uvs.Add(new Vector2(py - offsetU, px - wy + offsetV));
        _uvs.Add(new Vector2(py - offsetU, px - offsetV));

        _tris.Add(x + 1);
        _tris.Add(x + 2);
        _tris.Add(x + 3);
        _tris.Add(x + 3);
        _tris.Add(x + 4);
        _tris.Add(x + 1);
    }

    /// <summary>
    /// Iterates over each pixel in the texture, creates a quad for non-transparent pixels, and applies the texture and material.
    /// </summary>
    void GenerateMesh() {
        _verts.Clear();
        _tris.Clear();
        _uvs.Clear();

        float pixelUnits = _basePixelUnit;

        // Resizing sprite size if above threshold
        if(
           !ignoreScaling 
           && (sprite.rect.width > _spriteSizeThreshold || sprite.rect.height > _spriteSizeThreshold)
        ) {
            pixelUnits = _basePixelUnit * (_targetSpriteDimension / Mathf.Max(sprite.rect.width, sprite.rect.height));
        }


        Color32[] pixels = _texture.GetPixels32();
        int pixelIndex = -1;
        List<Vector2> pixelList = new List<Vector2>(); // To keep track of all pixels with a generated mesh

        // The outer loop runs over rows and the inner loop over columns, matching the row-major
        // order of GetPixels32. pixelIndex is therefore always x*width + y.
        for(int x = 0; x < _texture.height; x++) {
            for(int y = 0; y < _texture.width; y++) {
                pixelIndex++;

                if(pixels[pixelIndex].a > 0) {  // Non-transparent pixel check
                    pixelList.Add(new Vector2(x, y));

                    CreateQuad(new Vector3(x, y), _texture.width, _texture.height, false, 0, Vector3.zero, pixelUnits);
                    // The back face sits one pixel unit behind the front face, with flipped
                    // winding, so each pixel becomes a slab visible from both sides.
                    CreateQuad(new Vector3(x, y, -1), _texture.width, _texture.height, true, 0, Vector3.zero, pixelUnits);
                }
            }
        }

        // Check neighboring pixels to create edge quads if adjacent pixels are transparent
        foreach(var pixel in pixelList) {
            int x = (int)pixel.x;
            int y = (int)pixel.y;

            // Check if a side quad can be created in all four cardinal directions (if neighboring pixel is transparent)
            y++;
            // Side faces are built only where the neighbour is transparent or outside the texture,
            // so faces between two opaque pixels are never generated.
            int i = x * _texture.width + y;
            if(y >= _texture.width || i < pixels.Length && pixels[i].a <= 0) {
                CreateQuad(new Vector3(x, y, -1), _texture.width, _texture.height, true, 1, new Vector3(0, -1, 0), pixelUnits);
            }
            y--; y--;
            i = x * _texture.width + y;
            if(y < 0 || i < pixels.Length && pixels[i].a <= 0) {
                CreateQuad(new Vector3(x, y + 1, -1), _texture.width, _texture.height, false, 1, new Vector3(0, 0, 0), pixelUnits);
            }
            y++;
            x--;
            i = x * _texture.width + y;
            // A negative index means the pixel is in the first row, which is treated as an edge.
            if(i < 0 || i < pixels.Length && pixels[i].a <= 0) {
                CreateQuad(new Vector3(x, y, -1), _texture.width, _texture.height, true, 2, new Vector3(1, 0, 0), pixelUnits);
            }

            x++; x++;
            i = x * _texture.width + y;
            // An index past the end means the pixel is in the last row, which is treated as an
            // edge.
            if(i >= pixels.Length || i < pixels.Length && pixels[i].a <= 0) {
                CreateQuad(new Vector3(x - 1, y, -1), _texture.width, _texture.height, false, 2, new Vector3(0, 0, 0), pixelUnits);
            }
            x--;
        }

        // Apply material to mesh
        Material mat = new Material(_isTransparent ? sourceMaterialTransparent : sourceMaterial) {
            mainTexture = _texture
        };

        if(overrideMeshFilter) {
            overrideMeshFilter.GetComponent<MeshRenderer>().material = mat;
        } else {
            GetComponent<MeshRenderer>().material = mat;
        }

        // Adjust mesh data
        Vector3 rotationPivot = Vector3.zero;
        // After this rotation, sprite width runs along z and height along y, which is why the
        // alignment shifts below use those axes.
        Vector3 rotationOffset = new Vector3(0f, -90, 90);
        Quaternion rotation = new Quaternion();
        rotation.eulerAngles = rotationOffset;

        for(int i = 0; i < _verts.Count; i++) {
            // Rotate verts
            _verts[i] = rotation * (_verts[i] - rotationPivot) + rotationPivot;

            if(centerSpriteX) _verts[i] += new Vector3(0, 0, sprite.rect.width * 0.5f * pixelUnits);             //Center horizontally
            if(rightAlignSpriteX) _verts[i] += new Vector3(0, 0, sprite.rect.width * 1f * pixelUnits);            //Align right
            if(centerSpriteY) _verts[i] -= new Vector3(0, sprite.rect.height * 0.5f * pixelUnits, 0);            //Center vertically
            if(upAlignSpriteY) _verts[i] -= new Vector3(0, sprite.rect.height * 1f * pixelUnits, 0);            //Align upwards

            _verts[i] += new Vector3(-0.5f * pixelUnits, 0, 0);
        }

        Mesh mesh = new Mesh {
            indexFormat = _verts.Count > ushort.MaxValue ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16,
            vertices = _verts.ToArray(),
            triangles = _tris.ToArray(),
            uv = _uvs.ToArray()
        };

        // Bounds and normals are recalculated after all vertices reach their final positions.
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        _meshFilter.mesh = mesh;

        // The collider is updated only if a MeshCollider already exists. None is added.
        if(applyToMeshCollider) {
            if(overrideMeshFilter) {
                if(overrideMeshFilter.GetComponent<MeshCollider>()) {
                    overrideMeshFilter.GetComponent<MeshCollider>().sharedMesh = mesh;
                }
            } else {
                MeshCollider coll = GetComponent<MeshCollider>();
                if(coll) {
                    coll.sharedMesh = mesh;
                }
            }
        }
    }
}
