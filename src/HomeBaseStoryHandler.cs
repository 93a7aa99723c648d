/*
 * Decides which story event each home-base NPC should start, using flags and counters saved
 * through ES3 together with the player's death and win totals. RefreshEvents runs first through
 * the GameHandler initialization callback and again when the local player joins a session. Each
 * run clears all events, checks the story conditions in a fixed priority order, and falls back to
 * picking a kickstarter NPC when none match. It then shows or hides the force-dialogue colliders,
 * the insight shop UI and the seer to match the chosen events.
 */
using System.Linq;
using Fusion;
using UnityEngine;

public class HomeBaseStoryHandler : MonoBehaviour
{
    /// <summary>
    /// Each NPC's pending event name; "none" means there is nothing to trigger, and RefreshEvents
    /// resets all four to "none" before re-evaluating.
    /// </summary>
    public string currentEventAcolyte = "none";
    public string currentEventBlacksmith = "none";
    public string currentEventAdventurer = "none";
    public string currentEventSeer = "none";
    [Header("Important NPCs")]
    public GameObject npcBlacksmith;
    public GameObject npcAcolyte;
    public GameObject npcAdventurer;
    public GameObject npcSeer;
    public GameObject acolyteForceDialogueCollider;
    public GameObject blacksmithForceDialogueCollider;
    public GameObject seerForceDialogueCollider;
    public GameObject insightShopUI;
    /// <summary>
    /// Raised with the new name after a kickstarter NPC is picked; it is not raised when the pick
    /// is skipped or when RefreshEvents resets the value to "0".
    /// </summary>
    public System.Action<string> OnKickstarterNpcChanged;
    public string KickstarterNpc { get; private set; } = "0";
    public GameHandler GI
    {
        get
        {
            return GameHandler.INSTANCE;
        }
    }

    public void Start()
    {
        GI.EnsureGameHandlerInitialized(RefreshEvents);
        GI.AfterPlayerJoined += Instance_AfterPlayerJoined;
    }
    private void OnDestroy()
    {
        GI.AfterPlayerJoined -= Instance_AfterPlayerJoined;
    }
    /// <summary>
    /// Checks are ordered by priority and the first one that matches wins and returns, so at most
    /// one event is set per refresh, except the introduction, which sets both the acolyte and the
    /// blacksmith.
    /// </summary>
    private void SetCurrentEvent()
    {

        if (!ES3.Load<bool>("story_introduction", false, GI.e3Settings))
        {
            currentEventAcolyte = "introduction";
            currentEventBlacksmith = "introduction";
            return;
        }
        // Read only after the introduction check, so that event does not depend on player stats.
        var playerLiving = GI.playerLiving;

        if (!ES3.Load<bool>("story_insightshop", false, GI.e3Settings) && (playerLiving.TotalDeaths > 0 || playerLiving.TotalWins > 0))
        {
            currentEventAcolyte = "insightshop";
            return;
        }

        if (!ES3.Load<bool>("story_weaponpart_dialogue", false, GI.e3Settings) && ES3.Load<int>("story_crossbow_pickup_count", 0, GI.e3Settings) >= 1)
        {
            currentEventBlacksmith = "weaponpart";
            return;
        }
        if (ES3.Load<bool>("story_crossbow", false, GI.e3Settings) && !ES3.Load<bool>("story_crossbow_dialogue", false, GI.e3Settings))
        {
            currentEventBlacksmith = "crossbow";
            return;
        }
        if (ES3.Load<bool>("story_tome", false, GI.e3Settings) && !ES3.Load<bool>("story_tome_dialogue", false, GI.e3Settings))
        {
            currentEventBlacksmith = "tome";
            return;
        }
        if (ES3.Load<bool>("story_flail", false, GI.e3Settings) && !ES3.Load<bool>("story_flail_dialogue", false, GI.e3Settings))
        {
            currentEventBlacksmith = "flail";
            return;
        }

        // Counts bestiary entries with at least one kill; 35 or more distinct creatures is
        // required.
        if (!ES3.Load<bool>("story_arena", false, GI.e3Settings) && Bestiary.GetAllKillCounts().Count(x => x.Value > 0) >= 35)
        {
            currentEventAcolyte = "arena";
            return;
        }

        if (!ES3.Load<bool>("story_augmentshop", false, GI.e3Settings) && playerLiving.TotalWins >= 1 && GI.achievementInterpreter.GetAchievementById("the_blacksmiths_anvil").IsCompleted())
        {
            currentEventBlacksmith = "augmentshop";
            return;
        }

        if (!ES3.Load<bool>("story_hardmode", false, GI.e3Settings) && playerLiving.TotalWins >= 3)
        {
            currentEventAcolyte = "hardmode";
            return;
        }

        if (!ES3.Load<bool>("story_seer_introduction", false, GI.e3Settings) && GI.specialEventsGraph.HasFoundSpecialEvent(1000))
        {
            currentEventSeer = "seer_intro";
            return;
        }

        if (!GameHandler.LoadBool("story_blacksmith_augment_crystal_introduction") && GameHandler.LoadBool("first_augment_crystal_story"))
        {
            currentEventBlacksmith = "augmentcrystals";
            return;
        }

        // Reached only when no story event applies, so a kickstarter NPC is never picked alongside
        // a story event.
        ChooseKickstarterNPC();
    }

    private void ChooseKickstarterNPC()
    {
        // Only single player or the shared-mode master client picks; for other clients the value
        // stays at "0" and no change event fires.
        if (!MayChooseKickstarterNpcs())
        {
            return;
        }
        // There is a 20% chance of a random pick. The integer Range excludes its upper bound and
        // returns 1 to 4, so each name has a 5% overall chance; otherwise the value comes from
        // settings.
        if (UnityEngine.Random.Range(0f, 1f) < 0.2f)
        {
            string npcName;
            switch (UnityEngine.Random.Range(1, 5))
            {
                case 1:
                    npcName = "cat";
                    break;
                case 2:
                    npcName = "morrigan";
                    break;
                case 3:
                    npcName = "colt";
                    break;
                case 4:
                    npcName = "baisley";
                    break;
                default:
                    npcName = KickstarterNpc;
                    break;
            }
            KickstarterNpc = npcName;              
        }
        else
        {
            KickstarterNpc = GI.mainMenu.settingsObject.GetKickstarterNPC();
        }
        ADVRLogger.LogEditor("Chosen kickstarter NPC " + KickstarterNpc);
        OnKickstarterNpcChanged?.Invoke(KickstarterNpc);
    }

    private bool MayChooseKickstarterNpcs()
    {
        return GI.IsSinglePlayer() || GI.networkHandler.GetNetworkRunner().IsSharedModeMasterClient;
    }

    public void RefreshEvents()
    {     
        ADVRLogger.Log("Refreshing events...");

        // Clearing before SetCurrentEvent keeps events from an earlier refresh from lingering once
        // their conditions are met.
        currentEventAcolyte = "none";
        currentEventBlacksmith = "none";
        currentEventAdventurer = "none";
        currentEventSeer = "none";
        KickstarterNpc = "0";


        SetCurrentEvent();

        // Any reference left empty in the inspector is looked up by object name; GameObject.Find
        // only returns active objects.
        if(insightShopUI == null)
        {
            insightShopUI = GameObject.Find("InsightShopUI");
        }
        if(acolyteForceDialogueCollider == null)
        {
            acolyteForceDialogueCollider = GameObject.Find("ForceDialogueColliderAcolyte");
        }
        if (blacksmithForceDialogueCollider == null)
        {
            blacksmithForceDialogueCollider = GameObject.Find("ForceDialogueColliderBlacksmith");
        }
        if (seerForceDialogueCollider == null)
        {
            seerForceDialogueCollider = GameObject.Find("ForceDialogueColliderSeer");
        }
        if (npcSeer == null)
        {
            npcSeer = GameObject.Find("npc_seer");
        }

        acolyteForceDialogueCollider.SetActive(currentEventAcolyte != "none");
        blacksmithForceDialogueCollider.SetActive(currentEventBlacksmith != "none");
      
        // The insight shop is collapsed by scaling its width to zero until its story flag is
        // saved.
        if (!ES3.Load<bool>("story_insightshop", false, GI.e3Settings))
        {
            insightShopUI.transform.localScale = new Vector3(0, 1, 1);
        }

        npcSeer.SetActive(GI.specialEventsGraph.HasFoundSpecialEvent(1000));

        // In multiplayer the seer and its collider stay hidden whatever the saved state; in single
        // player the seer appears only after special event 1000 has been found.
        if (GI.IsMultiPlayer())
        {           
            npcSeer.gameObject.SetActive(false);
            seerForceDialogueCollider.SetActive(false);
        }
        else
        {
            seerForceDialogueCollider.SetActive(currentEventSeer != "none");

            if (!GI.specialEventsGraph.HasFoundSpecialEvent(1000))
            {
                npcSeer.gameObject.SetActive(false);
            }
        }   
    }

    private void Instance_AfterPlayerJoined(PlayerRef pPlayerRef)
    {
        // Joins by other players are ignored; only the local player's own join triggers a refresh.
        if (pPlayerRef == GI.networkHandler.GetNetworkRunner().LocalPlayer)
        {
            RefreshEvents();
        }
    }
    /// <summary>
    /// Does not look at KickstarterNpc, so a chosen kickstarter NPC alone does not count as a story
    /// event.
    /// </summary>
    public bool IsStoryEventHappening()
    {
        return currentEventAcolyte != "none" || currentEventAdventurer != "none" || currentEventBlacksmith != "none"
            || currentEventSeer != "none";
    }

}
