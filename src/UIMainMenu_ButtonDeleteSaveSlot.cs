/*
 * Confirmation dialog for deleting one save slot. SetSaveSlotId stores the zero-based ID and shows
 * it as one-based. Confirming resets that slot and refreshes every save slot button, including
 * inactive ones.
 */
using TMPro;
using UnityEngine;

public class UIMainMenu_ButtonDeleteSaveSlot : MonoBehaviour
{
	public int saveSlotId;

	public TextMeshProUGUI txtInfoText;

	private void OnEnable()
	{
	}

	public void SetSaveSlotId(int id)
	{
		saveSlotId = id;
		txtInfoText.text = $"Are you sure you want to delete Save Slot {id + 1}? This operation cannot be undone.";
	}

	public void OnConfirmDelete()
	{
		ADVRLogger.Log("Deleting save slot " + saveSlotId);
		GameHandler.INSTANCE.ResetSaveSlot(saveSlotId);
		UIMainMenu_ButtonSaveSlot[] saveSlotButtons = Object.FindObjectsOfType<UIMainMenu_ButtonSaveSlot>(includeInactive: true);
		foreach (UIMainMenu_ButtonSaveSlot saveSlotButton in saveSlotButtons)
		{
			saveSlotButton.Refresh();
		}
	}
}
