using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class ShopRoomTests
{
    // Seed 4 places the shop, a locked loot room and a challenge chest room on the first floor.
    static WorldGeneratorEvolved StartRun(GameHandler gh)
    {
        var generator = GameBoot.StartRunFromMenu(gh, "4");
        PlayerLoopRunner.RunFrames(120);
        return generator;
    }

    static T InRoom<T>(WorldGeneratorEvolved generator, string type) where T : Component =>
        Object.FindObjectsByType<T>(FindObjectsSortMode.None).Single(x => generator.GetRoomAtRealPos(x.transform.position)?.type == type);

    [Fact]
    public void TheShopSellsItsItemForTheCoinsOfTheClearedFloorRefusingTooFewAndItsKeeperFightsWhenHit()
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

        TouchAndPress();
        Assert.True(item.currentlyInShop); // no coins yet

        // The player clears the floor with the sword: each enemy room's pots and its enemies, who come when the player
        // walks in; then walks over their drops, whose coins fly to the player's body (the engine moving them).
        foreach (var room in generator.GetAllRoomsInWorld().Where(r => r.type == RoomTypes.ENEMY))
        {
            gh.TeleportTo(room.GetWorldPosBase() + new Vector3(4, 0, 4));
            PlayerLoopRunner.RunFrames(120);
            foreach (var living in GameBoot.Spawned<LivingBase>().Where(l => (l is EnemyBase || l.livingId == Objects.PROP_POT) && generator.GetRoomAtRealPos(l.transform.position) == room))
                GameBoot.StrikeDown(gh, living);
        }
        PlayerLoopRunner.RunFrames(30);
        foreach (var coin in GameBoot.Spawned<Coin>())
        {
            var body = coin.GetComponent<Rigidbody>();
            gh.TeleportTo(coin.transform.position);
            coin.SendMessage("OnTriggerStay", gh.playerLiving.livingTrigger);
            Assert.True(PlayerLoopRunner.RunUntil(() => { if (coin) body.position += body.linearVelocity * PlayerLoopRunner.frameDeltaTime; return coin == null; }, 300), "a coin was not picked up");
        }
        int cash = gh.playerLiving.CurrentCash;
        Assert.True(cash >= item.PriceInShop, cash + " coins from the floor"); // gamedata/droptables.json: a pot's coin, an enemy's two

        gh.TeleportTo(buyArea.transform.position + Vector3.back * 2, false);
        TouchAndPress();
        Assert.False(item.currentlyInShop);
        Assert.Equal(cash - item.PriceInShop, gh.playerLiving.CurrentCash);

        var keeper = Object.FindAnyObjectByType<Shopkeeper>();
        GameBoot.Strike(gh, keeper);
        Assert.True(PlayerLoopRunner.RunUntil(() => Object.FindAnyObjectByType<AICorruptedShopkeeper>() != null, 20 * 60), "the keeper's fight did not start");
    }

    [Fact]
    public void TheLockedLootRoomsDoorOpensWithAKeyNotWithoutAndItsChestDropsItsTable()
    {
        var gh = GameBoot.Boot();
        var generator = StartRun(gh);
        var room = generator.GetAllRoomsInWorld().Single(r => r.type == RoomTypes.LOCKED_LOOT);
        gh.TeleportTo(room.GetWorldPosBase() + new Vector3(4, 0, 4), false);
        PlayerLoopRunner.RunFrames(60);
        var door = Object.FindObjectsByType<PrisonDoor>(FindObjectsSortMode.None).OrderBy(d => Vector3.Distance(d.transform.position, room.GetWorldPosBase())).First();
        var doorLock = door.correspondingLock;
        var hand = gh.playerController.rightHand;
        var exceptions = new System.Collections.Generic.List<string>();
        Application.logMessageReceived += (message, stack, type) => { if (type == LogType.Exception) exceptions.Add(message + stack); };
        void UseLock()
        {
            doorLock.SendMessage("OnTriggerEnter", hand.handInteractCollider); // the hand touches the lock
            gh.playerController.InputActions.RightHand.Trigger.Simulate(InputActionPhase.Performed);
            PlayerLoopRunner.Frame();
            gh.playerController.InputActions.RightHand.Trigger.Simulate(InputActionPhase.Canceled);
            doorLock.SendMessage("OnTriggerExit", hand.handInteractCollider); // and draws back
            PlayerLoopRunner.RunFrames(30);
        }

        UseLock();
        Assert.True(door.closedCollider != null, "the door opened without a key");
        gh.playerLiving.CurrentKeys += 1; // as a picked up key adds to it
        UseLock();
        Assert.True(door.closedCollider == null, "the key did not open the door");
        Assert.Equal(0, gh.playerLiving.CurrentKeys);
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions)); // the lock's name bubble over the hand touching it again

        var chest = InRoom<Chest>(generator, RoomTypes.LOCKED_LOOT);
        var coins = Object.FindObjectsByType<Coin>(FindObjectsSortMode.None).Length;
        GameBoot.Strike(gh, chest);
        PlayerLoopRunner.RunFrames(10);
        Assert.InRange(Object.FindObjectsByType<Coin>(FindObjectsSortMode.None).Length - coins, 3, 5); // the chest_default table's coins
    }

    [Fact]
    public void TheChallengeChestsWaveIsSurvivedAndItDropsItsLoot()
    {
        var gh = GameBoot.Boot();
        var generator = StartRun(gh);
        var chest = InRoom<Chest>(generator, RoomTypes.CHALLENGE_CHEST);
        var enemies = Object.FindObjectsByType<EnemyBase>(FindObjectsSortMode.None);
        GameBoot.Strike(gh, chest);
        PlayerLoopRunner.RunFrames(5 * 60); // the wave comes out one enemy a second
        var wave = Object.FindObjectsByType<EnemyBase>(FindObjectsSortMode.None).Except(enemies).ToArray();
        Assert.NotEmpty(wave);
        int Loot() => Object.FindObjectsByType<Coin>(FindObjectsSortMode.None).Count(c => c.transform.position == chest.transform.position + Vector3.up * 0.5f); // where the wave's loot drops
        foreach (var enemy in wave.Skip(1)) GameBoot.StrikeDown(gh, enemy);
        PlayerLoopRunner.RunFrames(10);
        Assert.Equal(0, Loot());
        GameBoot.StrikeDown(gh, wave[0]);
        PlayerLoopRunner.RunFrames(10);
        Assert.InRange(Loot(), 5, 8); // the challenge_chest table's coins
    }

    [Fact]
    public void TheShopsSlotMachineTradesAKeyForCoinsOnceJackpotJunctionIsBought()
    {
        var gh = GameBoot.Boot();
        gh.progressHandler.GetProgressById("jackpot_junction").OnBuy(); // bought as the insight shop's buy button records it
        var generator = StartRun(gh);
        var gimmick = InRoom<ShopGimmick>(generator, RoomTypes.SHOP);
        Assert.True(gimmick.gameObject.activeSelf);

        gh.playerLiving.CurrentKeys += 1; // as a picked up key adds to it
        var coins = Object.FindObjectsByType<Coin>(FindObjectsSortMode.None).Length;
        GameBoot.Strike(gh, gimmick);
        PlayerLoopRunner.RunFrames(90); // the machine works for 1.3 s
        Assert.Equal(0, gh.playerLiving.CurrentKeys);
        Assert.Equal(coins + 5, Object.FindObjectsByType<Coin>(FindObjectsSortMode.None).Length);
    }

    [Fact]
    public void TheShopsScryingGlassTakesCoinsForTheGrandLibraryOnceItToldItsStory()
    {
        var gh = GameBoot.Boot();
        var generator = StartRun(gh);
        var glass = InRoom<PropDonationScryingGlass>(generator, RoomTypes.SHOP);
        var player = gh.playerController.GetComponentsInChildren<Collider>().Single(c => c.CompareTag("PlayerCollisionObject"));
        var bubble = glass.speechbubbleAcolyte.GetComponent<SpeechbubbleNew>();
        gh.TeleportTo(bubble.transform.position);
        Assert.True(PlayerLoopRunner.RunUntil(() => bubble.IsLoaded, 60));
        gh.playerLiving.CurrentCash = 2; // as coins picked up add to it
        int libraryCoins = gh.playerLiving.GrandLibraryCoins;
        var trigger = gh.playerController.InputActions.RightHand.Trigger;
        void PressTrigger()
        {
            trigger.Simulate(InputActionPhase.Performed);
            PlayerLoopRunner.Frame();
            trigger.Simulate(InputActionPhase.Canceled);
            PlayerLoopRunner.RunFrames(60); // a coin's flight
        }

        glass.SendMessage("OnTriggerEnter", player);
        PressTrigger();
        Assert.Equal(2, gh.playerLiving.CurrentCash); // not before its story

        // Its bubble's talk button tells the story, the trigger ends it; the player steps in again and gives two coins.
        bubble.SendMessage("OnTriggerEnter", player);
        bubble.buttonTalk.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.True(PlayerLoopRunner.RunUntil(() => bubble.canContinue, 600), "the glass told no story");
        trigger.Simulate(InputActionPhase.Performed);
        Assert.False(bubble.IsOpen);
        trigger.Simulate(InputActionPhase.Canceled);
        glass.SendMessage("OnTriggerExit", player);
        glass.SendMessage("OnTriggerEnter", player);
        PressTrigger();
        PressTrigger();
        PressTrigger();
        Assert.Equal(0, gh.playerLiving.CurrentCash);
        Assert.Equal(libraryCoins + 2, gh.playerLiving.GrandLibraryCoins);
    }
}
