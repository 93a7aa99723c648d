/*
 * Checks world generation, room contents, drops, points of interest, special events and the arena
 * wave graph. Most tests boot the game, start a seeded run from the menu, and read the generated
 * rooms through WorldGeneratorEvolved. The player is moved with TeleportTo, and frames are run so
 * that rooms spawn their contents. Generate regenerates the floor for another seed and reads the
 * static GLOBAL_TILE_GRID, which holds only the latest generation and must be read right after it.
 * The drop table and wave graph tests call their handlers directly with explicit hash values, so
 * each result can be repeated.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static GameBoot;

public class WorldTests
{
    /// <summary>Generates the first floor through GameHandler and returns its tile grid (position -> room file).</summary>
    static Dictionary<Vector2Int, string> Generate(GameHandler gh, WorldGeneratorEvolved generator, int seed)
    {
        // Regenerate replaces the current floor, so the grid read next belongs to this seed alone.
        Regenerate(gh, generator, seed);
        return Grid();
    }

    /// <summary>
    /// Each tile position maps to "fileName:tileId". Two grids are therefore equal only if every
    /// position holds the same tile of the same room file.
    /// </summary>
    static Dictionary<Vector2Int, string> Grid() => WorldGeneratorEvolved.GLOBAL_TILE_GRID.ToDictionary(t => t.Key, t => t.Value.room.fileName + ":" + t.Value.tile.tileId);

    [Fact]
    public void FirstFloorIsGeneratedFromTheShippedRoomsFromTheStartToTheBossRoomTheSameForTheSameSeed()
    {
        var gh = GameBoot.Boot();
        var generator = StartRunFromMenu(gh, "2"); // a floor whose path to the boss runs through a corridor
        var first = Grid();

        var rooms = generator.GetAllRoomsInWorld();
        Assert.All(rooms, r => Assert.StartsWith("gamedata/world/overgrown_gatehouse/rooms/", r.fileName));
        var path = new List<string>();
        // The loop follows predecessor links back from the boss room and inserts each type at the
        // front, so the list runs from the room with no predecessor to the boss.
        for (var room = rooms.Single(r => r.type == RoomTypes.BOSS); room != null; room = room.predecessor) path.Insert(0, room.type);
        Assert.Equal(RoomTypes.START, path[0]);
        Assert.Contains(RoomTypes.CORRIDOR, path);
        Assert.Contains(RoomTypes.ENEMY, path);
        Assert.Contains(RoomTypes.TRANSITION, path);
        Assert.NotNull(generator.GetRoomAtRealPos(gh.playerController.transform.position));

        int generatedEvents = 0;
        // The handler is added after the first generation, so it counts only the regeneration
        // below. Exactly one event means Regenerate raises DungeonGenerated once.
        generator.DungeonGenerated += () => generatedEvents++;
        Assert.Equal(first, Generate(gh, generator, 2));
        Assert.Equal(1, generatedEvents);
        // A different seed must give a different grid; otherwise the equality above would prove
        // nothing.
        Assert.NotEqual(first, Generate(gh, generator, 1234));
    }

    [Fact]
    public void EnemyRoomSpawnsItsEnemiesFromTheRegistryWhenThePlayerComesNearAndAKilledOneDropsItsTable()
    {
        var gh = GameBoot.Boot();
        var generator = StartRunFromMenu(gh, "23757");
        var room = generator.GetAllRoomsInWorld().First(r => r.type == RoomTypes.ENEMY);
        EnemyBase[] InRoom() => Spawned<EnemyBase>().Where(e => generator.GetRoomAtRealPos(e.transform.position) == room).ToArray();
        Assert.Empty(InRoom());

        gh.TeleportTo(room.GetWorldPosBase() + new Vector3(4, 0, 4));
        PlayerLoopRunner.RunFrames(120);

        // gatehouse_enemy.room names a wight and a bat, each a registry entry of its own kind.
        var enemies = InRoom();
        // The ids are sorted so the check does not depend on spawn order.
        Assert.Equal(new[] { "enemy_og_bat", "enemy_og_wight" }, enemies.Select(e => e.livingId).OrderBy(x => x));
        Assert.IsType<AISkeletonDefault>(enemies.Single(e => e.livingId == "enemy_og_wight").GetComponent<AI>());
        Assert.IsType<AIFlyToPlayer>(enemies.OfType<EnemyBat>().Single().GetComponent<AI>());

        var killed = enemies[0];
        // A 100-point hit kills the enemy, and one frame is enough for its drops to spawn.
        killed.DoHit(null, 100, DamageType.BASE_DEFAULT, killed.transform.position);
        PlayerLoopRunner.Frame();

        Assert.True(killed.isDead);
        var drops = Spawned<Coin>(); // the "enemy" table of gamedata/droptables.json: two coins
        Assert.Equal(2, drops.Length);
        // Each coin spawns 0.05 above the dead enemy's position.
        Assert.All(drops, d => Assert.Equal(killed.transform.position + Vector3.up * 0.05f, d.transform.position));
    }

    [Fact]
    public void WithThePointOfInterestBoughtAFloorHoldsTheShippedShrineWhoseOnFoundMendsThePlayer()
    {
        var gh = GameBoot.Boot();
        // Buying the progress entry is what allows a point of interest on the floor.
        gh.progressHandler.GetProgressById(Progresses.A_POINT_OF_INTEREST).OnBuy();
        var generator = StartRunFromMenu(gh, ""); // a rolled seed: a seeded run finds no POI
        Generate(gh, generator, 7919); // the floor again, from a seed whose floor has a dead end for the POI

        var shrine = Assert.Single(generator.GetAllRoomsInWorld(), r => r.type == RoomTypes.POI);
        var poi = gh.poiInterpreter.GetPOIById(shrine.variant);
        Assert.Equal("gatehouse_poi_shrine", poi.id);
        // A 3-point hit brings health below the maximum, so the shrine's healing can be seen.
        gh.playerLiving.DoHit(null, 3, DamageType.BASE_DEFAULT, gh.playerLiving.transform.position);
        Assert.True(gh.playerLiving.Health < gh.playerLiving.MaxHealth);
        Assert.False(poi.HasFound);

        // Standing inside the shrine room for 120 frames marks it found and heals the player to
        // full.
        gh.TeleportTo(shrine.GetWorldPosBase() + new Vector3(4, 0, 4));
        PlayerLoopRunner.RunFrames(120);

        Assert.True(poi.HasFound);
        Assert.Equal(gh.playerLiving.MaxHealth, gh.playerLiving.Health);
    }

    [Fact]
    public void AfterTheAnvilACrystalAppearsInTheItemRoomAndPickingItUpOnceItsScryingGlassToldItsStoryAddsAndSavesThePlayersCrystal()
    {
        var gh = GameBoot.Boot();
        // Before the anvil achievement is unlocked, the crystal cannot spawn anywhere.
        Assert.False(gh.specialEventsGraph.TrySpawnCrystal(AugmentCrystalId.OvergrownGatehouse1, Vector3.zero));

        gh.achievementInterpreter.GetAchievementById("the_blacksmiths_anvil").Unlock();
        var generator = StartRunFromMenu(gh, ""); // a rolled seed: a seeded run finds no crystal
        Generate(gh, generator, 17); // the floor again, from a seed whose start cluster holds the item room
        Assert.True(PlayerLoopRunner.RunUntil(() => Spawned<AugmentCrystalItem>().Length > 0, 600), "no crystal appeared");
        var crystal = Assert.Single(Spawned<AugmentCrystalItem>());
        Assert.Equal(RoomTypes.ITEM, generator.GetRoomAtRealPos(crystal.transform.position).type); // its spawner's room
        var glass = Assert.Single(Spawned<PropDungeonItemScryingGlass>());
        int crystals = gh.playerLiving.AugmentCrystals;
        void PickUp()
        {
            // A default CallbackContext stands for the use press; the pickup depends only on
            // whether the glass's story was told.
            crystal.OnUseStart(new UnityEngine.InputSystem.InputAction.CallbackContext()); // the hand's use button on it
            PlayerLoopRunner.Frame();
        }
        // Picking up too early is refused, and the count stays unchanged.
        PickUp();
        Assert.Equal(crystals, gh.playerLiving.AugmentCrystals); // not before the glass told its story

        // The player walks up to the glass: its bubble opens, the talk button tells the story, the trigger ends it.
        var bubble = glass.speechbubble;
        gh.TeleportTo(bubble.transform.position);
        Assert.True(PlayerLoopRunner.RunUntil(() => bubble.IsLoaded, 60));
        bubble.SendMessage("OnTriggerEnter", gh.playerController.GetComponentsInChildren<Collider>().Single(c => c.CompareTag("PlayerCollisionObject")));
        bubble.buttonTalk.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.True(PlayerLoopRunner.RunUntil(() => bubble.canContinue, 600), "the glass told no story");
        gh.playerController.InputActions.RightHand.Trigger.Simulate(UnityEngine.InputSystem.InputActionPhase.Performed);
        Assert.False(bubble.IsOpen);
        PickUp();

        // After the story the pickup adds one crystal, records the story flag and saves the
        // crystal's id into the ES3 set of found crystals.
        Assert.Equal(crystals + 1, gh.playerLiving.AugmentCrystals);
        Assert.True(GameHandler.LoadBool(SaveKeys.SCRYING_GLASS_FIRST_AUGMENT_CRYSTAL_STORY));
        Assert.Contains(AugmentCrystalId.OvergrownGatehouse1, ES3.Load("crystal_augments_found", new HashSet<AugmentCrystalId>(), gh.e3Settings));
    }

    [Fact]
    public void TheFirstFloorsBossAttacksThePlayerInItsBossRoomAndKillingItLeadsOnToTheNextFloorWhichIsGenerated()
    {
        var gh = GameBoot.Boot();
        var generator = StartRunFromMenu(gh, "23757");
        var activator = Assert.Single(Spawned<BossRoom>());
        Assert.Equal(RoomTypes.BOSS, generator.GetRoomAtRealPos(activator.transform.position).type);
        Assert.Single(Spawned<MonolithDoor>());

        gh.TeleportTo(activator.transform.position);
        // The engine reports the player's body entering the boss room's trigger.
        activator.gameObject.SendMessage("OnTriggerEnter", GameObject.FindGameObjectWithTag("PlayerCollisionObject").GetComponent<Collider>());
        Assert.True(PlayerLoopRunner.RunUntil(() => activator.spawnedBoss != null, 600), "the boss did not spawn");
        var boss = activator.spawnedBoss.GetComponent<EnemyBase>();
        Assert.True(boss.IsBoss());
        Assert.NotNull(boss.GetComponent<AISkeletonBoss>());
        // The boss sees the player in its room and starts one of its attacks.
        var bossAnimator = boss.GetComponent<Animator>();
        // The boss counts as attacking once any of these three animator bools is set.
        Assert.True(PlayerLoopRunner.RunUntil(() => new[] { "summonStones", "shootBullet", "teleport" }.Any(bossAnimator.GetBool), 600), "the boss did not attack");
        PlayerLoopRunner.RunFrames(60); // past the hit grace of a just spawned living

        // One 1000-point hit ends the fight. The next floor's generator is then found by its floor
        // value, and the test waits up to 3000 frames for it to finish.
        boss.DoHit(null, 1000, DamageType.BASE_DEFAULT, boss.transform.position);
        var next = gh.worldGeneratorList.Single(g => g.worldGeneratorFloor == DUNGEON_FLOOR.INFESTED_DUNGEON);
        Assert.True(PlayerLoopRunner.RunUntil(() => next.hasFinishedGeneration, 3000), "the next floor was not generated");

        Assert.Equal(DUNGEON_FLOOR.INFESTED_DUNGEON, gh.currentFloor);
        // The first floor now holds an after-boss transition room that connects it to the next
        // floor.
        Assert.Contains(generator.GetAllRoomsInWorld(), r => r.type == RoomTypes.AFTERBOSS_TRANSITION);
        // Filler rooms are left out because only the floor's own rooms must come from the infested
        // dungeon's folder.
        var rooms = next.GetAllRoomsInWorld().Where(r => r.type != "filler").ToList();
        Assert.All(rooms, r => Assert.StartsWith("gamedata/world/infested_dungeon/rooms/", r.fileName));
        Assert.Contains(rooms, r => r.type == RoomTypes.START);
        Assert.Contains(rooms, r => r.type == RoomTypes.ENEMY);
    }

    [Fact]
    public void TheBossDoorOpensForThePlayerAndAfterTheBossTheTransitionLeadsIntoTheNextFloorsStartRoomWhoseBossRoomSpawnsItsBoss()
    {
        var gh = GameBoot.Boot();
        var generator = StartRunFromMenu(gh, "23757");
        var body = GameObject.FindGameObjectWithTag("PlayerCollisionObject").GetComponent<Collider>();
        var door = Assert.Single(Spawned<BossDoor>());
        door.SendMessage("OnTriggerEnter", body); // the engine reports the player's body in the door's trigger
        // The door's animator takes the trigger entry as the player being inside.
        Assert.True(door.GetComponent<Animator>().GetBool("playerInside"));

        var activator = Assert.Single(Spawned<BossRoom>());
        gh.TeleportTo(activator.transform.position);
        activator.SendMessage("OnTriggerEnter", body);
        Assert.True(PlayerLoopRunner.RunUntil(() => activator.spawnedBoss != null, 600), "the boss did not spawn");
        PlayerLoopRunner.RunFrames(60);
        activator.spawnedBoss.GetComponent<EnemyBase>().DoHit(null, 1000, DamageType.BASE_DEFAULT, activator.transform.position);
        var next = gh.worldGeneratorList.Single(g => g.worldGeneratorFloor == DUNGEON_FLOOR.INFESTED_DUNGEON);
        // Both flags must be set before the next floor's rooms and their objects are usable.
        Assert.True(PlayerLoopRunner.RunUntil(() => next.hasFinishedGeneration && next._canGenerateWorldObjects, 3000), "the next floor was not generated");

        // The tile beside the transition's exit door is the next floor's start room's entrance, on the same ground.
        var transition = generator.GetAllRoomsInWorld().Single(r => r.type == RoomTypes.AFTERBOSS_TRANSITION);
        // Global position plus the door tile's local position gives the exit tile on the world
        // grid. The start room's entrance must sit one tile in +x from it.
        var exit = transition.globalPos + transition.baseTiles.Single(t => t.doorType == "dont_generate").pos;
        var start = next.GetAllRoomsInWorld().Single(r => r.type == RoomTypes.START);
        Assert.Equal(exit + Vector2Int.right, start.globalPos + start.baseTiles.Single(t => t.doorType == "dont_generate").pos);
        Assert.Equal(transition.GetWorldPosBase().y, start.GetWorldPosBase().y);
        // Entering that start room saves the run on the next floor, and that save ends, so the next one (a Save and Quit's) isn't refused.
        gh.TeleportTo(start.GetWorldPosBase() + new Vector3(4, 0, 4));
        // The save is read back from RunSaveManager. IsSaving being false afterwards shows that
        // this save finished.
        Assert.True(PlayerLoopRunner.RunUntil(() => RunSaveManager.GetSavedRun(SavedGameMode.RegularDungeon, 0)?.GlobalData.DungeonFloor == DUNGEON_FLOOR.INFESTED_DUNGEON, 600), "the run was not saved on the next floor");
        Assert.False(gh.runSaveManager.IsSaving);

        // The second floor's activator is told apart from the first floor's by looking it up in
        // the next generator's rooms.
        var nextActivator = Spawned<BossRoom>().Single(b => next.GetRoomAtRealPos(b.transform.position)?.type == RoomTypes.BOSS);
        gh.TeleportTo(nextActivator.transform.position);
        nextActivator.SendMessage("OnTriggerEnter", body);
        Assert.True(PlayerLoopRunner.RunUntil(() => nextActivator.spawnedBoss != null, 600), "the second floor's boss did not spawn");
    }

    [Fact]
    public void PointsOfInterestAreDistributedTheSameWayForASeed()
    {
        var gh = GameBoot.Boot();
        // Exactly one POI exists on disk, so every slot of the distribution must be its
        // replaceType.
        var poi = Assert.Single(gh.poiInterpreter.poisOnDisk);

        // Seed 77 with 3 slots gives the first floor three entries. Repeating the call must give
        // an equal result, and 0 slots gives an empty result.
        var distribution = gh.poiInterpreter.GetPOIDistributionForSeed(77, 3);

        Assert.Equal(new[] { poi.replaceType, poi.replaceType, poi.replaceType }, distribution[DUNGEON_FLOOR.OVERGROWN_GATEHOUSE]);
        Assert.Equal(distribution, gh.poiInterpreter.GetPOIDistributionForSeed(77, 3));
        Assert.Empty(gh.poiInterpreter.GetPOIDistributionForSeed(77, 0));
    }

    [Fact]
    public void FoundSpecialEventsAreSavedAndLoadedWithTheirFloor()
    {
        // Both boots share one data folder, so the second boot loads what the first one stored.
        string data = GameBoot.NewDataFolder();
        var gh = GameBoot.Boot(data);
        gh.currentFloor = DUNGEON_FLOOR.OVERGROWN_GATEHOUSE;
        var lore = gh.specialEventsGraph.GetEntryById(3004);
        Assert.False(lore.IsCompleted());

        // Nothing else saves between Complete and the second boot, so what the second boot finds
        // was written by Complete.
        lore.Complete();

        gh = GameBoot.Boot(data);
        // Only event 3004 was completed, so 3005 must still be unfound after loading.
        Assert.True(gh.specialEventsGraph.HasFoundSpecialEvent(3004));
        Assert.Equal(DUNGEON_FLOOR.OVERGROWN_GATEHOUSE, gh.specialEventsGraph.GetFoundSpecialEvent(3004).foundFloor);
        Assert.False(gh.specialEventsGraph.HasFoundSpecialEvent(3005));
    }

    [Fact]
    public void DropTableDropsItsEntriesByWeight()
    {
        var gh = GameBoot.Boot();
        // Each of 400 hash values gives one roll of the podest table, dropped at Vector3.up offset
        // by Vector3.forward.
        var drops = Enumerable.Range(0, 400).Select(h => gh.DropItemsFromTable(DropTables.PODEST, Vector3.up, Vector3.forward, h)).ToList();

        // podest in gamedata/droptables.json: apple weight 3 (one), pear weight 1 (one or two), relic weight 4.
        Assert.All(drops, d => Assert.NotEmpty(d));
        Assert.All(drops.SelectMany(d => d), d => Assert.Equal(Vector3.up + Vector3.forward, d.transform.position));
        // Apple weight 3 out of a total weight of 3 + 1 + 4 = 8 gives an expected 400 × 3/8 = 150
        // apples, and the check allows 120 to 180.
        int apples = drops.Count(d => d[0].name.StartsWith("item_food_apple"));
        Assert.InRange(apples, 120, 180);
        Assert.All(drops.Where(d => d[0].name.StartsWith("item_food_apple")), d => Assert.Single(d));
        // At least one roll drops two items, which only the pear allows.
        Assert.Contains(drops, d => d.Length == 2);
        // The same hash must give the same drop, here hash 5 repeated.
        Assert.Equal(drops[5].Select(d => d.name), gh.DropItemsFromTable(DropTables.PODEST, Vector3.up, Vector3.forward, 5).Select(d => d.name));
    }

    [Fact]
    public void DropTableDropsNothingForAnUnknownTableAZeroWeightOrAnUnmappedObject()
    {
        var gh = GameBoot.Boot();
        // An unknown table name drops nothing, with no exception.
        Assert.Empty(gh.DropItemsFromTable("no_such_table", Vector3.zero, Vector3.zero, 1));
        // An entry whose object is not mapped drops nothing.
        gh.dropTableHandler.CreateDropTable("unmapped");
        gh.dropTableHandler.AddToDropTable("unmapped", "no_such_object", 1, 1, 1, 1, 1);
        Assert.Empty(gh.DropItemsFromTable("unmapped", Vector3.zero, Vector3.zero, 1));

        gh.dropTableHandler.CreateDropTable("only_hard");
        // This entry differs from the unmapped one by zeroes in its numbers. It drops nothing
        // until inHardMode is set, then exactly one apple.
        gh.dropTableHandler.AddToDropTable("only_hard", "item_food_apple", 0, 5, 0, 1, 1);
        Assert.Empty(gh.DropItemsFromTable("only_hard", Vector3.zero, Vector3.zero, 1));
        gh.playerLiving.inHardMode = true;
        Assert.Single(gh.DropItemsFromTable("only_hard", Vector3.zero, Vector3.zero, 1));
    }

    /// <summary>
    /// Builds a one-node graph that starts at that node, with every edge leaving it, keyed by the
    /// port label given.
    /// </summary>
    static ArenaWaveGraph Graph(WaveNode node, params (string port, string to)[] edges)
    {
        var graph = ScriptableObject.CreateInstance<ArenaWaveGraph>();
        graph.startNodeGuid = node.guid;
        graph.nodes = new[] { node };
        graph.edges = edges.Select(e => new ArenaWaveGraph.WaveEdge { fromGuid = node.guid, portKey = e.port, toGuid = e.to }).ToArray();
        return graph;
    }

    [Fact]
    public void ArenaWaveGraphPicksTheNextWaveByOutputWeight()
    {
        var node = new WaveNode { guid = "w1", nextOutputs = new[] { new NextOutput { key = "a", weight = 30 }, new NextOutput { key = "b", weight = 70 } } };
        var graph = Graph(node, ("a", "w2"), ("b", "w3"), ("undeclared", "w4"));

        // The result depends only on the hash, so 1000 hashes work as 1000 rolls.
        var next = Enumerable.Range(0, 1000).Select(h => ArenaGraphRuntime.ResolveNextDefaultWeighted(graph, node, h)).ToList();

        // A weight of 70 out of 100 gives about 700 of 1000 for w3, and the check allows 630 to
        // 770.
        Assert.InRange(next.Count(n => n == "w3"), 630, 770);
        // The "undeclared" port has no output entry, so w4 is never picked.
        Assert.Equal(1000, next.Count(n => n == "w2" || n == "w3"));
        Assert.Equal(next[17], ArenaGraphRuntime.ResolveNextDefaultWeighted(graph, node, 17));
    }

    [Fact]
    public void ArenaWaveGraphRulesForZeroWeightsDecideLabelsAndSets()
    {
        var zero = new WaveNode { guid = "w1", nextOutputs = new[] { new NextOutput { key = "a", weight = 0 }, new NextOutput { key = "b", weight = -5 } } };
        // When no output has a positive weight (0 and -5), the result is w2, the target of the
        // first output.
        Assert.Equal("w2", ArenaGraphRuntime.ResolveNextDefaultWeighted(Graph(zero, ("a", "w2"), ("b", "w3")), zero, 9));
        // A node without outputs follows only its unlabelled connection.
        var plain = new WaveNode { guid = "w1" };
        Assert.Equal("w5", ArenaGraphRuntime.ResolveNextDefaultWeighted(Graph(plain, ("x", "w4"), ("", "w5")), plain, 3));
        // With only a labelled edge and no outputs, no next wave exists and the result is null.
        Assert.Null(ArenaGraphRuntime.ResolveNextDefaultWeighted(Graph(plain, ("x", "w4")), plain, 3));

        var decide = Graph(plain, ("left", "wl"), (null, "wd"));
        // ResolveNext follows the edge whose label matches. "right" and "" match no label, so both
        // fall back to the edge with a null port.
        Assert.Equal("wl", ArenaGraphRuntime.ResolveNext(decide, "w1", "left"));
        Assert.Equal("wd", ArenaGraphRuntime.ResolveNext(decide, "w1", "right"));
        Assert.Equal("wd", ArenaGraphRuntime.ResolveNext(decide, "w1", ""));

        var sets = new WaveNode { enemySets = new[] { new EnemySet { enemyIds = new[] { "never" }, weight = -2 }, new EnemySet { enemyIds = new[] { "rat" }, weight = 1 } } };
        // Over 200 hashes the set with weight -2 is never picked, so every pick is the rat set.
        Assert.All(Enumerable.Range(0, 200), h => Assert.Equal("rat", ArenaGraphRuntime.PickEnemySet(sets, h).enemyIds[0]));
    }
}
