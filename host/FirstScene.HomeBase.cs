// The home base's boards, stations, look station and speakers, with the templates they instantiate. Buttons carry the
// listeners the inspector wires.
using System.Collections.Generic;
using System.Linq;
using Fusion;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public static partial class FirstScene
{
    /// <summary>The HomeBase scene's objects, and its networked stations (children of HomebaseNetworkedObjects), as prefabs.</summary>
    static readonly List<GameObject> homeBaseObjects = new(), homeBaseStations = new();

    /// <summary>Called in Load. The first scene holds what the GameHandler's HomeBaseStoryHandler names (it looks at them
    /// when the player joins, before the HomeBase scene is loaded): the speakers with their force-dialogue colliders and the
    /// insight shop's stand it hides until its story event; and the blacksmith's beast blood shop. The other boards and the
    /// look station are prefabs copied into each HomeBase scene; the networked stations are listed in the mapper by name.</summary>
    static void CreateHomeBase(Transform prefabs, Transform scene, HomeBaseStoryHandler story)
    {
        homeBaseObjects.Clear();
        homeBaseStations.Clear();

        var acolyte = Speaker("npc_acolyte", "acolyte", scene, prefabs);
        var blacksmith = Speaker("npc_blacksmith", "blacksmith", scene, prefabs);
        (story.npcAcolyte, story.npcBlacksmith, story.npcSeer) = (acolyte.gameObject, blacksmith.gameObject, New("npc_seer", scene));
        story.acolyteForceDialogueCollider = Dialogue("ForceDialogueColliderAcolyte", acolyte, scene);
        story.blacksmithForceDialogueCollider = Dialogue("ForceDialogueColliderBlacksmith", blacksmith, scene);
        (story.seerForceDialogueCollider, story.insightShopUI) = (New("ForceDialogueColliderSeer", scene), New("InsightShopUI", scene));

        var insight = Board<ProgressShopInsight>("InsightShop", prefabs, s =>
        {
            s.npcId = "acolyte";
            s.progressLayoutGroup = New("ProgressLayout", s.transform).AddComponent<RectTransform>();
            s.linePrefab = New("ProgressLine", prefabs).AddComponent<RectTransform>().gameObject;
            s.linePrefab.AddComponent<Image>();
            var tile = Part<ProgressItemUI>("ProgressItem", prefabs, t =>
            {
                t.gameObject.AddComponent<RectTransform>();
                // In a session: one lock per player (at most four) in a row the tile lays out below itself.
                t.multiplayerUnlockProgress = New("MultiplayerUnlockProgress", t.transform).AddComponent<RectTransform>().gameObject;
                t.playerLockImages = Enumerable.Range(0, 4).Select(i => New("Lock" + i, t.multiplayerUnlockProgress.transform).AddComponent<ProgressItemUI_LockedIcon>().gameObject.AddComponent<Image>()).ToArray();
            });
            Wire(tile.gameObject, tile.OnButtonPress);
            s.progressItemButton = tile.gameObject;
        });
        Wire(insight.buyButton.gameObject, insight.Buy);
        Text(insight.hoverInformation);

        var blood = Part<ProgressShopBeastBlood>("BeastBloodShop", scene, s =>
        {
            s.blacksmithSpeechbubble = blacksmith;
            var group = Part<ProgressShopBeastBlood_WeaponGroup>("WeaponGroup", prefabs, g => g.prefabIconAugment = New("AugmentIcon", prefabs).AddComponent<Image>().gameObject);
            Wire(group.gameObject, group.OnClick);
            s.prefabWeaponGroup = group.gameObject;
            var slot = Part<ProgressShopBeastBlood_ButtonAugmentSlot>("AugmentSlot", prefabs, b => b.gameObject.AddComponent<RectTransform>());
            Wire(slot.gameObject, slot.OnClick);
            s.prefabButtonAugmentSlot = slot.gameObject;
            s.prefabConduitLine = Part<ProgressShopBeastBlood_Conduit>("Conduit", prefabs, c => c.gameObject.AddComponent<RectTransform>()).gameObject;
            var equip = Part<ProgressShopBeastBlood_ButtonEquipAugment>("EquipAugment", prefabs);
            Wire(Text(equip), equip.OnClick);
            s.prefabButtonEquipAugment = equip.gameObject;
        });
        Text(blood.hoverInfo);
        Wire(New("ButtonRepairAnvil", blood.lockedShopParent.transform), blood.RepairAnvilForCoins);

        var quests = Board<QuestUI>("QuestBoard", prefabs, q =>
        {
            q.questEntry = Part<QuestEntry>("QuestEntry", prefabs).gameObject;
            q.mainQuestEntry = Part<QuestEntry>("MainQuestEntry", prefabs).gameObject;
        });
        Wire(Text(quests.btnActiveQuests), quests.SetToActiveQuests);
        Wire(Text(quests.btnCompletedQuests), quests.SetToCompletedQuests);
        foreach (var entry in new[] { quests.questEntry, quests.mainQuestEntry }) Wire(entry.GetComponent<QuestEntry>().buttonClaimReward, entry.GetComponent<QuestEntry>().ClaimQuest);

        Text(Board<UnlockCompendium>("CompendiumBoard", prefabs, c =>
            c.prefabItemEntry = Part<UIPickupImage>("CompendiumEntry", prefabs, e => e.gameObject.AddComponent<Image>()).gameObject).hoverInfos);

        var statistics = Board<StatisticsUI>("StatisticsBoard", prefabs, s =>
        {
            s.statisticsEntry = Part<StatisticsEntry>("StatisticsEntry", prefabs).gameObject;
            s.statisticsHeader = Part<StatisticsEntry>("StatisticsHeader", prefabs).gameObject;
        });
        Text(statistics.hoverInfos.transform);

        // One selection button per journal owner of the game's data, each opening the owner's pages.
        Board<UIJournalPages>("JournalBoard", prefabs, j =>
        {
            var select = Part<UIButtonJournalSelection>("JournalAcolyte", j.transform, b => (b.belongsTo, b.uiJournalPages) = ("acolyte", j));
            Wire(select.gameObject, select.OnClick);
            j.journalSelectionButtons = new[] { select };
            j.journalDetails = Part<UIJournalDetails>("JournalDetails", j.transform, d =>
            {
                var page = Part<UIButtonJournalPageDetal>("JournalPage", prefabs);
                Control(page.gameObject, typeof(Button));
                d.prefabPage = page.gameObject;
            });
        });

        var look = Board<UIChangeMPPlayerLook>("ChangeLookStation", prefabs, l =>
        {
            l.voxelDatabase = CosmeticsDatabase();
            (l.unsavedCosmeticChangesTranslationId, l.missingPremiumCosmeticChangesTranslationId) = ("cosmetics_unsaved_changes", "cosmetics_missing_premium");
            l.cosmeticListContent = New("CosmeticList", l.transform).AddComponent<RectTransform>();
            l.prefabTextCosmeticCategory = New("CosmeticCategory", prefabs);
            l.prefabTextCosmeticCategory.AddComponent<TextMeshProUGUI>();
            l.prefabLayoutCosmeticEntries = New("CosmeticEntries", prefabs).AddComponent<RectTransform>().gameObject;
            l.prefabBuyCosmeticDLC = Part<BuyPremiumAddon>("BuyPremiumAddon", prefabs, b => b.buyButtonText = New("Text", b.transform).AddComponent<TextMeshProUGUI>()).gameObject;
            var cosmetic = Part<UIChangeMPPlayerLook_VoxelCosmeticButton>("CosmeticButton", prefabs);
            Wire(cosmetic.gameObject, cosmetic.OnButtonPressed);
            l.prefabButtonSelectCosmetic = cosmetic.gameObject;
            var color = Part<UIChangeMPPlayerLook_GroupColorButton>("GroupColorButton", prefabs);
            Wire(color.gameObject, color.OnButtonPressed);
            l.prefabGroupColorButton = color.gameObject;
        });
        Text(look.warningIndicator.transform);
        Text(look.hoverInformation);
        Wire(Text(look.buttonHideColorColors), look.ToggleHideRoleStatus);
        Wire(look.buyCosmeticButton.gameObject, look.OnBuyCosmeticConfirmed);
        Wire(look.buttonChangeColor.gameObject, look.OpenChangeColorWindow);

        var weaponButton = Part<RunPreparationUI_ButtonSelectWeapon>("WeaponComboButton", prefabs);
        // After its name and image: a name label per player (at most four) who chose the combo.
        weaponButton.playersThatSelectedWeapon = Enumerable.Range(0, 4).Select(i => New("PlayerName" + i, weaponButton.transform).AddComponent<TextMeshProUGUI>()).ToArray();
        Wire(weaponButton.gameObject, weaponButton.OnButtonPress);
        Station<UIPrepareRun>("UIPrepareRun", SavedGameMode.RegularDungeon, weaponButton, prefabs);
        Station<UIPrepareArena>("UIPrepareArena", SavedGameMode.Arena, weaponButton, prefabs);
        Station<SeerUI>("SeerUI", SavedGameMode.Challenge, weaponButton, prefabs, s =>
        {
            var entry = Part<ChallengeUIEntry>("ChallengeEntry", prefabs);
            Wire(entry.gameObject, entry.OnClick);
            s.challengeEntry = entry.gameObject;
        });
    }

    /// <summary>Called in LoadHomeBase: the home base's objects into the scene, its stations under HomebaseNetworkedObjects,
    /// which lists them.</summary>
    static void LoadHomeBaseObjects(Transform scene)
    {
        foreach (var prefab in homeBaseObjects) UnityEngine.Object.Instantiate(prefab, scene).name = prefab.name;
        var networked = scene.GetComponentInChildren<HomebaseNetworkedObjects>(true);
        foreach (var prefab in homeBaseStations) UnityEngine.Object.Instantiate(prefab, networked.transform).name = prefab.name;
        networked.objectsToNetwork = networked.GetComponentsInChildren<NetworkObject>(true);
        CreateWorldMap(scene);
    }

    /// <summary>A networked run panel with its weapon combo buttons, its saved-run row template and start button.</summary>
    static void Station<T>(string name, SavedGameMode mode, RunPreparationUI_ButtonSelectWeapon weaponButton, Transform prefabs, System.Action<T> setup = null) where T : UIPrepareBase
    {
        var panel = Part<T>(name, prefabs, p =>
        {
            p.gameObject.AddComponent<NetworkObject>();
            (p.associatedGameMode, p.prefabWeaponComboButton, p.prefabContinueSavedRun) = (mode, weaponButton.gameObject, SavedRunTemplate(prefabs));
            var start = New("ButtonStart", p.transform);
            Wire(start, p.OnStartClick);
            start.AddComponent<ContinueSavedRunStartNewRunButton>().prepareBase = p;
            setup?.Invoke(p);
        });
        homeBaseStations.Add(Map(name, panel.gameObject));
    }

    /// <summary>A speaker reading gamedata/speechbubbles/{file}.lua from its "start" dialogue, with its talk button and the
    /// trigger that opens its bubble when a player comes near.</summary>
    static SpeechbubbleNew Speaker(string name, string file, Transform parent, Transform prefabs)
    {
        var choice = Part<SpeechbubbleButton>("SpeechbubbleChoice", prefabs);
        Wire(choice.gameObject, choice.SelectChoice);
        var bubble = Part<SpeechbubbleNew>(name, parent, b =>
        {
            (b.fileName, b.firstDialog, b.speechbubbleButtonPrefab) = (file, "start", choice.gameObject);
            b.gameObject.AddComponent<SphereCollider>().isTrigger = true;
        });
        Wire(bubble.buttonTalk, bubble.OnPressTalk);
        return bubble;
    }

    /// <summary>The trigger that opens the speaker's bubble when a player enters it while a story event is due.</summary>
    static GameObject Dialogue(string name, SpeechbubbleNew bubble, Transform parent)
    {
        var dialogue = New(name, parent).AddComponent<ForceDialogueCollider>();
        dialogue.bubble = bubble;
        dialogue.gameObject.AddComponent<BoxCollider>().isTrigger = true;
        return dialogue.gameObject;
    }

    /// <summary>A few cosmetics of each kind: free defaults, some for coins, and supporter pack ones.</summary>
    static VoxelCosmeticsDatabase CosmeticsDatabase()
    {
        var database = ScriptableObject.CreateInstance<VoxelCosmeticsDatabase>();
        database.categories.Add(new VoxelCosmeticsDatabase.Category { id = "default", translation = "Cosmetics" });
        database.categories.Add(new VoxelCosmeticsDatabase.Category { id = "supporter", translation = "Supporter Pack", premiumCategory = PremiumAddonManager.PremiumAddonId.SupporterPack });
        foreach (var (id, slot, name, price, category) in new[] { (1, CosmeticSlot.Head, "Wanderer", 0, "default"), (2, CosmeticSlot.Torso, "Tunic", 0, "default"),
                     (7, CosmeticSlot.Hat, "Straw Hat", 30, "default"), (8, CosmeticSlot.Cape, "Travelling Cape", 60, "default"),
                     (45, CosmeticSlot.Hat, "Supporter Crown", 0, "supporter"), (46, CosmeticSlot.Cape, "Supporter Cape", 0, "supporter") })
        {
            var cosmetic = ScriptableObject.CreateInstance<VoxelCosmeticData>();
            (cosmetic.id, cosmetic.slot, cosmetic.displayName, cosmetic.price, cosmetic.isBuyable, cosmetic.isDefault, cosmetic.categoryId) = (id, slot, name, price, price > 0, id < 3, category);
            database.allCosmetics.Add(cosmetic);
        }
        return database;
    }

    /// <summary>A part with the game's component: setup sets what the inspector assigns (templates, names), then its other
    /// references get their children, two levels deep.</summary>
    static T Part<T>(string name, Transform parent, System.Action<T> setup = null) where T : Component
    {
        var part = New(name, parent).AddComponent<T>();
        setup?.Invoke(part);
        return Fill(part);
    }

    /// <summary>A button on the object whose click the inspector wires to the handler.</summary>
    static void Wire(GameObject go, UnityAction handler)
        => Click(go.TryGetComponent(out Button b) ? b : (Button)Control(go, typeof(Button)), handler);

    /// <summary>The object with the label its code finds among its children.</summary>
    static GameObject Text(Component owner) => Labelled(owner.gameObject);

    /// <summary>A home base object: a part under the prefabs root, copied into each home base scene.</summary>
    static T Board<T>(string name, Transform prefabs, System.Action<T> setup) where T : Component
    {
        var board = Part(name, prefabs, setup);
        homeBaseObjects.Add(board.gameObject);
        return board;
    }
}
