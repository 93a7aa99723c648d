using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Checks the relics read from disk for the mistakes a relic script can make; each problem is one message.
/// </summary>
public static class ADVRModdingLinter
{
    public static IEnumerable<string> CheckRelicsForErrors(ItemInterpreter.PickupDiskRepresentation[] relics)
    {
        // Relics are sent over the network by their index as a byte, 255 meaning "not found".
        if (relics.Length > 255)
            yield return $"[ADVR Modding] {relics.Length} relics are loaded but at most 255 can be told apart over the network!";

        foreach (IGrouping<string, ItemInterpreter.PickupDiskRepresentation> sameId in relics.GroupBy(x => x.id).Where(x => x.Count() > 1))
            yield return $"[ADVR Modding] Relic id \"{sameId.Key}\" is used by more than one file: {string.Join(", ", sameId.Select(x => x.GetFileName()))}";

        foreach (ItemInterpreter.PickupDiskRepresentation relic in relics)
        {
            if (string.IsNullOrEmpty(relic.name))
                yield return $"[ADVR Modding] Relic \"{relic.id}\" ({relic.GetFileName()}) sets no name in onLoad!";
            if (relic.spawnsIn == null)
                yield return $"[ADVR Modding] Relic \"{relic.id}\" ({relic.GetFileName()}) sets no spawnsIn in onLoad!";
        }
    }
}
