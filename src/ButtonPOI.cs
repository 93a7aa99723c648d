/*
 * Map marker for a point of interest. Once the GameHandler reports it is initialized, a found POI
 * swaps in its own sprite, and hovering shows the POI's localized name through the world map's
 * hover info, or "???" while it is unfound.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ButtonPOI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public WorldMapUI worldMapUI;
    public POIInterpreter.POIDiskRepresentation poiDiskRepresentation;

    private void Start()
    {
        GameHandler.INSTANCE.GameHandlerInitialized += Instance_GameHandlerInitialized;
    }

    private void OnDestroy()
    {
        // GameHandler may already be gone during teardown, so the handler is only removed while an
        // instance still exists.
        if (GameHandler.INSTANCE != null)
        {
            GameHandler.INSTANCE.GameHandlerInitialized -= Instance_GameHandlerInitialized;
        }
    }

    private void Instance_GameHandlerInitialized(bool pWasFirstLoad)
    {
        // An unfound POI keeps the sprite already set on its Image.
        if (poiDiskRepresentation.HasFound)
        {
            GetComponent<Image>().sprite = poiDiskRepresentation.sprite;
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        GameHandler.INSTANCE.DoHapticPulseWithMainUIHand();

        string promptTitle = poiDiskRepresentation.HasFound ? poiDiskRepresentation.GetLocalizedName() : "???";

        worldMapUI.ShowHoverInfo(transform.position, promptTitle);
        AudioManager.INSTANCE.PlaySoundLocal("ui_button_hover", GameHandler.INSTANCE.playerHeadset.position);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        worldMapUI.hoverInformation.gameObject.SetActive(false);
    }
}
