/*
 * World-map floor button whose look and hover title depend on whether a special event has been
 * found. After GameHandler initialization it shows either its Inspector sprite or the undiscovered
 * sprite, and hovering shows the floor title, "???" or a custom prompt.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ButtonWorldmapFloor : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public WorldMapUI worldmapUI;
    public int lockedBehindEvent;
    public DUNGEON_FLOOR dFloor;
    public string customPrompt;
    public Sprite undiscoveredSprite;
    public bool notImplemented;

    private bool _encountered = false;
    private Sprite _unlockedSprite;

    public void Start()
    {
        // Captured before any swap so the original sprite can be put back once the event is found.
        _unlockedSprite = GetComponent<Image>().sprite;
        GameHandler.INSTANCE.GameHandlerInitialized += Instance_GameHandlerInitialized;
    }

    private void OnDestroy()
    {
        if (GameHandler.INSTANCE != null)
        {
            GameHandler.INSTANCE.GameHandlerInitialized -= Instance_GameHandlerInitialized;
        }
    }

    private void Instance_GameHandlerInitialized(bool pWasFirstLoad)
    {
        if (notImplemented)
        {
            return;
        }
        // Home base never checks the event, so its sprite stays as set and _encountered stays
        // false; its hover title is "???" unless customPrompt is set.
        if (dFloor != DUNGEON_FLOOR.HOME_BASE)
        {
            _encountered = GameHandler.INSTANCE.specialEventsGraph.HasFoundSpecialEvent(lockedBehindEvent);
            GetComponent<Image>().sprite =  _encountered ? _unlockedSprite : undiscoveredSprite;
        }       
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        GameHandler.INSTANCE.DoHapticPulseWithMainUIHand();

        string promptTitle = _encountered ? Util.GetDungeonTitle(dFloor) : "???";
        // A non-empty customPrompt overrides both the floor title and "???".
        if (customPrompt.Length > 0)
        {
            promptTitle = customPrompt;
        }

        worldmapUI.ShowHoverInfo(transform.position, promptTitle);
        AudioManager.INSTANCE.PlaySoundLocal("ui_button_hover", GameHandler.INSTANCE.playerHeadset.position);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        worldmapUI.hoverInformation.gameObject.SetActive(false);
    }   
}
