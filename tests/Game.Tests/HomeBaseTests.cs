/*
 * Drives the home base's boards and stations through the same button clicks and pointer events a
 * player would use, then checks the player's values and the resulting UI. Each test boots the game
 * with GameBoot and advances the engine with PlayerLoopRunner, either for a fixed number of frames
 * or with RunUntil and a frame limit. Some tests collect logged errors in a list while they act,
 * and always remove the log handler afterwards. The last board test also restarts the program on
 * the same data folder to show that the values survive through the save.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The home base's boards and stations, as the running game holds them.</summary>
public class HomeBaseTests
{
    [Fact]
    public void TheAnvilIsRepairedAtTheBeastBloodShopOnlyWithEnoughCoinsAndOpensTheShop()
    {
        var gh = GameBoot.Boot();
        var shop = Object.FindAnyObjectByType<ProgressShopBeastBlood>();
        var repair = GameBoot.Button(shop, "ButtonRepairAnvil");
        // With 89 coins the repair is refused: the coins stay at 89 and the locked parent stays
        // shown. The 5 frames let any deferred handling of the click run before the check.
        gh.playerLiving.GrandLibraryCoins = 89;
        repair.onClick.Invoke();
        PlayerLoopRunner.RunFrames(5);
        Assert.Equal(89, gh.playerLiving.GrandLibraryCoins);
        Assert.True(shop.lockedShopParent.activeSelf);

        // Here 100 coins leave 10 after the repair, so the repair costs 90. That makes the 89
        // above exactly one coin short.
        gh.playerLiving.GrandLibraryCoins = 100;
        repair.onClick.Invoke();
        // RunUntil polls for up to 60 frames, because the unlocked parent may appear on a later
        // frame than the click.
        Assert.True(PlayerLoopRunner.RunUntil(() => shop.unlockedShopParent.activeSelf, 60), "the shop did not open");
        Assert.Equal(10, gh.playerLiving.GrandLibraryCoins);
        Assert.False(shop.lockedShopParent.activeSelf);
        Assert.True(shop.blacksmithSpeechbubble.IsOpen);
        // Assert.Single with a predicate requires exactly one weapon group for swordknife, and
        // that group lists two augment icons.
        var weapon = Assert.Single(shop.layoutWeaponGroups.GetComponentsInChildren<ProgressShopBeastBlood_WeaponGroup>(), w => w.weaponComboDiskRepresentation.id == "swordknife");
        Assert.Equal(2, weapon.layoutAugmentIcons.childCount);
    }

    [Fact]
    public void AnAugmentBoughtAndSlottedAtTheBeastBloodShopChangesTheNextRun()
    {
        var gh = GameBoot.Boot();
        var shop = Object.FindAnyObjectByType<ProgressShopBeastBlood>();
        var errors = new List<string>();
        Application.LogCallback onLog = (text, stack, type) => { if (type == LogType.Error) errors.Add(text); };
        Application.logMessageReceived += onLog;
        // The finally block removes the handler even when an assertion throws, so the static log
        // event keeps no callback from a finished test.
        try
        {
            // 90 is exactly the repair price derived in the first test.
            gh.playerLiving.GrandLibraryCoins = 90;
            GameBoot.Button(shop, "ButtonRepairAnvil").onClick.Invoke();
            Assert.True(PlayerLoopRunner.RunUntil(() => shop.unlockedShopParent.activeSelf, 60), "the shop did not open");
            // Each combo's blueprint: its two augment slots.
            foreach (var group in shop.layoutWeaponGroups.GetComponentsInChildren<ProgressShopBeastBlood_WeaponGroup>())
            {
                // Selecting each weapon group shows its blueprint. Errors logged while the
                // blueprints switch are checked once the loop ends.
                group.GetComponent<Button>().onClick.Invoke();
                Assert.Equal(2, shop.layoutBlueprint.GetComponentsInChildren<ProgressShopBeastBlood_ButtonAugmentSlot>().Length);
            }
        }
        finally { Application.logMessageReceived -= onLog; }
        Assert.Empty(errors);

        var swordknife = shop.layoutWeaponGroups.GetComponentsInChildren<ProgressShopBeastBlood_WeaponGroup>().Single(g => g.weaponComboDiskRepresentation.id == "swordknife");
        swordknife.GetComponent<Button>().onClick.Invoke();
        // Both local functions search the children again on every call, so each click uses
        // whatever buttons exist after the previous click.
        Button PrimarySlot() => shop.layoutBlueprint.GetComponentsInChildren<ProgressShopBeastBlood_ButtonAugmentSlot>()[0].GetComponent<Button>();
        Button Augment() => shop.layoutAugmentSelection.GetComponentsInChildren<ProgressShopBeastBlood_ButtonEquipAugment>().Single(a => a._progressDiskRepresentation?.id == "honed_edge").GetComponent<Button>();
        gh.playerLiving.AugmentCrystals = 3;
        // Clicking the slot with no augment chosen and then buying spends all 3 crystals, so
        // unlocking the primary slot costs 3.
        PrimarySlot().onClick.Invoke();
        shop.buyButton.onClick.Invoke();
        Assert.Equal(0, gh.playerLiving.AugmentCrystals);
        gh.playerLiving.BeastBlood = 5;
        // The slot is chosen, then honed_edge, then bought: the 5 beast blood drop to 0.
        PrimarySlot().onClick.Invoke();
        Augment().onClick.Invoke();
        shop.buyButton.onClick.Invoke();
        Assert.Equal(0, gh.playerLiving.BeastBlood);
        // A second click on the bought augment equips it into the chosen slot, which the next
        // assertion checks.
        Augment().onClick.Invoke();
        Assert.True(swordknife.weaponComboDiskRepresentation.IsAugmentEquipped("honed_edge"));

        // The damage is read before the run starts. The seeded run must raise it by exactly 1, the
        // effect of the equipped augment.
        float damage = gh.playerLiving.PrimaryDamage.GetValueFloat();
        GameBoot.StartRun(gh, "4242");
        Assert.Equal(damage + 1, gh.playerLiving.PrimaryDamage.GetValueFloat());
    }

    [Fact]
    public void TheSeerStartsTheChosenChallengeAsAChallengeRun()
    {
        var gh = GameBoot.Boot();
        // The seer board's networked Object must be valid before its entries are clicked.
        Assert.True(gh.seerUI.Object.IsValid);
        var entry = gh.seerUI.layoutGroup.GetComponentsInChildren<ChallengeUIEntry>().Single(e => e.repre.id == "glass_cannon");

        entry.GetComponent<Button>().onClick.Invoke();
        GameBoot.Button(gh.seerUI, "ButtonStart").onClick.Invoke();

        var generator = gh.worldGeneratorList.Single(g => g.worldGeneratorFloor == DUNGEON_FLOOR.OVERGROWN_GATEHOUSE);
        // Both flags are needed: generation has finished and its routine is no longer running.
        // RunUntil allows up to 3000 frames.
        Assert.True(PlayerLoopRunner.RunUntil(() => generator.hasFinishedGeneration && !generator._generationRoutineRunning, 3000), "the run did not start");
        Assert.Equal(DUNGEON_FLOOR.OVERGROWN_GATEHOUSE, gh.currentFloor);
        Assert.True(gh.IN_CHALLENGE_RUN);
        Assert.Equal("glass_cannon", gh.challengeInterpreter.currentSelectedChallenge.id);
        Assert.Equal(SavedGameMode.Challenge, RunSaveManager.GetCurrentGameMode());
    }

    [Fact]
    public void AfterARunsEndTheBoardsAreRefreshedAndListTheStatisticsAndFoundJournalPages()
    {
        // A fresh data folder starts with an empty save. Restart later reads this same folder.
        string folder = GameBoot.NewDataFolder();
        var gh = GameBoot.Boot(folder);
        var errors = new List<string>();
        Application.LogCallback onLog = (text, stack, type) => { if (type == LogType.Error) errors.Add(text); };
        Application.logMessageReceived += onLog;
        try
        {
            GameBoot.StartRunFromMenu(gh, ""); // a rolled run records the relics found
            // Single requires the acolyte to have exactly one journal page. Collecting it on the
            // current floor is what the journal board counts below.
            gh.journalInterpreter.GetPagesFrom("acolyte").Single().CollectPage(gh.currentFloor);
            gh.itemInterpreter.pickupsOnDisk.Single(p => p.id == "vitality_charm").RegisterItem();
            gh.EndRun(false);
            // The preparation panel is spawned again when the player is back home. The 10 extra
            // frames give the boards time to refresh.
            Assert.True(PlayerLoopRunner.RunUntil(() => Object.FindAnyObjectByType<UIPrepareRun>() != null, 600), "the run preparation panel was not spawned again");
            PlayerLoopRunner.RunFrames(10);
        }
        finally { Application.logMessageReceived -= onLog; }

        // Only this one refresh error fails the test; other logged errors are tolerated.
        Assert.DoesNotContain(errors, e => e.Contains("was attempted to be refreshed but was invalid"));
        var statistics = Object.FindAnyObjectByType<StatisticsUI>();
        Assert.False(statistics.noDataYet.activeSelf);
        var rows = statistics.layoutGroup.GetComponentsInChildren<StatisticsEntry>();
        // The first two statistics rows are checked together as a tuple: a header row, then the
        // longest run.
        Assert.Equal(("Run Performance", "Longest run"), (rows[0].textName.text, rows[1].textName.text));
        var journals = Object.FindAnyObjectByType<UIJournalPages>();
        var acolyte = Assert.Single(journals.journalSelectionButtons);
        Assert.Equal("1/1", acolyte.txtAmountFound.text);
        acolyte.GetComponent<Button>().onClick.Invoke();
        var page = Assert.Single(journals.journalDetails.layoutCollectedPages.GetComponentsInChildren<UIButtonJournalPageDetal>());
        Assert.Equal("A First Note", page.txtTitle.text);
        var quests = Object.FindAnyObjectByType<QuestUI>().GetComponentsInChildren<QuestEntry>(true);
        Assert.NotEmpty(quests);
        // Comparing the count with the distinct count fails if any quest representation appears in
        // two entries.
        Assert.Equal(quests.Length, quests.Select(q => q.questRepresentation).Distinct().Count());
        // The longest-run value must differ from "-". It is kept so it can be compared after the
        // restart.
        string longestRun = rows[1].textValue.text;
        Assert.NotEqual("-", longestRun);

        // The next start of the program shows the same from the save.
        gh = GameBoot.Restart(folder);
        PlayerLoopRunner.RunFrames(10);
        rows = Object.FindAnyObjectByType<StatisticsUI>().layoutGroup.GetComponentsInChildren<StatisticsEntry>();
        Assert.Equal(("Longest run", longestRun), (rows[1].textName.text, rows[1].textValue.text));
        var compendium = Object.FindAnyObjectByType<UnlockCompendium>();
        // vitality_charm was registered during the first run, so the compendium built after the
        // restart must list it.
        Assert.Contains(compendium.itemLayout.GetComponentsInChildren<UIPickupImage>(), e => e.correspondingUpgrade?.id == "vitality_charm");
    }

    [Fact]
    public void TheWorldMapNamesTheFloorsAndPOIsFoundAndHidesTheOthers()
    {
        var gh = GameBoot.Boot();
        var map = Object.FindAnyObjectByType<WorldMapUI>();
        // Calls the pointer-enter handler directly with null event data, then reads the map's
        // single hover text. The buttons' handlers therefore must not need the event data.
        string Hover(Component button)
        {
            ((UnityEngine.EventSystems.IPointerEnterHandler)button).OnPointerEnter(null);
            return map.hoverInformation.text;
        }
        var poi = Assert.Single(map.GetComponentsInChildren<ButtonPOI>());
        var floors = map.GetComponentsInChildren<ButtonWorldmapFloor>();
        // A POI that has not been found is named "???".
        Assert.Equal("???", Hover(poi));

        GameBoot.StartRun(gh, "4242");
        gh.specialEventsGraph.CollectedSpecialEvent(3000, gh.currentFloor); // the cartographer's page of the first floor
        poi.poiDiskRepresentation.HasFound = true; // as entering its room does
        gh.EndRun(false);
        // Waits up to 600 frames until the game is initialized again and the current floor is the
        // home base.
        Assert.True(PlayerLoopRunner.RunUntil(() => gh.initialized && gh.currentFloor == DUNGEON_FLOOR.HOME_BASE, 600), "the run did not end");
        PlayerLoopRunner.RunFrames(10);

        Assert.Equal("Mossy Shrine", Hover(poi));
        // The first floor, visited in the run, is named; the second floor stays hidden as "???".
        Assert.Equal(new[] { "Overgrown Gatehouse", "???" }, floors.Select(Hover));
    }
}
