using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The props of the first floor's shipped rooms, met by the player in a run from the home base's panel.</summary>
public class PropTests
{
    /// <summary>A run with seed 17, whose floor holds an enemy room and a corridor (WorldTests), until its objects are built.</summary>
    static WorldGeneratorEvolved StartRun(GameHandler gh)
    {
        var generator = GameBoot.StartRunFromMenu(gh, "17");
        PlayerLoopRunner.RunFrames(60);
        return generator;
    }

    /// <summary>The first of the spawned props of that type in a room of that type.</summary>
    static T In<T>(WorldGeneratorEvolved generator, string roomType) where T : Component =>
        Object.FindObjectsByType<T>(FindObjectsSortMode.None).First(p => generator.GetRoomAtRealPos(p.transform.position)?.type == roomType);

    static Collider Body(GameHandler gh) => gh.playerLiving.livingTrigger;

    /// <summary>The player walks into the trap (the engine reports the body entering the given trigger) and is hurt.</summary>
    static void Hurts(GameHandler gh, Component trigger, Action meet = null)
    {
        // The player has left the last trap's area (the engine reports the body leaving it), and its grace is past.
        foreach (var area in Object.FindObjectsByType<DamageArea>(FindObjectsSortMode.None)) area.SendMessage("OnTriggerExit", Body(gh));
        PlayerLoopRunner.RunFrames(120);
        gh.playerLiving.Heal(gh.playerLiving.MaxHealth);
        short health = gh.playerLiving.Health;
        gh.TeleportTo(trigger.transform.position);
        if (meet != null) meet();
        else trigger.SendMessage("OnTriggerEnter", Body(gh));
        Assert.True(gh.playerLiving.Health < health, trigger.name + " did not hurt the player");
    }

    [Fact]
    public void EachTrapOfTheCorridorHurtsThePlayerWhoMeetsIt()
    {
        var gh = GameBoot.Boot();
        var generator = StartRun(gh);

        // The player stands on the corridor's floor where the spikes are; risen, they reach into the player's body.
        var spikes = In<Spikes>(generator, RoomTypes.CORRIDOR);
        Hurts(gh, spikes, () =>
        {
            PlayerLoopRunner.RunFrames(30);
            Assert.True(PlayerLoopRunner.RunUntil(() => spikes.dmgCollider.enabled && spikes.transform.localPosition.y == 0, 600), "the spikes did not rise");
            Assert.Equal(gh.playerController.transform.position.y, spikes.transform.position.y, 3);
            Assert.True(spikes.dmgCollider.bounds.Intersects(Body(gh).bounds));
            spikes.SendMessage("OnTriggerEnter", Body(gh));
        });
        var singleSpike = In<SingleSpikeTrap>(generator, RoomTypes.CORRIDOR);
        Hurts(gh, singleSpike);
        Assert.True(singleSpike.GetComponent<Animator>().GetBool("up"));

        // The arrow trap shoots along its facing at the player in front of it; the arrow hits them.
        var arrowTrap = In<PropShootTrap>(generator, RoomTypes.CORRIDOR);
        Hurts(gh, arrowTrap, () =>
        {
            gh.TeleportTo(arrowTrap.transform.position + arrowTrap.transform.forward * 3);
            arrowTrap.SendMessage("OnTriggerEnter", Body(gh));
            var arrow = Assert.Single(Object.FindObjectsByType<Arrow>(FindObjectsSortMode.None));
            var body = arrow.GetComponent<Rigidbody>();
            Assert.True(Vector3.Angle(arrowTrap.transform.forward, body.linearVelocity) < 1f);
            for (int i = 0; i < 60 && Vector3.Distance(body.position, gh.playerLiving.transform.position) > 0.5f; i++)
            {
                body.position += body.linearVelocity * PlayerLoopRunner.frameDeltaTime;
                PlayerLoopRunner.Frame();
            }
            arrow.SendMessage("OnTriggerEnter", Body(gh));
        });

        var shooter = In<FireShootingTrap>(generator, RoomTypes.CORRIDOR);
        Assert.True(PlayerLoopRunner.RunUntil(() => shooter.damageCollider.enabled, 600), "the shooter did not fire");
        Hurts(gh, shooter.damageCollider);

        // The grass (its own trigger first, then its damage area's) hurts while it stands uncut.
        var grass = In<DamagingGrass>(generator, RoomTypes.CORRIDOR);
        Hurts(gh, grass, () =>
        {
            grass.SendMessage("OnTriggerEnter", Body(gh));
            grass.GetComponentInChildren<DamageArea>().SendMessage("OnTriggerEnter", Body(gh));
        });

        // Falling into the mud pit costs a hit and puts the player back on a tile's ground.
        var pit = In<DamageAreaPit>(generator, RoomTypes.CORRIDOR);
        Hurts(gh, pit);
        Assert.NotEqual(pit.transform.position, gh.playerLiving.transform.position);
    }

    [Fact]
    public void TheFloatingPlatformCarriesThePlayerAndDropsWhenSteppedOn()
    {
        var gh = GameBoot.Boot();
        var platform = In<FloatingPlatform>(StartRun(gh), RoomTypes.CORRIDOR);
        var rig = gh.playerController.transform;

        gh.TeleportTo(platform.transform.position + Vector3.up);
        PlayerLoopRunner.RunFrames(120);
        Assert.Equal(platform.GetComponents<BoxCollider>().Single(b => !b.isTrigger).bounds.max.y, rig.position.y, 3);
        Assert.True(rig.position.y > platform.transform.position.y);

        platform.SendMessage("OnTriggerEnter", Body(gh));
        Assert.True(platform.GetComponent<Animator>().GetBool("drop"));
    }

    static PlayerInputAction.HandActions Actions(GameHandler gh, PlayerHand hand) =>
        hand == gh.playerController.rightHand ? gh.playerController.InputActions.RightHand : gh.playerController.InputActions.LeftHand;

    [Fact]
    public void APotAndACrateOfTheEnemyRoomBreakUnderTheSwordAndDropTheirTables()
    {
        var gh = GameBoot.Boot();
        var generator = StartRun(gh);

        // gamedata/droptables.json: the pot's table drops a coin, the crate's a pear.
        foreach (var (id, drop) in new[] { (Objects.PROP_POT, typeof(Coin)), (Objects.PROP_CRATE, typeof(ItemFood)) })
        {
            var prop = Object.FindObjectsByType<LivingBase>(FindObjectsSortMode.None).First(l => l.livingId == id && generator.GetRoomAtRealPos(l.transform.position)?.type == RoomTypes.ENEMY);
            var at = prop.transform.position;
            int drops = Object.FindObjectsByType(drop, FindObjectsSortMode.None).Length;
            GameBoot.Strike(gh, prop);

            Assert.True(PlayerLoopRunner.RunUntil(() => prop.isDead, 60), id + " did not break");
            var dropped = Object.FindObjectsByType(drop, FindObjectsSortMode.None).Cast<Component>().ToList();
            Assert.Equal(drops + 1, dropped.Count);
            Assert.Contains(dropped, d => Vector3.Distance(d.transform.position, at) < 0.5f);
        }
        Assert.Equal(ItemFood.FOOD_TYPE.PEAR, Object.FindAnyObjectByType<ItemFood>().type);
    }

    [Fact]
    public void TheEnemyRoomsMinecartStruckByTheSwordRollsOffAndBreaksOnTheWallItMeets()
    {
        var gh = GameBoot.Boot();
        var minecart = In<Minecart>(StartRun(gh), RoomTypes.ENEMY);
        var body = minecart.GetComponent<Rigidbody>();
        GameBoot.Strike(gh, minecart);
        Assert.True(body.linearVelocity.magnitude > 5f, "the minecart was not launched");

        // It rolls (as the engine moves it) until it meets a wall of the room.
        var walls = GameBoot.Spawned<BoxCollider>().Where(c => c.name.StartsWith("wall")).ToArray();
        Collider wall = null;
        for (int i = 0; i < 120 && wall == null; i++)
        {
            body.position += body.linearVelocity * PlayerLoopRunner.frameDeltaTime;
            PlayerLoopRunner.Frame();
            wall = walls.FirstOrDefault(c => c.bounds.Intersects(minecart.GetComponent<Collider>().bounds));
        }
        Assert.NotNull(wall);
        minecart.SendMessage("OnCollisionEnter", new Collision { collider = wall, relativeVelocity = body.linearVelocity });
        Assert.True(PlayerLoopRunner.RunUntil(() => minecart == null || minecart.GetComponent<LivingBase>().isDead, 60), "the minecart did not break");
    }

    [Fact]
    public void TheCorridorsChandelierStruckByTheSwordFallsAndHurtsThePlayerWhereItLands()
    {
        var gh = GameBoot.Boot();
        var chandelier = In<Chandelier>(StartRun(gh), RoomTypes.CORRIDOR);
        var at = chandelier.transform.position;
        var floor = GameBoot.Spawned<BoxCollider>().Single(c => c.name.StartsWith("ground") && c.bounds.Contains(new Vector3(at.x, c.bounds.center.y, at.z)));
        // A creature that bumps into it while it hangs (here the player's body) leaves it hanging, whole.
        short health = gh.playerLiving.Health;
        chandelier.SendMessage("OnCollisionEnter", new Collision { collider = GameObject.FindGameObjectWithTag("PlayerCollisionObject").GetComponent<Collider>() });
        PlayerLoopRunner.Frame();
        Assert.True(chandelier != null && !chandelier.isDead && gh.playerLiving.Health == health, "the hanging chandelier went off when touched");
        GameBoot.Strike(gh, chandelier, new Vector3(at.x, floor.bounds.max.y, at.z - 1)); // reaching up from under it
        Assert.True(PlayerLoopRunner.RunUntil(() => chandelier.isDead, 60), "the chandelier was not struck down");
        health = gh.playerLiving.Health;

        // Its chain has let go: nothing holds the body, which falls (as the engine's gravity moves it) onto the floor.
        var body = chandelier.GetComponent<Rigidbody>();
        Assert.False(chandelier.topChain.isKinematic || body.isKinematic || !body.useGravity);
        while (chandelier.GetComponent<Collider>().bounds.min.y > floor.bounds.max.y)
        {
            body.linearVelocity += Vector3.down * 9.81f * PlayerLoopRunner.frameDeltaTime;
            body.position += body.linearVelocity * PlayerLoopRunner.frameDeltaTime;
            PlayerLoopRunner.Frame();
        }
        chandelier.SendMessage("OnCollisionEnter", new Collision { collider = floor });

        Assert.True(gh.playerLiving.Health < health, "the landing chandelier did not hurt the player");
        PlayerLoopRunner.Frame();
        Assert.True(chandelier == null);
    }

    [Fact]
    public void TheHandsGripOnTheEnemyRoomsLadderClimbsThePlayerUpItUntilLetGo()
    {
        var gh = GameBoot.Boot();
        var ladder = In<Ladder>(StartRun(gh), RoomTypes.ENEMY);
        var rig = gh.playerController.transform;
        var hand = gh.playerController.rightHand;
        gh.TeleportTo(ladder.transform.position - Vector3.forward * 0.5f);
        PlayerLoopRunner.RunFrames(60);
        float floor = rig.position.y;

        hand.SendMessage("OnTriggerStay", ladder.GetComponent<Collider>()); // the hand touches the ladder
        Actions(gh, hand).Grip.Simulate(InputActionPhase.Performed);
        var tracking = gh.playerController.playerMockController; // no headset: it holds the hands where the player has them
        for (int i = 0; i < 20; i++) // the gripping hand pulls down, the body goes up
        {
            tracking.handOffset += Vector3.down * 0.1f;
            PlayerLoopRunner.Frame();
        }
        PlayerLoopRunner.Frame();
        Assert.Equal(floor + 2f, rig.position.y, 2);
        PlayerLoopRunner.RunFrames(30);
        Assert.Equal(floor + 2f, rig.position.y, 2); // held on the ladder

        Actions(gh, hand).Grip.Simulate(InputActionPhase.Canceled);
        PlayerLoopRunner.RunFrames(120);
        Assert.Equal(floor, rig.position.y, 2);
    }

    [Fact]
    public void ATeleporterOfTheEnemyRoomTakesThePlayerToItsPairWhichDoesNotSendThemStraightBack()
    {
        var gh = GameBoot.Boot();
        var generator = StartRun(gh);
        var from = In<Teleporter>(generator, RoomTypes.ENEMY);
        var room = generator.GetRoomAtRealPos(from.transform.position);
        var to = Object.FindObjectsByType<Teleporter>(FindObjectsSortMode.None).Single(t => t != from && generator.GetRoomAtRealPos(t.transform.position) == room);
        Assert.Equal(from.finalGoalId, to.finalId);
        var player = gh.playerLiving.transform;

        gh.TeleportTo(from.transform.position);
        from.SendMessage("OnTriggerEnter", Body(gh)); // the player steps in
        from.SendMessage("OnTriggerStay", Body(gh));
        Assert.Equal(to.transform.position.x, player.position.x, 3);
        Assert.Equal(to.transform.position.z, player.position.z, 3);

        to.SendMessage("OnTriggerEnter", Body(gh)); // arriving in the pair
        to.SendMessage("OnTriggerStay", Body(gh));
        Assert.Equal(to.transform.position.z, player.position.z, 3);
    }
}
