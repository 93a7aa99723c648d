/*
 * Option button in the room editor's tile panel that shows one string value for one tile property
 * (wall, ground, ceiling, door type or custom rule) and writes it into the tiles being edited.
 * InitButton must run first: it caches the Button and Image, sets the label and highlights the
 * button green when its value equals the current tile's value for that property. OnClick clears
 * the highlight on every button of the same property, marks itself, copies the value to the
 * current tile and to every multi-selected tile, and then has ModdingHandlerRooms rebuild the
 * view. Update keeps door buttons disabled unless the current tile is a door.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;
using System.Linq;

public class ButtonSelectTileSetting : MonoBehaviour
{
    /// <summary>
    /// Which tile property this button edits; buttons sharing a type form one group in which
    /// OnClick keeps a single green highlight.
    /// </summary>
    public enum SELECTION_TYPE
    {
        WALL,
        GROUND,
        CEILING,
        DOOR,
        CUSTOMRULE,
    }

    public SELECTION_TYPE selectionType;
    /// <summary>
    /// The button's label text, which is also the exact string stored into the tile property on
    /// click and compared against it in InitButton.
    /// </summary>
    public string value;

    private Image _img;
    private Button _btn;

    public void InitButton(string s, SELECTION_TYPE type)
    {
        _btn = GetComponent<Button>();
        selectionType = type;
        GetComponentInChildren<TextMeshProUGUI>().text = s;
        value = s;
        _img = GetComponent<Image>();
        // With no tile selected nothing is compared, so every button starts with its default
        // colour.
        if (ModdingHandlerRooms.INSTANCE.currentSelectedTile == null) return;
        switch (selectionType)
        {
            case SELECTION_TYPE.WALL:
                if (value == ModdingHandlerRooms.INSTANCE.currentSelectedTile.wall) _img.color = Color.green;
                break;
            case SELECTION_TYPE.GROUND:
                if (ModdingHandlerRooms.INSTANCE.currentSelectedTile.ground == value) _img.color = Color.green;
                break;
            case SELECTION_TYPE.DOOR:
                if (ModdingHandlerRooms.INSTANCE.currentSelectedTile.doorType == value) _img.color = Color.green;
                break;
            case SELECTION_TYPE.CEILING:
                if (ModdingHandlerRooms.INSTANCE.currentSelectedTile.ceiling == value) _img.color = Color.green;
                break;
            case SELECTION_TYPE.CUSTOMRULE:
                if (ModdingHandlerRooms.INSTANCE.currentSelectedTile.customRule == value) _img.color = Color.green;
                break;
        }
    }

    private void Update()
    {
        // Checked every frame so door buttons follow selection changes without an event; with no
        // selected tile the last interactable state is kept.
        if (selectionType == SELECTION_TYPE.DOOR && ModdingHandlerRooms.INSTANCE.currentSelectedTile != null)
        {
            _btn.interactable = ModdingHandlerRooms.INSTANCE.currentSelectedTile.isDoor;
        }
    }

    public void OnClick()
    {
        // Resets every active button of the same selection type to white, so after the next line
        // only this one is green.
        foreach (ButtonSelectTileSetting btn in GameObject.FindObjectsOfType<ButtonSelectTileSetting>().Where(x => x.selectionType == selectionType).ToList())
        {
            btn._img.color = Color.white;
        }
        _img.color = Color.green;
        ModdingHandlerRooms mi = ModdingHandlerRooms.INSTANCE;
        switch (selectionType)
        {
            case SELECTION_TYPE.WALL:
                mi.currentSelectedTile.wall = value;
                // The value also goes to every tile in the multi-selection list, which may be
                // empty.
                foreach (RoomCreator.RoomFile.TileInRoom tile in mi.multiSelectTileList)
                {
                    tile.wall = value;
                }
                break;
            case SELECTION_TYPE.GROUND:
                mi.currentSelectedTile.ground = value;
                // Holding left Ctrl widens a ground change to every tile of the current group;
                // only ground and ceiling have this shortcut.
                if (Keyboard.current[Key.LeftCtrl].isPressed)
                {
                    foreach (RoomCreator.RoomFile.TileInRoom tile in mi.GetTilesOfGroup(mi.currentGroupId))
                    {
                        tile.ground = value;
                    }
                }
                foreach (RoomCreator.RoomFile.TileInRoom tile in mi.multiSelectTileList)
                {
                    tile.ground = value;
                }
                break;
            case SELECTION_TYPE.DOOR:
                mi.currentSelectedTile.doorType = value;
                foreach (RoomCreator.RoomFile.TileInRoom tile in mi.multiSelectTileList)
                {
                    tile.doorType = value;
                }
                break;
            case SELECTION_TYPE.CEILING:
                mi.currentSelectedTile.ceiling = value;
                if (Keyboard.current[Key.LeftCtrl].isPressed)
                {
                    foreach (RoomCreator.RoomFile.TileInRoom tile in mi.GetTilesOfGroup(mi.currentGroupId))
                    {
                        tile.ceiling = value;
                    }
                }
                foreach (RoomCreator.RoomFile.TileInRoom tile in mi.multiSelectTileList)
                {
                    tile.ceiling = value;
                }
                break;
            case SELECTION_TYPE.CUSTOMRULE:
                mi.currentSelectedTile.customRule = value;
                foreach (RoomCreator.RoomFile.TileInRoom tile in mi.multiSelectTileList)
                {
                    tile.customRule = value;
                }
                break;
        }
        // A non-negative subgroup index means a subgroup is open for editing, so that subgroup is
        // reloaded; otherwise the whole room is regenerated to show the change.
        if (mi.currentSubgroupIdIndex >= 0)
        {
            mi.OnSubgroupSelectedForEditing(mi.currentSubgroupId, mi.currentSubgroupIdIndex);
        }
        else
        {
            mi.Regenerate();
        }
    }
}
