/*
 * Picks one of six path tile looks from the tile's four neighbouring tiles and turns the tile to
 * match. RefreshPath counts neighbours whose ground is in groundsToCheckFor at exactly this tile's
 * ground offset. The count, and for the 3-, 2- and 1-neighbour cases which neighbours match,
 * chooses the look. It then shifts the mesh UVs to that look's column in a shared texture strip
 * and sets the Y rotation. Start caches the MeshFilter before the first refresh, because MoveUVsBy
 * reads it.
 */
using System.Linq;
using static RoomCreator;
using UnityEngine;

public class IntelligentPath : MonoBehaviour
{
    /// <summary>
    /// Ground names that count as connecting path; a neighbour must also sit at the same ground
    /// offset to count.
    /// </summary>
    public string[] groundsToCheckFor = new[] { "path_intelligent", "step" };
    /// <summary>
    /// Column indexes into the texture strip; MoveUVsBy multiplies each by _offsetX pixels.
    /// </summary>
    public int offsetPathStraight = 0;
    public int offsetPathEnd = 1;
    public int offsetPath3Way = 2;
    public int offsetPath4Way = 3;
    public int offsetPathCorner = 4;
    public int offsetPathNoNbrs = 5;
    private int _offsetX = 65;
    private int _textureSize = 1024;

    private MeshFilter _meshFilter;

    void Start()
    {
        _meshFilter = GetComponent<MeshFilter>();
        RefreshPath(WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position));
    }

    public void RefreshPath(WorldGeneratorEvolved _wge) {
        // Dividing the world position by 4 and rounding gives tile indexes, e.g. x = 9 gives 2.25
        // and tile 2.
        RoomFile.TileInRoom[] _t = _wge.GetNeighboringTiles(Mathf.RoundToInt(transform.position.x / 4f), Mathf.RoundToInt(transform.position.z / 4f));
        float h = _wge.GetTileAtRealPos(transform.position).GetGroundOffset();
        
        // check if path in nbr and if that nbr has the same ground offset!
        bool nbr0 = groundsToCheckFor.Contains(_t[0].ground) && _t[0].GetGroundOffset() == h;
        bool nbr1 = groundsToCheckFor.Contains(_t[1].ground) && _t[1].GetGroundOffset() == h;
        bool nbr2 = groundsToCheckFor.Contains(_t[2].ground) && _t[2].GetGroundOffset() == h;
        bool nbr3 = groundsToCheckFor.Contains(_t[3].ground) && _t[3].GetGroundOffset() == h;

        // This count uses the same ground offset rule as the nbr flags, so the count and flags
        // always agree.
        int _numOfPathTiles = new[] { nbr0, nbr1, nbr2, nbr3 }.Count(b => b);

        int _rotY = 0;
        
        if(_numOfPathTiles == 4) {
            MoveUVsBy(_offsetX * offsetPath4Way);
        } else if(_numOfPathTiles == 3) {
            MoveUVsBy(_offsetX * offsetPath3Way);
            // Exactly one neighbour is missing here, so only one of these four assignments fires.
            if(!nbr0) _rotY = 180;
            if(!nbr1) _rotY = 0;
            if(!nbr2) _rotY = 270;
            if(!nbr3) _rotY = 90;
        } else if(_numOfPathTiles == 2) {
            bool _handled = false;
            // Only the pairs 0&1 and 2&3 are drawn straight; any other pair of two is a corner.
            if(nbr0 && nbr1) {
                MoveUVsBy(_offsetX * offsetPathStraight);
                _handled = true;
            }
            if(nbr2 && nbr3) {
                _handled = true;
                MoveUVsBy(_offsetX * offsetPathStraight);
                _rotY = 90;
            }
            if(!_handled) {
                MoveUVsBy(_offsetX * offsetPathCorner);
                if(nbr0 && nbr2) _rotY = 0;
                if(nbr0 && nbr3) _rotY = 270;
                if(nbr1 && nbr2) _rotY = 90;
                if(nbr1 && nbr3) _rotY = 180;
            }
            
        } else if(_numOfPathTiles == 1) {
            MoveUVsBy(_offsetX * offsetPathEnd);
            if(nbr0) _rotY = 0;
            if(nbr1) _rotY = 180;
            if(nbr2) _rotY = 90;
            if(nbr3) _rotY = 270;
        } else if(_numOfPathTiles == 0) {
            MoveUVsBy(_offsetX * offsetPathNoNbrs);
        }
        
        // Replaces the whole rotation, so any X or Z tilt on the object is cleared.
        transform.eulerAngles = new Vector3(0, _rotY, 0);
    }
    private void MoveUVsBy(int pOffset) {
        Mesh mesh = _meshFilter.mesh;
        Vector2[] uvs = mesh.uv;
        for (int i = 0; i < uvs.Length; i++) {
            // The offset is in pixels and is converted to U units: the 3-way look at 65 * 2 = 130
            // pixels moves U by 130 / 1024, about 0.127. The shift is added to the current UVs,
            // not to fixed base values.
            uvs[i].x += (float)pOffset / (float)_textureSize;
        }
        mesh.uv = uvs;
    }

}
