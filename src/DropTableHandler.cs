/*
 * Holds drop tables parsed from gamedata/droptables.json in streaming assets. It lets callers look
 * up tables and entries by name and add, clear or remove entries in memory. No method here writes
 * the tables back to the file.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[System.Serializable]
public class DropTableHandler : MonoBehaviour
{
    [System.Serializable]
    public class DropTableContainer
    {
        // Array of drop tables to be serialized
        public DropTable[] dropTables;
    }

    public GameObject upgradeAll;


    public DropTableContainer dropTableContainer;

    public DropTable GetDropTableByName(string s)
    {
        // Returns the first table whose name matches exactly, or null; a later table with the same
        // name is never returned.
        return dropTableContainer.dropTables.FirstOrDefault(x => x.dropTableName == s);
    }

    public DropTable[] GetAllDropTables()
    {
        return dropTableContainer.dropTables;
    }

    public void InitDropTables()
    {
        string json = BetterStreamingAssets.ReadAllText("gamedata/droptables.json");

        // JsonUtility needs a top-level object rather than a bare array, hence the container with
        // a dropTables field; each call replaces the whole container.
        dropTableContainer = JsonUtility.FromJson(json, typeof(DropTableContainer)) as DropTableContainer;
    }

    public void CreateDropTable(string _name)
    {
        // Arrays have a fixed length, so the tables are copied into a list, the new one appended,
        // and the result stored back as a new array; duplicate names are not checked.
        List<DropTable> dropTables = dropTableContainer.dropTables.ToList();

        DropTable table = new DropTable();
        table.dropTableName = _name;

        dropTables.Add(table);

        dropTableContainer.dropTables = dropTables.ToArray();
    }

    public void AddToDropTable(string dropTableName, string objectToAdd, int weight, int hardModeWeight, int multiplayerWeight, int minAmount, int maxAmount)
    {
        DropTable table = GetDropTableByName(dropTableName);
        List<DropTable.DropEntry> curentEntries = table.dropEntries.ToList();

        curentEntries.Add(new DropTable.DropEntry(objectToAdd, weight, hardModeWeight, multiplayerWeight, minAmount, maxAmount));

        table.dropEntries = curentEntries.ToList();
    }

    public void ClearDropTable(string dropTableName)
    {
        DropTable table = GetDropTableByName(dropTableName);

        table.dropEntries.Clear();
    }

    public void RemoveObjectFromDropTable(string dropTableName, string objectId)
    {
        DropTable table = GetDropTableByName(dropTableName);

        // Removes every entry with that object id, not just the first.
        List<DropTable.DropEntry> tmp = table.dropEntries.Where(x => x.objectId != objectId).ToList();

        table.dropEntries = tmp.ToList();
    }

    public void RemoveObjectFromAllDropTables(string objectId)
    {
        foreach (DropTable tbl in dropTableContainer.dropTables)
        {
            List<DropTable.DropEntry> tmp = tbl.dropEntries.Where(x => x.objectId != objectId).ToList();

            tbl.dropEntries = tmp.ToList();
        }
    }


    public DropTable.DropEntry GetDropEntry(string dropTableName, string objectId)
    {
        DropTable table = GetDropTableByName(dropTableName);

        if (table == null)
        {
            return null;
        }

        // An empty table returns null, the same as a table with no matching entry.
        if (table.dropEntries.Count <= 0)
        {
            return null;
        }

        return table.dropEntries.FirstOrDefault(x => x.objectId == objectId);
    }
}
