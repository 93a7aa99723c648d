/*
 * Loads item scripts for the base game and mods from Lua files, with matching PNG or PSD sprites,
 * into PickupDiskRepresentation objects held in pickupsOnDisk. It also tracks, per player, how
 * many copies of each pickup are active during a run. Registering or unregistering a pickup
 * updates those counts, hooks or unhooks the script's events, and in multiplayer sends the
 * pickup's array index by RPC, either at once or gathered into a batch. The interpreter also picks
 * weighted random relics for a pool, rejecting ones that are locked, capped or unsupported, and
 * reads per-player and all-player totals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fusion;
using TMPro;
using UnityEngine;
using WattleScript.Interpreter;

public class ItemInterpreter : MonoBehaviour
{
    private static GameHandler GI => GameHandler.INSTANCE;
    /// <summary>
    /// While true, SyncItem queues pickup indexes into _batchedRegisteredPickup instead of sending
    /// one RPC per pickup. ApplyAllBatchedPickups then sends them together.
    /// </summary>
    [WattleScriptHidden] public bool BatchRegisterPickupCalls { get; set; }
    
    private readonly List<byte> _batchedRegisteredPickup = new();
    
    /// <summary>
    /// The array order matters: GetItemIndexOnDisk returns positions in this array, and those
    /// positions are what the registration RPCs carry.
    /// </summary>
    public PickupDiskRepresentation[] pickupsOnDisk;

    public Dictionary<string, PickupDiskRepresentation[]>
        weaponOverridePickupsOnDisk = new();

    /// <summary>
    /// Maps each player to the number of copies held of each pickup. RegisterItem adds 1 per
    /// pickup, and UnregisterItem removes the entry once the count reaches 0.
    /// </summary>
    public Dictionary<PlayerRef, 
        Dictionary<PickupDiskRepresentation, int>> 
        activePickupsFromPlayers;

    /// <summary>
    /// RegisterItem adds one entry per copy, so a pickup can appear several times here.
    /// RegisterUsable adds it only when it is new for the local player.
    /// </summary>
    public List<PickupDiskRepresentation> activePickupsInOrder;

    /// <summary>
    /// Counts of each relic id that has been spawned but not yet taken. IsValidRelic adds this to
    /// held copies when checking maxAmount.
    /// </summary>
    public Dictionary<string, int> spawnedRelicsInDungeon = new();
    /// <summary>
    /// Remaining charge of each usable, keyed by id. It is stored when the usable is replaced and
    /// restored if that usable is registered again.
    /// </summary>
    public Dictionary<string, int> usableSavedCharges = new();
    public PickupDiskRepresentation currentUsable;

    #region RunVariableAccess

    /// <summary>
    /// Counts down one spawned copy. For example, 2 becomes 1, and 1 removes the key entirely, so a
    /// stored count of 0 is never left behind.
    /// </summary>
    public void DecreasedSpawnedRelicsInDungeonById(string id)
    {
        
        // An id that was never counted is ignored rather than treated as an error.
        if (!spawnedRelicsInDungeon.TryGetValue(id, out int amount)) return;

        if (amount > 1)
        {
         
            amount--;
            spawnedRelicsInDungeon[id] = amount;
        }
        else
        {
            spawnedRelicsInDungeon.Remove(id);
        }
    }
    #endregion
    
    #region NetworkNativeCode

    [WattleScriptHidden]
    public void ApplyAllBatchedPickups(bool skipSharedRelics)
    {
        // The finally block empties the batch even if the RPC throws, so stale indexes are never
        // sent a second time.
        try
        {
            GI.playerController.playerNetworkHelper.RpcBatchRegisterItems(_batchedRegisteredPickup.ToArray(),
                skipSharedRelics);
        }
        finally
        {
            _batchedRegisteredPickup.Clear();
        }
    }
    
    /// <summary>
    /// Plain data bag for a single hit: who was hit, for how much, with which weapon, whether it
    /// was critical and where. customData starts empty rather than null.
    /// </summary>
    public class HitInfos
    {
        public LivingBase entity;
        public float damage;
        public WeaponBase usedWeapon;
        public bool isCritical;
        public Vector3 hitPosition;
        public string customData = "";
    }

    /// <summary>
    /// One item loaded from a Lua script, with the stats, pool names and sprite that script and
    /// loader fill in. It also handles registering the item to the local player.
    /// </summary>
    public class PickupDiskRepresentation : GenericRepresentation
    {
        public int tier = 1;
        public string id;
        public string name;
        public string desc;
        public int weight;
        public int maxAmount;
        public int amountUses;
        public int currentCharge;
        public string[] spawnsIn;
        public int price;
        public bool isActivateItem;
        public bool isVanishItem;
        public bool isSharedItem;
        public bool supportedInMultiplayer;
        public Sprite sprite;
        /// <summary>
        /// A pickup counts as an arena curse when its spawn pools include "arenaCurse".
        /// GetRandomPickup keeps these out of the unnamed pool.
        /// </summary>
        public bool IsArenaCurse => spawnsIn.Contains("arenaCurse");

        /*
         * Initializes and registers a new item / pickup / relic to the game
         */
        public PickupDiskRepresentation(string code, string fileName, string id, ModLoader.Mod modReference) : base(code,
            fileName, modReference)
        {
            this.id = id;

            // The script sees this object as "pickup" and gets an "amountItem" function returning
            // the local player's copy count. The globals are set before onLoad runs so that onLoad
            // can use them.
            script.Globals["pickup"] = this;
            script.Globals["amountItem"] = new Func<int>(AmountActiveLocal);

            Execute("onLoad");
        }

        /// <summary>
        /// Replacing or refreshing the script globals drops these two bindings, so both overrides
        /// set them again.
        /// </summary>
        public override void OverwriteCode(string pCode)
        {
            base.OverwriteCode(pCode);

            script.Globals["pickup"] = this;
            script.Globals["amountItem"] = new Func<int>(AmountActiveLocal);
        }

        public override void RefreshGlobals()
        {
            base.RefreshGlobals();

            script.Globals["pickup"] = this;
            script.Globals["amountItem"] = new Func<int>(AmountActiveLocal);
        }

        /// <summary>
        /// Looks up "relic_&lt;id&gt;_name" and falls back to the name field. When the game is
        /// initialized and a weapon combo is selected, a
        /// "relic_&lt;id&gt;_name_override_&lt;comboId&gt;" translation takes priority if it
        /// exists.
        /// </summary>
        public string GetLocalizedName()
        {
            string name = LocalizationInterpreter.GetTranslation("relic_" + id + "_name", this.name);
            if (GI.initialized)
            {
                WeaponComboInterpreter.WeaponComboDiskRepresentation currentWeaponCombo =
                    GI.weaponComboInterpreter.currentSelectedWeaponCombo;
                if (currentWeaponCombo != null &&
                    LocalizationInterpreter.HasTranslation("relic_" + id + "_name_override_" + currentWeaponCombo.id))
                {
                    return LocalizationInterpreter.GetTranslation("relic_" + id + "_name_override_" +
                                                                  currentWeaponCombo.id, null);
                }
            }

            return name;
        }

        /// <summary>
        /// Same lookup order as GetLocalizedName, but using the "_desc" keys and the desc field as
        /// the fallback.
        /// </summary>
        public string GetLocalizedDesc()
        {
            string desc = LocalizationInterpreter.GetTranslation("relic_" + id + "_desc", this.desc);
            if (GI.initialized)
            {
                WeaponComboInterpreter.WeaponComboDiskRepresentation currentWeaponCombo =
                    GI.weaponComboInterpreter.currentSelectedWeaponCombo;
                if (currentWeaponCombo != null &&
                    LocalizationInterpreter.HasTranslation("relic_" + id + "_desc_override_" + currentWeaponCombo.id))
                {
                    return LocalizationInterpreter.GetTranslation("relic_" + id + "_desc_override_" +
                                                                  currentWeaponCombo.id, null);
                }
            }

            return desc;
        }

        /// <summary>
        /// Linear search for the first entry in pickupsOnDisk with this id. The position found is
        /// the value sent over the network to stand for this pickup.
        /// </summary>
        public byte GetItemIndexOnDisk()
        {
            for (var i = 0; i < GI.itemInterpreter.pickupsOnDisk.Length; i++)
            {
                if (GI.itemInterpreter.pickupsOnDisk[i].id == id)
                {
                    return (byte) i;
                }
            }

            // 255 is the value returned when no entry in pickupsOnDisk has this id.
            return 255;
        }

        /// <summary>
        /// Runs after a 500 ms delay because it is an async void. The local player must already
        /// hold this pickup, otherwise the dictionary indexer throws.
        /// </summary>
        public async void UnregisterItem()
        {
            await Task.Delay(500);
            ItemInterpreter lItemInterpreter = GI.itemInterpreter;

            PlayerRef localPlayerRef = GI.networkHandler.GetNetworkRunner().LocalPlayer;
            // One copy is removed. Script events are unhooked only when the last copy goes,
            // mirroring RegisterItem, which hooks them only on the first copy.
            lItemInterpreter.activePickupsFromPlayers[localPlayerRef][this] -= 1;

            if (lItemInterpreter.activePickupsFromPlayers[localPlayerRef][this] <= 0)
            {
                lItemInterpreter.activePickupsFromPlayers[localPlayerRef].Remove(this);
                UnregisterEvents();
            }

            if (GI.IsMultiPlayer())
            {
                GI.playerController.playerNetworkHelper.RpcUnregisteredItem(GetItemIndexOnDisk(),
                    GI.networkHandler.GetNetworkRunner().LocalPlayer);
            }

            // List.Remove takes out only the first matching entry, which matches one copy leaving.
            lItemInterpreter.activePickupsInOrder.Remove(this);

            GI.inventory.RemovePickupImage(this, GI.networkHandler.GetNetworkRunner().LocalPlayer);
        }

        public void RegisterItemNoSync()
        {
            RegisterItem(true);
        }
        
        public void RegisterItem()
        {
            RegisterItem(false);
        }

        /// <summary>
        /// skipSyncing stops both the RPC and the inventory image. The local counts, events, shape
        /// and colors are still applied.
        /// </summary>
        private void RegisterItem(bool skipSyncing)
        {
            ItemInterpreter lItemInterpreter = GI.itemInterpreter;

            PlayerRef localPlayerRef = GI.networkHandler.GetNetworkRunner().LocalPlayer;

            if (!lItemInterpreter.activePickupsFromPlayers.ContainsKey(localPlayerRef))
            {
                lItemInterpreter.activePickupsFromPlayers.Add(localPlayerRef,
                    new Dictionary<PickupDiskRepresentation, int>());
            }

            // Only the first copy calls RegisterEvents. Later copies just raise the count, so a
            // script's events are hooked once however many copies are held.
            if (lItemInterpreter.activePickupsFromPlayers[localPlayerRef].ContainsKey(this))
            {
                lItemInterpreter.activePickupsFromPlayers[localPlayerRef][this] += 1;
            }
            else
            {
                lItemInterpreter.activePickupsFromPlayers[localPlayerRef].Add(this, 1);
                RegisterEvents();
            }

            SyncItem(skipSyncing);
            
            ADVRLogger.Log("Picked up item: " + id);

            lItemInterpreter.activePickupsInOrder.Add(this);

            GenerateShape(localPlayerRef);
            // Colors are chosen using the weapon combo that the local player's networked inventory
            // currently reports.
            var weaponComboId = GI.playerController.networkedPlayerInventory.CurrentNetworkedWeaponInfo.currentWeaponComboId.Value;
            GI.relicColorManager.TryApplyColors(id, weaponComboId, localPlayerRef);

            if (!skipSyncing)
            {
                GI.inventory.AddPickupImage(sprite, this, GI.networkHandler.GetNetworkRunner().LocalPlayer);
            }
            

            // In vanilla runs, the id is added to the saved "encounteredRelics" set. A new id is
            // written back, and non-modded items are also counted as new finds for this run.
            if (GI.IsVanillaRun())
            {
                HashSet<string> saveEntries = ES3.Load("encounteredRelics",
                    new HashSet<string>(), GI.e3Settings);

                if (saveEntries.Add(id))
                {
                    if (!IsModdedObject)
                    {
                        GI.playerLiving.statsNewRelicsFoundThisRun.Add(this);
                    }

                    ES3.Save("encounteredRelics", saveEntries, GI.e3Settings);
                }
            }
        }

        /// <summary>
        /// Equips this as the active usable item. It saves and replaces any previous usable,
        /// restores or fills the charge, updates the slot display, and shows a one-time hint.
        /// </summary>
        public void RegisterUsable()
        {
            ItemInterpreter lItemInterpreter = GI.itemInterpreter;

             PlayerRef localPlayerRef = GI.networkHandler.GetNetworkRunner().LocalPlayer;
            
            if (!lItemInterpreter.activePickupsFromPlayers.ContainsKey(localPlayerRef))
            {
                 lItemInterpreter.activePickupsFromPlayers.Add(localPlayerRef,
                    new());
            }

            // Unlike RegisterItem, events are hooked on every call here, whether or not the pickup
            // was already counted.
            RegisterEvents();

            if (!lItemInterpreter.activePickupsFromPlayers[localPlayerRef].ContainsKey(this))
            {
                lItemInterpreter.activePickupsInOrder.Add(this);
                 lItemInterpreter.activePickupsFromPlayers[localPlayerRef].Add(this, 1);
            }

            SyncItem(false);

            // During a save-load routine, the previous usable's charge is not stored and no
            // upgrade item is spawned for it.
            if (lItemInterpreter.currentUsable != null && !GI.runSaveManager.isInLoadRoutine)
            {
                lItemInterpreter.usableSavedCharges[ lItemInterpreter.currentUsable.id] = lItemInterpreter.currentUsable.currentCharge;

                //spawns small upgrade on the individual items
                var previousUsableId = lItemInterpreter.currentUsable.id;
                // The spawned item_upgrade_all object is pointed at the previous usable's id
                // through forceSpawn. That id is captured in a local because currentUsable is
                // reassigned further down.
                GI.QueueInstantiate(GI.GetObjectMapping("item_upgrade_all"),
                    GI.playerController.rightHand.transform.position, Quaternion.identity,
                    (NetworkRunner _, NetworkObject no) =>
                    {
                        no.GetComponent<ItemUpgrade>().forceSpawn = previousUsableId;
                    });
            }

            // A usable seen before this run resumes with its saved charge. Otherwise it starts
            // full at amountUses.
            if ( lItemInterpreter.usableSavedCharges.TryGetValue(id, out int savedCharge))
            {
                currentCharge = savedCharge;
            }
            else
            {
                currentCharge = amountUses;
            }
            
             lItemInterpreter.currentUsable = this;
            
            GI.activePickupSlot.UpdateActivePickupSlot(this);
            GI.activePickupSlot.UpdateChargeDisplay();
            
            if (GI.IsVanillaRun())
            {
                HashSet<string> saveEntries =
                    ES3.Load("encounteredRelics", new HashSet<string>(), GI.e3Settings);

                if (saveEntries.Add(id))
                {
                    if (!IsModdedObject)
                    {
                        GI.playerLiving.statsNewRelicsFoundThisRun.Add(this);
                    }

                    ES3.Save("encounteredRelics", saveEntries, GI.e3Settings);
                }
            }

            GI.inventory.AddPickupImage(sprite, this, GI.networkHandler.GetNetworkRunner().LocalPlayer);
            GI.DoHapticPulse(PlayerHand.HandType.Right, 1f, 0.25f, 0.01f);

            // The hint is shown only once ever, because the flag is saved before the hint is
            // created.
            bool alreadyFinishedHints = ES3.Load("done_first_time_activatable_hints", false, GI.e3Settings);
            if (!alreadyFinishedHints)
            {
                ES3.Save("done_first_time_activatable_hints", true, GI.e3Settings);

                var hint1 = Instantiate(GI.stringToObjectMapper.GetObject("look_at_hint"),
                    GI.inventory.slots[1].transform,
                    false);
                string hintText = "";
                // The default preset is "rift". rift and index use the press-A text, while vive
                // and wmr use the grip text; any other preset leaves the hint text empty.
                var controllerPreset = ES3.Load("settings_controller_preset", "rift", GI.e3Settings);
                switch (controllerPreset)
                {
                    case "rift":
                        hintText = LocalizationInterpreter.GetTranslation("first_time_hint_press_a_activate_item");
                        break;
                    case "vive":
                        hintText = LocalizationInterpreter.GetTranslation("first_time_hint_press_grip_activate_item");
                        break;
                    case "index":
                        hintText = LocalizationInterpreter.GetTranslation("first_time_hint_press_a_activate_item");
                        break;
                    case "wmr":
                        hintText = LocalizationInterpreter.GetTranslation("first_time_hint_press_grip_activate_item");
                        break;
                }

                hint1.GetComponentInChildren<TextMeshPro>().text = hintText;

                // Checks every 0.25 s and removes the hint once currentCharge no longer equals
                // amountUses, meaning the item has been used.
                IEnumerator CheckUse()
                {
                    while (true)
                    {
                        yield return new WaitForSeconds(0.25f);
                        if (currentCharge != amountUses)
                        {
                            Destroy(hint1.gameObject);
                            yield break;
                        }
                    }
                }

                GI.StartCoroutine(CheckUse());
            }
        }

        /// <summary>
        /// Does nothing in single player or when skipping sync. Otherwise it sends this pickup's
        /// disk index, or queues it when batching is on.
        /// </summary>
        private void SyncItem(bool skipSyncing)
        {
            if (skipSyncing || !GI.IsMultiPlayer())
            {
                return;
            }
            
            PlayerController lPlayreController = GI.playerController;
            ItemInterpreter lItemInterpreter = GI.itemInterpreter;
            
            var itemIndexOnDisk = GetItemIndexOnDisk();
            if (lItemInterpreter.BatchRegisterPickupCalls)
            {
                lItemInterpreter._batchedRegisteredPickup.Add(itemIndexOnDisk);
                return;
            }

            lPlayreController.playerNetworkHelper.RpcRegisteredItem(itemIndexOnDisk);
        }

        /// <summary>
        /// Will search the shape overrides of the player's current weapon combo for this item
        /// When found, it will try to apply the sprite to the weaponshape slot
        /// of the inventory using the onShapeLoaded function on Lua side
        /// </summary>
        /// <param name="pPlayerRef">Player whose inventory the sprite is applied to</param>
        public void GenerateShape(PlayerRef pPlayerRef)
        {
            // Only the first shape-override key containing this id as a substring is used. The
            // loop also stops when that image fails to load, without trying later keys.
            Inventory playerInventory = GI.GetPlayerById(pPlayerRef).playerController.networkedPlayerInventory;

            WeaponComboInterpreter.WeaponComboDiskRepresentation weaponCombo =
                GI.weaponComboInterpreter.GetWeaponComboById(playerInventory.CurrentNetworkedWeaponInfo.currentWeaponComboId.Value);
            
            if (weaponCombo != null)
            {
                foreach (KeyValuePair<string, (byte[], ModLoader.Mod)> shapeOverride in weaponCombo.shapeOverrides)
                {
                    if (shapeOverride.Key.Contains(id))
                    {
                        var (byteArray, _) = shapeOverride.Value;
                        Texture2D tex = null;
                        if (!PsdTextureLoader.LoadImageAutoDetect(byteArray, ref tex))
                            break;

                        Sprite sprite = Sprite.Create(tex, 
                            new Rect(0, 0, tex.width, tex.height), 
                            Vector2.zero);

                        Execute("onShapeLoaded", sprite, playerInventory);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The pre-trigger event always fires. The activate script and post-trigger event run only
        /// while charge is above 0, and charge is set to 0 either way. The script that runs is the
        /// one on currentUsable, not necessarily this instance.
        /// </summary>
        public void ActivateUsable(Vector3 pPosition)
        {
            AudioManager.INSTANCE.PlaySoundNetwork("player_activate_usable", pPosition);
            GI.InvokeModdingEvent(GI.e_onPreMarkTriggered, GI.itemInterpreter.currentUsable);
            if (currentCharge > 0)
            {
                // has uses left
                GI.itemInterpreter.currentUsable.Execute("onPickupActivate");
                GI.InvokeModdingEvent(GI.e_onPostMarkTriggered, GI.itemInterpreter.currentUsable);
            }

            currentCharge = 0;
                
            GI.activePickupSlot.UpdateChargeDisplay();
        }

        #endregion

        #region DataManagement

        public bool HasFoundItem()
        {
            HashSet<string> saveEntries = ES3.Load("encounteredRelics", new HashSet<string>(), GI.e3Settings);

            return saveEntries.Contains(id);
        }

        public bool HasUnlockedItem()
        {
            return !GI.lockedItems.Contains(id);
        }

        #endregion

        #region Tools

        /// <summary>
        /// Returns the local player's copy count of this pickup, or 0 when the player or pickup has
        /// no entry. It is bound to scripts as "amountItem".
        /// </summary>
        public int AmountActiveLocal()
        {
            PlayerRef localPlayerRef = GI.networkHandler.GetNetworkRunner().LocalPlayer;
            if (GI.itemInterpreter.activePickupsFromPlayers
                    .TryGetValue(localPlayerRef,
                        out Dictionary<PickupDiskRepresentation, int> playerPickups) &&
                playerPickups.ContainsKey(this))
            {
                return playerPickups[this];
            }

            return 0;
        }

        /// <summary>
        /// Runs the script's IsAllowedToSpawn function and converts its result to a bool.
        /// GetRandomPickup uses this only for the arenaCurse pool.
        /// </summary>
        public bool CanCurseSpawn() => Execute("IsAllowedToSpawn").CastToBool();

        #endregion
    }


    /// <summary>
    /// Shared items count as the highest holding of any single player, while other items are
    /// summed. For example, if player A holds 2 and player B holds 3, a shared item gives 3 and a
    /// normal one gives 5.
    /// </summary>
    public int GetUpgradeAmountAllPlayers(PickupDiskRepresentation relic)
    {
        var upgradesTotal = 0;

        foreach (KeyValuePair<PlayerRef, Dictionary<PickupDiskRepresentation, int>> allActivePickups in
                 activePickupsFromPlayers)
        {
            if (allActivePickups.Value.ContainsKey(relic))
            {
                if(relic.isSharedItem)
                {
                    upgradesTotal = Mathf.Max(upgradesTotal, allActivePickups.Value[relic]);
                }
                else
                {
                    upgradesTotal += allActivePickups.Value[relic];
                }
            }
        }

        return upgradesTotal;
    }

    /// <summary>
    /// playerRef must already have an entry in activePickupsFromPlayers, otherwise the indexer
    /// throws. A missing pickup returns 0.
    /// </summary>
    public int GetUpgradeAmountFromPlayer(PlayerRef playerRef, PickupDiskRepresentation relic)
    {
        if (!activePickupsFromPlayers[playerRef].ContainsKey(relic))
        {
            return 0;
        }

        return activePickupsFromPlayers[playerRef][relic];
    }

    public int GetUpgradeAmountLocalPlayer(PickupDiskRepresentation lPickup)
    {
        PlayerRef localPlayerRef = GI.networkHandler.GetNetworkRunner().LocalPlayer;
        return GetUpgradeAmountFromPlayer(localPlayerRef, lPickup);
    }

    /// <summary>
    /// An unknown id or player yields 0.
    /// </summary>
    public int AmountPickupFoundByPlayer(string pId, PlayerRef pPlayerRef)
    {
        PickupDiskRepresentation pickup = GetPickupById(pId);

        if (activePickupsFromPlayers.TryGetValue(pPlayerRef,
                out Dictionary<PickupDiskRepresentation, int> activePlayerPickups) &&
            activePlayerPickups.TryGetValue(pickup, out int pickupValue))
        {
            return pickupValue;
        }

        return 0;
    }

    public int AmountPickupFoundByLocalPlayer(string pId)
    {
        PlayerRef localPlayerRef = GI.networkHandler.GetNetworkRunner().LocalPlayer;
        return AmountPickupFoundByPlayer(pId, localPlayerRef);
    }

    /// <summary>
    /// Counts distinct pickups per player, not copies. A relic held three times by one player
    /// counts once.
    /// </summary>
    public int TotalPickupsFoundInRunByAllPlayers()
    {
        return activePickupsFromPlayers.Sum(x => x.Value.Count);
    }

    public int TotalPickupsFoundInRunByASpecificPlayer(PlayerRef pPlayerRef)
    {
        if (activePickupsFromPlayers.TryGetValue(pPlayerRef,
                out Dictionary<PickupDiskRepresentation, int> activePlayerPickups))
        {
            return activePlayerPickups.Count();
        }

        return 0;
    }

    /// <summary>
    /// A pickup held by several players appears once for each of them.
    /// </summary>
    public PickupDiskRepresentation[] GetActivePickupsFromAllPlayers()
    {
        List<PickupDiskRepresentation> newList = new List<PickupDiskRepresentation>();
        foreach (var allActivePickups in activePickupsFromPlayers.Values)
        {
            foreach (PickupDiskRepresentation representation in allActivePickups.Keys)
            {
                newList.Add(representation);
            }
        }

        return newList.ToArray();
    }

    /// <summary>
    /// First pickup with a matching id. The catch turns the "no match" exception from First into
    /// null.
    /// </summary>
    public PickupDiskRepresentation GetItemById(string id)
    {
        try
        {
            return pickupsOnDisk.First(x => x.id == id);
        }
        catch
        {
            return null;
        }
    }

    public PickupDiskRepresentation GetPickupById(string id)
    {
        try
        {
            return pickupsOnDisk.First(x => x.id == id);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// forceTier of 0 or less allows every tier. blockedRelics and the pool narrow the candidates,
    /// then weighted draws are repeated until one passes IsValidRelic. The result is null if none
    /// pass or if all remaining weights are 0.
    /// </summary>
    public PickupDiskRepresentation GetRandomPickup(int hash, string pool, int forceTier, string[] blockedRelics)
    {
        if (GI.debugSettings.LoadMode == GameHandler.DebugSettings.LOAD_MODE.EXTREME) return null;

        var allPossibleRelics = pickupsOnDisk
            .Where(x => x.tier == forceTier || forceTier <= 0)
            .ToList();

        // remove the blocked relics
        if (blockedRelics is not null)
        {
            allPossibleRelics = allPossibleRelics
                .Where(x => !blockedRelics.Contains(x.id))
                .ToList();
        }

        // An empty pool excludes arena curses. A named pool keeps only pickups listing it, and the
        // "arenaCurse" pool also requires each pickup's script to allow spawning.
        if (pool.Length > 0)
        {
            var isCursedPool = pool == "arenaCurse";
            allPossibleRelics = allPossibleRelics
                .Where(x => x.spawnsIn.Contains(pool) && (!isCursedPool || x.CanCurseSpawn()))
                .ToList();
        }
        else
        {
            allPossibleRelics = allPossibleRelics
                .Where(x => !x.IsArenaCurse)
                .ToList();
        }

        while (allPossibleRelics.Count > 0)
        {
            PickupDiskRepresentation relic = GetWeightedRandomResource(hash, allPossibleRelics);

            if (relic == null)
                return null;

            if (IsValidRelic(relic))
                return relic;

            // A rejected relic is dropped and the hash advanced, so the next draw differs while
            // staying determined by the starting hash.
            hash = Util.Hash(hash);
            allPossibleRelics.Remove(relic);
        }

        return null;

        // Negative weights count as 0. For example, with weights 3, 0 and 5 the total is 8; a
        // hashed value of 4 skips the first (4 ≥ 3, leaving 1) and the second (1 ≥ 0), and picks
        // the third (1 < 5).
        static PickupDiskRepresentation GetWeightedRandomResource(int tmpHash,
            List<PickupDiskRepresentation> candidates)
        {
            var totalWeight = candidates.Sum(x => Mathf.Max(0, x.weight));
            if (totalWeight <= 0)
                return null;
            var randomWeight = Util.Hash(tmpHash) % totalWeight;

            foreach (PickupDiskRepresentation relic in candidates)
            {
                var currentWeight = Mathf.Max(0, relic.weight);
                if (randomWeight < currentWeight)
                    return relic;
                randomWeight -= currentWeight;
            }

            return null;
        }

        // Rejects a relic when any player has it locked, when held copies already reach maxAmount,
        // when it is a curse or spare life with a copy already spawned, or when it is unsupported
        // in multiplayer. Held plus spawned copies must also stay below maxAmount.
        bool IsValidRelic(PickupDiskRepresentation relic)
        {
            if (GI.GetAllPlayers().Any(x => x.playerController.networkedLockedRelics.Contains(relic.idAsHash)))
                return false;

            var playerAmt = GetUpgradeAmountAllPlayers(relic);
            var overMaxAmt = playerAmt >= relic.maxAmount;
            var currentAmt = spawnedRelicsInDungeon.GetValueOrDefault(relic.id, 0);
            // For example, with maxAmount 3, 2 held copies and 1 spawned copy give 3 ≥ 3, so the
            // relic is rejected.
            var overAmt = playerAmt + currentAmt >= relic.maxAmount;
            var curseSpawn = relic.IsArenaCurse && currentAmt >= 1;

            var hasAlreadyOne = currentAmt > 0;
            if (hasAlreadyOne && relic.id == "relic_spare_life" || curseSpawn || overMaxAmt)
            {
                return false;
            }

            if (GI.IsMultiPlayer() && !relic.supportedInMultiplayer)
            {
                return false; // Not supported, reroll
            }

            return !overAmt;
        }
    }

    public GameObject GetObjectFromMapping(string id)
    {
        return GI.stringToObjectMapper.stringToObjectDict[id];
    }

    #region Exporter

    /// <summary>
    /// Coroutine that fills pickupsOnDisk from base game files and extracted mod item folders. In
    /// EXTREME debug load mode it sets the array to empty and stops.
    /// </summary>
    public IEnumerator ReadItemsFromDisk()
    {
        if (GI.debugSettings.LoadMode == GameHandler.DebugSettings.LOAD_MODE.EXTREME)
        {
            pickupsOnDisk = Array.Empty<PickupDiskRepresentation>();
            yield break;
        }

        // Read all needed files
        var luaFilesRoutine = 
          new DataCoroutine<Dictionary<string, (string, ModLoader.Mod)>>(this,
            ModLoader.LoadAndReadStreamingAssetAndModFiles(this, "gamedata/items/", 
                ModLoader.MODS_EXTRACTED_FOLDER_PATH + "/{MOD_ID}/items/", "*.lua"));
        
        // The Lua, PNG and PSD reads are all created before any is awaited. The PNG and PSD
        // dictionaries must be complete before the loop looks up images by path.
        var pngFilesRoutine =
            new DataCoroutine<Dictionary<string, (byte[] ,ModLoader.Mod)>>(this,
                ModLoader.LoadAndReadStreamingAssetAndModFiles(this, "gamedata/items/",
                ModLoader.MODS_EXTRACTED_FOLDER_PATH + "/{MOD_ID}/items/", "*.png", FileReadReturnType.ByteArray));
        
        yield return pngFilesRoutine.coroutine;
        
        var psdFilesRoutine =
            new DataCoroutine<Dictionary<string, (byte[] ,ModLoader.Mod)>>(this,
                ModLoader.LoadAndReadStreamingAssetAndModFiles(this, "gamedata/items/",
                ModLoader.MODS_EXTRACTED_FOLDER_PATH + "/{MOD_ID}/items/", "*.psd", FileReadReturnType.ByteArray));

        yield return psdFilesRoutine.coroutine;

        yield return luaFilesRoutine.coroutine;

        // Sorting by a deterministic key with ordinal comparison fixes the order of pickupsOnDisk,
        // and therefore the indexes that SyncItem sends.
        var lOrder = luaFilesRoutine.result.Keys
            .ToList()
            .OrderBy(a => ModLoader.BuildDeterministicSortKey(a, 
                "items",luaFilesRoutine.result[a].Item2), StringComparer.Ordinal);
        
        List<PickupDiskRepresentation> lPickupsOnDisk = new (luaFilesRoutine.result.Count);

        foreach (var lPath in lOrder)
        {
            if (!luaFilesRoutine.result.TryGetValue(lPath, out var result))
            {
                result.Item1 = luaFilesRoutine.result[lPath].Item1;
                result.Item2 = luaFilesRoutine.result[lPath].Item2;
            }
            
            var x = lPath.Split('/');

            // The id is the file name without its extension. For "gamedata/items/foo.lua" there
            // are two slashes, so the last segment is index 2.
            var foldNumber = x.Length - 1;
            // The id is the text before the first dot, so a file named "foo.bar.lua" gives the id
            // "foo".
            var id = x[foldNumber].Split('.')[0];
            PickupDiskRepresentation pickup = new PickupDiskRepresentation(result.Item1, lPath, id, result.Item2);

            // Dropping the last four characters removes ".lua", so "gamedata/items/foo.lua" looks
            // for "gamedata/items/foo.png", and then for "foo.psd" only if no PNG was read.
            var pngPath = $"{lPath.Substring(0, (lPath.Length-4))}.png";

            byte[] image = null;
            if (pngFilesRoutine.result.TryGetValue(pngPath, out var resultA))
            {
                image = resultA.Item1;
            }
            else if (psdFilesRoutine.result.TryGetValue($"{lPath.Substring(0, (lPath.Length-4))}.psd", out var resultB))
            {
                image = resultB.Item1;
            }
            
            if (image != null)
            {
                Texture2D tex = null;
                if (PsdTextureLoader.LoadImageAutoDetect(image, ref tex))
                {
                    tex.filterMode = FilterMode.Point;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    // Point filtering and clamped wrapping are set on the texture. The sprite uses
                    // a centered pivot at 16 pixels per unit. A pickup whose image is missing or
                    // fails to load keeps a null sprite.
                    pickup.sprite = Sprite.Create(tex, new(0, 0, tex.width, tex.height), new(0.5f, 0.5f), 16);
                }
            }
            
            lPickupsOnDisk.Add(pickup);
        }

        pickupsOnDisk = lPickupsOnDisk.ToArray();

        // Checks all loaded relics once the array is complete and logs each error found. Logged
        // errors do not stop loading.
        foreach (var error in ADVRModdingLinter.CheckRelicsForErrors(pickupsOnDisk))
        {
            ADVRLogger.LogError(error);
        }
    }

    #endregion
}
