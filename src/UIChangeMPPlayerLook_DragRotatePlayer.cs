/*
 * Lets the player rotate the multiplayer look preview by dragging with a VR controller while a UI
 * pointer is over this element. Pointer enter and exit events set the hover flags. Update reads
 * the trigger state of the left and right hands and, during a drag, turns that hand's yaw change
 * into UIChangeMPPlayerLook.extraMirrorRotation on the parent look UI. Only one hand drags at a
 * time. A drag keeps going after the pointer leaves, and it ends when that hand's trigger is
 * released.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class UIChangeMPPlayerLook_DragRotatePlayer : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public GameHandler GI
    {
        get
        {
            return GameHandler.INSTANCE;
        }
    }

    /// <summary>
    /// Smoothing time in seconds passed to SmoothDamp; smaller values make the preview follow the
    /// hand more tightly.
    /// </summary>
    [SerializeField]
    private float _rotationSmoothTime = 0.08f;

    /// <summary>
    /// Stays true after the pointer leaves mid-drag, so Update keeps running until the trigger is
    /// released.
    /// </summary>
    private bool _pointerOver;
    private bool _pointerNotOverButStillDragging;
    private bool _draggingLeft;
    private bool _draggingRight;
    /// <summary>
    /// Hand rotation captured when the trigger is pressed; every later yaw difference is measured
    /// against it.
    /// </summary>
    private Quaternion _startDragRotation;
    private Quaternion _playerPreviewStartRotation;
    private UIChangeMPPlayerLook _changeLookUI;
    private float _yawVelocity;

    void Start()
    {
        _changeLookUI = GetComponentInParent<UIChangeMPPlayerLook>();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        _pointerOver = true;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (_draggingLeft || _draggingRight)
        {
            // Leave _pointerOver set so the drag survives; the release branch in Update clears it
            // later.
            _pointerNotOverButStillDragging = true;
            return;
        }
        _pointerOver = false;
    }

    void Update()
    {
        // Idle when the element is not hovered and no drag is running.
        if (!_pointerOver && !_draggingLeft && !_draggingRight)
            return;
        
        if(!_pointerOver && !_pointerNotOverButStillDragging)
            return;
            
        if(GI.IsInMenu())
            return;

        PlayerInputAction inputActions = GameHandler.INSTANCE.playerController.InputActions;

        // If both triggers go down in the same frame, the left hand wins because of the else-if.
        if (inputActions.LeftHand.Trigger.WasPressedThisFrame() && !_draggingRight)
        {
            _startDragRotation = GI.playerController.leftHand.transform.rotation;
            // Resets the SmoothDamp velocity so motion from a previous drag does not carry into
            // the new one.
            _yawVelocity = 0f;
            _draggingLeft = true;
        }
        else if (inputActions.RightHand.Trigger.WasPressedThisFrame() && !_draggingLeft)
        {
            _startDragRotation = GI.playerController.rightHand.transform.rotation;
            _yawVelocity = 0f;
            _draggingRight = true;
        }
        
        if (inputActions.LeftHand.Trigger.WasReleasedThisFrame() && _draggingLeft)
        {
            _draggingLeft = false;
            _yawVelocity = 0f;
            // The pointer left during the drag, so the hover state it skipped is applied now.
            if (_pointerNotOverButStillDragging)
            {
                _pointerOver = false;
            }
            _pointerNotOverButStillDragging = false;
            // Ending a drag snaps the preview back to zero extra rotation instead of keeping the
            // dragged angle.
            _changeLookUI.extraMirrorRotation = 0;
        }
        else if (inputActions.RightHand.Trigger.WasReleasedThisFrame() && _draggingRight)
        {
            _draggingRight = false;
            _yawVelocity = 0f;
            if (_pointerNotOverButStillDragging)
            {
                _pointerOver = false;
            }
            _pointerNotOverButStillDragging = false;
            _changeLookUI.extraMirrorRotation = 0;
        }

        if (_draggingLeft)
        {
            // Shortest signed difference of euler yaw in degrees, so crossing 0/360 stays continuous
            // (start 350, now 10 gives -20).
            float deltaRot = Mathf.DeltaAngle(GI.playerController.leftHand.transform.rotation.eulerAngles.y, _startDragRotation.eulerAngles.y);
            // Amplifies the hand yaw by four, so a 15 degree wrist turn targets 60 degrees of
            // preview rotation.
            float targetRot = deltaRot * 4f;
            _changeLookUI.extraMirrorRotation = Mathf.SmoothDamp(_changeLookUI.extraMirrorRotation, targetRot , ref _yawVelocity, _rotationSmoothTime);
        }
        else if (_draggingRight)
        {
            float deltaRot = Mathf.DeltaAngle(GI.playerController.rightHand.transform.rotation.eulerAngles.y, _startDragRotation.eulerAngles.y);
            float targetRot = deltaRot * 4f;
            _changeLookUI.extraMirrorRotation = Mathf.SmoothDamp(_changeLookUI.extraMirrorRotation, targetRot , ref _yawVelocity, _rotationSmoothTime);
        }
    
    }
}
