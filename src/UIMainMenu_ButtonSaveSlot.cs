/*
 * Each instance shows one save slot in the slot window. It refreshes its colour, title, info text
 * and delete button whenever it is enabled. Clicking another slot saves the current game, makes
 * that slot the last-used one and reloads the game. Clicking the current slot just closes the
 * window.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIMainMenu_ButtonSaveSlot : MonoBehaviour
{
	public int saveSlotId;

	public TextMeshProUGUI txtSaveSlotTitle;

	public TextMeshProUGUI txtSaveSlotInfos;

	public Button btnDeleteSaveSlot;

	public GameObject saveSlotWindow;

	private Image _bgButton;

	private Color _bgColorNormal;

	private void OnEnable()
	{
		Refresh();
	}

	public void Refresh()
	{
		// The background image and its original colour are cached the first time Refresh runs, so
		// repeated darkening never builds up.
		if (_bgButton == null)
		{
			_bgButton = GetComponent<Image>();
			_bgColorNormal = _bgButton.color;
		}
		bool isCurrentSlot = SaveGameHandler.GetLastUsedSlotIndex() == saveSlotId;
		// Other slots are shown at 80% brightness. Alpha is reset to 1 because multiplying by 0.8
		// would also fade it.
		Color color = (isCurrentSlot ? _bgColorNormal : (_bgColorNormal * 0.8f));
		color.a = 1f;
		_bgButton.color = color;
		// The current slot and empty slots cannot be deleted.
		btnDeleteSaveSlot.gameObject.SetActive(DoesSaveExist() && !isCurrentSlot);
		txtSaveSlotTitle.text = "Slot " + (saveSlotId + 1);
		if (isCurrentSlot)
		{
			TextMeshProUGUI titleText = txtSaveSlotTitle;
			titleText.text = titleText.text + "<size=50%>\n(Current)";
		}
		txtSaveSlotInfos.text = ((!DoesSaveExist()) ? "Empty\n<size=80%>Create New" : CreateSaveInfoText());
	}

	public void OnClick()
	{
		if (SaveGameHandler.GetLastUsedSlotIndex() == saveSlotId)
		{
			saveSlotWindow.SetActive(value: false);
			return;
		}
		// Progress is written to the current slot before the index changes. Otherwise the reload
		// would load the new slot without saving the old one.
		GameHandler.SaveAllValuesToFile(inCoopMode: false);
		SaveGameHandler.SetLastUsedSlotIndex(saveSlotId);
		GameHandler.INSTANCE.ForceReloadGame(false);
	}

	private bool DoesSaveExist()
	{
		return SaveGameHandler.SaveSlotExists(saveSlotId);
	}

	private string CreateSaveInfoText()
	{
		SaveGameHandler.SlotInfo slotInfo = SaveGameHandler.GetSlotInfo(saveSlotId);
		string dateText = slotInfo.lastSaveDate;
		// A stored date that cannot be parsed is shown as its raw string. A parsed date is
		// converted to local time.
		if (DateTime.TryParse(slotInfo.lastSaveDate, null, DateTimeStyles.RoundtripKind, out var result))
		{
			dateText = result.ToLocalTime().ToString("dd MMM yyyy HH:mm");
		}
		string progressText = slotInfo.GetFormattedProgressPercentage();
		// The current slot shows live progress from GameHandler instead of the stored slot info.
		if (saveSlotId == SaveGameHandler.GetLastUsedSlotIndex())
		{
			progressText = GameHandler.INSTANCE.GetFormattedTotalGameProgress();
		}
		return progressText + "\n<size=50%>" + dateText + "\n\n<size=80%>" + $"<color=#{Colors.ToHex(Colors.TEXT_INSIGHT)}>{slotInfo.insight}<sprite=0>    " + $"<color=#{Colors.ToHex(Colors.TEXT_BEAST_BLOOD)}>{slotInfo.beastBlood}<sprite=1>    " + $"<color=#{Colors.ToHex(Colors.TEXT_COINS)}>{slotInfo.coinsDonated}<sprite=2>";
	}
}
