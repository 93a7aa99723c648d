/*
 * Stores relic color entries as a serializable list plus a dictionary keyed by relic id that is
 * rebuilt on demand. The dictionary is not serialized, so both lookup and update build it on first
 * use. Rebuilding also clears each entry's own override cache.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class RelicColorDatabase
{
    public List<RelicColorEntry> relics = new();

    [NonSerialized]
    private Dictionary<string, RelicColorEntry> _relicLookup;

    public void BuildLookup()
    {
        // Ordinal comparison makes relic ids exact and case-sensitive. When ids are duplicated,
        // the later entry wins.
        _relicLookup = new Dictionary<string, RelicColorEntry>(StringComparer.Ordinal);
        foreach (var entry in relics)
        {
            _relicLookup[entry.relicId] = entry;
            entry.ClearOverrideLookup();
        }
    }

    public bool TryGetRelicColors(string relicId, out RelicColorEntry entry)
    {
        if (_relicLookup == null)
        {
            BuildLookup();
        }

        return _relicLookup.TryGetValue(relicId, out entry);
    }

    public void AddOrUpdateEntry(RelicColorEntry entry)
    {
        if (_relicLookup == null)
        {
            BuildLookup();
        }

        if (_relicLookup.TryGetValue(entry.relicId, out var existing))
        {
            // Replacing at the found index keeps the list order and drops the old entry object
            // entirely.
            var index = relics.IndexOf(existing);
            relics[index] = entry;
        }
        else
        {
            relics.Add(entry);
        }

        _relicLookup[entry.relicId] = entry;
    }
}
