// The first scene's items that the game spawns by id: the potion orb ("item_orb", "item_orb:<potion>"), the start
// room's Save and Quit ("save_run_object") and fishing rod ("PlayerFishingRod") and the coin ("item_coin"), blank
// placeholders carrying the game's item components.
using Fusion;
using UnityEngine;

public static partial class FirstScene
{
    static void CreateItems(Transform prefabs)
    {
        var orb = Item(Objects.ITEM_ORB, "ItemOrb", prefabs);
        orb.AddComponent<MeshCollider>();
        orb.AddComponent<ADVRNetworkRigidbody>();
        orb.AddComponent<LivingBase>();
        orb.AddComponent<CollisionEnhancer>();
        FillSceneReferences(orb.AddComponent<ItemPotion>(), false);

        var saveAndQuit = Item(Objects.SAVE_RUN_OBJECT, "SaveAndQuit", prefabs);
        saveAndQuit.AddComponent<MeshFilter>();
        saveAndQuit.AddComponent<MeshRenderer>();
        var mesh = saveAndQuit.AddComponent<ItemCreator>();
        mesh.sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
        mesh.sourceMaterial = mesh.sourceMaterialTransparent = new Material(default(Shader));
        var item = saveAndQuit.AddComponent<SaveAndQuit>();
        item.meshCreator = mesh;
        item.isUsable = true;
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
    }

    static GameObject Item(string id, string name, Transform prefabs)
    {
        var item = Map(id, New(name, prefabs));
        item.AddComponent<NetworkObject>();
        item.AddComponent<DestroyOnHostMigration>();
        item.AddComponent<Rigidbody>();
        return item;
    }
}
