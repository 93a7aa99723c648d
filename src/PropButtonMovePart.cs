/*
 * Acts as the physical press part of a button: a rigidbody a player pushes along the parent's up
 * axis, kept between local heights 0 and -0.0625. While a player is in the trigger, OnTriggerStay
 * pushes it back up and re-arms it at the top. At the bottom it holds the part in place and asks
 * the parent PropButtonObject, through its RPC, to register a click. LateUpdate clamps position
 * and rotation every frame so the part stays in that slot.
 */
using UnityEngine;

public class PropButtonMovePart : MonoBehaviour
{
    [Sound]
    public string clickSound;
    public Color baseColor = Color.darkRed;
    public Color clickedColor = Color.darkOliveGreen;

    private Rigidbody _rb;
    private bool _hasClicked;
    private MeshRenderer _meshRenderer;
    private PropButtonObject _propButtonObject;

    private void Start()
    {
        _rb = GetComponent<Rigidbody>();
        _meshRenderer = GetComponent<MeshRenderer>();
        _meshRenderer.material.color = baseColor;
        _hasClicked = false;
        // OnTriggerStay uses this without a null check, so the part needs a PropButtonObject above
        // it.
        _propButtonObject = GetComponentInParent<PropButtonObject>();
    }

    private void OnTriggerStay(Collider other)
    {
        if (!Util.IsPlayerOrMPPlayerTag(other.gameObject))
        {
            return;
        }

        var parent = transform.parent;
        // Without a parent, world up is used as the press axis.
        var forwardDirection = parent != null ? parent.up : Vector3.up;
        
        //Clamp to region
        if (transform.localPosition.y < 0)
        {
            // The upward push only happens while a player is inside the trigger, which is the only
            // time this method runs.
            _rb.AddForce(forwardDirection * 5f, ForceMode.Force);
        }

        //reset
        if (transform.localPosition.y >= 0)
        {
            _meshRenderer.material.color = baseColor;
            // Reaching the top re-arms the click, so one press gives at most one click until the
            // part rises again.
            _hasClicked = false;
        }

        //clicked region...
        if (transform.localPosition.y <= -0.0625f)
        {
            // 1/16 equals 0.0625, the clamp depth, so this holds the part at the bottom of its
            // travel.
            var targetPos = parent != null
                ? parent.position - forwardDirection / 16f
                : transform.position;
            _rb.MovePosition(targetPos);
            _rb.linearVelocity = Vector3.zero;

            //button press...
            if (Time.time - _propButtonObject.networkedLastClickTime > _propButtonObject.timeBetweenClicks && !_hasClicked)
            {
                _hasClicked = true;
                AudioManager.INSTANCE.PlaySoundNetwork(clickSound, transform.position);
                _meshRenderer.material.color = clickedColor;
                _propButtonObject.RpcButtonPressed();
            }
        }

        // Zeroing x and z keeps the part on its local y axis.
        transform.localPosition = new Vector3(0, transform.localPosition.y, 0);
        
        //remove velocity...
        var velocity = _rb.linearVelocity;
        // Projection keeps only the velocity along the press axis and drops sideways drift.
        _rb.linearVelocity = Vector3.Project(velocity, forwardDirection);
        _rb.angularVelocity = Vector3.zero;
    }
    
    /// <summary>
    /// Clamps local y each frame. Example: -0.1 becomes -0.0625, and 0.02 becomes 0.
    /// </summary>
    private void LateUpdate()
    {
        //Limit x z axis movement...
        transform.localPosition = new Vector3(0, Mathf.Max(-0.0625f, Mathf.Min(transform.localPosition.y, 0)),
            0);
        transform.localRotation = Quaternion.identity;
    }
}
