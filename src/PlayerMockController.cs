using UnityEngine;

/// <summary>
/// Flat-screen stand-in for the VR devices, switched on by GameHandler when no XR device is loaded: with no
/// tracking, it holds the headset at standing height over the rig and the hands in front of it, so the rig keeps
/// a usable pose. Weapons and UI check <c>enabled</c> to offer their mouse controls.
/// </summary>
public class PlayerMockController : MonoBehaviour
{
    public float headHeight = 1.7f;
    public Vector3 handOffset = new Vector3(0.25f, -0.45f, 0.4f);

    private PlayerController _playerController;

    private void Awake()
    {
        _playerController = GetComponentInParent<PlayerController>();
        // Off until GameHandler finds that no headset is running.
        enabled = false;
    }

    private void LateUpdate()
    {
        Transform head = _playerController.playerHeadset;
        if (head == null) return;
        head.localPosition = new Vector3(0f, headHeight, 0f);
        PlaceHand(_playerController.leftHand, head, -1f);
        PlaceHand(_playerController.rightHand, head, 1f);
    }

    private void PlaceHand(PlayerHand pHand, Transform pHead, float pSide)
    {
        if (pHand == null) return;
        pHand.transform.SetPositionAndRotation(pHead.TransformPoint(new Vector3(handOffset.x * pSide, handOffset.y, handOffset.z)), pHead.rotation);
    }
}
