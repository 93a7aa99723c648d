/*
 * Shows the loaded room's vegetation and wall override arrays as one pretty-printed JSON text, and
 * writes an edited text back into the room. RefreshUI fills the input field without raising its
 * change event. OnOverridesEdited parses the text, stores both arrays and regenerates the room.
 */
using System;
using TMPro;
using UnityEngine;

/// <summary>
/// Room editor panel for the loaded room's own vegetation and wall decoration rules (overrideVegetationInfos,
/// overrideWallInfos), edited as JSON.
/// </summary>
public class ModdingHandlerRoomsCustomVegeAndWallDeco : MonoBehaviour
{
    /// <summary>
    /// Holds both arrays as fields so they travel in one JSON object; JsonUtility works on objects,
    /// not bare arrays.
    /// </summary>
    [Serializable]
    private class Overrides
    {
        public RoomCreator.RoomFile.OverrideVegetateInfo[] overrideVegetationInfos;
        public RoomCreator.RoomFile.OverrideWallInfo[] overrideWallInfos;
    }

    public TMP_InputField inputOverrides;

    public void RefreshUI()
    {
        RoomCreator.RoomFile room = ModdingHandlerRooms.INSTANCE._loadedRoomFile;
        if (room == null || !inputOverrides)
            return;
        inputOverrides.SetTextWithoutNotify(JsonUtility.ToJson(new Overrides
        {
            overrideVegetationInfos = room.overrideVegetationInfos,
            overrideWallInfos = room.overrideWallInfos,
        }, true));
    }

    public void OnOverridesEdited(string json)
    {
        RoomCreator.RoomFile room = ModdingHandlerRooms.INSTANCE._loadedRoomFile;
        try
        {
            Overrides overrides = JsonUtility.FromJson<Overrides>(json);
            // A null array is replaced with an empty one, so the room never holds null here.
            room.overrideVegetationInfos = overrides.overrideVegetationInfos ?? Array.Empty<RoomCreator.RoomFile.OverrideVegetateInfo>();
            room.overrideWallInfos = overrides.overrideWallInfos ?? Array.Empty<RoomCreator.RoomFile.OverrideWallInfo>();
            ModdingHandlerRooms.INSTANCE.Regenerate();
        }
        catch (Exception e)
        {
            // An exception from parsing leaves both arrays as they were; its message is shown in a
            // popup.
            ModdingHandlerRooms.INSTANCE.ShowPopup(e.Message, true);
        }
    }
}
