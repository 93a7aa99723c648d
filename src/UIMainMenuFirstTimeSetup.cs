/*
 * Shows a first-time setup panel in place of the main menu layout. OpenMainMenu calls
 * SetupFirstTimeSetup when the setup flag is missing. That method colours each option button to
 * match the stored settings and sets the volume slider. OnFinishSetup saves the flag and shows the
 * layout again.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

public class UIMainMenuFirstTimeSetup : MonoBehaviour
{
	public Button btnDominantLeft;

	public Button btnDominantRight;

	public Slider sliderMasterVolume;

	public Button btnSmoothMovement;

	public Button btnTeleportMovement;

	public Button btnMoveLeftController;

	public Button btnMoveRightController;

	public GameObject mainMenuScaler;

	public Settings settingsObject;

	private Color _btnWhite = new Color(0.45f, 0.42f, 0.36f);

	private Color _btnGreen = new Color(0.2f, 0.53f, 0.22f);

	public void SetupFirstTimeSetup()
	{
		mainMenuScaler.SetActive(value: false);
		Dictionary<string, string> settings = settingsObject.settings;
		// The indexers throw if a settings key is missing. Only buttons whose value matches are
		// highlighted, so an unknown value leaves both buttons in a pair unhighlighted.
		HighlightBtn(btnDominantLeft, settings["dominant_hand_swordknife"] == "left");
		HighlightBtn(btnDominantRight, settings["dominant_hand_swordknife"] == "right");
		// The value is parsed with the invariant culture, so "0.8" reads the same in every locale.
		// SetValueWithoutNotify avoids firing the slider's change callbacks.
		sliderMasterVolume.SetValueWithoutNotify(float.Parse(settings["master_volume"], CultureInfo.InvariantCulture));
		HighlightBtn(btnSmoothMovement, settings["movement_type"] == "smooth");
		HighlightBtn(btnTeleportMovement, settings["movement_type"] == "teleport");
		HighlightBtn(btnMoveLeftController, settings["movement_controller"] == "left");
		HighlightBtn(btnMoveRightController, settings["movement_controller"] == "right");
	}

	public void OnFinishSetup()
	{
		ES3.Save("first_time_setup_done", value: true, GameHandler.INSTANCE.e3Settings);
		mainMenuScaler.SetActive(value: true);
	}

	/// <summary>
	/// Green when v is true, the neutral colour otherwise.
	/// </summary>
	private void HighlightBtn(Button b, bool v)
	{
		b.GetComponent<Image>().color = ((!v) ? _btnWhite : _btnGreen);
	}
}
