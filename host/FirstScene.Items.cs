// The first scene's items that the game spawns by id: the potion orb ("item_orb", "item_orb:<potion>"), the start
// room's Save and Quit ("save_run_object") and fishing rod ("PlayerFishingRod"), the coin ("item_coin"), the relics
// ("item_upgrade_*"), weapon parts, key and journal page, and the item room's podests, blank placeholders carrying
// the game's item components.
using UnityEngine;

public static partial class FirstScene
{
    static void CreateItems(Transform prefabs)
    {
        // The bottle breaks (dies) when it hits something hard enough or a weapon's hit finds its prop tag.
        var orb = Item(Objects.ITEM_ORB, "ItemOrb", prefabs);
        orb.tag = "DestroyProp";
        orb.AddComponent<MeshCollider>();
        orb.AddComponent<ADVRNetworkRigidbody>();
        orb.AddComponent<LivingBase>().MaxHealth = 1;
        orb.AddComponent<CollisionEnhancer>().minVelocityMagnitudeToKill = 4;
        var potion = orb.AddComponent<ItemPotion>();
        potion.isGrabbable = true; // the player picks the bottle up to throw it
        FillSceneReferences(potion, false);
        potion.potionCloudParticles.AddComponent<ParticleSystem>();

        var saveAndQuit = Item(Objects.SAVE_RUN_OBJECT, "SaveAndQuit", prefabs);
        saveAndQuit.AddComponent<MeshFilter>();
        saveAndQuit.AddComponent<MeshRenderer>();
        var mesh = saveAndQuit.AddComponent<ItemCreator>();
        mesh.sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
        mesh.sourceMaterial = mesh.sourceMaterialTransparent = new Material(default(Shader));
        var item = saveAndQuit.AddComponent<SaveAndQuit>();
        item.meshCreator = mesh;
        (item.isUsable, item.saveAndQuitDisabledTranslationId, item.saveAndQuitDisabledEasterEggTranslationId) = (true, "save_and_quit_disabled", "save_and_quit_disabled_easter_egg");
        var arena = prefabs.GetComponentInChildren<ArenaManager>(true); // the arena offers the same item between its waves
        UnityEngine.Object.DestroyImmediate(arena.saveAndQuitPrefab);
        arena.saveAndQuitPrefab = saveAndQuit;

        var coin = Item(Objects.ITEM_COIN, "Coin", prefabs).AddComponent<Coin>();
        (coin.coinAmount, coin.pickupSound, coin.pickupTrigger) = (1, Sounds.PICKUP_COIN, coin.gameObject.AddComponent<SphereCollider>());

        // The fishing rod: its line runs from the tip to the float (the swimmer), which hangs on the rod's spring joint.
        var rod = Item(Objects.PLAYERFISHINGROD, "FishingRod", prefabs).AddComponent<FishingRod>();
        rod.isGrabbable = true;
        rod.gameObject.AddComponent<BoxCollider>();
        rod.lineAttachPos = New("LineAttachPos", rod.transform).transform;
        rod.lineRenderer = rod.gameObject.AddComponent<LineRenderer>();
        rod.swimmer = New("Swimmer", rod.transform).transform;
        rod.swimmer.gameObject.AddComponent<SphereCollider>();
        rod.swimmer.gameObject.AddComponent<FishingRod_Swimmer>().fishingRod = rod;
        rod.springJoint = rod.gameObject.AddComponent<SpringJoint>();
        rod.springJoint.connectedBody = rod.swimmer.gameObject.AddComponent<Rigidbody>();

        CreateItemRoomObjects(prefabs);
    }

    /// <summary>The relics (by the pool each rolls from), the weapon parts, the key, the journal page and what the item
    /// room holds: the podests, the item spawn and the augment crystal's spawner.</summary>
    static void CreateItemRoomObjects(Transform prefabs)
    {
        foreach (var (id, pool) in new[] { (Objects.ITEM_UPGRADE_ALL, ""), (Objects.ITEM_UPGRADE_PODEST, "podest"), (Objects.ITEM_UPGRADE_CHEST, "chest"),
                     (Objects.ITEM_UPGRADE_SHOP, "shop"), (Objects.ITEM_UPGRADE_BOSS, "boss"), (Objects.ITEM_UPGRADE_CURSES, "arenaCurse") })
            Relic(id, prefabs).spawnPool = pool;
        // A weapon part is the relic of its own name, forced.
        foreach (var id in new[] { "upg_crossbow_pickup", "upg_tome_pickup", "upg_hammer_head_pickup" })
        {
            var part = Relic(id, prefabs);
            part.forceSpawn = id;
            part.gameObject.AddComponent<WeaponUnlockItem>();
        }

        var key = Item(Objects.ITEM_KEY, "Key", prefabs).AddComponent<Coin>();
        (key.keyAmount, key.pickupSound, key.pickupTrigger) = (1, Sounds.PICKUP_COIN, key.gameObject.AddComponent<SphereCollider>());

        var page = ItemWithMesh(Objects.ITEM_JOURNAL_PAGE, "JournalPage", prefabs).AddComponent<JournalPageItem>();
        (page.isGrabbable, page.isUsable) = (true, true);
        page.journalPageUI = New("JournalPageUI", prefabs);
        FillSceneReferences(page.journalPageUI.AddComponent<JournalPageUI>(), false);
        mappings.Find(m => m.id == Objects.LORE_EVENT).obj.GetComponent<LoreEvent>().journalPagePrefab = page.gameObject; // the page a lore event lays out

        Map(Objects.ITEM_PODEST, New("Podest", prefabs)).AddComponent<Podest>();
        var chooseOne = Networked(Objects.ITEM_PODEST_CHOOSE_ONE, "PodestChooseOne", prefabs);
        FillSceneReferences(chooseOne.AddComponent<PodestChooseOne>(), false);
        var forEveryPlayer = Networked(Objects.ITEM_PODEST_CHOOSE_ONE_FOR_EVERY_PLAYER, "PodestChooseOneForEveryPlayer", prefabs);
        FillSceneReferences(forEveryPlayer.AddComponent<PodestChooseOneForEveryPlayer>(), false);
        Map(Objects.ITEM_SPAWN, New("ItemSpawn", prefabs)).AddComponent<ItemSpawn>();
        Map("spawn_augment_crystal_overgrown_gatehouse_1", New("SpawnAugmentCrystal", prefabs)).AddComponent<SpawnAugmentCrystal>().crystalIds = new[] { AugmentCrystalId.OvergrownGatehouse1 };
    }

    static ItemUpgrade Relic(string id, Transform prefabs)
    {
        var relic = ItemWithMesh(id, "Relic_" + id, prefabs);
        relic.AddComponent<ADVRDynamicNetworkTransform>();
        var upgrade = relic.AddComponent<ItemUpgrade>();
        // Taken with the hand's use (the trigger), not held: a grab would drop it from the hand's highlight first, and its
        // use takes only the hand's closest highlighted item.
        (upgrade.isUsable, upgrade.pickupSound, upgrade.forceSpawn) = (true, Sounds.ITEM_UPGRADE_PICKUP, "");
        return upgrade;
    }

    /// <summary>An item whose model the game builds from its sprite (ItemCreator).</summary>
    static GameObject ItemWithMesh(string id, string name, Transform prefabs)
    {
        var item = Item(id, name, prefabs);
        item.AddComponent<SphereCollider>();
        var model = New("Model", item.transform);
        model.AddComponent<MeshFilter>();
        model.AddComponent<MeshRenderer>();
        var mesh = model.AddComponent<ItemCreator>();
        mesh.sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
        mesh.sourceMaterial = mesh.sourceMaterialTransparent = new Material(default(Shader));
        return item;
    }

    static GameObject Item(string id, string name, Transform prefabs)
    {
        var item = Networked(id, name, prefabs);
        item.AddComponent<Rigidbody>();
        return item;
    }
}
