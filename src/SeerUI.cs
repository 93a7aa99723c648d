/*
 * Builds the single-player challenge picker: on spawn it registers itself in GI and passes
 * RefreshUi to GI as a callback. RefreshUi hides the panel in multiplayer; otherwise it rebuilds
 * one entry per challenge on disk and shows either the locked background or the regular UI, based
 * on a saved story flag. Each entry is given this panel. SetSelectedChallenge stores the choice
 * that StartRun registers before the base run start, with hard mode, run modifiers and custom
 * seeds turned off.
 */
using System.Collections.Generic;
using Fusion;
using UnityEngine;

[NetworkBehaviourWeaved(151)]
public class SeerUI : UIPrepareBase
{
    [Header("Seer UI References")] 
    public GameObject challengeEntry;
    public GameObject challengeDetails;
    public Transform layoutGroup;
    public GameObject lockedBg;
    public GameObject regularUiParent;
    
    [Header("Detail Page")] 
    public TMPro.TextMeshProUGUI detailTitle;
    public TMPro.TextMeshProUGUI detailDesc;
    public TMPro.TextMeshProUGUI txtRewardAmount;
    public GameObject rewardParent;
    [System.NonSerialized]
    private ChallengeInterpreter.ChallengeDiskRepresentation _currentSelectedChallenge;

    public GameObject[] warningNoWeaponUnlock;
    public override void Spawned()
    {
        base.Spawned();
        GI.seerUI = this;
        GI.EnsureGameHandlerInitialized(RefreshUi);
    }

    public void RefreshUi()
    {
        // Multiplayer deactivates the whole panel and skips both the list rebuild and the lock
        // check.
        if (GI.IsMultiPlayer())
        {
            gameObject.SetActive(false);
            return;
        }
        LoadChallenges();
        // A missing key loads as false, so the seer stays locked until the story flag is saved.
        var SEER_UI_IS_UNLOCKED = ES3.Load<bool>("story_seer_introduction", false, GI.e3Settings);
        lockedBg.SetActive(!SEER_UI_IS_UNLOCKED);
        regularUiParent.SetActive(SEER_UI_IS_UNLOCKED);
    }

    private void LoadChallenges()
    {
        // Unity defers Destroy to the end of the frame, so old children still sit under
        // layoutGroup while new entries are added, and only the new entries are reordered below.
        foreach (Transform t in layoutGroup)
        {
            Destroy(t.gameObject);
        }

        List<ChallengeUIEntry> entryList = new List<ChallengeUIEntry>();
        foreach (var repre in GI.challengeInterpreter.challengesOnDisk)
        {
            var entry = Instantiate(challengeEntry, layoutGroup).GetComponent<ChallengeUIEntry>();
            entry.InitEntry(repre, this);
            entryList.Add(entry);
        }
        
        // Completed entries move to the bottom, unlocked unfinished ones to the top, and locked
        // ones stay between them. Each move to first reverses creation order: unlocked A then B
        // ends as B, A.
        foreach (var entry in entryList)
        {
            if (entry.repre.Completed)
            {
                entry.transform.SetAsLastSibling();   
            }
            else if (entry.repre.IsUnlocked())
            {
                entry.transform.SetAsFirstSibling();
            }
        }
    }

    public void EnsureDetailsPageEnabled()
    {
        challengeDetails.SetActive(true);
    }

    public void SetSelectedChallenge(ChallengeInterpreter.ChallengeDiskRepresentation challenge)
    {
        _currentSelectedChallenge = challenge;
    }


    public override void StartRun(byte _runType, bool _hardMode, string _forceEncodedConfig = null)
    {
        // The selection is registered and the challenge flag set before base.StartRun, so both are
        // in place when the run begins.
        GI.challengeInterpreter.RegisterSelectedChallenge(_currentSelectedChallenge);
        GI.IN_CHALLENGE_RUN = true;
        
        
        AudioManager.INSTANCE.PlaySoundLocal("enter_challenge_dream",transform.position, 1.0f, 1.0f, null);
        base.StartRun(_runType, _hardMode, _forceEncodedConfig);
    }
    
    
    protected override bool DoesSaveSlotExist(int slotIndex)
    {
        // Looks in the Challenge save mode, so only challenge saves count for these slots.
        return RunSaveManager.DoesSavedRunExist(SavedGameMode.Challenge, slotIndex);
    }

    protected override bool IsHardMode()
    {
        return false;
    }

    protected override bool SupportsRunModifiers()
    {
        return false;
    }

    protected override string GetCustomSeed()
    {
        return null;
    }

    protected override DUNGEON_FLOOR GetStartFloor()
    {
        // Challenge runs start at OVERGROWN_GATEHOUSE, passed through the base debug-option check.
        return GetStartFloorWithDebugOptions(DUNGEON_FLOOR.OVERGROWN_GATEHOUSE);
    }
}
