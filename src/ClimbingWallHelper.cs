using UnityEngine;

/// <summary>
/// Wall guide shown while the player climbs. PlayerLiving switches its GameObject on while climbing and off
/// otherwise; the visuals live on that object.
/// </summary>
public class ClimbingWallHelper : MonoBehaviour
{
}
