/*
 * A bestiary tile. SetSpecialEnemy adds a coloured corner overlay for any type other than "basic".
 * Hovering fills a shared hover panel with the enemy's name and kill count, or with placeholder
 * text when it has no kills.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIBestiaryImage : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {

    public RectTransform hoverInfos;
    public Image img;
    public string correspondingEnemyId;

    private Image _specialEnemyOverlay;

    public void SetSpecialEnemy(string isSpecialEnemy) {
        // Only the first non-"basic" call creates an overlay, and later calls do nothing. Types
        // other than "boss" and "aberrant" keep a new Image's default white colour.
        if (isSpecialEnemy != "basic" && _specialEnemyOverlay == null) {
            //create special enemy mark on image
            GameObject overlay = new GameObject("SpecialEnemyOverlay");
            overlay.transform.SetParent(img != null ? img.transform : transform, false);

            _specialEnemyOverlay = overlay.AddComponent<Image>();

            if(isSpecialEnemy == "boss") {
                _specialEnemyOverlay.color = new Color(1f, 0, 0, 0.35f); // Semi-transparent red
            }
            else if (isSpecialEnemy == "aberrant") {
                _specialEnemyOverlay.color = new Color(1f, 0.25f, 1, 0.35f); // Semi-transparent magenta
            }

            _specialEnemyOverlay.raycastTarget = false; // Ignore input events

            RectTransform rt = _specialEnemyOverlay.rectTransform;

            // Set anchor to bottom-right (1, 0)
            rt.anchorMin = new Vector2(1, 0);
            rt.anchorMax = new Vector2(1, 0);

            // Set pivot to bottom-right (1, 0)
            rt.pivot = new Vector2(1, 0);

            // The overlay is anchored and pivoted at the parent's bottom-right corner with a 1 by
            // 1 size, so it covers only that corner.
            rt.sizeDelta = new Vector2(1, 1);

            // Position it at bottom-right exactly
            rt.anchoredPosition = Vector2.zero;

            _specialEnemyOverlay.gameObject.SetActive(true);
        }
    }

    public void OnPointerEnter(PointerEventData eventData) {
        if (hoverInfos != null) {
            AudioManager.INSTANCE.PlaySoundLocal("ui_button_hover", GameHandler.INSTANCE.playerHeadset.position, 1f);
            hoverInfos.gameObject.SetActive(true);
            hoverInfos.transform.position = transform.position;

            TextMeshProUGUI[] tmp = hoverInfos.GetComponentsInChildren<TextMeshProUGUI>();
            // The hover panel needs at least two text children: the first gets the name and the
            // second the kills line. Both are reset to white on every hover.
            tmp[0].color = tmp[1].color = Color.white;

            // Enemies with no kills show "???" and "Not found" instead of their translated name
            // and count.
            if (Bestiary.GetKillCount(correspondingEnemyId) > 0) {
                tmp[0].text = LocalizationInterpreter.GetTranslation(correspondingEnemyId + "_bestiary_name");
                tmp[1].text = "Kills: " + Bestiary.GetKillCount(correspondingEnemyId);
            } else {
                tmp[0].text = "???";
                tmp[1].text = "Not found";
            }
        }
    }

    public void OnPointerExit(PointerEventData eventData) {
        if (hoverInfos != null) {
            hoverInfos.gameObject.SetActive(false);
        }
    }
}
