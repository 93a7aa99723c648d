// The dungeon's floors: a generator prefab per floor the game goes to, and the prefabs that their rooms and
// fights spawn (the enemies of the registry, the boss and its room's pieces, the loot of the drop tables, the
// augment crystal with its scrying glass), each a blank placeholder with the game's own components.
using System;
using System.Linq;
using System.Reflection;
using Fusion;
using UnityEngine;
using Entry = EnemyRegistry.EnemyRegistryEntry;

public static partial class FirstScene
{
    /// <summary>A floor's generator prefab: its building blocks (a ground, ceiling, door and wall piece, and the
    /// boss door), the room types it grows and the special rooms per depth, all prefabs of their own (generation
    /// clears the generator's children). Room layouts come from gamedata/world/(folderName).</summary>
    static GameObject CreateWorldGenerator(Transform parent, DUNGEON_FLOOR floor, string folderName)
    {
        var go = New("WorldGenerator_" + floor, parent);
        go.AddComponent<Unity.AI.Navigation.NavMeshSurface>();
        go.AddComponent<WallPlacer>();
        var generator = go.AddComponent<WorldGeneratorEvolved>();
        generator.worldGeneratorFloor = floor;
        generator.enemySpawnPositionPrefab = New("EnemySpawnPosition", parent);
        generator.enemySpawnPositionPrefab.AddComponent<EnemySpawnPosition>();
        var details = generator.generationDetails;
        details.folderName = folderName;
        details.roomClusterSize = 3;
        // Transitions grow from the start's cluster only: the next depth's cluster holds the boss room, one per floor.
        details.deepnessForEndRoom = 1;
        details.probabilityForMoreThanOneTransitionAtEnd = 0;
        details.endRoomType = RoomTypes.BOSS;
        typeof(WorldGeneratorEvolved.GenerationDetails).GetField("_generateTransitions", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(details, true);
        var blocks = New("BaseGeneratorObjects", parent).AddComponent<BaseGeneratorObjects>();
        blocks.groundMappings = new[] { new WorldGeneratorEvolved.GenerationDetails.GroundMapping { identifier = "ground", gameObject4x4 = Ground(New("ground", blocks.transform), 4) } };
        blocks.ceilingMappings = new[] { new WorldGeneratorEvolved.GenerationDetails.CeilingMapping { identifier = "stone", gameObject = New("stone", blocks.transform) } };
        var bossDoor = New("door_boss", blocks.transform);
        bossDoor.AddComponent<NetworkObject>();
        bossDoor.AddComponent<DestroyOnHostMigration>();
        bossDoor.AddComponent<Animator>().SetBool("playerInside", false); // its controller's parameter
        bossDoor.AddComponent<ADVRNetworkAnimator>();
        bossDoor.AddComponent<BoxCollider>().isTrigger = true; // where the player's body walks in
        bossDoor.AddComponent<BossDoor>();
        blocks.doorMappings = new[] { new WorldGeneratorEvolved.GenerationDetails.DoorMapping { doorType = "door", possibleObjects = new[] { New("door", blocks.transform) } },
            new WorldGeneratorEvolved.GenerationDetails.DoorMapping { doorType = RoomTypes.BOSS, possibleObjects = new[] { bossDoor } },
            new WorldGeneratorEvolved.GenerationDetails.DoorMapping { doorType = RoomTypes.LOCKED_LOOT, possibleObjects = new[] { LockedDoor(blocks.transform) } } };
        var wall = New("wall", blocks.transform); // a tile's edge, facing into the tile: solid, static geometry
        wall.layer = LayerMask.NameToLayer(Layers.STATIC);
        var wallCollider = wall.AddComponent<BoxCollider>();
        (wallCollider.size, wallCollider.center) = (new Vector3(4, 4, 0.2f), new Vector3(0, 2, -0.1f));
        blocks.wallMappings = new[] { new WorldGeneratorEvolved.GenerationDetails.WallMapping { wallType = "wall", wallHeights = new[] {
            new WorldGeneratorEvolved.GenerationDetails.WallMapping.WallHeightDifferenceObject { height = 0, wallObject = wall } } } };
        details.baseGeneratorObjects = blocks;
        details.roomMappingsPrefab = New("RoomMappings", parent).AddComponent<RoomMapping>();
        details.roomMappingsPrefab.roomMappingEntries = new[] { "start", "enemy", "corridor", "transition", "deadend", "poi", "boss" }.Select(t => Mapping(t, "normal"))
            .Append(Mapping(RoomTypes.AFTERBOSS_START, "1_path", "2_path")).Append(Mapping(RoomTypes.AFTERBOSS_TRANSITION, "default_path", "alt_path")).Append(Mapping(RoomTypes.ITEM, "normal"))
            .Append(Mapping(RoomTypes.SHOP, "normal")).Append(Mapping(RoomTypes.LOCKED_LOOT, "normal")).Append(Mapping(RoomTypes.CHALLENGE_CHEST, "normal")).ToArray();
        details.roomMappingsPrefab.roomMappingEntries.Single(m => m.identifier == RoomTypes.CORRIDOR).spawnShop = true; // the shop grows from a corridor of the boss's depth
        details.wallspaceMappingsPrefab = New("WallspaceMappings", parent).AddComponent<RoomMapping>();
        details.specialRoomsForDeepnesses = Enumerable.Range(0, details.deepnessForEndRoom + 1)
            .Select(d => new WorldGeneratorEvolved.GenerationDetails.SpecialRoomsForDeepness { deepnessToSpawnAt = d, rooms = d > 0 || floor != DUNGEON_FLOOR.OVERGROWN_GATEHOUSE ? Array.Empty<WorldGeneratorEvolved.GenerationDetails.SpecialRoomsForDeepness.RoomEntry>()
                : new[] { new WorldGeneratorEvolved.GenerationDetails.SpecialRoomsForDeepness.RoomEntry { name = RoomTypes.ITEM } }, // the first floor's item room, in the start's cluster
                deadends = new[] { new WorldGeneratorEvolved.GenerationDetails.SpecialRoomsForDeepness.RoomEntry { name = RoomTypes.LOCKED_LOOT, probability = 0.5f },
                    new WorldGeneratorEvolved.GenerationDetails.SpecialRoomsForDeepness.RoomEntry { name = RoomTypes.CHALLENGE_CHEST, probability = 0.5f } } }).ToArray();
        if (floor == DUNGEON_FLOOR.OVERGROWN_GATEHOUSE) AddChallengeRooms(details, parent);
        return go;
    }

    static RoomMapping.RoomMappingEntry Mapping(string type, params string[] variants) =>
        new RoomMapping.RoomMappingEntry { identifier = type, variations = variants.Select(v => new RoomMapping.RoomMappingEntry.Variation { id = v }).ToArray() };

    /// <summary>What the floors spawn: the registry's enemies (the ids the shipped rooms name), the first floor's
    /// boss in its boss room, the room's monolith door, the drop tables' loot and the augment crystal.</summary>
    static void CreateDungeonObjects(GameHandler gh, Transform parent)
    {
        gh.GetComponent<EnemyRegistry>().enemyRegistryEntries = new[] {
            Registered(Enemy(Objects.ENEMY_OG_WIGHT, parent, typeof(EnemyBase), typeof(AISkeletonDefault))),
            Registered(Enemy(Objects.ENEMY_OG_BAT, parent, typeof(EnemyBat), typeof(AIFlyToPlayer))),
            Registered(Enemy(Objects.ENEMY_ID_WIGHT, parent, typeof(EnemyBase), typeof(AISkeletonDefault))) };

        var boss = Enemy(Objects.BOSS_STONE_SKELETON, parent, typeof(EnemyBase), typeof(AISkeletonBoss));
        boss.AddComponent<BossInfo>().bossName = Objects.BOSS_STONE_SKELETON;
        var bossAnimator = boss.AddComponent<Animator>(); // its controller's attack triggers
        foreach (var attack in new[] { "summonStones", "shootBullet", "teleport" }) bossAnimator.ResetTrigger(attack);
        boss.AddComponent<ADVRNetworkAnimator>();
        FillSceneReferences(boss.GetComponent<AISkeletonBoss>(), false); // its attacks' parts and particles
        var bossRoom = Networked("boss_room", "BossRoom", parent);
        bossRoom.tag = "BossActivator";
        bossRoom.AddComponent<MeshRenderer>();
        var trigger = bossRoom.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.size = new Vector3(12, 6, 12); // the 3x3 tiles of the boss room
        bossRoom.AddComponent<BossRoom>().bossSpawnInfos = new[] { DUNGEON_FLOOR.OVERGROWN_GATEHOUSE, DUNGEON_FLOOR.INFESTED_DUNGEON }
            .Select(floor => new BossRoom.BossSpawnInfo { bossObjsToSpawn = new[] { boss }, dForFloor = floor }).ToArray();
        Map(Objects.MONOLITH_DOOR, New("MonolithDoor", parent)).AddComponent<Animator>().gameObject.AddComponent<MonolithDoor>();

        foreach (var (id, type) in new[] { (Objects.ITEM_FOOD_APPLE, ItemFood.FOOD_TYPE.APPLE), (Objects.ITEM_FOOD_PEAR, ItemFood.FOOD_TYPE.PEAR),
                     (Objects.ITEM_FOOD_POTATO, ItemFood.FOOD_TYPE.POTATO), (Objects.ITEM_FOOD_STEAK, ItemFood.FOOD_TYPE.STEAK), (Objects.ITEM_FOOD_DRAGONFRUIT, ItemFood.FOOD_TYPE.DRAGONFRUIT) }) // the arena's loot too
        {
            var food = Item(id, id, parent);
            var living = food.AddComponent<LivingBase>();
            living.MaxHealth = 1;
            living.livingId = id; // its eat sound and statistic go by it
            New("Model", food.transform);
            food.AddComponent<SphereCollider>();
            var item = food.AddComponent<ItemFood>();
            item.isGrabbable = true;
            item.type = type;
            item.healAmount = 1;
        }

        var crystal = Item(Objects.AUGMENT_CRYSTAL, "AugmentCrystal", parent);
        crystal.AddComponent<ADVRInitialNetworkPosition>();
        crystal.AddComponent<AugmentCrystalItem>().models = new[] { New("Model", crystal.transform) };
        var glassObject = Networked(Objects.PROP_SCRYING_GLASS_AUGMENT_CRYSTALS, "ScryingGlassAugmentCrystals", parent);
        var glass = glassObject.AddComponent<PropDungeonItemScryingGlass>();
        glass.saveKeyId = 1; // the augment crystal's story
        glass.model = New("Model", glassObject.transform).transform;
        glass.speechbubble = Speaker("Speechbubble", "scrying_glass_augment_crystals", glassObject.transform, parent); // its story
        glass.poofAwayParticles = New("Poof", glassObject.transform).AddComponent<ParticleSystem>();
        glass.models = Array.Empty<MeshRenderer>();
        glass.particles = Array.Empty<ParticleSystem>();
    }

    static GameObject Enemy(string id, Transform parent, Type livingType, Type aiType)
    {
        var enemy = New(id, parent);
        enemy.tag = "Enemy";
        enemy.layer = LayerMask.NameToLayer(Layers.ENEMY); // what aims at enemies looks on their layer
        enemy.AddComponent<NetworkObject>();
        enemy.AddComponent<Rigidbody>();
        enemy.AddComponent<CapsuleCollider>();
        var living = (LivingBase)enemy.AddComponent(livingType);
        living.livingId = id;
        living.MaxHealth = 10;
        living.showHitSplashs = true; // the hit numbers over an enemy
        living.hitCooldown = 0.25f;
        if (living is EnemyBat bat) bat.collisionSphere = enemy.AddComponent<SphereCollider>();
        if (aiType == typeof(AISkeletonDefault))
        {
            var animator = enemy.AddComponent<Animator>(); // its controller's parameters
            animator.SetBool("seesTarget", false);
            animator.ResetTrigger("running_jump_attack");
            enemy.AddComponent<ADVRNetworkAnimator>();
        }
        var ai = (AI)enemy.AddComponent(aiType);
        ai.recognitionDistance = 12;
        ai.looseDistance = 16;
        var head = New("Head", enemy.transform); // its weak spot
        (head.tag, head.layer) = ("Enemy", enemy.layer);
        head.transform.localPosition = Vector3.up * 1.6f;
        head.AddComponent<SphereCollider>().radius = 0.25f;
        head.AddComponent<DamageMultiplier>().multiplier = 2;
        enemy.AddComponent<DropOnDeath>().dropTableName = "enemy";
        return enemy;
    }

    static Entry Registered(GameObject enemy) => new Entry { registryId = enemy.name, possibilities = new[] { new Entry.EnemyPossibility { objToSpawn = enemy } },
        aberrants = Array.Empty<string>(), multiplayerOverride = Array.Empty<Entry.EnemyPossibility>() };
}
