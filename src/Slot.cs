/*
 * A hand-linked inventory slot on the player's rig that stores one networked object. When a
 * grabbed item enters the trigger, the slot lights up and subscribes to the item's GripEnd event,
 * so releasing the grip calls PlaceObjectInSlot. Leaving the trigger undoes the highlight and the
 * subscription. FixedUpdate keeps a parented item centred and shows the slot sprite only to the
 * owner, and only while the slot is empty.
 */
using UnityEngine;
using Fusion;

public class Slot : NetworkBehaviour
{
    public Color highlightColor;
    public SLOT_ID slotID;

    /// <summary>
    /// Found in Start as the SpriteRenderer on the first child, so the slot needs at least one
    /// child.
    /// </summary>
    [System.NonSerialized] public SpriteRenderer sprRenderer;

    [Networked] public NetworkObject objectInSlot { get; set; }

    public NetworkObject belongsTo;

    public enum SLOT_ID
    {
        LEFT_HAND = 0,
        RIGHT_HAND = 1
    }

    void Start()
    {
        sprRenderer = transform.GetChild(0).GetComponent<SpriteRenderer>();
    }

    public void ClearSlot()
    {
        if (objectInSlot && objectInSlot.IsValid)
        {
            Runner.Despawn(objectInSlot);
        }
    }

    /// <summary>
    /// Blocked on any peer that doesn't own the slot's player. It also blocks an item held by the
    /// hand on the same side as the slot. For example, the left-hand slot rejects items held in the
    /// player's left hand.
    /// </summary>
    private bool IsAllowedInSlot(BaseInteract bi)
    {
        PlayerHand hand = bi.GetCurrentGrabbedHand();
        if (!belongsTo.HasStateAuthority)
        {
            return false;
        }

        if (hand)
        {
            if (slotID == SLOT_ID.LEFT_HAND && hand == GameHandler.INSTANCE.playerController.leftHand)
            {
                return false;
            }

            if (slotID == SLOT_ID.RIGHT_HAND && hand == GameHandler.INSTANCE.playerController.rightHand)
            {
                return false;
            }
        }

        return true;
    }

    private void OnTriggerEnter(Collider other)
    {
        BaseInteract bi = other.GetComponent<BaseInteract>();
        if (bi == null)
        {
            return;
        }

        if (!bi.canBePutInInventory)
        {
            return;
        }

        if (!IsAllowedInSlot(bi))
        {
            return;
        }

        if (objectInSlot != null)
        {
            return;
        }

        if (bi.GetCurrentGrabbedHand() == null)
        {
            return;
        }

        // Placing waits for the grip to end, so the item is stored only when it is let go inside
        // the trigger.
        bi.GripEnd += GripEnd;
        sprRenderer.color = highlightColor;
    }

    private void GripEnd(BaseInteract bi)
    {
        PlaceObjectInSlot(bi);
        bi.GripEnd -= GripEnd;
    }

    /// <summary>
    /// Returns false without changing anything if the slot is inactive or full, or if the item is
    /// not allowed or can't be stored. On success it notifies the item, dims the slot sprite back
    /// to its resting tint, and records the item's network object.
    /// </summary>
    public bool PlaceObjectInSlot(BaseInteract bi)
    {
        if (!bi)
        {
            return false;
        }

        if (!gameObject.activeInHierarchy)
        {
            return false;
        }

        if (objectInSlot)
        {
            return false;
        }

        if (!IsAllowedInSlot(bi))
        {
            return false;
        }

        BaseInteract baseInteract = bi.GetComponent<BaseInteract>();
        if (!baseInteract || !baseInteract.canBePutInInventory)
        {
            return false;
        }

        baseInteract.OnPutInSlot(this);
        if (sprRenderer)
        {
            sprRenderer.color = new Color(1f, 1f, 1f, 0.35f);
        }

        objectInSlot = bi.networkObject;
        return true;
    }

    public void SetBaseInteract(bool _v)
    {
        if (objectInSlot != null)
        {
            objectInSlot.GetComponentInChildren<BaseInteract>().enabled = _v;
        }
    }

    void FixedUpdate()
    {
        // Only snaps an item that is parented to this slot.
        if (objectInSlot && objectInSlot.transform.parent == transform)
        {
            objectInSlot.transform.localPosition = Vector3.zero;
        }

        if (HasStateAuthority)
        {
            sprRenderer.enabled = objectInSlot == null;
        }
        else
        {
            sprRenderer.enabled = false;
        }
    }

    private void OnTriggerExit(Collider other)
    {
        BaseInteract bi = other.GetComponent<BaseInteract>();
        if (bi == null)
        {
            return;
        }

        if (objectInSlot != null)
        {
            return;
        }

        if (bi.GetCurrentGrabbedHand() == null)
        {
            return;
        }

        // Sets the resting tint, alpha 0.35, which is the same one used after placing.
        sprRenderer.color = new Color(1f, 1f, 1f, 0.35f);
        bi.GripEnd -= GripEnd;
    }
}
