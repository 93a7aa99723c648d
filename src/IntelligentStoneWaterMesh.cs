/*
 * Shapes a stone-water tile by choosing a full, edge, outer-corner or inner-corner mesh from all
 * eight surrounding tiles and rotating it. RefreshPath adds four diagonal tiles to the four from
 * GetNeighboringTiles. A tile matches when its ground is in toCheckFor at exactly this tile's
 * ground offset, or, with includeEmptyInConsideration, when the generator reports it empty or
 * blocked. The four edge neighbours pick the branch, and the diagonals matter only when all four
 * edges match. The chosen mesh is copied to the collider at the end.
 */
using System.Linq;
using static RoomCreator;
using UnityEngine;

public class IntelligentStoneWaterMesh : MonoBehaviour
{
    /// <summary>
    /// Ground names that count as part of the same water surface.
    /// </summary>
    public string[] toCheckFor = new[] { "stone_water" };

    public Mesh meshAllNeighbors;
    public Mesh meshEdge;
    public Mesh meshCornerOuter;
    public Mesh meshCornerInner;
    
    private MeshFilter _meshFilter;
    private MeshCollider _meshCollider;
    /// <summary>
    /// When true, empty or blocked tiles also count as matching neighbours.
    /// </summary>
    public bool includeEmptyInConsideration;
    /// <summary>
    /// Set to the number of the branch RefreshPath took.
    /// </summary>
    private int _debugCase = 0;

    void Start()
    {
        _meshFilter = GetComponent<MeshFilter>();
        _meshCollider = GetComponent<MeshCollider>();
        RefreshPath(WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position));
    }

    public void RefreshPath(WorldGeneratorEvolved lWge) {
        RoomFile.TileInRoom[] _t = lWge.GetNeighboringTiles(Mathf.RoundToInt(transform.position.x / 4f), Mathf.RoundToInt(transform.position.z / 4f));
        // Diagonal tiles at tile offsets (-1,+1), (-1,-1), (+1,+1) and (+1,-1), which become
        // entries 4 to 7 below.
        RoomFile.TileInRoom _in0 = lWge.TileAt(Mathf.RoundToInt(transform.position.x / 4f) - 1, Mathf.RoundToInt(transform.position.z / 4f) + 1);
        RoomFile.TileInRoom _in1 = lWge.TileAt(Mathf.RoundToInt(transform.position.x / 4f) - 1, Mathf.RoundToInt(transform.position.z / 4f) - 1);
        RoomFile.TileInRoom _in2 = lWge.TileAt(Mathf.RoundToInt(transform.position.x / 4f) + 1, Mathf.RoundToInt(transform.position.z / 4f) + 1);
        RoomFile.TileInRoom _in3 = lWge.TileAt(Mathf.RoundToInt(transform.position.x / 4f) + 1, Mathf.RoundToInt(transform.position.z / 4f) - 1);
        // Indexes 0 to 3 keep the order GetNeighboringTiles returns them in; 4 to 7 are the
        // diagonals.
        _t = new RoomFile.TileInRoom[] { _t[0], _t[1], _t[2], _t[3], _in0, _in1, _in2, _in3 };
        bool nbr0;
        bool nbr1;
        bool nbr2;
        bool nbr3;
        bool nbr4;
        bool nbr5;
        bool nbr6;
        bool nbr7;
        float h = lWge.GetTileAtRealPos(transform.position).GetGroundOffset();
        nbr0 = toCheckFor.Contains(_t[0].ground) && _t[0].GetGroundOffset() == h && toCheckFor.Contains(_t[0].ground);
        nbr1 = toCheckFor.Contains(_t[1].ground) && _t[1].GetGroundOffset() == h && toCheckFor.Contains(_t[1].ground);
        nbr2 = toCheckFor.Contains(_t[2].ground) && _t[2].GetGroundOffset() == h && toCheckFor.Contains(_t[2].ground);
        nbr3 = toCheckFor.Contains(_t[3].ground) && _t[3].GetGroundOffset() == h && toCheckFor.Contains(_t[3].ground); 
        nbr4 = toCheckFor.Contains(_t[4].ground) && _t[4].GetGroundOffset() == h && toCheckFor.Contains(_t[4].ground);
        nbr5 = toCheckFor.Contains(_t[5].ground) && _t[5].GetGroundOffset() == h && toCheckFor.Contains(_t[5].ground);
        nbr6 = toCheckFor.Contains(_t[6].ground) && _t[6].GetGroundOffset() == h && toCheckFor.Contains(_t[6].ground);
        nbr7 = toCheckFor.Contains(_t[7].ground) && _t[7].GetGroundOffset() == h && toCheckFor.Contains(_t[7].ground);

        if(includeEmptyInConsideration) {
            // The OR keeps an existing match and only adds empty or blocked tiles; it never clears
            // a flag.
            nbr0 |= lWge.IsEmptyOrBlocked(_t[0]);
            nbr1 |= lWge.IsEmptyOrBlocked(_t[1]);
            nbr2 |= lWge.IsEmptyOrBlocked(_t[2]);
            nbr3 |= lWge.IsEmptyOrBlocked(_t[3]);
            nbr4 |= lWge.IsEmptyOrBlocked(_t[4]);
            nbr5 |= lWge.IsEmptyOrBlocked(_t[5]);
            nbr6 |= lWge.IsEmptyOrBlocked(_t[6]);
            nbr7 |= lWge.IsEmptyOrBlocked(_t[7]);
        }

        // All four edges match, so the full mesh is the starting point and the diagonal checks
        // below may replace it. Rotation is not reset in this branch, so when every diagonal also
        // matches, the object keeps the rotation it already had.
        if(nbr0 && nbr1 && nbr2 && nbr3) {
            _meshFilter.mesh = meshAllNeighbors;
            
            // outer missing
            if(!nbr5) {
                _meshFilter.mesh = meshCornerInner;
                transform.rotation = Quaternion.Euler(0, 180, 0);
                _debugCase = 1;
            }
            if(!nbr7) {
                _meshFilter.mesh = meshCornerInner;
                transform.rotation = Quaternion.Euler(0, 90, 0);
                _debugCase = 2;
            }
            if(!nbr6) {
                _meshFilter.mesh = meshCornerInner;
                transform.rotation = Quaternion.Euler(0, 0, 0);
                _debugCase = 3;
            }
            if(!nbr4) {
                _meshFilter.mesh = meshCornerInner;
                transform.rotation = Quaternion.Euler(0, 270, 0);
                _debugCase = 4;
            }
            // if two corner ners are missing it becomes a line
            if(!nbr5 && !nbr7) {
                _meshFilter.mesh = meshEdge;
                _debugCase = 13;
            }
            if(!nbr7 && !nbr6) {
                _meshFilter.mesh = meshEdge;
                transform.rotation = Quaternion.Euler(0, 0, 0);
                _debugCase = 14;
            }
            if(!nbr6 && !nbr4) {
                _meshFilter.mesh = meshEdge;
                transform.rotation = Quaternion.Euler(0, 270, 0);
                _debugCase = 15;
            }
            if(!nbr4 && !nbr5) {
                _meshFilter.mesh = meshEdge;
                transform.rotation = Quaternion.Euler(0, 180, 0);
                _debugCase = 16;
            }
        } else if(nbr0 && nbr1 && nbr2) {
            _meshFilter.mesh = meshEdge;
            transform.rotation = Quaternion.Euler(0, 90, 0);
            _debugCase = 5;
        } else if(nbr0 && nbr1 && nbr3) {
            _meshFilter.mesh = meshEdge;
            transform.rotation = Quaternion.Euler(0, 270, 0);
            _debugCase = 6;
        } else if(nbr0 && nbr2 && nbr3) {
            _meshFilter.mesh = meshEdge;
            transform.rotation = Quaternion.Euler(0, 0, 0);
            _debugCase = 7;
        } else if(nbr1 && nbr2 && nbr3) {
            _meshFilter.mesh = meshEdge;
            transform.rotation = Quaternion.Euler(0, 180, 0);
            _debugCase = 8;
        } else if(nbr2 && nbr1) {
            _meshFilter.mesh = meshCornerOuter;
            transform.rotation = Quaternion.Euler(0, 180, 0);
            _debugCase = 9;
        } else if(nbr2 && nbr0) {
            _meshFilter.mesh = meshCornerOuter;
            transform.rotation = Quaternion.Euler(0, 90, 0);
            _debugCase = 10;
        } else if(nbr3 && nbr1) {
            _meshFilter.mesh = meshCornerOuter;
            transform.rotation = Quaternion.Euler(0, 270, 0);
            _debugCase = 11;
        } else if(nbr3 && nbr0) {
            _meshFilter.mesh = meshCornerOuter;
            transform.rotation = Quaternion.Euler(0, 0, 0);
            _debugCase = 12;
        }
        // Copies whatever mesh the filter now holds, so the collider matches it even when no
        // branch changed the mesh.
        _meshCollider.sharedMesh = _meshFilter.mesh;
    }
}
