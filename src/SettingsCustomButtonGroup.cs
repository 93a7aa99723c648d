/*
 * Binds a two-button on/off row in the settings menu to a GenericRepresentation. InitButtonGroup
 * stores the labels and the two function names, then fires one press handler with isInit true, so
 * the linked callback runs and the highlight is set once at start. Each press calls Execute with
 * its function name and the isInit flag, then highlights the pressed button and clears the other.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SettingsCustomButtonGroup : MonoBehaviour {

    public TextMeshProUGUI txtDescription;
    public TextMeshProUGUI btnTextOff;
    public TextMeshProUGUI btnTextOn;
    private GenericRepresentation _linkedRepresentation;
    private string _buttonOffPressedFunctionName;
    private string _buttonOnPressedFunctionName;
    private Button _btnOff;
    private Button _btnOn;

    public void InitButtonGroup(string _description, string _btnTextOff, string _btnTextOn, GenericRepresentation linkedRepresentation, string buttonOffPressedFunctionName, string buttonOnPressedFunctionName, bool on = false) {
        txtDescription.text = _description;
        btnTextOff.text = _btnTextOff;
        btnTextOn.text = _btnTextOn;
        _linkedRepresentation = linkedRepresentation;
        _buttonOffPressedFunctionName = buttonOffPressedFunctionName;
        _buttonOnPressedFunctionName = buttonOnPressedFunctionName;

        // Each Button is taken from its label's parent, so the prefab must keep each label as a
        // direct child of its button. InitButtonGroup must run before either press handler, since
        // the handlers use these fields.
        _btnOff = btnTextOff.transform.parent.GetComponent<Button>();
        _btnOn = btnTextOn.transform.parent.GetComponent<Button>();

        if (on) {
            OnButtonOnPressed(true);
        } else {
            OnButtonOffPressed(true);
        }
    }

    public void OnButtonOffPressed(bool isInit) {
        _linkedRepresentation.Execute(_buttonOffPressedFunctionName, new object[] { isInit });
        GameHandler.INSTANCE.mainMenu.settingsObject.HighlightBtn(_btnOff, true);
        GameHandler.INSTANCE.mainMenu.settingsObject.HighlightBtn(_btnOn, false);
    }

    public void OnButtonOnPressed(bool isInit) {
        _linkedRepresentation.Execute(_buttonOnPressedFunctionName, new object[] { isInit });
        GameHandler.INSTANCE.mainMenu.settingsObject.HighlightBtn(_btnOn, true);
        GameHandler.INSTANCE.mainMenu.settingsObject.HighlightBtn(_btnOff, false);
    }

}
