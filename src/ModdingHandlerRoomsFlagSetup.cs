using System.Linq;
using UnityEngine;

/// <summary>
/// Builds one room flag toggle (ToggleRoomFlag) per flag of the room editor's flag dropdown, showing the loaded
/// room's flags.
/// </summary>
public class ModdingHandlerRoomsFlagSetup : MonoBehaviour
{
    public GameObject toggleRoomFlagPrefab;
    public Transform toggleParent;

    public void Setup()
    {
        for (int i = toggleParent.childCount - 1; i >= 0; --i)
            Destroy(toggleParent.GetChild(i).gameObject);

        // Option 0 of the dropdown is its label.
        foreach (string flag in ModdingHandlerRooms.INSTANCE.roomFlagsDropdown.options.Skip(1).Select(x => x.text))
            Instantiate(toggleRoomFlagPrefab, toggleParent, false).GetComponent<ToggleRoomFlag>().Init(flag);
    }
}
