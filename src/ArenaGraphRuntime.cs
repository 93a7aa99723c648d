using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Graph 'Next' resolution and weighted set picking for the wave-definition graph
/// at runtime.
///
/// Each node's <see cref="WaveNode.nextOutputs"/> carries a 0..100 weight per
/// output key; <see cref="ResolveNextDefaultWeighted"/> rolls a deterministic dice
/// via <see cref="Util.Hash(int)"/> and picks which connection wins, so the same
/// hash always yields the same destination.
///
/// <para>Edge-only resolution (<see cref="ResolveNext"/>) follows the connection
/// labelled with the decide label, falling back to the unlabelled one.</para>
/// </summary>
public static class ArenaGraphRuntime
{
    /// <summary>Walk the wave-definition graph from <paramref name="node"/> through its
    /// outgoing connections. Only connections whose port key matches one of the node's
    /// <c>nextOutputs</c> keys (or the empty key when the node has none) are considered.
    /// One of them is picked in proportion to its weight (0..100, 100 when the key has
    /// no entry); if all weights are zero the first connection wins. Returns the chosen
    /// destination guid, or <c>null</c> if the node has no matching connections.
    /// </summary>
    public static string ResolveNextDefaultWeighted(ArenaWaveGraph graph, WaveNode node, int hash)
    {
        if (graph == null || node == null) { return null; }
        var fromGuid = node.guid;
        var edges = graph.edges?.Where(e => e != null && e.fromGuid == fromGuid)?.ToArray();
        if (edges == null || edges.Length == 0) { return null; }
        // Each connection's weight is looked up by its portKey in the node's nextOutputs.
        var validKeys = node.nextOutputs != null && node.nextOutputs.Length > 0
            ? node.nextOutputs.Where(o => o != null).Select(o => o.key ?? string.Empty).ToHashSet()
            : new HashSet<string> { string.Empty };
        // Edges whose port key is not a declared output are ignored. When the node declares no
        // outputs, only unlabelled edges count.
        var conn = edges.Where(e => validKeys.Contains(e.portKey ?? string.Empty)).ToArray();
        if (conn.Length == 0) { return null; }
        int total = 0;
        int[] weights = new int[conn.Length];
        for (int i = 0; i < conn.Length; i++)
        {
            int w = WeightFor(node, conn[i].portKey ?? string.Empty);
            weights[i] = w;
            total += w;
        }
        // All weights being zero falls back to the first matching edge, so the pick below never
        // takes a modulo by zero.
        if (total <= 0) { return conn[0].toGuid; }
        // For example, weights 30 and 70 give a total of 100. A pick of 45 passes the first edge
        // (45 >= 30), drops to 15 and lands on the second edge. The same hash gives the same edge
        // on every peer.
        int pick = Mathf.Abs(Util.Hash(hash)) % total;
        for (int i = 0; i < conn.Length; i++)
        {
            if (pick < weights[i]) { return conn[i].toGuid; }
            pick -= weights[i];
        }
        // This is reached only if the loop runs out without returning, and it keeps the result
        // non-null.
        return conn[conn.Length - 1].toGuid;
    }

    /// <summary>
    /// A key with no entry counts as 100, and stated weights are clamped to 0..100. Duplicate keys
    /// use the first match.
    /// </summary>
    private static int WeightFor(WaveNode node, string key)
    {
        if (node.nextOutputs == null) { return 100; }
        for (int i = 0; i < node.nextOutputs.Length; i++)
        {
            var output = node.nextOutputs[i];
            if (output == null) { continue; }
            if ((output.key ?? string.Empty) == (key ?? string.Empty))
            {
                return Mathf.Clamp(output.weight, 0, 100);
            }
        }
        return 100;
    }

    /// <summary>
    /// A labelled edge wins over the unlabelled one. An empty label goes straight to the unlabelled
    /// edge. When several edges match, the first in list order is taken.
    /// </summary>
    public static string ResolveNext(ArenaWaveGraph graph, string currentGuid, string decideLabel)
    {
        if (graph == null || graph.edges == null) { return null; }
        if (!string.IsNullOrEmpty(decideLabel))
        {
            var labelled = graph.edges.FirstOrDefault(e =>
                e != null && e.fromGuid == currentGuid && e.portKey == decideLabel);
            if (labelled != null) { return labelled.toGuid; }
        }
        var unlabelled = graph.edges.FirstOrDefault(e =>
            e != null && e.fromGuid == currentGuid && string.IsNullOrEmpty(e.portKey));
        return unlabelled?.toGuid;
    }
    public static EnemySet PickEnemySet(WaveNode node, int hash)
    {
        if (node.enemySets == null || node.enemySets.Length == 0) { return null; }
        // Negative weights count as zero, so they can never be picked once the total is positive.
        float total = node.enemySets.Sum(s => Mathf.Max(0, s.weight));
        if (total <= 0) { return node.enemySets[0]; }
        // The float modulo keeps the pick in [0, total), so for weights 1.5 and 0.5 a pick of 1.7
        // selects the second set. Relic and curse picks follow the same rule.
        float pick = Mathf.Abs(Util.Hash(hash)) % total;
        for (int i = 0; i < node.enemySets.Length; i++)
        {
            float w = Mathf.Max(0, node.enemySets[i].weight);
            if (pick < w) { return node.enemySets[i]; }
            pick -= w;
        }
        // This is reached only if floating-point rounding carries the pick past every weight, and
        // it returns the last set.
        return node.enemySets[node.enemySets.Length - 1];
    }

    public static RelicSet PickRelicSet(WaveNode node, int hash)
    {
        if (node.relicSets == null || node.relicSets.Length == 0) { return null; }
        float total = node.relicSets.Sum(s => Mathf.Max(0, s.weight));
        if (total <= 0) { return node.relicSets[0]; }
        float pick = Mathf.Abs(Util.Hash(hash)) % total;
        for (int i = 0; i < node.relicSets.Length; i++)
        {
            float w = Mathf.Max(0, node.relicSets[i].weight);
            if (pick < w) { return node.relicSets[i]; }
            pick -= w;
        }
        return node.relicSets[node.relicSets.Length - 1];
    }

    public static CurseSet PickCurseSet(WaveNode node, int hash)
    {
        if (node.curseSets == null || node.curseSets.Length == 0) { return null; }
        float total = node.curseSets.Sum(s => Mathf.Max(0, s.weight));
        if (total <= 0) { return node.curseSets[0]; }
        float pick = Mathf.Abs(Util.Hash(hash)) % total;
        for (int i = 0; i < node.curseSets.Length; i++)
        {
            float w = Mathf.Max(0, node.curseSets[i].weight);
            if (pick < w) { return node.curseSets[i]; }
            pick -= w;
        }
        return node.curseSets[node.curseSets.Length - 1];
    }
}
