/*
 * Keeps the slider's hint label in step with its value. SetSliderVal forwards user changes to
 * Settings as "name:value" with an invariant-culture number. SetValueWithoutNotify moves the
 * slider and updates the label without calling ApplySetting.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Globalization;

public class SettingsSlider : MonoBehaviour {

    public string settingName;
    public Settings settings;
    public TextMeshProUGUI hintValue;
    public bool isUnit;
    public bool formatDecimals;

    public void SetValueWithoutNotify(float v) {
        GetComponent<Slider>().SetValueWithoutNotify(v);
        Set(v);
    }

    void Set(float v) {
        if (hintValue) {
            if (isUnit) {
                // For example, 180 gives 180 / 2.54 = 70.87, rounded to 71, so the label shows
                // "180cm / 71in".
                hintValue.text = v.ToString() + "cm / " + Mathf.RoundToInt(v / 2.54f).ToString() + "in"; //unit is set in cm
            } else {
                if (formatDecimals) {
                    hintValue.text = v.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                } else {
                    hintValue.text = v.ToString();
                }
            }
        }
    }

    public void SetSliderVal(float v) {
        settings.ApplySetting(settingName + ":" + v.ToString(CultureInfo.InvariantCulture));
        Set(v);
    }
}
