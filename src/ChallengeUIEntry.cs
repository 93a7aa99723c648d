/*
 * Row in the seer's challenge list that styles itself by completion and unlock state. On click it
 * fills SeerUI's detail panel, filters the weapon-combo buttons to the challenge's allowed types
 * and records the selection.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ChallengeUIEntry : MonoBehaviour
{
    public ChallengeInterpreter.ChallengeDiskRepresentation repre;
    public TextMeshProUGUI text;
    public Image bg;
    private SeerUI _seerUI;

    public GameHandler GI => GameHandler.INSTANCE;

    public void InitEntry(ChallengeInterpreter.ChallengeDiskRepresentation _repre, SeerUI _ui)
    {
        repre = _repre;
        _seerUI = _ui;
        text.text = repre.GetLocalizedName();

        // Interactable is reset first, so only a locked, uncompleted challenge ends up disabled.
        GetComponent<Button>().interactable = true;
        if (_repre.Completed)
        {
            bg.color = (new Color(0.5f, 1f, 0.5f));
        }
        else if (!_repre.IsUnlocked())
        {
            GetComponent<Button>().interactable = false;
            bg.color = (new Color(0.6f, 0.3f, 0.3f));
            // Multiplying a Unity Color scales alpha too, so the dimmed text also becomes more
            // transparent.
            text.color *= 0.6f;
            text.text = "???";
        }
    }

    public void OnClick()
    {
        _seerUI.EnsureDetailsPageEnabled();
        foreach (GameObject warning in _seerUI.warningNoWeaponUnlock)
        {
            warning.SetActive(false);            
        }

        // If ToggleWeaponComboButtons returns 0, every no-weapon warning is shown.
        if (_seerUI.ToggleWeaponComboButtons(repre.allowedWeaponTypes, true) == 0)
        {
            foreach (GameObject warning in _seerUI.warningNoWeaponUnlock)
            {
                warning.SetActive(true);
            }
        }

        _seerUI.challengeDetails.SetActive(true);
        _seerUI.detailDesc.text = repre.GetLocalizedDesc();
        _seerUI.detailTitle.text = repre.GetLocalizedName();
        Invoke(nameof(SetText), .1f);       

        _seerUI.SetSelectedChallenge(repre);
    }

    private void SetText() 
    {
        _seerUI.rewardParent.SetActive(!repre.Completed);
        // For an insightReward of 50 this reads "50<sprite=0> and 1<sprite=4>".
        _seerUI.txtRewardAmount.text = repre.insightReward + "<sprite=0> and 1<sprite=4>";

    }
}
