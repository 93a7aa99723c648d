using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;
using Random = System.Random;

/// <summary>
/// Scatters vegetation over the generated floor tiles. Each entry rolls per tile how many objects
/// it places (amountPer4Tile per 4x4 tile) at random spots between min and max distance from the
/// tile centre; a room's override entries replace the entries with the same identifier. Rolls are
/// seeded by the tile position, so a seed grows the same vegetation.
/// </summary>
public class Vegetater : MonoBehaviour
{
    [Serializable]
    public class VegetateInfo
    {
        public string identifier;
        public float amountPer4Tile = 1f;
        [Range(0f, 1f)] public float randomness;
        public GameObject[] vegetationObjects = Array.Empty<GameObject>();
        public Vector3 minDistFromCenter;
        public Vector3 maxDistFromCenter = new Vector3(1.75f, 0f, 1.75f);
        // Multiplies the amount while a low performance player is connected.
        public float questMultiplier = 1f;
        // Skips spots in cells that hold objects registered with the world collision.
        public bool checkCollisions;
        [NonSerialized] public bool shouldNetwork;
    }

    public VegetateInfo[] vegetationInfos = Array.Empty<VegetateInfo>();

    public void Initialize()
    {
        // One networked prefab makes the entry networked: the master client then places it for all.
        foreach (var lInfo in vegetationInfos)
        {
            lInfo.shouldNetwork = IsNetworked(lInfo.vegetationObjects);
        }
    }

    public IEnumerator Vegetate(List<(Transform, int, int, bool)> pGrounds, WorldGeneratorEvolved pGenerator)
    {
        pGenerator._generationRoutineRunning = true;

        foreach (var (lGround, lClusterId, _, lRaycast) in pGrounds.ToList())
        {
            if (!lGround) continue;

            var lRoom = pGenerator.GetRoomAtRealPos(lGround.position);
            var lInfos = vegetationInfos.Where(x => lRoom == null || lRoom.overrideVegetationInfos.All(o => o.identifier != x.identifier)).ToList();
            if (lRoom != null)
            {
                lInfos.InsertRange(0, lRoom.overrideVegetationInfos.Select(o => new VegetateInfo
                {
                    identifier = o.identifier, amountPer4Tile = o.amountPer4Tile, randomness = o.randomness, questMultiplier = o.questMultiplier,
                    minDistFromCenter = o.minDistFromCenter, maxDistFromCenter = o.maxDistFromCenter, checkCollisions = o.checkCollisions,
                    vegetationObjects = o.vegetationObjects.Select(GameHandler.INSTANCE.GetObjectMapping).Where(g => g).ToArray()
                }).Where(x => x.vegetationObjects.Length > 0).Select(x => { x.shouldNetwork = IsNetworked(x.vegetationObjects); return x; }));
            }

            for (int i = 0; i < lInfos.Count; i++)
            {
                var lInfo = lInfos[i];
                if (lInfo.vegetationObjects.Length == 0) continue;
                var lRandom = new Random(Util.GetHashFromPosition(lGround.position) + i + 1);
                int lAmount = RollAmount(lInfo.amountPer4Tile, lInfo.questMultiplier, lInfo.randomness, lInfo.shouldNetwork, lRandom);
                for (int j = 0; j < lAmount; j++)
                {
                    var lPosition = lGround.position + new Vector3(
                        RandomOutside(lInfo.minDistFromCenter.x, lInfo.maxDistFromCenter.x, lRandom),
                        RandomOutside(lInfo.minDistFromCenter.y, lInfo.maxDistFromCenter.y, lRandom),
                        RandomOutside(lInfo.minDistFromCenter.z, lInfo.maxDistFromCenter.z, lRandom));
                    var lPrefab = lInfo.vegetationObjects[lRandom.Next(0, lInfo.vegetationObjects.Length)];
                    var lRotation = Quaternion.Euler(0f, lRandom.Next(0, 4) * 90f, 0f);

                    // Uneven floors (doVegetateRaycast) put the plant on the surface below.
                    if (lRaycast && Physics.Raycast(lPosition + Vector3.up * 2f, Vector3.down, out RaycastHit lHit, 4f)) lPosition.y = lHit.point.y;
                    if (lInfo.checkCollisions && pGenerator.GetFromWorldCollision(lPosition).Count > 0) continue;

                    Place(pGenerator, lPrefab, lPosition, lRotation, lGround, lClusterId, lInfo.shouldNetwork);
                }
            }

            yield return null;
        }

        pGenerator._generationRoutineRunning = false;
    }

    internal static bool IsNetworked(GameObject[] pObjects) => pObjects.Any(x => x && x.GetComponent<NetworkObject>());

    /// <summary>
    /// How many objects an entry places: none when a networked entry is left to the master client
    /// or the amount roll fails, else at least one, the amount lowered by up to randomness.
    /// </summary>
    internal static int RollAmount(float pAmount, float pQuestMultiplier, float pRandomness, bool pShouldNetwork, Random pRandom)
    {
        var gi = GameHandler.INSTANCE;
        if (pShouldNetwork && !gi.IsMasterClient()) return 0;
        if (gi.networkHandler && gi.networkHandler.isLowPerformancePlayerConnected) pAmount *= pQuestMultiplier;
        if (!Util.IsValid(pAmount, pRandom)) return 0;
        return Mathf.Max(1, Mathf.RoundToInt(pAmount * Util.RandomRange(1f - pRandomness, 1f, pRandom)));
    }

    // A value in [-max, max] outside (-min, min).
    internal static float RandomOutside(float pMin, float pMax, Random pRandom)
    {
        float lValue = Util.RandomRange(pMin, pMax, pRandom);
        return pRandom.Next(0, 2) == 0 ? lValue : -lValue;
    }

    internal static GameObject Place(WorldGeneratorEvolved pGenerator, GameObject pPrefab, Vector3 pPosition, Quaternion pRotation, Transform pParent, int pClusterId, bool pNetworked)
    {
        var lObject = GameHandler.INSTANCE.QueueInstantiate(pPrefab, pPosition, pRotation, pParent, null, pNetworked);
        if (lObject)
        {
            pGenerator.UpdateMat(lObject, default, false);
            pGenerator.AddClusterParentTo(lObject, pClusterId);
        }

        return lObject;
    }
}
