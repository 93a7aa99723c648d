/*
 * Makes a networked VR object that hands can touch, grab, throw, use and put into a left or right
 * inventory slot. One replicated byte state (idle, grabbed, in left or right inventory, hovering)
 * drives shared visuals: Render spots each change and scales the object, toggles rigidbody syncing
 * and idle rotation, or pins it to a slot. When a hand's trigger collider enters, grip and use
 * handlers are subscribed to that hand's input actions, and they are removed on exit or despawn. A
 * grip press first gets state authority, then parents the object kinematically to the hand.
 * Releasing unparents it and throws it with the hand's estimated velocity, while subclasses hook
 * in through the virtual OnUse, OnGrip and OnTouch methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;
using UnityEngine.InputSystem;

public class BaseInteract : ADVRNetworkBehaviour
{
    public delegate void InteractEvent(BaseInteract b);
    public delegate void OnNetworkStateChangedEvent(BaseInteract pBaseInteract);
    
    /// <summary>
    /// Each event passes this object. The left and right use handlers only get here when isUsable
    /// is set.
    /// </summary>
    public event InteractEvent UseStart;
    public event InteractEvent UseEnd;
    public event InteractEvent GripStart;
    public event InteractEvent GripEnd;

    public event InteractEvent TouchStart;
    public event InteractEvent TouchEnd; //no controller input

    /// <summary>
    /// Raised from Render once for each change it sees, before the state-specific handling runs.
    /// </summary>
    public event OnNetworkStateChangedEvent NetworkedCurrentStateChanged;


    /// <summary>
    /// Values stored in NetworkedCurrentState.
    /// </summary>
    public const byte STATE_IDLE = 0;
    public const byte STATE_GRABBED = 1;
    public const byte STATE_IN_INVENTORY_LEFT = 2;
    public const byte STATE_IN_INVENTORY_RIGHT = 3;
    public const byte STATE_HOVERING = 4;

    [Header("Base Configuration")]
    public bool isUsable;

    public bool isGrabbable;
    public bool ignoreCollisionsOnGrab;

    public Transform grabAttachPoint; // if there is one it will take this instead of objectCenter

    [NonSerialized] public LivingBase livingBase;

    [NonSerialized] public Rigidbody rigidb;
    /// <summary>
    /// Set in ParentObjectGrip and cleared in UnparentObjectGrip. When it is non-null, this client
    /// has parented the object to that hand.
    /// </summary>
    private PlayerHand _currentGrabbedHand;
    /// <summary>
    /// Hands whose collider is currently inside this object's trigger. The Contains guards keep one
    /// entry per hand, so handlers are not subscribed twice on a repeated enter.
    /// </summary>
    private List<PlayerHand> _handsInteracting = new List<PlayerHand>();
    private RotateWhenIdle _rotateWhenIdle;

    private ADVRNetworkRigidbody _networkRigidbody;

    /// <summary>
    /// Set true on every grip press and false in OnGripEnd. GripStartAfterAuthorityGained checks it
    /// so a release that arrives while authority is being obtained still drops the object.
    /// </summary>
    private bool _gripPressed;
    /// <summary>
    /// Key under which the object is made invincible while it sits in a slot.
    /// </summary>
    private const string _invincibilityId = "BaseInteract";

    /// <summary>
    /// Replicated by Fusion. Every client reacts to changes through Render, not at the point of
    /// assignment.
    /// </summary>
    [Networked]
    public byte NetworkedCurrentState { get; set; }

    /// <summary>
    /// Starts at idle, so an object that stays idle after spawning raises no change.
    /// </summary>
    private byte _prevCurrentState = STATE_IDLE;

    public bool canBePutInInventory = true;

    /// <summary>
    /// Used only in UnparentObjectGrip. A value of exactly 1 keeps the plain hand velocity and adds
    /// no player velocity.
    /// </summary>
    public float throwMultiplier = 1f;

    public string debugMockControllerState;
    public int debugAmountSubscribed;

    /// <summary>
    /// Compares against the previous value once per rendered frame. If the state changes twice
    /// between frames, only the latest value is handled.
    /// </summary>
    public override void Render()
    {
        base.Render();
        //networked variable changed
        if (NetworkedCurrentState != _prevCurrentState)
        {
            // Runs before the stored value is updated, and the handler reads NetworkedCurrentState
            // directly.
            OnNetworkedCurrentStateChanged();
            _prevCurrentState = NetworkedCurrentState;
        }
    }

    /// <summary>
    /// Switches each trigger collider off and back on. Its enabled flag ends as it started.
    /// </summary>
    public virtual void Start()
    {
        //this makes no sense i know, but this fixed everything
        foreach (var c in GetComponents<Collider>().Where(x => x.isTrigger))
        {
            c.enabled = !c.enabled;
            c.enabled = !c.enabled;
        }
    }

    /// <summary>
    /// livingBase, _rotateWhenIdle and _networkRigidbody are optional and null-checked where used.
    /// </summary>
    public virtual void Awake()
    {
        livingBase = GetComponent<LivingBase>();
        rigidb = GetComponent<Rigidbody>();
        _rotateWhenIdle = GetComponentInChildren<RotateWhenIdle>();

        _networkRigidbody = GetComponent<ADVRNetworkRigidbody>();
    }

    /// <summary>
    /// Once GI is initialized and a floor generator exists at the spawn position, the object is
    /// added to that floor's killAfterFloorComplete list.
    /// </summary>
    public override void Spawned()
    {
        base.Spawned();
        if (GI && GI.initialized)
        {
            var floorGenerator = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position);
            if (GI != null && GI.initialized && floorGenerator != null)
            {
                GI.killAfterFloorComplete[floorGenerator.worldGeneratorFloor].Add(this.gameObject);
            }
        }
    }

    /// <summary>
    /// Either slot state shrinks the object to 0.2 scale over 0.125 s, stops rigidbody syncing,
    /// hides the slot's sprite and starts WhileInSlotRoutine to hold the object at that slot.
    /// </summary>
    private void OnNetworkedCurrentStateChanged()
    {
        //network state has changed
        NetworkedCurrentStateChanged?.Invoke(this);
        switch (NetworkedCurrentState)
        {
            //enabled/disabled rigidbodies based on state, scale in & out
            case STATE_IN_INVENTORY_LEFT:
            case STATE_IN_INVENTORY_RIGHT:
                StartCoroutine(ScaleToSize(.2f, .125f));
                if (_networkRigidbody != null)
                    _networkRigidbody.enabled = false;

                Inventory inventory;
                // In multiplayer the slot comes from the inventory of the player holding state
                // authority, so remote clients pin the object to the owner's slot.
                if (GameHandler.INSTANCE.IsMultiPlayer())
                {
                    var owner = GameHandler.INSTANCE.GetPlayerById(networkObject.StateAuthority);
                    inventory = owner.playerController.networkedPlayerInventory;
                }
                else
                {
                    inventory = GameHandler.INSTANCE.inventory;
                }

                var s = NetworkedCurrentState == STATE_IN_INVENTORY_LEFT
                    ? inventory.GetSlot(Slot.SLOT_ID.LEFT_HAND)
                    : inventory.GetSlot(Slot.SLOT_ID.RIGHT_HAND);
                s.sprRenderer.enabled = false;
                StartCoroutine(WhileInSlotRoutine(s));
                break;
            // Restores full scale and syncing, and stops the idle rotation while the object is
            // held.
            case STATE_GRABBED:
                if (_networkRigidbody != null)
                    _networkRigidbody.enabled = true;
                StartCoroutine(ScaleToSize(1f, .125f));
                if (_rotateWhenIdle != null)
                    _rotateWhenIdle.enabled = false;
                break;
            // Only syncing is restored. Scale is left as it is.
            case STATE_IDLE:
                if (_networkRigidbody != null)
                    _networkRigidbody.enabled = true;
                break;
            // Hovering objects rotate; see SetDistanceOverGround.
            case STATE_HOVERING:
                if (_rotateWhenIdle != null)
                    _rotateWhenIdle.enabled = true;
                break;
        }
    }
    
    /// <summary>
    /// Clears only the list. Input subscriptions made in OnTriggerEnter and each hand's
    /// hoversOverObject are not touched.
    /// </summary>
    public void ResetInteractingHands()
    {
        _handsInteracting.Clear();
    }

    /// <summary>
    /// Bound to the left Trigger's canceled event in OnTriggerEnter. The right variant below is the
    /// same for the right hand.
    /// </summary>
    public virtual void OnUseEndLeft(InputAction.CallbackContext obj)
    {
        if (!isUsable) return;
        OnUseEnd(obj);
    }

    public virtual void OnUseEndRight(InputAction.CallbackContext obj)
    {
        if (!isUsable) return;
        OnUseEnd(obj);
    }

    /// <summary>
    /// Has no isUsable check itself, so direct callers bypass that gate.
    /// </summary>
    public virtual void OnUseEnd(InputAction.CallbackContext obj)
    {
        UseEnd?.Invoke(this);
        OnUseEnd();
    }

    /// <summary>
    /// Editor-only shortcut. It passes a default context and skips the isUsable gate.
    /// </summary>
    [ContextMenu("Simulate OnUseStart")]
    void SimulateOnUseStart()
    {
        OnUseStart(new InputAction.CallbackContext());
    }

    //probably useless, just use OnUseStart()
    public virtual void OnUseStart(InputAction.CallbackContext obj)
    {
        UseStart?.Invoke(this); 
        OnUseStart();
    }
    public virtual void OnUseStartLeft(InputAction.CallbackContext obj)
    {
        if (!isUsable) return;
        OnUseStart(obj);
    }

    public virtual void OnUseStartRight(InputAction.CallbackContext obj)
    {
        if (!isUsable) return;
        OnUseStart(obj);
    }

    public virtual void OnUseStart()
    {
        //executed when this object is either used with left or right hand
    }

    public virtual void OnUseEnd()
    {
        //executed when this object is either used with left or right hand
    }

    /// <summary>
    /// The pressed flag is set before any early return. The method then ignores the press when the
    /// object is not grabbable, when it is grabbed or in a slot without local authority, or when it
    /// sits in the left slot. An object in the left slot can therefore only be taken by the right
    /// hand. Otherwise the grab runs once authority is held or obtained.
    /// </summary>
    public void OnGripStartLeft(InputAction.CallbackContext obj)
    {
        _gripPressed = true;
        if (!isGrabbable) return;

        //has to be done like all the code was written instead of doing it with states, fixes CheckForFloorGeneratorReadyAndInvokeOnTop
        if (NetworkedCurrentState == STATE_GRABBED && !HasStateAuthority) return;
        if (NetworkedCurrentState == STATE_IN_INVENTORY_LEFT ||
            NetworkedCurrentState == STATE_IN_INVENTORY_RIGHT)
        {
            if (!HasStateAuthority)
                return;
        }

        if (NetworkedCurrentState == STATE_IN_INVENTORY_LEFT)
            return;

        RunActionAsAuthorityOrRequestSwitch(()=>
        {
            GripStartAfterAuthorityGained(GI.playerController.leftHand);
        }, true, true);
    }

    /// <summary>
    /// Does nothing if the hand already holds an object or has a weapon equipped. Taking from a
    /// slot first clears the slot and turns colliders back on. Any reference on the other hand is
    /// cleared, so passing the object between hands leaves only one holder.
    /// </summary>
    private void GripStartAfterAuthorityGained(PlayerHand pPlayerHand)
    {
        if (pPlayerHand.currentlyHeldObject != null || pPlayerHand.CurrentlyEquippedWeapon != null)
            return;

        if (IsInInventory)
            OnTakeFromSlot();

        //if currently held object in other one is THIS, remove it OnGripEnd
        var pickedWithOtherHand =
            pPlayerHand.handType == PlayerHand.HandType.Left ? GI.playerController.rightHand : GI.playerController.leftHand;

        if (pickedWithOtherHand.currentlyHeldObject == this)
            pickedWithOtherHand.currentlyHeldObject = null;

        NetworkedCurrentState = STATE_GRABBED;

        GripStart?.Invoke(this);

        if (_currentGrabbedHand != null)
        {
            // Unparenting applies throw velocities, and the parenting that follows sets the
            // rigidbody kinematic again, so a handoff ends frozen under the new hand.
            UnparentObjectGrip();
        }

        ParentObjectGrip(pPlayerHand);
        OnGripStart(pPlayerHand.handType == PlayerHand.HandType.Left);

        GI.InvokeModdingEvent(GI.e_onObjectGrab, this, pPlayerHand);

        //Code Snippet to wait for OnGripEnd regardless of Update Order. Deals with the issue of a Player
        //continueously Holding the grip / trigger.
        if (!_gripPressed)
        {
            // The grip was released during the authority request, so the object is dropped
            // straight away.
            OnGripEnd(pPlayerHand);
        }
    }

    /// <summary>
    /// Mirror of OnGripStartLeft for the right hand. An object in the right slot is ignored here.
    /// </summary>
    public void OnGripStartRight(InputAction.CallbackContext obj)
    {
        _gripPressed = true;
        if (!isGrabbable) return;

        if (NetworkedCurrentState == STATE_GRABBED && !HasStateAuthority) return;
        if (NetworkedCurrentState == STATE_IN_INVENTORY_LEFT ||
            NetworkedCurrentState == STATE_IN_INVENTORY_RIGHT)
        {
            if (!HasStateAuthority)
                return;
        }

        if (NetworkedCurrentState == STATE_IN_INVENTORY_RIGHT)
            return;

        RunActionAsAuthorityOrRequestSwitch(()=>
        {
            GripStartAfterAuthorityGained(GI.playerController.rightHand);
        }, true, true);
    }

    /// <summary>
    /// Eases a uniform scale from the current x scale to the goal as t/pTime goes from 0 to 1 or
    /// past it. The final assignment snaps to the exact goal, and any non-uniform scale becomes
    /// uniform.
    /// </summary>
    IEnumerator ScaleToSize(float pGoalScale, float pTime)
    {
        var start = transform.localScale.x;
        var t = 0f;

        while (t < pTime)
        {
            t += GameHandler.DELTA_TIME;
            transform.localScale = Vector3.one * EasingFunction.EaseOutSine(start, pGoalScale, t / pTime);
            yield return null;
        }

        transform.localScale = Vector3.one * pGoalScale;
    }

    ///Unparent the object to return it to main game world.
    private void UnparentObjectGrip()
    {
        
        // Unity's overloaded check, which is true once the object has been destroyed.
        if (!this.gameObject)
        {
            return;
        }
        

        transform.SetParent(null);
        
        // Reads _currentGrabbedHand without a null check, so callers only call this while it is
        // set.
        var cc = GameHandler.INSTANCE.playerController.GetCharacterController();
        rigidb.isKinematic = false;
        var velocity = cc.velocity;
        var vel = _currentGrabbedHand.velocityEstimator.GetVelocityEstimate();
        rigidb.linearVelocity = vel;
        if (throwMultiplier != 1.0f)
        {
            // m ramps from 0 at a hand speed of 3 to 1 at 8.5. For example, with throwMultiplier 2
            // and a speed of 5.75: m is 0.5, the hand velocity is scaled by 1.5, and half of the
            // player's controller velocity is added.
            var m = Mathf.Clamp01((vel.magnitude - 3.0f) / (8.5f - 3.0f));
            var mm = Mathf.Lerp(1.0f, throwMultiplier, m);
            rigidb.linearVelocity *= mm;
            rigidb.linearVelocity += Vector3.Lerp(Vector3.zero, velocity, (1.0f - m));
        }

        rigidb.angularVelocity = _currentGrabbedHand.velocityEstimator.GetAngularVelocityEstimate();
        _currentGrabbedHand = null;
    }

    ///Parent the object to the hand's attach point.
    private void ParentObjectGrip(PlayerHand hand)
    {
        // Returns without parenting when the rigidbody or the hand is missing.
        if (!rigidb || !hand)
            return;

        if (ignoreCollisionsOnGrab)
        {
            // Stops every child collider of this object from colliding with the hand's physics
            // collider.
            var colliders = GetComponentsInChildren<Collider>();
            var handCollider = hand.physicsCollider.GetComponent<Collider>();
            foreach (var c in colliders)
            {
                Physics.IgnoreCollision(c, handCollider);
            }
        }

        _currentGrabbedHand = hand;
        rigidb.isKinematic = true;
        transform.SetParent(hand.itemAttachPoint.transform);
        hand.currentlyHeldObject = this;

        // The object goes to the hand origin, or to livingBase.objectCenter, or is offset by an
        // attach point.
        if (!livingBase && !grabAttachPoint)
        {
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
        }
        else if (!grabAttachPoint)
        {
            transform.localPosition = livingBase.objectCenter;
            transform.localRotation = Quaternion.identity;
        }
        else
        {
            // Negates the attach point's position in the object's own local space so that point
            // lands on the hand origin. The offset is taken before the rotation is reset on the
            // next line.
            transform.localPosition = -transform.InverseTransformPoint(grabAttachPoint.transform.position);
            transform.localRotation = Quaternion.identity;
        }
    }

    /// <summary>
    /// Both variants route the local player's hand into the shared OnGripEnd.
    /// </summary>
    public void OnGripEndLeft(InputAction.CallbackContext obj)
    {
        OnGripEnd(GI.playerController.leftHand);
    }

    public void OnGripEndRight(InputAction.CallbackContext obj)
    {
        OnGripEnd(GI.playerController.rightHand);
    }

    private void OnTriggerEnter(Collider other)
    {
        // While the local player is dead, new touches are ignored.
        if (GI.playerLiving.isDead) return;
        if (other.CompareTag("PlayerHands"))
        {
            var hand = other.GetComponent<PlayerHand>();
            var left = hand.handType == PlayerHand.HandType.Left;
            // First entry of the left hand, unless the object sits in the left slot.
            if (left && !_handsInteracting.Contains(hand))
            {
                if (NetworkedCurrentState == STATE_IN_INVENTORY_LEFT)
                    return;
                
                _handsInteracting.Add(hand);
                hand.hoversOverObject = this;
                OnTouchStart(true);
                // With the vive, wmr or index presets, grabbing is bound to the Trigger action. On
                // those presets one trigger press fires both the grip handlers and the use
                // handlers bound below.
                var vrPreset = ES3.Load<string>("settings_controller_preset", "none", GameHandler.INSTANCE.e3Settings);

                if (vrPreset == "vive" || vrPreset == "wmr" || vrPreset == "index")
                {
                    GI.playerController.InputActions.LeftHand.Trigger.performed += OnGripStartLeft;
                    GI.playerController.InputActions.LeftHand.Trigger.canceled += OnGripEndLeft;
                }
                else
                {
                    GI.playerController.InputActions.LeftHand.Grip.performed += OnGripStartLeft;
                    GI.playerController.InputActions.LeftHand.Grip.canceled += OnGripEndLeft;
                }
                debugMockControllerState = "canInteractLeft";


                GI.playerController.InputActions.LeftHand.Trigger.performed += OnUseStartLeft;
                GI.playerController.InputActions.LeftHand.Trigger.canceled += OnUseEndLeft;
            }
            else if (left == false && !_handsInteracting.Contains(hand))
            {
                if (NetworkedCurrentState == STATE_IN_INVENTORY_RIGHT)
                    return;
                
                _handsInteracting.Add(hand);
                hand.hoversOverObject = this;
                OnTouchStart(false);
                
                var vrPreset = ES3.Load<string>("settings_controller_preset", "none", GameHandler.INSTANCE.e3Settings);

                if (vrPreset == "vive" || vrPreset == "wmr" || vrPreset == "index")
                {
                    GI.playerController.InputActions.RightHand.Trigger.performed += OnGripStartRight;
                    GI.playerController.InputActions.RightHand.Trigger.canceled += OnGripEndRight;
                }
                else
                {
                    // Counts right-hand Grip subscriptions on the non-trigger presets.
                    // OnTriggerExit decrements it.
                    debugAmountSubscribed++;
                    //If subscribed twice, you can pick up an object twice! BIG OOF
                    GI.playerController.InputActions.RightHand.Grip.performed += OnGripStartRight;
                    GI.playerController.InputActions.RightHand.Grip.canceled += OnGripEndRight;
                }
                debugMockControllerState = "canInteractRight";


                GI.playerController.InputActions.RightHand.Trigger.performed += OnUseStartRight;
                GI.playerController.InputActions.RightHand.Trigger.canceled += OnUseEndRight;
            }
        }
    }
    
    /// <summary>
    /// Returns early if there is no player controller or input. Otherwise it clears hover on every
    /// listed hand and removes this object's handlers from both hands. Removing a delegate that was
    /// never added has no effect in C#.
    /// </summary>
    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        base.Despawned(runner, hasState);
        if (GI.playerController == null || GI.playerController.InputActions == null) return;
        
        foreach (var h in _handsInteracting)
        {
            h.hoversOverObject = null;
        }
        GI.playerController.InputActions.LeftHand.Trigger.performed -= OnUseStartLeft;
        GI.playerController.InputActions.LeftHand.Trigger.canceled -= OnUseEndLeft;

        GI.playerController.InputActions.RightHand.Trigger.performed -= OnUseStartRight;
        GI.playerController.InputActions.RightHand.Trigger.canceled -= OnUseEndRight;


        var vrPreset = ES3.Load<string>("settings_controller_preset", "none", GameHandler.INSTANCE.e3Settings);

        if (vrPreset == "vive" || vrPreset == "wmr" || vrPreset == "index")
        {
            GI.playerController.InputActions.LeftHand.Trigger.performed -= OnGripStartLeft;
            GI.playerController.InputActions.LeftHand.Trigger.canceled -= OnGripEndLeft;
        }
        else
        {
            GI.playerController.InputActions.LeftHand.Grip.performed -= OnGripStartLeft;
            GI.playerController.InputActions.LeftHand.Grip.canceled -= OnGripEndLeft;
        }
        
        
        if (vrPreset == "vive" || vrPreset == "wmr" || vrPreset == "index")
        {
            GI.playerController.InputActions.RightHand.Trigger.performed -= OnGripStartRight;
            GI.playerController.InputActions.RightHand.Trigger.canceled -= OnGripEndRight;
        }
        else
        {
            GI.playerController.InputActions.RightHand.Grip.performed -= OnGripStartRight;
            GI.playerController.InputActions.RightHand.Grip.canceled -= OnGripEndRight;
        }
    }

    /// <summary>
    /// No dead check, so hands that entered earlier still unsubscribe. Only hands in the list are
    /// handled.
    /// </summary>
    private void OnTriggerExit(Collider other)
    {
        if (other.CompareTag("PlayerHands"))
        {
            var hand = other.GetComponent<PlayerHand>();
            var left = hand.handType == PlayerHand.HandType.Left;
            if (left && _handsInteracting.Contains(hand))
            {
                _handsInteracting.Remove(hand);
                hand.hoversOverObject = null;
                OnTouchEnd(true);
                GI.playerController.InputActions.LeftHand.Trigger.performed -= OnUseStartLeft;
                GI.playerController.InputActions.LeftHand.Trigger.canceled -= OnUseEndLeft;

                var vrPreset = ES3.Load<string>("settings_controller_preset", "none", GameHandler.INSTANCE.e3Settings);

                if (vrPreset == "vive" || vrPreset == "wmr" || vrPreset == "index")
                {
                    GI.playerController.InputActions.LeftHand.Trigger.performed -= OnGripStartLeft;
                    GI.playerController.InputActions.LeftHand.Trigger.canceled -= OnGripEndLeft;
                }
                else
                {
                    GI.playerController.InputActions.LeftHand.Grip.performed -= OnGripStartLeft;
                    GI.playerController.InputActions.LeftHand.Grip.canceled -= OnGripEndLeft;
                }
                debugMockControllerState = "";

            }
            else if (left == false && _handsInteracting.Contains(hand))
            {
                _handsInteracting.Remove(hand);
                hand.hoversOverObject = null;
                OnTouchEnd(false);
                GI.playerController.InputActions.RightHand.Trigger.performed -= OnUseStartRight;
                GI.playerController.InputActions.RightHand.Trigger.canceled -= OnUseEndRight;

                var vrPreset = ES3.Load<string>("settings_controller_preset", "none", GameHandler.INSTANCE.e3Settings);

                if (vrPreset == "vive" || vrPreset == "wmr" || vrPreset == "index")
                {
                    GI.playerController.InputActions.RightHand.Trigger.performed -= OnGripStartRight;
                    GI.playerController.InputActions.RightHand.Trigger.canceled -= OnGripEndRight;
                }
                else
                {
                    debugAmountSubscribed--;
                    GI.playerController.InputActions.RightHand.Grip.performed -= OnGripStartRight;
                    GI.playerController.InputActions.RightHand.Grip.canceled -= OnGripEndRight;
                }
                debugMockControllerState = "";

            }
        }
    }

    /// <summary>
    /// The pressed flag is cleared before the grabbable check so a pending grab sees the release.
    /// The method returns unless this hand holds this object.
    /// </summary>
    private void OnGripEnd(PlayerHand pPlayerHand)
    {
        _gripPressed = false;
        if (!isGrabbable) return;
        //empty hand or holding another object
        if (pPlayerHand.currentlyHeldObject != this) return;

        GripEnd?.Invoke(this);

        // Unparents only when this client parented the object to that same hand.
        if (_currentGrabbedHand == pPlayerHand)
        {
            pPlayerHand.currentlyHeldObject = null;
            UnparentObjectGrip();
        }

        OnGripEnd(pPlayerHand.handType == PlayerHand.HandType.Left);

        // If the object was already put into a slot, that slot state is kept.
        if (!IsInInventory)
        {
            NetworkedCurrentState = STATE_IDLE;
        }
    }

    /// <summary>
    /// Null unless the object is currently parented to a hand on this client.
    /// </summary>
    public PlayerHand GetCurrentGrabbedHand()
    {
        return _currentGrabbedHand;
    }

    public bool IsInInventory => NetworkedCurrentState == STATE_IN_INVENTORY_LEFT ||
                                 NetworkedCurrentState == STATE_IN_INVENTORY_RIGHT;

    /// <summary>
    /// Returns the live list, so changes made by callers affect this object's bookkeeping.
    /// </summary>
    public List<PlayerHand> GetInteractingHands()
    {
        return _handsInteracting;
    }

    /// <summary>
    /// Both properties check against the local player's hands.
    /// </summary>
    public bool IsLeftHandInteracting => _handsInteracting.Contains(GI.playerController.leftHand);
    public bool IsRightHandInteracting => _handsInteracting.Contains(GI.playerController.rightHand);

    ///Required to constantly force object into the slot's transform
    IEnumerator WhileInSlotRoutine(Slot slot)
    {
        //used to smoothly fix the position in the inventory
        float lerp = 1f;
        Vector3 origin = transform.position;
        //also used to show the rotateWhenIdle again as soon as the item gets out of inventory
        if (_rotateWhenIdle)
        {
            _rotateWhenIdle.enabled = true;
        }
        
        while (IsValid() && (NetworkedCurrentState == STATE_IN_INVENTORY_LEFT ||
                NetworkedCurrentState == STATE_IN_INVENTORY_RIGHT)) //as long as its in inventory
        {
            //smooth in at the beginning to fix the inventory pos
            if (lerp > 0f)
                lerp -= GameHandler.DELTA_TIME * 8f;
            
            //reset velocity if changed (by gravity)
            if (!rigidb.isKinematic)
                rigidb.linearVelocity = Vector3.zero;
            if (slot != null)
                transform.position = Vector3.Lerp(slot.transform.position, origin, lerp);
            yield return null;
        }
        if (_rotateWhenIdle)
        {
            _rotateWhenIdle.enabled = false;
        }
    }

    /// <summary>
    /// Any slot other than LEFT_HAND counts as right. Only solid colliders, including those on
    /// inactive children, are disabled, so trigger colliders still detect touching hands.
    /// </summary>
    public virtual void OnPutInSlot(Slot slot)
    {
        NetworkedCurrentState = (byte) (slot.slotID == Slot.SLOT_ID.LEFT_HAND
            ? STATE_IN_INVENTORY_LEFT
            : STATE_IN_INVENTORY_RIGHT);

        if (slot.slotID == Slot.SLOT_ID.LEFT_HAND && GI.playerController.leftHand.currentlyHeldObject == this)
        {
            //remove from one hand if put in right one
            GI.playerController.leftHand.currentlyHeldObject = null;
        }
        else if (slot.slotID == Slot.SLOT_ID.RIGHT_HAND && GI.playerController.rightHand.currentlyHeldObject == this)
        {
            GI.playerController.rightHand.currentlyHeldObject = null;
        }

        if (transform.parent)
            transform.parent = null;
        foreach (var c in GetComponentsInChildren<Collider>(true))
        {
            if (c.isTrigger == false)
            {
                c.enabled = false;
            }
        }

        if (livingBase)
            livingBase.RegisterInvincibility(_invincibilityId);
    }

    /// <summary>
    /// Clears the local GI.inventory slot. Any state other than left-inventory clears the right
    /// slot. Must run while the state still names the slot, before it is set to grabbed.
    /// </summary>
    public virtual void OnTakeFromSlot()
    {
        if (NetworkedCurrentState == STATE_IN_INVENTORY_LEFT)
            GI.inventory.GetSlot(Slot.SLOT_ID.LEFT_HAND).objectInSlot = null;
        else //right
            GI.inventory.GetSlot(Slot.SLOT_ID.RIGHT_HAND).objectInSlot = null;

        NetworkedCurrentState = STATE_GRABBED;

        StartCoroutine(ScaleToSize(1f, .125f));

        foreach (var c in GetComponentsInChildren<Collider>(true))
        {
            if (c.isTrigger == false)
            {
                c.enabled = true;
            }
        }

        if (livingBase)
            livingBase.UnregisterInvincibility(_invincibilityId);
    }

    /// <summary>
    /// The left flag is unused in the base class. Overrides should raise the events through base.
    /// </summary>
    public virtual void OnTouchStart(bool left)
    {
        TouchStart?.Invoke(this);
    }

    public virtual void OnTouchEnd(bool left)
    {
        TouchEnd?.Invoke(this);
    }

    /// <summary>
    /// Empty hooks for subclasses. They are called after parenting and after unparenting.
    /// </summary>
    public virtual void OnGripEnd(bool left)
    {
    }

    public virtual void OnGripStart(bool left)
    {
    }

    /// <summary>
    /// Only the state authority sets hovering and starts the move. On other clients this call does
    /// nothing.
    /// </summary>
    public virtual void SetDistanceOverGround(float pDistanceOverGround, float pDelayInSeconds)
    {
        if (HasStateAuthority)
        {
            NetworkedCurrentState = STATE_HOVERING;
            StartCoroutine(DistanceOverGroundEnumerator());
        }
        
        IEnumerator DistanceOverGroundEnumerator()
        {
            // Waits half the delay, then casts down at most 10 units onto the Ground layer. On a
            // miss the object stays in hovering without moving.
            yield return new WaitForSeconds(pDelayInSeconds / 2f);
            if (Physics.Raycast(this.transform.position, Vector3.down, out var raycastHit, 10f,
                    LayerMask.GetMask("Ground")))
            {
                yield return new WaitForSeconds(pDelayInSeconds / 2f);
                rigidb.isKinematic = true;
                var pGoal = raycastHit.point + (Vector3.up * pDistanceOverGround);

                // Each frame covers about a frame-time fraction of the remaining distance, for
                // example 2% at 0.02 s frames. The loop stops within 0.05 of the goal or once the
                // state leaves hovering, such as when the object is grabbed.
                while (Vector3.Distance(transform.position, pGoal) > 0.05f &&
                       NetworkedCurrentState == STATE_HOVERING)
                {
                    transform.position = Vector3.Lerp(transform.position, pGoal, GameHandler.DELTA_TIME * 1f);
                    yield return null;
                }
            }
        }
    }
}
