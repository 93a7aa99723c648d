using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class ShopRoomTests
{
    // Seed 4 places the shop, a locked loot room and a challenge chest room on the first floor.
    static WorldGeneratorEvolved StartRun(GameHandler gh)
    {
        Assert.True(PlayerLoopRunner.RunUntil(() => gh.mainMenu.inMainMenu, 60), "the main menu did not open");
        gh.mainMenu.CloseMainMenu();
        var generator = GameBoot.StartRun(gh, "4");
        PlayerLoopRunner.RunFrames(120);
        return generator;
    }

    static T InRoom<T>(WorldGeneratorEvolved generator, string type) where T : Component =>
        Object.FindObjectsByType<T>(FindObjectsSortMode.None).Single(x => generator.GetRoomAtRealPos(x.transform.position)?.type == type);

    // The player's weapon hit, as a swing delivers it.
    static void Hit(LivingBase target) => target.DoHit(null, 5, DamageType.PLAYER_PRIMARY_KNOCKBACK, target.transform.position);

    [Fact]
    public void TheShopSellsItsItemForCoinsRefusingTooFewAndItsKeeperFightsWhenHit()
    {
        var gh = GameBoot.Boot();
        var generator = StartRun(gh);
        var buyArea = InRoom<BuyItem>(generator, RoomTypes.SHOP);
        gh.TeleportTo(buyArea.transform.position + Vector3.back * 2, false); // the player walks into the shop
        Assert.True(PlayerLoopRunner.RunUntil(() => buyArea.spawnedItem != null && buyArea.spawnedItem.GetComponent<ItemBase>().currentlyInShop, 60), "the buy area shows no item");
        var item = buyArea.spawnedItem.GetComponent<ItemBase>();
        PlayerLoopRunner.RunFrames(60); // a buy within a second of arriving is not taken
        var hand = gh.playerController.rightHand;
        void TouchAndPress()
        {
            gh.playerController.InputActions.RightHand.Trigger.Simulate(InputActionPhase.Performed);
            buyArea.SendMessage("OnTriggerStay", hand.GetComponent<Collider>()); // the hand is in the buy area
            gh.playerController.InputActions.RightHand.Trigger.Simulate(InputActionPhase.Canceled);
            PlayerLoopRunner.Frame();
        }

        gh.playerLiving.CurrentCash = item.PriceInShop - 1; // as coins picked up add to it
        TouchAndPress();
        Assert.True(item.currentlyInShop);
        gh.playerLiving.CurrentCash += 1;
        TouchAndPress();
        Assert.False(item.currentlyInShop);
        Assert.Equal(0, gh.playerLiving.CurrentCash);

        var keeper = Object.FindAnyObjectByType<Shopkeeper>();
        Hit(keeper.LivingBase);
        Assert.True(PlayerLoopRunner.RunUntil(() => Object.FindAnyObjectByType<AICorruptedShopkeeper>() != null, 20 * 60), "the keeper's fight did not start");
    }
}
