using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = System.Random;

/// <summary>
/// Stands objects against the generated walls (before the wall decorators run): each entry may put
/// one of its objects at the foot of a wall, turned like the wall, with its probability rolled from
/// the wall position. Clears the generator's running flag when done, which GenerateNoBatching
/// waits on.
/// </summary>
public class WallPlacer : MonoBehaviour
{
    [Serializable]
    public class PlaceEntry
    {
        public string identifier;
        public GameObject[] possibleObjects = Array.Empty<GameObject>();
        [Range(0f, 1f)] public float probability;
        [NonSerialized] public bool shouldNetwork;
    }

    public PlaceEntry[] placeEntries = Array.Empty<PlaceEntry>();

    public void Initialize()
    {
        foreach (var lEntry in placeEntries)
        {
            lEntry.shouldNetwork = Vegetater.IsNetworked(lEntry.possibleObjects);
        }
    }

    public IEnumerator Place(WorldGeneratorEvolved pGenerator, List<(Transform, int, int)> pWalls)
    {
        foreach (var (lWall, lClusterId, _) in pWalls.ToList())
        {
            if (!lWall || lWall.name.Contains("NOWALLDECO") || lWall.name.Contains("NoBottomMarker")) continue;

            for (int i = 0; i < placeEntries.Length; i++)
            {
                var lEntry = placeEntries[i];
                var lRandom = new Random(Util.GetHashFromPosition(lWall.position) + i + 1);
                if (lEntry.possibleObjects.Length == 0 || !Util.IsValid(lEntry.probability, lRandom)) continue;
                if (lEntry.shouldNetwork && !GameHandler.INSTANCE.IsMasterClient()) continue;

                var lPrefab = lEntry.possibleObjects[lRandom.Next(0, lEntry.possibleObjects.Length)];
                Vegetater.Place(pGenerator, lPrefab, lWall.position, lWall.rotation, lWall, lClusterId, lEntry.shouldNetwork);
            }

            yield return null;
        }

        pGenerator._generationRoutineRunning = false;
    }
}
