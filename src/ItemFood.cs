/*
 * A networked food item that heals the player when it is held close to their headset. On spawn it
 * sets a short despawn delay and starts a coroutine that, at new-game-plus level 2 or higher,
 * hides and despawns food not held in an inventory slot. In single player it can also show a
 * one-time hint, which is removed and marked as seen the first time the food goes into a slot.
 * Update checks each frame whether the held food is near enough to eat, and Eat plays a networked
 * sound, hands the item to the player's eat coroutine, kills it and raises the consumption
 * statistics.
 */
using Fusion;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Services.Core;
using UnityEngine;

public class ItemFood : ItemBase
{
    [Header("Food Specific")]

    public FOOD_TYPE type;
    public short healAmount;
    public string heartTypeOverride;
    public Sprite highlightInfoSprite;
    /// <summary>
    /// Makes Eat run only once, because Update keeps running while the item is still held before
    /// its despawn finishes.
    /// </summary>
    private bool _wasEaten;

    /// <summary>
    /// Eating radius at player scale 1, multiplied by the player's x scale, so a scale of 2 gives a
    /// radius of 0.6.
    /// </summary>
    public float distanceFromHeadsetToEat = 0.3f;

    public enum FOOD_TYPE { APPLE, POTATO, STEAK, DRAGONFRUIT, YAM, BEET, PLUM, PEAR, ORANGE, CHICKEN, ACAI, CHEESE }

    public override void Spawned()
    {
        base.Spawned();
        livingBase = GetComponent<LivingBase>();
        livingBase.SetDefaultDespawnAfterTime(0.5f);

        StartCoroutine(DestroyFoodItemIfNeeded());

        // The hint appears only if the saved flag has never been set (it defaults to false), the
        // item is not in the shop, and the game is single player.
        if (!ES3.Load<bool>("done_first_time_wrist_slots", false, GI.e3Settings) && !currentlyInShop && GI.IsSinglePlayer())
        {
            var hint = Instantiate(GI.stringToObjectMapper.GetObject("look_at_hint"), transform, false);
            hint.GetComponentInChildren<TMPro.TextMeshPro>().text = LocalizationInterpreter.GetTranslation("first_time_food_hint");
            hint.transform.localPosition += Vector3.up * 0.20f;
        }
    }

    IEnumerator DestroyFoodItemIfNeeded()
    {
        if (GI.initialized)
        {
            if (GI.playerLiving.newGamePlusLevel >= 2)
            {
                // Waits for save loading to finish so the slots hold their restored contents
                // before the check below.
                while (GI.runSaveManager.isInLoadRoutine)
                    yield return null;

                // Keeps the food only if an occupied slot holds this exact object; with no
                // occupied slots, All returns true and the food is removed.
                if (GI.inventory.slots.Where(slot => slot.objectInSlot).All(slot => slot.objectInSlot.gameObject != gameObject))
                {
                    // The first child is hidden on every peer, but only the state-authority peer
                    // despawns the network object, one second later.
                    transform.GetChild(0).gameObject.SetActive(false);
                    if (HasStateAuthority)
                    {
                        RunInSeconds(1f, () =>
                        {
                            Runner.Despawn(networkObject);
                        });
                    }
                    yield break;
                }
            }
        }
    }
    public override void OnPutInSlot(Slot slot)
    {
        base.OnPutInSlot(slot);
        // A TextMeshPro child is taken as a sign that the hint exists; saving the flag stops the
        // hint from appearing on later spawns.
        if (GetComponentInChildren<TMPro.TextMeshPro>() != null)
        {
            ES3.Save<bool>("done_first_time_wrist_slots", true, GI.e3Settings);
            Destroy(GetComponentInChildren<TMPro.TextMeshPro>().gameObject);
        }
    }

    void Update()
    {
        if (GetCurrentGrabbedHand())
        {
            if (Vector3.Distance(transform.position, GI.playerHeadset.position) <
                (distanceFromHeadsetToEat * GI.playerLiving.transform.localScale.x) && 
                !_wasEaten && !GI.playerLiving.isDead)
            {
                // At full health only a yam is eaten; other foods stay in the hand.
                if ( GI.playerLiving.Health != GI.playerLiving.MaxHealth || type == FOOD_TYPE.YAM )
                {
                    _wasEaten = true;
                    Eat();
                }
            }
        }
    }

    void Eat()
    {
        AudioManager.INSTANCE.PlaySoundNetwork(livingBase.livingSoundId + "_eat", GI.playerHeadset.transform.position);
        GI.playerLiving.StartCoroutine(GI.playerLiving.HandleFoodEat(this));
        livingBase.OnDeath();
        GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.TOTAL_FOOD_CONSUMED, 1);
        // Per-type counters are keyed by the livingId string; an id not listed here, such as acai,
        // counts only toward the total.
        switch (livingBase.livingId)
        {
            case "item_food_apple":
                GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.TOTAL_APPLES_CONSUMED, 1);
                break;
            case "item_food_potato":
                GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.TOTAL_POTATOES_CONSUMED, 1);
                break;
            case "item_food_steak":
                GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.TOTAL_STEAKS_CONSUMED, 1);
                break;
            case "item_food_dragonfruit":
                GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.TOTAL_DRAGONFRUITS_CONSUMED, 1);
                break;
            case "item_food_beet":
                GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.TOTAL_BEETS_CONSUMED, 1);
                break;
            case "item_food_cheese":
                GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.TOTAL_CHEESE_CONSUMED, 1);
                break;
            case "item_food_chicken":
                GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.TOTAL_CHICKENS_CONSUMED, 1);
                break;
            case "item_food_orange":
                GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.TOTAL_ORANGES_CONSUMED, 1);
                break;
            case "item_food_pear":
                GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.TOTAL_PEARS_CONSUMED, 1);
                break;
            case "item_food_plum":
                GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.TOTAL_PLUMS_CONSUMED, 1);
                break;
            case "item_food_yam":
                GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.TOTAL_YAM_CONSUMED, 1);
                break;
            default:
                break;
        }
    }
}
