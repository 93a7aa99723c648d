/*
 * Tracks registered network objects and marks each one as near (true) or far (false) from the
 * closest player, for callers to read through GetState. AddNetworkBehaviour only queues objects. A
 * coroutine started in Start runs about once per second: it merges the queue into the dictionary,
 * drops destroyed entries, reads player positions and spreads the distance checks over several
 * frames. Results are written back only after the whole pass.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Fusion;

public class ADVRObjectInterestHandler : MonoBehaviour
{
    /// <summary>
    /// This is a radius in world units and is squared before comparing, so 23 becomes 529.
    /// </summary>
    [System.NonSerialized] public int updateDistance = 23;
    
    /// <summary>
    /// Maps each tracked object to whether it lies within updateDistance of any player. The
    /// dictionary is rebuilt every cycle without destroyed keys.
    /// </summary>
    private Dictionary<NetworkObject, bool> _advrNetworkUpdateDict = new Dictionary<NetworkObject, bool>();
    private List<NetworkObject> _advrNetworkUpdateListToAdd = new List<NetworkObject>();
    
    public GameHandler GI { get { return GameHandler.INSTANCE; } }
    
    private void Start()
    {
        StartCoroutine(UpdateNetworkBehaviours());
    }
    
    public void AddNetworkBehaviour(NetworkObject pNetworkObject)
    {
        _advrNetworkUpdateListToAdd.Add(pNetworkObject);
    }
    
    public bool GetState(NetworkObject pNetworkObject)
    {
        // Null objects, and objects still waiting in the queue, report true, so anything not yet
        // checked counts as in range.
        if (pNetworkObject == null) return true;
        
        if (_advrNetworkUpdateDict.TryGetValue(pNetworkObject, out var result)) return result;
        
        return true;
    }
    
    private IEnumerator UpdateNetworkBehaviours()
    {
        float lLastTimeUpdated = 0;
        while (true)
        {
            // Polls each frame until one second has passed since the previous cycle started.
            while (Time.time - lLastTimeUpdated < 1f)
            {
                yield return null;
            }
        
            lLastTimeUpdated = Time.time;

            //Add new
            foreach (NetworkObject lNetworkObject in _advrNetworkUpdateListToAdd)
            {
                if (lNetworkObject != null && !_advrNetworkUpdateDict.ContainsKey(lNetworkObject))
                {
                    _advrNetworkUpdateDict.Add(lNetworkObject, true);
                }
            }
            
            _advrNetworkUpdateListToAdd.Clear();
            
            //Remove null objects
            _advrNetworkUpdateDict = _advrNetworkUpdateDict.Where(x => x.Key != null).ToDictionary(x => x.Key, x => x.Value);
            
            //Get players
            Vector3[] lPlayerPositions;
            try
            {
                // Any exception while collecting player positions is logged, and the whole cycle
                // is skipped until the next second.
                lPlayerPositions = GI.GetAllPlayers().Select(x => x.playerController.transform.position).ToArray();
            }
            catch (System.Exception ex)
            {
                ADVRLogger.LogException(ex);
                continue;
            }

            if (lPlayerPositions != null)
            {
                int lSqrUpdateDistance = updateDistance * updateDistance;
                // Checks about a fiftieth of the objects per frame, so a pass lasts roughly 50
                // frames. For example, 120 objects gives 120/50+1 = 3 per frame, which takes 40
                // frames.
                int lLoopsPerFrame = _advrNetworkUpdateDict.Count / 50 + 1;
                int lLoopIndex = 0;
                
                // Changes are buffered because writing to the dictionary while enumerating its
                // Keys would break the enumerator.
                var lObjectsToSetTrue = new List<NetworkObject>();
                var lObjectsToSetFalse = new List<NetworkObject>();
                
                foreach (NetworkObject lNetworkObject in _advrNetworkUpdateDict.Keys)
                {   
                    if (lNetworkObject == null) continue;

                    // Comparing squared distance with the squared radius avoids taking a square
                    // root.
                    if (GetDistanceToClosestPlayerFast(lNetworkObject.transform.position, ref lPlayerPositions) < lSqrUpdateDistance)
                    {
                        lObjectsToSetTrue.Add(lNetworkObject);
                    }
                    else
                    {
                        lObjectsToSetFalse.Add(lNetworkObject);
                    }

                    if (++lLoopIndex >= lLoopsPerFrame)
                    {
                        lLoopIndex = 0;
                        yield return null;
                    }
                }

                // Objects destroyed during the multi-frame pass are skipped here. Objects queued
                // in the meantime wait for the next cycle's merge.
                foreach (NetworkObject lNetworkObject in lObjectsToSetTrue)
                {
                    if (lNetworkObject != null)
                    {
                        _advrNetworkUpdateDict[lNetworkObject] = true;
                    }
                }
                
                foreach (NetworkObject lNetworkObject in lObjectsToSetFalse)
                {
                    if (lNetworkObject != null)
                    {
                        _advrNetworkUpdateDict[lNetworkObject] = false;
                    }
                }
            }
        }
    }

    private float GetDistanceToClosestPlayerFast(Vector3 positionToCheck, ref Vector3[] playerPositions)
    {
        // With no players the result stays float.MaxValue, so every object is marked false.
        float lLowestDistance = float.MaxValue;
        for (int i = 0; i < playerPositions.Length; i++)
        {
            var lSqr = (playerPositions[i] - positionToCheck).sqrMagnitude;
            if (lSqr < lLowestDistance)
            {
                lLowestDistance = lSqr;
            }
        }
        
        return lLowestDistance;
    }
}
