/*
 * Fills one row of the public-lobby list from a Fusion SessionInfo and forwards its join press to
 * the owning dialog. InitButton must run before OnJoinPressed, since it stores the session and
 * dialog the press uses.
 */
using Fusion;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIMultiplayerConnectDialog_ButtonJoinPublicRoom : MonoBehaviour
{
    public TextMeshProUGUI txtRoomName;
    public TextMeshProUGUI txtAmountPlayers;
    public Button btnJoin;
    public GameObject txtModsEnabled;
    public GameObject txtNoMonke;

    private SessionInfo _sessionInfo;
    private UIMultiplayerConnectDialog _connectDialog;
    
    public void InitButton(SessionInfo pSessionInfo, UIMultiplayerConnectDialog pConnectDialog)
    {
        _sessionInfo = pSessionInfo;
        _connectDialog = pConnectDialog;

        // Joining is disabled when the room is exactly full, for example 4 of 4.
        btnJoin.interactable = !(pSessionInfo.PlayerCount == pSessionInfo.MaxPlayers);
        if (_sessionInfo.Properties != null) {
            _sessionInfo.Properties.TryGetValue("allowMods", out var allowMods);
            if(allowMods != null) {
                txtModsEnabled.SetActive((bool) allowMods);
            }

            _sessionInfo.Properties.TryGetValue("allowMonke", out var allowMonke);
            if (allowMonke != null) {
                txtNoMonke.SetActive(!(bool)allowMonke);
            }
        }
        
        txtRoomName.text = pSessionInfo.Name;
        txtAmountPlayers.text = SanitizePlayerCount(pSessionInfo.PlayerCount) + "/" + SanitizePlayerCount(pSessionInfo.MaxPlayers);
    }

    /// <summary>
    /// Clamps displayed counts to 0–4, so a count of 5 shows as 4.
    /// </summary>
    private int SanitizePlayerCount(int count) {
        return Mathf.Clamp(count, 0, 4);
    }
    
    public void OnJoinPressed()
    {
        _connectDialog.JoinRoom(_sessionInfo.Name);
    }
}
