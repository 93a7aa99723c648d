/*
 * Runs a shop pedestal that offers one networked item for sale. On the state authority, Spawned
 * lifts the pedestal and, after a short delay, spawns either an override item or a drop-table
 * roll. The item is stored in the networked spawnedItem property, and each peer caches it in
 * OnSpawnedItemChanged. While a hand stays in the trigger, a trigger or right mouse press routes
 * TriggerPressed_BuyItem through authority. That method broadcasts RpcOnBuyItem, charges the
 * player and adds discount incentives. Two static fields count purchases across all pedestals
 * until ClearRunStates resets them.
 */
using Fusion;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting;
using UnityEngine.UI;

/**
 * A BuyItem is an item pedestal in the shop that allows a player to buy an item.
 */
public partial class BuyItem : ADVRNetworkBehaviour
{
    /// <summary>
    /// Key under which the shop item's invincibility is registered; RpcOnBuyItem removes it with
    /// the same key.
    /// </summary>
    public const string INVINCIBILITY_ID = "BuyItem";
    /// <summary>
    /// When set to a non-empty id, SpawnItemToBuyRoutine spawns that object through the string
    /// mapper and skips the drop table.
    /// </summary>
    public string ItemIdToSpawnOverride { get; set; }

    /// <summary>
    /// Name of the drop table used when no override id is set.
    /// </summary>
    [Header("Configuration")]
    public string dropTable;

    /// <summary>
    /// Purchases per room, shared by every pedestal for the whole run; TriggerPressed_BuyItem reads
    /// the count to grant discount incentives on a room's second and third buy.
    /// </summary>
    private static readonly Dictionary<RoomCreator.RoomFile, int> _amountBoughtInRoom = new Dictionary<RoomCreator.RoomFile, int>();

    /// <summary>
    /// Set only by the authority; OnSpawnedItemChanged runs on render whenever the synced reference
    /// changes.
    /// </summary>
    [Networked, OnChangedRender(nameof(OnSpawnedItemChanged))] public NetworkObject spawnedItem { get; set; }
    private ItemBase _spawnedItemReference;
    private Rigidbody _spawnedRigidbody;
    /// <summary>
    /// Added to the position hash so the drop roll differs after each purchase.
    /// </summary>
    private int _hashOffset = 0;
    private bool _isBought = false;
    /// <summary>
    /// Hold the item's grabbable and usable flags as they were before SetInShop, so RpcOnBuyItem
    /// can restore them.
    /// </summary>
    private bool _mayBeGrabbed = false;
    private bool _wasUsable = false;

    /// <summary>
    /// Run-wide purchase count across all pedestals, used to seed _hashOffset.
    /// </summary>
    static private int _totalItemBuys = 0;

    public override void Spawned()
    {
        base.Spawned();

        if (HasStateAuthority)
        {
            // Move the item up a bit, so it doesn't collide with the platform
            transform.position += new Vector3(0, 0.3f, 0);
            SpawnItemToBuy();
        }
        else
        {
            // Non-authority peers may join after spawnedItem was already set, so the cache is
            // filled here once instead of waiting for a change.
            OnSpawnedItemChanged();
        }
    }

    public static void ClearRunStates()
    {
        // Both statics outlive pedestal instances, so this must be called between runs or counts
        // carry over.
        _amountBoughtInRoom.Clear();
        _totalItemBuys = 0;
    }

    public void SpawnItemToBuy()
    {
        StartCoroutine(SpawnItemToBuyRoutine());
    }

    private IEnumerator SpawnItemToBuyRoutine()
    {
        // Wait until no user is on the item anymore, because they are just teleporting
        yield return new WaitForSeconds(0.5f);

        // Example: after two purchases this run, the offset becomes Util.Hash(2), so a pedestal at
        // the same spot rolls a different item than before.
        _hashOffset = Util.Hash(_totalItemBuys);
        
        // We are authority, so we need to spawn the item
        var gameHandler = GameHandler.INSTANCE;
        GameObject objectToSpawn;
        if (String.IsNullOrEmpty(ItemIdToSpawnOverride))
        {
            var dropTableInstance = gameHandler.dropTableHandler.GetDropTableByName(dropTable);
            // The roll is deterministic: same position and same purchase count give the same seed
            // and therefore the same drop.
            objectToSpawn = dropTableInstance.GetDrop(Util.Hash(Util.GetHashFromPosition(transform.position) + _hashOffset)).gameObject;
        }
        else
        {
            objectToSpawn = gameHandler.stringToObjectMapper.GetObject(ItemIdToSpawnOverride);
        }

        spawnedItem = gameHandler.QueueInstantiate(
            objectToSpawn,
            transform.position,
            Quaternion.identity,
            (pRunner, pObject) =>
            {
                DestroyOnHostMigration.OnBeforeSpawned(objectToSpawn, true).Invoke(pRunner, pObject);
                var upgradeItem = pObject.GetComponent<ItemUpgrade>();
                if (upgradeItem != null)
                {
                    // Seeds an upgrade item with the exact value used for the drop roll, so its
                    // upgrade matches the pedestal's seed.
                    upgradeItem.OverrideHash(Util.Hash(Util.GetHashFromPosition(transform.position) + _hashOffset));
                }
            }
        ).GetComponent<NetworkObject>();
    }

    private void OnSpawnedItemChanged()
    {
        if (spawnedItem != null)
        {
            _spawnedItemReference = spawnedItem.GetComponent<ItemBase>();
            // Cached before SetInShop is called, which keeps the pre-shop values for restoring on
            // purchase.
            _mayBeGrabbed = _spawnedItemReference.isGrabbable;
            _wasUsable = _spawnedItemReference.isUsable;
            transform.SetParent(transform);
            _spawnedItemReference.SetInShop(true);
        }
    }
    
    private void OnTriggerStay(Collider pOtherCollider)
    {
        if (pOtherCollider.CompareTag("PlayerHands"))
        {
            if (spawnedItem != null && _spawnedItemReference != null)
            {
                // Hands only react while the shared cash pool covers the price;
                // TriggerPressed_BuyItem checks the pool again before charging.
                if (GameHandler.INSTANCE.playerLiving.SharedCashPool >= _spawnedItemReference.PriceInShop) 
                {
                    PlayerHand playerHand = pOtherCollider.transform.GetComponent<PlayerHand>();
                    if (playerHand == null)
                    {
                        return;
                    }

                    // Prevent instantly buying item after spawning player in shop
                    if (Time.time - GetLastTimeStateAuthoritySwitch() < 1)
                    {
                        return;
                    }

                    if (playerHand.handType == PlayerHand.HandType.Left)
                    {
                        if (GI.playerController.InputActions.LeftHand.Trigger.WasPressedThisFrame()
                            || (UnityEngine.InputSystem.Mouse.current != null && UnityEngine.InputSystem.Mouse.current.rightButton.wasPressedThisFrame))
                        {
                            // Requests authority first when needed, since the purchase changes
                            // networked state.
                            RunActionAsAuthorityOrRequestSwitch(TriggerPressed_BuyItem);
                        }
                    }

                    if (playerHand.handType == PlayerHand.HandType.Right)
                    {
                        if (GI.playerController.InputActions.RightHand.Trigger.WasPressedThisFrame()
                            || (UnityEngine.InputSystem.Mouse.current != null && UnityEngine.InputSystem.Mouse.current.rightButton.wasPressedThisFrame))
                        {
                            RunActionAsAuthorityOrRequestSwitch(TriggerPressed_BuyItem);
                        }
                    }
                }
            }
        }
    }

    [Rpc(sources: RpcSources.All, targets: RpcTargets.All)]
    public void RpcOnBuyItem()
    {
        // Repeat calls, from either hand or several peers, do nothing once bought, and
        // _totalItemBuys is not incremented again.
        if (_isBought)
        {
            return;
        }

        if (_spawnedItemReference == null)
        {
            return;
        }

        // Incremented on every peer that runs this, which keeps each peer's next _hashOffset in
        // step.
        _totalItemBuys++;

        GI.itemHighlightInfoLeft.itemHighlightInfoBuyItem.gameObject.SetActive(false);
        _spawnedItemReference.isGrabbable = _mayBeGrabbed;
        _spawnedItemReference.isUsable = _wasUsable;
        _spawnedItemReference.currentlyInShop = false;
        _isBought = true;

        // The item isn't invincible anymore when bought
        if (spawnedItem != null)
        {
            var livingComponent = spawnedItem.GetComponent<LivingBase>();
            if (livingComponent != null)
            {
                livingComponent.UnregisterInvincibility(INVINCIBILITY_ID);
            }
        }
    }

    [ContextMenu("Buy Item")]
    private void TriggerPressed_BuyItem()
    {
        if (_isBought)
        {
            return;
        }

        var priceInShop = _spawnedItemReference.PriceInShop;
        // A dead player cannot buy even with enough shared cash.
        if (GI.playerLiving.SharedCashPool >= priceInShop && !GI.playerLiving.isDead)
        {
            // Broadcast first so every peer restores the item's flags and drops its invincibility,
            // then the local player is charged.
            RpcOnBuyItem();
            GI.playerLiving.CurrentCash -= priceInShop;
            GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.CASH_SPEND_IN_SHOP, priceInShop);
            // Only decrements the free-item counter when the sum over all players is positive, so
            // it never drops below zero from here.
            if (GI.playerLiving.GetSumOfAllPlayersFreeStoreItems() > 0)
            {
                GI.playerLiving.networkedFreeStoreItems--;
            }

            AudioManager.INSTANCE.PlaySoundNetwork("shop_default_buy", transform.position);
            _spawnedItemReference.OnUseStart();

            var roomFile = GI.currentWorldGenerator.GetRoomAtRealPos(transform.position, true);
            // TryAdd inserts 1 for the room's first purchase; later purchases increment. Example:
            // first buy gives 1, second gives 2.
            if (!_amountBoughtInRoom.TryAdd(roomFile, 1))
            {
                _amountBoughtInRoom[roomFile]++;
            }

            var amountBoughtInRoom = _amountBoughtInRoom[roomFile];
            // Second buy in a room: with a current discount of 0.5 the addend is 0.025, with 0.7
            // it is 0.05. The third buy uses 0.01 or 0.05. Fourth and later buys add nothing.
            if (amountBoughtInRoom == 2)
            {
                if (GI.playerLiving.ShopDiscount.GetGroupValueFloat() < 0.67f)
                {
                    GI.playerLiving.ShopDiscount.RegisterAddend("bought_item_incentive", 0.025f);
                }
                else
                {
                    GI.playerLiving.ShopDiscount.RegisterAddend("bought_item_incentive", 0.05f);
                }
            }

            if (amountBoughtInRoom == 3)
            {
                if (GI.playerLiving.ShopDiscount.GetGroupValueFloat() < 0.67f)
                {
                    GI.playerLiving.ShopDiscount.RegisterAddend("bought_item_incentive", 0.01f);
                }
                else
                {
                    GI.playerLiving.ShopDiscount.RegisterAddend("bought_item_incentive", 0.05f);
                }
            }

            // Subtracting 0.3 undoes the lift from Spawned and reports the pedestal's original
            // position.
            GI.InvokeModdingEvent(GI.e_onItemBought, spawnedItem, transform.position - new Vector3(0, 0.3f, 0));
            
            // The invincibility is unregistered in BuyItem.RpcOnBuyItem()

            GI.itemHighlightInfoLeft.itemHighlightInfoBuyItem.gameObject.SetActive(false);
            GI.itemHighlightInfoRight.itemHighlightInfoBuyItem.gameObject.SetActive(false);

            this.DespawnAfter(5);
        }
    }
}
