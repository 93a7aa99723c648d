/*
 * Boots the game through GameBoot, acts on its data-driven objects (translations, relics, potions,
 * run modifiers, challenges, achievements, journal pages, the bestiary, the insight shop, menu
 * texts and dialogue) and asserts the outcome. Every test starts from GameBoot.Boot, which resets
 * the frame runner and the save metadata cache, then advances time with PlayerLoopRunner frames.
 * Persistence tests pass one data folder to Boot and later to Restart, so their last asserts see
 * only what reached disk. SpawnRelic builds a relic prefab by hand, and CaptureErrors gathers
 * logged exceptions and script errors.
 */
using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;
using Xunit;

/// <summary>The game's data kinds read from StreamingAssets/gamedata/: their scripts loaded, used and saved.</summary>
public class DataTests
{
    /// <summary>A new start of the program with the same data folder: only what was written to disk stays.</summary>
    internal static GameHandler Restart(string folder)
    {
        // Writes the in-memory values to the file first, because GameBoot.Restart deletes Easy
        // Save's cached copy; reversing the two calls would lose everything not yet written.
        GameHandler.SaveAllValuesToFile(false);
        return GameBoot.Restart(folder);
    }

    /// <summary>A relic as a chest or shop spawns it: forced to one id, with the mesh builder beside it.</summary>
    static ItemUpgrade SpawnRelic(GameHandler gh, string id)
    {
        // The template sits under an inactive parent, so Unity runs no Awake on it as a scene
        // object; only the copy the runner spawns acts.
        var assets = new GameObject("Prefabs");
        assets.SetActive(false);
        var prefab = new GameObject("item_upgrade");
        prefab.transform.SetParent(assets.transform, false);
        // Fusion's runner spawns only objects that carry a NetworkObject.
        prefab.AddComponent<NetworkObject>();
        prefab.AddComponent<Rigidbody>();
        // Forcing the id makes the relic roll that pickup;
        // RelicFromLuaIsPickedUpAndRaisesMaxHealth checks that rolledItem is the same object the
        // interpreter returns for the id.
        prefab.AddComponent<ItemUpgrade>().forceSpawn = id;
        var model = new GameObject("Model");
        model.transform.SetParent(prefab.transform, false);
        model.AddComponent<MeshFilter>();
        model.AddComponent<MeshRenderer>();
        // ItemCreator gets a 2×2 blank sprite and a material with no shader, the least input it
        // needs to build the model from.
        var creator = model.AddComponent<ItemCreator>();
        creator.sprite = Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), Vector2.zero);
        creator.sourceMaterial = new Material((Shader)null);
        // Spawned at the player's position so the player is in reach when the test calls
        // OnUseStart.
        var relic = gh.networkHandler.GetNetworkRunner().Spawn(prefab, gh.playerLiving.transform.position).GetComponent<ItemUpgrade>();
        // Three frames let the spawned relic finish its per-frame setup before callers read
        // rolledItem or the spawn count.
        PlayerLoopRunner.RunFrames(3);
        return relic;
    }

    [Fact]
    public void TranslationComesFromTheChosenLanguageAndMissingKeysFallBack()
    {
        var gh = GameBoot.Boot();
        var english = gh.localizationInterpreter.currentlySelectedLanguage;

        Assert.Equal("english", english.id);
        // A known key returns the text from the selected english language file, not the fallback.
        Assert.Equal("A small charm that hums with life.", LocalizationInterpreter.GetTranslation("relic_vitality_charm_desc", "fallback"));
        Assert.Equal("fallback", LocalizationInterpreter.GetTranslation("no_such_key", "fallback"));
        // With no fallback given, a missing key yields the empty string.
        Assert.Equal("", LocalizationInterpreter.GetTranslation("no_such_key"));
    }

    [Fact]
    public void OverridesApplyToKnownKeysOnlyAndRefreshDropsThem()
    {
        var gh = GameBoot.Boot();
        var english = gh.localizationInterpreter.currentlySelectedLanguage;
        var charm = gh.itemInterpreter.GetPickupById("vitality_charm");

        english.SetTranslation("relic_vitality_charm_name", "Charm of Life");
        // An override for a key the language file does not hold is ignored, so the next line still
        // gets the fallback.
        english.SetTranslation("no_such_key", "set");
        Assert.Equal("Charm of Life", charm.GetLocalizedName());
        Assert.Equal("fallback", LocalizationInterpreter.GetTranslation("no_such_key", "fallback"));

        // Reloading the language discards the override, and the name returns to the file's text.
        gh.localizationInterpreter.RefreshLanguage(english);
        Assert.Equal("Vitality Charm", charm.GetLocalizedName());
    }

    [Fact]
    public void RelicFromLuaIsPickedUpAndRaisesMaxHealth()
    {
        var gh = GameBoot.Boot();
        var charm = gh.itemInterpreter.GetPickupById("vitality_charm");
        Assert.Equal("Vitality Charm", charm.name);
        // Read before pickup; the assert below expects exactly 2 more, e.g. 6 becomes 8.
        short maxHealth = gh.playerLiving.MaxHealth;

        var relic = SpawnRelic(gh, "vitality_charm");
        Assert.Same(charm, relic.rolledItem);
        // Using the relic registers it for the local player, which counts it as found and applies
        // the script's health bonus.
        relic.OnUseStart();

        Assert.Equal(maxHealth + 2, gh.playerLiving.MaxHealth);
        Assert.Equal(1, gh.itemInterpreter.AmountPickupFoundByLocalPlayer("vitality_charm"));
        Assert.True(charm.HasFoundItem());
    }

    [Fact]
    public void RelicNoLongerRollsOnceHeldAndSpawnedCopiesReachItsMaxAmount()
    {
        var gh = GameBoot.Boot();
        var items = gh.itemInterpreter;
        var charm = items.GetPickupById("vitality_charm");
        SpawnRelic(gh, "vitality_charm");
        // Spawning alone counts the relic as present in the dungeon, before anyone takes it.
        Assert.Equal(1, items.spawnedRelicsInDungeon["vitality_charm"]);

        charm.RegisterItemNoSync();
        // With one held and one spawned, the chest pool still yields the charm, the only pickup
        // asserted here.
        Assert.Same(charm, items.GetRandomPickup(1, "chest", 0, null));
        // The arenaCurse pool does not offer it, and an exclusion array holding its id blocks it
        // from the chest pool too.
        Assert.Null(items.GetRandomPickup(1, "arenaCurse", 0, null));
        Assert.Null(items.GetRandomPickup(1, "chest", 0, new[] { "vitality_charm" }));

        charm.RegisterItemNoSync();
        Assert.Equal(2, items.GetUpgradeAmountLocalPlayer(charm));
        // With two held the chest pool returns null even with no exclusions.
        Assert.Null(items.GetRandomPickup(1, "chest", 0, null));
    }

    [Fact]
    public void ADroppedPotionShowsItsScriptsValuesAndHitHardItBreaksAndItsEffectHealsWithinItsReachUntilItsTimeRunsOut()
    {
        var gh = GameBoot.Boot();
        var draught = gh.potionInterpreter.GetPotionByName("healing_draught");
        // Drops a potion orb whose id is the orb object name joined to the potion id by a colon.
        ItemPotion Drop(Vector3 at) => gh.DropItem(Objects.ITEM_ORB + ":healing_draught", at).GetComponent<ItemPotion>();
        void BreakAndRunOut(ItemPotion bottle)
        {
            // 120 frames are passed before the hit, per the existing note.
            PlayerLoopRunner.RunFrames(120); // past the bottle's first moments, in which it does not break
            // A downward relative speed of 6 counts as a hard landing.
            var hit = new Collision { collider = new GameObject("Ground").AddComponent<BoxCollider>(), relativeVelocity = Vector3.down * 6 };
            bottle.SendMessage("OnCollisionEnter", hit); // the engine's message: it hit the ground hard
            PlayerLoopRunner.RunFrames(2);
            Assert.True(bottle.livingBase.isDead);
            // Breaking puts the potion's effect in the active list; the wait then allows up to 600
            // frames for it to expire.
            Assert.Contains(draught, gh.potionInterpreter.activePotions);
            Assert.True(PlayerLoopRunner.RunUntil(() => !gh.potionInterpreter.activePotions.Contains(draught), 600));
        }
        // Health 1 makes any healing visible as a rise.
        gh.playerLiving.Health = 1;
        BreakAndRunOut(Drop(gh.playerLiving.GetCenterInWorld() + Vector3.forward * 4)); // out of its 2 m reach
        Assert.Equal(1, gh.playerLiving.Health);

        // Dropped at the player's center, inside the effect's reach.
        var bottle = Drop(gh.playerLiving.GetCenterInWorld());
        PlayerLoopRunner.RunFrames(1);
        Assert.Same(draught, bottle.potionRepresentation);
        Assert.Equal("healing_draught", bottle.displayId);
        // The display value and price come from the potion's script.
        Assert.Equal("5s", bottle.potionValue);
        Assert.Equal(10, bottle.PriceInShop);
        BreakAndRunOut(bottle);
        Assert.True(gh.playerLiving.Health > 1);

        gh.playerLiving.Health = 1;
        // After the effect has expired, 90 more frames must not heal the player.
        PlayerLoopRunner.RunFrames(90);
        Assert.Equal(1, gh.playerLiving.Health);
    }

    [Fact]
    public void RunModifierChosenForARunIsRegisteredFromItsConfigAndRaisesDifficulty()
    {
        var gh = GameBoot.Boot();
        var modifier = gh.runModifierInterpreter.GetRunModifierById("enemy_health");
        modifier.IncreaseLevel();
        modifier.IncreaseLevel();
        // Two levels are saved into an encoded world-gen config, together with a second entry of
        // uniqueId 9 at level 1 that the asserts do not check.
        string encoded = new WorldGenConfig { runModifiers = new[] { modifier.ToSavedRunModifier(), new RunModifierInterpreter.SavedRunModifier { uniqueId = 9, level = 1 } } }.Encode();
        // Reset to 0 so the level seen after decoding can only come from the config.
        modifier.CurrentLevel = 0;
        // Hard mode is part of the difficulty multiplier checked below.
        gh.playerLiving.inHardMode = true;

        gh.runModifierInterpreter.RegisterRunModifiers(WorldGenConfig.Decode(encoded));

        Assert.Equal(2, modifier.CurrentLevel);
        Assert.True(modifier.eventsRegistered);
        Assert.Equal("+20%", modifier.GetModifierHint());
        // Compared to three decimal places.
        Assert.Equal(3.001f, gh.playerLiving.GetDifficultyMultiplier(), 3);
    }

    [Fact]
    public void CompletedChallengeIsSavedAndPaysItsRewardsOnce()
    {
        string folder = GameBoot.NewDataFolder();
        var gh = GameBoot.Boot(folder);
        var challenge = gh.challengeInterpreter.FindById("glass_cannon");
        Assert.Equal("Glass Cannon", challenge.name);
        int insight = gh.playerLiving.Insight, crystals = gh.playerLiving.AugmentCrystals;

        // Completing twice tests that the rewards are paid only once: insight +5 and one augment
        // crystal, not +10 and two.
        challenge.CompleteChallenge();
        challenge.CompleteChallenge();

        Assert.Equal(insight + 5, gh.playerLiving.Insight);
        Assert.Equal(crystals + 1, gh.playerLiving.AugmentCrystals);
        // After the restart, completion and the found crystal must both come from disk.
        gh = Restart(folder);
        Assert.True(gh.challengeInterpreter.FindById("glass_cannon").Completed);
        Assert.Contains(AugmentCrystalId.OvergrownGatehouse1, gh.specialEventsGraph.FoundCrystals);
    }

    [Fact]
    public void UnlockedAchievementIsSavedAndFreesItsReward()
    {
        string folder = GameBoot.NewDataFolder();
        var gh = GameBoot.Boot(folder);
        var goodLuck = gh.achievementInterpreter.GetAchievementById("good_luck");
        // Before unlocking, the reward id is in the locked list.
        Assert.Contains("coins:10", gh.lockedItems);

        goodLuck.Unlock();

        Assert.DoesNotContain("coins:10", gh.lockedItems);
        Assert.Contains(goodLuck, gh.playerLiving.statsMilestonesUnlockedThisRun);
        gh = Restart(folder);
        // After a restart the achievement loads as completed but its reward not yet claimed.
        Assert.Equal(AchievementInterpreter.AchievementDiskRepresentation.CompletionStatusEnum.CompletedButNotClaimed,
            gh.achievementInterpreter.GetAchievementById("good_luck").CompletionStatus);
    }

    [Fact]
    public void AchievementsAndJournalPagesAreNotKeptOutsideAVanillaRun()
    {
        var gh = GameBoot.Boot();
        var goodLuck = gh.achievementInterpreter.GetAchievementById("good_luck");
        var page = gh.journalInterpreter.GetJournalPageById(1);

        // The first unlock happens during a seeded run, the second and the page collection after
        // cheats were used; none may be kept.
        gh.IN_SEEDED_RUN = true;
        goodLuck.Unlock();
        gh.IN_SEEDED_RUN = false;
        gh.HAS_USED_CHEATS = true;
        goodLuck.Unlock();
        page.CollectPage(DUNGEON_FLOOR.OVERGROWN_GATEHOUSE);

        Assert.False(goodLuck.IsCompleted());
        // The lore-events key must not exist under the game's save settings, so the page's
        // collection was not saved.
        Assert.False(ES3.KeyExists(SpecialEventGraph.SAVE_LORE_EVENTS, gh.e3Settings));
    }

    [Fact]
    public void CollectedJournalPageIsUnlockedAndSaved()
    {
        string folder = GameBoot.NewDataFolder();
        var gh = GameBoot.Boot(folder);
        var page = gh.journalInterpreter.GetJournalPageById(1);
        // Compares file id, owner and title as one tuple.
        Assert.Equal(("first_page", "acolyte", "A First Note"), (page.fileID, page.belongsTo, page.journalTitle));
        Assert.False(page.Unlocked);
        int insight = gh.playerLiving.Insight;

        page.CollectPage(DUNGEON_FLOOR.OVERGROWN_GATEHOUSE);

        // The page is the only unlocked page of the acolyte.
        Assert.Same(page, Assert.Single(gh.journalInterpreter.GetUnlockedPagesFrom("acolyte")));
        // Collecting the page pays 4 insight.
        Assert.Equal(insight + 4, gh.playerLiving.Insight);
        gh = Restart(folder);
        Assert.True(gh.journalInterpreter.GetJournalPageById(1).Unlocked);
    }

    [Fact]
    public void BestiaryKillsAreCountedAndSaved()
    {
        var gh = GameBoot.Boot();
        // Seeding the slime with 0 lists it in the bestiary; the bat is not seeded.
        Bestiary.SetKillCount("enemy_slime", 0);

        Bestiary.RecordKill("enemy_slime");
        Bestiary.RecordKill("enemy_slime");
        Bestiary.RecordKill("enemy_bat");

        // Read back from the save to show the kill count reached Easy Save, not only memory.
        Assert.Equal(2, ES3.Load<Dictionary<string, int>>("bestiary", gh.e3Settings)["enemy_slime"]);
        // Two distinct enemies were killed: slime and bat.
        Assert.Equal(2, Bestiary.GetUniqueEnemiesKilledAmount());
        // Only an enemy the bestiary lists (seeded with 0) counts as a new entry of the run.
        Assert.Equal(new[] { "enemy_slime" }, gh.playerLiving.statsNewBestiaryEntriesThisRun);
    }

    [Fact]
    public void AnInsightUpgradeIsBoughtAtTheInsightShopOnceAffordableAndIsSaved()
    {
        string folder = GameBoot.NewDataFolder();
        var gh = GameBoot.Boot(folder);
        // The insight shop exists in the home base scene once the game has booted.
        var shop = Object.FindAnyObjectByType<ProgressShopInsight>();
        var tile = shop.GetComponentsInChildren<ProgressItemUI>().Single(t => t.progressRepresentation.id == "swift_feet");
        // Up to 300 frames for the tile to be linked to its shop.
        Assert.True(PlayerLoopRunner.RunUntil(() => tile.insightShop != null, 300), "the shop's tiles were not laid out");
        Assert.Equal(("acolyte", 5), (tile.progressRepresentation.npcId, tile.progressRepresentation.price));
        int insight = gh.playerLiving.Insight;
        // The new profile cannot afford the price of 5, so selecting the tile leaves the buy
        // button disabled.
        Assert.True(insight < 5);
        tile.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.False(shop.buyButton.interactable);

        // The challenge pays 5 insight, exactly the price.
        gh.challengeInterpreter.FindById("glass_cannon").CompleteChallenge();
        // Selecting the tile again refreshes the button against the new balance.
        tile.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.True(shop.buyButton.interactable);
        shop.buyButton.onClick.Invoke();

        // Worked example: insight + 5 - 5 = insight, so the balance returns to its starting value.
        Assert.Equal(insight, gh.playerLiving.Insight);
        Assert.Equal(insight.ToString(), shop.txtAmountCurrency.text);
        Assert.False(shop.buyButton.gameObject.activeSelf);
        // The purchase is recorded by the upgrade id's hash in the player's networked list.
        Assert.Contains(tile.progressRepresentation.idAsHash, gh.playerController.networkedBoughtInsightUpgrades);
        gh = Restart(folder);
        Assert.True(gh.progressHandler.GetProgressById("swift_feet").IsBought());
        Assert.Equal(insight, gh.playerLiving.Insight);
    }
}

/// <summary>
/// Checks that shipped texts, dialogue and purchases work, and that no exceptions or script errors
/// are logged during dialogue and coin pickup.
/// </summary>
public class ShippedDataTests
{
    /// <summary>What the game logs as an exception or a script error while an action runs.</summary>
    static System.Collections.Generic.List<string> CaptureErrors()
    {
        var errors = new System.Collections.Generic.List<string>();
        // Collects exceptions and any message that carries the modding marker text, whatever its
        // log type.
        Application.logMessageReceived += (text, stack, type) => { if (type == LogType.Exception || text.Contains("[ADVR Modding]")) errors.Add(text); };
        return errors;
    }

    [Fact]
    public void MenuScreensReadTheirTextsFromTheLanguageFile()
    {
        var gh = GameBoot.Boot();
        // Up to 60 frames for the main menu to open.
        Assert.True(PlayerLoopRunner.RunUntil(() => gh.mainMenu.inMainMenu, 60));
        Assert.Equal("Start New Run", gh.mainMenu.startRunButtonText.text);

        Assert.Equal("Equip sword", gh.mainMenu.howToPlay.txtRightMenu.text);
        Assert.Equal("Stats", gh.mainMenu.howToPlay.txtLeftMenu.text);
        Assert.Equal("Sword and Knife", Object.FindAnyObjectByType<UIPrepareRun>().GetComponentInChildren<RunPreparationUI_ButtonSelectWeapon>().weaponComboName.text);

        var shop = Object.FindAnyObjectByType<ProgressShopInsight>();
        var tile = shop.GetComponentsInChildren<ProgressItemUI>().Single(t => t.progressRepresentation.id == "swift_feet");
        Assert.True(PlayerLoopRunner.RunUntil(() => tile.insightShop != null, 300));
        tile.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        // The shop shows the player's 0 insight against the price of 5.
        Assert.Equal("Can't afford (0/5)", shop.buyButtonText.text);

        gh.mainMenu.multiplayerCanvas.SetActive(true);
        PlayerLoopRunner.RunFrames(2);
        var dialog = Object.FindObjectOfType<UIMultiplayerConnectDialog>();
        // Opening the public room list with no rooms shows its empty-list message.
        GameBoot.Button(dialog, "ButtonPublicRooms").onClick.Invoke();
        PlayerLoopRunner.RunFrames(5);
        Assert.Equal("No public rooms found.", dialog.txtPublicRoomErrorMessage.text);
    }

    [Fact]
    public void TalkingToTheAcolyteThroughItsPagesLogsNoScriptError()
    {
        var gh = GameBoot.Boot();
        GameBoot.LeaveMainMenu(gh);
        var acolyte = gh.homeBaseStoryHandler.npcAcolyte.GetComponent<SpeechbubbleNew>();
        // Capture starts after booting and leaving the menu, so only errors from the conversation
        // count.
        var errors = CaptureErrors();
        void PressTrigger()
        {
            // Each press waits up to 600 frames until the bubble allows continuing, then simulates
            // the right trigger.
            Assert.True(PlayerLoopRunner.RunUntil(() => acolyte.canContinue, 600));
            gh.playerController.InputActions.RightHand.Trigger.Simulate(UnityEngine.InputSystem.InputActionPhase.Performed);
        }

        acolyte.OpenBubble();
        acolyte.buttonTalk.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        PressTrigger();
        Assert.True(PlayerLoopRunner.RunUntil(() => acolyte.canContinue, 60));
        // Picks the first of the offered choices.
        acolyte.buttonChoices.GetComponentsInChildren<UnityEngine.UI.Button>()[0].onClick.Invoke();
        PressTrigger();

        // The last text shown is the reply to that choice.
        Assert.Equal("Its halls shift with every descent.", acolyte.txtText.text);
        Assert.Empty(errors);
    }

    [Fact]
    public void CoinSpawnsAndIsPickedUpFartherAwayOnceMagneticAestheticIsBought()
    {
        var gh = GameBoot.Boot();
        var errors = CaptureErrors();
        // Buying the upgrade before the coin spawns gives the coin its wider trigger.
        gh.progressHandler.GetProgressById("magnetic_aesthetic").OnBuy();
        int cash = gh.playerLiving.CurrentCash;

        var coin = gh.SpawnObjectNetwork(Objects.ITEM_COIN, gh.playerLiving.GetCenterInWorld()).GetComponent<Coin>();
        PlayerLoopRunner.RunFrames(1);
        // The pickup trigger radius is 6 after the purchase.
        Assert.Equal(6, coin.pickupTrigger.radius);
        coin.StartCoroutine(coin.MoveTowardsPlayer(gh.networkHandler.GetNetworkRunner().LocalPlayer));
        PlayerLoopRunner.RunFrames(5);

        // Unity's overloaded equality reports a destroyed object as null, so this passes once the
        // coin was collected.
        Assert.True(coin == null);
        // One coin adds 1 to the player's cash.
        Assert.Equal(cash + 1, gh.playerLiving.CurrentCash);
        Assert.Empty(errors);
    }

    [Fact]
    public void StartingTheFirstRunCompletesGoodLuck()
    {
        var gh = GameBoot.Boot();
        var goodLuck = gh.achievementInterpreter.GetAchievementById("good_luck");
        Assert.False(goodLuck.IsCompleted());

        // An empty seed makes the run roll one.
        GameBoot.StartRun(gh, "");

        Assert.True(goodLuck.IsCompleted());
        // Completing good_luck also unlocks its reward.
        Assert.DoesNotContain("coins:10", gh.lockedItems);
    }

    [Fact]
    public void TheGlassCannonChallengeRunStartsWithOneHeart()
    {
        var gh = GameBoot.Boot();
        // A new profile starts with a maximum health of 6.
        Assert.Equal(6, gh.playerLiving.MaxHealth);
        // Selects the glass_cannon entry in the seer's list, then starts the run from the same
        // panel.
        gh.seerUI.layoutGroup.GetComponentsInChildren<ChallengeUIEntry>().Single(e => e.repre.id == "glass_cannon").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        GameBoot.Button(gh.seerUI, "ButtonStart").onClick.Invoke();

        var generator = gh.worldGeneratorList.Single(g => g.worldGeneratorFloor == DUNGEON_FLOOR.OVERGROWN_GATEHOUSE);
        // Up to 3000 frames for the first floor to finish generating.
        Assert.True(PlayerLoopRunner.RunUntil(() => generator.hasFinishedGeneration && !generator._generationRoutineRunning, 3000), "the run did not start");
        // The challenge run starts with maximum and current health both at 2.
        Assert.Equal((2, 2), (gh.playerLiving.MaxHealth, gh.playerLiving.Health));
    }
}
