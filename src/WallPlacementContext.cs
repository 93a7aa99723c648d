using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// What placing the walls of one tile needs, handed by ref to WorldGeneratorEvolved's wall
/// segment placement, which widens procDims and collects the placed walls.
/// </summary>
public struct WallPlacementContext
{
    public int x;
    public int y;
    public (RoomCreator.RoomFile.TileInRoom, RoomCreator.RoomFile) tg;
    public GameObject wallToSpawn;
    public float expandWalls;
    public float groundOffset;
    public Vector2 procDims;
    public string[] flags;
    public string[] checkAgainst;
    public string[] ignore;
    public bool decorate;
    public List<GameObject> placedWalls;
}
