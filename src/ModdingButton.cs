/*
 * Turns pointer enter and exit on this UI object into C# events that carry the inspector-set
 * customData string, so listeners can react to hover without implementing EventSystem handlers
 * themselves.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class ModdingButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public delegate void OnButtonHovered(ModdingButton sender, string customData);
    public delegate void OnButtonExited(ModdingButton sender, string customData);
    
    public event OnButtonHovered ButtonHovered;
    public event OnButtonExited ButtonExited;

    public string customData;
    
    public void OnPointerEnter(PointerEventData eventData)
    {
        // With no subscribers the null-conditional call does nothing.
        ButtonHovered?.Invoke(this, customData);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        ButtonExited?.Invoke(this, customData);
    }
}
