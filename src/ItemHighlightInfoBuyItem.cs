/*
 * Fills a shop item's price label and help line, and colours both by whether the player's shared
 * cash pool covers the price.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
public class ItemHighlightInfoBuyItem : MonoBehaviour
{
	[Header("Configuration")]
	public TextMeshProUGUI helpText;
	public TextMeshProUGUI priceText;
	public void UpdateBuyInfo(ItemBase _b)
	{
		priceText.text = _b.PriceInShop.ToString();
		// An exact match counts as affordable, so a price of 50 with 50 in the pool shows a yellow
		// price and the trigger prompt.
		if (GameHandler.INSTANCE.playerLiving.SharedCashPool >= _b.PriceInShop)
		{
			helpText.color = Color.white;
			if (_b.PriceInShop == 0)
			{
				helpText.text = LocalizationInterpreter.GetTranslation("buy_item_free");
			}
			else
			{
				helpText.text = LocalizationInterpreter.GetTranslation("buy_item_press_trigger");
			}
			priceText.color = Color.yellow;
		}
		else
		{
			helpText.color = Color.red;
			helpText.text = LocalizationInterpreter.GetTranslation("buy_item_cant_afford");
			priceText.color = Color.red;
		}
	}
}
