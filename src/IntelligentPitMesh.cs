/*
 * Chooses one of several path meshes for a tile from its four neighbours, rotates it and gives the
 * collider the same mesh. With checkFor set to GROUND it compares the neighbours' ground names and
 * ground offsets with this tile's; with CEILING it uses ceiling names and ceiling offsets instead.
 * Offsets are compared with Mathf.Approximately, so tiny float differences still count as a match.
 * The number of matching neighbours picks the mesh and the matching pattern picks the rotation,
 * using the same case table and angles as IntelligentPath. Start caches the MeshFilter and
 * MeshCollider that RefreshPath writes to.
 */
using System.Linq;
using static RoomCreator;
using UnityEngine;

public class IntelligentPitMesh : MonoBehaviour
{
    /// <summary>
    /// Selects whether RefreshPath reads the ground or the ceiling layer of the tiles.
    /// </summary>
    public enum CHECK_FOR {
        GROUND,
        CEILING
    }

    /// <summary>
    /// Names that count as connecting tiles, matched against the ground or ceiling field according
    /// to checkFor.
    /// </summary>
    public string[] toCheckFor = new[] { "path_intelligent", "step" };
    public CHECK_FOR checkFor;

    /// <summary>
    /// Meshes swapped in by RefreshPath, one per neighbour pattern; each is shown at the Y rotation
    /// the case table picks for its pattern.
    /// </summary>
    public Mesh meshPathStraight;
    public Mesh meshPathEnd;
    public Mesh meshPath3Way;
    public Mesh meshPath4Way;
    public Mesh meshPathStraigtOneSide;
    public Mesh meshPathCorner;
    public Mesh meshPathNoNbrs;
    
    private MeshFilter _meshFilter;
    private MeshCollider _meshCollider;

    void Start()
    {
        _meshFilter = GetComponent<MeshFilter>();
        _meshCollider = GetComponent<MeshCollider>();
        RefreshPath(WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position));
    }

    public void RefreshPath(WorldGeneratorEvolved _wge) {
        RoomFile.TileInRoom[] _t = _wge.GetNeighboringTiles(Mathf.RoundToInt(transform.position.x / 4f), Mathf.RoundToInt(transform.position.z / 4f));
        bool nbr0;
        bool nbr1;
        bool nbr2;
        bool nbr3;
        
        if(checkFor == CHECK_FOR.GROUND) {
            float h = _wge.GetTileAtRealPos(transform.position).GetGroundOffset();
            nbr0 = toCheckFor.Contains(_t[0].ground) && Mathf.Approximately(_t[0].GetGroundOffset(), h) && toCheckFor.Contains(_t[0].ground);
            nbr1 = toCheckFor.Contains(_t[1].ground) && Mathf.Approximately(_t[1].GetGroundOffset(), h) && toCheckFor.Contains(_t[1].ground);
            nbr2 = toCheckFor.Contains(_t[2].ground) && Mathf.Approximately(_t[2].GetGroundOffset(), h) && toCheckFor.Contains(_t[2].ground);
            nbr3 = toCheckFor.Contains(_t[3].ground) && Mathf.Approximately(_t[3].GetGroundOffset(), h) && toCheckFor.Contains(_t[3].ground); 
        } else if(checkFor == CHECK_FOR.CEILING) {
            float h = _wge.GetTileAtRealPos(transform.position).GetCeilOffset();
            nbr0 = toCheckFor.Contains(_t[0].ceiling) && Mathf.Approximately(_t[0].GetCeilOffset(), h) && toCheckFor.Contains(_t[0].ceiling);
            nbr1 = toCheckFor.Contains(_t[1].ceiling) && Mathf.Approximately(_t[1].GetCeilOffset(), h) && toCheckFor.Contains(_t[1].ceiling);
            nbr2 = toCheckFor.Contains(_t[2].ceiling) && Mathf.Approximately(_t[2].GetCeilOffset(), h) && toCheckFor.Contains(_t[2].ceiling);
            nbr3 = toCheckFor.Contains(_t[3].ceiling) && Mathf.Approximately(_t[3].GetCeilOffset(), h) && toCheckFor.Contains(_t[3].ceiling);
        } else {
            nbr0 = false;
            nbr1 = false;
            nbr2 = false;
            nbr3 = false;
        }
        
        // As in IntelligentPath, the count comes from the flags themselves, so height mismatches
        // reduce it too.
        int _numOfPathTiles = new bool[] {nbr0, nbr1, nbr2, nbr3}.Count(x => x);

        int _rotY = 0;

        if(_numOfPathTiles == 4) {
            _meshFilter.mesh = meshPath4Way;
        } else if(_numOfPathTiles == 3) {
            _meshFilter.mesh = meshPath3Way;
            // With three matches, the single missing neighbour sets the angle, so only one of
            // these lines fires.
            if(!nbr0) _rotY = 180;
            if(!nbr1) _rotY = 0;
            if(!nbr2) _rotY = 270;
            if(!nbr3) _rotY = 90;
        } else if(_numOfPathTiles == 2) {
            bool _handled = false;
            if(nbr0 && nbr1) {
                _meshFilter.mesh = meshPathStraight;
                _handled = true;
            }
            if(nbr2 && nbr3) {
                _meshFilter.mesh = meshPathStraight;
                _rotY = 90;
                _handled = true;
            }
            // Any pair other than 0&1 or 2&3 forms a corner, and exactly one of the four tests
            // below is true.
            if(!_handled) {
                _meshFilter.mesh = meshPathCorner;
                if(nbr0 && nbr2) _rotY = 0;
                if(nbr0 && nbr3) _rotY = 270;
                if(nbr1 && nbr2) _rotY = 90;
                if(nbr1 && nbr3) _rotY = 180;
            }
            
        } else if(_numOfPathTiles == 1) {
            _meshFilter.mesh = meshPathEnd;
            if(nbr0) _rotY = 0;
            if(nbr1) _rotY = 180;
            if(nbr2) _rotY = 90;
            if(nbr3) _rotY = 270;
        } else if(_numOfPathTiles == 0) {
            _meshFilter.mesh = meshPathNoNbrs;
        }
        
        // Sets only Y, discarding any X or Z tilt.
        transform.eulerAngles = new Vector3(0, _rotY, 0);
        // Reading _meshFilter.mesh here returns the mesh just assigned, so the collider shape
        // follows the visible mesh on every refresh.
        _meshCollider.sharedMesh = _meshFilter.mesh;
    }
}
