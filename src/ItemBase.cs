using Fusion;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Base class for items that inherit from the BaseInteract class.
/// Used for items the player can use, e.g. weapons, glowsticks, consumables , ...
/// Can be classified in pickup items, e.g. laying around the stage and being able to be picked up,
/// or item effects, that apply an effect to the player.
/// </summary>
public class ItemBase : BaseInteract
{

    // ----------------------------------------------------------------
    #region FIELDS & PROPERTIES
    // ----------------------------------------------------------------

    // Story-related information: ID to query language files for title and description of the item
    [Header("Item Base General Info")]
    public HIGHLIGHT_INFO_BEHAVIOUR highlightInfoBehaviour;
    public string displayId;
    public bool isPushaway;    // If true, item is affected by pushaway mechanic, that prevents the item from overlapping with other items   
    public bool currentlyInShop;

    [SerializeField]
    int _priceInShop = 15;

    /// <summary>
    /// Price for item when in shop
    /// </summary>
    public int PriceInShop
    {
        get
        {
            // If player has free items in his possession, price is 0
            if (GameHandler.INSTANCE.playerLiving.GetSumOfAllPlayersFreeStoreItems() > 0)
            {
                return 0;
            }
            else
            {
                // Get price after applying discount factor
                return Mathf.RoundToInt(_priceInShop * (1 - GameHandler.INSTANCE.playerLiving.ShopDiscount.GetGroupValueFloat()));
            }
        }

        set
        {
            _priceInShop = value;
        }
    }

    /// <summary>
    /// Price without influence of cheapstore mod
    /// </summary>
    public int UnmodifiedPriceInShop
    {
        get
        {
            // The raw serialized price, with neither free items nor discount applied.
            return _priceInShop;
        }
    }

    // Colliders that are not a trigger
    Collider[] _solidColliders;

    /// <summary>
    /// Information for spawning items procedurally - Spawn chance 0-1 (=100%),
    /// e.g. chance for glowstick item to spawn instead of bomb item would be 0.5
    /// </summary>
    [Header("Spawn Infos")]
    [Range(0.0f, 1.0f)]
    public float spawnProbability = 1.0f;        // Probability for item to spawn

    public enum HIGHLIGHT_INFO_BEHAVIOUR
    {
        SHOW_ALWAYS,
        SHOW_ONLY_WHEN_LOW_VELOCITY,
        DONT_SHOW
    }


    /// <summary>
    /// This list is static and shared by every item. Entries are added in Spawned and removed in
    /// Despawned only while isPushaway is true, so the flag must not change between the two calls.
    /// </summary>
    public static List<ItemBase> PUSHAWAY_LIST = new List<ItemBase>(); // List containing all pushaway items for displacement calculations

    #endregion FIELDS & PROPERTIES // ========================================


    // ----------------------------------------------------------------
    #region SETUP
    // ----------------------------------------------------------------

    /// <summary>
    /// Gets the localized name of the item from the language file
    /// </summary>
    public virtual string GetLocalizedName()
    {
        return LocalizationInterpreter.GetTranslation(displayId + "_name");
    }

    /// <summary>
    /// Gets the localized description of the item from the language file
    /// </summary>
    public virtual string GetLocalizedDesc()
    {
        return LocalizationInterpreter.GetTranslation(displayId + "_desc");
    }

    /// <summary>
    /// Called when the item object is spawned into the game.
    /// Handles adding item to pushaway list
    /// </summary>
    public override void Spawned()
    {
        base.Spawned();

        if (isPushaway)
        {
            PUSHAWAY_LIST.Add(this);
        }

        if (livingBase)
        {
            livingBase.DeathEventNetwork += LivingBase_DeathEventNetwork;
        }

        NetworkedCurrentStateChanged += ItemBase_NetworkedCurrentStateChanged;
    }

    private void ItemBase_NetworkedCurrentStateChanged(BaseInteract pBaseInteract)
    {
        // When the item is raised by another player, copies without state authority drop the
        // highlight on both hands, so a remote viewer does not keep showing it.
        if (pBaseInteract.NetworkedCurrentState == WorldSpaceInteract.StateID.raised_for_other || pBaseInteract.NetworkedCurrentState == WorldSpaceInteract.StateID.raised_for_other_interact)
        {
            ItemBase myItem = pBaseInteract as ItemBase;

            if (myItem != null)
            {
                if (!pBaseInteract.HasStateAuthority)
                {
                    GameHandler.INSTANCE.UnregisterFromHighlightInfo(myItem, false);
                    GameHandler.INSTANCE.UnregisterFromHighlightInfo(myItem, true);
                }
            }
        }
    }

    /// <summary>
    /// Called when the object is destroyed or unloaded.
    /// Effect items will be removed from pushaway list.
    /// </summary>
    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        base.Despawned(runner, hasState);

        if (isPushaway)
        {
            PUSHAWAY_LIST.Remove(this);
        }
    }

    /// <summary>
    /// General function with default behaviour when the entity to which this item belongs died.
    /// <param name="l">LivingBase.</param>
    /// </summary>
    private void LivingBase_DeathEventNetwork(LivingBase l)
    {
        // Additionally to normal behaviour, force remove highlight info display from HUD
        GameHandler.INSTANCE.UnregisterFromHighlightInfo(this, true);
        GameHandler.INSTANCE.UnregisterFromHighlightInfo(this, false);
    }

    /// <summary>
    /// On start, ignore collisions between the item's solid colliders and the player's hands.
    /// </summary>
    public override void Start()
    {
        base.Start();

        // Ignore collision of solid item colliders with the player's hand interact colliders, unless the item shows no highlight info
        if (highlightInfoBehaviour != HIGHLIGHT_INFO_BEHAVIOUR.DONT_SHOW)
        {
            // Only colliders on this object are ignored, not those on its children, unlike the
            // child search in OnGripStart.
            IEnumerable<Collider> hit_colliders = GetComponents<Collider>().Where(x => !x.isTrigger);
            foreach (Collider hit_coll in hit_colliders)
            {
                Physics.IgnoreCollision(hit_coll, GameHandler.INSTANCE.playerController.leftHand.handInteractCollider);
                Physics.IgnoreCollision(hit_coll, GameHandler.INSTANCE.playerController.rightHand.handInteractCollider);
            }
        }
    }

    #endregion SETUP // ========================================


    // ----------------------------------------------------------------
    #region EVENT HANDLING
    // ----------------------------------------------------------------

    /// <summary>
    /// Used to update texts, when put into slot
    /// </summary>
    /// <param name="slot">Slot.</param>
    public override void OnPutInSlot(Slot slot)
    {
        base.OnPutInSlot(slot);

        // The hand whose info is removed is the opposite of the slot: isLeftHand is true when the
        // slot is the right hand.
        GI.UnregisterFromHighlightInfo(this, slot.slotID == Slot.SLOT_ID.RIGHT_HAND);

    }

    /// <summary>
    /// Start of touch by hand; sets hidden information on HUD that are displayed when item is touched.
    /// </summary>
    /// <param name="left">If set to <c>true</c> left.</param>
    public override void OnTouchStart(bool left)
    {
        base.OnTouchStart(left);

        // The interacting hands are gathered before the DONT_SHOW return, so the base touch logic
        // above always runs first.
        List<PlayerHand> interactingHands = GetInteractingHands();

        if (highlightInfoBehaviour == HIGHLIGHT_INFO_BEHAVIOUR.DONT_SHOW) return;

        // Do not display text when item is stored inside inventory
        if (IsInInventory)
        {
            return;
        }

        // Do not display text when item is currently being held
        if (GetCurrentGrabbedHand() != null)
        {
            return;
        }

        if (interactingHands.Count <= 0)
        {
            return;
        }

        // Do not display text, if another player is looking at an item that is in the inventory of another player
        if (IsInInventory && !HasStateAuthority)
        {
            return;
        }

        // Display item name and description
        if (highlightInfoBehaviour != HIGHLIGHT_INFO_BEHAVIOUR.DONT_SHOW && !IsInInventory && GetCurrentGrabbedHand() == null && interactingHands.Count > 0)
        {
            // Register highlight info on HUD for player
            GI.RegisterToHighlightInfo(this, left);
        }
    }

    /// <summary>
    /// End of touch by hand; Disables hidden information on HUD.
    /// </summary>
    public override void OnTouchEnd(bool left)
    {
        base.OnTouchEnd(left);

        // Disabled hidden info that was showed on start of touch, but if item is in inventory keep displaying the text
        if (!IsInInventory)
        {
            GI.UnregisterFromHighlightInfo(this, left);
        }
    }

    /// <summary>
    /// Process done when the item is grabbed by the player.
    /// Disables collisions from player's body to item, play grabbing sound, and disable highlight information.
    /// </summary>
    /// <param name="left">If set to <c>true</c> left.</param>
    public override void OnGripStart(bool left)
    {
        // If there is not state authority, don't trigger event
        if (!HasStateAuthority)
        {
            return;
        }

        base.OnGripStart(left);

        AudioManager.INSTANCE.PlaySoundLocal("item_grab", transform.position, 1.0f, 1.0f);
        GI.UnregisterFromHighlightInfo(this, left);
        GI.UnregisterFromHighlightInfo(this, !left);

        // Disable non-trigger colliders containing in this script object
        _solidColliders = GetComponentsInChildren<Collider>().Where(x => !x.isTrigger).ToArray();
        foreach (Collider coll in _solidColliders)
        {
            coll.enabled = false;
        }
    }

    /// <summary>
    /// Process that is done when the player lets go of an item.
    /// Re-enables non-trigger colliders.
    /// </summary>
    /// <param name="left">If set to <c>true</c> left.</param>
    public override void OnGripEnd(bool left)
    {
        // If there is not state authority, don't trigger event
        if (!HasStateAuthority)
        {
            return;
        }

        base.OnGripEnd(left);

        // Enable collider of item based on hand colliders
        if (_solidColliders != null && !IsInInventory)
        {
            foreach (Collider coll in _solidColliders)
            {
                coll.enabled = true;
            }
        }
    }

    /// <summary>
    /// Disable highlight info (is used when player takes an item out of their inventory - however, this function is called because the item is temporarily deactivated)
    /// </summary>
    private void OnDisable()
    {
        GameHandler.INSTANCE.UnregisterFromHighlightInfo(this, true);
        GameHandler.INSTANCE.UnregisterFromHighlightInfo(this, false);
    }

    #endregion EVENT HANDLING // ========================================

    // ----------------------------------------------------------------
    #region ITEM SHOP
    // ----------------------------------------------------------------

    /// <summary>
    /// Set whether the item is for sale in the shop
    /// </summary>
    /// <param name="val"></param>
    public void SetInShop(bool val)
    {
        currentlyInShop = val;

        if (livingBase != null)
        {
            if (val)
            {
                // The same "BuyItem" key is used for register and unregister. The two must match
                // or the invincibility is never lifted.
                livingBase.RegisterInvincibility("BuyItem");
            }
            else
            {
                livingBase.UnregisterInvincibility("BuyItem");
            }
        }

        // Items in the shop can be neither grabbed nor used. Leaving the shop restores both.
        isGrabbable = isUsable = !val;
    }

    #endregion ITEM SHOP // ========================================


    #region MISC
    // ----------------------------------------------------------------

    /// <summary>
    /// Sets distance of baseobject over ground after delay.
    /// </summary>
    /// <param name="pDistanceOverGround"> Height to set item over ground.</param>
    /// <param name="pDelayInSeconds"> Time in seconds to wait before placing item over ground.</param>
    public override void SetDistanceOverGround(float pDistanceOverGround, float pDelayInSeconds)
    {
        // Only the state authority moves the item to float above the ground, makes sure items are not sinking into the ground
        if (HasStateAuthority)
        {
            // The state is set before the raycast, so it changes even when no ground is hit and no
            // movement follows.
            NetworkedCurrentState = StateID.trying_to_exit_ground;

            // Check ground and set item distance over ground
            RaycastHit info;
            // The ray searches only the Ground layer, up to 10 units below. Without a hit the item
            // is not moved.
            if (Physics.Raycast(transform.position, Vector3.down, out info, 10.0f, layerMask: LayerMask.GetMask("Ground")))
            {
                IEnumerator DoPosInterpolation()
                {
                    yield return new WaitForSeconds(pDelayInSeconds);

                    rigidb.isKinematic = true;          // avoid fluctuations from moving platforms interacting with rigidbody settings
                    Vector3 goalPos = info.point + Vector3.up * pDistanceOverGround;

                    if (isPushaway)
                    {
                        // The pushaway offset is computed once, after the delay, against the
                        // positions of the other items at that moment.
                        goalPos += GetFreePushawayPosition(goalPos);
                    }

                    // The loop ends within 0.05 of the goal, when the network object becomes
                    // invalid, or when the state changes (for example, on a grab), so a new
                    // interaction stops the glide.
                    while (networkObject.IsValid && Vector3.Distance(transform.position, goalPos) > 0.05f && NetworkedCurrentState == WorldSpaceInteract.StateID.trying_to_exit_ground)
                    {
                        // The lerp factor is DELTA_TIME * 1, so each frame covers that fraction of
                        // the remaining gap. This gives an easing approach rather than a fixed
                        // speed.
                        transform.position = Vector3.Lerp(transform.position, goalPos, GameHandler.DELTA_TIME * 1.0f);
                        yield return null;
                    }
                }

                StartCoroutine(DoPosInterpolation());
            }
        }
    }

    /// <summary>
    /// Calculates displacement vector for pushaway mechanic to be set on top of initial position.
    /// <param name="pInitialGoalPosition">(Position not registering items already placed, e.g. ground position result from raycast).</param>
    /// </summary>
    Vector3 GetFreePushawayPosition(Vector3 pInitialGoalPosition)
    {
        Vector3 initial_pos = pInitialGoalPosition;
        // The search runs at most 20 relaxation passes. The result can still overlap if it has not
        // settled by then.
        for (int idx = 0; idx < 20; idx++)
        {
            Vector3 total_displacement = Vector3.zero;

            bool overlapping = false; // Set when the position still overlaps with another pushaway item

            foreach (ItemBase currItemBase in PUSHAWAY_LIST)
            {
                if (currItemBase == this) continue;     // Skip self
                if (currItemBase.IsInInventory) continue;   // Skip if item is in inventory of any player

                Vector3 delta = initial_pos - currItemBase.transform.position;
                // Only horizontal distance counts, so items stacked at different heights still
                // push each other apart.
                delta.y = 0;
                float magn = delta.magnitude;

                if (magn < 0.4f)
                {
                    overlapping = true;
                    if (magn < 0.01f)
                    {
                        // Near-coincident items get a direction from their list index, spread
                        // around the circle plus 0.618 rad per index. Stacked items therefore move
                        // apart in different directions. For example, index 1 of 4 gives angle π/2
                        // + 0.618.
                        int index = PUSHAWAY_LIST.IndexOf(this);
                        float angle = index * Mathf.PI * 2 / Mathf.Max(PUSHAWAY_LIST.Count, 1) + index * 0.618f;
                        delta = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                        magn = 0.01f;
                    }
                    // The push falls linearly to 0 at 0.4 units. A distance of 0.1 gives influence
                    // 0.75, which is a push of 0.375.
                    float influence = (0.4f - magn) / 0.4f;
                    total_displacement += delta.normalized * influence * 0.5f;
                }
            }

            if (!overlapping)
            {
                // The return value is an offset from the input position, not an absolute position.
                return initial_pos - pInitialGoalPosition;
            }

            // The total push per pass is capped at 0.5 units, so many neighbours cannot throw the
            // item far in one step.
            if (total_displacement.magnitude > 0.5f)
            {
                total_displacement = total_displacement.normalized * 0.5f;
            }

            initial_pos += total_displacement;
        }

        return initial_pos - pInitialGoalPosition;
    }

    #endregion MISC // ========================================
}
