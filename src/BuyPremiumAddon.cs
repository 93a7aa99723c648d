/*
 * Drives a two-state buy button for one premium addon. Normally the button shows the price and
 * opens checkout. After a failed checkout it switches to a refresh label, and the next press
 * re-initializes addons through PremiumAddonManager before the button returns to the price state.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;


/// <summary>
/// UI-Component that lets the user purchase a specific premium addon.
/// </summary>
public class BuyPremiumAddon : MonoBehaviour
{
    [Header("References")]
    public Button buyButton;
    public TMP_Text buyButtonText;
    
    [Header("Translations")]
    public string buyFormattedPriceTranslationId;
    public string buyNoPriceTranslationId;
    public string refreshAddonsTranslationId;

    /// <summary>
    /// Must be set before Initialize, because the first visual update already asks for this addon's
    /// price.
    /// </summary>
    public PremiumAddonManager.PremiumAddonId PremiumAddonId { get; set; }

    private PremiumAddonManager _premiumAddonManager;
    /// <summary>
    /// Starts as OpenCheckoutWindow, the enum's first value.
    /// </summary>
    private ButtonState _buttonState;

    private enum ButtonState
    {
        OpenCheckoutWindow,
        RefreshAddons
    }

    public void Initialize(PremiumAddonManager premiumAddonManager)
    {
        _premiumAddonManager = premiumAddonManager;
        UpdateButtonVisuals();

        buyButton.onClick.AddListener(OnBuyAddonPressed);
    }

    private void OnBuyAddonPressed()
    {
        switch (_buttonState)
        {
            case ButtonState.OpenCheckoutWindow:
                // Only a failed checkout changes state; a successful one leaves the button showing
                // the price.
                _premiumAddonManager.TryCheckoutAddon(PremiumAddonId, out bool couldOpenCheckout);
                if (!couldOpenCheckout)
                {
                    _buttonState = ButtonState.RefreshAddons;
                }
                break;

            case ButtonState.RefreshAddons:
                // The refresh press always returns to the checkout state, whatever
                // InitializeAddons achieves.
                _premiumAddonManager.InitializeAddons();
                _buttonState = ButtonState.OpenCheckoutWindow;
                break;
        }

        UpdateButtonVisuals();
    }

    private void UpdateButtonVisuals()
    {
        switch (_buttonState)
        {
            case ButtonState.OpenCheckoutWindow:
                DisplayAddonPrice();
                break;

            case ButtonState.RefreshAddons:
                buyButtonText.text = LocalizationInterpreter.GetTranslation(refreshAddonsTranslationId);
                break;
        }
    }

    private void DisplayAddonPrice()
    {
        // The label is the translated prefix, a space, then the formatted price; without a price,
        // only the no-price translation is shown.
        var couldGetPrice = _premiumAddonManager.TryGetFormattedAddonPrice(PremiumAddonId, out string priceFormatted);

        if (couldGetPrice)
        {
            buyButtonText.text = LocalizationInterpreter.GetTranslation(buyFormattedPriceTranslationId) + " " + priceFormatted;
        }
        else
        {
            buyButtonText.text = LocalizationInterpreter.GetTranslation(buyNoPriceTranslationId);
        }
    }
}
