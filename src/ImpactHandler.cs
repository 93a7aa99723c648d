/*
 * Plays pooled particle bursts and material-specific sounds where hits land. Start instantiates
 * one particle system per ImpactInfo entry and maps each physics material to its array index. The
 * index is the byte that networked impacts carry. Local calls are throttled per material by a
 * timer that Update counts down. Networked impacts bypass the throttle and use the index to
 * recover the material.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public partial class ImpactHandler : MonoBehaviour
{
    // Particle amount of a flail hit (FlailBase passes the same 8).
    public enum SOUND_MODE : byte { FLAIL = 8 }

    public enum IMPACT_TYPE : byte
    {
        UNDEFINED,//0
        KNIFE,
        SWORD,
        FLAIL,
        BLUNT, BODY, BULLET, FLAME, PROJECTILE, StaticImpact, V_FX
    }
    [System.Serializable]
    public class ImpactInfo
    {
        public PhysicsMaterial physicMaterial;
        public GameObject impactParticles;
        
        [Sound]
        public string impactSword;
        [Sound]
        public string impactKnife;
        [Sound]
        public string impactFlail;
        public float amountMultiplier = 1;

    }
    public const byte NONE_IMPACT_ID = 0xff;
    public float timeBetweenImpactEffects = 0.5f;
    public Transform debugHitImpactPos;
    public ImpactInfo[] impactInfos;
    /// <summary>
    /// Filled in Start; each physicMaterial must be non-null and distinct, because Dictionary.Add
    /// throws on a null or repeated key.
    /// </summary>
    Dictionary<PhysicsMaterial, int> _materialToArrayId = new Dictionary<PhysicsMaterial, int>();
    /// <summary>
    /// Decremented every frame without a floor, so it can go far negative; only whether it is above
    /// zero matters.
    /// </summary>
    private float _impactTimer;
    private PhysicsMaterial _lastPhysicMaterial;
    /// <summary>
    /// Parallel to impactInfos; an entry is null when that material has no particle prefab, and
    /// sound still plays for it.
    /// </summary>
    private ParticleSystem[] _particleSystems;

    public ImpactInfo GetImpactByName(string s)
    {
        // First throws if no entry's material has this name.
        return impactInfos.First(x => x.physicMaterial.name == s);
    }
    // Start is called before the first frame update
    void Start()
    {
        _particleSystems = new ParticleSystem[impactInfos.Length];
        for (int i = 0; i < impactInfos.Length; i++)
        {
            if (impactInfos[i].impactParticles != null)
            {
                GameObject go = Instantiate(impactInfos[i].impactParticles, Vector3.zero, Quaternion.identity);
                _particleSystems[i] = go.GetComponent<ParticleSystem>();
            }

            _materialToArrayId.Add(impactInfos[i].physicMaterial, i);
        }
    }
    public byte GetIndexFromPhysicsMaterial(PhysicsMaterial physicsMaterial)
    {
        // A null or unregistered material yields 0, which is the same index as the first entry.
        if (physicsMaterial == null)
            return 0;
        if (_materialToArrayId.TryGetValue(physicsMaterial, out int id))
        {
            return (byte) id;
        }
        return 0;
    }
    public void CreateImpactFromNetworked(NetworkImpactInfo impactInfo)
    {
        // The id indexes impactInfos directly, so it must come from GetIndexFromPhysicsMaterial on
        // a peer with the same array order.
        CreateImpactAt(impactInfos[impactInfo.physicsMaterialId].physicMaterial, impactInfo.position, impactInfo.amountParticles, true,
            impactInfo.volume, impactInfo.impactType, true);
    }
    private void CreateImpactAt(PhysicsMaterial physicsMaterial, Vector3 pos, int amount, bool ignoreTime, float volumeMultiplier
        , IMPACT_TYPE impactType, bool networked)
    {
        if (!physicsMaterial)
            return;
        // Local impacts on the same material within timeBetweenImpactEffects are dropped unless
        // ignoreTime is set; a different material always plays.
        if (!networked && _impactTimer > 0 && !ignoreTime && physicsMaterial == _lastPhysicMaterial)
            return;
        if (!networked) _impactTimer = timeBetweenImpactEffects;
        // Networked impacts still update the last material, so a local hit on that material right
        // after one is throttled only if the timer is still running.
        _lastPhysicMaterial = physicsMaterial;
        if (_materialToArrayId.TryGetValue(physicsMaterial, out int arrayId))
        {
            ImpactInfo impactInfo = impactInfos[arrayId];
            if (_particleSystems[arrayId] != null)
            {
                // One shared system per material is moved to each hit, so bursts already emitted
                // stay where they were spawned.
                _particleSystems[arrayId].transform.position = pos;
                int actualAmount = Mathf.RoundToInt(amount * impactInfo.amountMultiplier);

                if(GameHandler.INSTANCE.mainMenu != null && GameHandler.INSTANCE.mainMenu.settingsObject.IsHighPerformanceModeEnabled())
                {
                    actualAmount /= 2;
                }

                // For example, amount 8 with multiplier 1 gives 8, which emits 6; in high
                // performance mode it halves to 4, which emits 3.
                _particleSystems[arrayId].Emit(actualAmount - (actualAmount % 3));//% to make blurst even for network (prediciton fix)
            }           
            // SWORD and FLAIL have their own sounds; every other type, including KNIFE, BLUNT and
            // BULLET, uses the knife sound.
            switch (impactType)
            {
                case IMPACT_TYPE.SWORD:
                    AudioManager.INSTANCE.PlaySoundLocal(impactInfo.impactSword, pos, volumeMultiplier);
                    break;
                case IMPACT_TYPE.FLAIL:
                    AudioManager.INSTANCE.PlaySoundLocal(impactInfo.impactFlail, pos, volumeMultiplier);
                    break;
                default:
                    AudioManager.INSTANCE.PlaySoundLocal(impactInfo.impactKnife, pos, volumeMultiplier);
                    break;
            }

            if (debugHitImpactPos)
                debugHitImpactPos.position = pos;
        }
    }
    public void CreateImpactAt(PhysicsMaterial physicsMaterial, Vector3 pos, int amount = 8, bool ignoreTime = false
        , float volumeMultiplier = 1, IMPACT_TYPE impactType = IMPACT_TYPE.KNIFE)
    {
        CreateImpactAt(physicsMaterial, pos, amount, ignoreTime, volumeMultiplier, impactType, false);
    }
    public void CreateImpactAt(int physicsMaterialId, Vector3 pos, int amount = 8, bool ignoreTime = false
        , float volumeMultiplier = 1, IMPACT_TYPE impactType = IMPACT_TYPE.KNIFE)
    {
        // The id indexes impactInfos directly, so an out-of-range id throws instead of mapping to
        // 0.
        CreateImpactAt(impactInfos[physicsMaterialId].physicMaterial, pos, amount, ignoreTime, volumeMultiplier, impactType, false);
    }
    // Update is called once per frame
    void Update()
    {
        _impactTimer -= GameHandler.DELTA_TIME;
    }
}
