/*
 * A fishing rod whose line is a spring joint to a free swimmer object. Holding the trigger of the
 * hand that grabs the rod shrinks the joint's max distance toward pressedRodDist at reelInSpeed.
 * Releasing the trigger lets it grow back toward unpressedRodDist at reelOutSpeed. Each frame,
 * Update draws the line between the swimmer and the attach point and steps the distance. Trigger
 * handlers are subscribed in Start and removed in OnDestroy, and the desktop mock uses the J key
 * instead.
 */
using Fusion;
using UnityEngine;
using UnityEngine.InputSystem;

public class FishingRod : ItemBase
{
    public float unpressedRodDist = 4.5f;
    public float pressedRodDist = 0.5f;
    
    public float minTimeUntilCatch = 5;
    public float maxTimeUntilCatch = 10;
    [Header("Fishing Rod")]
    public Transform lineAttachPos;
    public Transform swimmer;
    public LineRenderer lineRenderer;
    public SpringJoint springJoint;
    [Header("Distance Transition Speeds")]
    public float reelInSpeed = 2;
    public float reelOutSpeed = 8;

    /// <summary>
    /// Starts true, so the distance moves toward pressedRodDist until the first trigger release.
    /// </summary>
    private bool _isPressed = true;
    float _currentMaxDistance;

    public override void Start()
    {
        base.Start();
        lineRenderer.positionCount = 2;
        // Unparented so the swimmer moves freely in world space instead of following the rod's
        // transform.
        swimmer.parent = null;
        _currentMaxDistance = unpressedRodDist;
        if(springJoint != null){
            springJoint.maxDistance = _currentMaxDistance;
        }
        GI.playerController.InputActions.LeftHand.Trigger.performed += TriggerPerformedLeft;
        GI.playerController.InputActions.RightHand.Trigger.performed += TriggerPerformedRight;
        GI.playerController.InputActions.LeftHand.Trigger.canceled += TriggerCanceledLeft;
        GI.playerController.InputActions.RightHand.Trigger.canceled += TriggerCanceledRight;
    }

    private void OnDestroy()
    {
        if (GI.playerController == null)
            return;
        GI.playerController.InputActions.LeftHand.Trigger.performed -= TriggerPerformedLeft;
        GI.playerController.InputActions.RightHand.Trigger.performed -= TriggerPerformedRight;
        GI.playerController.InputActions.LeftHand.Trigger.canceled -= TriggerCanceledLeft;
        GI.playerController.InputActions.RightHand.Trigger.canceled -= TriggerCanceledRight;
    }

    private void TriggerPerformedLeft(InputAction.CallbackContext obj)
    {
        // Only the grabbing hand reacts. With no hand, the null-conditional result never equals
        // Left, so an ungrabbed rod ignores triggers.
        if (GetCurrentGrabbedHand()?.handType != PlayerHand.HandType.Left)
            return;
        StartReeling();
    }
    public bool IsTriggerPressed(){
        return _isPressed;
    }
    private void TriggerPerformedRight(InputAction.CallbackContext obj)
    {
        if (GetCurrentGrabbedHand()?.handType != PlayerHand.HandType.Right)
            return;
        StartReeling();
    }

    void StartReeling() {
        _isPressed = true;
        // calculate currentDist as the lowest of the distance to swimmer or the distance to fishingrod
        if (springJoint != null && swimmer != null)
        {
            float dist = Vector3.Distance(springJoint.transform.position, swimmer.position);
            // Reeling starts from the actual gap. A max of 4.5 with the swimmer 2 m away becomes
            // 2, so no time is spent taking in slack.
            _currentMaxDistance = Mathf.Min(_currentMaxDistance, dist);
        }
    }
    private void TriggerCanceledLeft(InputAction.CallbackContext obj)
    {
        if (GetCurrentGrabbedHand()?.handType != PlayerHand.HandType.Left)
            return;
        _isPressed = false;
    }
    
    private void TriggerCanceledRight(InputAction.CallbackContext obj)
    {
        if (GetCurrentGrabbedHand()?.handType != PlayerHand.HandType.Right)
            return;
        _isPressed = false;
    }

    void Update()
    {
        // Line visual stuff
        if (lineRenderer == null || swimmer == null || lineAttachPos == null)
            return;
        lineRenderer.SetPosition(0, swimmer.position);
        lineRenderer.SetPosition(1, lineAttachPos.position);
        UpdateSpringJointDistance();
        if (GI.playerController.playerMockController.enabled)
        {
            if (Keyboard.current.jKey.wasPressedThisFrame)
            {
                StartReeling();
            }
            // Under the mock controller, the J key state overwrites _isPressed every frame, after
            // the distance step has run.
            _isPressed = Keyboard.current.jKey.isPressed;
        }
    }
    
    // Spring joint reel stuff
    void UpdateSpringJointDistance()
    {
        if (springJoint == null)
            return;
        float dist = _isPressed ? pressedRodDist : unpressedRodDist;
        float speed = _isPressed ? reelInSpeed : reelOutSpeed;
        // MoveTowards steps without overshoot. From 4.5 with reelInSpeed 2 and DELTA_TIME 0.02,
        // one step reaches 4.46, and 0.5 is reached after 2 s; reeling out at 8 takes 0.5 s to
        // return.
        _currentMaxDistance = Mathf.MoveTowards(_currentMaxDistance, dist, speed * GameHandler.DELTA_TIME);
        springJoint.maxDistance = _currentMaxDistance;
    }
}
