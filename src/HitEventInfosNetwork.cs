/*
 * This class holds one hit's damage type, amount, critical flag and world position. The
 * constructor copies its four arguments into the public fields.
 */
using UnityEngine;

public partial class HitEventInfosNetwork
{
    public DamageType damageType;
    public short damage;
    public bool isCritical;
    public Vector3 hitPosition;

    public HitEventInfosNetwork(DamageType damageType, Vector3 hitPos, short damage, bool isCritical)
    {
        this.damageType = damageType;
        this.hitPosition = hitPos;
        this.damage = damage;
        this.isCritical = isCritical;
    }
}
