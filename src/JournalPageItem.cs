/*
 * Handles a collectible journal page that each player picks up on their own, and that disappears
 * once every player still missing it has collected it. A page the local player has already found
 * is shown transparent and can't be used. Otherwise, using or gripping it opens a reading UI in
 * front of the headset, records the page for the current floor, and tells the state authority. The
 * authority counts these notices against the number of players who hadn't found the page. It
 * redoes that count when a player leaves, and despawns the page once the notices reach it.
 */
using Fusion;
using System.Collections;
using System.Linq;
using UnityEngine;

public class JournalPageItem : ItemBase
{
    [Header("Journal Page")]
    public GameObject journalPageUI;
    public MeshRenderer journalModelRenderer;
    [System.NonSerialized]
    public bool ignoreDeadPlayers;

    [Networked]
    public ushort networkedJournalId { get; set; }

    private bool _pickedUp;
    private int _amountPlayersPickedUp;
    private int _expectedPickUpCount;
    [System.NonSerialized]
    private JournalInterpreter.JournalPage _journalPage;

    public override void Spawned()
    {
        base.Spawned();

        GetComponentInChildren<ItemCreator>().CreateItemMesh();

        if (GI.specialEventsGraph.HasFoundSpecialEvent(networkedJournalId))
        {
            SetTransparentAndPickedUp();
        }
        else
        {
            UseStart += JournalPageItem_UseStart;
            GripStart += JournalPageItem_UseStart;
            // Looks the page up by the networked journal id among the pages loaded from disk.
            _journalPage = GI.journalInterpreter.journalPagesOnDisk.First(x => x.journalId == networkedJournalId);
        }

        if (HasStateAuthority)
        {
            CalculateExpectedPickupCount();
            GI.PlayerLeft += GI_PlayerLeft;
        }

        GameHandler.INSTANCE.KillAfterFloorCompleted(gameObject);
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        base.Despawned(runner, hasState);

        if (HasStateAuthority)
        {
            GI.PlayerLeft -= GI_PlayerLeft;
        }
    }

    private void GI_PlayerLeft(PlayerRef pPlayerRef)
    {
        // Waits 0.5 s before recounting, then despawns the page right away if those still present
        // have all collected it.
        RunInSeconds(0.5f, () =>
        {
            CalculateExpectedPickupCount();
            TryDespawnJournalPage();
        });
    }

    private void CalculateExpectedPickupCount()
    {
        // Counts the players who haven't found this page. For example, with 3 players where 1
        // already has it, the expected count is 2. Also resets the pickup tally.
        _expectedPickUpCount = GI.GetAllPlayers().Count(x => x.playerController.HasFoundSpecialEvent(networkedJournalId) == false);
        _amountPlayersPickedUp = 0;
    }

    [Rpc(RpcSources.All, RpcTargets.StateAuthority)]//Sent to server
    private void RpcPickedUpPage()
    {
        _amountPlayersPickedUp += 1;

        // Only the first notice adds to this run's found-pages count, so several players
        // collecting the same page count it once.
        if (_amountPlayersPickedUp == 1)
        {
            GI.specialEventsGraph.JournalPagesFoundThisRun += 1;
        }

        TryDespawnJournalPage();
    }

    private void TryDespawnJournalPage()
    {
        // Zero expected pickups despawns the page at the first check.
        if (_amountPlayersPickedUp < _expectedPickUpCount) //All players have found this page
            return;

        Runner.Despawn(networkObject);
    }

    private void SetTransparentAndPickedUp()
    {
        _pickedUp = true;
        GetComponentInChildren<ItemCreator>().SetTransparent();

        // Switches the highlight text to the picked-up entry.
        displayId = "item_journal_page_picked_up";
    }

    private void JournalPageItem_UseStart(BaseInteract b)
    {
        // Each peer's first use or grip collects the page. After that it is transparent and
        // ignores input.
        if (_pickedUp) return;

        SetTransparentAndPickedUp();

        StartCoroutine(PickUpAndUpdatePlayer());
    }

    private IEnumerator PickUpAndUpdatePlayer()
    {
        var uiI = GameObject.Instantiate(journalPageUI, transform.position, Quaternion.identity);

        var ui = uiI.GetComponent<JournalPageUI>();
        ui.journal = _journalPage;

        ui.transform.position = GameHandler.INSTANCE.playerHeadset.position;
        var headsetRotation = GameHandler.INSTANCE.playerHeadset.transform.rotation.eulerAngles;
        // Only the headset's yaw is kept, so the page stays upright. The 180° turn then makes it
        // face the player.
        headsetRotation.x = headsetRotation.z = 0;
        ui.transform.rotation = Quaternion.Euler(headsetRotation);
        ui.transform.Rotate(0, 180, 0);

        yield return null;

        // Records the page against the floor of the generator under the page's position.
        _journalPage.CollectPage(WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position).worldGeneratorFloor);

        ui.OpenBubble();


        yield return null;

        // Tells the authority only after the UI is open, a frame later, so the page isn't
        // despawned while it is still in use locally.
        RpcPickedUpPage();
    }
}
