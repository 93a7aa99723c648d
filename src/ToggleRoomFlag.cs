/*
 * Binds a UI Toggle to one name in the loaded room file's roomFlags. Init labels the toggle and
 * sets its state from the array, and Select adds or removes the name, then regenerates the room.
 */
using System.Linq;
using TMPro;
using UnityEngine.UI;

public class ToggleRoomFlag : UnityEngine.MonoBehaviour
{
    public string               flag;
    public TextMeshProUGUI toggleText;

    public void Init(string _flag)
    {
        var toggle = this.GetComponent<Toggle>();
        this.flag = _flag;
        this.toggleText.text = this.flag;
        var flags = ModdingHandlerRooms.INSTANCE._loadedRoomFile.roomFlags;
        // Setting without notify keeps Init from triggering Select.
        toggle.SetIsOnWithoutNotify(flags.Contains(this.flag));
    }

    public void Select(bool v)
    {
        var list = ModdingHandlerRooms.INSTANCE._loadedRoomFile.roomFlags.ToList();
        if (v)
        {
            // A flag is added only if absent, so it never appears twice.
            if (!list.Contains(this.flag)) list.Add(this.flag);
        }
        else
        {
            if (list.Contains(this.flag)) list.Remove(this.flag);
        }

        ModdingHandlerRooms.INSTANCE._loadedRoomFile.roomFlags = list.ToArray();
        ModdingHandlerRooms.INSTANCE.Regenerate();
    }
}
