/*
 * On this living object's network death event, hands amount, degreesDiff, speed, bulletToSpawn and
 * the forward direction to GameHandler.FireMultiProjectile, starting from its centre plus offset.
 */
using UnityEngine;
using Random = UnityEngine.Random;
public class SpawnMultiBullets : ADVRNetworkBehaviour
{
    public GameObject bulletToSpawn;
    public int amount;
    public int degreesDiff;
    public int speed;
    public Vector3 offset;

    private LivingBase _livingBase;
    
    private void Start()
    {
        _livingBase = GetComponent<LivingBase>();
        _livingBase.DeathEventNetwork += DeathEventNetwork;
    }

    private void DeathEventNetwork(LivingBase l)
    {
        // Only the state-authority peer fires, once per death event.
        if (HasStateAuthority)
        {
            GameHandler.INSTANCE.FireMultiProjectile(amount, degreesDiff, networkObject, transform.forward,
                bulletToSpawn, _livingBase.GetCenterInWorld()+offset, null, speed,null);
        }
    }
}
