using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static GameBoot;

public class ChallengeRoomTests
{
    static Collider PlayerCollider(GameHandler gh) => gh.playerLiving.livingTrigger; // the body, tagged PlayerCollisionObject

    static void WalkInto(GameHandler gh, RoomCreator.RoomFile room) => gh.TeleportTo(room.GetWorldPosBase() + new Vector3(4, 0, 4));

    [Fact]
    public void WithDevilishDealsTheSacrificeRoomsHealthStatueTakesAHealthForBothTriggersAndDropsItsTable()
    {
        var gh = GameBoot.Boot();
        gh.progressHandler.GetProgressById(Progresses.DEVILISH_DEALS).OnBuy();
        StartRunFromMenu(gh, "5"); // a floor with a sacrifice room whose hash makes its statue one of health
        var statue = Assert.Single(Spawned<SacrificeStatue>());
        PlayerLoopRunner.RunFrames(90); // the statue reads its room after a second
        Assert.Equal("sacrifice_statue_health", statue.dropId);
        int health = gh.playerLiving.Health;

        gh.TeleportTo(statue.transform.position);
        statue.SendMessage("OnTriggerEnter", PlayerCollider(gh));
        gh.playerController.InputActions.LeftHand.Trigger.Simulate(InputActionPhase.Performed);
        Assert.Equal(health, gh.playerLiving.Health); // one trigger alone does nothing
        gh.playerController.InputActions.RightHand.Trigger.Simulate(InputActionPhase.Performed);
        PlayerLoopRunner.Frame();

        Assert.Equal(health - 1, gh.playerLiving.Health);
        Assert.Equal(1, statue.timesSacrificed);
        Assert.Single(Spawned<ItemFood>()); // the "sacrifice_statue_health_1" table of gamedata/droptables.json: an apple
    }

    [Fact]
    public void WithoutDevilishDealsNoStatueStandsInTheSacrificeRoomAndAFloorHoldsOneSealedRoom()
    {
        var gh = GameBoot.Boot();
        var generator = StartRunFromMenu(gh, "23757");
        Assert.Contains(generator.GetAllRoomsInWorld(), r => r.type == RoomTypes.SACRIFICE);
        Assert.Empty(Spawned<SacrificeStatue>());
        // This floor grew one in each depth, and every barrier closes for any sealed room's start.
        Assert.Single(generator.GetAllRoomsInWorld(), r => r.type == RoomTypes.SEALED);
    }

    [Fact]
    public void TheSealedRoomsBarriersCloseWhenThePlayerEntersAndOpenOnceItsEnemiesAreDead()
    {
        var gh = GameBoot.Boot();
        var generator = StartRunFromMenu(gh, "2"); // a floor with a sealed room
        var room = generator.GetAllRoomsInWorld().Single(r => r.type == RoomTypes.SEALED);
        PlayerLoopRunner.RunFrames(90); // a barrier looks at its rooms a second after the floor is built
        var barriers = Spawned<MagicBarrier>().Where(b => b.GetSealedRoom() == room).ToArray();
        Assert.NotEmpty(barriers);
        Assert.All(barriers, b => Assert.False(b.instantBlockade.activeSelf));

        WalkInto(gh, room);
        EnemyBase[] InRoom() => Spawned<EnemyBase>().Where(e => generator.GetRoomAtRealPos(e.transform.position) == room && !e.isDead).ToArray();
        Assert.True(PlayerLoopRunner.RunUntil(() => InRoom().Length == 2, 600), "the room's wave did not come");
        Assert.True(gh.playerLiving.SealedRoomStarted);
        Assert.All(barriers, b => Assert.True(b.instantBlockade.activeSelf));

        PlayerLoopRunner.RunFrames(30); // a new enemy takes no damage in its first moments
        foreach (var enemy in InRoom()) StrikeDown(gh, enemy); // the player's sword
        Assert.True(PlayerLoopRunner.RunUntil(() => barriers.All(b => !b.instantBlockade.activeSelf), 300), "the barriers stayed up");
        Assert.False(gh.playerLiving.SealedRoomStarted);
        Assert.Equal(MagicBarrier.COMPLETED_SEALED_ROOM_IDENTIFIER, room.customData);
    }

    [Fact]
    public void TheLoreRoomOfTheFloorsSpecialEventLaysOutItsJournalPageWhoseUseCollectsIt()
    {
        var gh = GameBoot.Boot();
        var generator = Regenerate(gh, StartRunFromMenu(gh, ""), 1); // the first journal page's event falls on this floor
        var room = Assert.Single(generator.GetAllRoomsInWorld(), r => r.type == RoomTypes.LORE);
        Assert.Equal("lore_page_id:1", room.customData);
        WalkInto(gh, room);
        Assert.True(PlayerLoopRunner.RunUntil(() => Spawned<JournalPageItem>().Length == 1, 600), "no page was laid out");
        var page = Spawned<JournalPageItem>().Single();
        Assert.Equal(1, page.networkedJournalId);
        Assert.False(gh.specialEventsGraph.HasFoundSpecialEvent(1));

        page.OnUseStart(new InputAction.CallbackContext()); // the hand's use button on it
        PlayerLoopRunner.RunFrames(3);

        Assert.True(gh.specialEventsGraph.HasFoundSpecialEvent(1));
        Assert.Equal(1, gh.specialEventsGraph.JournalPagesFoundThisRun);
        Assert.Equal(PlayerController.PLAYER_CURRENT_SCREEN.IN_JOURNAL_PAGE_SCREEN, gh.playerController.networkedPlayerCurrentScreen);
    }

    [Fact]
    public void TheGhostRoomsGhostIsWonByParryingItsSwordsAndBeatingItsAdventurerWhoLeavesTheFreedGhost()
    {
        var gh = GameBoot.Boot();
        var generator = StartRunFromMenu(gh, "");
        Assert.True(PlayerLoopRunner.RunUntil(() => gh.inventory.currentPrimaryWeapon, 60), "the run's weapons were not spawned");
        gh.specialEventsGraph.CollectedSpecialEvent(12, DUNGEON_FLOOR.OVERGROWN_GATEHOUSE); // the page the first ghost waits for
        Regenerate(gh, generator, 1); // a floor where the first ghost's room is placed
        var room = Assert.Single(generator.GetAllRoomsInWorld(), r => r.type == RoomTypes.GHOST);
        Assert.Equal("id_1000", room.customData);
        Assert.True(PlayerLoopRunner.RunUntil(() => Spawned<AIChallengeGhost>().Length == 1, 600), "the ghost was not placed");
        var ghost = Spawned<AIChallengeGhost>().Single();
        var adventurer = ghost.fallenAdventurerAnimator.GetComponent<HumanBase>();
        WalkInto(gh, room);

        // After its first attacks the ghost sends its swords; the player's sword strikes each one.
        var strike = new Collision { collider = gh.inventory.currentPrimaryWeapon.GetComponent<Collider>() };
        var parried = new System.Collections.Generic.HashSet<ChallengeGhostSword>();
        Assert.True(PlayerLoopRunner.RunUntil(() =>
        {
            foreach (var sword in Spawned<ChallengeGhostSword>().Where(parried.Add)) sword.SendMessage("OnCollisionEnter", strike);
            return parried.Count == ghost.amountSwordsToSpawn;
        }, 6000), "the ghost sent no swords");
        Assert.True(adventurer.IsInvincible);
        Assert.True(PlayerLoopRunner.RunUntil(() => !adventurer.IsInvincible, 600), "its adventurer did not stand up");

        StrikeDown(gh, adventurer); // the player's sword
        PlayerLoopRunner.Frame();

        var freed = Assert.Single(Spawned<SpeechbubbleNew>(), b => b.fileName == "speechbubble_ghost_id_1000");
        Assert.Equal("GhostFreed(Clone)", freed.transform.root.name);
    }
}
