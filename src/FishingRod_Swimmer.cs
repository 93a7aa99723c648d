/*
 * Drives the rod's float. While it sinks inside a trigger tagged FishableWater, it is pushed back
 * up so it bobs, and on first entry a random catch time between the rod's min and max is chosen.
 * When that time passes, Update plays an impact effect, drops loot from the fishing_rod table and
 * pins the first item to the float as a kinematic object with its colliders off. Leaving the water
 * resets the catch state.
 */
using System;
using UnityEngine;

public class FishingRod_Swimmer : MonoBehaviour
{
    public FishingRod fishingRod;
    Rigidbody _rb;
    bool _isSwimming;
    float _randomCatchTime;
    PhysicsMaterial _impactPhysicsMaterial;
    bool _hasCaughtSomething;

    Transform _caughtLoot;
    void Start () {
        _rb = GetComponent<Rigidbody>();
    }

    void OnTriggerStay(Collider other)
    {
        // Acts only while falling and more than 0.0625 below the water object's origin. It keeps
        // 90% of the horizontal velocity and sets the vertical velocity to 0.2 upward.
        if(other.gameObject.CompareTag("FishableWater")  && _rb.linearVelocity.y < 0f && transform.position.y - other.transform.position.y < -0.0625f){
            _rb.linearVelocity = new Vector3(_rb.linearVelocity.x * 0.9f, 0.2f, _rb.linearVelocity.z * 0.9f);
            if(!_isSwimming){
                _isSwimming = true;
                _randomCatchTime = Time.time + UnityEngine.Random.Range(fishingRod.minTimeUntilCatch, fishingRod.maxTimeUntilCatch);
                _impactPhysicsMaterial = other.GetComponent<Collider>().sharedMaterial;
            } 
            
            
        }
    }
    
    void OnTriggerExit(Collider other)
    {
        if(other.gameObject.CompareTag("FishableWater")){
            _isSwimming = false;
            // MaxValue keeps the catch from firing until re-entry picks a new time.
            _randomCatchTime = float.MaxValue;
            _hasCaughtSomething = false;
        }
    }

    void Update(){
        if(_isSwimming && _randomCatchTime < Time.time && !_hasCaughtSomething){
            _isSwimming = false;
            _hasCaughtSomething = true;
            print("FISHY!");
            // spawn fishy impact particles, sound and see if we can get loot to spawn.
            GameHandler.INSTANCE.impactHandler.CreateImpactAt(_impactPhysicsMaterial, transform.position, 8, false, 1f, ImpactHandler.IMPACT_TYPE.KNIFE);
            // The drop seed is a random number from 0 to 999999, and only the first dropped object
            // is held.
            GameObject[] c = GameHandler.INSTANCE.DropItemsFromTable("fishing_rod", transform.position, Vector3.zero, UnityEngine.Random.Range(0, 1000000));
            if (c.Length!=0)
            {
                _caughtLoot = c[0].transform;
                _caughtLoot.GetComponent<Rigidbody>().isKinematic = true;
                foreach(Collider collider in _caughtLoot.GetComponentsInChildren<Collider>()){
                    collider.enabled = false;
                }
            }
        }
        if (_caughtLoot != null)
        {
            // The held loot follows the swimmer every frame, even after it leaves the water.
            _caughtLoot.transform.position = transform.position;
        }
    }
}
