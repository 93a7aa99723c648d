using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Room editor marker over one generated tile, coloured like the subgroup the tile belongs to (or the first one it
/// overrides); hidden for tiles outside any subgroup.
/// </summary>
public class ModdingSubgroupCube : MonoBehaviour
{
    public int subgroupId = -1;

    public void SetTo(ModdingSubgroupSettings[] allSettings, int belongsToSubgroup, List<int> overridesSubgroups)
    {
        subgroupId = belongsToSubgroup;
        int shown = belongsToSubgroup >= 0 ? belongsToSubgroup : overridesSubgroups?.FirstOrDefault(-1) ?? -1;
        ModdingSubgroupSettings settings = allSettings.FirstOrDefault(x => x.subgroupId == shown);
        gameObject.SetActive(settings != null);
        if (settings != null)
            SetColor(settings.colorToHighlightGroup);
    }

    /// <summary>
    /// Greys the marker out, for tiles of subgroups other than the one being edited.
    /// </summary>
    public void SetToDisabledState()
    {
        SetColor(new Color(0.45f, 0.45f, 0.45f, 0.25f));
    }

    private void SetColor(Color color)
    {
        foreach (MeshRenderer meshRenderer in GetComponentsInChildren<MeshRenderer>())
            meshRenderer.material.color = color;
    }
}
