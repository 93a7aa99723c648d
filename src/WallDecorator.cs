using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = System.Random;

/// <summary>
/// Hangs decorations on the generated walls. Each entry rolls per wall how many it places
/// (amountPerWall), on walls whose height is in its range and, if asked, only over or not over an
/// open drop (walls the generator marked "NoBottomMarker"); a room's override entries replace the
/// entries with the same identifier. Rolls are seeded by the wall position.
/// </summary>
public class WallDecorator : MonoBehaviour
{
    [Serializable]
    public class WallInfo
    {
        public string identifier;
        public GameObject[] possibleDecos = Array.Empty<GameObject>();
        public float minAllowedWallHeight;
        public float maxAllowedWallHeight = 100f;
        public float amountPerWall = 1f;
        [Range(0f, 1f)] public float randomness;
        public float extraYRotation;
        public bool canBeOverNothingness;
        public bool canOnlyBeOverNothingness;
        // Skips walls in cells that hold objects registered with the world collision.
        public bool checkCollisions;
        // Spread along the wall from its middle, and the shift from the wall, in the wall's space.
        public Vector3 maxDistancesFromMiddle;
        public Vector3 offset;
        public float questMultiplier = 1f;
        [NonSerialized] public bool shouldNetwork;
    }

    public WallInfo[] decorationInfos = Array.Empty<WallInfo>();

    public void Initialize()
    {
        foreach (var lInfo in decorationInfos)
        {
            lInfo.shouldNetwork = Vegetater.IsNetworked(lInfo.possibleDecos);
        }
    }

    public IEnumerator Decorate(WorldGeneratorEvolved pGenerator, List<(Transform, int, int)> pWalls)
    {
        pGenerator._generationRoutineRunning = true;

        foreach (var (lWall, lClusterId, _) in pWalls.ToList())
        {
            // Walls rebuilt around doors ("NOWALLDECO") stay bare.
            if (!lWall || lWall.name.Contains("NOWALLDECO")) continue;

            bool lOverNothing = lWall.name.Contains("NoBottomMarker");
            var lWallGenerator = lWall.GetComponent<ProceduralWallGenerator>();
            float lHeight = lWallGenerator ? lWallGenerator.desiredDimensions.y / 16f : 0f;
            var lRoom = pGenerator.GetRoomAtRealPos(lWall.position + lWall.forward) ?? pGenerator.GetRoomAtRealPos(lWall.position - lWall.forward);

            var lInfos = decorationInfos.Where(x => lRoom == null || lRoom.overrideWallInfos.All(o => o.identifier != x.identifier)).ToList();
            if (lRoom != null)
            {
                lInfos.InsertRange(0, lRoom.overrideWallInfos.Select(o => new WallInfo
                {
                    identifier = o.identifier, minAllowedWallHeight = o.minAllowedWallHeight, maxAllowedWallHeight = o.maxAllowedWallHeight,
                    amountPerWall = o.amountPerWall, randomness = o.randomness, extraYRotation = o.extraYRotation, canBeOverNothingness = o.canBeOverNothingness,
                    canOnlyBeOverNothingness = o.canOnlyBeOverNothingness, checkCollisions = o.checkCollisions, maxDistancesFromMiddle = o.maxDistancesFromMiddle, offset = o.offset,
                    possibleDecos = o.possibleDecos.Select(GameHandler.INSTANCE.GetObjectMapping).Where(g => g).ToArray()
                }).Where(x => x.possibleDecos.Length > 0).Select(x => { x.shouldNetwork = Vegetater.IsNetworked(x.possibleDecos); return x; }));
            }

            for (int i = 0; i < lInfos.Count; i++)
            {
                var lInfo = lInfos[i];
                if (lInfo.possibleDecos.Length == 0) continue;
                if (lOverNothing ? !lInfo.canBeOverNothingness : lInfo.canOnlyBeOverNothingness) continue;
                if (lWallGenerator && (lHeight < lInfo.minAllowedWallHeight || lHeight > lInfo.maxAllowedWallHeight)) continue;
                if (lInfo.checkCollisions && pGenerator.GetFromWorldCollision(lWall.position).Count > 0) continue;

                var lRandom = new Random(Util.GetHashFromPosition(lWall.position) + i + 1);
                int lAmount = Vegetater.RollAmount(lInfo.amountPerWall, lInfo.questMultiplier, lInfo.randomness, lInfo.shouldNetwork, lRandom);
                for (int j = 0; j < lAmount; j++)
                {
                    var lSpread = new Vector3(
                        Util.RandomRange(-lInfo.maxDistancesFromMiddle.x, lInfo.maxDistancesFromMiddle.x, lRandom),
                        Util.RandomRange(-lInfo.maxDistancesFromMiddle.y, lInfo.maxDistancesFromMiddle.y, lRandom),
                        Util.RandomRange(-lInfo.maxDistancesFromMiddle.z, lInfo.maxDistancesFromMiddle.z, lRandom));
                    var lPrefab = lInfo.possibleDecos[lRandom.Next(0, lInfo.possibleDecos.Length)];
                    Vegetater.Place(pGenerator, lPrefab, lWall.position + lWall.rotation * (lInfo.offset + lSpread),
                        lWall.rotation * Quaternion.Euler(0f, lInfo.extraYRotation, 0f), lWall, lClusterId, lInfo.shouldNetwork);
                }
            }

            yield return null;
        }

        pGenerator._generationRoutineRunning = false;
    }
}
