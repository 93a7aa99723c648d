/*
 * On each peer at spawn, attaches a networked object to a part of the player that holds its state
 * authority: the controller, the head, a hand or a current weapon. In PARENT_OBJECT mode the
 * object becomes a child of that transform. In FOLLOW_ALONG mode, Update copies the target's world
 * position every frame but not its rotation.
 */
using UnityEngine;
using Fusion;

public partial class AttachObjectToAuthority : NetworkBehaviour
{
    public enum ATTACH_POINT
    {
        PLAYER_CONTROLLER,
        PLAYER_HEAD,
        PLAYER_HAND_LEFT,
        PLAYER_HAND_RIGHT,
        PLAYER_PRIMARY_WEAPON,
        PLAYER_SECONDARY_WEAPON
    }
    
    public enum FOLLOW_MODE
    {
        ///<summary>Setting this will parent the transform to the SpawnedPlayerInfo transform.</summary>
        PARENT_OBJECT,
        ///<summary>This will make the transform follow along, but not be parented, allowing for free movement, but the positioning to follow the SpawnedPlayerInfo transform.</summary>
        FOLLOW_ALONG
    }
    
    private Transform _transformToFollow;
    public ATTACH_POINT attachPoint;
    public FOLLOW_MODE followMode;
    public Vector3 offset;
    
    public void SetAttachPoint(int pPoint)
    {
        // Takes the raw enum index, so 3 selects PLAYER_HAND_RIGHT. A value outside the enum is
        // stored as given and later matches no case.
        attachPoint = (ATTACH_POINT)pPoint;
    }
    
    public void SetFollowMode(int pMode)
    {
        followMode = (FOLLOW_MODE)pMode;
    }
    
    public override void Spawned()
    {
        base.Spawned();
        
        NetworkObject networkObject = GetComponent<NetworkObject>();
        
        NetworkHandler.SpawnedPlayerInfo playerInfo = GameHandler.INSTANCE.GetPlayerById(networkObject.StateAuthority);
        
        // Stays null for a weapon point with no weapon equipped, or for an unknown attach point.
        // In parent mode that leaves the object at the scene root; in follow mode Update never
        // moves it.
        Transform transformToUse = null;
        
        switch (attachPoint)
        {
            case ATTACH_POINT.PLAYER_CONTROLLER:
                transformToUse = playerInfo.playerController.transform;
                break;
            case ATTACH_POINT.PLAYER_HEAD:
                transformToUse = playerInfo.playerHead.transform;
                break;
            case ATTACH_POINT.PLAYER_HAND_LEFT:
                transformToUse = playerInfo.playerController.leftHand.transform;
                break;
            case ATTACH_POINT.PLAYER_HAND_RIGHT:
                transformToUse = playerInfo.playerController.rightHand.transform;
                break;
            case ATTACH_POINT.PLAYER_PRIMARY_WEAPON:
                if (playerInfo.playerController.networkedPlayerInventory.currentPrimaryWeapon != null)
                {
                    transformToUse = playerInfo.playerController.networkedPlayerInventory.currentPrimaryWeapon.transform;
                }
                break;
            case ATTACH_POINT.PLAYER_SECONDARY_WEAPON:
                if (playerInfo.playerController.networkedPlayerInventory.currentSecondaryWeapon != null)
                {
                    transformToUse = playerInfo.playerController.networkedPlayerInventory.currentSecondaryWeapon.transform;
                }
                break;
            default:
                break;
        }
        
        if (followMode == FOLLOW_MODE.PARENT_OBJECT)
        {
            transform.parent = transformToUse;
        }
        else if (followMode == FOLLOW_MODE.FOLLOW_ALONG)
        {
            _transformToFollow = transformToUse;
        }
        
        // In PARENT_OBJECT mode this offset is relative to the target. In FOLLOW_ALONG mode Update
        // overwrites the world position every frame, so the offset does not last.
        transform.localPosition = offset;
    }

    private void Update()
    {        
        if (followMode == FOLLOW_MODE.FOLLOW_ALONG)
        {
            if (_transformToFollow != null)
            {
                transform.position = _transformToFollow.position;
            }
        }
    }
}
