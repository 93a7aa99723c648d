/*
 * Runs each player's VR stat screen, equipped weapons and relic icons as a Fusion networked
 * behaviour. Spawned sets up the canvases by authority and starts a coroutine that waits for the
 * owning player's controller to collect hand slots. The state-authority copy also subscribes to
 * controller input and player join and leave events, and Despawned removes them again.
 * ApplyWeaponCombo spawns weapons and writes their ids into a networked struct, whose change
 * callback resolves them back to WeaponBase references. Update throttles calls to
 * RefreshDetailInfos, which redraws local stats, publishes them into a networked array and draws
 * other players' stats from their own inventories' arrays.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Fusion.Addons.SimpleKCC;
using Fusion;
using static ModLoader;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.XR;

public class Inventory : ADVRNetworkBehaviourSimple
{
    /// <summary>
    /// The same key is used to register the UI pointer when the screen opens and to unregister it
    /// when it closes or despawns, so the two calls always match.
    /// </summary>
    private const string _uiPointerId = "Inventory";
    #region Networked Variables
    
    /// <summary>
    /// These four fields are not networked. The weapon references are rebuilt from the ids in
    /// CurrentNetworkedWeaponInfo by its change callback, and the hands are set by SetWeaponHands.
    /// </summary>
    public WeaponBase currentPrimaryWeapon;
    public WeaponBase currentSecondaryWeapon;
    public PlayerHand primaryWeaponHand;
    public PlayerHand secondaryWeaponHand;
    /// <summary>
    /// One short per entry of PlayerLiving.NetworkedStats, in that array's order, written by
    /// SyncMostRecentStatValues. Other peers read it in UpdateNetworkedPlayerStats, so both sides
    /// must use the same index order.
    /// </summary>
    [Networked, Capacity(PlayerLiving.NETWORKED_STATS_LENGTH)] public NetworkArray<short> MostRecentStatValues { get; }
    /// <summary>
    /// Holds the combo id and both weapon NetworkIds. The whole struct is passed by ref to the stat
    /// UIs, so they read the live networked data rather than a copy.
    /// </summary>
    [Networked, OnChangedRender(nameof(CurrentNetworkedWeaponInfoChanged))] public ref InventoryWeaponInfo CurrentNetworkedWeaponInfo => ref MakeRef<InventoryWeaponInfo>();
    /// <summary>
    /// Turns the networked ids into weapon components. Only the state authority then points each
    /// weapon's damage and crit stats at the local player's primary or secondary stat objects, so
    /// hits use the owner's current values.
    /// </summary>
    private void CurrentNetworkedWeaponInfoChanged()
    {
        currentPrimaryWeapon = Runner.TryGetNetworkedBehaviourFromNetworkedObjectRef<WeaponBase>(CurrentNetworkedWeaponInfo.currentPrimaryWeaponId);
        ADVRLogger.Log("Found primary Weapon: " + currentPrimaryWeapon + " " + CurrentNetworkedWeaponInfo.currentPrimaryWeaponId);
        currentSecondaryWeapon = Runner.TryGetNetworkedBehaviourFromNetworkedObjectRef<WeaponBase>(CurrentNetworkedWeaponInfo.currentSecondaryWeaponId);
        ADVRLogger.Log("Found secondary Weapon: " + currentSecondaryWeapon + " " + CurrentNetworkedWeaponInfo.currentSecondaryWeaponId);
        
        if (HasStateAuthority)
        {
            if (currentPrimaryWeapon != null)
            {
                currentPrimaryWeapon.damageStat = GameHandler.INSTANCE.playerLiving.PrimaryDamage;
                currentPrimaryWeapon.criticalChanceStat = GameHandler.INSTANCE.playerLiving.PrimaryCritChance;
            }

            if (currentSecondaryWeapon != null)
            {
                currentSecondaryWeapon.damageStat = GameHandler.INSTANCE.playerLiving.SecondaryDamage;
                currentSecondaryWeapon.criticalChanceStat = GameHandler.INSTANCE.playerLiving.SecondaryCritChance;
            }
        }
    }
    
    #endregion

    // Config
    [Header("Configuration")]
    public Animator animo;
    public GameObject proxyCanvas;
    public GameObject proxyStatsCanvas;
    public GameObject localCanvas;
    /// <summary>
    /// Stays null until WaitForPlayerSlots finishes, so GetSlot and slot clearing depend on that
    /// coroutine having completed.
    /// </summary>
    [NonSerialized] public Slot[] slots;
    public GameObject buttonEndRun;
    public List<UIPickupImage> pickupsInInventory;
    public RectTransform hoverInfos;
    public bool preventStatScreenFromOpening;
    public GameObject btnSummonLivTablet;
    public GameObject btnReportIssue;

    [Header("Text Infos")] public TextMeshProUGUI seedInfos;

    public TextMeshProUGUI hardModeInfos;

    public OverlayStat statSwordCrit;
    public OverlayStat statSwordDmg;
    public OverlayStat statEvasion;
    public OverlayStat statShopDiscount;
    public OverlayStat statKnifeCrit;
    public OverlayStat statKnifeDmg;
    public OverlayStat statLuck;
    public OverlayStat statMortality;
    public GameObject hoverInfoStatsEntry;
    public Transform hoverInfoStatsParent;
    /// <summary>
    /// A single list on this instance for items shared across players in multiplayer. Per-player
    /// entries instead live in each player's own inventory's pickupsInInventory.
    /// </summary>
    private   List<UIPickupImage>  _sharedPickupsInInventory = new();
    public TextMeshProUGUI newGamePlusIndicator;
    public NetworkedPlayerStatUI[] networkedPlayerStats;

    [Header("MP Settings")] public GameObject btnMuteUnmute;
    public Image imgMicButton;
    public Sprite micEnabled;
    public Sprite micDisabled;

    [Header("Pickup Infos")] public Sprite spriteQuestionMark;

    public GameObject pickupInfosObj;

    //UI Holder
    public Transform uiParentOfPickupParent;
    public Transform uiParentOfSharedRelics;
    public Transform uiTextOfSharedRelics;
    public Transform[] uiParentOfPickupPlayers;
    public StatScreen_PlayerSettings[] uiParentOfPickupPlayerNameAndSettings;

    /// <summary>
    /// Animator parameter hashes are computed once so SetBool and SetTrigger skip a string lookup
    /// on each call.
    /// </summary>
    private static readonly int _opened1 = Animator.StringToHash("opened");
    private static readonly int _settings = Animator.StringToHash("settings");
    
    /// <summary>
    /// The only record of whether the stat screen is open. OpenStatScreen flips it, and Close,
    /// Update's rate choice and Despawned's pointer cleanup all read it.
    /// </summary>
    private bool _opened;
    /// <summary>
    /// Seconds gathered since the last RefreshDetailInfos, advanced in Update by
    /// GameHandler.DELTA_TIME.
    /// </summary>
    private float _lastStatUpdate;
    public float updateRateInventoryOpenedSeconds = 1f;
    public float updateRateInventoryClosedSeconds = 2.5f;
    
    /// <summary>
    /// Scratch collections reused on every stats refresh to avoid allocations. UpdateStatsUi
    /// empties both in its finally block.
    /// </summary>
    private readonly List<NetworkHandler.SpawnedPlayerInfo> _networkedPlayerInfos = new();
    private readonly Dictionary<PlayerLiving.PlayerStat, short> _playerStatToRecentValue = new();

    /// <summary>
    /// Fusion network structs need fixed-size fields, so the combo id is a NetworkString capped at
    /// 32 characters.
    /// </summary>
    public struct InventoryWeaponInfo : INetworkStruct
    {
        public NetworkString<_32> currentWeaponComboId;
        public NetworkId currentPrimaryWeaponId;
        public NetworkId currentSecondaryWeaponId;
    }
    
    /// <summary>
    /// Polls once per frame until the network object has an input authority, GI is initialized and
    /// that player's controller exists. It then gathers every Slot, inactive ones included. OrderBy
    /// on a bool sorts false before true and keeps ties in order, so the right-hand slot moves
    /// last, for example Right, Left, Belt becomes Left, Belt, Right.
    /// </summary>
    IEnumerator WaitForPlayerSlots()
    {
        NetworkHandler.SpawnedPlayerInfo player;
        while (true)
        {
            if (networkObject == null || !GI.initialized || networkObject.InputAuthority == PlayerRef.None)
            {
                yield return null;
                continue;
            }

            player = GI.GetPlayerById(networkObject.InputAuthority);
            if (player != null && player.playerController != null)
            {
                break;
            }

            yield return null;
        }
            
        slots = player.playerController.GetComponentsInChildren<Slot>(true).OrderBy(x => x.slotID == Slot.SLOT_ID.RIGHT_HAND).ToArray();
    }
    

    /// <summary>
    /// Proxies show only the proxy canvas, while the owner gets the local and stats canvases. The
    /// report button starts hidden until OpenStatScreen decides whether to show it.
    /// </summary>
    public override void Spawned()
    {
        base.Spawned();

        proxyCanvas.SetActive(!HasStateAuthority);
        localCanvas.SetActive(HasStateAuthority);
        proxyStatsCanvas.SetActive(HasStateAuthority);
        btnReportIssue.SetActive(false);

        StartCoroutine(WaitForPlayerSlots());

        // Only the state-authority instance wires up input and events and registers itself as
        // GI.inventory, which is why Despawned returns early for proxies.
        if (HasStateAuthority)
        {
            GI.playerController.InputActions.LeftHand.SecondaryButton.performed += LeftControllerSecondaryButtonPressed;
            GI.playerController.InputActions.RightHand.SecondaryButton.performed += RightControllerSecondaryButtonPressed;
            GI.playerController.InputActions.LeftHand.Trigger.performed += LeftControllerTriggerPressed;
            GI.playerController.InputActions.RightHand.Trigger.performed += RightControllerTriggerPressed;
            GI.playerController.InputActions.LeftHand.Trigger.canceled += LeftControllerTriggerReleased;
            GI.playerController.InputActions.RightHand.Trigger.canceled += RightControllerTriggerReleased;

            GI.AfterPlayerJoined += GI_AfterPlayerJoined;
            GI.PlayerLeft += GI_PlayerLeft;
            
            pickupsInInventory = new List<UIPickupImage>();
            btnSummonLivTablet.gameObject.SetActive(false);

            GI.inventory = this;
            RefreshFoundPickupConfiguration();
            // The controller's inventory reference is set only once its network object is valid,
            // so the assignment waits on that condition.
            RunWhen(() => GI.playerController.networkObject.IsValid, () =>
            {
                GI.playerController.networkedPlayerInventory = this;
            });
        }
    }

   

    /// <summary>
    /// Throttles refreshes to the owning client. For example, with the screen closed at 2.5 s, a
    /// refresh runs once the counter reaches at least 2.5; the counter then resets to 0 and the
    /// leftover fraction is dropped.
    /// </summary>
    private void Update()
    {
        if (!HasStateAuthority || !GI.initialized)
        {
            return;
        }

        _lastStatUpdate += GameHandler.DELTA_TIME;
        float updateRate = IsInventoryOpen()
            ? updateRateInventoryOpenedSeconds
            : updateRateInventoryClosedSeconds;

        if (_lastStatUpdate < updateRate)
        {
            return;
        }
       
        _lastStatUpdate = 0;
        RefreshDetailInfos();
    }

  
 
    /// <summary>
    /// A leaving player's panel is hidden right away by rebuilding the panel layout from the
    /// remaining players.
    /// </summary>
    private void GI_PlayerLeft(PlayerRef pPlayerRef)
    {
        if (HasStateAuthority)
        {
            RefreshFoundPickupConfiguration();
        }
    }

    /// <summary>
    /// Despawned must remove the same handlers Spawned added, including the controller input
    /// handlers.
    /// </summary>
    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        base.Despawned(runner, hasState);

        // Proxies never subscribed in Spawned, so there is nothing to remove.
        if (!HasStateAuthority)
        {
            return;
        }
        
        GI.AfterPlayerJoined -= GI_AfterPlayerJoined;
        GI.PlayerLeft -= GI_PlayerLeft;
        GI.playerController.InputActions.LeftHand.SecondaryButton.performed -= LeftControllerSecondaryButtonPressed;
        GI.playerController.InputActions.RightHand.SecondaryButton.performed -= RightControllerSecondaryButtonPressed;
        GI.playerController.InputActions.LeftHand.Trigger.performed -= LeftControllerTriggerPressed;
        GI.playerController.InputActions.RightHand.Trigger.performed -= RightControllerTriggerPressed;
        GI.playerController.InputActions.LeftHand.Trigger.canceled -= LeftControllerTriggerReleased;
        GI.playerController.InputActions.RightHand.Trigger.canceled -= RightControllerTriggerReleased;
        // Releases the UI pointer only if the screen was open, matching the registration made in
        // OpenStatScreen.
        DisableUiPointerIfInventoryOpen();
    }

    private void DisableUiPointerIfInventoryOpen()
    {
        if (!_opened)
        {
            return;
        }

        GI.playerController.UnregisterForUiPointer(_uiPointerId);
    }

    /// <summary>
    /// A joining player's data may not be ready yet, so the layout rebuild goes through
    /// RunWhenValid.
    /// </summary>
    private void GI_AfterPlayerJoined(PlayerRef pPlayerRef)
    {
        RunWhenValid(RefreshFoundPickupConfiguration);
    }
    
    /// <summary>
    /// Hides every player panel first, then shows one per current player at that player's index in
    /// spawnedPlayers, so departed players' panels stay hidden. The shared relics section only
    /// shows in multiplayer. The local panel is moved to the top, and the shared relics and their
    /// label are moved first afterwards, so the label ends up above the relics.
    /// </summary>
    private void RefreshFoundPickupConfiguration()
    {
        Vector2 gridSizeOfRelicsParent = new Vector2(2.5f, 2.5f);
        for (int i = 0; i < uiParentOfPickupPlayers.Length; i++)
        {
            uiParentOfPickupPlayers[i].gameObject.SetActive(false);
            uiParentOfPickupPlayerNameAndSettings[i].gameObject.SetActive(false);
        }
        uiParentOfSharedRelics.gameObject.SetActive(GI.IsMultiPlayer());
        uiTextOfSharedRelics.gameObject.SetActive(GI.IsMultiPlayer());
        foreach (NetworkHandler.SpawnedPlayerInfo networkPlayer in GI.GetAllPlayers())
        {
            
            // Each player returned by GetAllPlayers must be present in spawnedPlayers, and the
            // index must fall within both panel arrays.
            int index = GI.networkHandler.spawnedPlayers.IndexOf(networkPlayer);
            
            uiParentOfPickupPlayers[index].gameObject.SetActive(true);
            if (GI.IsMultiPlayer())
            {
                uiParentOfPickupPlayerNameAndSettings[index].gameObject.SetActive(true);
                uiParentOfPickupPlayerNameAndSettings[index].txtPlayerName.text = networkPlayer.playerController.GetPlayerDisplayName();
            }
            if (networkPlayer.spawnedPlayerId == Runner.LocalPlayer)
            {
                uiParentOfPickupPlayers[index].SetAsFirstSibling();
                uiParentOfPickupPlayerNameAndSettings[index].transform.SetAsFirstSibling();
                // The local player's own entry hides its per-player buttons.
                uiParentOfPickupPlayerNameAndSettings[index].SetButtonsActive(false);
            }

            uiParentOfPickupPlayers[index].GetComponent<GridLayoutGroup>().cellSize = gridSizeOfRelicsParent;

        }
        uiParentOfSharedRelics.SetAsFirstSibling();
        uiTextOfSharedRelics.SetAsFirstSibling();
    }
    

    /// <summary>
    /// First throws if slots is still null or if no slot has the requested id.
    /// </summary>
    public Slot GetSlot(Slot.SLOT_ID pSlotId)
    {
        return slots.First(x => x.slotID == pSlotId);
    }

    /// <summary>
    /// Despawns whichever weapons exist through the runner. The weapon fields and the networked ids
    /// are not changed here.
    /// </summary>
    public void ClearEquippedWeapons()
    {
        if (currentPrimaryWeapon)
        {
            currentPrimaryWeapon.gameObject.SetActive(true);
            Runner.Despawn(currentPrimaryWeapon.networkObject);
        }

        if (currentSecondaryWeapon)
        {
            currentSecondaryWeapon.gameObject.SetActive(true);
            Runner.Despawn(currentSecondaryWeapon.networkObject);
        }
    }

    public void PressedSummonLivTabletButton()
    {
        GameHandler.INSTANCE.SummonLivTablet();
    }

    public void ToggleMutePlayer()
    {
        GI.playerController.ToggleMuteUnmute();
        // The icon is read back from the recorder after the toggle, so it shows the resulting
        // state.
        imgMicButton.sprite = GI.playerController.voiceRecorder.RecordingEnabled ? micEnabled : micDisabled;
    }

    /// <summary>
    /// Does nothing without a selected combo. When one is selected, the secondary weapon's handler
    /// runs before the primary's, and both receive the hand that released the trigger.
    /// </summary>
    void ControllerTriggerReleased(PlayerHand.HandType handType)
    {
        if (GI.weaponComboInterpreter.currentSelectedWeaponCombo == null)
        {
            return;
        }

        var playerHand = handType == PlayerHand.HandType.Right
            ? GI.playerController.rightHand
            : GI.playerController.leftHand;

        if (currentSecondaryWeapon != null)
        {
            GI.weaponComboInterpreter.currentSelectedWeaponCombo.Execute("onTriggerReleased",
                currentSecondaryWeapon, playerHand);
        }

        if (currentPrimaryWeapon != null)
        {
            GI.weaponComboInterpreter.currentSelectedWeaponCombo.Execute("onTriggerReleased",
                currentPrimaryWeapon, playerHand);
        }
    }

    private void RightControllerTriggerReleased(InputAction.CallbackContext obj)
    {
        ControllerTriggerReleased(PlayerHand.HandType.Right);
    }

    private void LeftControllerTriggerReleased(InputAction.CallbackContext obj)
    {
        ControllerTriggerReleased(PlayerHand.HandType.Left);
    } 
    
    /// <summary>
    /// A missing hand ends the call. hasSomethingInHand is computed once and passed to both
    /// weapons, and the null-conditional means no combo gives no call.
    /// </summary>
    void ControllerTriggerPressed(PlayerHand.HandType handType)
    {
        var playerHand = handType == PlayerHand.HandType.Right
            ? GI.playerController.rightHand
            : GI.playerController.leftHand;

        if (playerHand == null)
        {
            return;
        }

        var hasSomethingInHand = !playerHand.IsHandEmpty(!Util.UsesGripAsEquip());
        
        if (currentSecondaryWeapon != null)
        {
            GI.weaponComboInterpreter.currentSelectedWeaponCombo?.Execute("onTriggerPressed", currentSecondaryWeapon, playerHand, hasSomethingInHand);
        }

        if (currentPrimaryWeapon != null)
        {
            GI.weaponComboInterpreter.currentSelectedWeaponCombo?.Execute("onTriggerPressed", currentPrimaryWeapon, playerHand, hasSomethingInHand);
        }
    }

    private void RightControllerTriggerPressed(InputAction.CallbackContext obj)
    {
        ControllerTriggerPressed(PlayerHand.HandType.Right);
    }

    private void LeftControllerTriggerPressed(InputAction.CallbackContext obj)
    {
        ControllerTriggerPressed(PlayerHand.HandType.Left);
    }

    /// <summary>
    /// Writes to networked state, so it must run where this object has state authority. Each weapon
    /// is spawned at a far-off position with the local player as input authority, and storing its
    /// Id fires CurrentNetworkedWeaponInfoChanged. Override paths map to item ids, for example
    /// "mods/items/override_sword.lua" becomes "mods/items/sword.lua", then "mods/items/sword",
    /// then "sword".
    /// </summary>
    public void ApplyWeaponCombo(WeaponComboInterpreter.WeaponComboDiskRepresentation repre)
    {
        var networkRunner = GI.networkHandler.GetNetworkRunner();

        CurrentNetworkedWeaponInfo.currentWeaponComboId = repre.id;

        if (repre.primaryWeapon)
        {
            var primaryWeapon = networkRunner.Spawn(repre.primaryWeapon, Vector3.one * 1000, Quaternion.identity, networkRunner.LocalPlayer);
            CurrentNetworkedWeaponInfo.currentPrimaryWeaponId = primaryWeapon.Id;
        }

        if (repre.secondaryWeapon)
        {
            var secondaryWeapon = networkRunner.Spawn(repre.secondaryWeapon, Vector3.one * 1100, Quaternion.identity, networkRunner.LocalPlayer);
            CurrentNetworkedWeaponInfo.currentSecondaryWeaponId = secondaryWeapon.Id;
        }
        
        foreach (var (path, mod) in repre.itemOverrides)
        {
            // Replace acts anywhere in the path, not only in the file name, before the last
            // segment is taken.
            var idToOverride = path.Replace("override_", String.Empty).Replace(".lua", String.Empty).Split('/').Last();

            // Find item with corresponding id
            var pickup = GI.itemInterpreter.pickupsOnDisk
                .FirstOrDefault(x => x.id == idToOverride);

            // A matching item has its code replaced and its hash recomputed from the full override
            // path, then its onLoad runs on the new code. Items with no match are logged and
            // skipped.
            if (pickup != null)
            {
                // Override execute function with content of the file
                pickup.OverwriteCode(mod.Item1);
                // Update Hash
                pickup.idAsHash = Util.GetDeterministicStringHash(path);
                // Run OnLoad Trigger
                pickup.Execute("onLoad");
            }
            else
            {
                ADVRLogger.LogError($"Could not find item with id: {idToOverride} to override");
            }
        }
    }


    private void RightControllerSecondaryButtonPressed(InputAction.CallbackContext context)
    {
        ControllerSecondaryButtonPressed(GI.playerController.rightHand);
    }

    private void LeftControllerSecondaryButtonPressed(InputAction.CallbackContext context)
    {
        ControllerSecondaryButtonPressed(GI.playerController.leftHand);
    }

    /// <summary>
    /// The hand is looked up again on the controller by its type. If it is the primary weapon hand,
    /// the combo gets onSecondaryButtonPressed for the primary weapon. Any other hand toggles the
    /// stat screen, except when a single-player character is dead.
    /// </summary>
    private void ControllerSecondaryButtonPressed(PlayerHand playerHand)
    {
        var playerHandToPass = playerHand.handType == PlayerHand.HandType.Right
            ? GI.playerController.rightHand
            : GI.playerController.leftHand;

        if (primaryWeaponHand != null && primaryWeaponHand == playerHand)
        {
            GI.weaponComboInterpreter.currentSelectedWeaponCombo?.Execute("onSecondaryButtonPressed",
                currentPrimaryWeapon,
                playerHandToPass);
        }
        else
        {
            if (GI.playerLiving.isDead && GI.IsSinglePlayer())
            {
                return;
            }

            OpenStatScreen();
        }
    }

    public bool IsInventoryOpen()
    {
        return _opened;
    }

    /// <summary>
    /// An item counts as shared only when more than one player exists. The list comes from the
    /// affected player's inventory, not necessarily this one. For example, with 2 of an item and
    /// one removed the count is 1 and the number updates; at 0 the icon is removed and destroyed.
    /// </summary>
    public void RemovePickupImage(ItemInterpreter.PickupDiskRepresentation pUpgrade, PlayerRef pPlayer)
    {
        var isReallySharedPickup = GI.GetAllPlayers().Count > 1 && pUpgrade.isSharedItem;
        var playerInventory = GI.GetPlayerById(pPlayer).playerController.networkedPlayerInventory;

        var currentPickupList = isReallySharedPickup ? _sharedPickupsInInventory : playerInventory.pickupsInInventory;

        for (int i = 0; i < currentPickupList.Count; i++)
        {
            var pickup = currentPickupList[i];

            if (pickup.correspondingUpgrade == pUpgrade)
            {
                // Entries are removed only when the player's count (for shared entries, the
                // all-players total) reaches zero; otherwise only the shown number is updated.
                // The loop returns after the first match.
                if (isReallySharedPickup
                        ? GI.itemInterpreter.GetUpgradeAmountAllPlayers(pUpgrade) <= 0
                        : GameHandler.INSTANCE.itemInterpreter.GetUpgradeAmountFromPlayer(pPlayer, pUpgrade) <= 0)
                {
                    currentPickupList.Remove(pickup);
                    Destroy(pickup.gameObject);
                }
                else if (isReallySharedPickup)
                {
                    pickup.SetAmount(GI.itemInterpreter.GetUpgradeAmountAllPlayers(pUpgrade));
                }
                else
                {
                    pickup.UpdateNumbers(pPlayer);
                }

                return;
            }
        }
    }

    /// <summary>
    /// An existing entry for the upgrade has its number refreshed and the method returns, since the
    /// foreach returns on its first match. Otherwise a new icon goes under the shared parent or the
    /// panel at the player's spawnedPlayerIndex, using a question-mark sprite when none is given.
    /// </summary>
    public void AddPickupImage(Sprite sprite, ItemInterpreter.PickupDiskRepresentation upgrade, PlayerRef player)
    {
        var isReallySharedPickup = GI.IsMultiPlayer() && upgrade.isSharedItem;
        var playerInventory = GI.GetPlayerById(player).playerController.networkedPlayerInventory;

        var currentPickupList = isReallySharedPickup ? _sharedPickupsInInventory : playerInventory.pickupsInInventory;
        
        foreach (var pickup in currentPickupList.Where(x => x.correspondingUpgrade == upgrade))
        {
            if (isReallySharedPickup)
            {
                pickup.SetAmount(GI.itemInterpreter.GetUpgradeAmountAllPlayers(upgrade));
            }
            else
            {
                pickup.UpdateNumbers(player);
            }
            return;
        }

        Transform parent = isReallySharedPickup
            ? uiParentOfSharedRelics
            : uiParentOfPickupPlayers[GI.GetPlayerById(player).spawnedPlayerIndex];
        // Passing true keeps the prefab's world pose under the new parent, which is why the local
        // scale, rotation and position are reset below.
        var newEntry = Instantiate(pickupInfosObj, parent, true).GetComponent<UIPickupImage>();
        
        newEntry.hoverInfos = hoverInfos;
        newEntry.correspondingUpgrade = upgrade;
        
        newEntry.GetComponent<Image>().sprite =
            sprite == null ? spriteQuestionMark : sprite;
        
        // Forces the grid to lay out at once instead of waiting for the next layout pass.
        LayoutRebuilder.ForceRebuildLayoutImmediate(parent.GetComponent<RectTransform>());
        
        currentPickupList.Add(newEntry);

        RectTransform rect = newEntry.GetComponent<RectTransform>();
        rect.localScale = Vector3.one;
        rect.localRotation = Quaternion.identity;
        rect.localPosition = Vector3.zero;
    }

    public void OpenMainMenu()
    {
        GI.mainMenu.OpenMainMenu();
    }

    /// <summary>
    /// Passing true puts the primary weapon in the left hand and the secondary in the right; false
    /// swaps them.
    /// </summary>
    public void SetWeaponHands(bool left)
    {
        primaryWeaponHand = left ? GI.playerController.leftHand : GI.playerController.rightHand;
        secondaryWeaponHand = left ? GI.playerController.rightHand : GI.playerController.leftHand;
    }

    /// <summary>
    /// The lists are cleared on every instance. Slots and UI children are cleared only by the state
    /// authority, walking children from the end. Unity's Destroy takes effect at the end of the
    /// frame, so childCount does not shrink during the loop.
    /// </summary>
    public void ClearInventory()
    {
        pickupsInInventory.Clear();
        _sharedPickupsInInventory.Clear();
        if (HasStateAuthority)
        {
            
            if(slots != null)
            {
                foreach (var slot in slots)
                {
                    slot.ClearSlot();
                }
            }

            foreach (var playerUiList in uiParentOfPickupPlayers)
            {
                for (int x = playerUiList.childCount - 1; x >= 0; x--)
                {
                    Destroy(playerUiList.GetChild(x).gameObject);
                }
            }
            for (int x = uiParentOfSharedRelics.childCount - 1; x >= 0; x--)
            {
                Destroy(uiParentOfSharedRelics.GetChild(x).gameObject);
            }
            
        }
    }

    /// <summary>
    /// The primary weapon is checked first. The secondary is checked only if the primary is missing
    /// or lacks T, and null is returned when neither has it.
    /// </summary>
    public T TryGetComponentFromWeapons<T>() where T : Component
    {
        if ((currentPrimaryWeapon
             && currentPrimaryWeapon.TryGetComponent<T>(out var resultingComponent))
            || (currentSecondaryWeapon
                && currentSecondaryWeapon.TryGetComponent<T>(out resultingComponent)))
        {
            return resultingComponent;
        }

        return null;
    }

    /// <summary>
    /// Redraws the mic icon, tablet button, stats, new game plus text, hard mode text and seed. The
    /// new game plus text stays empty at level 0. Levels 1 to 3 show the prefix and that many plus
    /// signs, for example level 2 gives "prefix ++", and higher levels give "prefix + 5". Levels 1
    /// and 2 have their own hint, and 3 and above share the ngplus3 hint.
    /// </summary>
    public void RefreshDetailInfos()
    {
        PlayerLiving authority = GI.playerLiving;
        if (GI.playerController.voiceRecorder)
        {
            imgMicButton.sprite = GI.playerController.voiceRecorder.RecordingEnabled ? micEnabled : micDisabled;
        }

        var livTablet = GameHandler.GetLivTablet();
        btnSummonLivTablet.SetActive(livTablet != null && livTablet.activeSelf);
        
        UpdateStatsUi(authority);

        newGamePlusIndicator.text = "";

        if (authority.newGamePlusLevel > 0)
        {
            if (authority.newGamePlusLevel <= 3)
            {
                newGamePlusIndicator.text = LocalizationInterpreter.GetTranslation("new_game_plus_prefix", "") + " ";
                for (int i = 0; i < authority.newGamePlusLevel; i++)
                {
                    newGamePlusIndicator.text += "+";
                }
            }
            else
            {
                newGamePlusIndicator.text = LocalizationInterpreter.GetTranslation("new_game_plus_prefix", "") + " + " + authority.newGamePlusLevel;
            }

            newGamePlusIndicator.text += authority.newGamePlusLevel switch
            {
                1 => "\n\n" + LocalizationInterpreter.GetTranslation("stat_screen_ngplus1_hint", ""),
                2 => "\n\n" + LocalizationInterpreter.GetTranslation("stat_screen_ngplus2_hint", ""),
                _ => "\n\n" + LocalizationInterpreter.GetTranslation("stat_screen_ngplus3_hint", "")
            };
        }

        seedInfos.text = "";
        hardModeInfos.text = "";

        // Add indicator for multiplier
        if (GameHandler.INSTANCE.playerLiving.inHardMode)
        {
            // The multiplier is shown with two decimals in invariant culture, so 1.5 reads "Hard
            // Mode (1.50x)" whatever the locale.
            hardModeInfos.text = LocalizationInterpreter.GetTranslation("hard_mode", "Hard Mode") + " (" +
                                 GameHandler.INSTANCE.playerLiving.GetDifficultyMultiplier()
                                     .ToString("0.00", CultureInfo.InvariantCulture) +
                                 "x)";
        }

        // The seed text is the encoded config of the generator found at the player's current
        // position.
        var localGenerator = WorldGeneratorEvolved.GetGeneratorAtRealPos(GI.playerLiving.transform.position);

        // A room the room editor spawned has no run config.
        if (localGenerator && localGenerator.worldGenConfig != null)
        {
            WorldGenConfig config = localGenerator.worldGenConfig;
            var test = config.Encode();

            seedInfos.text = LocalizationInterpreter.GetTranslation("seed", "") + " " + test;
        }
    }

    /// <summary>
    /// Evasion and crits use raw values, while shop discount and luck use group values, and none of
    /// these is clamped. Damage and mortality add their pickup modifiers to the base value and are
    /// then clamped, for example base 10 plus modifiers 3 and 2 gives 15 before ClampValue. The
    /// finally block empties the scratch collections even if an update throws, so no stale values
    /// carry into the next refresh.
    /// </summary>
    private void UpdateStatsUi(PlayerLiving authority)
    {
        try
        {
            UpdatePlayerStat(statEvasion, authority.EvasionChance, authority.EvasionChance.GetValueFloat(), false);

            UpdatePlayerStat(statSwordCrit, authority.PrimaryCritChance, authority.PrimaryCritChance.GetValueFloat(), false);
            UpdatePlayerStat(statKnifeCrit, authority.SecondaryCritChance, authority.SecondaryCritChance.GetValueFloat(), false);

            UpdatePlayerStat(statShopDiscount, authority.ShopDiscount, authority.ShopDiscount.GetGroupValueFloat(), false);

            UpdatePlayerStat(statLuck, authority.Luck, authority.Luck.GetGroupValueFloat(), false);

            var knifeDamagePickupModifiers = authority.GetSecondaryDamageWithPickupModifiersAsList();
            var knifeDamageTotal =
                knifeDamagePickupModifiers.Sum(x => x.Item2) + authority.SecondaryDamage.GetValueFloat();
            UpdatePlayerStat(statKnifeDmg, authority.SecondaryDamage, knifeDamageTotal, true,
                pickupModifiersAsList: knifeDamagePickupModifiers);

            var swordDamagePickupModifiers = authority.GetPrimaryDamageWithPickupModifiersAsList();
            var swordDamageTotal =
                swordDamagePickupModifiers.Sum(x => x.Item2) + authority.PrimaryDamage.GetValueFloat();
            UpdatePlayerStat(statSwordDmg, authority.PrimaryDamage, swordDamageTotal, true,
                pickupModifiersAsList: swordDamagePickupModifiers);

            var mortalityPickupModifiers = authority.GetMortalityWithPickupModifiersAsList();
            var mortalityTotal =
                mortalityPickupModifiers.Sum(x => x.Item2) + authority.Mortality.GetValueFloat();
            UpdatePlayerStat(statMortality, authority.Mortality, mortalityTotal, true,
                pickupModifiersAsList: mortalityPickupModifiers);
            
            if (HasStateAuthority)
            {
                SyncMostRecentStatValues(authority);
            }
            // Fills the reused list with every player except the local one.
            GI.GetAllNonLocalPlayers(_networkedPlayerInfos);
            UpdateNetworkedPlayerStats();
        }
        finally
        {
            _playerStatToRecentValue.Clear();
            _networkedPlayerInfos.Clear();
        }
    }

    /// <summary>
    /// Optionally clamps the value, then converts it with ValueToShort. The result goes both to the
    /// overlay and into the dictionary that SyncMostRecentStatValues reads.
    /// </summary>
    private void UpdatePlayerStat(OverlayStat overlayStat, PlayerLiving.PlayerStat stat, float value, 
        bool clampValue, List<(string, float)> pickupModifiersAsList = null)
    {
        if (clampValue)
        {
            value = stat.ClampValue(value);
        }

        var uiValue = PlayerLiving.PlayerStat.ValueToShort(value);
        overlayStat.UpdateStatUi(uiValue, stat, ref CurrentNetworkedWeaponInfo, pickupModifiersAsList);
        _playerStatToRecentValue[stat] = uiValue;
    }

    /// <summary>
    /// Each networked stat is written at its index in NetworkedStats. A stat not updated in this
    /// refresh is published as 0.
    /// </summary>
    private void SyncMostRecentStatValues(PlayerLiving authority)
    {
        for (var i = 0; i < authority.NetworkedStats.Length; i++)
        {
            var stat = authority.NetworkedStats[i];
            var value = _playerStatToRecentValue.GetValueOrDefault(stat, (short)0);
            MostRecentStatValues.Set(i, value);
        }
    }

    /// <summary>
    /// The i-th non-local player uses the i-th stat panel, so the player count must not exceed
    /// networkedPlayerStats.Length. A player whose inventory is not linked yet keeps its panel
    /// unchanged but active. The second loop shows the first playerCount panels, for example 2
    /// players and 3 panels leaves panels 0 and 1 on and panel 2 off.
    /// </summary>
    private void UpdateNetworkedPlayerStats()
    {
        var playerCount = _networkedPlayerInfos.Count;
        for (var i = 0; i < playerCount; i++)
        {
            var networkPlayerInfo = _networkedPlayerInfos[i];
            var playerStatUi = networkedPlayerStats[i];

            var networkedPlayerInventory = networkPlayerInfo.playerController.networkedPlayerInventory;
            if (networkedPlayerInventory == null)
            {
                continue;
            }

            playerStatUi.UpdateStats(networkPlayerInfo,
                networkedPlayerInventory.MostRecentStatValues,
                ref networkedPlayerInventory.CurrentNetworkedWeaponInfo);
        }

        for (var i = 0; i < networkedPlayerStats.Length; i++)
        {
            var desiredState = playerCount >= (i + 1);
            networkedPlayerStats[i].gameObject.SetActive(desiredState);
        }
    }

    /// <summary>
    /// Setting _opened first lets OpenStatScreen's guards pass, and its toggle then makes it false.
    /// The closing branch therefore always runs, even if the screen was already closed.
    /// </summary>
    public void Close()
    {
        _opened = true;
        OpenStatScreen();
    }

    /// <summary>
    /// Moves the canvas 1000 units up, away from the player.
    /// </summary>
    void OnCloseFinish()
    {
        transform.position = Vector3.up * 1000;
    }
    
    /// <summary>
    /// Does nothing with no main menu, while in the main menu, or while another menu is up and this
    /// screen is closed. preventStatScreenFromOpening blocks only opening, never closing. The
    /// report button shows only to the state authority when the role is neither "player" nor
    /// "supporter". Teleport buttons work only in the dungeon away from the home base.
    /// </summary>
    public void OpenStatScreen()
    {
        if (!GI.mainMenu || GI.mainMenu.inMainMenu || (GI.playerLiving.inMenu && !_opened))
        {
            return;
        }
        
        
        
        if(preventStatScreenFromOpening && !_opened)
        {
            return;
        }

        _opened = !_opened;
        var role = GI.playerController.GetPlayerRole(true);
        
        btnReportIssue.SetActive(HasStateAuthority && role != "player" && role != "supporter");
        btnMuteUnmute.SetActive(GI.IsMultiPlayer());
        
        if(GI.IsMultiPlayer() && GI.playerController.voiceRecorder != null)
        {
            imgMicButton.sprite = GI.playerController.voiceRecorder.RecordingEnabled ? micEnabled : micDisabled;
        }

        var teleportButtonsAreActive = GI.playerController.networkedPlayerCurrentScreen == PlayerController.PLAYER_CURRENT_SCREEN.IN_DUNGEON && GI.currentFloor != DUNGEON_FLOOR.HOME_BASE;
        foreach (var uiParentOfPickupPlayerNameAndSetting in uiParentOfPickupPlayerNameAndSettings)
        {
            uiParentOfPickupPlayerNameAndSetting.teleportButton.interactable = teleportButtonsAreActive;
        }
        
        buttonEndRun.SetActive(GI.currentFloor != DUNGEON_FLOOR.HOME_BASE && !GI.playerLiving.isDead);

        if (_opened)
        {
            GI.playerLiving.playerHitEffect.SetRenderLayerFront(false);
            transform.position = GI.playerHeadset.position;
            // Only the headset's yaw is used, turned half a turn, so the canvas stays upright
            // whatever the head's pitch or roll.
            transform.eulerAngles = new Vector3(0, GI.playerHeadset.rotation.eulerAngles.y + 180, 0);
            // Movement stops while the screen is open. The closing branch restores it from the
            // MoveSpeed stat.
            GI.ChangePlayerMoveSpeed(0);
            AudioManager.INSTANCE.PlaySoundLocal("inventory_open", transform.position, 1, 1);
            GI.playerController.SetUIPointerLength(3);
            GI.playerController.RegisterForUiPointer(_uiPointerId);
        }
        else
        {
            GI.playerLiving.playerHitEffect.SetRenderLayerFront(true);
            GI.playerController.UnregisterForUiPointer(_uiPointerId);
            GI.ChangePlayerMoveSpeed(GI.playerLiving.MoveSpeed.GetValueFloat());
            AudioManager.INSTANCE.PlaySoundLocal("inventory_close", transform.position, 1, 1);
        }


        // The text is refreshed on both open and close, before the animator bool is set to the new
        // state.
        RefreshDetailInfos();
        animo.SetBool(_opened1, _opened);
    }

    public void EndRun()
    {
        // The cause of death is set before OnDeath runs, so the death handling sees it.
        GI.playerLiving.CauseOfDeath = "gave_up";
        GI.playerLiving.OnDeath();
    }

    /// <summary>
    /// Scene 0 loads only after the runner's shutdown has finished.
    /// </summary>
    public async void LeaveMultiplayerSession()
    {
        await GI.networkHandler.GetNetworkRunner().Shutdown(true);
        SceneManager.LoadScene(0);
    }

    public void ToggleSettings()
    {
        animo.SetTrigger(_settings);
    }
}
