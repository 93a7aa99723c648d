/*
 * Lets the player grab objectToAttach by making a hand model its parent while that hand's collider
 * is inside this trigger. When a collider tagged PlayerHands enters, a handler for that hand is
 * subscribed to its Trigger or Grip action, and when it leaves the handler is unsubscribed. A
 * press grabs the item if nothing holds it, and a release drops it only for the hand holding it.
 * Held state is just the object's parent, and a LocalInteractableSource added while the item is
 * held points back to this item.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

public class LocalInteractableItem : MonoBehaviour
{
	private const string _uiPointerId = "LocalInteractableItem";
    
    [Header("Settings")]
    public Transform objectToAttach;

    public UnityEvent onItemHeld;
    public UnityEvent onItemReleased;

    private void OnTriggerEnter(Collider other)
    {
        HandleTriggerEvent(other, true);
    }
    private void OnTriggerExit(Collider other)
    {
        HandleTriggerEvent(other, false);
    }

    private void HandleTriggerEvent(Collider other, bool addToInput)
    {
        if (!other.CompareTag("PlayerHands"))
        {
            return;
        }
        var hand = other.GetComponent<PlayerHand>();
        // Left hands map to the left controller, and any other hand type maps to the right one.
        ChangeInputActions(hand.handType == PlayerHand.HandType.Left, addToInput);
    }

    public void TryReleaseGrabbedObject()
    {
        // A null parent means nothing is holding the item.
        var attachedTo = objectToAttach.parent;
        if (attachedTo == null)
        {
            return;
        }
        // Any parent other than the left hand model is treated as the right hand, and that hand's
        // subscription is removed before release.
        var isLeftHand = GameHandler.INSTANCE.playerController.leftHand.handModelRenderer.transform == attachedTo;
        ChangeInputActions(isLeftHand, false);
        ReleaseHeldItem();
    }

    private void ChangeInputActions(bool changeLeftController, bool addToInput)
    {
        var controllerPreset = ES3.Load<string>("settings_controller_preset", "none", GameHandler.INSTANCE.e3Settings);
        // The presets "vive", "wmr" and "index" use the trigger button; anything else, including
        // the "none" default, uses grip.
        var useTrigger = controllerPreset == "vive" || controllerPreset == "wmr" || controllerPreset == "index";
        Action<InputAction.CallbackContext> action;
        InputAction trigger;
        if (changeLeftController)
        {
            action = OnLeftHandAction;
            var leftHand = GameHandler.INSTANCE.playerController.InputActions.LeftHand;
            trigger = useTrigger
                          ? leftHand.Trigger
                          : leftHand.Grip;
        }
        else
        {
            action = OnRightHandAction;
            var rightHand = GameHandler.INSTANCE.playerController.InputActions.RightHand;
            trigger = useTrigger
                          ? rightHand.Trigger
                          : rightHand.Grip;
        }

        // The same method group is added and removed, so each trigger entry adds one subscription
        // and each exit removes one.
        if (addToInput)
        {
            trigger.performed += action;
            trigger.canceled += action;
        }
        else
        {
            trigger.performed -= action;
            trigger.canceled -= action;
        }
    }

    private void OnRightHandAction(InputAction.CallbackContext data)
    {
        HandleHandAction(data, GameHandler.INSTANCE.playerController.rightHand.handModelRenderer.transform);
    }
    private void OnLeftHandAction(InputAction.CallbackContext data)
    {
        HandleHandAction(data, GameHandler.INSTANCE.playerController.leftHand.handModelRenderer.transform);
    }

    private void HandleHandAction(InputAction.CallbackContext data, Transform hand)
    {
        // Performed fires on press and canceled on release; a press while any hand holds the item
        // does nothing.
        if (data.performed && !IsBeingHeld())
        {
            GrabItem(hand);
        }
        else if (data.canceled && IsBeingHeldByHand(hand))
        {
            ReleaseHeldItem();
        }
    }
    private void GrabItem(Transform newParent)
    {
        // ReleaseHeldItem expects this marker component to be present on the object.
        objectToAttach.gameObject
                      .AddComponent<LocalInteractableSource>()
                      .Source = this;
        objectToAttach.SetParent(newParent);
        onItemHeld?.Invoke();
    }

    private void ReleaseHeldItem()
    {
        var source = objectToAttach.gameObject.GetComponent<LocalInteractableSource>();
        source.Source = null;
        // Source is cleared before the call because Destroy only takes effect at the end of the
        // frame.
        Destroy(source);
        // Unparenting to null is also what IsBeingHeld reads as not held.
        objectToAttach.SetParent(null);
        onItemReleased?.Invoke();
    }

    private bool IsBeingHeldByHand(Transform hand)
    {
        return objectToAttach.parent == hand;
    }

    private bool IsBeingHeld()
    {
        return objectToAttach.parent != null;
    }


    public void EnableUiPointerForOppositeHand()
    {
        if (!IsBeingHeld())
        {
            return;
        }
        var playerController = GameHandler.INSTANCE.playerController;
        // The pointer goes to the right hand when the left holds the item, and to the left hand
        // otherwise.
        var handTypeToEnableUiPointer = IsBeingHeldByHand(playerController.leftHand.handModelRenderer.transform)
                                            ? PlayerHand.HandType.Right
                                            : PlayerHand.HandType.Left;
        playerController.SetPointerHand(handTypeToEnableUiPointer, true);
        playerController.RegisterForUiPointer(_uiPointerId);
    }
    public void DisableUiPointer()
    {
        // Uses the same id as the registration call, but it does not undo SetPointerHand.
        GameHandler.INSTANCE.playerController.UnregisterForUiPointer(_uiPointerId);
    }
}
