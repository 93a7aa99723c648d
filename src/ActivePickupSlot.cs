/*
 * Holds the local player's active pickup, shares it with other peers as a byte index, and draws
 * its icon and charge bar. The owner calls UpdateActivePickupSlot, which sets the pickup and
 * writes networkedActiveItemIndex. Each peer then runs OnNetworkedActiveItemIndexChanged: remote
 * peers look the pickup up in the item interpreter's disk list, while the owner also shows the
 * charge sprites and fill. Charge grows as SpawnEnemyCharge spawns an object that flies to this
 * slot and calls AddCharge when it arrives, and AddCharge refreshes the display through
 * UpdateChargeDisplay.
 */
using UnityEngine;
using Fusion;

public class ActivePickupSlot : NetworkBehaviour
{
    [Header("Settings")] 
    public GameObject enemyDeathCharge;
    public SpriteRenderer currentActiveSprite;
    public SpriteRenderer[] chargeSprites;
    public Transform greenChargeAmount;

    public ItemInterpreter.PickupDiskRepresentation activePickup;

    /// <summary>
    /// 255 means the slot is empty, so 255 can never be used as a real pickup index.
    /// </summary>
    [Networked, OnChangedRender(nameof(OnNetworkedActiveItemIndexChanged))]
    public byte networkedActiveItemIndex { get; set; }

    public bool HasActivePickup
    {
        get { return activePickup != null; }
    }

    /// <summary>
    /// Also true past the limit, for example 5 charges with 4 uses.
    /// </summary>
    public bool IsAtMaxCharge
    {
        get { return activePickup.currentCharge >= activePickup.amountUses; }
    }

    public GameObject particlesReady;

    /// <summary>
    /// Only the owning peer registers this slot with GameHandler, so the global reference always
    /// points to the local player's slot.
    /// </summary>
    public override void Spawned()
    {
        if (HasStateAuthority)
        {
            GameHandler.INSTANCE.activePickupSlot = this;
        }
    }

    void Start()
    {
        SetVisibility(false);
    }

    void SetVisibility(bool v)
    {
        foreach (SpriteRenderer chargeSprite in chargeSprites)
        {
            chargeSprite.enabled = v;
        }

        currentActiveSprite.enabled = v;
    }

    /// <summary>
    /// Runs on every peer when the index changes. Remote peers take the pickup from the disk list
    /// and show only a grey icon. The owner already set activePickup in UpdateActivePickupSlot, and
    /// it also shows the charge sprites and the fill.
    /// </summary>
    private void OnNetworkedActiveItemIndexChanged()
    {
        if (networkedActiveItemIndex == (byte)255)
        {
            particlesReady.gameObject.SetActive(false);
            SetVisibility(false);
            currentActiveSprite.enabled = false;
            activePickup = null;
            return;
        }

        if (!HasStateAuthority)
        {
            activePickup = GameHandler.INSTANCE.itemInterpreter.pickupsOnDisk[networkedActiveItemIndex];
            particlesReady.gameObject.SetActive(false);
            foreach (SpriteRenderer chargeSprite in chargeSprites)
            {
                chargeSprite.enabled = false;
            }

            currentActiveSprite.enabled = true;
        }

        currentActiveSprite.sprite = activePickup.sprite;
        currentActiveSprite.color = Color.grey;

        if (!HasStateAuthority)
        {
            return;
        }

        SetVisibility(true);

        if (activePickup.amountUses > 0)
        {
            // The fill is capped at 1. For example, 2 charges out of 4 uses gives a height of 0.5.
            greenChargeAmount.localScale = new Vector3(1,
                (float)Mathf.Min(1, (float)activePickup.currentCharge / (float)activePickup.amountUses), 1);
        }
        else
        {
            greenChargeAmount.localScale = Vector3.one;
        }
    }

    /// <summary>
    /// Events are unregistered on the old pickup before it is replaced. Passing null hides the
    /// sprites right away, and the 255 sentinel clears the slot on the other peers.
    /// </summary>
    public void UpdateActivePickupSlot(ItemInterpreter.PickupDiskRepresentation _pickup)
    {
        activePickup?.UnregisterEvents();
        activePickup = _pickup;

        if (_pickup == null)
        {
            SetVisibility(false);
        }

        networkedActiveItemIndex = _pickup != null ? _pickup.GetItemIndexOnDisk() : (byte)255;
    }

    /// <summary>
    /// For 3/4 the fill is 0.75, the icon is grey and the particles are off. At 4/4 or above the
    /// fill is capped at 1, the icon turns white and the ready particles show. A pickup with no
    /// uses always shows a full bar.
    /// </summary>
    public void UpdateChargeDisplay()
    {
        if (activePickup.amountUses > 0)
        {
            float v = ((float)activePickup.currentCharge / (float)activePickup.amountUses);
            if (v < 1)
            {
                currentActiveSprite.color = Color.grey;
                particlesReady.SetActive(false);
            }
            else
            {
                particlesReady.SetActive(true);
                currentActiveSprite.color = Color.white;
            }

            greenChargeAmount.localScale = new Vector3(1, Mathf.Min(v, 1), 1);
        }
        else
        {
            greenChargeAmount.localScale = Vector3.one;
        }
    }

    public void AddCharge()
    {
        if (activePickup == null)
        {
            return;
        }

        activePickup.currentCharge++;
        UpdateChargeDisplay();

        // Uses == rather than >=, so the haptic pulse fires only once, on the charge that reaches
        // the limit. Later charges past the limit do not pulse.
        if (activePickup.currentCharge == activePickup.amountUses)
        {
            GameHandler.INSTANCE.DoHapticPulse(PlayerHand.HandType.Right, 1f, 0.25f, 0.01f);
        }
    }

    public void SpawnEnemyCharge(Vector3 position)
    {
        var spawnedCharge = GameHandler.INSTANCE.QueueInstantiate(enemyDeathCharge, position, Quaternion.identity);
        if (!spawnedCharge.TryGetComponent(out MoveToTargetPosition moveToTargetPosition))
        {
            ADVRLogger.LogWarning(
                $"Spawned enemy charge but couldn't find {nameof(MoveToTargetPosition)} component, this is probably a prefab problem!");
            return;
        }

        // The spawned object flies to this slot's transform and adds one charge when it arrives.
        // It does nothing if the slot is empty by then.
        moveToTargetPosition.TargetTransform = transform;
        moveToTargetPosition.OnTargetReached += AddCharge;
    }
}
