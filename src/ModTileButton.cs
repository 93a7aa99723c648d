using System.Linq;
using TMPro;
using UnityEngine;

/// <summary>
/// Room editor button for one building tile: adds the tile to the possible tiles of the selected tiles, or removes
/// it when the selected tile already has it.
/// </summary>
public class ModTileButton : MonoBehaviour
{
    public string tileID;
    public TextMeshProUGUI txtName;

    public void OnClick()
    {
        ModdingHandlerRooms mi = ModdingHandlerRooms.INSTANCE;
        if (mi.currentSelectedTile == null)
            return;

        bool add = !mi.currentSelectedTile.possibleTiles.Contains(tileID);
        foreach (RoomCreator.RoomFile.TileInRoom tile in mi.multiSelectTileList.Append(mi.currentSelectedTile).Distinct())
        {
            tile.possibleTiles.Remove(tileID);
            if (add)
                tile.possibleTiles.Add(tileID);
        }

        mi.UpdateTileSettings();
        if (mi.currentSubgroupIdIndex >= 0)
            mi.OnSubgroupSelectedForEditing(mi.currentSubgroupId, mi.currentSubgroupIdIndex);
        else
            mi.Regenerate();
    }
}
