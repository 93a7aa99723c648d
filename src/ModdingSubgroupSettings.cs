using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Room editor panel of one subgroup slot of the selected group: a button per variant ("roll") of the subgroup,
/// which opens that variant for editing, and a "+" button that picks the subgroup for a new variant made from the
/// selected tiles.
/// </summary>
public class ModdingSubgroupSettings : MonoBehaviour
{
    public int subgroupId;
    public Color colorToHighlightGroup = Color.white;
    public Transform buttonParent;
    public GameObject buttonPrefab;

    private readonly List<Button> _buttons = new List<Button>();

    public void RefreshSubgroupButtons()
    {
        foreach (Button button in _buttons)
        {
            if (button)
                Destroy(button.gameObject);
        }
        _buttons.Clear();

        ModdingHandlerRooms mi = ModdingHandlerRooms.INSTANCE;
        // Group 0 is "no group", which has no subgroups.
        if (!mi || mi._loadedRoomFile == null || mi.currentGroupId <= 0 || mi.currentGroupId > mi._loadedRoomFile.groups.Count)
            return;

        var subgroups = mi._loadedRoomFile.groups[mi.currentGroupId - 1].subgroups;
        int variants = subgroupId < subgroups.Count ? subgroups[subgroupId].list.Count : 0;
        for (int i = 0; i <= variants; i++)
        {
            int index = i;
            Button button = Instantiate(buttonPrefab, buttonParent, false).GetComponent<Button>();
            button.GetComponentInChildren<TextMeshProUGUI>().text = index < variants ? (index + 1).ToString() : "+";
            button.onClick.AddListener(() => OnRollClicked(button, index < variants ? index : -1));
            _buttons.Add(button);
        }
    }

    /// <summary>
    /// Colours the given roll button with the subgroup's colour and all others white; null clears the highlight.
    /// </summary>
    public void HighlightSubgroupRoll(Button roll)
    {
        foreach (Button button in _buttons)
        {
            if (button && button.image)
                button.image.color = button == roll ? colorToHighlightGroup : Color.white;
        }
    }

    private void OnRollClicked(Button button, int index)
    {
        ModdingHandlerRooms mi = ModdingHandlerRooms.INSTANCE;
        if (index >= 0)
        {
            mi.OnSubgroupSelectedForEditing(subgroupId, index);
        }
        else
        {
            mi.currentSubgroupId = subgroupId;
            mi.ResetCurrentSubgroupIndex();
        }
        HighlightSubgroupRoll(button);
    }
}
