/*
 * Shows a quest's raw progress as "current / target", for example "3 / 10", only while the pointer
 * is over the bar; the text is hidden at Start and on exit.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class QuestEntry_ProgressBar : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {

    public TextMeshProUGUI txtProgressAmount;

    void Start() {
        txtProgressAmount.gameObject.SetActive(false);
    }

    public void OnPointerEnter(PointerEventData eventData) {
        GameHandler.INSTANCE.DoHapticPulseWithMainUIHand();
        AudioManager.INSTANCE.PlaySoundLocal("ui_button_hover", GameHandler.INSTANCE.playerHeadset.position);
        // The progress is read fresh from the parent row's record on each hover.
        var progress = GetComponentInParent<QuestEntry>().questRepresentation.GetProgressInfo();
        txtProgressAmount.text = progress.Item1 + " / " + progress.Item2;
        txtProgressAmount.gameObject.SetActive(true);
    }

    public void OnPointerExit(PointerEventData eventData) {
        txtProgressAmount.gameObject.SetActive(false);
    }
}
