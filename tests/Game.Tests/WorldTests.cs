using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class WorldTests
{
    static string Config(int seed) => WorldGenConfig.CreateFromCurrentState(seed, DUNGEON_FLOOR.OVERGROWN_GATEHOUSE).Encode();

    /// <summary>Generates the first floor through GameHandler and returns its tile grid (position -> room file).</summary>
    static Dictionary<Vector2Int, string> Generate(GameHandler gh, WorldGeneratorEvolved generator, int seed)
    {
        gh.currentWorldGenerator = generator;
        gh.GenerateNewDungeon(true, generator, Config(seed));
        Assert.True(PlayerLoopRunner.RunUntil(() => generator.hasFinishedGeneration, 3000), "generation did not finish");
        return WorldGeneratorEvolved.GLOBAL_TILE_GRID.ToDictionary(t => t.Key, t => t.Value.room.fileName + ":" + t.Value.tile.tileId);
    }

    [Fact]
    public void DungeonFloorIsGeneratedFromTheRoomFilesAndRepeatsForTheSameSeed()
    {
        var gh = GameBoot.Boot();
        var generator = gh.worldGeneratorList.Single();
        int generatedEvents = 0;
        generator.DungeonGenerated += () => generatedEvents++;

        var first = Generate(gh, generator, 1234);

        Assert.Equal(1, generatedEvents);
        // The 3x3 start room of gamedata/world/overgrown_gatehouse/rooms lies on the grid, and the player stands in it.
        Assert.Equal(9, first.Count(t => t.Value.Contains("gatehouse_start")));
        Assert.NotNull(generator.GetRoomAtRealPos(gh.playerController.transform.position));
        Assert.Equal(first, Generate(gh, generator, 1234));
        Assert.Equal(2, generatedEvents);
    }

    [Fact]
    public void PointsOfInterestAreDistributedTheSameWayForASeed()
    {
        var gh = GameBoot.Boot();
        var poi = Assert.Single(gh.poiInterpreter.poisOnDisk);

        var distribution = gh.poiInterpreter.GetPOIDistributionForSeed(77, 3);

        Assert.Equal(new[] { poi.replaceType, poi.replaceType, poi.replaceType }, distribution[DUNGEON_FLOOR.OVERGROWN_GATEHOUSE]);
        Assert.Equal(distribution, gh.poiInterpreter.GetPOIDistributionForSeed(77, 3));
        Assert.Empty(gh.poiInterpreter.GetPOIDistributionForSeed(77, 0));
    }

    [Fact]
    public void FoundSpecialEventsAreSavedAndLoadedWithTheirFloor()
    {
        string data = GameBoot.NewDataFolder();
        var gh = GameBoot.Boot(data);
        gh.currentFloor = DUNGEON_FLOOR.OVERGROWN_GATEHOUSE;
        var lore = gh.specialEventsGraph.GetEntryById(3004);
        Assert.False(lore.IsCompleted());

        lore.Complete();

        gh = GameBoot.Boot(data);
        Assert.True(gh.specialEventsGraph.HasFoundSpecialEvent(3004));
        Assert.Equal(DUNGEON_FLOOR.OVERGROWN_GATEHOUSE, gh.specialEventsGraph.GetFoundSpecialEvent(3004).foundFloor);
        Assert.False(gh.specialEventsGraph.HasFoundSpecialEvent(3005));
    }

    static GameObject Prefab(string name)
    {
        var root = new GameObject("Prefabs");
        root.SetActive(false);
        var prefab = new GameObject(name);
        prefab.transform.SetParent(root.transform);
        return prefab;
    }

    [Fact]
    public void DropTableDropsItsEntriesByWeight()
    {
        var gh = GameBoot.Boot();
        var apple = Prefab("item_food_apple");
        var pear = Prefab("item_food_pear");
        gh.stringToObjectMapper.AddObject(apple, "item_food_apple");
        gh.stringToObjectMapper.AddObject(pear, "item_food_pear");

        var drops = Enumerable.Range(0, 400).Select(h => gh.DropItemsFromTable(DropTables.PODEST, Vector3.up, Vector3.forward, h)).ToList();

        // podest in gamedata/droptables.json: apple weight 3 (one), pear weight 1 (one or two).
        Assert.All(drops, d => Assert.NotEmpty(d));
        Assert.All(drops.SelectMany(d => d), d => Assert.Equal(Vector3.up + Vector3.forward, d.transform.position));
        int apples = drops.Count(d => d[0].name.StartsWith("item_food_apple"));
        Assert.InRange(apples, 260, 340);
        Assert.All(drops.Where(d => d[0].name.StartsWith("item_food_apple")), d => Assert.Single(d));
        Assert.Contains(drops, d => d.Length == 2);
        Assert.Equal(drops[5].Select(d => d.name), gh.DropItemsFromTable(DropTables.PODEST, Vector3.up, Vector3.forward, 5).Select(d => d.name));
    }

    [Fact]
    public void DropTableDropsNothingForAnUnknownTableAZeroWeightOrAnUnmappedObject()
    {
        var gh = GameBoot.Boot();
        Assert.Empty(gh.DropItemsFromTable("no_such_table", Vector3.zero, Vector3.zero, 1));
        // The objects of podest are not mapped: nothing drops.
        Assert.Empty(gh.DropItemsFromTable(DropTables.PODEST, Vector3.zero, Vector3.zero, 1));

        gh.dropTableHandler.CreateDropTable("only_hard");
        gh.dropTableHandler.AddToDropTable("only_hard", "item_food_apple", 0, 5, 0, 1, 1);
        gh.stringToObjectMapper.AddObject(Prefab("item_food_apple"), "item_food_apple");
        Assert.Empty(gh.DropItemsFromTable("only_hard", Vector3.zero, Vector3.zero, 1));
        gh.playerLiving.inHardMode = true;
        Assert.Single(gh.DropItemsFromTable("only_hard", Vector3.zero, Vector3.zero, 1));
    }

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

        var next = Enumerable.Range(0, 1000).Select(h => ArenaGraphRuntime.ResolveNextDefaultWeighted(graph, node, h)).ToList();

        Assert.InRange(next.Count(n => n == "w3"), 630, 770);
        Assert.Equal(1000, next.Count(n => n == "w2" || n == "w3"));
        Assert.Equal(next[17], ArenaGraphRuntime.ResolveNextDefaultWeighted(graph, node, 17));
    }

    [Fact]
    public void ArenaWaveGraphRulesForZeroWeightsDecideLabelsAndSets()
    {
        var zero = new WaveNode { guid = "w1", nextOutputs = new[] { new NextOutput { key = "a", weight = 0 }, new NextOutput { key = "b", weight = -5 } } };
        Assert.Equal("w2", ArenaGraphRuntime.ResolveNextDefaultWeighted(Graph(zero, ("a", "w2"), ("b", "w3")), zero, 9));
        // A node without outputs follows only its unlabelled connection.
        var plain = new WaveNode { guid = "w1" };
        Assert.Equal("w5", ArenaGraphRuntime.ResolveNextDefaultWeighted(Graph(plain, ("x", "w4"), ("", "w5")), plain, 3));
        Assert.Null(ArenaGraphRuntime.ResolveNextDefaultWeighted(Graph(plain, ("x", "w4")), plain, 3));

        var decide = Graph(plain, ("left", "wl"), (null, "wd"));
        Assert.Equal("wl", ArenaGraphRuntime.ResolveNext(decide, "w1", "left"));
        Assert.Equal("wd", ArenaGraphRuntime.ResolveNext(decide, "w1", "right"));
        Assert.Equal("wd", ArenaGraphRuntime.ResolveNext(decide, "w1", ""));

        var sets = new WaveNode { enemySets = new[] { new EnemySet { enemyIds = new[] { "never" }, weight = -2 }, new EnemySet { enemyIds = new[] { "rat" }, weight = 1 } } };
        Assert.All(Enumerable.Range(0, 200), h => Assert.Equal("rat", ArenaGraphRuntime.PickEnemySet(sets, h).enemyIds[0]));
    }
}
