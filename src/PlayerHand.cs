/*
 * Tracks one hand of a networked VR player: the weapon it holds through the shared inventory, the
 * interactable it holds or hovers, nearby climbable objects and its UI pointer ray. Spawned stores
 * the weapon attach point's starting local pose, and UpdateWeaponAttachmentOffsets always offsets
 * from that stored pose. Trigger contacts add climbables to a list that Update empties at most
 * once per frame, and IsHandEmpty and GetBestClimbableObject both read that list.
 */
using System;
using System.Collections.Generic;
using Fusion;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Interactors.Visuals;

public partial class PlayerHand : NetworkBehaviour
{
    [Header("Settings")] public HandType handType;
    public Rigidbody weaponAttachPoint;

    public Rigidbody itemAttachPoint;
    public Transform handParent;
    public HandBase physicsCollider;
    public MeshRenderer handModelRenderer;
    public Transform pointer;
    public XRInteractorLineVisual LineInteractorVisual { get; private set; }
    public UnityEngine.XR.Interaction.Toolkit.Interactors.XRRayInteractor UiRayInteractor { get; private set; }
    [NonSerialized] public SphereCollider handInteractCollider;

    /// <summary>
    /// Checks the primary slot before the secondary slot and returns the first weapon whose
    /// EquippedHand is this hand, otherwise null.
    /// </summary>
    public WeaponBase CurrentlyEquippedWeapon
    {
        get
        {
            Inventory inventory = GameHandler.INSTANCE.inventory;

            if (inventory.currentPrimaryWeapon &&
                inventory.currentPrimaryWeapon.EquippedHand == this)
                return inventory.currentPrimaryWeapon;

            if (inventory.currentSecondaryWeapon &&
                inventory.currentSecondaryWeapon.EquippedHand == this)
                return inventory.currentSecondaryWeapon;

            return null;
        }
    }

    private readonly List<ClimbableObject> _climbableObjects = new();
    private int _lastClearFrame = -1;

    [NonSerialized] public BaseInteract currentlyHeldObject;
    [NonSerialized] public BaseInteract hoversOverObject;

    private bool _registeredEventListeners;

    public bool UiLineTracerEnabled
    {
        get => _uiLineTraceEnabled;
        // The flag is stored even when the components are absent, so the value is kept but nothing
        // is toggled.
        set
        {
            _uiLineTraceEnabled = value;
            if (!LineInteractorVisual || !UiRayInteractor) return;
            LineInteractorVisual.enabled = value;
            UiRayInteractor.enabled = value;
        }
    }

    private bool _uiLineTraceEnabled;
    private Vector3 _originalWeaponAttachmentPosition;
    private Vector3 _originalWeaponAttachmentRotation;


    public override void Spawned()
    {
        base.Spawned();

        // These are stored before the authority check, so every instance, proxies included, has a
        // base pose to offset from.
        _originalWeaponAttachmentRotation = weaponAttachPoint.transform.localEulerAngles;
        _originalWeaponAttachmentPosition = weaponAttachPoint.transform.localPosition;
        var playerController = GetComponentInParent<PlayerController>();
      
        // Beyond this point only the state-authority instance looks up the pointer components,
        // velocity estimator and interact collider; on other instances they stay null.
        if (!HasStateAuthority) return;


        LineInteractorVisual = pointer.GetComponent<XRInteractorLineVisual>();
        UiRayInteractor = pointer.GetComponent<UnityEngine.XR.Interaction.Toolkit.Interactors.XRRayInteractor>();


        velocityEstimator = GetComponent<VelocityEstimator>();
        handInteractCollider = GetComponent<SphereCollider>();
        _registeredEventListeners = true;
    }

    [NonSerialized] public VelocityEstimator velocityEstimator;


    private void OnTriggerStay(Collider other)
    {
        // Contacts can be reported more than once before the next clear, so the same climbable may
        // appear several times.
        if (other.TryGetComponent(out ClimbableObject otherClimbableObject))
            _climbableObjects.Add(otherClimbableObject);
    }

    private void Update()
    {
        // Comparing with the stored frame number makes the clear happen only once for a given
        // frame.
        if (Time.frameCount != _lastClearFrame)
        {
            _climbableObjects.Clear();
            _lastClearFrame = Time.frameCount;
        }
    }


    /// <summary>
    /// Each call replaces the previous offsets rather than adding to them. For example, angle 10
    /// and offset (0.02, 0, 0.05) on the left hand give the pitch plus 10 degrees and a position of
    /// the base plus (-0.02, 0, 0.05).
    /// </summary>
    public void UpdateWeaponAttachmentOffsets(float angle, Vector3 positionOffset)
    {
        var attachmentTransform = weaponAttachPoint.transform;
        attachmentTransform.localEulerAngles =
            _originalWeaponAttachmentRotation + new Vector3(angle, 0f, 0f);

        if (handType == HandType.Left)
        {
            // Negating x mirrors the same offset for the left hand.
            positionOffset.x *= -1f;
        }

        attachmentTransform.localPosition =
            _originalWeaponAttachmentPosition + positionOffset;
    }

    public enum HandType
    {
        None = 0,
        Right = 1,
        Left = 2,
        Both = 3,
    }

    /// <summary>
    /// The hand is not empty if the inventory is missing or open, the primary weapon is equipped
    /// here, an object is held, or the hovered object is tagged HandNotEmpty. Only the primary slot
    /// is consulted.
    /// </summary>
    public bool IsHandEmpty(bool hoverCheck = true)
    {
        var inventory = GameHandler.INSTANCE.inventory;
        if (inventory == null) return false;

        if (inventory.currentPrimaryWeapon != null && inventory.currentPrimaryWeapon.EquippedHand == this) return false;
        if (inventory.IsInventoryOpen()) return false; //do not delay inventory use
        if (currentlyHeldObject != null) return false;
        if (hoversOverObject != null && hoversOverObject.CompareTag("HandNotEmpty")) return false;

        // With hoverCheck, hovering any object outside the inventory blocks. An inventory item
        // blocks only when its stored state matches this hand's side.
        if (hoverCheck && hoversOverObject != null)
        {
            if (hoversOverObject.IsInInventory)
            {
                if (hoversOverObject.NetworkedCurrentState == BaseInteract.STATE_IN_INVENTORY_LEFT &&
                    handType == HandType.Left) return false;
                if (hoversOverObject.NetworkedCurrentState == BaseInteract.STATE_IN_INVENTORY_RIGHT &&
                    handType == HandType.Right) return false;
            }
            else return false;
        }

        // Even with nothing held or hovered, touching any climbable counts as not empty.
        return _climbableObjects.Count == 0;
    }

    public ClimbableObject GetBestClimbableObject()
    {
        if (GameHandler.INSTANCE.playerLiving.isDead)
            return null;
        ClimbableObject bestClimbableObject = null;
        // Any climbable 9999.9 or more units away is never chosen. Duplicate entries do no harm,
        // because only the nearest one is kept.
        float shortestDistance = 9999.9f;
        foreach (var climbableObject in _climbableObjects)
        {
            if (climbableObject == null || !climbableObject.gameObject.activeInHierarchy) continue;
            float distance = Vector3.Distance(climbableObject.transform.position, transform.position);
            if (!(distance < shortestDistance)) continue;
            shortestDistance = distance;
            bestClimbableObject = climbableObject;
        }

        return bestClimbableObject;
    }
}
