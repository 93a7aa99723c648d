/*
 * Fills one hover tooltip row on the stat screen with a text and an icon chosen by id. The text
 * turns red when it contains a minus sign, or forest green when negativeIsGood is set. The icon is
 * looked up first in a fixed id switch and then in the pickup, progress and potion lists. A later
 * match overrides an earlier one. A potion match uses the orb sprite tinted with the potion
 * colour.
 */
using System;
using System.Linq;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class StatScreen_HoverDetailInfos : MonoBehaviour
{
    public TextMeshProUGUI text;
    public Image image;

    [Header("Default Sprites")] public Sprite defaultValue;
    public Sprite modifierOdious;
    public Sprite spriteOrb;
    public Sprite foodBeet;
    public Sprite foodPlum;
    public Sprite foodPear;
    public Sprite foodChicken;
    public Sprite foodCheese;
    public Sprite jackpot;
    public Sprite slotMachine;
    public Sprite sacrificeStatue;
    public Sprite boughtItemIncentive;
    public Sprite newGamePlus;

    public GameHandler GI
    {
        get => GameHandler.INSTANCE;
    }


    /// <summary>
    /// The sprite parameter is never read. An id that matches nothing leaves the sprite from the
    /// previous call but resets the tint to white.
    /// </summary>
    public void SetValues(string id, string text, Sprite sprite = null, bool negativeIsGood = false)
    {
        // Any minus sign counts, not just a leading one. For example, "-5" with negativeIsGood
        // gives green, and without it gives red.
        if (text.Contains("-"))
        {
            this.text.color = negativeIsGood ? Color.forestGreen : Color.red;
        }
        else
        {
            this.text.color = Color.white;
        }

        this.text.text = text;

        image.color = Color.white;
        switch (id)
        {
            case "defaultValue":
                image.sprite = defaultValue;
                break;

            case "modifier_odious":
                image.sprite = modifierOdious;
                break;

            case "food_beet":
                image.sprite = foodBeet;
                break;
            case "food_plum":
                image.sprite = foodPlum;
                break;
            case "food_pear":
                image.sprite = foodPear;
                break;
            case "food_chicken":
                image.sprite = foodChicken;
                break;
            case "food_cheese":
                image.sprite = foodCheese;
                break;
            case "jackpot":
                image.sprite = jackpot;
                break;
            case "slot_machine":
                image.sprite = slotMachine;
                break;
            case "sacrifice_statue":
                image.sprite = sacrificeStatue;
                break;
            case "bought_item_incentive":
                image.sprite = boughtItemIncentive;
                break;
            case "new_game_plus_level":
                image.sprite = newGamePlus;
                break;
        }
        
        // These lookups run after the switch, so a pickup or progress entry with the same id
        // replaces a default sprite.
        var pickup = GI.itemInterpreter.GetPickupById(id);
        if (pickup != null)
        {
            image.sprite = pickup.sprite;
        }

        var progress = GI.progressHandler.GetProgressById(id);
        if (progress != null)
        {
            image.sprite = progress.sprite;
        }

        // The potion check runs last. Its tint is the only case where the image colour is not
        // white.
        var potion = GI.potionInterpreter.potionsOnDisk.FirstOrDefault(x => x.id == id);
        if (potion != null)
        {
            image.sprite = spriteOrb;
            image.color = potion.color;
        }
    }
}
