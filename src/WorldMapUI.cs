using TMPro;
using UnityEngine;

/// <summary>
/// The world map: its floor and point of interest buttons show their name in the hover box while
/// pointed at and hide it again.
/// </summary>
public class WorldMapUI : MonoBehaviour
{
    public TextMeshProUGUI hoverInformation;
    public Vector3 hoverOffset;

    public void ShowHoverInfo(Vector3 position, string text)
    {
        hoverInformation.gameObject.SetActive(true);
        hoverInformation.transform.position = position + hoverOffset;
        hoverInformation.text = text;
    }
}
