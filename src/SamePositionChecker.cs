using UnityEngine;

/// <summary>
/// Put on generated pieces that may be placed twice at one spot (e.g. walls of two neighbouring
/// rooms): registers with the generator building there, whose last pass removes the duplicates.
/// </summary>
public class SamePositionChecker : MonoBehaviour
{
    private void Start()
    {
        if (!GameHandler.INSTANCE) return;

        var lGenerator = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position);
        if (lGenerator && lGenerator.samePositionCheckerList != null) lGenerator.samePositionCheckerList.Add(this);
    }
}
