/*
 * Drives one button in a row of group-selection buttons for the loaded room. Every 20th frame it
 * compares its groupID with the room's group count plus one: lower ids show an existing group (0
 * as "No Group"), the equal id shows "+", and higher ids are hidden and disabled. A click selects
 * that group, first adding a new group built from the room's base tiles when the button shows "+",
 * then recolours the row, regenerates the room and refreshes subgroup buttons.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ModdingButtonGroupId : MonoBehaviour
{
    public Image[] otherGroupButtonsImg;
    public int groupID;
    private Image _img;
    private TextMeshProUGUI _txt;
    private Button _btn;

    void Start()
    {
        _img = GetComponent<Image>();
        _btn = GetComponent<Button>();
        // Group 0 starts highlighted as the initial selection.
        if (groupID == 0)
            _img.color = Color.green;
        _txt = GetComponentInChildren<TextMeshProUGUI>();
    }
    
    private void Update()
    {
        if (!ModdingHandlerRooms.INSTANCE)
            return;
        if (ModdingHandlerRooms.INSTANCE._loadedRoomFile == null)
            return;
        // Refreshes only every 20th frame to limit per-frame work.
        if (Time.frameCount % 20 != 0)
            return;
        // Example: with 2 groups n is 3, so ids 0 to 2 show labels, id 3 shows "+", and id 4 and
        // up are hidden.
        int n = ModdingHandlerRooms.INSTANCE._loadedRoomFile.groups.Count + 1;
        
        if (n > groupID)
        {
            _txt.text = groupID == 0 ? "No Group" : groupID.ToString();
            _btn.interactable = true;
            _img.enabled = true;
            _txt.enabled = true;
        }
        else if (n == groupID)
        {
            _txt.text = "+";
            _btn.interactable = true;
            _img.enabled = true;
            _txt.enabled = true;
        }
        else
        {
            _txt.text = "";
            _btn.interactable = false;
            _img.enabled = false;
            _txt.enabled = false;
        }
    }

    public async void OnClick()
    {
        // Clears the subgroup selection before switching groups.
        ModdingHandlerRooms.INSTANCE.currentSubgroupIdIndex = -1;
        // Decision rests on the label written by Update, so before the first refresh it reads
        // whatever text the prefab holds.
        if (_txt.text == "+")
        {
            ModdingHandlerRooms.INSTANCE._loadedRoomFile.groups.Add(
                new RoomCreator.RoomFile.Group(
                    ModdingHandlerRooms.INSTANCE._loadedRoomFile.baseTiles
                    )
                );
        }
        ModdingHandlerRooms.INSTANCE.SetCurrentGroupID(groupID);
        foreach (var image in otherGroupButtonsImg)
            image.color = new Color(0.68f,0.68f,0.68f);
        _img.color = Color.green;
        // Continues after a 100 ms delay; the click handler returns at the await and the rest runs
        // later.
        await Task.Delay(100);
        ModdingHandlerRooms.INSTANCE.Regenerate();
        
        FindObjectsOfType<ModdingSubgroupSettings>().ToList().ForEach(x => x.RefreshSubgroupButtons());
    }
}
