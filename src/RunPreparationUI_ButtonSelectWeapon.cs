/*
 * One weapon-combo button on the run preparation screen. ApplyWeaponInfos sets the label, icon,
 * tint and interactability from the combo's isUnlocked result; RefreshWeaponInfos repeats that for
 * the stored combo, so ApplyWeaponInfos must have run first. A press does nothing if any panel has
 * pressed start. Otherwise it clears the highlight on every sibling button, sends the combo id and
 * local player through UIPrepareBase's RPC, records the combo as the local selection and
 * highlights this button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static WeaponComboInterpreter;

public class RunPreparationUI_ButtonSelectWeapon : MonoBehaviour {

    public TextMeshProUGUI weaponComboName;
    public Image weaponComboImage;
    public WeaponComboDiskRepresentation weaponCombo;
    public TextMeshProUGUI[] playersThatSelectedWeapon;

    void Start() {
        foreach (var p in playersThatSelectedWeapon)
            p.gameObject.SetActive(false);
    }

    public void ApplyWeaponInfos(WeaponComboDiskRepresentation combo) {
        this.weaponCombo = combo;

        // The Boolean result gates everything below: a locked combo gets the localized "locked"
        // label in red, a non-interactable button and a black tint on the button's second child
        // image.
        bool isUnlocked = weaponCombo.Execute("isUnlocked").Boolean;
        if (weaponComboName != null) {
            weaponComboName.text = isUnlocked ? weaponCombo.GetLocalizedComboName() : LocalizationInterpreter.GetTranslation("locked", "");
            weaponComboName.color = isUnlocked ? new Color(0.97f, 1f, 0.38f) : new Color(0.7f, 0.2f, 0.2f);
        }

        weaponComboImage.sprite = combo.uiComboIcon;
        var btn = GetComponent<Button>();
        btn.interactable = isUnlocked;
        btn.transform.GetChild(1).GetComponent<Image>().color = isUnlocked ? Color.white : Color.black;
    }

    /// <summary>
    /// This is a set, so adding the same player twice still shows only one label.
    /// </summary>
    HashSet<NetworkHandler.SpawnedPlayerInfo> _playersThatSelected = new HashSet<NetworkHandler.SpawnedPlayerInfo>();
    
    public void AddPlayerThatSelected(NetworkHandler.SpawnedPlayerInfo pPlayer) {
        _playersThatSelected.Add(pPlayer);
        UpdatePlayersThatSelectedWeapon();
    }

    public void ClearPlayersThatSelected() {
        _playersThatSelected.Clear();
        UpdatePlayersThatSelectedWeapon();
    }

    void UpdatePlayersThatSelectedWeapon() {
        // Sorting by spawnedPlayerId.RawEncoded gives the labels a fixed order. Players beyond the
        // number of labels get no label.
        List<NetworkHandler.SpawnedPlayerInfo> orderedPlayerThatSelected = _playersThatSelected.OrderBy(x => x.spawnedPlayerId.RawEncoded).ToList();
        for (int i = 0; i < playersThatSelectedWeapon.Length; i++) {
            if (i < _playersThatSelected.Count) {
                playersThatSelectedWeapon[i].gameObject.SetActive(true);

                var player = orderedPlayerThatSelected[i].playerController;
                // A for loop shares one variable i across all iterations, so the callback captures
                // a per-iteration copy. Without it, a name that loads later would be written to
                // the wrong label.
                int labelIndex = i;
                player.EnsurePlayerServerInfosLoadedAsync(() => {
                    playersThatSelectedWeapon[labelIndex].text = player.GetPlayerDisplayName();
                });
            } else {
                playersThatSelectedWeapon[i].gameObject.SetActive(false);
            }

        }
    }

    public void RefreshWeaponInfos() {
        ApplyWeaponInfos(weaponCombo);
    }

    public void OnButtonPress() {
        UIPrepareBase uiPrepare = GetComponentInParent<UIPrepareBase>();
        if (UIPrepareBase.HasAnyPanelPressedStart())
            return;

        // Passing true includes inactive sibling buttons, so none of them keeps an old highlight.
        var comboButtons = transform.parent.GetComponentsInChildren<RunPreparationUI_ButtonSelectWeapon>(true);
        foreach (RunPreparationUI_ButtonSelectWeapon compo in comboButtons)
            Util.HighlightButton(compo.GetComponent<Button>(), false);

        uiPrepare.RpcUpdateRunInformationAll(weaponCombo.id, GameHandler.INSTANCE.networkHandler.GetNetworkRunner().LocalPlayer);
        GameHandler.INSTANCE.weaponComboInterpreter.currentSelectedWeaponCombo = weaponCombo;

        Util.HighlightButton(GetComponent<Button>(), true);
    }
}
