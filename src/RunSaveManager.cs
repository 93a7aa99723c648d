/*
 * Saves, loads and migrates game runs for single and multiplayer sessions, storing each run
 * through ES3 under a key built from a mode prefix and a slot number. To save, the master client
 * builds a SavedRun, which holds mode-specific global data and one SavedPlayerInformation per
 * player. It creates its own record directly, asks every other player for theirs, and waits up to
 * 15 seconds for the replies to fill _awaitingNetworkedSaveFile. It then writes the result under
 * the current slot and can also broadcast the whole run for other players to cache. To load, the
 * host reads a SavedRun, starts its own load coroutine and sends each other connected player its
 * own record plus the global data in a length-prefixed packet. Every client then runs a staged
 * coroutine that rebuilds the weapon, relics, stats, dungeon and mode state, staying in step with
 * the others through a shared load-stage counter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AOT;
using Fusion;
using Fusion.Sockets;
using static RoomCreator;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.SceneManagement;

public partial class RunSaveManager : MonoBehaviour
{
    /// <summary>
    /// Slot counts returned by GetTotalSlotCount; FindFirstFreeSlot scans indices from 0 up to the
    /// count minus one, so multiplayer uses slots 0 and 1 and single player only slot 0.
    /// </summary>
    public const int ALLOWED_MULTIPLAYER_SLOTS = 2;
    public const int ALLOWED_SINGLEPLAYER_SLOTS = 1;
    /// <summary>
    /// Sentinel meaning no slot has been chosen; HasValidSaveSlot and HasInvalidSaveSlot compare
    /// against it, and FindFirstFreeSlot returns it when every slot already has a save.
    /// </summary>
    const int _invalidSaveSlotIndex = -1;
    /// <summary>
    /// Slot the current run is saved to and deleted from; SetSaveSlotIndex or a successful load
    /// from disk sets it, and OnGameReloaded resets it to the sentinel.
    /// </summary>
    int _currentSaveSlotIndex = _invalidSaveSlotIndex;
    /// <summary>
    /// Byte widths used by SerializeSavedRun and DeserializeSavedRun: a 4-byte length before each
    /// payload and a single trailing byte for the game mode.
    /// </summary>
    const int _int32ByteCount = 4;
    const int _int8ByteCount = 1;
    
    // Prefixes
    public const string PREFIX_RUN_SAVE = "saved_run";
    /// <summary>
    /// Mode prefixes for the current key scheme; GetSavePrefix appends "_" or "_mp_" and the slot,
    /// so PREFIX_RUN_SAVE in slot 1 becomes "saved_run_1" in single player and "saved_run_mp_1"
    /// otherwise.
    /// </summary>
    public const string PREFIX_ARENA_SAVE = "saved_arena";
    public const string PREFIX_CHALLENGE_SAVE = "saved_challenge";
    
    // Legacy keys
    public const string LEGACY_SAVED_RUN_PREFIX = "saved_run_"; 
    /// <summary>
    /// Legacy prefixes are joined directly to the legacy key names below, for example
    /// "saved_arena_" plus "wave" gives "saved_arena_wave", which is what UpgradeSavedRun reads.
    /// </summary>
    public const string LEGACY_SAVED_ARENA_RUN_PREFIX = "saved_arena_"; 
    /// <summary>
    /// These equal the mode prefix joined with "player" or "pickup_list", the same keys
    /// UpgradeSavedRun builds from the prefix for the player record and the relic list.
    /// </summary>
    public const string LEGACY_SAVED_RUN_PLAYER_PREFIX = "saved_run_player"; 
    public const string LEGACY_SAVED_ARENA_RUN_PLAYER_PREFIX = "saved_arena_player"; 
    public const string LEGACY_SAVED_RUN_PICKUP_LIST_PREFIX = "saved_run_pickup_list"; 
    public const string LEGACY_SAVED_ARENA_RUN_PICKUP_LIST_PREFIX = "saved_arena_pickup_list"; 
    /// <summary>
    /// Key names that follow a legacy mode prefix; UpgradeSavedRun reads them and
    /// DeleteLegacySavedRunKeys removes them through _legacySavedRunKeys.
    /// </summary>
    const string _legacyDungeonFloorKey = "DUNGEON_FLOOR";
    const string _legacyPickupListKey = "pickup_list";
    const string _legacyWeaponComboKey = "weapon_combo";
    const string _legacyUsableIdKey = "saved_usable_id";
    const string _legacyUsableChargeKey = "saved_usable_charge";
    const string _legacySavedPlayerKey = "player";
    const string _legacyInventorySlot1Key = "inventory_slot_1";
    const string _legacyInventorySlot2Key = "inventory_slot_2";
    const string _legacyEncodedWorldConfigKey = "encoded_config";
    const string _legacyArenaWaveKey = "wave";
    const string _legacyArenaWaveGuidKey = "wave_guid";
    const string _legacyArenaCurrentKillsKey = "current_kills";
    const string _legacyArenaRuntimeValuesKey = "runtime_values";
    /// <summary>
    /// These two keys carry no mode prefix, so both legacy modes share them;
    /// UpgradeForMultiplayerSavedRuns deletes them once, after both upgrades have read what they
    /// need.
    /// </summary>
    const string _legacyFoundGhostEventSaveFileId = "saved_run_special_event_found";
    const string _legacyJournalPagesFoundSaveFileId = "special_event_graph_journal_pages_found_this_run";

    /// <summary>
    /// Arena object-state keys, also unprefixed; the arena upgrade copies them into ArenaRunData,
    /// and UpgradeForMultiplayerSavedRuns deletes them afterwards.
    /// </summary>
    const string _legacyArenaLockedDoorsKey = "saved_arena_locked_doors_state";
    const string _legacyArenaChestsKey = "saved_arena_chests_state";
    const string _legacyArenaUpgradesKey = "saved_arena_upgrades_state";

    /// <summary>
    /// A legacy modifier level is stored under the modifier id plus this suffix, for example
    /// "modifier_queasy" plus "_current_lvl" gives "modifier_queasy_current_lvl".
    /// </summary>
    const string _legacyRunModifierSuffix = "_current_lvl";
    const string _legacyModifierBleedingKey = "modifier_bleeding";
    const string _legacyModifierClumsyKey = "modifier_clumsy";
    const string _legacyModifierDisorientedKey = "modifier_disoriented";
    const string _legacyModifierFeebleKey = "modifier_feeble";
    const string _legacyModifierFeverishgKey = "modifier_feverish";
    const string _legacyModifierOdiousKey = "modifier_odious";
    const string _legacyModifierPerfumedKey = "modifier_perfumed";
    const string _legacyModifierQueasyKey = "modifier_queasy";
    
    /// <summary>
    /// ConvertLegacyRunModifiers looks up each of these ids in the run modifier interpreter, and
    /// UpgradeForMultiplayerSavedRuns deletes each one's unprefixed level key.
    /// </summary>
    static readonly string[] _legacyRunModifierIds =
    {
        _legacyModifierBleedingKey, _legacyModifierClumsyKey, _legacyModifierDisorientedKey,
        _legacyModifierFeebleKey, _legacyModifierFeverishgKey, _legacyModifierOdiousKey,
        _legacyModifierPerfumedKey, _legacyModifierQueasyKey
    };

    /// <summary>
    /// Every key that DeleteLegacySavedRunKeys removes after putting the mode prefix in front of
    /// it; the modifier level keys appear here with their suffix, so their prefixed forms are
    /// deleted too, on top of the unprefixed deletes in UpgradeForMultiplayerSavedRuns.
    /// </summary>
    static readonly string[] _legacySavedRunKeys = new [] {
        _legacyDungeonFloorKey, _legacyPickupListKey, _legacyWeaponComboKey, _legacyUsableIdKey, _legacyUsableChargeKey,
        _legacySavedPlayerKey, _legacyInventorySlot1Key, _legacyInventorySlot2Key, _legacyEncodedWorldConfigKey, _legacyArenaWaveKey,
        _legacyArenaWaveGuidKey, _legacyArenaCurrentKillsKey, _legacyArenaRuntimeValuesKey,

        _legacyModifierBleedingKey + _legacyRunModifierSuffix, _legacyModifierClumsyKey + _legacyRunModifierSuffix, 
        _legacyModifierDisorientedKey + _legacyRunModifierSuffix, _legacyModifierFeebleKey + _legacyRunModifierSuffix, 
        _legacyModifierFeverishgKey + _legacyRunModifierSuffix, _legacyModifierOdiousKey + _legacyRunModifierSuffix,
        _legacyModifierPerfumedKey + _legacyRunModifierSuffix, _legacyModifierQueasyKey + _legacyRunModifierSuffix
    };

    /// <summary>
    /// Stat names whose legacy dictionaries are stored under prefix + name + "_addends" and prefix
    /// + name + "_multipliers"; the upgrade copies them into StatAddends and StatMultipliers and
    /// then deletes both keys.
    /// </summary>
    static readonly string[] _legacySavedRunStatKeys = new[]
    {
        "swordDamage", "knifeDamage",
        "swordCritChance", "knifeCritChance",
        "critDamage", "luck",
        "evasionChance", "shopDiscount",
        "moveSpeed", "mortality"
    };
    
    // Network cmds.
    static readonly ReliableKey _loadSavedGameKey = ReliableKey.FromULongs(512352, 11111);
    /// <summary>
    /// OnNetworkDataReceived routes reliable data by these keys: the load key carries one player's
    /// packet from SerializeSavedRun, the cached key a whole serialized SavedRun, and the
    /// player-save key a single SavedPlayerInformation.
    /// </summary>
    static readonly ReliableKey _cachedSavedGameKey = ReliableKey.FromULongs(31236346, 78129461);
    public static readonly ReliableKey NetworkedPlayerSaveGameKey = ReliableKey.FromULongs(12412948, 23529083852);

    /// <summary>
    /// Every network payload here is serialized and deserialized with these Gzip settings, so
    /// sender and receiver must both use this same instance to read each other's bytes.
    /// </summary>
    static readonly ES3Settings _networkDataSettings = new ES3Settings(false) { compressionType = ES3.CompressionType.Gzip };

    /// <summary>
    /// Set by every LoadRun and read-and-cleared by ShouldSkipAutoSave, so after each load only the
    /// first auto-save check returns true.
    /// </summary>
    bool _skipNextAutoSave;
    NetworkHandler _networkHandler;
    /// <summary>
    /// Handle of the running save coroutine; while it is non-null, IsSaving is true and
    /// SaveRunForCurrentMode refuses to start another save.
    /// </summary>
    Coroutine _saveRoutine;
    /// <summary>
    /// SaveRunRoutine sets this at its end; SaveRun reads it right after StartCoroutine to learn
    /// whether the routine already finished before returning.
    /// </summary>
    bool _saveFinished;
    /// <summary>
    /// A whole run received from the host on the cached key; OnGameReloaded keeps it during host
    /// migration, and LoadRunFromCachedState and MigrateCachedRunUnavailablePlayerData work on it.
    /// </summary>
    SavedRun _cachedSavedRun;

    /// <summary>
    /// Set to true inside the load coroutine once the weapon and events are restored; nothing in
    /// this class sets it back to false.
    /// </summary>
    public bool wasRunLoaded = false;
    /// <summary>
    /// True from the start of the load coroutine until the end of LoadSavedRunRoutine; in arena
    /// mode LoadSavedArenaState also clears it. LoadRunFromSaveData refuses a new load while it is
    /// set.
    /// </summary>
    public bool isInLoadRoutine = false;

    /// <summary>
    /// Remote players whose record a save is waiting for: a null value means the record was
    /// requested and has not arrived yet. SaveRunRoutine fills in the nulls,
    /// ProcessNetworkedPlayerSaveGame fills in the replies, and SaveRunRoutine clears the table
    /// when done.
    /// </summary>
    readonly Dictionary<PlayerRef, SavedPlayerInformation> _awaitingNetworkedSaveFile = new ();
    
    public bool IsSaving => _saveRoutine != null;

    public event Action RunLoaded;
    
    /// <summary>
    /// Shorthand for the GameHandler singleton, which every method here uses for players,
    /// interpreters and settings.
    /// </summary>
    static GameHandler GI => GameHandler.INSTANCE;

    /// <summary>
    /// Paired with OnDisable, so the reload handler is attached only while this component is
    /// enabled.
    /// </summary>
    void OnEnable()
    {
        GI.GameReloaded += OnGameReloaded;
    }

    void OnDisable()
    {
        GI.GameReloaded -= OnGameReloaded;
    }

    /// <summary>
    /// Resets per-session save state when the game reloads: no slot, no running save, no awaited
    /// replies and no pending skip.
    /// </summary>
    void OnGameReloaded()
    {
        _currentSaveSlotIndex = _invalidSaveSlotIndex;
        _saveRoutine = null;
        _awaitingNetworkedSaveFile.Clear();
        _skipNextAutoSave = false;

        // During host migration the cached run survives the reload so it is still there for
        // LoadRunFromCachedState; otherwise it is dropped.
        if (!GI.networkHandler.IsHostMigration)
        {
            _cachedSavedRun = null;
        }
    }

    public void OnNetworkDataReceived(NetworkRunner runner, PlayerRef source, ReliableKey key, ArraySegment<byte> data)
    {
        // A client that receives its own packet from the host starts loading at once, with the
        // same guards LoadRunFromSaveData applies locally.
        if (key.Equals(_loadSavedGameKey))
        {
            (SavedPlayerInformation player, SavedRun.GlobalRunData globalData, SavedGameMode gameMode) = DeserializeSavedRun(data);
            LoadRunFromSaveData(player, globalData, gameMode);
        }
        else if (key.Equals(NetworkedPlayerSaveGameKey))
        {
            // When the host saves a run we need to send a request to all other players first, then they'll send back their data.
            // Otherwise, we won't know the current player stats of the players.
            ProcessNetworkedPlayerSaveGame(source, data);
        }
        else if (key.Equals(_cachedSavedGameKey))
        {
            // Replaces any run cached earlier; this is the data SendSavedRunToAllPlayers produces.
            ProcessCacheSavedRun(data);
        }
    }

    void ProcessCacheSavedRun(ArraySegment<byte> data)
    {
        _cachedSavedRun = SavedRun.Deserialize(data);
    }
    
    /// <summary>
    /// Matches the received record to a connected player by the account id inside the data, not by
    /// the sender, and stores it under that player's PlayerRef, replacing the null placed by
    /// SaveRunRoutine.
    /// </summary>
    void ProcessNetworkedPlayerSaveGame(PlayerRef source, ArraySegment<byte> data)
    {
        SavedPlayerInformation savedPlayer = ES3.Deserialize<SavedPlayerInformation>(data.ToArray(), _networkDataSettings);
        PlayerRef playerRef = PlayerRef.Invalid;
        
        foreach (NetworkHandler.SpawnedPlayerInfo spawnedPlayerInfo in GI.GetAllPlayers())
        {
            if (GI.GetPlayerAccountId(spawnedPlayerInfo.spawnedPlayerId) == savedPlayer.PlayerAccountId)
            {
                playerRef = spawnedPlayerInfo.spawnedPlayerId;
                break;
            }
        }

        // If no connected player has that account id the record is dropped, so any entry still
        // waiting stays null until the save times out.
        if (playerRef == PlayerRef.Invalid)
        {
            return;
        }

        _awaitingNetworkedSaveFile[playerRef] = savedPlayer;
    }
    
    #region S_FILE_STATIC_METHODS

    /// <summary>
    /// The key also depends on whether the session is single player, through GetSavePrefix, so the
    /// same slot number can hold different saves in single and multiplayer.
    /// </summary>
    public static bool DoesSavedRunExist(SavedGameMode gameMode, int slot)
    {
        return DoesSaveExist(gameMode.ToSaveSlotPrefix(), slot);
    }

    public static bool DoesDungeonSaveExist(int slotIndex)
    {
        return DoesSaveExist(PREFIX_RUN_SAVE, slotIndex);
    }
    
    public static bool DoesArenaSaveExist(int slotIndex)
    {
        return DoesSaveExist(PREFIX_ARENA_SAVE, slotIndex);
    }

    /// <summary>
    /// Only checks that the key exists in the ES3 storage given by GI.e3Settings, without loading
    /// it.
    /// </summary>
    static bool DoesSaveExist(string prefix, int slotIndex)
    {
        return ES3.KeyExists(GetSavePrefix(prefix, slotIndex), GI.e3Settings);
    }
    
    /// <summary>
    /// Returns null when no save exists for the mode and slot, rather than letting ES3 load a
    /// missing key.
    /// </summary>
    public static SavedRun GetSavedRun(SavedGameMode gameMode, int slotIndex)
    {
        if (DoesSavedRunExist(gameMode, slotIndex))
        {
            return ES3.Load<SavedRun>(GetSavePrefix(gameMode.ToSaveSlotPrefix(), slotIndex), GI.e3Settings);
        }

        return null;
    }

    /// <summary>
    /// Sorts the connected players into the two lists by whether their account id is in the saved
    /// run. It returns true only if the save exists and every connected player is in it; saved
    /// players who are not connected do not make it invalid. The lists are added to, never cleared.
    /// </summary>
    public static bool IsValidMultiplayerSave(SavedGameMode gameMode, int slotIndex, List<PlayerRef> invalidPlayerResults, List<PlayerRef> validPlayerResults)
    {
        if (!DoesSaveExist(gameMode.ToSaveSlotPrefix(), slotIndex))
        {
            return false;
        }

        SavedRun savedRun = GetSavedRun(gameMode, slotIndex);

        if (savedRun == null)
        {
            return false;
        }

        // The loop goes on after a miss so that both result lists name every connected player.
        bool valid = true;

        foreach (NetworkHandler.SpawnedPlayerInfo spawnedPlayerInfo in GI.GetAllPlayers())
        {
            if (savedRun.IsPlayerPresent(spawnedPlayerInfo.spawnedPlayerId))
            {
                validPlayerResults.Add(spawnedPlayerInfo.spawnedPlayerId);
            }
            else
            {
                invalidPlayerResults.Add(spawnedPlayerInfo.spawnedPlayerId);
                valid = false;
            }
        }

        return valid;
    }

    /// <summary>
    /// Saves the player state to a byte array
    /// </summary>
    public static byte[] CreateSerializedSavedPlayer(PlayerLiving playerLiving, PlayerController playerController, string userId)
    {
        // Produces the byte format that ProcessNetworkedPlayerSaveGame reads, because both sides
        // use _networkDataSettings.
        return ES3.Serialize(CreateSavedPlayer(playerLiving, playerController, userId), _networkDataSettings);
    }
    
    /// <summary>
    /// Builds a snapshot of one player. Stats that hold objects become id lists (journal ids,
    /// achievement ids, relic ids) that the loader looks up again, and ethereal hearts become
    /// (pickup id, hp) pairs. The weapon, relics, usable and inventory come from the GI singletons
    /// rather than from playerLiving, so they always describe the local client.
    /// </summary>
    static SavedPlayerInformation CreateSavedPlayer(PlayerLiving playerLiving, PlayerController playerController, string userId)
    {
        SavedPlayerInformation savedPlayer = new SavedPlayerInformation
        {
            version = SavedPlayerInformation.CURRENT_VERSION,
            playerDisplayName = playerController.GetPlayerDisplayName(),
            PlayerAccountId = userId,
            currentCash = playerLiving.CurrentCash,
            currentKeys = playerLiving.CurrentKeys,
            currentKills = playerLiving.currentKills,
            etherealHealth = playerLiving.GetEtherealHeartContainers().Select(x => (x.pickupId.Value, x.hp)).ToList(),
            health = playerLiving.Health,
            inHardMode = playerLiving.inHardMode,
            maxHealth = playerLiving.MaxHealth,
            newGamePlusLevel = playerLiving.newGamePlusLevel,
            probabilityForChampionEnemy = playerLiving.ProbabilityForChampionEnemy,
            runPlayTime = playerLiving.runPlayTime,
            statsEnemiesKilledThisRun = playerLiving.statsEnemiesKilledThisRun,
            statsJournalPagesCollectedThisRun = playerLiving.statsJournalPagesCollectedThisRun.Select(x => x.journalId).ToList(),
            statsMilestonesUnlockedThisRun = playerLiving.statsMilestonesUnlockedThisRun.Select(x => x.id).ToList(),
            statsNewRelicsFoundThisRun = playerLiving.statsNewRelicsFoundThisRun.Select(x => x.id).ToList(),
            statsNewWeaponPartsFoundThisRun = new List<string>(playerLiving.statsNewWeaponPartsFoundThisRun),
            freeStoreItems = playerLiving.networkedFreeStoreItems,
            donatedCoins = playerLiving.statsNewGrandLibraryCoinsDonatedThisRun,
            deathsThisRun = playerLiving.deathsThisRun,
            statsBeastBloodCollectedThisRun = new Dictionary<int, int>(playerLiving.statsBeastBloodCollectedThisRun),
            foundCrystalsThisRun = playerLiving.FoundCrystalsThisRun,
            SavedRunValues = new Dictionary<string, object>(playerLiving.SavedRunValues),
            EquippedWeapon = GI.weaponComboInterpreter.currentSelectedWeaponCombo.id
        };
            
        // These fill the parts the initializer leaves out: the usable relic and its charge, the
        // stat modifiers from the player, and the ids of the two inventory items.
        SaveUsableRelic(savedPlayer);
        playerLiving.SavePlayerStatsForRun(savedPlayer);
        SaveInventorySlots(savedPlayer);
            
        // Relic ids are stored in active-pickup order, and LoadRelicsAndPlayerStats replays
        // onPickup for them in that same order.
        foreach (ItemInterpreter.PickupDiskRepresentation activePickup in GI.itemInterpreter.activePickupsInOrder)
        {
            savedPlayer.PickedUpRelics.Add(activePickup.id);
        }

        return savedPlayer;
    } 

    #endregion

    public bool HasCachedRun()
    {
        return _cachedSavedRun != null;
    }

    /// <summary>
    /// Throws InvalidOperationException when no run is cached; only the in-memory cached run is
    /// changed.
    /// </summary>
    public void MigrateCachedRunUnavailablePlayerData()
    {
        if (_cachedSavedRun == null)
        {
            throw new InvalidOperationException("No cached run available");
        }

        MigrateUnavailablePlayerData(_cachedSavedRun);
    }

    /// <summary>
    /// Adds the cash and keys of every saved player who is not connected now to the local player's
    /// saved record. For example, a local record with 10 cash and a missing player's record with 25
    /// leaves the local record at 35. The local player is connected, so they are not added to
    /// themselves. If the run has no record for the local player, the method logs and changes
    /// nothing. Nothing is written to disk.
    /// </summary>
    static void MigrateUnavailablePlayerData(SavedRun savedRun)
    {
        string localAccountId = GI.GetLocalPlayerAccountId();
        SavedPlayerInformation localSavedPlayer = null;

        foreach (SavedPlayerInformation savedPlayer in savedRun.SavedPlayers)
        {
            if (savedPlayer.PlayerAccountId.Equals(localAccountId))
            {
                localSavedPlayer = savedPlayer;
                break;
            }
        }

        if (localSavedPlayer == null)
        {
            ADVRLogger.LogError("The saved run doesn't contain the local player! Skipping data transfer.");
            return;
        }

        List<NetworkHandler.SpawnedPlayerInfo> allPlayers = GI.GetAllPlayers();

        // Cash and keys of players that aren't connected anymore go to the local player.
        foreach (SavedPlayerInformation savedPlayer in savedRun.SavedPlayers)
        {
            bool isConnected = false;

            foreach (NetworkHandler.SpawnedPlayerInfo spawnedPlayerInfo in allPlayers)
            {
                if (GI.GetPlayerAccountId(spawnedPlayerInfo.spawnedPlayerId).Equals(savedPlayer.PlayerAccountId))
                {
                    isConnected = true;
                    break;
                }
            }

            if (!isConnected)
            {
                localSavedPlayer.currentCash += savedPlayer.currentCash;
                localSavedPlayer.currentKeys += savedPlayer.currentKeys;
            }
        }
    }

    /// <summary>
    /// Loads from the copy the host broadcast earlier; no slot index is set here, unlike loading
    /// from disk.
    /// </summary>
    public void LoadRunFromCachedState(SavedGameMode gameMode)
    {
        if (_cachedSavedRun == null)
        {
            throw new InvalidOperationException("No cached run available");
        }

        LoadRun(_cachedSavedRun, gameMode);
    }

    /// <summary>
    /// Builds the key from the arena prefix directly and records the slot once the load from disk
    /// succeeds.
    /// </summary>
    public void LoadRunArena(int slot)
    {
        LoadRun(GetSavePrefix(PREFIX_ARENA_SAVE, slot), SavedGameMode.Arena, slot);
    }

    public void LoadRunDungeon(int slot)
    {
        LoadRun(GetSavePrefix(PREFIX_RUN_SAVE, slot), SavedGameMode.RegularDungeon, slot);
    }

    public void LoadRun(SavedGameMode gameMode, int slot)
    {
        LoadRun(GetSavePrefix(gameMode.ToSaveSlotPrefix(), slot), gameMode, slot);
    }

    /// <summary>
    /// The slot is recorded only after a non-null run is read, so a failed load leaves the current
    /// slot as it was.
    /// </summary>
    void LoadRun(string prefix, SavedGameMode gameMode, int saveSlotIndex)
    {
        ADVRLogger.Log($"Loading run '{gameMode}'");
        SavedRun savedRun = ES3.Load<SavedRun>(prefix, GI.e3Settings);

        if (savedRun == null)
        {
            ADVRLogger.LogError("Unable to find a saved run for the current mode (or/and slot)");
            return;
        }

        _currentSaveSlotIndex = saveSlotIndex;
        LoadRun(savedRun, gameMode);
    }

    /// <summary>
    /// Host-side distribution. For each connected player with an account id, it finds the saved
    /// record with that id. The local record starts loading here; each remote record is packed with
    /// the global data and sent on the load key. Connected players without a record get nothing,
    /// and saved players who are not connected are ignored.
    /// </summary>
    void LoadRun(SavedRun savedRun, SavedGameMode gameMode)
    {
        // Set before anything else so the first auto-save check after this load is skipped,
        // whether the load starts here or later.
        _skipNextAutoSave = true;

        if (GI.IsMultiPlayer())
        {
            // The multiplayer room is closed before any player data is handed out.
            GI.networkHandler.SetMultiplayerRoomOpen(false);
        }

        NetworkRunner networkRunner = GI.networkHandler.GetNetworkRunner();
        string localAccountId = GI.GetLocalPlayerAccountId();

        foreach (NetworkHandler.SpawnedPlayerInfo spawnedPlayerInfo in GI.GetAllPlayers())
        {
            string accountId = GI.GetPlayerAccountId(spawnedPlayerInfo.spawnedPlayerId);

            // Players with no known account id cannot be matched to a record, so they are logged
            // and skipped.
            if (string.IsNullOrEmpty(accountId))
            {
                ADVRLogger.LogError($"No player ID for player {spawnedPlayerInfo.spawnedPlayerId}");
                continue;
            }

            foreach (SavedPlayerInformation savedPlayer in savedRun.SavedPlayers)
            {
                if (!savedPlayer.PlayerAccountId.Equals(accountId))
                {
                    continue;
                }

                // The local record does not go over the network; it goes straight to
                // LoadRunFromSaveData.
                if (savedPlayer.PlayerAccountId.Equals(localAccountId))
                {
                    LoadRunFromSaveData(savedPlayer, savedRun.GlobalData, gameMode);
                    break;
                }

                ADVRLogger.LogEditor($"Sending saved run to player {spawnedPlayerInfo.spawnedPlayerId.PlayerId}!");
                byte[] serializedRun = SerializeSavedRun(savedPlayer, savedRun.GlobalData, gameMode);
                networkRunner.SendReliableDataToPlayer(spawnedPlayerInfo.spawnedPlayerId, _loadSavedGameKey, serializedRun);
                break;
            }
        }
    }

    /// <summary>
    /// Reads the layout SerializeSavedRun writes: an int32 player length, the player bytes, an
    /// int32 global length, the global bytes, then one mode byte. With lengths of 300 and 120, the
    /// mode byte sits at offset 4 + 300 + 4 + 120 = 428. Both ends use BitConverter and so the
    /// machine byte order.
    /// </summary>
    static (SavedPlayerInformation, SavedRun.GlobalRunData, SavedGameMode) DeserializeSavedRun(ArraySegment<byte> data)
    {
        int offset = 0;
        int playerLength = BitConverter.ToInt32(data.Slice(offset, _int32ByteCount));
        offset += _int32ByteCount;
        SavedPlayerInformation savedPlayer = ES3.Deserialize<SavedPlayerInformation>(data.Slice(offset, playerLength).ToArray(), _networkDataSettings);
        offset += playerLength;

        int globalDataLength = BitConverter.ToInt32(data.Slice(offset, _int32ByteCount));
        offset += _int32ByteCount;
        SavedRun.GlobalRunData globalData = ES3.Deserialize<SavedRun.GlobalRunData>(data.Slice(offset, globalDataLength).ToArray(), _networkDataSettings);
        offset += globalDataLength;

        // The mode travels as one byte, so only SavedGameMode values from 0 to 255 survive the
        // round trip.
        SavedGameMode gameMode = (SavedGameMode)data[offset];
        return (savedPlayer, globalData, gameMode);
    }

    /// <summary>
    /// The buffer is sized exactly: 4 + player bytes + 4 + global bytes + 1. For payloads of 300
    /// and 120 bytes that is 429 bytes, and the mode byte goes in the last position.
    /// </summary>
    static byte[] SerializeSavedRun(SavedPlayerInformation savedPlayer, SavedRun.GlobalRunData savedRun, SavedGameMode gameMode)
    {
        byte[] playerData = ES3.Serialize(savedPlayer, _networkDataSettings);
        byte[] globalData = ES3.Serialize(savedRun, _networkDataSettings);
        byte[] result = new byte[_int32ByteCount + playerData.Length + _int32ByteCount + globalData.Length + _int8ByteCount];
        int offset = 0;

        // BitConverter.GetBytes on an int returns 4 bytes, matching the fixed _int32ByteCount step
        // that comes next.
        byte[] playerLength = BitConverter.GetBytes(playerData.Length);
        Array.Copy(playerLength, 0, result, offset, playerLength.Length);
        offset += _int32ByteCount;
        Array.Copy(playerData, 0, result, offset, playerData.Length);
        offset += playerData.Length;

        byte[] globalDataLength = BitConverter.GetBytes(globalData.Length);
        Array.Copy(globalDataLength, 0, result, offset, globalDataLength.Length);
        offset += _int32ByteCount;
        Array.Copy(globalData, 0, result, offset, globalData.Length);
        offset += globalData.Length;

        result[offset] = (byte)gameMode;
        ADVRLogger.LogEditor($"Saved run data is {result.Length} bytes");
        return result;
    }

    /// <summary>
    /// Two guards run before the coroutine starts: a load that is already running, or an Unknown
    /// mode, is logged and ignored.
    /// </summary>
    void LoadRunFromSaveData(SavedPlayerInformation player, SavedRun.GlobalRunData globalData, SavedGameMode gameMode)
    {
        if (isInLoadRoutine)
        {
            ADVRLogger.LogError("Load routine is already running!");
            return;
        }

        if (gameMode == SavedGameMode.Unknown)
        {
            ADVRLogger.LogError("Unable to load unknown game mode!");
            return;
        }

        StartCoroutine(LoadRun(player, globalData, gameMode));
    }
    
    /// <summary>
    /// A save needs a chosen slot and the master client, and is refused in a multiplayer session
    /// with only one player.
    /// </summary>
    public bool CanSaveRun()
    {
        return HasValidSaveSlot() && !GI.IsOnePlayerMultiPlayer() && GI.IsMasterClient();
    }
    
    /// <summary>
    /// Attaches the disk write to the caller's callback. Because += combines delegates, the
    /// caller's callback runs first and the write runs second; with no callback, only the write
    /// runs. The slot index is read when the callback runs, not when the save starts.
    /// </summary>
    public void StoreSavedRunForCurrentMode(bool allPlayersSave, Action<SavedRun> finishedCallback = null)
    {
        if (HasInvalidSaveSlot())
        {
            ADVRLogger.LogError("No saved run slot index is set but there's still a request to save the game!");
            return;
        }

        SavedGameMode gameMode = GetCurrentGameMode();

        finishedCallback += savedRun =>
        {
            ES3.Save(GetSavePrefix(gameMode.ToSaveSlotPrefix(), _currentSaveSlotIndex), savedRun, GI.e3Settings);
            // Writes the key and then flushes the values to file, the same pattern DeleteSavedRun
            // uses.
            GameHandler.SaveAllValuesToFile(false);
        };

        SaveRunForCurrentMode(gameMode, allPlayersSave, finishedCallback);
    }

    /// <summary>
    /// Only one save can run at a time: a request made while _saveRoutine is set is logged and
    /// dropped, and its callback never runs.
    /// </summary>
    void SaveRunForCurrentMode(SavedGameMode gameMode, bool allPlayersSave, Action<SavedRun> finishedCallback = null)
    {
        if (_saveRoutine != null)
        {
            ADVRLogger.LogError("SaveRegularRun is still running but was invoked again!");
            return;
        }
        
        // Each mode helper replaces the default GlobalData with its own subclass before the shared
        // SaveRun fills in the common fields.
        SavedRun savedRun = new SavedRun();
        
        switch (gameMode)
        {
            case SavedGameMode.Arena:
                SaveRunArena(savedRun, allPlayersSave, finishedCallback);
                break;
            case SavedGameMode.RegularDungeon:
                SaveRegularRun(savedRun, allPlayersSave, finishedCallback);
                break;
            case SavedGameMode.Challenge:
                SaveChallengeRun(savedRun, allPlayersSave, finishedCallback);
                break;
            // Unknown and any unlisted mode throw, so no save is started for them.
            case SavedGameMode.Unknown:
            default:
                throw new NotImplementedException(gameMode.ToString());
        }
    }

    /// <summary>
    /// Arena mode wins over the challenge flag, and anything else counts as a regular dungeon.
    /// </summary>
    public static SavedGameMode GetCurrentGameMode()
    {
        if (GI.IsInArenaMode())
        {
            return SavedGameMode.Arena;
        }

        if (GI.IN_CHALLENGE_RUN)
        {
            return SavedGameMode.Challenge;
        }
        
        return SavedGameMode.RegularDungeon;
    }

    /// <summary>
    /// Copies the arena's networked wave, guid and kill count and its runtime values; ArenaManager
    /// then adds the door, chest and relic states.
    /// </summary>
    void SaveRunArena(SavedRun runInfo, bool allPlayersSave, Action<SavedRun> finishedCallback)
    {
        SavedRun.ArenaRunData arenaRunData = new SavedRun.ArenaRunData();
        runInfo.GlobalData = arenaRunData;
        arenaRunData.ArenaCurrentWave = ArenaManager.INSTANCE.networkedCurrentWave;
        arenaRunData.ArenaWaveGuid = ArenaManager.INSTANCE.networkedCurrentGuid.Value;
        arenaRunData.ArenaTotalKills = ArenaManager.INSTANCE.networkedCurrentKills;
        arenaRunData.ArenaRuntimeValues = ArenaManager.INSTANCE.runtimeValues;
        ArenaManager.INSTANCE.SaveExtraObjectsAndRelicState(arenaRunData);

        SaveRun(runInfo, allPlayersSave, finishedCallback);
    }

    void SaveChallengeRun(SavedRun runInfo, bool allPlayersSave, Action<SavedRun> finishedCallback)
    {
        SavedRun.ChallengeRunData challengeRunData = new SavedRun.ChallengeRunData();
        runInfo.GlobalData = challengeRunData;
        // Only the challenge id is stored; on load, RegisterChallengeRunInterpreter looks the
        // challenge up again by this id.
        challengeRunData.ChallengeIdentifier = GI.challengeInterpreter.currentSelectedChallenge.id;

        SaveRun(runInfo, allPlayersSave, finishedCallback);
    }

    void SaveRegularRun(SavedRun runInfo, bool allPlayersSave, Action<SavedRun> finishedCallback)
    {
        SavedRun.RegularRunData regularRunData = new SavedRun.RegularRunData();
        runInfo.GlobalData = regularRunData;
        // The special events graph writes its own state into the regular-run data, and
        // LoadRunState reads it back on load.
        GI.specialEventsGraph.SaveRunState(regularRunData);

        SaveRun(runInfo, allPlayersSave, finishedCallback);
    }

    /// <summary>
    /// Fills the fields every mode shares: the current floor, the encoded world generator config
    /// and the local save time. Then it starts the collection routine.
    /// </summary>
    void SaveRun(SavedRun runInfo, bool allPlayersSave, Action<SavedRun> finishedCallback)
    {
        SavedRun.GlobalRunData globalSaveData = runInfo.GlobalData;
        globalSaveData.DungeonFloor = GI.currentFloor;
        globalSaveData.WorldGenConfig = GI.currentWorldGenerator.worldGenConfig.Encode();
        globalSaveData.SaveDate = DateTime.Now;
        
        // With no other player to wait for, the routine ends inside StartCoroutine, so its handle
        // is kept only while it still runs.
        _saveFinished = false;
        var routine = StartCoroutine(SaveRunRoutine(runInfo, allPlayersSave, finishedCallback));
        // In single player no reply is awaited, so the routine finishes and clears _saveRoutine
        // inside StartCoroutine. Storing the finished handle afterwards would leave IsSaving true
        // and block every later save.
        if (!_saveFinished)
        {
            _saveRoutine = routine;
        }
    }

    /// <summary>
    /// Collects a record for every player. The local one is built directly; each remote player gets
    /// a null entry and an RPC asking for theirs. It then polls every 0.1 s until no entry is null
    /// or 15 seconds pass. Records that arrived are added, missing ones are logged and left out,
    /// and the callback still runs with whatever was gathered.
    /// </summary>
    IEnumerator SaveRunRoutine(SavedRun runInfo, bool allPlayersSave, Action<SavedRun> finishedCallback)
    {
        string localAccountId = GI.GetLocalPlayerAccountId();

        GI.playerController.SaveLocalState();
        
        foreach (NetworkHandler.SpawnedPlayerInfo spawnedPlayerInfo in GI.GetAllPlayers())
        {
            string accountId = GI.GetPlayerAccountId(spawnedPlayerInfo.spawnedPlayerId);
            
            if (accountId.Equals(localAccountId))
            {
                var savedPlayerInform = CreateSavedPlayer(spawnedPlayerInfo.playerLiving, spawnedPlayerInfo.playerController, accountId);
                runInfo.SavedPlayers.Add(savedPlayerInform);
            }
            else
            {
                _awaitingNetworkedSaveFile[spawnedPlayerInfo.spawnedPlayerId] = null;
                spawnedPlayerInfo.playerController.RpcRequestSaveGameAndSaveLocalState();
            }
        }

        // The count is 0 in single player, so the wait loop below exits on its first check without
        // yielding.
        ADVRLogger.Log($"Awaiting {_awaitingNetworkedSaveFile.Count} player(s) to send over their save file");

        float timeStarted = Time.time;
        bool success = true;
        
        while (true)
        {
            bool allPlayersReceived = true;

            foreach (SavedPlayerInformation playerSavedValue in _awaitingNetworkedSaveFile.Values)
            {
                if (playerSavedValue == null)
                {
                    allPlayersReceived = false;
                    break;
                }
            }

            if (allPlayersReceived)
            {
                break;
            }

            // The timeout uses Time.time: a routine started at 100.0 gives up at the first check
            // at or after 115.0.
            if ((Time.time - 15f) >= timeStarted)
            {
                success = false;
                ADVRLogger.LogError("Reached timeout while waiting for networked saved run(s)!");
                break;
            }

            yield return new WaitForSeconds(0.1f);
        }

        if (success)
        {
            ADVRLogger.Log("Received all save files!");
        }

        // Remote records are appended after the local one in dictionary enumeration order.
        foreach (KeyValuePair<PlayerRef, SavedPlayerInformation> playerPair in _awaitingNetworkedSaveFile)
        {
            if (playerPair.Value == null)
            {
                ADVRLogger.LogError($"No save file data for player {playerPair.Key}!");
                continue;
            }
            
            runInfo.SavedPlayers.Add(playerPair.Value);
        }
        
        // Cleared before the broadcast and the callback, so a save started from the callback
        // begins with an empty table.
        _awaitingNetworkedSaveFile.Clear();

        // When asked, every other player also receives the whole run and keeps it in their
        // _cachedSavedRun.
        if (allPlayersSave)
        {
            SendSavedRunToAllPlayers(runInfo);
        }

        // Both flags are set before the callback runs, so the callback sees IsSaving as false and
        // may start another save.
        _saveFinished = true;
        _saveRoutine = null;

        finishedCallback?.Invoke(runInfo);
    }

    /// <summary>
    /// Serializes the run once and sends the same bytes on the cached key to every non-local
    /// player; ProcessCacheSavedRun deserializes them with the same settings.
    /// </summary>
    static void SendSavedRunToAllPlayers(SavedRun savedRun)
    {
        byte[] serializedRun = savedRun.Serialize();
        List<NetworkHandler.SpawnedPlayerInfo> otherPlayers = new List<NetworkHandler.SpawnedPlayerInfo>();
        GI.GetAllNonLocalPlayers(otherPlayers);
        ADVRLogger.LogEditor($"Sending {serializedRun.Length} bytes of data to {otherPlayers.Count} player(s)");
        var networkRunner = GI.networkHandler.GetNetworkRunner();
        
        foreach (NetworkHandler.SpawnedPlayerInfo spawnedPlayerInfo in otherPlayers)
        {
            networkRunner.SendReliableDataToPlayer(spawnedPlayerInfo.spawnedPlayerId, _cachedSavedGameKey, serializedRun);
        }
    }

    /// <summary>
    /// With no usable, the id is "none" and the charge stays at its default; the loader checks for
    /// "none" before replaying the usable. Charges outside 0 to 65535 wrap in the ushort cast.
    /// </summary>
    static void SaveUsableRelic(SavedPlayerInformation savedPlayer)
    {
        ItemInterpreter.PickupDiskRepresentation currentUsable = GI.itemInterpreter.currentUsable;

        if (currentUsable != null)
        {
            savedPlayer.UsableRelicCharge = (ushort)currentUsable.currentCharge;
            savedPlayer.UsableRelicId = currentUsable.id;
        }
        else
        {
            savedPlayer.UsableRelicId = "none";
        }
    }

    /// <summary>
    /// Stores ids for the first two inventory slots, or "none" for an empty slot. A potion's id is
    /// followed by ":" and its potion id, which PutInSlot splits apart on load.
    /// </summary>
    static void SaveInventorySlots(SavedPlayerInformation savedPlayer)
    {
        string slot1 = "none";
        string slot2 = "none";

        if (GI.inventory.slots[0].objectInSlot)
        {
            slot1 = GetIdForObjInSlot(GI.inventory.slots[0].objectInSlot.gameObject);
        }

        if (GI.inventory.slots[1].objectInSlot)
        {
            slot2 = GetIdForObjInSlot(GI.inventory.slots[1].objectInSlot.gameObject);
        }
        
        savedPlayer.ItemsInInventory[0] = slot1;
        savedPlayer.ItemsInInventory[1] = slot2;
    }

    /// <summary>
    /// Finds the object mapper key whose object has the same name as the slot object once "(Clone)"
    /// is removed, so "X(Clone)" matches the mapped object named "X". It scans the whole dictionary
    /// and uses the first match, adds the potion suffix if there is one, and returns "none" when
    /// nothing matches.
    /// </summary>
    static string GetIdForObjInSlot(GameObject objInSlot)
    {
        if (!objInSlot)
        {
            return "none";
        }
        
        ItemPotion potionInSlot = objInSlot.GetComponent<ItemPotion>();
        string potionId = string.Empty;

        if (potionInSlot)
        {
            // ":" separates the item key from the potion id; PutInSlot splits on it.
            potionId = ":" + potionInSlot.potionRepresentation.id;
        }

        string checkName = objInSlot.name;
        checkName = checkName.Replace("(Clone)", string.Empty);
        var testKeys = GI.stringToObjectMapper.stringToObjectDict.Where(x => x.Value != null && x.Value.name == checkName).ToList();

        if (testKeys.Any())
        {
            return testKeys.ElementAt(0).Key + potionId;
        }

        return "none";
    }

    /// <summary>
    /// Builds the storage key. For example, PREFIX_ARENA_SAVE with slot 0 gives "saved_arena_0" in
    /// single player and "saved_arena_mp_0" otherwise, so single and multiplayer saves never share
    /// a key.
    /// </summary>
    static string GetSavePrefix(string modePrefix, int slot)
    {
        if (!GI.IsSinglePlayer())
        {
            return $"{modePrefix}_mp_{slot}";
        }
        
        return $"{modePrefix}_{slot}";
    }

    /// <summary>
    /// Deletes the save for the current mode and slot; the slot index stays set, so a later save
    /// writes to the same slot.
    /// </summary>
    public void RemoveSaveForCurrentMode()
    {
        if (HasInvalidSaveSlot())
        {
            ADVRLogger.LogError("No saved run slot has been set!");
            return;
        }
        
        RemoveSavedRun(GetCurrentGameMode(), _currentSaveSlotIndex);
    }

    public bool HasValidSaveSlot()
    {
        return _currentSaveSlotIndex != _invalidSaveSlotIndex;
    }

    public bool HasInvalidSaveSlot()
    {
        return _currentSaveSlotIndex == _invalidSaveSlotIndex;
    }

    /// <summary>
    /// The slot can be set only while it is invalid; a second call throws, and only OnGameReloaded
    /// resets it. Loading from disk assigns the field directly and skips this check.
    /// </summary>
    public void SetSaveSlotIndex(int slotIndex)
    {
        if (HasValidSaveSlot())
        {
            throw new InvalidOperationException("A save slot has already been set!");
        }

        _currentSaveSlotIndex = slotIndex;
    }

    /// <summary>
    /// Does nothing when every slot is taken, which leaves the slot invalid, so later save requests
    /// are logged and skipped.
    /// </summary>
    public void TrySetFirstFreeSlot(SavedGameMode gameMode)
    {
        if (FindFirstFreeSlot(gameMode, out int slotIndex))
        {
            SetSaveSlotIndex(slotIndex);
        }
    }

    /// <summary>
    /// True when FindFirstFreeSlot finds a slot without a save for this mode.
    /// </summary>
    public static bool HasSlotAvailable(SavedGameMode gameMode)
    {
        return FindFirstFreeSlot(gameMode, out int slot) && slot != _invalidSaveSlotIndex;
    }

    /// <summary>
    /// Returns the lowest slot with no key. For example, in multiplayer with slot 0 used and slot 1
    /// empty it gives true and 1; with both used it gives false and -1.
    /// </summary>
    public static bool FindFirstFreeSlot(SavedGameMode gameMode, out int slotIndex)
    {
        string prefix = gameMode.ToSaveSlotPrefix();
        int totalSlotCount = GetTotalSlotCount();
        
        for (int slot = 0; slot < totalSlotCount; slot++)
        {
            if (!DoesSaveExist(prefix, slot))
            {
                slotIndex = slot;
                return true;
            }
        }

        slotIndex = _invalidSaveSlotIndex;
        return false;
    }

    public static int GetTotalSlotCount()
    {
        return GI.IsMultiPlayer() ? ALLOWED_MULTIPLAYER_SLOTS : ALLOWED_SINGLEPLAYER_SLOTS;
    }
    
    /// <summary>
    /// Read-and-clear: returns the flag a load set and resets it, so only the first call after each
    /// load returns true and logs the skip.
    /// </summary>
    public bool ShouldSkipAutoSave()
    {
        bool skip = _skipNextAutoSave;
        _skipNextAutoSave = false;

        if (skip)
        {
            ADVRLogger.Log("Skipping auto save.");
        }
        
        return skip;
    }

    // Deletion

    public static void RemoveSavedRun(SavedGameMode savedGameMode, int slot)
    {
        DeleteSavedRun(savedGameMode.ToSaveSlotPrefix(), slot);
    }

    /// <summary>
    /// Deletes the key in the ES3 storage and flushes to file straight away.
    /// </summary>
    static void DeleteSavedRun(string prefix, int slot)
    {
        string key = GetSavePrefix(prefix, slot);
        ADVRLogger.Log("Removing saved run '" + key + "'");
        ES3.DeleteKey(key, GI.e3Settings);
        GameHandler.SaveAllValuesToFile(false);
    }

    // Loading

    static void LoadWeaponCombo(SavedPlayerInformation savedPlayer)
    {
        // Restores the saved combo by id, applies it to the inventory, runs its
        // "onWeaponComboSelected" event and refreshes the weapon settings. The combo must be set
        // before RegisterAndInitProgressesAndMilestones reads its augment slots.
        WeaponComboInterpreter.WeaponComboDiskRepresentation weaponComboById = GI.weaponComboInterpreter.GetWeaponComboById(savedPlayer.EquippedWeapon);
        GI.weaponComboInterpreter.currentSelectedWeaponCombo = weaponComboById;
        GI.inventory.ApplyWeaponCombo(GI.weaponComboInterpreter.currentSelectedWeaponCombo);
        GI.weaponComboInterpreter.currentSelectedWeaponCombo.Execute("onWeaponComboSelected");
        GI.mainMenu.settingsObject.RefreshWeaponSettings();
    }
    
    /// <summary>
    /// Registers events for progresses: the "acolyte" progress when all players bought it and it
    /// registers when bought, and any progress not bought by all players that registers when not
    /// bought. It then registers the progress of each augment equipped in the current combo,
    /// skipping ids it cannot find. Finally it unregisters achievements that are unlocked but not
    /// seen, or seen but not marked worksOnLoadedRun.
    /// </summary>
    static void RegisterAndInitProgressesAndMilestones()
    {
        foreach (var dRep in GI.progressHandler.progressesOnDisk)
        {
            if ((dRep.npcId == "acolyte" && dRep.IsBoughtByAllPlayers() && dRep.registerEventsWhenBought) ||
                (!dRep.IsBoughtByAllPlayers() && dRep.registerEventsWhenNotBought))
            {
                dRep.RegisterEvents();
            }
        }
        
        foreach (var slot in GI.weaponComboInterpreter.currentSelectedWeaponCombo.augmentSlots)
        {
            var progress = GI.progressHandler.GetProgressById(slot.EquippedAugmentId);
            progress?.RegisterEvents();
        }
        
        foreach (var achievement in GI.achievementInterpreter.achievementsOnDisk)
        {
            if (achievement.CompletionStatus == AchievementInterpreter.AchievementDiskRepresentation.CompletionStatusEnum.UnlockedNotSeenOnBoard
                || (achievement.CompletionStatus == AchievementInterpreter.AchievementDiskRepresentation.CompletionStatusEnum.UnlockedSeenOnBoard
                && !achievement.worksOnLoadedRun))
            {
                achievement.UnregisterEvents();
            }
        }
    }

    /// <summary>
    /// Restores one player's run in a fixed order: it replays the relics in a batch, waits for a
    /// batch signal from every other player, sets the usable charge, copies the player fields and
    /// stats, and then spawns the inventory items one after another.
    /// </summary>
    IEnumerator LoadRelicsAndPlayerStats(SavedPlayerInformation savedPlayerInfo)
    {
        // This is being increased as we're registering many pickups which can cause triggers/move speed updates.
        int syncedRelicRpcs = 0;
        // Subscribed before the stage wait, so batch signals other players send during that wait
        // are still counted.
        PlayerNetworkHelper.BatchRegisteredPickups += IncreaseSyncedRelicCount;
        IncreaseLoadStage();
        yield return new WaitUntil(WaitForLoadStage);
        // A local function declared after it is used; removing it later works because delegates
        // made from the same local function compare equal.
        void IncreaseSyncedRelicCount() => syncedRelicRpcs++;

        ItemInterpreter itemInterpreter = GI.itemInterpreter;
        
        // Batch the pickup calls so that we only run
        // certain calculations once after loading on a
        // saved run.
        try
        {
            // Batching is on while the relics are replayed, and finally turns it off even if an
            // onPickup handler throws.
            itemInterpreter.BatchRegisterPickupCalls = true;
            
            string usableId = savedPlayerInfo.UsableRelicId;
            
            foreach (string relicId in savedPlayerInfo.PickedUpRelics)
            {
                // Don't invoke the pickup event for usables, just set the current charge
                if (relicId.Equals(usableId))
                {
                    continue;
                }
            
                // Ids with no known pickup are skipped through the null-conditional call.
                itemInterpreter.GetPickupById(relicId)?.Execute("onPickup");
            }
    
            // This has to be AFTER the loop above, otherwise the charge would be overridden 
            if (usableId != "none")
            {
                itemInterpreter.GetPickupById(usableId)?.Execute("onPickup");
            }
            
            // The batched pickups are applied once, after every relic and the usable have run
            // onPickup.
            itemInterpreter.ApplyAllBatchedPickups(true);
        }
        finally
        {
            itemInterpreter.BatchRegisterPickupCalls = false;
        }
        
        ADVRLogger.Log("Waiting for other players to send relics..");
        // Waits for one batch signal per other connected player; with 3 players it needs 2
        // signals, and in single player the target is 0, so it passes at once. It counts signals,
        // not distinct senders.
        yield return new WaitUntil(() => syncedRelicRpcs == GI.TotalConnectedPlayers - 1);
        ADVRLogger.Log("Received relics from all players!");
        PlayerNetworkHelper.BatchRegisteredPickups -= IncreaseSyncedRelicCount;

        // The charge is set only after every relic, the usable included, has been replayed and
        // synced, so onPickup cannot overwrite it.
        if (itemInterpreter.currentUsable != null)
        {
            itemInterpreter.currentUsable.currentCharge = savedPlayerInfo.UsableRelicCharge;
            GI.activePickupSlot.UpdateChargeDisplay();
        }

        PlayerLiving playerLiving = GI.playerLiving;
        playerLiving.CurrentCash = savedPlayerInfo.currentCash;
        playerLiving.CurrentKeys = savedPlayerInfo.currentKeys;
        playerLiving.currentKills = savedPlayerInfo.currentKills;
        
        playerLiving.networkedFreeStoreItems = savedPlayerInfo.freeStoreItems;
        // Existing hearts are cleared so the saved hearts replace them rather than add to them.
        playerLiving.ClearEtherealHearts();
        
        // Don't load 0 health ethereal hearts, that should be supported, but I don't think it ever was? Doesn't make sense and would probably bug out the save sequence.
        // Better to just accommodate for that case and skip it.
        foreach ((string heartId, short heartHealth) in savedPlayerInfo.etherealHealth)
        {
            if (heartHealth == 0)
            {
                continue;
            }
            
            ItemInterpreter.PickupDiskRepresentation etherealHeartById = itemInterpreter.GetPickupById(heartId);
                        
            // An unknown heart id falls back to the base ethereal heart type, so the heart's
            // health is kept.
            if (etherealHeartById == null)
            {
                ADVRLogger.LogError($"Heart type \"{heartId}\" can't be found! Did some ID get renamed? Using default ethereal heart as fallback!");
                etherealHeartById = playerLiving.GetBaseEtherealHeartType();
            }

            playerLiving.AddEtherealHealth(heartHealth, etherealHeartById);
        }

        playerLiving.Health = savedPlayerInfo.health;
        playerLiving.inHardMode = savedPlayerInfo.inHardMode;
        playerLiving.MaxHealth = savedPlayerInfo.maxHealth;
        playerLiving.newGamePlusLevel = savedPlayerInfo.newGamePlusLevel;
        playerLiving.ProbabilityForChampionEnemy = savedPlayerInfo.probabilityForChampionEnemy;
        playerLiving.runPlayTime = savedPlayerInfo.runPlayTime;
        
        playerLiving.statsEnemiesKilledThisRun = savedPlayerInfo.statsEnemiesKilledThisRun;
        // Journal ids are turned back into page objects; repeated ids collapse into one entry in
        // the HashSet.
        playerLiving.statsJournalPagesCollectedThisRun = 
            savedPlayerInfo.statsJournalPagesCollectedThisRun.Select(x => GI.journalInterpreter.GetJournalPageById(x)).ToHashSet();
    
        playerLiving.statsNewGrandLibraryCoinsDonatedThisRun = savedPlayerInfo.donatedCoins;
        playerLiving.statsNewWeaponPartsFoundThisRun = new List<string>(savedPlayerInfo.statsNewWeaponPartsFoundThisRun);
        playerLiving.deathsThisRun = savedPlayerInfo.deathsThisRun;

        playerLiving.statsBeastBloodCollectedThisRun = new Dictionary<int, int>(savedPlayerInfo.statsBeastBloodCollectedThisRun);
        playerLiving.FoundCrystalsThisRun = savedPlayerInfo.foundCrystalsThisRun;
        // The record's dictionary itself becomes the live one, so later changes to the player also
        // change this record object.
        playerLiving.SavedRunValues = savedPlayerInfo.SavedRunValues;
        
        // Milestones and new relics are added to the player's existing collections, not put in
        // their place.
        foreach (string achievementId in savedPlayerInfo.statsMilestonesUnlockedThisRun)
        {
            playerLiving.statsMilestonesUnlockedThisRun.Add(GI.achievementInterpreter.GetAchievementById(achievementId));
        }

        foreach (string relicId in savedPlayerInfo.statsNewRelicsFoundThisRun)
        {
            playerLiving.statsNewRelicsFoundThisRun.Add(itemInterpreter.GetItemById(relicId));
        }

        playerLiving.LoadPlayerStatsFromSavedRun(savedPlayerInfo);
        
        // The modding event fires once the stats are restored and before the inventory items are
        // spawned.
        GI.InvokeModdingEvent(GI.e_onSaveLoaded);
        
        string slot1Obj = savedPlayerInfo.ItemsInInventory[0];
        
        // Each slot's spawn is awaited in turn, slot 0 first, and "none" leaves that slot empty.
        if(slot1Obj != "none")
        {
            yield return StartCoroutine(PutInSlot(0, savedPlayerInfo.ItemsInInventory[0]));
        }

        string slot2Obj = savedPlayerInfo.ItemsInInventory[1];

        if (slot2Obj != "none")
        {
            yield return StartCoroutine(PutInSlot(1, savedPlayerInfo.ItemsInInventory[1]));
        }
        
        // Luck and discount network values are refreshed last, after the stats and items are in
        // place.
        GI.playerController.playerLiving.RefreshLuckAndDiscountNetworkVars();
    }
    
    void CleanupHomeBase()
    {
        // The home base object is hidden only if it exists, but its networked objects are always
        // destroyed.
        if (GI.homeBaseObject)
        {
            GI.homeBaseObject.SetActive(false);
        }
        
        HomebaseNetworkedObjects.INSTANCE.DestroyHomebaseNetworkObjects();
    }

    /// <summary>
    /// Checks totalObjectsTracked every 0.6777 s and runs the action once two checks in a row read
    /// the same count. For example, counts of 40, then 55, then 55 give two waits before the action
    /// runs. A count of 0 at the first check runs it at once.
    /// </summary>
    void RunWhenTotalWorldGeneratorObjectsAreNotChanged(Action action)
    {
        StartCoroutine(Routine());
        return;
        
        IEnumerator Routine()
        {
            int lastCount = 0;

            while (GI.currentWorldGenerator.totalObjectsTracked != lastCount)
            {
                ADVRLogger.Log(
                    $"Waiting for total world generator objects to be not changed. Total: {GI.currentWorldGenerator.totalObjectsTracked} Current: {lastCount}");
                lastCount = GI.currentWorldGenerator.totalObjectsTracked;
                yield return new WaitForSeconds(0.6777f);
            }

            action?.Invoke();
        }
    }

    /// <summary>
    /// Splits "item:potion" into the item key and the potion id, then spawns the item 100 units
    /// above the origin. It waits a frame, puts the item in the inventory slot and waits two more
    /// frames before the next step.
    /// </summary>
    IEnumerator PutInSlot(int slotId, string savedObj)
    {
        string lItemId = string.Empty;
        if (savedObj.Contains(":"))
        {
            lItemId = savedObj.Split(':')[1];
            savedObj = savedObj.Split(':')[0];
        }
        
        // The callback runs before the object finishes spawning, so forcePotion is set in time for
        // the potion to use it.
        NetworkObject item = GI.networkHandler.GetNetworkRunner().Spawn(GI.stringToObjectMapper.GetObject(savedObj), Vector3.up * 100, Quaternion.identity, null,
            (runner, networkObject) =>
            {
                if (lItemId.Length > 0)
                {
                    ItemPotion potionComp = networkObject.GetComponent<ItemPotion>();
                    if (potionComp)
                    {
                        potionComp.forcePotion = lItemId;
                    }
                }  
            });
        yield return null;
        item.GetComponent<BaseInteract>().OnPutInSlot(GI.inventory.slots[slotId]);
        GI.inventory.slots[slotId].objectInSlot = item.GetComponent<NetworkObject>();
        yield return null;
        yield return null;
    }

    /// <summary>
    /// First half of loading. It fades the screen (skipped during host migration), clears the
    /// global tile grid, restores the weapon, syncs a load stage, registers events, then picks the
    /// floor and its world generator. Next it applies the mode-specific global data, activates only
    /// the chosen generator, and starts LoadSavedRunRoutine without waiting for it.
    /// </summary>
    IEnumerator LoadRun(SavedPlayerInformation player, SavedRun.GlobalRunData globalData, SavedGameMode gameMode)
    {
        isInLoadRoutine = true;

        if (!GI.networkHandler.IsHostMigration)
        {
            GI.playerLiving.playerHitEffect.FadeScreen(true, 2f);
            yield return new WaitForSeconds(0.5f);
        }

        WorldGeneratorEvolved.GLOBAL_TILE_GRID.Clear();
        LoadWeaponCombo(player);
        yield return RefreshNetworkVariablesAndWaitForStageSync();
        RegisterAndInitProgressesAndMilestones();
        wasRunLoaded = true;
        GI.currentFloor = globalData.DungeonFloor;
        // First throws if no world generator in the list has the saved floor.
        GI.currentWorldGenerator = GI.worldGeneratorList.First(x => x.worldGeneratorFloor == GI.currentFloor);

        switch (gameMode)
        {
            case SavedGameMode.RegularDungeon:
                // These casts need the global data to be the subclass that matches the mode; arena
                // data is applied later, in TeleportToDungeon and LoadSavedArenaState.
                GI.specialEventsGraph.LoadRunState((SavedRun.RegularRunData)globalData);
                break;
            case SavedGameMode.Challenge:
                GI.IN_CHALLENGE_RUN = true;
                RegisterChallengeRunInterpreter((SavedRun.ChallengeRunData)globalData);
                break;
        }

        foreach (WorldGeneratorEvolved worldGenerator in GI.worldGeneratorList)
        {
            worldGenerator.gameObject.SetActive(false);
        }

        GI.currentWorldGenerator.gameObject.SetActive(true);
        StartCoroutine(LoadSavedRunRoutine(globalData, player, gameMode));
    }

    /// <summary>
    /// Second half of loading. It applies the hard mode modifiers, sets the player's screen state
    /// and gravity, restores the player, and regenerates the dungeon from the saved config. It then
    /// places the player, rebuilds the navmesh, applies the arena state, cleans up the home base,
    /// syncs a last load stage and fades the screen back in.
    /// </summary>
    IEnumerator LoadSavedRunRoutine(SavedRun.GlobalRunData globalData, SavedPlayerInformation player, SavedGameMode gameMode)
    {
        if (player.inHardMode)
        {
            // Only hard mode runs get run modifiers from the saved world config.
            WorldGenConfig config = WorldGenConfig.Decode(globalData.WorldGenConfig, false);
            GI.runModifierInterpreter.RegisterRunModifiers(config);
        }

        GI.playerController.networkedPlayerCurrentScreen = PlayerController.PLAYER_CURRENT_SCREEN.IN_DUNGEON;
        // Gravity stays off until the player has been placed; non-arena modes turn it back on at
        // the end, and arena mode in LoadSavedArenaState.
        GI.playerController.useGravity = false;
        GI.playerLiving.newGamePlusLevel = player.newGamePlusLevel;
        yield return StartCoroutine(LoadRelicsAndPlayerStats(player));

        // At new game plus level 3 or higher the HP display is hidden.
        if (GI.playerLiving.newGamePlusLevel >= 3)
        {
            GI.playerController.playerStatsUI.playerHP.gameObject.SetActive(false);
        }

        yield return RefreshNetworkVariablesAndWaitForStageSync();
        string worldGenConfig = globalData.WorldGenConfig;
        // The dungeon is generated from the saved encoded config, so it matches the saved run.
        GI.GenerateNewDungeon(false, GI.currentWorldGenerator, worldGenConfig);
        GI.InvokeRunStarted();

        if (SavedGameModeExtension.ReplaceStartRoomCeilingDuringLoad(gameMode))
        {
            yield return StartCoroutine(ReplaceStartRoomCeiling());
        }

        // Teleporting waits until the current generator's generation routine has stopped.
        while (GI.currentWorldGenerator._generationRoutineRunning)
        {
            yield return null;
        }

        yield return StartCoroutine(TeleportToDungeon(globalData, gameMode));
        ForceNavmeshUpdate();
        yield return null;

        // Only the client with state authority over ArenaManager writes the saved runtime values.
        if (gameMode == SavedGameMode.Arena && ArenaManager.INSTANCE.HasStateAuthority)
        {
            ArenaManager.INSTANCE.runtimeValues = ((SavedRun.ArenaRunData)globalData).ArenaRuntimeValues;
        }

        GI.itemHighlightInfoLeft.ResetInfo();
        GI.itemHighlightInfoRight.ResetInfo();
        CleanupHomeBase();
        GI.playerLiving.InitializeControllerBindings();

        if (gameMode == SavedGameMode.Arena)
        {
            // The arena state is applied only after the generator's object count stops changing,
            // because LoadSavedArenaState searches the scene for chests and doors.
            RunWhenTotalWorldGeneratorObjectsAreNotChanged(() => LoadSavedArenaState(globalData));
        }

        yield return new WaitForSeconds(1f);

        // Deletes every SaveAndQuit object this client has state authority over.
        foreach (SaveAndQuit saveAndQuit in FindObjectsByType<SaveAndQuit>(FindObjectsSortMode.None))
        {
            if (saveAndQuit.HasStateAuthority)
            {
                GI.Delete(saveAndQuit.gameObject, false);
            }
        }

        // A last stage sync, so every client fades in only after all players reach this point.
        IncreaseLoadStage();
        yield return new WaitUntil(WaitForLoadStage);
        GI.playerLiving.playerHitEffect.FadeScreen(false, 1.35f);

        // Arena mode turns gravity back on and raises RunLoaded in LoadSavedArenaState; the load
        // flag is cleared here in every mode.
        if (gameMode != SavedGameMode.Arena)
        {
            GI.playerController.useGravity = true;
            RunLoaded?.Invoke();
        }

        isInLoadRoutine = false;
    }

    /// <summary>
    /// Looks up the saved challenge by id and registers it as the selected challenge.
    /// </summary>
    static void RegisterChallengeRunInterpreter(SavedRun.ChallengeRunData runData)
    {
        ChallengeInterpreter challengeInterpreter = GI.challengeInterpreter;
        ChallengeInterpreter.ChallengeDiskRepresentation challenge = challengeInterpreter.FindById(runData.ChallengeIdentifier);
        challengeInterpreter.RegisterSelectedChallenge(challenge);
    }

    /// <summary>
    /// Places the local player. In modes that teleport to the start room, it polls every 0.4 s for
    /// a tile whose doorType is "dont_generate" and teleports to grid x and y times 4, at the
    /// tile's ground height plus one unit, shifted by the player's ring offset. A key of (3, 5)
    /// gives x 12 and z 20.
    /// </summary>
    static IEnumerator TeleportToDungeon(SavedRun.GlobalRunData globalData, SavedGameMode gameMode)
    {
        if (SavedGameModeExtension.TeleportToStartRoom(gameMode))
        {
            List<KeyValuePair<Vector2Int, (RoomFile.TileInRoom, RoomFile)>> hasStartRoom = GI.currentWorldGenerator.GetWorld()
                .Where(x => x.Value.Item1.doorType == "dont_generate").ToList();

            while (hasStartRoom.Count <= 0)
            {
                yield return new WaitForSeconds(0.4f);
                hasStartRoom = GI.currentWorldGenerator.GetWorld()
                    .Where(x => x.Value.Item1.doorType == "dont_generate").ToList();
            }

            KeyValuePair<Vector2Int, (RoomFile.TileInRoom, RoomFile)> startRoom = hasStartRoom.First();
            Vector3 startRoomPosition =
                new Vector3(startRoom.Key.x * 4, startRoom.Value.Item1.GetGroundOffset(), startRoom.Key.y * 4);
            startRoomPosition += GetTeleportOffsetForPlayer(GI.GetLocalPlayer());
            GI.TeleportTo(startRoomPosition + Vector3.up);
            
            // Polls every 0.4 s until the start tile reports generation step 1.
            while (startRoom.Value.Item1.generationStep != 1)
            {
                yield return new WaitForSeconds(0.4f);
            }
        }
        else if (gameMode == SavedGameMode.Arena)
        {
            // In arena mode it waits for ArenaManager to exist, then 0.25 s more; only the state
            // authority restores the wave, kill count and guid.
            while (ArenaManager.INSTANCE == null)
            {
                yield return null;
            }

            yield return new WaitForSeconds(0.25f);

            if (!ArenaManager.INSTANCE.HasStateAuthority)
            {
                yield break;
            }
                
            SavedRun.ArenaRunData arenaRunData = (SavedRun.ArenaRunData)globalData;
            ArenaManager.INSTANCE.networkedCurrentWave = arenaRunData.ArenaCurrentWave;
            ArenaManager.INSTANCE.networkedCurrentKills = arenaRunData.ArenaTotalKills;
            ArenaManager.INSTANCE.networkedCurrentGuid = arenaRunData.ArenaWaveGuid;
        }
    }

    /// <summary>
    /// Restores the arena objects, on the state authority only. Upgrades are dropped again at their
    /// saved positions, and each chest or door takes the saved state nearest its own position.
    /// Every client then starts the region change, teleports in front of ArenaManager, turns
    /// gravity back on, raises RunLoaded and clears the load flag.
    /// </summary>
    void LoadSavedArenaState(SavedRun.GlobalRunData runData)
    {
        if (ArenaManager.INSTANCE.HasStateAuthority)
        {
            SavedRun.ArenaRunData arenaRunData = (SavedRun.ArenaRunData)runData;

            foreach (var valueTuple in arenaRunData.ArenaRelicStates)
            {
                // Each upgrade is dropped under "item_upgrade_all:" followed by its saved value,
                // at its saved position.
                GI.DropItem($"item_upgrade_all:{valueTuple.Item1}", valueTuple.Item2);
            }

            var chests = FindObjectsByType<Chest>(FindObjectsSortMode.None);
            var chestStates = arenaRunData.ArenaChestStates;

            foreach (Chest chest in chests)
            {
                // The nearest saved chest position decides the state; with no saved chest states
                // FirstOrDefault gives a default tuple whose flag is false, so no chest opens.
                var chestState =
                    chestStates.OrderBy(x => Vector3.Distance(x.Item1, chest.transform.position)).FirstOrDefault();

                if (chest && chestState.Item2)
                {
                    chest.OpenChestVisuallyNoLoot();
                }
            }

            var doorStates = arenaRunData.ArenaDoorStates;
            var doors = FindObjectsByType<DoorPropRoomActivator>(FindObjectsSortMode.None);

            foreach (DoorPropRoomActivator door in doors)
            {
                // The nearest saved door position decides the charges; with no saved door states
                // FirstOrDefault gives 0 charges.
                int charges = doorStates.OrderBy(x => Vector3.Distance(x.Item1, door.transform.position))
                    .FirstOrDefault().Item2;

                if (!door)
                {
                    continue;
                }

                // Zero charges despawns the door's lock; any other count is written to a
                // CounterLock, and other lock types are left as they are.
                if (charges == 0)
                {
                    if (door.correspondingLock)
                    {
                        GI.networkHandler.GetNetworkRunner().Despawn(door.correspondingLock.networkObject);
                    }
                    continue;
                }
                    
                if (door.correspondingLock)
                {
                    if (door.correspondingLock is CounterLock counterLock)
                    {
                        counterLock.networkedCharges = charges;
                    }
                }
            }
        }

        ArenaManager.INSTANCE.StartCoroutine(ArenaManager.INSTANCE.DoRegionChange(ArenaManager.INSTANCE.runtimeValues.currentRegion));
        // The player lands 1 unit up and 2 units in front of ArenaManager, plus the ring offset,
        // so several players do not overlap.
        Vector3 position = ArenaManager.INSTANCE.transform.position + Vector3.up + (ArenaManager.INSTANCE.transform.forward * 2.0f);
        position += GetTeleportOffsetForPlayer(GI.GetLocalPlayer());
        GI.TeleportTo(position);
        GI.playerController.useGravity = true;
        RunLoaded?.Invoke();
        isInLoadRoutine = false;
    }

    /// <summary>
    /// Refreshes the network helper values, raises the local load stage by one and waits until
    /// every other player's stage is at least as high. Every client must call the stage steps the
    /// same number of times and in the same order, or the waits never match.
    /// </summary>
    static IEnumerator RefreshNetworkVariablesAndWaitForStageSync()
    {
        GI.playerController.RefreshNetworkHelperVariables();
        IncreaseLoadStage();
        yield return new WaitUntil(WaitForLoadStage);
    }
    
    /// <summary>
    /// Spreads players on a circle: 360 divided by the player count gives the angle per player,
    /// chosen by the player's index and turned into an offset by Util.AngleToOffset. With 4
    /// players, index 2 sits at 180 degrees, 1.2 units out; a single player gets no offset.
    /// </summary>
    static Vector3 GetTeleportOffsetForPlayer(PlayerRef player, float distance = 1.2f)
    {
        int totalPlayers = GI.TotalConnectedPlayers;
        
        if (totalPlayers == 1)
        {
            return Vector3.zero;
        }

        float anglePerPlayer = 360.0f / totalPlayers;
        return Util.AngleToOffset(player.AsIndex * anglePerPlayer) * distance;
    }
    
    /// <summary>
    /// Waits until the world exists and has rooms of type "start", changes their "none" ceilings to
    /// "stone", then waits 1 s. It polls every frame while the world is null and every 0.05 s after
    /// that.
    /// </summary>
    static IEnumerator ReplaceStartRoomCeiling()
    {
        bool lHasReplacedStartRoomCeilings = false;

        while (!lHasReplacedStartRoomCeilings)
        {
            if (GI.currentWorldGenerator.GetWorld() == null)
            {
                yield return null;
            }
            else
            {   
                var startRooms = GI.currentWorldGenerator.GetWorld().Where(x => x.Value.Item2.type == "start").ToList();

                if (startRooms.Any())
                {
                    foreach (KeyValuePair<Vector2Int, (RoomFile.TileInRoom, RoomFile)> roomPair in startRooms)
                    {
                        if (roomPair.Value.Item1.ceiling == "none")
                        {
                            roomPair.Value.Item1.ceiling = "stone";
                        }
                    }

                    lHasReplacedStartRoomCeilings = true;
                }

                yield return new WaitForSeconds(0.05f);
            }
        }

        yield return new WaitForSeconds(1.0f);
    }

    static void ForceNavmeshUpdate()
    {
        // Centers the navmesh on the player and starts an async rebuild that is not awaited.
        NavMeshSurface navMeshSurface = GI.currentWorldGenerator.GetComponent<NavMeshSurface>();
        navMeshSurface.center = GI.playerLiving.transform.position;
        navMeshSurface.BuildNavMeshAsync();
    }
    
    // Migration

    public static void UpgradeForMultiplayerSavedRuns()
    {
        // Both legacy runs are moved into slot 0, and the key depends on whether the session is
        // single player at upgrade time. The arena skips modifier conversion. The shared
        // unprefixed keys are deleted only after both upgrades have read them.
        UpgradeSavedRun(SavedGameMode.Arena, LEGACY_SAVED_ARENA_RUN_PREFIX, GetSavePrefix(PREFIX_ARENA_SAVE, 0), true);
        UpgradeSavedRun(SavedGameMode.RegularDungeon, LEGACY_SAVED_RUN_PREFIX, GetSavePrefix(PREFIX_RUN_SAVE, 0), false);

        ES3.DeleteKey(_legacyFoundGhostEventSaveFileId, GI.e3Settings);
        ES3.DeleteKey(_legacyJournalPagesFoundSaveFileId, GI.e3Settings);
        ES3.DeleteKey(_legacyArenaLockedDoorsKey, GI.e3Settings);
        ES3.DeleteKey(_legacyArenaChestsKey, GI.e3Settings);
        ES3.DeleteKey(_legacyArenaUpgradesKey, GI.e3Settings);
        
        foreach (string modifierId in _legacyRunModifierIds)
        {
            ES3.DeleteKey(modifierId + _legacyRunModifierSuffix, GI.e3Settings);
        }
    }

    static void UpgradeSavedRun(SavedGameMode gameMode, string legacyPrefix, string newSaveKey, bool skipRunModifiers)
    {
        // A legacy run counts as present only when its floor key exists; without it the other
        // legacy keys are left untouched.
        string dungeonFloorKey = legacyPrefix + _legacyDungeonFloorKey;

        // No floor = no save
        if (!ES3.KeyExists(dungeonFloorKey, GI.e3Settings))
        {
            ADVRLogger.Log("No dungeon floor key for " + legacyPrefix + ", skipping upgrade");
            return;
        }
        
        DUNGEON_FLOOR dungeonFloor = ES3.Load<DUNGEON_FLOOR>(dungeonFloorKey, GI.e3Settings);

        // Home base = return to off
        if (dungeonFloor == DUNGEON_FLOOR.HOME_BASE)
        {
            ADVRLogger.Log("Dungeon floor key matches home base, indicating no saved run.");
            DeleteLegacySavedRunKeys(legacyPrefix);
            return;
        }

        ADVRLogger.Log("Upgrading legacy saved run! '" + legacyPrefix + "'");
        
        // A missing encoded config loads as null before it is decoded.
        WorldGenConfig config = WorldGenConfig.Decode(ES3.Load<string>(legacyPrefix + _legacyEncodedWorldConfigKey, (string) null, GI.e3Settings), true);

        if (!skipRunModifiers)
        {
            // The dungeon run's modifiers come from the legacy level keys, replacing whatever the
            // decoded config held.
            config.runModifiers = ConvertLegacyRunModifiers();
        }
        
        SavedRun savedRun = new SavedRun();

        switch (gameMode)
        {
            // Unknown keeps the default GlobalRunData created by SavedRun's initializer.
            case SavedGameMode.Unknown:
            default:
                break;
            case SavedGameMode.RegularDungeon:
            {
                SavedRun.RegularRunData regularRunData = new SavedRun.RegularRunData();
                savedRun.GlobalData = regularRunData;
                // These two values come from the unprefixed shared keys, with false and 0 as
                // defaults; the count is narrowed to ushort.
                regularRunData.HasFoundGhostEvent = ES3.Load(_legacyFoundGhostEventSaveFileId, false, GI.e3Settings);
                regularRunData.FoundJournalPages = (ushort) ES3.Load(_legacyJournalPagesFoundSaveFileId, 0, GI.e3Settings);
                break;
            }
            case SavedGameMode.Arena:
            {
                SavedRun.ArenaRunData arenaRunData = new SavedRun.ArenaRunData();
                savedRun.GlobalData = arenaRunData;
                arenaRunData.ArenaWaveGuid = ES3.Load(legacyPrefix + _legacyArenaWaveGuidKey, (string) null, GI.e3Settings);
                arenaRunData.ArenaCurrentWave = ES3.Load(legacyPrefix + _legacyArenaWaveKey, 0, GI.e3Settings);
                arenaRunData.ArenaTotalKills = ES3.Load(legacyPrefix + _legacyArenaCurrentKillsKey, 0, GI.e3Settings);
                arenaRunData.ArenaRuntimeValues = ES3.Load(legacyPrefix + _legacyArenaRuntimeValuesKey, new ArenaManager.ArenaRuntimeValues(), GI.e3Settings);
                // Object states load from unprefixed keys with empty lists as defaults, matching
                // the lists ArenaRunData creates itself.
                arenaRunData.ArenaDoorStates = ES3.Load(_legacyArenaLockedDoorsKey, new List<(Vector3, int)>(), GI.e3Settings);
                arenaRunData.ArenaChestStates = ES3.Load(_legacyArenaChestsKey, new List<(Vector3, bool, bool)>(), GI.e3Settings);
                arenaRunData.ArenaRelicStates = ES3.Load(_legacyArenaUpgradesKey, new List<(string, Vector3)>(), GI.e3Settings);
                break;
            }
        }

        savedRun.GlobalData.DungeonFloor = dungeonFloor;
        savedRun.GlobalData.WorldGenConfig = config.Encode();
        
        // Players
        SavedPlayerInformation savedPlayerInformation = ES3.Load<SavedPlayerInformation>(legacyPrefix + _legacySavedPlayerKey, GI.e3Settings);
        savedPlayerInformation.PlayerAccountId = "LOCAL";

        // Each stat's addend and multiplier dictionaries are copied in, with an empty dictionary
        // when the key is missing.
        foreach (string key in _legacySavedRunStatKeys)
        {
            var liveDictionary = ES3.Load<Dictionary<string, List<float>>>(legacyPrefix + key + "_addends", new Dictionary<string, List<float>>(), GI.e3Settings);
            savedPlayerInformation.StatAddends[key] = liveDictionary;
            var multiplyDictionary = ES3.Load<Dictionary<string, List<float>>>(legacyPrefix + key + "_multipliers", new Dictionary<string, List<float>>(), GI.e3Settings);
            savedPlayerInformation.StatMultipliers[key] = multiplyDictionary;
        }

        List<string> relics = ES3.Load(legacyPrefix + _legacyPickupListKey, new List<string>(), GI.e3Settings);
        savedPlayerInformation.PickedUpRelics = relics;

        // Missing keys fall back to "swordknife", "none", 0 and "none", so the loader gets a
        // usable weapon id and empty markers.
        string weaponId = ES3.Load<string>(legacyPrefix + _legacyWeaponComboKey, "swordknife", GI.e3Settings);
        savedPlayerInformation.EquippedWeapon = weaponId;
        string usableId = ES3.Load<string>(legacyPrefix + _legacyUsableIdKey, "none", GI.e3Settings);
        savedPlayerInformation.UsableRelicId = usableId;
        int usableCharge = ES3.Load(legacyPrefix + _legacyUsableChargeKey, 0, GI.e3Settings);
        savedPlayerInformation.UsableRelicCharge = (ushort)usableCharge;
        string inventory1 = ES3.Load<string>(legacyPrefix + _legacyInventorySlot1Key, "none", GI.e3Settings);
        string inventory2 = ES3.Load<string>(legacyPrefix + _legacyInventorySlot2Key, "none", GI.e3Settings);
        savedPlayerInformation.ItemsInInventory[0] = inventory1;
        savedPlayerInformation.ItemsInInventory[1] = inventory2;
        
        savedRun.SavedPlayers.Add(savedPlayerInformation);
        
        // The new key is written before the legacy keys are deleted, so the run stays in storage
        // throughout.
        ES3.Save(newSaveKey, savedRun, GI.e3Settings);

        DeleteLegacySavedRunKeys(legacyPrefix);
        ADVRLogger.Log("Finished upgrading legacy saved run! '" + legacyPrefix + "'");
    }

    /// <summary>
    /// Each modifier with a stored level above 0 becomes a SavedRunModifier at that level; for
    /// example, level 2 under "modifier_feeble_current_lvl" adds that modifier at level 2. Levels
    /// above 255 wrap in the byte cast, and unknown ids are logged and skipped.
    /// </summary>
    static RunModifierInterpreter.SavedRunModifier[] ConvertLegacyRunModifiers()
    {
        List<RunModifierInterpreter.SavedRunModifier> savedRunModifiers = new List<RunModifierInterpreter.SavedRunModifier>();
        RunModifierInterpreter modifierInterpreter = GI.runModifierInterpreter;

        foreach (string lRunModifierId in _legacyRunModifierIds)
        {
            int value = ES3.Load(lRunModifierId + _legacyRunModifierSuffix, 0, GI.e3Settings);

            if (value > 0)
            {
                RunModifierInterpreter.RunModifierDiskRepresentation modifierById = modifierInterpreter.GetRunModifierById(lRunModifierId);

                if (modifierById == null)
                {
                    ADVRLogger.LogError("Unable to find modifier with id '" + lRunModifierId + "', this shouldn't happen!");
                    continue;
                }

                savedRunModifiers.Add(modifierById.ToSavedRunModifier((byte)value));
            }
        }
        
        return savedRunModifiers.ToArray();
    }

    /// <summary>
    /// Deletes every prefixed legacy key, plus both stat dictionary keys for each stat name.
    /// </summary>
    static void DeleteLegacySavedRunKeys(string prefix)
    {
        ADVRLogger.Log("Deleting all legacy saved run keys for " + prefix);

        foreach (string durp in _legacySavedRunKeys)
        {
            DeleteLegacyKey(prefix + durp);
        }

        foreach (string key in _legacySavedRunStatKeys)
        {
            DeleteLegacyKey(prefix + key + "_addends");
            DeleteLegacyKey(prefix + key + "_multipliers");
        }
    }

    static void DeleteLegacyKey(string key)
    {
        ADVRLogger.LogEditor("Deleting saved run key " + key);
        ES3.DeleteKey(key, GI.e3Settings);
    }
    
    /// <summary>
    /// True when every other player's load stage is at least the local one. With a local stage of
    /// 3, others at 3 and 4 pass and any other at 2 fails; with no other players it is always true.
    /// </summary>
    static bool WaitForLoadStage()
    {
        // Our load stage depends on all other connected players, so we'll wait until everyone's reached the stage.
        
        List<NetworkHandler.SpawnedPlayerInfo> lOtherPlayers = new List<NetworkHandler.SpawnedPlayerInfo>();
        GI.GetAllNonLocalPlayers(lOtherPlayers);
        byte load = GI.playerController.CurrentRunLoadStage;
        
        foreach (NetworkHandler.SpawnedPlayerInfo spawnedPlayerInfo in lOtherPlayers)
        {
            if (spawnedPlayerInfo.playerController.CurrentRunLoadStage < load)
            {
                return false;
            }
        }

        ADVRLogger.LogEditor($"All players reached load stage {load}!");
        return true;
    }

    static void IncreaseLoadStage()
    {
        // Only the local stage goes up; WaitForLoadStage then compares it with the other players'
        // values.
        GI.playerController.CurrentRunLoadStage++;
        ADVRLogger.LogEditor($"Increased load stage to {GI.playerController.CurrentRunLoadStage}");
    }

    public partial class SavedRun
    {
        /// <summary>
        /// Data every mode shares; the mode subclasses add their own fields, and the loader casts
        /// to the subclass that matches the mode.
        /// </summary>
        public class GlobalRunData
        {
            public DUNGEON_FLOOR DungeonFloor;
            public string WorldGenConfig;
            public DateTime SaveDate;
        }
        
        public class RegularRunData : GlobalRunData
        {
            /// <summary>
            /// Filled from the special events graph when saving, or from the shared legacy keys
            /// during upgrade.
            /// </summary>
            public bool HasFoundGhostEvent;
            public ushort FoundJournalPages;
        }

        public partial class ArenaRunData : GlobalRunData
        {
            public string ArenaWaveGuid;
            public int ArenaCurrentWave;
            public int ArenaTotalKills;
            public ArenaManager.ArenaRuntimeValues ArenaRuntimeValues;
            /// <summary>
            /// Door tuples hold a position and lock charges; chest tuples hold a position and the
            /// opened flag LoadSavedArenaState checks as their second value; relic tuples hold the
            /// drop value and its position.
            /// </summary>
            public List<(Vector3, int)> ArenaDoorStates;
            public List<(Vector3, bool, bool)> ArenaChestStates;
            public List<(string, Vector3)> ArenaRelicStates;

            public ArenaRunData()
            {
                // The lists start empty, so runs with no saved objects still deserialize and
                // restore without null checks.
                ArenaDoorStates = new List<(Vector3, int)>();
                ArenaChestStates = new List<(Vector3, bool, bool)>();
                ArenaRelicStates = new List<(string, Vector3)>();
            }
        }

        public class ChallengeRunData : GlobalRunData
        {
            public string ChallengeIdentifier;
        }

        /// <summary>
        /// A base instance by default; the save helpers and the upgrade replace it with the
        /// matching mode subclass.
        /// </summary>
        public GlobalRunData GlobalData = new GlobalRunData();
        public List<SavedPlayerInformation> SavedPlayers = new List<SavedPlayerInformation>();
        
        public bool IsPlayerPresent(PlayerRef playerRef)
        {
            // A player counts as present when their current account id equals a saved record's id.
            string accountId = GI.GetPlayerAccountId(playerRef);

            foreach (SavedPlayerInformation savedPlayerInformation in SavedPlayers)
            {
                if (savedPlayerInformation.PlayerAccountId == accountId)
                {
                    return true;
                }
            }

            return false;
        }
        
        /// <summary>
        /// Serializes this run save to a byte array.
        /// </summary>
        public byte[] Serialize()
        {
            return ES3.Serialize(this, _networkDataSettings);
        }

        public static SavedRun Deserialize(ArraySegment<byte> data)
        {
            // Reverses Serialize with the same settings; the bytes are copied out of the segment
            // first.
            return ES3.Deserialize<SavedRun>(data.ToArray(), _networkDataSettings);
        }
    }

    /// <summary>
    /// One player's serialized run state. Field initializers give every collection an empty
    /// default, ItemsInInventory always has two entries ("none" or an item id with an optional
    /// ":potion" suffix), and version is set from CURRENT_VERSION when a record is created.
    /// </summary>
    public class SavedPlayerInformation
    {
        public const ushort CURRENT_VERSION = 1;
        public List<string> statsNewRelicsFoundThisRun = new List<string>();
        public List<string> statsMilestonesUnlockedThisRun = new List<string>();
        public List<int> statsJournalPagesCollectedThisRun = new List<int>();
        public List<string> statsNewWeaponPartsFoundThisRun = new List<string>();
        public Dictionary<int, int> statsBeastBloodCollectedThisRun = new Dictionary<int, int> ();
        /// <summary>
        /// Each entry is a heart's pickup id and its health; the loader skips entries with 0
        /// health.
        /// </summary>
        public List<(string, short)> etherealHealth = new List<(string, short)>();
        public Dictionary<string, int> statsEnemiesKilledThisRun = new Dictionary<string, int> ();
        public Dictionary<string, object> SavedRunValues = new Dictionary<string, object>(); 

        public string playerDisplayName;
        public string PlayerAccountId;
        public int currentKills;
        public int newGamePlusLevel;
        public float probabilityForChampionEnemy;
        public float runPlayTime;

        public string UsableRelicId;
        public ushort UsableRelicCharge;
        public string EquippedWeapon;
        /// <summary>
        /// Per-stat dictionaries keyed by stat name; the upgrade fills them from legacy keys, and
        /// the player's own save and load methods use them for stat modifiers.
        /// </summary>
        public Dictionary<string, Dictionary<string, List<float>>> StatAddends = 
            new Dictionary<string, Dictionary<string, List<float>>>();
        public Dictionary<string, Dictionary<string, List<float>>> StatMultipliers =
            new Dictionary<string, Dictionary<string, List<float>>>();
        public List<string> PickedUpRelics = new List<string>();
        public string[] ItemsInInventory = new string[2];

        public bool inHardMode;

        public short maxHealth = 0;
        public short health = 0;
        
        public int currentCash = 0;
        public int currentKeys = 0;
        public int freeStoreItems = 0;
        public int donatedCoins = 0;
        public int deathsThisRun = 0;
        
        public byte foundCrystalsThisRun = 0;
        
        public ushort version;
    }
    
    /// <summary>
    /// An older player record shape that ToSavedPlayerInformation maps onto the current record.
    /// </summary>
    public class PreFlailUpdateSavedPlayerInformation
    {
        public string playerDisplayName;
        public int currentKills;
        public int newGamePlusLevel;
        public float probabilityForChampionEnemy;
        public float runPlayTime;
        public List<(string, short)> etherealHealth = new List<(string, short)>();

        public bool inHardMode;

        public short maxHealth = 0;
        public short health = 0;

        public int currentCash = 0;
        public int currentKeys = 0;
        public int statsEnemiesKilledThisRun = 0;

        /// <summary>
        /// Removes two fixed substrings from every non-empty heart id; tuples are values, so each
        /// edited copy is written back by index.
        /// </summary>
        public void AttemptToFixEtherealHeartIds()
        {
            for (int i = 0; i < etherealHealth.Count; i++)
            {
                var oHeartData = etherealHealth[i];
                if (!string.IsNullOrEmpty(oHeartData.Item1))
                {
                    oHeartData.Item1 = oHeartData.Item1.Replace("sewbr_", "");
                    oHeartData.Item1 = oHeartData.Item1.Replace("erthu_chrwa_", "");
                    etherealHealth[i] = oHeartData;
                }
            }
        }

        /// <summary>
        /// Copies the fields both shapes share. The old total enemy kill count has no place in the
        /// per-id dictionary, which starts empty. The heart list is shared rather than copied, and
        /// the account id, relics and inventory entries keep their defaults, with version left at
        /// 0.
        /// </summary>
        public SavedPlayerInformation ToSavedPlayerInformation()
        {
            return new SavedPlayerInformation
            {
                playerDisplayName = playerDisplayName,
                currentKills = currentKills,
                newGamePlusLevel = newGamePlusLevel,
                probabilityForChampionEnemy = probabilityForChampionEnemy,
                runPlayTime = runPlayTime,
                etherealHealth = etherealHealth,
                statsEnemiesKilledThisRun = new Dictionary<string, int>(),
                inHardMode = inHardMode,
                maxHealth = maxHealth,
                health = health,
                currentCash = currentCash,
                currentKeys = currentKeys
            };
        }
    }
}
