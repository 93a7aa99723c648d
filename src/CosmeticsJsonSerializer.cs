/*
 * Converts CloudCosmeticsJson to and from one JSON string with Unity's JsonUtility, which cannot
 * serialize Dictionary fields, so the NonSerialized groupColors and ownedColors maps are flattened
 * into lists of GroupColorEntry and OwnedCosmeticColorsEntry held by private mirror classes.
 * ToJson copies the six slots into CosmeticJsonExt, flattens the owned-color map and stamps the
 * schema version. FromJson reverses this and, for blobs older than version 1 that lack an "oc"
 * list, seeds the owned-color map from the equipped slots.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One group id (g) and its color string (c), a flattened dictionary entry.
/// </summary>
[Serializable]
public class GroupColorEntry
{
    public int g;
    public string c;
}

/// <summary>
/// One cosmetic id with its flattened group colors, an entry of the "oc" list.
/// </summary>
[Serializable]
public class OwnedCosmeticColorsEntry
{
    public int id;
    public List<GroupColorEntry> gc;
}

/// <summary>
/// Helpers for serializing CloudCosmeticsJson with named Dictionary fields via Unity's JsonUtility.
/// </summary>
public static class CosmeticsJsonSerializer
{
    /// <summary>
    /// Written as v in every blob; JsonUtility leaves a missing int field at 0, so FromJson reads v
    /// below 1 as an older blob.
    /// </summary>
    private const int CurrentSchemaVersion = 1;

    public static string ToJson(CloudCosmeticsJson cloudCosmetics)
    {
        var ext = new CloudCosmeticsJsonExt
        {
            head = ToExt(cloudCosmetics.head),
            hat = ToExt(cloudCosmetics.hat),
            hair = ToExt(cloudCosmetics.hair),
            beard = ToExt(cloudCosmetics.beard),
            torso = ToExt(cloudCosmetics.torso),
            cape = ToExt(cloudCosmetics.cape),
            oc = OwnedColorsToList(cloudCosmetics.ownedColors),
            v = CurrentSchemaVersion
        };
        return JsonUtility.ToJson(ext);
    }

    public static CloudCosmeticsJson FromJson(string json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        
        // Any exception while parsing yields null, the same result as empty input.
        try
        {
            var ext = JsonUtility.FromJson<CloudCosmeticsJsonExt>(json);
            if (ext == null) return null;

            var result = new CloudCosmeticsJson
            {
                head = FromExt(ext.head),
                hat = FromExt(ext.hat),
                hair = FromExt(ext.hair),
                beard = FromExt(ext.beard),
                torso = FromExt(ext.torso),
                cape = FromExt(ext.cape),
                ownedColors = OwnedColorsFromList(ext.oc)
            };

            // Older blobs won't have an "oc" field at all, so JsonUtility hands us back null.
            // Pre-load the remembered map from whatever each equipped slot had at the time.
            // Slots without group color overrides (sliders only) get skipped.
            if (ext.v < 1 && ext.oc == null)
            {
                // OwnedColorsFromList returned null because oc was missing, so the map is created
                // here; it stays empty if no slot has group colors.
                result.ownedColors ??= new Dictionary<int, Dictionary<int, string>>();
                result.RememberSlotColors(result.head);
                result.RememberSlotColors(result.hat);
                result.RememberSlotColors(result.hair);
                result.RememberSlotColors(result.beard);
                result.RememberSlotColors(result.torso);
                result.RememberSlotColors(result.cape);
            }

            return result;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static List<OwnedCosmeticColorsEntry> OwnedColorsToList(Dictionary<int, Dictionary<int, string>> src)
    {
        // An empty list rather than null means every blob written here has an "oc" field, so the
        // migration branch in FromJson never runs on it.
        if (src == null || src.Count == 0) return new List<OwnedCosmeticColorsEntry>();
        var list = new List<OwnedCosmeticColorsEntry>(src.Count);
        foreach (var kvp in src)
        {
            // Cosmetics with a null or empty map are left out of the list.
            if (kvp.Value == null || kvp.Value.Count == 0) continue;
            var entryList = new List<GroupColorEntry>(kvp.Value.Count);
            foreach (var inner in kvp.Value)
            {
                entryList.Add(new GroupColorEntry { g = inner.Key, c = inner.Value });
            }
            list.Add(new OwnedCosmeticColorsEntry { id = kvp.Key, gc = entryList });
        }
        return list;
    }

    private static Dictionary<int, Dictionary<int, string>> OwnedColorsFromList(List<OwnedCosmeticColorsEntry> src)
    {
        // Null rather than an empty dictionary lets FromJson tell a missing "oc" field apart from
        // an empty one.
        if (src == null) return null;
        var result = new Dictionary<int, Dictionary<int, string>>(src.Count);
        foreach (var entry in src)
        {
            // Entries with id 0 or no colors are dropped; for example {id 5, gc [{g 2, c ""}]}
            // leaves inner empty and adds nothing for id 5.
            if (entry == null || entry.id == 0 || entry.gc == null || entry.gc.Count == 0) continue;
            var inner = new Dictionary<int, string>(entry.gc.Count);
            foreach (var g in entry.gc)
            {
                if (g == null || string.IsNullOrEmpty(g.c)) continue;
                // If a group id repeats, the later entry wins.
                inner[g.g] = g.c;
            }
            if (inner.Count > 0) result[entry.id] = inner;
        }
        return result;
    }

    [Serializable]
    private class CosmeticJsonExt
    {
        public int id;
        public int h;
        public int s;
        public int v;
        public List<GroupColorEntry> gc;
    }

    [Serializable]
    private class CloudCosmeticsJsonExt
    {
        public CosmeticJsonExt head;
        public CosmeticJsonExt hat;
        public CosmeticJsonExt hair;
        public CosmeticJsonExt beard;
        public CosmeticJsonExt torso;
        public CosmeticJsonExt cape;
        public List<OwnedCosmeticColorsEntry> oc;
        public int v;
    }

    private static CosmeticJsonExt ToExt(CosmeticJson src)
    {
        // A null slot is written as id 0 with no gc list.
        if (src == null) return new CosmeticJsonExt();
        var ext = new CosmeticJsonExt { id = src.id, h = src.h, s = src.s, v = src.v };
        if (src.groupColors != null && src.groupColors.Count > 0)
        {
            ext.gc = new List<GroupColorEntry>(src.groupColors.Count);
            foreach (var kvp in src.groupColors)
            {
                ext.gc.Add(new GroupColorEntry { g = kvp.Key, c = kvp.Value });
            }
        }
        return ext;
    }

    private static CosmeticJson FromExt(CosmeticJsonExt ext)
    {
        // A missing slot comes back as a default CosmeticJson with id 0, so no slot of the result
        // is null.
        if (ext == null) return new CosmeticJson();
        var result = new CosmeticJson { id = ext.id, h = ext.h, s = ext.s, v = ext.v };
        if (ext.gc != null && ext.gc.Count > 0)
        {
            result.groupColors = new Dictionary<int, string>(ext.gc.Count);
            foreach (var entry in ext.gc)
            {
                // If a group id repeats, the later entry overwrites the earlier one.
                result.groupColors[entry.g] = entry.c;
            }
        }
        return result;
    }
}
