/*
 * Tests the combos' weapons and other player actions by booting the game, starting a run from the
 * home base panel, and driving hands, buttons and collisions frame by frame through
 * PlayerLoopRunner. StartRun and BootWithAllPartsFound set up the run and the save. Press, Release
 * and TakeUpPrimary simulate input and step one frame each. Swing and FlyInto move transforms at
 * the fixed frame time, as tracked controllers and physics would, and Touch builds the Collision
 * that OnCollisionEnter receives. SpawnEnemy waits out a new enemy's first frames so that hits on
 * it count at once.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Fusion;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class CombatTests
{
    /// <summary>Closes the main menu, picks the combo (none: the default one) and starts a run from the home base;
    /// returns once the run's weapons are in the inventory.</summary>
    static Inventory StartRun(GameHandler gh, string comboId = null)
    {
        GameBoot.LeaveMainMenu(gh);
        if (comboId != null) // the combo's button on the home base's run preparation panel
        {
            // Single fails unless the panel has exactly one weapon button whose combo id matches,
            // so an unknown or duplicated id stops the test here.
            var button = Object.FindAnyObjectByType<UIPrepareRun>().GetComponentsInChildren<RunPreparationUI_ButtonSelectWeapon>()
                .Single(b => b.weaponCombo.id == comboId).GetComponent<UnityEngine.UI.Button>();
            Assert.True(button.interactable, comboId + " is locked");
            button.onClick.Invoke();
        }
        // Every run starts from the same seed string, so the floor each test plays on is the same
        // from run to run.
        GameBoot.StartRun(gh, "4242");
        // Unity objects convert to false when null or destroyed, so both weapon slots must hold a
        // live weapon within 60 frames; later helpers rely on each weapon's hand.
        Assert.True(PlayerLoopRunner.RunUntil(() => gh.inventory.currentPrimaryWeapon && gh.inventory.currentSecondaryWeapon, 60), "the run's weapons were not spawned");
        return gh.inventory;
    }

    /// <summary>A save whose player found every part of a combo (the weapon parts of the item room's podests), started again.</summary>
    static GameHandler BootWithAllPartsFound(string countKey, int parts)
    {
        // A new data folder for this boot; Restart later boots from the same folder, so the saved
        // count is what the game reads on the second start.
        string data = GameBoot.NewDataFolder();
        GameBoot.Boot(data);
        // Callers pass the combo's count key together with its maximum, which is what unlocks the
        // combo's button on the panel.
        GameHandler.SaveInt(countKey, parts);
        // The values are written to file before Restart, so the count survives into the new boot.
        GameHandler.SaveAllValuesToFile(false); // a save point
        return GameBoot.Restart(data);
    }

    /// <summary>
    /// A hand that is not the controller's right hand gets the left hand's actions.
    /// </summary>
    static PlayerInputAction.HandActions Actions(GameHandler gh, PlayerHand hand) =>
        hand == gh.playerController.rightHand ? gh.playerController.InputActions.RightHand : gh.playerController.InputActions.LeftHand;

    static void Press(InputAction action)
    {
        // After the phase is simulated, one frame runs so the game's update reads the press before
        // the next step.
        action.Simulate(InputActionPhase.Performed);
        PlayerLoopRunner.Frame();
    }

    static void Release(InputAction action)
    {
        // The release also gets its own frame, so a press and a release never fall within the same
        // frame.
        action.Simulate(InputActionPhase.Canceled);
        PlayerLoopRunner.Frame();
    }

    /// <summary>The primary weapon hand's secondary button, which takes up the combo's first weapon.</summary>
    static void TakeUpPrimary(GameHandler gh)
    {
        Press(Actions(gh, gh.inventory.primaryWeaponHand).SecondaryButton);
        // Releasing on the next frame completes a full press of the button.
        Release(Actions(gh, gh.inventory.primaryWeaponHand).SecondaryButton);
    }

    /// <summary>The registry's enemy, spawned as its spawn point spawns it.</summary>
    static EnemyBase SpawnEnemy(GameHandler gh, Vector3 at)
    {
        // Single fails unless the registry holds exactly one wight entry; its first possibility's
        // prefab is the one spawned.
        var prefab = gh.enemyRegistry.enemyRegistryEntries.Single(e => e.registryId == Objects.ENEMY_OG_WIGHT).possibilities[0].objToSpawn;
        var enemy = gh.QueueInstantiate(prefab, at, Quaternion.identity).GetComponent<EnemyBase>();
        PlayerLoopRunner.RunFrames(30); // a new enemy takes no damage in its first moments
        return enemy;
    }

    // What the engine hands to OnCollisionEnter when the weapon touches the target's collider.
    static Collision Touch(Component target)
    {
        // Collision has no public setter for its contacts, so the private contacts field is filled
        // by reflection with a single contact at the target's position; code that reads the
        // contact point then sees where the target stands.
        var collision = new Collision { collider = target.GetComponent<Collider>() };
        typeof(Collision).GetField("contacts", BindingFlags.Instance | BindingFlags.NonPublic)
            .SetValue(collision, new[] { new ContactPoint { point = target.transform.position } });
        return collision;
    }

    // Moves the hand at a steady speed for the given frames, as the tracked controller would.
    static void Swing(PlayerHand hand, Vector3 velocity, int frames)
    {
        // The position is accumulated from its start value, so the hand moves exactly velocity ×
        // frameDeltaTime each frame. For example, 10 m/s for 40 frames moves it 400 ×
        // frameDeltaTime metres.
        var position = hand.transform.position;
        for (int i = 0; i < frames; i++)
        {
            position += velocity * PlayerLoopRunner.frameDeltaTime;
            hand.transform.position = position;
            PlayerLoopRunner.Frame();
        }
    }

    // Carries a body along its velocity until it reaches the target, as the physics engine would, then hands it the
    // collision with the target.
    static void FlyInto(Rigidbody body, Component target)
    {
        // The loop runs for at most 120 frames and stops once the body is within 0.5 m of the
        // target. Only the body's own velocity moves it, so a body at rest never arrives and the
        // assertion below fails.
        for (int i = 0; i < 120 && Vector3.Distance(body.position, target.transform.position) > 0.5f; i++)
        {
            body.position += body.linearVelocity * PlayerLoopRunner.frameDeltaTime;
            PlayerLoopRunner.Frame();
        }
        Assert.True(Vector3.Distance(body.position, target.transform.position) <= 0.5f, "it did not fly to the target");
        // The collision is delivered by message to the body's components, then one frame lets the
        // hit take effect.
        body.SendMessage("OnCollisionEnter", Touch(target));
        PlayerLoopRunner.Frame();
    }

    [Fact]
    public void ARunFromThePanelPutsTheCombosSwordAndKnifeInThePlayersHandsWithoutAnException()
    {
        var gh = GameBoot.Boot();
        var exceptions = new List<string>();
        // Each exception is kept with its stack trace, so the final assertion can print all of
        // them in its message.
        Application.logMessageReceived += (message, stack, type) => { if (type == LogType.Exception) exceptions.Add(message + stack); };
        var inventory = StartRun(gh);

        // IsType requires the exact types: the default combo gives a SwordBase as primary and a
        // ThrowingKnifeBase as secondary.
        var sword = Assert.IsType<SwordBase>(inventory.currentPrimaryWeapon);
        var knife = Assert.IsType<ThrowingKnifeBase>(inventory.currentSecondaryWeapon);
        TakeUpPrimary(gh);
        Assert.Same(inventory.primaryWeaponHand, sword.EquippedHand);
        // Taken up, the sword sits exactly at the primary hand's attach point.
        Assert.Equal(inventory.primaryWeaponHand.weaponAttachPoint.position, sword.transform.position);
        PlayerLoopRunner.RunFrames(60);
        // The secondary hand's trigger puts the knife into that hand.
        Press(Actions(gh, inventory.secondaryWeaponHand).Trigger);
        Assert.Same(inventory.secondaryWeaponHand, knife.EquippedHand);
        // Ten seconds' worth of frames pass before the exception list is checked.
        PlayerLoopRunner.RunFrames(600); // the first run's control hints follow both weapons
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    [Fact]
    public void ASwingOfTheHeldSwordHurtsAnEnemyWithDamageFromItsEstimatedVelocity()
    {
        var gh = GameBoot.Boot();
        var inventory = StartRun(gh);
        var sword = (SwordBase)inventory.currentPrimaryWeapon;
        TakeUpPrimary(gh);
        var hand = inventory.primaryWeaponHand;
        var enemy = SpawnEnemy(gh, hand.transform.position + Vector3.forward * 4);

        // Forty frames at 10 m/s forward give the sword's tip estimate a speed before the touch.
        Swing(hand, new Vector3(0, 0, 10f), 40);
        // The tip speed is read before the hit, so the expected damage is computed from the
        // sword's own estimate.
        float tipSpeed = sword.GetTipVelocityEstimate().magnitude;
        sword.OnCollisionEnter(Touch(enemy));

        // Hit quality: force (tip speed over 7.75, per 10) counts 1.5 times, the blade's reach (tip and handle) is full.
        float quality = Mathf.Clamp01(((tipSpeed - 7.75f) / 10f * 1.5f + 1f + 1f) * 0.3f);
        short expected = (short)(gh.playerLiving.PrimaryDamage.GetValueFloat() * quality);
        // A positive expected damage shows the swing counted; with zero, the health check would
        // pass with no damage dealt.
        Assert.True(expected > 0);
        Assert.Equal(enemy.MaxHealth - expected, enemy.Health);
    }

    [Fact]
    public void TheKnifeHandsTriggerEquipsTheKnifeAFastReleaseThrowsItIntoAnEnemyAndTheTriggerRecallsIt()
    {
        var gh = GameBoot.Boot();
        var inventory = StartRun(gh);
        var knife = (ThrowingKnifeBase)inventory.currentSecondaryWeapon;
        var hand = inventory.secondaryWeaponHand;
        var trigger = Actions(gh, hand).Trigger;
        // The enemy stands 5 m ahead of the knife hand, in the throw's path.
        var enemy = SpawnEnemy(gh, hand.transform.position + Vector3.forward * 5);

        Press(trigger);
        Assert.Same(hand, knife.EquippedHand);
        // The hand moves 6 m/s forward for ten frames before the release.
        Swing(hand, Vector3.forward * 6, 10);
        Release(trigger);
        Assert.False(knife.IsEquipped);
        // The throw must point within 1° of forward and exceed 20 m/s, more than three times the
        // hand's own speed.
        Assert.True(Vector3.Angle(Vector3.forward, knife.rigidb.linearVelocity) < 1f && knife.rigidb.linearVelocity.magnitude > 20f, "the knife was not thrown forward");
        FlyInto(knife.rigidb, enemy);
        Assert.True(knife.IsKnifeStuck());
        Assert.True(enemy.Health < enemy.MaxHealth);

        // With the knife stuck, pressing the trigger again recalls it; FlyInto then follows its
        // new velocity to within 0.5 m of the hand.
        trigger.Simulate(InputActionPhase.Performed);
        FlyInto(knife.rigidb, hand); // called back, it flies to the hand
        Assert.Same(hand, knife.EquippedHand);
    }

    [Fact]
    public void TheCrossbowIsLoadedAtItsStringAndShootsItsBoltWhoseExplosionHurtsAnEnemy()
    {
        // The crossbow combo's button is interactable only when its parts are found, so the save
        // starts with the maximum part count.
        var gh = BootWithAllPartsFound(SaveKeys.CROSSBOW_PARTS_PICKUP_COUNT, SaveKeys.MAXIMUM_CROSSBOW_PARTS);
        var inventory = StartRun(gh, "crossbow");
        var crossbow = Assert.IsType<CrossbowBase>(inventory.currentPrimaryWeapon);
        TakeUpPrimary(gh);
        var loadingHand = inventory.secondaryWeaponHand;
        var crossbowString = crossbow.GetComponentInChildren<CrossbowPullbackMechanism>();

        // The loading hand grips the string, then moves back along the string's backward axis 2 cm
        // a frame for at most 30 frames (60 cm), stopping as soon as the crossbow reports itself
        // loaded.
        crossbowString.SendMessage("OnTriggerEnter", loadingHand.handInteractCollider); // the hand touches the string
        Actions(gh, loadingHand).Trigger.Simulate(InputActionPhase.Performed);
        Vector3 start = crossbowString.transform.position;
        for (int i = 1; i <= 30 && !crossbow.networkedCrossbowLoaded; i++)
        {
            loadingHand.transform.position = start - crossbowString.transform.forward * (0.02f * i);
            PlayerLoopRunner.Frame();
        }
        Release(Actions(gh, loadingHand).Trigger);
        Assert.True(crossbow.networkedCrossbowLoaded);
        Assert.False(inventory.currentSecondaryWeapon.IsEquipped); // loading is not a call for the knife

        // The enemy is placed 4 m out along arrowDecoy's forward axis, where the shot goes.
        var enemy = SpawnEnemy(gh, crossbow.arrowDecoy.transform.position + crossbow.arrowDecoy.transform.forward * 4);
        Press(Actions(gh, inventory.primaryWeaponHand).Trigger);
        // Firing detaches the bolt, and its own Rigidbody is then carried into the enemy.
        Assert.False(crossbow.networkedBoltAttached);
        FlyInto(crossbow.bolt.GetComponent<Rigidbody>(), enemy);
        Assert.True(crossbow.bolt.exploded);
        // The explosion's damage may arrive up to 30 frames later; after that the bolt gets up to
        // 600 frames to be attached again.
        Assert.True(PlayerLoopRunner.RunUntil(() => enemy.Health < enemy.MaxHealth, 30), "the explosion hurt nothing");
        Assert.True(PlayerLoopRunner.RunUntil(() => crossbow.networkedBoltAttached, 600), "the bolt did not come back");
    }

    [Fact]
    public void TheFlailsHeadHitsAnEnemyAndItsThrownBombExplodes()
    {
        // As with the crossbow, the flail combo is unlocked by saving its maximum part count.
        var gh = BootWithAllPartsFound(SaveKeys.FLAIL_PARTS_PICKUP_COUNT, SaveKeys.MAXIMUM_FLAIL_PARTS);
        var inventory = StartRun(gh, "flail");
        var flail = Assert.IsType<FlailBase>(inventory.currentPrimaryWeapon);
        var bomb = Assert.IsType<FlailBombBase>(inventory.currentSecondaryWeapon);
        TakeUpPrimary(gh);
        var head = flail.flailHeadActual;
        var enemy = SpawnEnemy(gh, head.transform.position + Vector3.forward * 2);

        for (int i = 0; i < 20; i++) // the chain swings the head
        {
            // The head moves 8 m/s forward for 20 frames before it touches the enemy spawned 2 m
            // ahead of it.
            head.transform.position += Vector3.forward * 8 * PlayerLoopRunner.frameDeltaTime;
            PlayerLoopRunner.Frame();
        }
        head.SendMessage("OnCollisionEnter", Touch(enemy));
        Assert.True(enemy.Health < enemy.MaxHealth);

        var hand = inventory.secondaryWeaponHand;
        // A held trigger must form a bomb within 120 frames; a 6 m/s swing and a release then
        // throw it faster than 10 m/s.
        Press(Actions(gh, hand).Trigger);
        Assert.True(PlayerLoopRunner.RunUntil(() => flail.networkedBombState == FlailBase.BOMB_STATE.BOMB_CREATED, 120), "no bomb was formed");
        Swing(hand, Vector3.forward * 6, 10);
        Release(Actions(gh, hand).Trigger);
        Assert.True(bomb.rigidb.linearVelocity.magnitude > 10f, "the bomb was not thrown");
        // This enemy is spawned 1 m to the right of the thrown bomb, and it is the one the
        // explosion must hurt within 400 frames.
        var nearBomb = SpawnEnemy(gh, bomb.transform.position + Vector3.right);
        Assert.True(PlayerLoopRunner.RunUntil(() => bomb.IsExploded, 400), "the bomb did not explode");
        Assert.True(nearBomb.Health < nearBomb.MaxHealth);
    }

    [Fact]
    public void TheMagicOrbCastsTheBooksChargeBallAtAnEnemyAndTheBooksSweepCastsAnArc()
    {
        // The tome parts saved at their maximum unlock the magic combo.
        var gh = BootWithAllPartsFound(SaveKeys.TOME_PARTS_PICKUP_COUNT, SaveKeys.MAXIMUM_TOME_PARTS);
        var inventory = StartRun(gh, "magic");
        var orb = Assert.IsType<MagicOrbBase>(inventory.currentPrimaryWeapon);
        var book = Assert.IsType<MagicBookBase>(inventory.currentSecondaryWeapon);
        TakeUpPrimary(gh);
        // Taking up the orb leaves the book in the secondary hand and puts the orb in the primary.
        Assert.Same(inventory.secondaryWeaponHand, book.EquippedHand);
        Assert.Same(inventory.primaryWeaponHand, orb.EquippedHand);

        var hand = inventory.primaryWeaponHand;
        // The held trigger charges a ball; the first wand mesh part's colour leaving white within
        // 60 frames is the sign of it.
        Actions(gh, hand).Trigger.Simulate(InputActionPhase.Performed);
        Assert.True(PlayerLoopRunner.RunUntil(() => orb.wandMeshParts[0].material.color != Color.white, 60), "the orb drew no charge ball");
        var enemy = SpawnEnemy(gh, hand.transform.position + Vector3.forward * 4);
        // An 8 m/s swing and then the release cast the ball as a PlayerMagicOrbProjectile, which
        // FlyInto carries to the enemy 4 m ahead.
        Swing(hand, Vector3.forward * 8, 8);
        Release(Actions(gh, hand).Trigger);
        var projectile = Object.FindAnyObjectByType<PlayerMagicOrbProjectile>();
        Assert.NotNull(projectile);
        FlyInto(projectile.rigidb, enemy);
        Assert.True(enemy.Health < enemy.MaxHealth);

        var head = gh.playerHeadset;
        var bookHand = inventory.secondaryWeaponHand;
        // The book's active charge balls are counted before the sweep, because the sweep must use
        // up exactly one of them.
        int readyBalls = book.chargeBalls.Count(b => b.gameObject.activeSelf);
        for (int i = 0; i < 20; i++) // a sweep across the body
        {
            // The book hand is kept 0.4 m in front of the head and slides along the head's right
            // axis from 0.5 m left at 6 m/s, over 20 frames.
            bookHand.transform.position = head.position + head.forward * 0.4f + head.right * (6f * i * PlayerLoopRunner.frameDeltaTime - 0.5f);
            PlayerLoopRunner.Frame();
        }
        Assert.Equal(readyBalls - 1, book.chargeBalls.Count(b => b.gameObject.activeSelf));
        short beforeArc = enemy.Health;
        book.magicArcAttack.SendMessage("OnParticleCollision", enemy.gameObject); // the arc's particles reach the enemy
        Assert.True(enemy.Health < beforeArc);
    }

    [Fact]
    public void AKnucklesPunchFliesItsExtensionIntoAnEnemy()
    {
        var gh = GameBoot.Boot();
        var inventory = StartRun(gh, "knuckles");
        // Taking up the knuckles equips both the primary and the secondary weapon.
        var knuckles = Assert.IsType<KnuckleBase>(inventory.currentPrimaryWeapon);
        TakeUpPrimary(gh);
        Assert.True(knuckles.IsEquipped && inventory.currentSecondaryWeapon.IsEquipped);
        var head = gh.playerHeadset;
        var enemy = SpawnEnemy(gh, head.position + head.forward * 2);

        var hand = inventory.primaryWeaponHand;
        for (int i = 0; i < 30; i++) // a straight punch from the chin
        {
            // The clamp holds the hand 5 cm behind the head along its forward axis while i is 10
            // or less, then drives it forward at 6 m/s up to 1.05 m.
            hand.transform.position = head.position + head.forward * Mathf.Clamp(6f * (i - 10) * PlayerLoopRunner.frameDeltaTime - 0.05f, -0.05f, 1.05f);
            PlayerLoopRunner.Frame();
        }
        // The punch sends punchExtension, a Rigidbody, out faster than 10 m/s, which FlyInto then
        // carries to the enemy 2 m ahead.
        Assert.True(knuckles.punchExtension.linearVelocity.magnitude > 10f, "the punch did not fly out");
        FlyInto(knuckles.punchExtension, enemy);
        Assert.True(enemy.Health < enemy.MaxHealth);
    }

    [Fact]
    public void AKnucklesHeldTriggerAimsAtAnEnemyAheadAndOnReleaseBlinksThePlayerToItAndHitsIt()
    {
        var gh = GameBoot.Boot();
        var inventory = StartRun(gh, "knuckles");
        TakeUpPrimary(gh);
        var head = gh.playerHeadset;
        // The enemy stands 6 m ahead of the headset, where the held trigger aims.
        var enemy = SpawnEnemy(gh, head.position + head.forward * 6);

        var trigger = Actions(gh, inventory.primaryWeaponHand).Trigger;
        Press(trigger);
        PlayerLoopRunner.RunFrames(40); // held past the aiming's build-up
        // The enemy's centre is read before the release, so the distance check measures from where
        // it stood when the lunge began.
        var at = enemy.GetCenterInWorld();
        Release(trigger);
        PlayerLoopRunner.RunFrames(30);
        Assert.Equal(1f, Vector3.Distance(head.position, at), 2); // the lunge stops 1 m short of it
        Assert.True(enemy.Health < enemy.MaxHealth);
    }

    [Fact]
    public void AnAppleIsGrabbedWithTheHandThrownAndEatenToHeal()
    {
        var gh = GameBoot.Boot();
        StartRun(gh);
        var hand = gh.playerController.rightHand;
        // The apple spawns at the right hand, and 30 frames pass before the player takes a hit of
        // 1.
        var apple = gh.SpawnObjectNetwork(Objects.ITEM_FOOD_APPLE, hand.transform.position).GetComponent<ItemFood>();
        PlayerLoopRunner.RunFrames(30);
        gh.playerLiving.DoHit(null, 1, DamageType.BASE_DEFAULT, gh.playerLiving.transform.position);
        PlayerLoopRunner.RunFrames(30);
        // The hurt health is read after another 30 frames, so the healing check compares against a
        // settled value.
        short hurt = gh.playerLiving.Health;

        apple.SendMessage("OnTriggerEnter", hand.handInteractCollider); // the hand touches the apple
        Press(Actions(gh, hand).Trigger);
        // The touch and the trigger press make the apple the hand's held object.
        Assert.Same(apple, hand.currentlyHeldObject);
        Swing(hand, Vector3.forward * 3, 10);
        Release(Actions(gh, hand).Trigger);
        Assert.Null(hand.currentlyHeldObject);
        Assert.Equal(3f, apple.rigidb.linearVelocity.z, 1); // thrown with the hand's speed
        // The hand is still at the apple, so a new press grabs it again.
        Press(Actions(gh, hand).Trigger);
        Assert.Same(apple, hand.currentlyHeldObject);
        // The apples-eaten statistic is read before eating, so it can be checked to rise by one.
        int apples = gh.playerStatistics.GetValue<int>(PlayerStatistics.STATISTIC.TOTAL_APPLES_CONSUMED);
        for (int i = 0; i < 10; i++) // to the mouth
        {
            // For ten frames the apple is held 10 cm below the headset, at the mouth.
            hand.transform.position = gh.playerHeadset.position + Vector3.down * 0.1f;
            PlayerLoopRunner.Frame();
        }
        Assert.True(PlayerLoopRunner.RunUntil(() => gh.playerLiving.Health > hurt, 120), "the apple was not eaten");
        // The eaten apple's own LivingBase ends up dead.
        Assert.True(apple.livingBase.isDead);
        Assert.Equal(apples + 1, gh.playerStatistics.GetValue<int>(PlayerStatistics.STATISTIC.TOTAL_APPLES_CONSUMED));
    }

    [Fact]
    public void TheStartRoomsFishingRodIsGrabbedReeledByTheTriggerAndCatchesFromItsTableInFishableWater()
    {
        var gh = GameBoot.Boot(preset: "rift"); // the grip holds the rod, leaving the trigger to reel
        StartRun(gh);
        var rod = Assert.Single(Object.FindObjectsByType<FishingRod>(FindObjectsSortMode.None));
        Assert.StartsWith(Objects.PLAYERFISHINGROD + "type:start", rod.name); // the start room's object, spawned by its generator
        var hand = gh.playerController.rightHand;
        rod.SendMessage("OnTriggerEnter", hand.handInteractCollider); // the hand touches the rod
        Press(Actions(gh, hand).Grip);
        // The grip alone makes the rod the held object, which leaves the trigger free for reeling.
        Assert.Same(rod, hand.currentlyHeldObject);

        // The float lies 3 m out: the trigger reels the line in from there; released, the line pays out to its full length.
        rod.swimmer.position = rod.springJoint.transform.position + Vector3.forward * 3;
        Press(Actions(gh, hand).Trigger);
        // The reeled line's spring joint must allow slightly less than the float's 3 m distance,
        // between 2.9 and 2.99.
        Assert.InRange(rod.springJoint.maxDistance, 2.9f, 2.99f);
        Release(Actions(gh, hand).Trigger);
        // Released, the joint's maximum distance returns to exactly unpressedRodDist within 60
        // frames.
        Assert.True(PlayerLoopRunner.RunUntil(() => rod.springJoint.maxDistance == rod.unpressedRodDist, 60), "the line did not pay out");

        // Standing at the start room's water, the player casts the float over it; it falls in as the engine's gravity
        // moves it, the floor under the water holds it up, and the engine reports it in the water while they meet.
        var water = Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None).Single(c => c.CompareTag("FishableWater"));
        float floor = gh.playerController.transform.position.y; // the start room's floor, where the player stands
        // The player stands on the room's floor, 3 m back from the water's centre.
        gh.TeleportTo(new Vector3(water.bounds.center.x, floor, water.bounds.center.z - 3));
        var body = rod.swimmer.GetComponent<Rigidbody>();
        var ball = rod.swimmer.GetComponent<Collider>();
        (body.position, body.linearVelocity) = (water.bounds.center + Vector3.up * 2, Vector3.zero);
        // The ItemFood objects already in the scene are recorded, so the catch is the one new
        // ItemFood.
        var food = Object.FindObjectsByType<ItemFood>(FindObjectsSortMode.None);
        float sunk = float.MaxValue;
        // The loop runs for up to maxTimeUntilCatch plus 2 seconds' worth of frames and ends early
        // as soon as a new ItemFood appears.
        for (int i = 0; i < (rod.maxTimeUntilCatch + 2) / PlayerLoopRunner.frameDeltaTime && Object.FindObjectsByType<ItemFood>(FindObjectsSortMode.None).Length == food.Length; i++)
        {
            // Gravity is added by hand: 9.81 × frameDeltaTime more downward speed each frame, then
            // the float moves by its velocity.
            body.linearVelocity += Vector3.down * 9.81f * PlayerLoopRunner.frameDeltaTime;
            body.position += body.linearVelocity * PlayerLoopRunner.frameDeltaTime;
            // If the float's bounds dip below the floor, it is lifted back onto the floor and
            // stopped, which is where it rests in the water.
            if (ball.bounds.min.y < floor) (body.position, body.linearVelocity) = (body.position + Vector3.up * (floor - ball.bounds.min.y), Vector3.zero);
            // sunk keeps the earliest time the float's centre was below the water's transform.
            if (body.position.y < water.transform.position.y) sunk = Mathf.Min(sunk, Time.time);
            // While the float's bounds overlap the water's, the float gets OnTriggerStay every
            // frame.
            if (ball.bounds.Intersects(water.bounds)) rod.swimmer.SendMessage("OnTriggerStay", water);
            PlayerLoopRunner.Frame();
        }
        // A catch bites between the rod's least and most waiting time after the float sank, and hangs on the float.
        var caught = Assert.Single(Object.FindObjectsByType<ItemFood>(FindObjectsSortMode.None).Except(food));
        // The catch must come between minTimeUntilCatch and maxTimeUntilCatch after the float
        // sank, with 0.1 s extra allowed.
        Assert.InRange(Time.time - sunk, rod.minTimeUntilCatch, rod.maxTimeUntilCatch + 0.1f);
        Assert.Equal(ItemFood.FOOD_TYPE.APPLE, caught.type); // the fishing rod's table
        // One more frame lets the caught food be placed on the float.
        PlayerLoopRunner.Frame();
        Assert.Equal(rod.swimmer.position, caught.transform.position);
    }

    [Fact]
    public void AnEnemyTouchingThePlayerHurtsThem()
    {
        var gh = GameBoot.Boot();
        StartRun(gh);
        PlayerLoopRunner.RunFrames(120);
        // The enemy spawns 0.5 m in front of the player after 120 frames of the run.
        var enemy = SpawnEnemy(gh, gh.playerLiving.transform.position + Vector3.forward * 0.5f);
        short health = gh.playerLiving.Health;

        enemy.SendMessage("OnTriggerStay", gh.playerLiving.livingTrigger); // the enemy's trigger meets the player's

        // A single trigger contact costs the player Mortality's value; the comparison rounds to no
        // decimal places.
        Assert.Equal(health - gh.playerLiving.Mortality.GetValueFloat(), gh.playerLiving.Health, 0);
    }

    [Fact]
    public void AWightSeesThePlayerWithItsAlertTargetsThemHurtsThemOncePerCooldownAndTakesDoubleOnItsHead()
    {
        var gh = GameBoot.Boot();
        var exceptions = new List<string>();
        Application.logMessageReceived += (message, stack, type) => { if (type == LogType.Exception) exceptions.Add(message + stack); };
        var sword = (SwordBase)StartRun(gh).currentPrimaryWeapon;
        TakeUpPrimary(gh);
        var player = gh.playerLiving;
        Assert.Equal(player.MaxHealth, player.Health); // the run starts at full health

        var hand = gh.inventory.primaryWeaponHand;
        var enemy = SpawnEnemy(gh, hand.transform.position + Vector3.forward * 4);
        var ai = enemy.GetComponent<AI>();
        // The wight gets up to 120 frames to see the player and take the player's network object
        // as its target.
        Assert.True(PlayerLoopRunner.RunUntil(() => ai.networkedHasSeenTarget, 120), "the wight did not see the player");
        Assert.Same(gh.playerController.GetComponent<NetworkObject>(), ai.networkedCustomTarget);
        // One frame later, an ExclamationMark hit splash must be present.
        PlayerLoopRunner.Frame();
        Assert.Contains(Object.FindObjectsByType<HitSplash>(FindObjectsSortMode.None), h => h.name.StartsWith("ExclamationMark"));

        short health = player.Health;
        for (int i = 0; i < 30; i++) // the wight's trigger stays on the player's for half a second
        {
            enemy.SendMessage("OnTriggerStay", player.livingTrigger);
            PlayerLoopRunner.Frame();
        }
        // Thirty frames of contact cost only a single Mortality, because the contacts within the
        // player's hit cooldown add nothing more.
        Assert.Equal(health - player.Mortality.GetValueFloat(), player.Health, 0);
        // Once the hit cooldown has passed in frames, the next contact takes a second Mortality.
        PlayerLoopRunner.RunFrames((int)(player.hitCooldown / PlayerLoopRunner.frameDeltaTime));
        enemy.SendMessage("OnTriggerStay", player.livingTrigger);
        Assert.Equal(health - 2 * player.Mortality.GetValueFloat(), player.Health, 0);

        // A second wight, 1 m to the right, is struck on its DamageMultiplier child, its head. Its
        // loss must be twice the first wight's body loss, within 1 to allow for rounding.
        var other = SpawnEnemy(gh, hand.transform.position + new Vector3(1, 0, 4));
        Swing(hand, new Vector3(0, 0, 15f), 40);
        sword.OnCollisionEnter(Touch(enemy));
        sword.OnCollisionEnter(Touch(other.GetComponentInChildren<DamageMultiplier>()));
        int body = enemy.MaxHealth - enemy.Health, head = other.MaxHealth - other.Health;
        Assert.True(body > 0 && System.Math.Abs(head - 2 * body) <= 1, $"body {body}, head {head}");
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    [Fact]
    public void ThePlayerStandsOnTheHomeBaseFloorAndInTheRunsStartRoom()
    {
        var gh = GameBoot.Boot();
        // After leaving the menu and 300 frames, the rig must stand at height 0, to three
        // decimals.
        var rig = gh.playerController.transform;
        GameBoot.LeaveMainMenu(gh);
        PlayerLoopRunner.RunFrames(300);
        Assert.Equal(0f, rig.position.y, 3);

        var generator = GameBoot.StartRun(gh, "4242");
        PlayerLoopRunner.RunFrames(300);
        // In the run, the room under the rig must be the start room; a null room fails the type
        // check, and the rig's height must match the room's base height.
        var room = generator.GetRoomAtRealPos(rig.position);
        Assert.Equal("start", room?.type);
        Assert.Equal(room.GetWorldPosBase().y, rig.position.y, 3);
    }

    [Fact]
    public void PlayerDeathShowsGameOverAndItsEndRunTakesThePlayerHome()
    {
        var gh = GameBoot.Boot();
        GameBoot.StartRun(gh, "4242");
        var player = gh.playerLiving;
        // Hits of 1 are dealt 30 frames apart, at most 100 of them, until RealHealth reaches 0.
        for (int i = 0; i < 100 && player.RealHealth > 0; i++)
        {
            player.DoHit(null, 1, DamageType.BASE_DEFAULT, player.transform.position);
            PlayerLoopRunner.RunFrames(30);
        }
        Assert.True(player.RealHealth <= 0);
        // The player has up to 60 frames after that to be marked dead.
        Assert.True(PlayerLoopRunner.RunUntil(() => player.isDead, 60));

        Assert.True(PlayerLoopRunner.RunUntil(() => Object.FindAnyObjectByType<GameOverUI>() != null, 600), "no game-over screen");
        var gameOver = Object.FindAnyObjectByType<GameOverUI>();
        Assert.Equal(PlayerController.PLAYER_CURRENT_SCREEN.IN_DEATH_SCREEN, gh.playerController.networkedPlayerCurrentScreen);
        // A player's own body is not usable as a revive target.
        Assert.False(player.GetComponent<PlayerLivingReviveInMP>().isUsable); // the player's own body is no revive target
        // The end run button brings the player back to the home base, alive, within 600 frames.
        gameOver.endRunButton.onClick.Invoke();
        Assert.True(PlayerLoopRunner.RunUntil(() => !player.isDead, 600), "the run did not end");
        Assert.Equal(PlayerController.PLAYER_CURRENT_SCREEN.IN_HOME_BASE, gh.playerController.networkedPlayerCurrentScreen);
        Assert.True(player.RealHealth > 0);
    }

    [Fact]
    public void SwordDealsNoDamageWithoutASwingToANonEnemyOrDuringTheTargetsHitCooldown()
    {
        var gh = GameBoot.Boot();
        var sword = (SwordBase)StartRun(gh).currentPrimaryWeapon;
        TakeUpPrimary(gh);
        var hand = gh.inventory.primaryWeaponHand;
        var enemy = SpawnEnemy(gh, hand.transform.position + Vector3.forward * 4);
        var wall = SpawnEnemy(gh, hand.transform.position + new Vector3(2, 0, 4));
        // With its tag cleared, the second wight is the non-enemy case.
        wall.tag = "Untagged";
        // A 1 s hit cooldown on the first wight is what blocks the follow-up hit at the end.
        enemy.hitCooldown = 1f;

        // Touched without any swing, the sword deals no damage.
        sword.OnCollisionEnter(Touch(enemy));
        Assert.Equal(enemy.MaxHealth, enemy.Health);

        Swing(hand, new Vector3(0, 0, 15f), 40);
        sword.OnCollisionEnter(Touch(wall));
        Assert.Equal(wall.MaxHealth, wall.Health);
        sword.OnCollisionEnter(Touch(enemy));
        short afterFirstHit = enemy.Health;
        Assert.True(afterFirstHit < enemy.MaxHealth);

        // Three more frames of swing fall inside the 1 s cooldown, so the enemy's health stays
        // unchanged.
        Swing(hand, new Vector3(0, 0, 15f), 3);
        sword.OnCollisionEnter(Touch(enemy));
        Assert.Equal(afterFirstHit, enemy.Health);
    }
}
