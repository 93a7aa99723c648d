using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using TMPro;
using UnityEngine;

/// <summary>
/// Home base panel that prepares a run of one game mode: every player picks a weapon combo here,
/// saved runs of the mode can be continued (ContinueSavedRunUI), and the start button begins a new
/// run on every peer with the same world generation config.
/// </summary>
public abstract class UIPrepareBase : NetworkBehaviour
{
    private static readonly List<UIPrepareBase> _panels = new();

    [Header("Run Preparation")]
    public SavedGameMode associatedGameMode = SavedGameMode.RegularDungeon;
    public Transform weaponComboLayout;
    public GameObject prefabWeaponComboButton;
    public Transform continueSavedRunLayout;
    public GameObject prefabContinueSavedRun;
    public RectTransform hoverInfo;

    /// <summary>Set once a run is being started or loaded from this panel; it locks all panels.</summary>
    public bool PressedStart { get; set; }

    public GameHandler GI => GameHandler.INSTANCE;

    /// <summary>The weapon combo id each player picked.</summary>
    private readonly Dictionary<PlayerRef, string> _selectedCombos = new();

    public static bool HasAnyPanelPressedStart() => _panels.Any(p => p && p.PressedStart);

    public bool AllPlayersReady =>
        GI.debugSettings.PlayerAlwaysReadyInRunPreparation || GI.GetAllPlayers().All(p => _selectedCombos.ContainsKey(p.spawnedPlayerId));

    public override void Spawned()
    {
        _panels.Add(this);
        GI.AfterPlayerJoined += OnPlayerJoined;
        GI.PlayerLeft += OnPlayerLeft;
        GI.GameReloaded += OnGameReloaded;
        GI.EnsureGameHandlerInitialized(RefreshPreparation);
    }

    private void OnDestroy()
    {
        _panels.Remove(this);
        if (!GameHandler.INSTANCE) return;
        GI.AfterPlayerJoined -= OnPlayerJoined;
        GI.PlayerLeft -= OnPlayerLeft;
        GI.GameReloaded -= OnGameReloaded;
    }

    /// <summary>Back in the home base after a run: the panel can start again.</summary>
    private void OnGameReloaded()
    {
        PressedStart = false;
        RefreshContinueSavedRunButtons();
    }

    private void RefreshPreparation()
    {
        if (weaponComboLayout && prefabWeaponComboButton)
        {
            weaponComboLayout.DestroyChildren();
            foreach (var combo in GI.weaponComboInterpreter.weaponCombosOnDisk.Where(c => c.showInPreparationScreen).OrderBy(c => c.orderInUI))
                Instantiate(prefabWeaponComboButton, weaponComboLayout).GetComponent<RunPreparationUI_ButtonSelectWeapon>().ApplyWeaponInfos(combo);
            // Debug sessions (e.g. auto start) begin with the configured combo picked.
            var buttons = GetWeaponButtons();
            if (GI.debugSettings.enabled && GI.weaponComboInterpreter.currentSelectedWeaponCombo == null && GI.debugSettings.WeaponIdToEquip < buttons.Length)
                buttons[GI.debugSettings.WeaponIdToEquip].OnButtonPress();
        }
        AnnounceLocalSelection();
        RefreshContinueSavedRunButtons();
    }

    /// <summary>Tells every peer which combo the local player currently has selected.</summary>
    private void AnnounceLocalSelection()
    {
        var combo = GI.weaponComboInterpreter.currentSelectedWeaponCombo;
        if (combo != null && Object != null) RpcUpdateRunInformationAll(combo.id, Runner.LocalPlayer);
    }

    private void OnPlayerJoined(PlayerRef player)
    {
        AnnounceLocalSelection();
        RefreshContinueSavedRunButtons();
    }

    private void OnPlayerLeft(PlayerRef player)
    {
        _selectedCombos.Remove(player);
        RefreshSelectedWeapons();
    }

    [Rpc(RpcSources.All, RpcTargets.All)]
    public void RpcUpdateRunInformationAll(string weaponComboId, PlayerRef player)
    {
        _selectedCombos[player] = weaponComboId;
        RefreshSelectedWeapons();
    }

    private void RefreshSelectedWeapons()
    {
        var buttons = GetWeaponButtons();
        foreach (var button in buttons) button.ClearPlayersThatSelected();
        foreach (var selection in _selectedCombos)
        {
            var player = GI.GetPlayerById(selection.Key);
            var button = buttons.FirstOrDefault(b => b.weaponCombo?.id == selection.Value);
            if (player != null && button) button.AddPlayerThatSelected(player);
        }
        foreach (var savedRun in GetComponentsInChildren<ContinueSavedRunUI>()) savedRun.UpdateAvailableState();
    }

    private RunPreparationUI_ButtonSelectWeapon[] GetWeaponButtons() => GetComponentsInChildren<RunPreparationUI_ButtonSelectWeapon>(true);

    /// <summary>
    /// Shows only the combos whose ids are allowed (all for none given) and returns how many of them
    /// are unlocked; optionally selects the first of those when the current pick is not among them.
    /// </summary>
    public int ToggleWeaponComboButtons(string[] allowedComboIds, bool selectFirstAllowed)
    {
        RunPreparationUI_ButtonSelectWeapon first = null;
        int available = 0;
        bool currentAllowed = false;
        foreach (var button in GetWeaponButtons())
        {
            if (button.weaponCombo == null) continue;
            bool allowed = allowedComboIds == null || allowedComboIds.Length == 0 || allowedComboIds.Contains(button.weaponCombo.id);
            button.gameObject.SetActive(allowed);
            if (!allowed || !button.weaponCombo.IsUnlocked()) continue;
            available++;
            if (first == null) first = button;
            currentAllowed |= button.weaponCombo == GI.weaponComboInterpreter.currentSelectedWeaponCombo;
        }
        if (selectFirstAllowed && first != null && !currentAllowed) first.OnButtonPress();
        return available;
    }

    public bool CanStartRun(out string reason)
    {
        reason = null;
        if (!GI.initialized || HasAnyPanelPressedStart()) return false;
        if (!GI.IsMasterClient())
        {
            reason = LocalizationInterpreter.GetTranslation("run_preparation_only_host_can_start", "Only the host can start the run.");
            return false;
        }
        if (!AllPlayersReady)
        {
            reason = LocalizationInterpreter.GetTranslation("saved_runs_cant_continue_not_all_players_ready");
            return false;
        }
        return true;
    }

    /// <summary>The start button: starts a new run when allowed and a save slot is free.</summary>
    public void OnStartClick()
    {
        if (!CanStartRun(out string reason))
        {
            if (!string.IsNullOrEmpty(reason)) GI.ShowMessageInWorld(reason);
            return;
        }
        // With a single slot a new run replaces the saved one; with more, one must be free.
        if (RunSaveManager.GetTotalSlotCount() != 1 && !RunSaveManager.HasSlotAvailable(associatedGameMode))
        {
            GI.ShowMessageInWorld(LocalizationInterpreter.GetTranslation("saved_runs_cant_start_mp_all_slots_occupied"));
            return;
        }
        StartRun((byte)associatedGameMode, IsHardMode());
    }

    /// <param name="_runType">The SavedGameMode of the run.</param>
    /// <param name="_forceEncodedConfig">A world generation config to use instead of a new one.</param>
    public virtual void StartRun(byte _runType, bool _hardMode, string _forceEncodedConfig = null)
    {
        PressedStart = true;
        string customSeed = GetCustomSeed();
        bool forced = !string.IsNullOrWhiteSpace(_forceEncodedConfig);
        string config = forced ? _forceEncodedConfig : CreateEncodedConfig(_hardMode, customSeed);
        RpcStartRunAll(_runType, _hardMode, !forced && !string.IsNullOrWhiteSpace(customSeed), GetStartFloor(), config);
    }

    private string CreateEncodedConfig(bool hardMode, string customSeed)
    {
        var debug = GI.debugSettings;
        DUNGEON_FLOOR floor = GetStartFloor();
        WorldGenConfig config;
        if (debug.UseStaticSeed == GameHandler.DebugSettings.STATIC_SEED_TYPE.FULL_ENCODED_SEED && debug.StaticEncodedConfig != null)
            config = WorldGenConfig.Decode(debug.StaticEncodedConfig);
        else if (debug.UseStaticSeed == GameHandler.DebugSettings.STATIC_SEED_TYPE.ONLY_INTEGER_SEED && debug.StaticEncodedConfig != null)
            config = WorldGenConfig.CreateFromCurrentState(WorldGenConfig.Decode(debug.StaticEncodedConfig).seed, floor);
        else if (!string.IsNullOrWhiteSpace(customSeed))
            // A shared full config (Encode's "a|b|..." form) is used as given; anything else is a seed.
            config = customSeed.Contains('|') ? WorldGenConfig.Decode(customSeed) : WorldGenConfig.CreateFromCurrentState(ParseSeed(customSeed.Trim()), floor);
        else
            config = WorldGenConfig.CreateFromCurrentState(Random.Range(int.MinValue, int.MaxValue), floor);

        if (hardMode && SupportsRunModifiers())
            config.runModifiers = GI.runModifierInterpreter.runModifiersOnDisk.Where(m => m.CurrentLevel > 0).Select(m => m.ToSavedRunModifier()).ToArray();
        return config.Encode();
    }

    /// <summary>A number is the seed itself; any other text (e.g. a shared seed word) is hashed.</summary>
    private static int ParseSeed(string customSeed) =>
        int.TryParse(customSeed, out int seed) ? seed : Util.GetDeterministicStringHash(customSeed);

    [Rpc(RpcSources.All, RpcTargets.All)]
    private void RpcStartRunAll(byte runType, bool hardMode, bool seededRun, DUNGEON_FLOOR floor, string encodedConfig)
    {
        PressedStart = true;
        // Runs on GameHandler: this panel is removed with the home base during the routine.
        GI.StartCoroutine(StartRunRoutine(GI, (SavedGameMode)runType, hardMode, seededRun, floor, encodedConfig));
    }

    private static IEnumerator StartRunRoutine(GameHandler gi, SavedGameMode gameMode, bool hardMode, bool seededRun, DUNGEON_FLOOR floor, string encodedConfig)
    {
        var generator = gi.worldGeneratorList?.FirstOrDefault(x => x.worldGeneratorFloor == floor);
        if (generator == null)
        {
            ADVRLogger.LogError("No world generator for start floor " + floor + "!");
            yield break;
        }

        if (gi.IsMasterClient())
        {
            if (gi.IsMultiPlayer()) gi.networkHandler.SetMultiplayerRoomOpen(false);
            if (RunSaveManager.GetTotalSlotCount() == 1 && RunSaveManager.DoesSavedRunExist(gameMode, 0))
                RunSaveManager.RemoveSavedRun(gameMode, 0);
            if (gi.runSaveManager.HasInvalidSaveSlot()) gi.runSaveManager.TrySetFirstFreeSlot(gameMode);
        }

        gi.playerLiving.playerHitEffect.FadeScreen(true, 2f);
        yield return new WaitForSeconds(0.5f);

        gi.IN_SEEDED_RUN = seededRun;
        gi.playerLiving.inHardMode = hardMode;
        if (hardMode) gi.runModifierInterpreter.RegisterRunModifiers(WorldGenConfig.Decode(encodedConfig, false));

        // Equip the picked combo and register the bought upgrades and the combo's augments, as a loaded run does.
        var combo = gi.weaponComboInterpreter.currentSelectedWeaponCombo;
        if (combo != null)
        {
            gi.inventory.ApplyWeaponCombo(combo);
            combo.Execute("onWeaponComboSelected");
            gi.mainMenu.settingsObject.RefreshWeaponSettings();
            foreach (var slot in combo.augmentSlots)
                gi.progressHandler.GetProgressById(slot.EquippedAugmentId)?.RegisterEvents();
        }
        foreach (var progress in gi.progressHandler.progressesOnDisk)
            if ((progress.npcId == "acolyte" && progress.IsBoughtByAllPlayers() && progress.registerEventsWhenBought) ||
                (!progress.IsBoughtByAllPlayers() && progress.registerEventsWhenNotBought))
                progress.RegisterEvents();

        gi.currentFloor = floor;
        gi.playerLiving.startFloor = floor;
        gi.currentWorldGenerator = generator;
        foreach (var worldGenerator in gi.worldGeneratorList) worldGenerator.gameObject.SetActive(worldGenerator == generator);
        gi.playerController.networkedPlayerCurrentScreen = PlayerController.PLAYER_CURRENT_SCREEN.IN_DUNGEON;

        WorldGeneratorEvolved.GLOBAL_TILE_GRID.Clear();
        combo?.Execute("onRunStart");
        gi.StartCoroutine(gi.StartFirstTimeHints(generator, encodedConfig));
        gi.InvokeRunStarted();

        // The generator teleports the player into the start room; the home base goes once it is done.
        yield return new WaitUntil(() => generator.hasFinishedGeneration);
        gi.itemHighlightInfoLeft.ResetInfo();
        gi.itemHighlightInfoRight.ResetInfo();
        if (gi.homeBaseObject) gi.homeBaseObject.SetActive(false);
        if (HomebaseNetworkedObjects.INSTANCE) HomebaseNetworkedObjects.INSTANCE.DestroyHomebaseNetworkObjects();
        gi.playerLiving.playerHitEffect.FadeScreen(false, 2f);
    }

    /// <summary>Shows the panel's hover text at the position; null text hides it.</summary>
    public void ShowHoverInfo(Vector3 position, string text)
    {
        if (text == null)
        {
            DisableHoverInfo();
            return;
        }
        if (!hoverInfo) return;
        hoverInfo.gameObject.SetActive(true);
        hoverInfo.position = position;
        var label = hoverInfo.GetComponentInChildren<TMP_Text>(true);
        if (label) label.text = text;
    }

    public void DisableHoverInfo()
    {
        if (hoverInfo) hoverInfo.gameObject.SetActive(false);
    }

    /// <summary>One ContinueSavedRunUI per saved run of this panel's mode.</summary>
    public void RefreshContinueSavedRunButtons()
    {
        if (!continueSavedRunLayout || !prefabContinueSavedRun) return;
        continueSavedRunLayout.DestroyChildren();
        for (int slot = 0; slot < RunSaveManager.GetTotalSlotCount(); slot++)
        {
            if (!DoesSaveSlotExist(slot)) continue;
            var savedRun = Instantiate(prefabContinueSavedRun, continueSavedRunLayout).GetComponent<ContinueSavedRunUI>();
            savedRun.GameMode = associatedGameMode;
            savedRun.SaveSlotIndex = slot;
            savedRun.RunPrepareScreen = this;
            savedRun.UpdateAvailableState();
        }
    }

    protected virtual bool DoesSaveSlotExist(int slotIndex) => RunSaveManager.DoesSavedRunExist(associatedGameMode, slotIndex);

    protected virtual bool IsHardMode() => false;

    protected virtual bool SupportsRunModifiers() => true;

    /// <summary>The seed text entered on the panel, or null for a random seed.</summary>
    protected virtual string GetCustomSeed() => null;

    protected abstract DUNGEON_FLOOR GetStartFloor();

    /// <summary>The debug start floor when debug settings are on, else the given floor.</summary>
    protected DUNGEON_FLOOR GetStartFloorWithDebugOptions(DUNGEON_FLOOR floor) => GI.debugSettings.enabled ? GI.debugSettings.StartFloor : floor;
}
