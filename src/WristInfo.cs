/*
 * Makes a wrist display open when the player looks at the left hand, using a check that repeats
 * every 0.2 s. The check is restarted each time the player rig respawns. It opens below a 50° view
 * angle, except on the home base floor, and closes above 70°. Between 50° and 70° the state stays
 * as it is, so the display does not flicker near one threshold.
 */
using Fusion;
using UnityEngine;

public class WristInfo : UtilBehavior
{
    public bool _isOpen;

    void Start()
    {
        // Starts at zero scale, so it stays hidden until the first PopupRoutine.
        transform.localScale = Vector3.zero;
        StartOpenCheck();
        GameHandler.INSTANCE.PlayerRigRespawned += StartOpenCheck;
    }

    private void StartOpenCheck()
    {
        // Cancelling first keeps respawns from piling up repeated invokes.
        CancelInvoke("OpenCheck");
        InvokeRepeating("OpenCheck", 1f, 0.2f);
    }

    void OnDisable()
    {
        GameHandler.INSTANCE.PlayerRigRespawned -= StartOpenCheck;
    }

    void OpenCheck()
    {
        if (GameHandler.INSTANCE.playerHeadset == null || !gameObject.activeSelf)
        {
            return;
        }

        // The angle between the head-to-left-hand direction and the display's back face. A small
        // angle means the player is looking at the display.
        float anglePlayerToWatch =
            Vector3.Angle(GameHandler.INSTANCE.playerController.leftHand.transform.position - GameHandler.INSTANCE.playerHeadset.position,
                -transform.forward);
        if (anglePlayerToWatch < 50 && !_isOpen && GameHandler.INSTANCE.currentFloor != DUNGEON_FLOOR.HOME_BASE)
        {
            if (gameObject.activeSelf) StartCoroutine(PopupRoutine(16f));
            _isOpen = true;
        }
        else if (anglePlayerToWatch > 70 && _isOpen && gameObject.activeSelf)
        {
            StartCoroutine(ShrinkRoutine(16f));
            _isOpen = false;
        }
    }
}
