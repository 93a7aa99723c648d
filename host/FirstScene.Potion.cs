// The first scene's potion: the orb the game drops by id ("item_orb", "item_orb:<potion>"), a blank bottle carrying
// the game's potion components.
using Fusion;
using UnityEngine;

public static partial class FirstScene
{
    static void CreatePotion(Transform prefabs)
    {
        var orb = Map(Objects.ITEM_ORB, New("ItemOrb", prefabs));
        orb.AddComponent<NetworkObject>();
        orb.AddComponent<DestroyOnHostMigration>();
        orb.AddComponent<Rigidbody>();
        orb.AddComponent<MeshCollider>();
        orb.AddComponent<ADVRNetworkRigidbody>();
        orb.AddComponent<LivingBase>();
        orb.AddComponent<CollisionEnhancer>();
        FillSceneReferences(orb.AddComponent<ItemPotion>(), false);
    }
}
