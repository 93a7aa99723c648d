/*
 * Picks one of four ceiling meshes and a Y rotation for this ceiling piece from the generator's
 * tile data, then copies the mesh to the collider. A side counts as open when the neighbour tile
 * is empty or blocked, or when its ceiling offset differs from this tile's. The number and
 * arrangement of open sides choose the mesh, and open diagonals turn a fully enclosed tile into an
 * outer corner. It runs in Start and can be rerun from the context menu.
 */
using System.Linq;
using UnityEngine;

public class BumpyCeilAdjuster : MonoBehaviour {
    public Mesh meshStraight;
    public Mesh meshCorner;
    public Mesh meshCeilingBasic;
    public Mesh meshOuterCorner;
    public MeshCollider meshCollider;
    public MeshFilter meshFilter;
    public bool printHelperStatements;

    private void Start() {
        AdjustCeil();
    }

    [ContextMenu("Adjust Ceil")]
    private void AdjustCeil() {
        WorldGeneratorEvolved generatorEvolved = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position);
        // Tiles are 4 units wide, so position (9.8, y, -6.1) maps to tile (2, -2).
        Vector2Int tilePosition = new Vector2Int(Mathf.RoundToInt(transform.position.x/4), Mathf.RoundToInt(transform.position.z/4));
        var neighboringTiles = generatorEvolved.GetNeighboringTiles(tilePosition);
        RoomCreator.RoomFile.TileInRoom myRoomTile = generatorEvolved.GetTileAtRealPos(transform.position);

        // Filler tiles get the plain mesh and return before the rotation reset, keeping their
        // current rotation.
        if (myRoomTile.isFillerTile) {
            meshFilter.sharedMesh = meshCeilingBasic;
            meshCollider.sharedMesh = meshFilter.sharedMesh;
            return;
        }

        // Neighbour indices 0 to 3 are used as left, right, up and down.
        bool isLeftEmptyOrNotMatching = generatorEvolved.IsEmptyOrBlocked(neighboringTiles[0].Item1.tileId) ||
                                      neighboringTiles[0].Item1.GetCeilOffset() != myRoomTile.GetCeilOffset();

        bool isRightEmptyOrNotMatching = generatorEvolved.IsEmptyOrBlocked(neighboringTiles[1].Item1.tileId) ||
                                       neighboringTiles[1].Item1.GetCeilOffset() != myRoomTile.GetCeilOffset();

        bool isUpEmptyOrNotMatching = generatorEvolved.IsEmptyOrBlocked(neighboringTiles[2].Item1.tileId) ||
                                    neighboringTiles[2].Item1.GetCeilOffset() != myRoomTile.GetCeilOffset();

        bool isDownEmptyOrNotMatching = generatorEvolved.IsEmptyOrBlocked(neighboringTiles[3].Item1.tileId) ||
                                      neighboringTiles[3].Item1.GetCeilOffset() != myRoomTile.GetCeilOffset();

        if (printHelperStatements) {
            print($"left {generatorEvolved.IsEmptyOrBlocked(neighboringTiles[0].Item1.tileId)} {neighboringTiles[0].Item1.GetCeilOffset()} vs {myRoomTile.GetCeilOffset()}");
            print($"right {generatorEvolved.IsEmptyOrBlocked(neighboringTiles[1].Item1.tileId)} {neighboringTiles[1].Item1.GetCeilOffset()} vs {myRoomTile.GetCeilOffset()}");
            print($"up {generatorEvolved.IsEmptyOrBlocked(neighboringTiles[2].Item1.tileId)} {neighboringTiles[2].Item1.GetCeilOffset()} vs {myRoomTile.GetCeilOffset()}");
            print($"down {generatorEvolved.IsEmptyOrBlocked(neighboringTiles[3].Item1.tileId)} {neighboringTiles[3].Item1.GetCeilOffset()} vs {myRoomTile.GetCeilOffset()}");
        }

        int amountEmptyOrBlocked = new[] { isLeftEmptyOrNotMatching, isRightEmptyOrNotMatching, isUpEmptyOrNotMatching, isDownEmptyOrNotMatching }
            .Count(x => x);

        // Stays 0 for the plain-mesh cases and for opposite open sides.
        float desiredRotation = 0f;

        if (printHelperStatements)
        {
            Debug.Log($"Tile Position: {tilePosition}");
            Debug.Log($"Neighbors: {neighboringTiles.Length}");
            Debug.Log($"Left: {isLeftEmptyOrNotMatching}, Right: {isRightEmptyOrNotMatching}, Up: {isUpEmptyOrNotMatching}, Down: {isDownEmptyOrNotMatching}");
            Debug.Log($"Amount Empty or Blocked: {amountEmptyOrBlocked}");
        }

        if (amountEmptyOrBlocked == 0) {
            meshFilter.sharedMesh = meshCeilingBasic;

            // Diagonals only check empty or blocked, not ceiling offset, so an offset change
            // across a diagonal alone keeps the plain mesh.
            bool iNextToCorner = generatorEvolved.IsEmptyOrBlocked(generatorEvolved.TileAt(tilePosition + new Vector2Int(-1, 1))) ||
                                  generatorEvolved.IsEmptyOrBlocked(generatorEvolved.TileAt(tilePosition + new Vector2Int(1, 1))) ||
                                  generatorEvolved.IsEmptyOrBlocked(generatorEvolved.TileAt(tilePosition + new Vector2Int(-1, -1))) ||
                                  generatorEvolved.IsEmptyOrBlocked(generatorEvolved.TileAt(tilePosition + new Vector2Int(1, -1)));

            bool leftUpIsCool = generatorEvolved.IsEmptyOrBlocked(generatorEvolved.TileAt(tilePosition + new Vector2Int(-1, 1)));
            bool rightUpIsCool = generatorEvolved.IsEmptyOrBlocked(generatorEvolved.TileAt(tilePosition + new Vector2Int(1, 1)));
            bool leftDownIsCool = generatorEvolved.IsEmptyOrBlocked(generatorEvolved.TileAt(tilePosition + new Vector2Int(-1, -1)));
            bool rightDownIsCool = generatorEvolved.IsEmptyOrBlocked(generatorEvolved.TileAt(tilePosition + new Vector2Int(1, -1)));

            if (iNextToCorner) {
                meshFilter.sharedMesh = meshOuterCorner;
            }

            // Later checks overwrite earlier ones, so priority runs left-down, right-down,
            // right-up, left-up; with left-up and right-down both open the result is 0.
            if (leftUpIsCool) desiredRotation = 180f;
            if (rightUpIsCool) desiredRotation = -90f;
            if (rightDownIsCool) desiredRotation = 0f;
            if (leftDownIsCool) desiredRotation = 90f;


            if (printHelperStatements)
                Debug.Log("Outcome: No neighbors are empty or blocked.");
        }
        else if (amountEmptyOrBlocked == 1) {
            // Rotation points the straight edge at the single open side; later lines win if the
            // flags disagree.
            meshFilter.sharedMesh = meshStraight;

            if (isLeftEmptyOrNotMatching) desiredRotation = 90f;
            if (isRightEmptyOrNotMatching) desiredRotation = 270f;
            if (isUpEmptyOrNotMatching) desiredRotation = 0f;
            if (isDownEmptyOrNotMatching) desiredRotation = 180f;

            if (printHelperStatements)
                Debug.Log("Outcome: One neighbor is empty or blocked.");
        }
        else if (amountEmptyOrBlocked == 2) {
            // Opposite open sides get the plain mesh with rotation 0, and adjacent pairs get the
            // corner mesh rotated toward them.
            if ((isLeftEmptyOrNotMatching && isRightEmptyOrNotMatching) || (isUpEmptyOrNotMatching && isDownEmptyOrNotMatching)) {
                meshFilter.sharedMesh = meshCeilingBasic;
            }
            else {
                meshFilter.sharedMesh = meshCorner;

                if (isLeftEmptyOrNotMatching && isUpEmptyOrNotMatching) desiredRotation = 180f;
                if (isLeftEmptyOrNotMatching && isDownEmptyOrNotMatching) desiredRotation = 270f;
                if (isRightEmptyOrNotMatching && isUpEmptyOrNotMatching) desiredRotation = 90f;
                if (isRightEmptyOrNotMatching && isDownEmptyOrNotMatching) desiredRotation = 0f;
            }

            if(printHelperStatements)
                Debug.Log("Outcome: Two neighbors are empty or blocked.");
        }
        else if (amountEmptyOrBlocked == 3) {
            meshFilter.sharedMesh = meshStraight;

            // Rotation follows the one closed side, so a closed right side gives 180, unlike 270
            // for an open right side in the single-side case.
            if (!isLeftEmptyOrNotMatching) desiredRotation = 0f;
            if (!isRightEmptyOrNotMatching) desiredRotation = 180f;
            if (!isUpEmptyOrNotMatching) desiredRotation = 90f;
            if (!isDownEmptyOrNotMatching) desiredRotation = 270f;

            if (printHelperStatements)
                Debug.Log("Outcome: Three neighbors are empty or blocked.");
        }
        else if (amountEmptyOrBlocked == 4) {
            meshFilter.sharedMesh = meshCeilingBasic;

            if (printHelperStatements)
                Debug.Log("Outcome: All neighbors are empty or blocked.");
        }

        // Resets before rotating so rerunning from the context menu doesn't add to the previous
        // rotation.
        transform.rotation = Quaternion.identity;
        transform.Rotate(0f, desiredRotation, 0f);
        // Keeps collision matching whichever mesh was chosen.
        meshCollider.sharedMesh = meshFilter.sharedMesh;
    }
}
