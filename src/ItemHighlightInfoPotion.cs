/*
 * Fills the potion or food panel with the item's localized name and description, and shows a
 * duration badge only for potions with a positive effect time.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
public class ItemHighlightInfoPotion : MonoBehaviour
{
	[Header("Configuration")]
	public TextMeshProUGUI potionName;
	public TextMeshProUGUI textPotionDuration;
	public TextMeshProUGUI textPotionDesc;
	public GameObject bgPotionDuration;
	public Text rarity;
	public Image bg;
	public void UpdatePotionInfos(ItemBase _i, ItemHightlightInfo _info)
	{
		potionName.text = _i.GetLocalizedName();
		textPotionDesc.text = _i.GetLocalizedDesc();
		if (_i is ItemPotion itemPotion)
		{
			// A zero or negative effect time hides the badge and clears its text rather than
			// showing "0 sec.".
			if (itemPotion.potionRepresentation.effectTime <= 0f)
			{
				textPotionDuration.text = "";
				bgPotionDuration.SetActive(value: false);
			}
			else
			{
				bgPotionDuration.SetActive(value: true);
				textPotionDuration.text = itemPotion.potionRepresentation.effectTime + " sec.";
			}
		}
		else
		{
			// Items that are neither potions nor food leave the badge as it was.
			if (!(_i is ItemFood))
			{
				return;
			}
			bgPotionDuration.SetActive(value: false);
		}
	}
}
