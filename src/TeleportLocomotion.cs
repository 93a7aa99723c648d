/*
 * Teleport locomotion toggle: Initialize sets the player's move speed to zero and Terminate
 * restores it from the player's MoveSpeed stat. The initialized flag makes a repeated call of
 * either method do nothing.
 */
using UnityEngine;

public class TeleportLocomotion : MonoBehaviour
{
    public bool teleportOnLeftHand;
    public float timeBetweenTeleports = 0.8f;
    public bool preventTeleport;

    /// <summary>
    /// Excluded from Unity serialization, so no saved value is loaded into it.
    /// </summary>
    [System.NonSerialized]
    public bool initialized;
    private bool _teleportCharged;
    private float _teleportTimer;
    private float _lastMaxAxisUnchanged;

    public void Initialize()
    {
        if (initialized) return;
        initialized = true;
        GameHandler.INSTANCE.ChangePlayerMoveSpeed(0);
    }

    public void Terminate()
    {
        if (!initialized) return;
        initialized = false;
        GameHandler.INSTANCE.ChangePlayerMoveSpeed(GameHandler.INSTANCE.playerLiving.MoveSpeed.GetValueFloat());
    }


    private void EnablePointers(bool e)
    {
    }

    private void Update()
    {
        // Counts down every frame by the game's delta time.
        _teleportTimer -= GameHandler.DELTA_TIME;
        if (!_teleportCharged && _lastMaxAxisUnchanged > 0.5f)
        {
            if (_teleportTimer <= 0)
            {          

            }
        }
    }
}
