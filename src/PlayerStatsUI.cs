/*
 * Shows the shared key and cash counts as text. Until a PlayerLiving is found, it is fetched from
 * GameHandler every frame. After that, the counts are checked only every 50th frame, and each
 * label is rewritten only when its value changed.
 */
using UnityEngine;
using UnityEngine.UI;

public class PlayerStatsUI : MonoBehaviour{
    [Header("Other Config")]
    public UI_HP playerHP;
    public Text textCash;
    public Text textKeys;

    private PlayerLiving _playerInfo;
    private int _lastCoins;
    private int _lastKeys;

    private void Update(){
        // Both stored counts start at 0, so a pool that is still 0 leaves the editor text in
        // place.
        if (_playerInfo && Time.frameCount % 50 == 0){
            if (_lastKeys != _playerInfo.SharedKeyPool){
                textKeys.text = _playerInfo.SharedKeyPool.ToString();
                _lastKeys = _playerInfo.SharedKeyPool;
            }
            if(_lastCoins != _playerInfo.SharedCashPool) {
                textCash.text = _playerInfo.SharedCashPool.ToString();
                _lastCoins = _playerInfo.SharedCashPool;
            }
            return;
        }
        if (GameHandler.INSTANCE){
            _playerInfo = GameHandler.INSTANCE.playerLiving;
        }
    }
}
