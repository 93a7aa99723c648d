using UnityEngine;

/// <summary>
/// Holds the walls and door the generator built on one door tile, with what it needs to build them
/// again when neighbouring rooms change (WorldGeneratorEvolved.RefreshDoor).
/// </summary>
public class DoorWallParent : MonoBehaviour
{
    public RoomCreator.RoomFile.TileInRoom tile;
    public RoomCreator.RoomFile correspondingRoom;
    public int x;
    public int y;
    public GameObject doorObj;
    public GameObject wallHeightObj;
    public string[] flagArray;

    public void DeleteChildren()
    {
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            Destroy(transform.GetChild(i).gameObject);
        }
    }
}
