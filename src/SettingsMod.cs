/*
 * Builds the mod list and the per-mod settings panel. Awake creates one row per loaded mod and
 * offers a settings button only for an enabled mod whose base files contain an onModSettingsInit
 * function. CreateModSettingsMenu rebuilds the panel from a mod's setting data, turning slider and
 * option entries into widgets whose changes go back through SetModSettingValue. Rows call SetDirty
 * to reveal the apply button, and OnApplyClick saves every loaded mod's settings and then forces a
 * game reload.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static ModLoader;

public class SettingsMod : MonoBehaviour {

    public Transform layoutGroup;
    public GameObject modButton;
    public GameObject applyChangesButton;
    public GameObject androidButtonRequestPermission;
    public RectTransform content;
    public GameObject hoverInformation;

    [Header("Mod Settings Menu Items")]
    public GameObject modSettingsObject;
    public GameObject modSettingsLayoutGroup;
    public GameObject headerPrefab;
    public GameObject sliderPrefab;
    public GameObject buttonGroupPrefab;
    public GameObject buttonPrefab;

    public Color selectedButtonColor;
    public Color unselectedButtonColor;

    // Start is called before the first frame update
    void Start() {
        androidButtonRequestPermission.SetActive(false);
    }

    public void SetHoverInformation(string s, Vector3 pos) {
        // A null string is the hide signal sent on pointer exit. Any other string moves the panel
        // to pos, shows it, and sets the text.
        if(s == null) {
            hoverInformation.gameObject.SetActive(false);
            return;
        }

        hoverInformation.transform.position = pos;
        hoverInformation.gameObject.SetActive(true);

        hoverInformation.GetComponentInChildren<TextMeshProUGUI>().text = s;
    }

    public void SetDirty() {
        applyChangesButton.SetActive(true);
    }

    public void OnApplyClick() {
        // Settings are written before ForceReloadGame is called.
        SaveModSettings();
        GameHandler.INSTANCE.ForceReloadGame(true);
    }

    public void SaveModSettings() {
        foreach (Mod mod in GameHandler.INSTANCE.modLoader.loadedMods) {
            mod.SaveModSettings();
        }
    }

    public void CreateModSettingsMenu(Mod _mod) {
        // Counting down keeps the remaining indices valid while children are destroyed. Unity runs
        // Destroy at the end of the frame, so the old widgets stay in the hierarchy until then.
        for (int i = modSettingsLayoutGroup.transform.childCount - 1; i >= 0; --i) {
            Destroy(modSettingsLayoutGroup.transform.GetChild(i).gameObject);
        }

        // A header is added whenever the header text differs from the previous entry's, so entries
        // that share a header must be adjacent. For example, headers A, B, A produce three
        // headers.
        string group = null;
        foreach (LuaModSettingData modSettingData in _mod.modSettingsData) {
            if(group != modSettingData.header) {
                group = modSettingData.header;
                GameObject header = Instantiate(headerPrefab, modSettingsLayoutGroup.transform);
                header.GetComponentInChildren<TextMeshProUGUI>().text = modSettingData.header;
            }

            if (modSettingData is LuaSliderModSetting) {
                LuaSliderModSetting ms = modSettingData as LuaSliderModSetting;

                GameObject g = Instantiate(sliderPrefab, modSettingsLayoutGroup.transform);
                g.GetComponentInChildren<TextMeshProUGUI>().text = ms.identifier;
                Slider slider = g.GetComponentInChildren<Slider>();
                slider.minValue = ms.min;
                slider.maxValue = ms.max;

                // The stored value is read with the clamped default as fallback, then clamped
                // again. With min 0, max 10 and default 15, the fallback becomes 10, and a saved
                // 12 is shown as 10.
                slider.value = Mathf.Clamp(_mod.GetModSettingValue<float>(modSettingData.identifier, Mathf.Clamp(ms.defaultValue, ms.min, ms.max)), ms.min, ms.max);
                // The initial value is assigned before this listener is added, so it does not
                // trigger the callback. Later changes pass firstSetup false.
                slider.onValueChanged.AddListener(delegate (float value) {
                    _mod.SetModSettingValue(modSettingData.identifier, modSettingData.callbackFunction, value, false);
                });
            }

            if (modSettingData is LuaButtonsModSetting) {
                LuaButtonsModSetting ms = modSettingData as LuaButtonsModSetting;

                // An empty option list creates no widget, which also keeps the upper clamp bound
                // below from becoming -1.
                if(ms.options.Length > 0) {
                    GameObject g = Instantiate(buttonGroupPrefab, modSettingsLayoutGroup.transform);
                    g.GetComponentInChildren<TextMeshProUGUI>().text = ms.identifier;
                    // Buttons are placed in the prefab's second child, and that child's current
                    // rect width is split evenly among them.
                    RectTransform btnParent = g.transform.GetChild(1).GetComponent<RectTransform>();
                    float w = btnParent.rect.width;

                    // With 3 options, a default of 5 becomes a fallback of 2, and a saved -1 is
                    // clamped to 0.
                    int v = Mathf.Clamp(_mod.GetModSettingValue<int>(modSettingData.identifier, Mathf.Clamp(ms.defaultIndex, 0, ms.options.Length - 1)), 0, ms.options.Length-1);

                    Button previousButtonHighlight = null;
                    // Used both for the initial selection and for every click. It colours the
                    // pressed button, stores the index through the mod, and restores the colour of
                    // the button highlighted before. The closure keeps that previous button per
                    // option group.
                    void modIndexChanged(Button _reference, int _value, bool firstSetup) {
                        _reference.image.color = selectedButtonColor;
                        _mod.SetModSettingValue(modSettingData.identifier, modSettingData.callbackFunction, _value, firstSetup);

                        if (previousButtonHighlight != null && previousButtonHighlight != _reference) {
                            previousButtonHighlight.image.color = unselectedButtonColor;
                        }

                        previousButtonHighlight = _reference;
                    }

                    for (int i = 0; i < ms.options.Length; ++i) {
                        string text = ms.options[i];
                        // Copying i gives each click delegate its own index instead of the loop's
                        // final value.
                        int localIndex = i;
                        GameObject o = Instantiate(buttonPrefab, btnParent);
                        o.GetComponentInChildren<TextMeshProUGUI>().text = text;
                        // For example, a width of 300 with 3 options gives buttons 95 wide,
                        // leaving 5 units per button as spacing. Height is fixed at 50.
                        o.GetComponent<RectTransform>().sizeDelta = new Vector2(w / ms.options.Length - 5, 50);

                        Button reference = o.GetComponent<Button>();
                        // The saved index is applied during construction with firstSetup true, so
                        // the mod callback receives it before any click.
                        if (v == localIndex) {
                            modIndexChanged(reference, localIndex, true);
                        }
                        reference.onClick.AddListener(delegate {
                            modIndexChanged(reference, localIndex, false);
                        });
                    }
                }
            }
        }
    }

    private void Awake() {
        foreach (Mod mod in GameHandler.INSTANCE.modLoader.loadedMods) {

            GameObject o = Instantiate(modButton, layoutGroup);
            o.GetComponentInChildren<SettingsModButton>().InitModButton(mod, this);

            // This stays false for disabled mods whatever their files contain. The check is a
            // plain substring search of each file's code text.
            bool settingsButton = false;
            if (mod.IsEnabled()) {
                foreach (GenericRepresentation file in mod.basemodFiles) {
                    //check if function onModSettingsInit is present in a file
                    if (file.GetCode().Contains("function onModSettingsInit")) {
                        settingsButton = true;
                    }
                }
            }
            o.GetComponentInChildren<ModSettingsMenuButton>().UpdateSettingsButton(settingsButton, mod, this);
        }
    }

    public void RequestPermission() {
    }
}
