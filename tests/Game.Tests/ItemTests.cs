using System.Linq;
using UnityEngine;
using Xunit;
using static GameBoot;

/// <summary>The item room a run's first floor holds and what its podests, item spawn and crystal spawner give.</summary>
public class ItemTests
{
    /// <summary>A run from the home base's panel whose floor holds the item room (seed 17 places it in the start's
    /// cluster: its podest rolls the vitality charm, its choose-one podest the war horn and the vitality charm);
    /// the player walks into it and its objects are built.
    /// A run without a seed (whose finds are recorded) rolls its own; its floor is then generated again from 17.</summary>
    static RoomCreator.RoomFile StartRunInItemRoom(GameHandler gh, bool seeded = true)
    {
        LeaveMainMenu(gh);
        var generator = StartRun(gh, seeded ? "17" : "");
        if (!seeded) Regenerate(gh, generator, 17);
        Assert.True(PlayerLoopRunner.RunUntil(() => generator._canGenerateWorldObjects, 600), "the floor's objects were not built");
        var room = Assert.Single(generator.GetAllRoomsInWorld(), r => r.type == RoomTypes.ITEM);
        gh.TeleportTo(room.GetWorldPosBase() + new Vector3(6, 0, 6));
        PlayerLoopRunner.RunFrames(30);
        return room;
    }

    static ItemUpgrade[] Relics(GameHandler gh, RoomCreator.RoomFile room) =>
        Spawned<ItemUpgrade>().Where(r => gh.currentWorldGenerator.GetRoomAtRealPos(r.transform.position) == room).OrderBy(r => r.transform.position.x).ToArray();

    [Fact]
    public void TheItemRoomsPodestRelicRaisesItsStatIsListedInTheWristInventoryAndShowsInTheCompendium()
    {
        var gh = GameBoot.Boot();
        var room = StartRunInItemRoom(gh, false);
        var relic = Relics(gh, room)[0]; // the podest's, at the room's west side
        Assert.NotNull(relic.GetComponentInParent<Podest>());
        Assert.Equal("vitality_charm", relic.rolledItem.id);
        int maxHealth = gh.playerLiving.MaxHealth;

        TouchAndPressTrigger(gh, relic);
        PlayerLoopRunner.RunFrames(5);

        Assert.Equal(maxHealth + 2, gh.playerLiving.MaxHealth);
        Assert.Contains(gh.inventory.pickupsInInventory, p => p.correspondingUpgrade.id == "vitality_charm");
        gh.EndRun(false); // the run ends, the player goes home
        Assert.True(PlayerLoopRunner.RunUntil(() => gh.initialized && gh.currentFloor == DUNGEON_FLOOR.HOME_BASE, 3000), "the run did not end");
        PlayerLoopRunner.RunFrames(30);
        var compendium = Assert.Single(Spawned<UnlockCompendium>());
        Assert.Contains(compendium.itemLayout.GetComponentsInChildren<UIPickupImage>(), e => e.correspondingUpgrade?.id == "vitality_charm");
    }

    [Fact]
    public void TakingOneOfTheChooseOnePodestsRelicsWithersTheOtherAndAnActivatableOneTakesTheActiveSlot()
    {
        var gh = GameBoot.Boot();
        var room = StartRunInItemRoom(gh);
        var offered = Relics(gh, room).Skip(1).ToArray(); // the choose-one podest's two, at the room's east side
        Assert.All(offered, r => Assert.NotNull(r.GetComponentInParent<PodestChooseOne>()));
        var horn = offered.Single(r => r.rolledItem.id == "war_horn");
        var other = offered.Single(r => r != horn);

        TouchAndPressTrigger(gh, horn);
        PlayerLoopRunner.RunFrames(90);

        Assert.True(other == null, "the other relic did not wither away");
        Assert.Equal("war_horn", gh.itemInterpreter.currentUsable.id);
        Assert.Equal("war_horn", gh.activePickupSlot.activePickup.id);
    }

    [Fact]
    public void TheItemRoomsKeyPickedUpCountsInTheKeysTheHudShows()
    {
        var gh = GameBoot.Boot();
        StartRunInItemRoom(gh);
        var key = Assert.Single(Spawned<Coin>(), c => c.keyAmount == 1);
        gh.TeleportTo(key.transform.position + gh.playerController.transform.position - gh.playerLiving.GetCenterInWorld()); // the player's body at the key
        key.StartCoroutine(key.MoveTowardsPlayer(gh.networkHandler.GetNetworkRunner().LocalPlayer)); // the player came within its trigger
        Assert.True(PlayerLoopRunner.RunUntil(() => key == null, 600), "the key was not picked up");
        Assert.Equal(1, gh.playerLiving.SharedKeyPool); // the keys the HUD shows
    }

    [Fact]
    public void AJournalPagePickedUpInTheRunShowsOnTheJournalBoardOnceHome()
    {
        var gh = GameBoot.Boot();
        var room = StartRunInItemRoom(gh, false);
        // Spawned by its id with the page's id, as a lore event places it.
        var page = gh.QueueInstantiate(gh.GetObjectMapping(Objects.ITEM_JOURNAL_PAGE), room.GetWorldPosBase() + new Vector3(6, 1, 2), Quaternion.identity,
            (_, no) => no.GetComponent<JournalPageItem>().networkedJournalId = 1).GetComponent<JournalPageItem>();
        PlayerLoopRunner.RunFrames(5);

        TouchAndPressTrigger(gh, page);
        Assert.True(PlayerLoopRunner.RunUntil(() => page == null, 120), "the page was not taken");
        gh.EndRun(false);
        Assert.True(PlayerLoopRunner.RunUntil(() => gh.initialized && gh.currentFloor == DUNGEON_FLOOR.HOME_BASE, 3000), "the run did not end");
        PlayerLoopRunner.RunFrames(30);

        Assert.Equal("1/1", Assert.Single(Object.FindAnyObjectByType<UIJournalPages>().journalSelectionButtons).txtAmountFound.text);
    }

    [Fact]
    public void TheLastCrossbowPartTakenFromTheItemRoomsPodestUnlocksItsComboOnTheRunPanel()
    {
        var gh = GameBoot.Boot();
        RunPreparationUI_ButtonSelectWeapon Crossbow() => Object.FindAnyObjectByType<UIPrepareRun>().GetComponentsInChildren<RunPreparationUI_ButtonSelectWeapon>().Single(b => b.weaponCombo.id == "crossbow");
        Assert.False(Crossbow().GetComponent<UnityEngine.UI.Button>().interactable);
        GameHandler.SaveInt(SaveKeys.CROSSBOW_PARTS_PICKUP_COUNT, SaveKeys.MAXIMUM_CROSSBOW_PARTS - 1);
        GameHandler.SaveBool("talked_to_scrying_glass", true); // podests offer weapon parts once the glass was talked to
        Random.InitState(1); // the podest's roll for a weapon part (one in two) comes up
        var room = StartRunInItemRoom(gh, false);
        var part = Assert.Single(Spawned<WeaponUnlockItem>()).GetComponent<ItemUpgrade>();
        Assert.Equal("upg_crossbow_pickup", part.rolledItem.id);

        TouchAndPressTrigger(gh, part);
        gh.EndRun(false);
        Assert.True(PlayerLoopRunner.RunUntil(() => gh.initialized && gh.currentFloor == DUNGEON_FLOOR.HOME_BASE && Object.FindAnyObjectByType<UIPrepareRun>() != null, 3000), "the run did not end");

        Assert.Equal(SaveKeys.MAXIMUM_CROSSBOW_PARTS, GameHandler.LoadInt(SaveKeys.CROSSBOW_PARTS_PICKUP_COUNT, 0));
        Assert.True(Crossbow().GetComponent<UnityEngine.UI.Button>().interactable);
    }
}
