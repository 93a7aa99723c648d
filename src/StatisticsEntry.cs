/*
 * Shows one statistic or category header. The name is lowercased and translated under a "stats_"
 * key, with the lowercased name as fallback, and a null value leaves the value text as it is.
 * Hovering pulses the haptics, plays a hover sound, and moves the owning StatisticsUI's shared
 * hover panel here with the translated name.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class StatisticsEntry : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {

    private string _statName;
    private string _statValue;
    private StatisticsUI _statisticsUI;

    public TextMeshProUGUI textName;
    public TextMeshProUGUI textValue;

    public string translatedName;

    public void InitEntry(string name, string value, StatisticsUI ui) {
        _statName = name.ToLower();
        _statValue = value;
        _statisticsUI = ui;
        translatedName = LocalizationInterpreter.GetTranslation("stats_" + _statName, _statName);
        textName.text = translatedName;
        if (value != null) {
            textValue.text = value;
        }
    }

    public void OnPointerEnter(PointerEventData eventData) {
        GameHandler.INSTANCE.DoHapticPulseWithMainUIHand(0.25f, 0.07f, 0.01f);
        //show stat name as hover infos
        _statisticsUI.hoverInfos.transform.position = transform.position;
        AudioManager.INSTANCE.PlaySoundLocal("ui_button_hover", GameHandler.INSTANCE.playerHeadset.position, 1f);
        _statisticsUI.hoverInfos.GetComponentInChildren<TextMeshProUGUI>().text = translatedName;
    }

    public void OnPointerExit(PointerEventData eventData) {
    }
}
