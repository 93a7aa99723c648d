/*
 * Shows a marker object only while at least one flagged NPC role has a current home-base story
 * event, rechecking when the game handler reports initialization.
 */
using UnityEngine;

public class ExclamationMarkNPC : MonoBehaviour
{
    public bool acolyte;

    public bool blacksmith;

    public bool seer;

    private void Start()
    {
        GameHandler.INSTANCE.GameHandlerInitializedListeners.AddEventListener(RefreshState, 1000);
    }

    private void OnDestroy()
    {
        GameHandler.INSTANCE.GameHandlerInitializedListeners.RemoveEventListener(RefreshState);
    }

    private void RefreshState(bool a)
    {
        // A role counts only if its flag is set on this object and its event is not "none"; with
        // no flags set, the marker hides.
        bool acolyteHasEvent = GameHandler.INSTANCE.homeBaseStoryHandler.currentEventAcolyte != "none" && acolyte;
        bool blacksmithHasEvent = GameHandler.INSTANCE.homeBaseStoryHandler.currentEventBlacksmith != "none" && blacksmith;
        bool seerHasEvent = GameHandler.INSTANCE.homeBaseStoryHandler.currentEventSeer != "none" && seer;
        gameObject.SetActive(acolyteHasEvent || blacksmithHasEvent || seerHasEvent);
    }
}
