/*
 * Holds the serialized references of one news card (title, description, date, thumbnail and
 * button). It exposes them read-only, so other code can fill in the card and hook up the button.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class NewsCardUI : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI _titleText;
    public TextMeshProUGUI TitleText => _titleText;

    [SerializeField]
    private TextMeshProUGUI _descriptionText;
    public TextMeshProUGUI DescriptionText => _descriptionText;

    [SerializeField] 
    private TextMeshProUGUI _dateText;
    public TextMeshProUGUI DateText => _dateText;

    [SerializeField] 
    private Image _thumbnailImage;
    public Image ThumbnailImage => _thumbnailImage;

    [SerializeField] 
    private Button _button;
    public Button Button => _button; 
}
