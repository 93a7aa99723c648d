/*
 * Holds the three inspector-assigned text fields of a roadmap card and exposes them read-only for
 * other code to fill.
 */
using TMPro;
using UnityEngine;

public class RoadmapCardUI : MonoBehaviour
{
	[SerializeField]
	private TextMeshProUGUI _titleText;
	[SerializeField]
	private TextMeshProUGUI _statusText;
	[SerializeField]
	private TextMeshProUGUI _descriptionText;

	public TextMeshProUGUI TitleText => _titleText;
	public TextMeshProUGUI StatusText => _statusText;
	public TextMeshProUGUI DescriptionText => _descriptionText;
}
