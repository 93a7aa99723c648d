using UnityEngine;

/// <summary>
/// A wall piece whose mesh is built for its size: the generator sets desiredDimensions (in 1/16
/// units) after placing it, and Start takes the matching mesh from the ProcObjectHandler, which
/// builds and caches one per size with these UV starts.
/// </summary>
public class ProceduralWallGenerator : MonoBehaviour
{
    public Vector2Int desiredDimensions;
    public Vector2 uvStartsTop;
    public Vector2 uvStartsMiddle;
    public Vector2 uvStartsBottom;

    private void Start()
    {
        ProcObjectHandler lHandler = ModdingHandlerRooms.INSTANCE ? ModdingHandlerRooms.INSTANCE.procObjectHandler : GameHandler.INSTANCE ? GameHandler.INSTANCE.procObjectHandler : null;
        if (!lHandler || desiredDimensions.x <= 0 || desiredDimensions.y <= 0) return;

        Mesh lMesh = lHandler.GetWallWithDimension(desiredDimensions, this);
        if (TryGetComponent(out MeshFilter lFilter)) lFilter.sharedMesh = lMesh;
        if (TryGetComponent(out MeshCollider lCollider)) lCollider.sharedMesh = lMesh;
    }
}
