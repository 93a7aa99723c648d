/*
 * Runs the main menu that floats above the player. OpenMainMenu saves the player's facing,
 * position and headset offset in the rig, lifts the player to the menu, stops movement and takes
 * the UI pointer. CloseMainMenu or ContinueLastRun undoes those steps and hides the menu. Any ID
 * in _blockOpenIds stops the menu from opening, and a game reload clears them all. Update watches
 * the Unity services sign-in, turns the multiplayer button on or off, and pulls the player back
 * when they drift away from the menu.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class UIMainMenu : MonoBehaviour
{
	private const string _uiPointerId = "UIMainMenu";

	public Settings settingsObject;

	public bool inMainMenu;

	public bool busyWithUpdate;

	public GameObject continueLastRunButtonDungeon;

	public GameObject continueLastRunButtonArena;

	public TextMeshProUGUI startRunButtonText;

	public GameObject firstTimeSetup;

	public GameObject moddingErrorsObj;

	public TextMeshProUGUI versionCode;

	public GameObject introductionScreen;

	public GameObject thankYouQuest;

	public GameObject multiplayerCanvas;

	public GameObject multiplayerBetaSaveTransfer;

	public GameObject hintYouWereKicked;

	public GameObject continueRunsLayout;

	public Button btnPlayMultiplayer;

	public GameObject buttonSaveSlot;

	public GameObject windowSaveSlots;

	public GameObject psvr2Hint;

	public GameObject eaNotice;

	public GameObject modPanel;

	public GameObject changelogEA;

	public GameObject changelogPSVR2;

	public GameObject tabGfx;

	public GameObject settingsLiv;

	public GameObject ugsDebugText;

	public static bool _hasShownPSVRHint;

	public static bool _cameFromActivity;

	public Button btnQuit;

	public HowToPlay howToPlay;

	public GameObject PSVRMPButton;

	public GameObject normalMPButton;

	public GameObject windowCreateJoinLobby;

	public GameObject popupSelectRegion;

	public GameObject waitingForPS5CommsSpinner;

	public GameObject creditsPanel;

	public GameObject firstTimeComfortPsvr2Heading;

	public GameObject firstTimeComfortPsvr2;

	public GameObject PSVRComfortSetting;

	public GameObject NormComfortSetting;

	public Button btnRateUsQuest;

	[Header("Unity Service Connection")]
	public GameObject unityServiceConnection;

	public GameObject unityServiceConnectionError;

	public TextMeshProUGUI unityServiceConnectionErrorText;

	/// <summary>
	/// While this set holds any ID, OpenMainMenu plays an error sound and does nothing else. Adding
	/// an ID that is already in the set has no effect, so one Clear call removes it.
	/// </summary>
	private readonly HashSet<string> _blockOpenIds = new HashSet<string>();

	/// <summary>
	/// Yaw that CloseMainMenu turns the player back to.
	/// </summary>
	private float _lastFaceDir;

	/// <summary>
	/// Rig position that CloseMainMenu returns to. It is also the base that the menu's height
	/// offset is added to.
	/// </summary>
	private Vector3 _lastSavedPosition;

	/// <summary>
	/// Horizontal position of the headset inside the camera rig when the menu opened. CloseMainMenu
	/// compares it with the offset at close time.
	/// </summary>
	private Vector3 _offsetOfPlayerInCameraRig;

	/// <summary>
	/// False until the player first leaves the menu. It picks the spawn position, the start-button
	/// label and the one-time intro effects.
	/// </summary>
	private bool _enteredOnceThisSession;

	/// <summary>
	/// Screen state that was active before the menu opened, so CloseMainMenu can put it back.
	/// </summary>
	private PlayerController.PLAYER_CURRENT_SCREEN _lastUsedScreen;

	public GameHandler GI => GameHandler.INSTANCE;

	public void QuitGame()
	{
		Application.Quit();
	}

	public void OpenCreditsClicked()
	{
		creditsPanel.SetActive(value: true);
	}

	public void DisallowOpeningMenu(string id)
	{
		_blockOpenIds.Add(id);
	}

	public void TryClearDisallowOpeningMenu(string id)
	{
		_blockOpenIds.Remove(id);
	}

	/// <summary>
	/// Unlike TryClearDisallowOpeningMenu, this logs an error when the ID was never registered.
	/// </summary>
	public void ClearDisallowOpeningMenu(string id)
	{
		if (!_blockOpenIds.Remove(id))
		{
			ADVRLogger.LogError("Can't remove ID " + id + " as it wasn't registered!");
		}
	}

	public void CloseCreditsClicked()
	{
		creditsPanel.SetActive(value: false);
	}

	public void OnPSVRHintClicked()
	{
	}

	private void OnEnable()
	{
		GI.GameReloaded += OnGameReload;
	}

	/// <summary>
	/// Pairs with OnEnable so that a disabled menu gets no reload callbacks.
	/// </summary>
	private void OnDisable()
	{
		GI.GameReloaded -= OnGameReload;
	}

	private void Start()
	{
		PSVRMPButton.SetActive(value: false);
		normalMPButton.SetActive(value: true);
		firstTimeComfortPsvr2.SetActive(value: false);
		firstTimeComfortPsvr2Heading.SetActive(value: false);
		NormComfortSetting.SetActive(value: true);
		PSVRComfortSetting.SetActive(value: false);
		changelogEA.SetActive(value: true);
		changelogPSVR2.SetActive(value: false);
		// The kicked hint shows only once, because the static flag is reset as soon as the hint is
		// shown.
		if (PlayerNetworkHelper.WAS_KICKED_FROM_GAME)
		{
			hintYouWereKicked.gameObject.SetActive(value: true);
			PlayerNetworkHelper.WAS_KICKED_FROM_GAME = false;
		}
		buttonSaveSlot.GetComponent<Button>().onClick.AddListener(delegate
		{
			windowSaveSlots.SetActive(!windowSaveSlots.activeSelf);
		});
		btnRateUsQuest.gameObject.SetActive(value: false);
		// When services are not initialized yet, the connection panel is shown. Update hides it
		// after sign-in succeeds, or fills in the error text if sign-in fails.
		if (!AuthenticationHandler.IsInitialized)
		{
			if (AuthenticationHandler.HasInitializationFailed)
			{
				unityServiceConnection.SetActive(value: true);
				unityServiceConnectionError.SetActive(value: true);
				return;
			}
			unityServiceConnection.SetActive(value: true);
			unityServiceConnectionError.SetActive(value: false);
		}
	}

	private void OnGameReload()
	{
		// A reload throws away any pending blocks, so an ID still registered here is logged before
		// the set is emptied.
		if (_blockOpenIds.Count > 0)
		{
			ADVRLogger.LogError("Clearing _blockOpenIds but the collection isn't empty!");
		}
		_blockOpenIds.Clear();
	}

	public void OpenMainMenu()
	{
		if (_blockOpenIds.Count > 0)
		{
			AudioManager.INSTANCE.PlaySoundLocal("error", GI.playerHeadset.position);
		}
		else
		{
			// Monke movement is switched off while the menu is open. CloseMainMenu switches it
			// back on if the setting is still enabled.
			if (settingsObject.IsUsingMonkeMovement())
			{
				GI.playerController.SetMonkeMovement(monkeMovement: false);
			}
			if (!ES3.Load("first_time_setup_done", defaultValue: false, GI.e3Settings))
			{
				firstTimeSetup.SetActive(value: true);
				firstTimeSetup.GetComponent<UIMainMenuFirstTimeSetup>().SetupFirstTimeSetup();
			}
			else
			{
				firstTimeSetup.SetActive(value: false);
			}
			Button saveSlotButton = buttonSaveSlot.GetComponent<Button>();
			// Switching slots is allowed only in single player at the home base.
			saveSlotButton.interactable = GI.IsSinglePlayer() && GI.currentFloor == DUNGEON_FLOOR.HOME_BASE;
			// The slot index is zero-based, so index 0 shows as "Save Slot 1".
			saveSlotButton.GetComponentInChildren<TextMeshProUGUI>().text = "Save Slot " + (SaveGameHandler.GetLastUsedSlotIndex() + 1) + "\n<size=80%>(" + GameHandler.INSTANCE.GetFormattedTotalGameProgress() + ")";
			if (GI.debugSettings.debugVersionCode.Length > 0)
			{
				versionCode.text = GameHandler.GetGameVersionString() + " " + GameHandler.INSTANCE.debugSettings.debugVersionCode + " (dev build)";
			}
			else
			{
				versionCode.text = GameHandler.GetGameVersionString();
			}
			_lastUsedScreen = GI.playerController.networkedPlayerCurrentScreen;
			GI.playerController.networkedPlayerCurrentScreen = PlayerController.PLAYER_CURRENT_SCREEN.IN_MAIN_MENU;
			GI.playerController.useGravity = false;
			// Continue buttons appear only at the home base and only for a run saved in slot 0,
			// which is the slot ContinueLastRun loads.
			continueLastRunButtonDungeon.SetActive(RunSaveManager.DoesDungeonSaveExist(0) && GI.currentFloor == DUNGEON_FLOOR.HOME_BASE);
			continueLastRunButtonArena.SetActive(RunSaveManager.DoesArenaSaveExist(0) && GI.currentFloor == DUNGEON_FLOOR.HOME_BASE);
			continueRunsLayout.SetActive(continueLastRunButtonArena.activeSelf || continueLastRunButtonDungeon.activeSelf);
			if (GI.currentFloor == DUNGEON_FLOOR.HOME_BASE && !_enteredOnceThisSession)
			{
				startRunButtonText.text = LocalizationInterpreter.GetTranslation("start_new_run");
			}
			else
			{
				startRunButtonText.text = LocalizationInterpreter.GetTranslation("continue");
			}
			inMainMenu = true;
			// On the first entry the player is returned to the preferred spawn point. On later
			// entries they return to where the rig is now.
			if (_enteredOnceThisSession)
			{
				_lastFaceDir = GI.playerHeadset.eulerAngles.y;
				_lastSavedPosition = GI.cameraRig.position;
			}
			else
			{
				_lastFaceDir = GI.GetPreferredSpawnLocationYaw();
				_lastSavedPosition = GI.GetPreferredSpawnLocation();
			}
			_offsetOfPlayerInCameraRig = GI.cameraRig.InverseTransformPoint(GI.playerHeadset.position);
			// Y is zeroed so that only horizontal movement within the rig is corrected when the
			// menu closes.
			_offsetOfPlayerInCameraRig.y = 0f;
			base.transform.eulerAngles = new Vector3(0f, 0f, 0f);
			GI.FaceInDir(base.transform.eulerAngles.y);
			int playerId = GI.networkHandler.GetNetworkRunner().LocalPlayer.PlayerId;
			// Each local player ID gets its own height. For example, PlayerId 2 places the menu
			// 250 + 100 × 2 = 450 units above the saved position.
			base.transform.position = _lastSavedPosition + new Vector3(0f, 250f + 100f * (float)playerId, 0f);
			GI.TeleportTo(base.transform.position + Vector3.up * 0.01f, true);
			GI.ChangePlayerMoveSpeed(0f);
			GI.playerController.SetUIPointerLength(5f);
			GI.playerController.RegisterForUiPointer("UIMainMenu");
			base.gameObject.SetActive(value: true);
		}
	}

	public void RegisterForUiPointer()
	{
		GI.playerController.RegisterForUiPointer("UIMainMenu");
	}

	public void UnregisterForUiPointer()
	{
		GI.playerController.UnregisterForUiPointer("UIMainMenu");
	}

	/// <summary>
	/// Places the menu again with the same height formula, using the current local PlayerId. The
	/// teleport lift here is 0.1 instead of the 0.01 used on open.
	/// </summary>
	public void RefreshUniquePosition()
	{
		int playerId = GI.networkHandler.GetNetworkRunner().LocalPlayer.PlayerId;
		base.transform.position = _lastSavedPosition + new Vector3(0f, 250f + 100f * (float)playerId, 0f);
		GI.TeleportTo(base.transform.position + Vector3.up * 0.1f, true);
	}

	/// <summary>
	/// Toggles each mod listed in brokenMods, then forces a game reload.
	/// </summary>
	public void DisableAndFixBrokenMods()
	{
		foreach (ModLoader.Mod brokenMod in GI.modLoader.brokenMods)
		{
			brokenMod.ToggleMod();
		}
		GI.ForceReloadGame(true);
	}

	public void ResetEnteredOnceThisSession()
	{
		_enteredOnceThisSession = false;
	}

	/// <summary>
	/// Leaves the menu by loading the run saved in slot 0. Unlike CloseMainMenu, it skips the
	/// return teleport, the gravity restore and the intro effects.
	/// </summary>
	public void ContinueLastRun(bool arena)
	{
		inMainMenu = false;
		_enteredOnceThisSession = true;
		if (arena)
		{
			GI.runSaveManager.LoadRunArena(0);
		}
		else
		{
			GI.runSaveManager.LoadRunDungeon(0);
		}
		GI.ChangePlayerMoveSpeed(GI.playerLiving.MoveSpeed.GetValueFloat());
		GI.playerController.UnregisterForUiPointer("UIMainMenu");
		base.gameObject.SetActive(value: false);
	}

	public void RequestMicPermissions()
	{
	}

	/// <summary>
	/// The decision flag is saved whatever the choice. Choice 0 keeps the current saves. Any other
	/// value renames every file whose name contains both "mp" and "AncientSave", deletes the cached
	/// save and reloads.
	/// </summary>
	public void OnMPBetaSaveFileDecision(int i)
	{
		ES3.Save("mp_beta_save_upgrade_check", value: true, GI.e3Settings);
		if (i == 0)
		{
			ADVRLogger.Log("Continue using mp beta saves!");
			return;
		}
		ADVRLogger.Log("Reverting back to pre mp beta saves!");
		foreach (string item in from x in ES3.GetFiles(Application.persistentDataPath)
			where x.Contains("mp") && x.Contains("AncientSave")
			select x)
		{
			ES3.RenameFile(item, item.Replace("AncientSave", "unused_save"));
		}
		ES3.DeleteFile(GI.currentlyCachedSaveFileName);
		GI.currentlyCachedSaveFileName = "none";
		GI.ForceReloadGame(true);
	}

	public void CloseMainMenu()
	{
		if (!_enteredOnceThisSession)
		{
			AudioManager.INSTANCE.PlaySoundLocal("start_sting_short", base.transform.position);
		}
		inMainMenu = false;
		GI.playerController.networkedPlayerCurrentScreen = _lastUsedScreen;
		if (settingsObject.IsUsingMonkeMovement())
		{
			GI.playerController.SetMonkeMovement(monkeMovement: true);
		}
		if (GI.currentFloor == DUNGEON_FLOOR.HOME_BASE)
		{
			GI.InvokeModdingEvent(GI.e_onSpawnInHomeBase);
			AudioManager.INSTANCE.CrossFadeMusicTo(AudioManager.INSTANCE.homebaseMusic, 1.25f);
		}
		// vector2 is the change in the headset's horizontal offset inside the rig since the menu
		// opened. With (0.3, 0, 0) at open and (0.5, 0, 0) now, vector2 is (-0.2, 0, 0), so the
		// target moves 0.2 along x from the saved position.
		Vector3 vector = GI.cameraRig.InverseTransformPoint(GI.playerHeadset.position);
		vector.y = 0f;
		Vector3 vector2 = _offsetOfPlayerInCameraRig - vector;
		GI.FaceInDir(_lastFaceDir);
		// A living player is lifted by 0.1 units. A dead player is placed exactly at the target
		// and also gets no gravity below.
		GI.TeleportTo(_lastSavedPosition - vector2 + ((!GI.playerLiving.isDead) ? (Vector3.up * 0.1f) : Vector3.zero), false);
		// Move speed comes back only when the inventory is closed. If the inventory is open, its
		// stat screen is opened again instead.
		if (!GI.inventory.IsInventoryOpen())
		{
			GI.ChangePlayerMoveSpeed(GI.playerLiving.MoveSpeed.GetValueFloat());
		}
		GI.playerController.UnregisterForUiPointer("UIMainMenu");
		if (GI.inventory.IsInventoryOpen())
		{
			GI.inventory.OpenStatScreen();
		}
		if (!GI.playerLiving.isDead)
		{
			GI.playerController.useGravity = true;
		}
		base.gameObject.SetActive(value: false);
		// The coroutine runs on GI because this object has just been deactivated, and Unity cannot
		// start a coroutine on an inactive object.
		if (!_enteredOnceThisSession)
		{
			GI.playerLiving.playerHitEffect.FadeScreen(true, 9999f);
			GI.StartCoroutine(FadeScreenBackInDelayed());
		}
		// This is set only after the first-entry checks above, so the sting and fade happen once
		// per session unless ResetEnteredOnceThisSession is called.
		_enteredOnceThisSession = true;
		CheckUnlockMessages();
	}

	public void MultiplayerGatingCheck()
	{
	}

	/// <summary>
	/// Marks the rate-us button as pressed in the settings save.
	/// </summary>
	public void OpenRateUsQuest()
	{
		OpenOculusStorePage();
		ES3.Save("has_pressed_rate_us_button", value: true, GI.e3Settings);
	}

	public static void OpenOculusStorePage()
	{
	}

	/// <summary>
	/// The intro screen is created only once ever, far from the play area at (1000, 1000, 1000).
	/// The hard-mode hint fires only when TotalWins is exactly 3, so a player who first closes the
	/// menu with more wins never sees it.
	/// </summary>
	private void CheckUnlockMessages()
	{
		if (!ES3.Load("has_seen_intro_sequence", defaultValue: false, GI.e3Settings))
		{
			GI.playerLiving.playerHitEffect.FadeScreen(true, 9999f);
			Object.Instantiate(introductionScreen, Vector3.one * 1000f, Quaternion.identity);
			ES3.Save("has_seen_intro_sequence", value: true, GI.e3Settings);
		}
		if (GI.playerLiving.TotalWins == 3 && !ES3.Load("has_seen_hard_mode_hint", defaultValue: false, GI.e3Settings))
		{
			GI.ShowMessageInWorld(LocalizationInterpreter.GetTranslation("popup_unlocked_hard_mode"));
			ES3.Save("has_seen_hard_mode_hint", value: true, GI.e3Settings);
		}
	}

	public void JoinDiscord()
	{
		Application.OpenURL("https://discord.gg/exampleinvite");
	}

	/// <summary>
	/// Brings back the view hidden by CloseMainMenu's first-entry fade: it waits 0.5 seconds, then
	/// fades back in over 0.9 seconds.
	/// </summary>
	private IEnumerator FadeScreenBackInDelayed()
	{
		yield return new WaitForSeconds(0.5f);
		GI.playerLiving.playerHitEffect.FadeScreen(false, 0.9f);
	}

	private void Update()
	{
		if (unityServiceConnection.activeSelf)
		{
			if (AuthenticationHandler.IsInitialized)
			{
				unityServiceConnection.SetActive(value: false);
			}
			else if (AuthenticationHandler.HasInitializationFailed)
			{
				unityServiceConnection.SetActive(value: true);
				unityServiceConnectionError.SetActive(value: true);
				if (AuthenticationHandler.InitializationErrorMessage != null)
				{
					unityServiceConnectionErrorText.text = AuthenticationHandler.InitializationErrorMessage;
				}
			}
		}
		btnPlayMultiplayer.interactable = AuthenticationHandler.IsInitialized && GI.currentFloor == DUNGEON_FLOOR.HOME_BASE;
		// Secondary velocity is cleared every frame. Every 50th frame, a player in the menu who is
		// more than 1.5 units from it is teleported back.
		if (GI.initialized && (bool)GI.playerController)
		{
			GI.playerController.SetSecondaryVelocity(Vector3.zero);
			if (Time.frameCount % 50 == 0 && inMainMenu && (GI.playerController.transform.position - base.transform.position).magnitude > 1.5f)
			{
				GI.TeleportTo(base.transform.position + Vector3.up * 0.01f, true);
			}
		}
	}
}
