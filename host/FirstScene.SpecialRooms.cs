// The first floor's special rooms' objects, spawned by id from their room files: the shop's keeper (who turns into the
// corrupted shopkeeper when attacked) and its buy area, the locked loot room's chest and locked door, the challenge
// chest, the shop's slot machine and donating scrying glass; blank placeholders carrying the game's own components.
using System;
using Fusion;
using UnityEngine;

public static partial class FirstScene
{
    static void CreateSpecialRoomObjects(GameHandler gh, Transform parent)
    {
        var corrupted = Map(Objects.ENEMY_CORRUPTED_SHOPKEEPER, Enemy(Objects.ENEMY_CORRUPTED_SHOPKEEPER, parent, typeof(EnemyBase), typeof(AICorruptedShopkeeper)));
        var ai = corrupted.GetComponent<AICorruptedShopkeeper>();
        FillSceneReferences(ai, false);
        (ai.armorParts, ai.nonArmorColliders) = (Array.Empty<GameObject>(), Array.Empty<Collider>());

        var keeper = Networked(Objects.NPC_SHOPKEEPER, "Shopkeeper", parent);
        keeper.tag = "DestroyProp"; // weapons hit it
        keeper.AddComponent<Rigidbody>().isKinematic = true;
        keeper.AddComponent<CapsuleCollider>();
        var keeperLiving = keeper.AddComponent<LivingBase>();
        keeperLiving.livingId = Objects.NPC_SHOPKEEPER;
        keeperLiving.MaxHealth = 1;
        var shopkeeper = keeper.AddComponent<Shopkeeper>();
        shopkeeper.bossToSpawn = corrupted;
        shopkeeper.bossSpawnParticlesCharge = New("BossSpawnParticlesCharge", keeper.transform);

        var buyArea = Networked(Objects.SHOP_BUY_AREA, "BuyArea", parent);
        buyArea.AddComponent<BoxCollider>().isTrigger = true;
        buyArea.AddComponent<BuyItem>().dropTable = "shop";

        // The slot machine that trades a key for 5 coins; it shows once the acolyte's Jackpot Junction is bought.
        var gimmickObject = Networked(Objects.PROP_SHOPGIMMICK_5COINSFORKEY, Objects.PROP_SHOPGIMMICK_5COINSFORKEY, parent);
        gimmickObject.tag = "DestroyProp"; // weapons hit it
        gimmickObject.AddComponent<Rigidbody>().isKinematic = true;
        gimmickObject.AddComponent<BoxCollider>();
        gimmickObject.AddComponent<Animator>();
        gimmickObject.AddComponent<ADVRNetworkAnimator>();
        var gimmickLiving = gimmickObject.AddComponent<LivingBase>();
        gimmickLiving.livingId = Objects.PROP_SHOPGIMMICK_5COINSFORKEY;
        gimmickLiving.MaxHealth = 10;
        var gimmick = gimmickObject.AddComponent<ShopGimmick>();
        gimmick.gimmickType = ShopGimmick.GIMMICK_TYPE.COINS_5_FOR_1_KEY;
        gimmick.spitOutPos = New("SpitOutPos", gimmickObject.transform).transform;
        FillSceneReferences(gimmick, false);

        // The scrying glass in the shop that passes the player's coins on to the Grand Library once it has told its story.
        var glassObject = Map(Objects.PROP_SCRYING_GLASS_DONATING, New("ScryingGlassDonating", parent));
        glassObject.AddComponent<BoxCollider>().isTrigger = true;
        var glass = glassObject.AddComponent<PropDonationScryingGlass>();
        glass.model = New("Model", glassObject.transform).transform;
        glass.speechbubbleAcolyte = Speaker("Speechbubble", "scrying_glass_donating", glassObject.transform, parent).gameObject;
        FillSceneReferences(glass, false);

        Chest(Objects.PROP_CHEST_DEFAULT, "chest_default", Minimap.MinimapIconType.NORMAL_CHEST, parent);
        var challenge = Chest(Objects.PROP_CHEST_CHALLENGE, "challenge_chest", Minimap.MinimapIconType.CHALLENGE_CHEST, parent).AddComponent<ChallengeChest>();
        challenge.challengeSpawns = new[] { new ChallengeChest.ChallengeSpawn { dFloorToSpawn = DUNGEON_FLOOR.OVERGROWN_GATEHOUSE,
            enemiesToSpawn = new[] { gh.GetComponent<EnemyRegistry>().enemyRegistryEntries[0].possibilities[0].objToSpawn } } };
    }

    static GameObject Chest(string id, string dropTable, Minimap.MinimapIconType icon, Transform parent)
    {
        var go = Networked(id, id, parent);
        go.tag = "DestroyProp"; // weapons hit it open
        go.AddComponent<Rigidbody>().isKinematic = true;
        go.AddComponent<Animator>();
        go.AddComponent<BoxCollider>();
        var chest = go.AddComponent<Chest>();
        chest.livingId = id;
        chest.MaxHealth = 10;
        chest.dropTable = dropTable;
        chest.iconType = icon;
        chest.spawnParent = New("SpawnParent", go.transform).transform;
        chest.newItemParticles = New("NewItemParticles", go.transform).AddComponent<ParticleSystem>();
        return go;
    }

    /// <summary>The locked loot room's door: its bars (PrisonDoor, moved by the door's animator) open when the lock,
    /// opened with a key, breaks.</summary>
    static GameObject LockedDoor(Transform parent)
    {
        var door = New(Objects.DOOR_DUNGEON_4_LOCKED, parent);
        door.AddComponent<NetworkObject>();
        door.AddComponent<DestroyOnHostMigration>();
        door.AddComponent<Animator>();
        var lockObject = New("Lock", door.transform);
        lockObject.AddComponent<NetworkObject>(); // a networked object of its own inside the door
        lockObject.AddComponent<Rigidbody>().isKinematic = true; // an item's body, whose speed its bubble reads
        lockObject.AddComponent<BoxCollider>();
        lockObject.AddComponent<LivingBase>().MaxHealth = 1;
        var doorLock = lockObject.AddComponent<Lock>();
        doorLock.isUsable = true; // the hand on the lock and the trigger open it
        doorLock.destroyParticles = New("DestroyParticles", lockObject.transform);
        var bars = New("Bars", door.transform);
        bars.AddComponent<BoxCollider>();
        var prisonDoor = bars.AddComponent<PrisonDoor>();
        prisonDoor.correspondingLock = doorLock;
        prisonDoor.closedCollider = New("ClosedCollider", bars.transform);
        prisonDoor.closedCollider.AddComponent<BoxCollider>();
        return door;
    }
}
