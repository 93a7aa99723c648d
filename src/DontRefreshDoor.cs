using UnityEngine;

/// <summary>
/// Marks a door whose walls must stay as built: RefreshDoor leaves a door parent holding one alone.
/// </summary>
public class DontRefreshDoor : MonoBehaviour
{
}
