/*
 * Chooses the mesh whose configured height best matches the rise from this tile to its highest
 * non-empty neighbor, and applies that mesh to both the renderer and the collider.
 */
using System;
using UnityEngine;
using System.Linq;
using static RoomCreator;
using UnityEngine.Rendering;
public class ModelHeightTileAdjuster : MonoBehaviour
{
    public HeightToModel[] heightToModels;
    public MeshFilter meshFilter;
    public MeshCollider meshCollider;
    private void Start()
    {
        // Tiles are four world units apart, so a position of 10.2 maps to tile 3.
        Vector2Int _tileCoords = new Vector2Int(Mathf.RoundToInt(transform.position.x / 4f), Mathf.RoundToInt(transform.position.z / 4f));
        var lThisGenerator = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position);
        var lTile = lThisGenerator.TileAt(_tileCoords);
        var _neighbors = lThisGenerator.GetNeighboringTiles(_tileCoords).Where(x => !lThisGenerator.IsEmptyOrBlocked(x.Item1));
        float lTileHeightDiff = _neighbors.Max(x => x.Item1.GetGroundOffset()) - lTile.GetGroundOffset();
        // The closest height wins, and OrderBy is stable, so with a difference of 1.5 and heights
        // 1 and 2 the earlier entry in the array is chosen.
        var lAdjustedModel = heightToModels.OrderBy(h => Mathf.Abs(h.height - lTileHeightDiff)).First();
        meshCollider.sharedMesh = meshFilter.sharedMesh = lAdjustedModel.model;
    }

    [Serializable]
    public class HeightToModel
    {
        public float height;
        public Mesh model;
    }
}
