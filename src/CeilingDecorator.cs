using Fusion;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Random = System.Random;

public partial class CeilingDecorator : MonoBehaviour
{
    [System.Serializable]
    public partial class DecorateInfo
    {
        public string identifier;
        
        [Header("Basic Config")] public float amountPer4Tile; //The amount of the objects that will spawn per 4x4 tile.
        [Range(0f, 1f)] public float randomness; //The randomness of the spawn amount.
        public Vector3 minDistFromCenter;
        public Vector3 maxDistFromCenter;
        public Vector3 extraRot;
        public GameObject[] vegetationObjects; //The gameobjects that should be randomly spawned under the ceiling.
        [NonSerialized] public bool shouldNetwork;
        public float questMultiplier = 1;
    }

    //Contains all decorationinfo that should always differ between runs instead of being overridden.
    public DecorateInfo[] decorationInfos;

    public void Initialize()
    {
        //Determines if a decoration should be networked or not.
        foreach (var deco in decorationInfos)
        {
            foreach (var veg in deco.vegetationObjects)
            {
                // One networked prefab in the list marks the whole entry as networked, so the host
                // alone spawns every object of that entry.
                if (veg.GetComponent<NetworkObject>())
                {
                    deco.shouldNetwork = true;
                }
            }
        }
    }
    
    
    //Given a position get a position that is within the allowed boundaries.
    private Vector3 GetNewProposedPosition(Vector3 _middleWorldPos, Vector3 _minDistFromCenter,Vector3 _maxDistFromCenter , Random decoraterRandom)
    {
        var position = _middleWorldPos;
        
        
        // Each axis is drawn on its own, so only one axis needs to clear the min distance for the
        // point to land outside the inner box on that axis.
        var posX = RandomWithExclusion(position.x - _maxDistFromCenter.x,position.x + _maxDistFromCenter.x,position.x - _minDistFromCenter.x,position.x + _minDistFromCenter.x,decoraterRandom);
        var posY = RandomWithExclusion(position.y - _maxDistFromCenter.y,position.y + _maxDistFromCenter.y,position.y - _minDistFromCenter.y,position.y + _minDistFromCenter.y,decoraterRandom);
        var posZ = RandomWithExclusion(position.z - _maxDistFromCenter.z,position.z + _maxDistFromCenter.z,position.z - _minDistFromCenter.z,position.z + _minDistFromCenter.z,decoraterRandom);
        return new Vector3(posX, posY, posZ);
    }
    
    /// <summary>
    /// Picks a value in [min, max] that falls outside (minExclusive, maxExclusive) by drawing from
    /// a range shortened by the gap and shifting values past the gap's start. Example: min -4, max
    /// 4, exclusion -1..1 draws from -4..2, so 0.5 becomes 2.5 and -2 stays -2.
    /// </summary>
    private float RandomWithExclusion(float min, float max, float minExclusive, float maxExclusive, Random decoraterRandom)
    {
        // Assumes maxExclusive >= minExclusive; a reversed pair gives a negative size and shifts
        // values the other way.
        var exclusionSize = maxExclusive - minExclusive;
        var correct = max-exclusionSize;
        var value = Util.RandomRange(min, correct,decoraterRandom);
        if (value > minExclusive) 
        {
            return value + exclusionSize;
        }
        return value;
    }

    /// <summary>
    /// Returns the per-room amount to spawn, or 0 when this client must not spawn it or the seeded
    /// roll rejects it.
    /// </summary>
    private float DoPreCheck(DecorateInfo deco,Random decoraterRandom)
    {
        //If the object should be networked then the masterclient is responsible for deciding for the other clients, instead of making their own decision. Reason is performance. Because it would end up spawning double the amount of objects in multiplayer for each client.
        if (deco.shouldNetwork && !GameHandler.INSTANCE.IsMasterClient())
        {
            return  0;
        }
        
        //For quest, we reduce the amount of objects spawned to decrease the performance impact.
        var amountPer4Tile = deco.amountPer4Tile;
        // questMultiplier applies to every client, host included, while any low-performance player
        // is connected, so all clients agree on one reduced amount.
        if (GameHandler.INSTANCE.networkHandler.isLowPerformancePlayerConnected)
        {
            amountPer4Tile *= deco.questMultiplier;
        }
        
        // This draw consumes the seeded Random before the amount roll, so adding or removing draws
        // here shifts every later position and rotation for that ceiling.
        if (!Util.IsValid(amountPer4Tile,decoraterRandom)) 
        {
            return 0;
        }

        return amountPer4Tile;
    }
    
    //amount during this coroutine is used to determine the total objects spawned per room.
    
    //The amount that we calculated from the _amountPer4Tile is the amount per room.
    private IEnumerator ProcessCeilingDecoration(DecorateInfo deco, Transform ceiling, int clusterId,
        WorldGeneratorEvolved wge,float amount, Random decoratorRandom)
    {
        // At least one object always spawns once the precheck passes. Example: amount 3 and
        // randomness 0.5 scales by 0.5 to 1, so 1.5 to 3 rounds to 2 or 3.
        int decoAmount = Mathf.Max(1,Mathf.RoundToInt(amount * Util.RandomRange(1 - deco.randomness, 1,decoratorRandom)));
        for (int x = 0; x < decoAmount; x++)
        {
            // Yields after every fourth object (x = 3, 7, 11...), spreading large batches over
            // frames.
            if (x % 4 == 3)
            {
                //yield here occasionally to prevent crashing in low performance clients.
                yield return null;
            }
                
            var position = GetNewProposedPosition(ceiling.position,deco.minDistFromCenter,deco.maxDistFromCenter,decoratorRandom);
            // Yaw snaps to one of four 90 degree steps before the extra rotation is added, so
            // tiles stay grid aligned.
            Quaternion rotation = Quaternion.Euler(deco.extraRot.x,decoratorRandom.Next(0, 4) * 90f + deco.extraRot.y,deco.extraRot.z);
            GameObject result = null;

            // The result may be null, so the material update and cluster registration below are
            // skipped for it.
            result = GameHandler.INSTANCE.QueueInstantiate(
                deco.vegetationObjects[decoratorRandom.Next(0, deco.vegetationObjects.Length)], position,
                rotation, ceiling, null, deco.shouldNetwork);
            if (result)
            {
                wge.UpdateMat(result, default, false);
                if (!ModdingHandlerRooms.INSTANCE)
                {
                    //custom rooms probmaticly because of instantly truncating when loading in the next room
                    if (wge._clusterToObjectList.ContainsKey(clusterId))
                    {
                        // Objects are only tracked when the cluster already has a list; otherwise
                        // they are not added to any cluster list.
                        wge._clusterToObjectList[clusterId].Add(result);
                    }
                }
            }
        }
    }
    
    //Iterate over all room's ceilings,
    [ContextMenu("DECORATE")]
    public IEnumerator Decorate(List<(Transform,int,int)> _ceilings, WorldGeneratorEvolved _wge)
    {
        foreach ((Transform, int, int) ceilingTuple in _ceilings)
        {
            Transform ceiling = ceilingTuple.Item1;
            int clusterId = ceilingTuple.Item2;
            
            if (ceiling && ceiling.GetComponent<MeshFilter>() != null)
            {
                //We need to know if the current room has custom decoration info duh.
                var t = ceiling.position + ceiling.forward;
                // Samples one unit along the ceiling's forward to find the room, not the ceiling's
                // own position.
                var roomInThisCeiling = WorldGeneratorEvolved.GetGeneratorAtRealPos(t).GetRoomAtRealPos(t, true);

                int seedSpecificToRoom = 0;
                
                //If this room has specific decoration info then we want to use it when computing which objects to spawn.
                if (roomInThisCeiling != null)
                {
                    if (roomInThisCeiling.overrideCeilingInfo.Length > 0)
                    {
                        //Decoration that is specific to this room.
                        foreach (var overrideCeilingInfo in roomInThisCeiling.overrideCeilingInfo)
                        {
                            // The counter is raised before the empty-entry skip, so skipped
                            // entries still consume a seed offset and keep later seeds stable.
                            seedSpecificToRoom++;
                            
                            var myOverrideGameObjects = overrideCeilingInfo.decorationObjects;
                            
                            //Any overrideCeilingInfo's that does not define decorationObjects are useless.
                            if (myOverrideGameObjects == null || myOverrideGameObjects.Length == 0)
                            {
                                continue;
                            }
                            
                            var myList = new List<GameObject>();
                            
                            foreach (var s in myOverrideGameObjects)
                            {
                                if (s != null)
                                {
                                    // An entry whose lookup returns null would throw in the
                                    // NetworkObject check below.
                                    myList.Add(GameHandler.INSTANCE.stringToObjectMapper.GetObject(s));
                                }
                            }
                            
                            //Determine if the info is networked or not.
                            var shouldNetwork = false;
                            foreach (var s in myList)
                            {
                                if (s.GetComponent<NetworkObject>())
                                {
                                    shouldNetwork = true;
                                }
                            }

                            var deco = new DecorateInfo()
                            {
                                amountPer4Tile = overrideCeilingInfo.amountPer4Tile,
                                questMultiplier = overrideCeilingInfo.questMultiplier,
                                randomness = overrideCeilingInfo.randomness,
                                maxDistFromCenter = overrideCeilingInfo.maxDistFromCenter,
                                minDistFromCenter = overrideCeilingInfo.minDistFromCenter,
                                vegetationObjects = myList.ToArray(),
                                extraRot = overrideCeilingInfo.extraRot,
                                identifier = overrideCeilingInfo.identifier,
                                shouldNetwork = shouldNetwork
                            };
                            

                            //determine if this object should be spawned or not.
                            var seedRandom = new Random(Util.GetHashFromPosition(ceiling.position) + seedSpecificToRoom);
                            var result = DoPreCheck(deco,seedRandom);
                            if (result == 0) //This one should not be spawned.
                            {
                                continue;
                            }
                            
                            yield return ProcessCeilingDecoration(deco, ceiling,clusterId, _wge,result,seedRandom); 
                        }
                        
                        // Extra step so vanilla entries never reuse the last override's seed.
                        seedSpecificToRoom++;
                    }
                }

                foreach (var deco in decorationInfos)
                {
                    seedSpecificToRoom++;
                    
                    //If the current room has a specific decorationdetail then we dont need to spawn the vanilla stuff. Since this stuff doesnt differ per run, we can skip the object.
                    //Outside of this environment all ceils will get their own seed. Regardless of room. however.
                    if (roomInThisCeiling != null)
                    {
                        if (roomInThisCeiling.overrideCeilingInfo.Length > 0)
                        {
                            // A vanilla entry is skipped when an override shares its identifier;
                            // the counter is still raised so other seeds stay put.
                            if (roomInThisCeiling.overrideCeilingInfo.Any(x => x.identifier == deco.identifier))
                            {
                                continue;
                            }
                        }
                    }
                    
                    //determine if this object should be spawned or not.
                    var seedRandom = new Random(Util.GetHashFromPosition(ceiling.position) + seedSpecificToRoom);
                    var result = DoPreCheck(deco,seedRandom);
                    if (result == 0) //This one should not be spawned.
                    {
                        continue;
                    }
                    
                    yield return ProcessCeilingDecoration(deco, ceiling,clusterId, _wge,result,seedRandom); 
                }
            }
        }
    }
}
