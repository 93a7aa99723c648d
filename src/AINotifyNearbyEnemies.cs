/*
 * When the attached AI first reports seeing its target, this waits notifyDelay seconds. It then
 * calls OnSeeTarget on every entry in the global enemy list that has an AI component and lies
 * within notifyRadius. The event subscription follows the component's enabled state.
 */
using System.Linq;
using UnityEngine;

[RequireComponent(typeof(AI))]
public class AINotifyNearbyEnemies : MonoBehaviour
{
    [Header("Configuration")]
    public float notifyRadius;
    public float notifyDelay;

    private bool _hasNotified;
    
    private void OnEnable()
    {
        GetComponent<AI>().OnSeesTarget += AINotifyNearbyEnemies_OnSeesPlayer;
    }

    private void OnDisable()
    {
        GetComponent<AI>().OnSeesTarget -= AINotifyNearbyEnemies_OnSeesPlayer;
    }

    private void AINotifyNearbyEnemies_OnSeesPlayer()
    {
        // _hasNotified is never reset, so each component notifies at most once.
        if (_hasNotified) return;
        _hasNotified = true;
        Invoke(nameof(Notify), notifyDelay);
    }

    private void Notify()
    {
        foreach (var enemy in GameHandler.INSTANCE.globalEnemyList.Where(x=>x.GetComponent<AI>() != null))
        {
            if (!(Vector3.Distance(transform.position, enemy.transform.position) <= notifyRadius)) continue;
            enemy.GetComponent<AI>().OnSeeTarget();
        }
    }
}
