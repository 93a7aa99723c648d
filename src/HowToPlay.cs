/*
 * Updates the how-to-play labels and controller pictures from the current settings. Menu labels
 * follow the dominant hand, joystick labels follow which controller moves, and a hint group is
 * enabled from the saved controller preset.
 */
using TMPro;
using UnityEngine;

public class HowToPlay : MonoBehaviour
{
    public GameObject oculusHints;

    public GameObject indexHints;

    public GameObject viveHints;

    public GameObject wmrHints;

    public GameObject psvr2Hints;

    public TextMeshProUGUI txtRightMenu;

    public TextMeshProUGUI txtLeftMenu;

    public TextMeshProUGUI txtLeftJoystick;

    public TextMeshProUGUI txtRightJoystick;

    public void RefreshTextsBasedOnSettings()
    {
        Settings settingsObject = GameHandler.INSTANCE.mainMenu.settingsObject;
        string translation = LocalizationInterpreter.GetTranslation("how_to_play_equip_sword", "");
        string translation2 = LocalizationInterpreter.GetTranslation("how_to_play_stats", "");
        // The equip-sword label goes on the dominant hand's menu text and the stats label on the
        // other; any value other than "right" counts as left.
        bool isRightHand = settingsObject.GetDominantHand() == "right";
        txtRightMenu.text = (isRightHand ? translation : translation2);
        txtLeftMenu.text = (isRightHand ? translation2 : translation);
        string text = "Walk";
        string arg = settingsObject.settings["turning_mode"];
        string turningLabel;
        // A turning mode of "snap" or "smooth" picks its translated label; any other value leaves
        // the turning joystick label empty.
        if (!(arg == "snap"))
        {
            if (!(arg == "smooth"))
            {
                turningLabel = "";
            }
            else
            {
                turningLabel = LocalizationInterpreter.GetTranslation("settings_movement_smooth_turn", "");
            }
        }
        else
        {
            turningLabel = LocalizationInterpreter.GetTranslation("settings_movement_snap_turn", "");
        }
        // isRightHand is reused for the movement controller: with movement on the right, the left
        // stick shows turning and the right stick shows Walk.
        isRightHand = settingsObject.settings["movement_controller"] == "right";
        txtLeftJoystick.text = (isRightHand ? turningLabel : text);
        txtRightJoystick.text = (isRightHand ? text : turningLabel);
        // The preset is read through ES3 with the game handler's settings; a missing key gives
        // "none", which matches no case.
        string a = ES3.Load<string>("settings_controller_preset", "none", GameHandler.INSTANCE.e3Settings);
        oculusHints.SetActive(false);
        viveHints.SetActive(false);
        indexHints.SetActive(false);
        switch (a)
        {
        case "rift":
            oculusHints.SetActive(true);
            break;
        case "vive":
            viveHints.SetActive(true);
            break;
        case "index":
            indexHints.SetActive(true);
            break;
        case "wmr":
            wmrHints.SetActive(true);
            break;
        }
    }
}
