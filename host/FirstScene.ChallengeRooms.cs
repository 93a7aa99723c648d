// The first floor's challenge rooms and what they hold: the sacrifice room's statue, the sealed room's magic
// barrier (its door), the lore room's event with the journal page it lays out, and the ghost room's challenge
// ghost; each a blank placeholder with the game's own components and the parts its code looks up.
using System;
using System.Linq;
using Fusion;
using UnityEngine;
using SpecialRoom = WorldGeneratorEvolved.GenerationDetails.SpecialRoomsForDeepness.RoomEntry;

public static partial class FirstScene
{
    /// <summary>The generator grows a sacrifice or sealed room in a cluster's special slots, and a lore or ghost room
    /// where the floor's special event falls; a sealed room's doors are its magic barriers.</summary>
    static void AddChallengeRooms(WorldGeneratorEvolved.GenerationDetails details, Transform parent)
    {
        details.roomMappingsPrefab.roomMappingEntries = details.roomMappingsPrefab.roomMappingEntries.Append(Mapping(RoomTypes.SACRIFICE, "normal"))
            .Append(Mapping(RoomTypes.SEALED, "normal")).Append(Mapping(RoomTypes.LORE, "lore")).Append(Mapping(RoomTypes.GHOST, "id_1000")).ToArray();
        foreach (var forDeepness in details.specialRoomsForDeepnesses)
            forDeepness.rooms = forDeepness.rooms.Append(new SpecialRoom { name = RoomTypes.SACRIFICE }).ToArray();
        // One sealed room a floor (every barrier answers any sealed room's start): in the boss's depth, whose one cluster holds it once.
        var bossDepth = details.GetSpecialRoomsForDeepness(details.deepnessForEndRoom);
        bossDepth.rooms = bossDepth.rooms.Append(new SpecialRoom { name = RoomTypes.SEALED }).ToArray();

        var barrier = New("MagicBarrier", parent);
        barrier.AddComponent<NetworkObject>();
        barrier.AddComponent<DestroyOnHostMigration>();
        barrier.AddComponent<Animator>();
        FillSceneReferences(barrier.AddComponent<MagicBarrier>(), false); // its wall and the blockade that holds the player
        var blocks = details.baseGeneratorObjects;
        blocks.doorMappings = blocks.doorMappings.Append(new WorldGeneratorEvolved.GenerationDetails.DoorMapping { doorType = RoomTypes.SEALED, possibleObjects = new[] { barrier } }).ToArray();
    }

    /// <summary>The rooms' objects; the ghost's wisps and its adventurer's minions are the registry's enemies.</summary>
    static void CreateChallengeRoomObjects(GameHandler gh, Transform parent)
    {
        var statue = Networked(Objects.SACRIFICE_STATUE, "SacrificeStatue", parent);
        statue.AddComponent<LivingBase>().MaxHealth = 1;
        statue.AddComponent<BoxCollider>().isTrigger = true; // where the player steps up to it
        FillSceneReferences(statue.AddComponent<SacrificeStatue>(), false);

        Map(Objects.LORE_EVENT, New("LoreEvent", parent)).AddComponent<LoreEvent>(); // its page is the mapper's journal page (FirstScene.Items.cs)

        // The challenge ghost: bullets or wisps, then the swords the player parries, then its fallen adventurer
        // (a body of its own) to beat; the beaten adventurer leaves the freed ghost, who talks.
        var enemies = gh.GetComponent<EnemyRegistry>().enemyRegistryEntries;
        GameObject Registered(string id) => enemies.Single(e => e.registryId == id).possibilities[0].objToSpawn;
        var ghostObject = Map(GhostId, Enemy(GhostId, parent, typeof(EnemyBase), typeof(AIChallengeGhost)));
        ghostObject.AddComponent<DestroyOnHostMigration>();
        ghostObject.AddComponent<ChangeModel>();
        var ghost = ghostObject.GetComponent<AIChallengeGhost>();
        (ghost.recognitionDistance, ghost.looseDistance) = (12, 16); // it wakes when the player comes into its room
        ghost.wispPrefabs = new[] { Registered(Objects.ENEMY_OG_BAT) };
        ghost.minionSpawnInfos = new[] { new AIChallengeGhost.SpawnInfos { dFloor = DUNGEON_FLOOR.OVERGROWN_GATEHOUSE, possibleEnemies = new[] { Registered(Objects.ENEMY_OG_WIGHT) } } };
        var sword = New("ChallengeGhostSword", parent);
        New("Blade", sword.transform).AddComponent<ChallengeGhostSword>().gameObject.AddComponent<BoxCollider>();
        ghost.swordPrefab = sword;
        var bullet = New("ChallengeGhostBullet", parent);
        bullet.AddComponent<NetworkObject>();
        bullet.AddComponent<Rigidbody>();
        bullet.AddComponent<SphereCollider>();
        FillSceneReferences(bullet.AddComponent<BulletBase>(), false);
        ghost.bulletPrefabs = new[] { bullet };
        var freed = Map(Objects.NPC_GHOST_FREED, New("GhostFreed", parent));
        freed.AddComponent<ChangeModel>();
        Speaker("Speechbubble", "", freed.transform, parent);
        ghost.npcGhost = freed;
        ghost.enemySpawnPosition = New("EnemySpawnPosition", parent);
        ghost.enemySpawnPosition.AddComponent<EnemySpawnPosition>();
        var adventurer = New("FallenAdventurer", ghostObject.transform);
        adventurer.tag = "Enemy"; // weapons hit it
        adventurer.AddComponent<NetworkObject>(); // a networked body of its own inside the ghost
        ghost.fallenAdventurerAnimator = adventurer.AddComponent<Animator>();
        adventurer.AddComponent<Rigidbody>();
        adventurer.AddComponent<CapsuleCollider>();
        var body = adventurer.AddComponent<HumanBase>();
        body.livingId = "enemy_fallen_adventurer";
        body.MaxHealth = 10;
        body.armorInfos = Array.Empty<HumanBase.ArmorInfo>();
        FillSceneReferences(ghost, false); // its muzzle, its magic particles
    }

    const string GhostId = "enemy_challenge_ghost";
}
