/*
 * One player row on the stat screen, linked by playerIndex to a spawned player. It offers a
 * mute/volume slider and a teleport-to-player button. The slider's listener sets the speaker icon
 * and passes the volume to that player's voice chat speaker. Teleporting closes the inventory and
 * runs a set of checks. If they pass, it plays a networked sound and particles, waits 1.2 s, runs
 * the checks again, and moves the local player to the target's position at that moment.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.Events;
using UnityEngine.UI;

public class StatScreen_PlayerSettings : MonoBehaviour
{
    /// <summary>
    /// A slider value of 0.05 or below counts as muted. For example, 0.03 shows the disabled
    /// speaker and calls AdjustVolume(0.03, false).
    /// </summary>
    private const float _volumeMutedThreshold = 0.05f;

    [Header("Settings")] public int playerIndex;

    [Header("References")] public TextMeshProUGUI txtPlayerName;
    public Button btnMutePlayer;
    public Image btnMutePlayerImage;
    public Button teleportButton;
    public Slider volumeSlider;
    public Sprite speakerEnabled;
    public Sprite speakerDisabled;

    private bool _volumeSliderEnabled;

    // Start is called before the first frame update
    private void Start()
    {
        // The slider starts hidden, because _volumeSliderEnabled defaults to false.
        volumeSlider.gameObject.SetActive(_volumeSliderEnabled);
        var aUnityEvent = volumeSlider.onValueChanged;
        aUnityEvent.AddListener(VolumeSliderValueChanged);
    }

    public void SetButtonsActive(bool pVal)
    {
        btnMutePlayer.gameObject.SetActive(pVal);
        teleportButton.gameObject.SetActive(pVal);
    }

    public void TeleportToPlayer()
    {
        StartCoroutine(TeleportToPlayerRoutine());
    }

    private IEnumerator TeleportToPlayerRoutine()
    {
        // The target is resolved once. Its position is read only at teleport time, so the player
        // lands where the target is after the delay.
        var lPlayer = GetPlayerInfo();
        // The inventory closes even if a check then blocks the teleport.
        GameHandler.INSTANCE.inventory.Close();
        if (!PlayerteleportCheck())
        {
            yield break;
        }

        AudioManager.INSTANCE.PlaySoundNetwork("teleport_to_other_player", GameHandler.INSTANCE.playerHeadset.position);
        GameHandler.INSTANCE.SpawnObjectNetwork("player_teleport_particles",
            GameHandler.INSTANCE.playerController.transform.position);
        yield return new WaitForSeconds(1.2f);
        // Checked again because the target or the dungeon state may change during the 1.2 s wait.
        if (!PlayerteleportCheck())
        {
            yield break;
        }

        GameHandler.INSTANCE.TeleportTo(lPlayer.playerController.transform.position, true);

        // Each failure shows a translated message and returns false. It blocks when the target is
        // not in the dungeon or is dead, or when a spawned boss exists. It also blocks when a
        // shopkeeper is found and is dead, when a corrupted shopkeeper exists and the target is in
        // a "shop" room, or when the local floor is THE_CRADLE. The last four cases all reuse the
        // boss-fight message.
        bool PlayerteleportCheck()
        {
            if (lPlayer.playerController.networkedPlayerCurrentScreen !=
                PlayerController.PLAYER_CURRENT_SCREEN.IN_DUNGEON)
            {
                GameHandler.INSTANCE.ShowMessageInWorld(
                    LocalizationInterpreter.GetTranslation("cant_teleport_player_in_menu"));
                return false;
            }

            if (lPlayer.playerLiving.isDead)
            {
                GameHandler.INSTANCE.ShowMessageInWorld(
                    LocalizationInterpreter.GetTranslation("cant_teleport_player_is_dead"));
                return false;
            }

            var bossFight = FindAnyObjectByType<BossRoom>();
            if (bossFight != null && bossFight.spawnedBoss != null)
            {
                GameHandler.INSTANCE.ShowMessageInWorld(LocalizationInterpreter.GetTranslation("cant_teleport_in_boss_fight"));
                return false;
            }

            var shopkeeper = FindAnyObjectByType<Shopkeeper>();
            if (shopkeeper != null && shopkeeper.GetComponent<LivingBase>().isDead)
            {
                GameHandler.INSTANCE.ShowMessageInWorld(LocalizationInterpreter.GetTranslation("cant_teleport_in_boss_fight"));
                return false;
            }

            var corruptedShopkeeper = FindAnyObjectByType<AICorruptedShopkeeper>();
            var room = GameHandler.INSTANCE.currentWorldGenerator.GetRoomAtRealPos(lPlayer.playerController.transform.position, true);
            if (corruptedShopkeeper != null && room != null && room.type == "shop")
            {
                GameHandler.INSTANCE.ShowMessageInWorld(LocalizationInterpreter.GetTranslation("cant_teleport_in_boss_fight"));
                return false;
            }

            if (GameHandler.INSTANCE.currentFloor == DUNGEON_FLOOR.THE_CRADLE)
            {
                GameHandler.INSTANCE.ShowMessageInWorld(LocalizationInterpreter.GetTranslation("cant_teleport_in_boss_fight"));
                return false;
            }

            return true;
        }
    }

    public void ToggleVolumeSlider()
    {
        _volumeSliderEnabled = !_volumeSliderEnabled;
        volumeSlider.gameObject.SetActive(_volumeSliderEnabled);
    }

    private void VolumeSliderValueChanged(float newValue)
    {
        var enabled = newValue > _volumeMutedThreshold;
        btnMutePlayerImage.sprite = enabled ? speakerEnabled : speakerDisabled;

        // The icon updates even if the player has no speaker component. In that case the volume
        // change is skipped.
        var ADVRspeaker = GetPlayerInfo().playerController.GetComponentInChildren<ADVRVoiceChatSpeaker>();
        if (ADVRspeaker == null)
        {
            return;
        }

        ADVRspeaker.AdjustVolume(newValue, enabled);
    }

    private NetworkHandler.SpawnedPlayerInfo GetPlayerInfo()
    {
        return GameHandler.INSTANCE.GetPlayerBySpawnedIndex(playerIndex);
    }
}
