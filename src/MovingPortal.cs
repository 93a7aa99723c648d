/*
 * Pairs portals through IDs read from per-object JSON metadata, sways each portal along a sine or
 * circular path while turning it to face the player's headset, and sends the local player to the
 * paired portal on contact. Start caches the animator and start position and defers metadata
 * loading by one frame; IDs get the room's hash appended, so a portal only pairs with one whose
 * finalId matches its finalGoalId. The partner is looked up lazily on the first player trigger
 * entry. OnTriggerStay teleports the player and adds them to the partner's inside-set, which keeps
 * the partner from sending them straight back until OnTriggerExit clears the entry after a delay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class MovingPortal : MonoBehaviour
{
    /// <summary>
    /// Shape of the "__generator__" JSON metadata; JsonUtility maps fields by name, so renaming a
    /// field here stops that value from loading.
    /// </summary>
    [Serializable] public class MovingPortalInfos
    {
        public int id;
        public int goalId;
        public float leftRightMovementDist;
        public float upDownMovementDist;
        public float circularMovementRadius;
        public float speed = 1f;
    }

    private MovingPortal _goalMovingPortal;
    private float _teleportCooldown;
    private Vector3 _startPosition;
    /// <summary>
    /// Raw id plus "_" plus the room hash, e.g. id 3 in a room hashing to 812 gives "3_812"; other
    /// portals compare their finalGoalId against it.
    /// </summary>
    public string finalId;
    public string finalGoalId;
    public float leftRightMovementDist;
    public float upDownMovementDist;
    public float circularMovementRadius;
    [HideInInspector]
    public Animator animo;
    private float _lastAnimationTime;
    public float speed = 1f;
    /// <summary>
    /// Objects that just arrived through a portal; OnTriggerStay ignores them. The sending portal
    /// adds entries, and OnTriggerExit removes them after a delay.
    /// </summary>
    public HashSet<GameObject> _objectsInside = new HashSet<GameObject>();

    void Start()
    {
        animo = GetComponent<Animator>();
        StartCoroutine(LoadCustomData());
        _startPosition = transform.position;
    }

    IEnumerator LoadCustomData()
    {
        // Waits one frame before the metadata and room lookups run.
        yield return 0;

        var metaData = GameHandler.INSTANCE.helperMethods.GetCustomData(gameObject, "__generator__");
        if (metaData != null)
        {
            var movingPortalInfos = JsonUtility.FromJson<MovingPortalInfos>((string) metaData);
            var room = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position).GetRoomAtRealPos(transform.position);
            // Without a room the IDs and movement values keep their inspector values.
            if (room != null)
            {
                string roomHash = room.GetHashCode().ToString();
                finalId = movingPortalInfos.id + "_" + roomHash;
                finalGoalId = movingPortalInfos.goalId + "_" + roomHash;
                leftRightMovementDist = movingPortalInfos.leftRightMovementDist;
                upDownMovementDist = movingPortalInfos.upDownMovementDist;
                circularMovementRadius = movingPortalInfos.circularMovementRadius;
                speed = movingPortalInfos.speed;
            }
        }
        else
        {
            ADVRLogger.LogError("Could not find any custom data on object " + name);
        }
    }

    void OnTriggerEnter(Collider other)
    {
        if (_goalMovingPortal == null && Util.IsPlayerOrMPPlayerTag(other.gameObject))
        {
            // Drops every portal sharing this finalId, this one included, then takes the first
            // whose finalId equals finalGoalId; this search runs only while no partner is cached
            // and a player touches the trigger.
            var portalList = FindObjectsByType<MovingPortal>(FindObjectsSortMode.None).Where(x => x.finalId != finalId ).ToList();
            var index = portalList.FindIndex(x => x.finalId == finalGoalId);
            if (index >= 0)
            {
                _goalMovingPortal = portalList[index];
            }
            else
            {
                _goalMovingPortal = null;
            }
        }

        // Objects with the MP player tag only trigger the animations here; the teleport in
        // OnTriggerStay requires the plain player tag.
        if (Util.IsMPPlayerTag(other.gameObject))
        {
            DoAnimation();
            if (_goalMovingPortal != null)
                _goalMovingPortal.DoAnimation();
        }
    }

    public void DoAnimation()
    {
        // Allows at most one "teleport" trigger per portal every 0.5 s, so the enter and teleport
        // events firing close together play the animation once.
        if (Time.time - _lastAnimationTime > 0.5f)
        {
            animo.SetTrigger("teleport");
            _lastAnimationTime = Time.time;
        }
    }

    void OnTriggerStay(Collider other)
    {
        // Skips while unpaired, while the object has just arrived here, or while the cooldown is
        // still running.
        if(_goalMovingPortal == null || _objectsInside.Contains(other.gameObject) || _teleportCooldown > 0)
            return;
        
        bool hasCopiedIn = false;
        if (Util.IsPlayerTag(other.gameObject))
        {
            // Uses the partner's current position, which shifts every frame if the partner moves.
            GameHandler.INSTANCE.TeleportTo(_goalMovingPortal.transform.position, true);
            hasCopiedIn = true;
        }

        if (hasCopiedIn )
        {
            // Marks the player as inside the destination so its OnTriggerStay leaves them alone
            // until they exit.
            _goalMovingPortal._objectsInside.Add(other.gameObject);
            DoAnimation();
            _goalMovingPortal.DoAnimation();
            // Counted down in Update; it keeps falling below zero, but only a value above zero
            // blocks teleports.
            _teleportCooldown = 0.5f;
            AudioManager.INSTANCE.PlaySoundNetwork("teleporter_teleport", _goalMovingPortal.transform.position);
        }
    }

    void Update()
    {
        _teleportCooldown -= GameHandler.DELTA_TIME;
        if (GameHandler.INSTANCE.playerHeadset != null)
        {
            var deltaDir = GameHandler.INSTANCE.playerHeadset.position - transform.position;
            // Zeroing y keeps the portal upright, turning it only about the vertical axis.
            deltaDir.y = 0;
            transform.forward = deltaDir.normalized;
        }
        
        // Each mode sets position from _startPosition, so when several are set the last one wins:
        // circular over up-down over left-right. Example: distance 2 and speed 1 give an offset of
        // sin(t)*2, ranging from -2 to 2 with a period of about 6.28 s.
        if (leftRightMovementDist > 0)
        {
            // transform.right follows the rotation toward the headset, so the sway axis turns with
            // the portal.
            transform.position = _startPosition
                                 + transform.right * (Mathf.Sin(Time.time * speed) * leftRightMovementDist);
        }

        if (upDownMovementDist > 0)
        {
            transform.position = _startPosition + new Vector3(0, Mathf.Sin(Time.time * speed) * upDownMovementDist, 0);
        }

        if (circularMovementRadius > 0)
        {
            transform.position = _startPosition + new Vector3(Mathf.Cos(Time.time * speed) * circularMovementRadius, 0,
                Mathf.Sin(Time.time * speed) * circularMovementRadius);
        }
    }

    void OnTriggerExit(Collider other)
    {
        // Keeps the object ignored for 0.5 s after it leaves; each exit starts its own removal
        // coroutine.
        StartCoroutine(RemoveFromInsideObjects(0.5f, other.gameObject));
    }

    IEnumerator RemoveFromInsideObjects(float delay, GameObject other)
    {
        yield return new WaitForSeconds(delay);
        if (_objectsInside.Contains(other))
        {
            _objectsInside.Remove(other);
        }
    }
}
