/*
 * A Unity arena tile that changes between ground, pit, wall, raised ground and spikes. It does
 * this by firing animator triggers, turning child objects on and off, and sliding a wall block up
 * and down. SetShape is the entry point: it starts the wall move, sends attachment changes through
 * an RPC, records the new shape, then picks a transition from the pair of previous and new shape
 * and schedules its later steps with RunLater coroutines. UpdatePitNeighbors keeps pit edges
 * consistent with the tiles four units away, found through the world generator and ArenaManager.
 * Start must run before SetShape, because it caches the animators and collider that SetShape uses,
 * and wall moves are serialized through the _isAdjustingCeiling flag.
 */
using UnityEngine;

using System;
using System.Collections;
using System.Collections.Generic;
using Fusion;

public class ArenaUniversalTile : MonoBehaviour
{
    /// <summary>
    /// Shortcut to the GameHandler singleton, used here for room tile lookups, haptics,
    /// single-player checks and the network runner.
    /// </summary>
    public GameHandler GI => GameHandler.INSTANCE;

    public enum TILE_SHAPE
    {
        GROUND,
        PIT,
        WALL,
        RAISED_GROUND,
        SPIKES
    }

    /// <summary>
    /// SetShape assigns this to the target shape before any delayed animation step runs, so for
    /// several seconds it can differ from what is on screen.
    /// </summary>
    public TILE_SHAPE currentTileShape;
    public TILE_SHAPE_ATTACHMENT currentTileAttachment;
    /// <summary>
    /// True while MoveCeilingTileToHeight is interpolating; a later call waits on it, so two moves
    /// never write the wall position in the same frames.
    /// </summary>
    private bool _isAdjustingCeiling;

    [Header("Ground")]
    public GameObject groundShape;
    private Animator _animatorGround;
    /// <summary>
    /// Trigger names are hashed once with Animator.StringToHash so SetTrigger avoids a string
    /// lookup on every call.
    /// </summary>
    private static readonly int _triggerWallsDown = Animator.StringToHash("trigger_walls_down");
    private static readonly int _triggerGroundCollapse = Animator.StringToHash("trigger_ground_collapse");

    [Header("Wall")]
    public GameObject wallShape;
    /// <summary>
    /// Enabled only when the wall block's target height is 0, which is the height SetShape always
    /// requests for WALL.
    /// </summary>
    public GameObject wallSquishTrigger;
    private static readonly int _triggerWallsUp = Animator.StringToHash("trigger_walls_up");

    [Header("Pit")]
    public GameObject pitShape;
    private static readonly int _triggerGroundRebuild = Animator.StringToHash("trigger_ground_rebuild");
    public GameObject pitWallLeft;
    public GameObject pitWallRight;
    public GameObject pitWallUp;
    public GameObject pitWallDown;
    public GameObject pitNoxiousSludge;
    public GameObject pitDepthsWater;

    [Header("Raised Ground")]
    public GameObject raisedGroundShape;
    private Animator _animatorRaisedGround;
    private static readonly int _triggerRaiseGroundUp = Animator.StringToHash("trigger_raise_ground_up");
    private static readonly int _triggerRaiseGroundDown = Animator.StringToHash("trigger_raise_ground_down");

    [Header("Spikes")]
    public GameObject spikesShape;
    private Animator _animatorSpikes;
    private static readonly int _triggerSpikesUp = Animator.StringToHash("trigger_spikes_up");
    private static readonly int _triggerSpikesDown = Animator.StringToHash("trigger_spikes_down");

    [Header("Other")]
    public ParticleSystem warningParticles;
    public GameObject prefabTileAttachment;
    /// <summary>
    /// Read in Start from the room data at this tile's position; neighbours pass the same kind of
    /// rule to ArenaManager to learn a tile's current shape.
    /// </summary>
    private string _customRule;

    public void Start()
    {
        // These cached components are used by SetShape and its delayed callbacks, so Start has to
        // run before the first SetShape.
        _groundCollider = groundShape.GetComponent<BoxCollider>();
        _animatorGround = groundShape.GetComponent<Animator>();
        _animatorSpikes = spikesShape.GetComponent<Animator>();
        _animatorRaisedGround = raisedGroundShape.GetComponent<Animator>();

        //Initialize
        _animatorGround.Play("RebuildGround", 0, 1);
        // Playing with normalized time 1 jumps each clip to its last frame, so the tile starts
        // rebuilt, with spikes and raised ground lowered and no transitions shown.
        _animatorSpikes.Play("MoveSpikesDown", 0, 1);
        _animatorRaisedGround.Play("RaiseGroundDown", 0, 1);
        raisedGroundShape.SetActive(false);
        spikesShape.SetActive(false);
        // Evaluates the ground animator right away so the rebuilt pose applies this frame rather
        // than on the next animator update.
        _animatorGround.Update(0);

        RoomCreator.RoomFile.TileInRoom data = GI.currentWorldGenerator.GetTileAtRealPos(transform.position);
        _customRule = data.customRule;
    }

    /// <summary>
    /// Records the shape only: it plays no animation, doesn't move the wall, and leaves pit walls
    /// and attachments unchanged.
    /// </summary>
    public void SetShapeImmediate(TILE_SHAPE shape)
    {
        currentTileShape = shape;
    }

    public string GetCustomRule()
    {
        return _customRule;
    }

    /// <summary>
    /// For each direction it looks up the room tile four units away and hides that side's pit wall
    /// only when this tile is a PIT and ArenaManager's current shape for the neighbour's rule is
    /// also PIT, so adjacent pits form one open hole. With notify true, each existing neighbour
    /// reruns with notify false so its facing wall updates too; false stops the recursion after one
    /// level. Example: this tile becomes PIT and the left rule gives PIT, so pitWallLeft turns off
    /// and the left tile turns off its right wall.
    /// </summary>
    public void UpdatePitNeighbors(bool notify)
    {
        // Four units is the spacing between tile centres; "up" and "down" map to world forward and
        // back on the z axis.
        Vector3 left = transform.position + Vector3.left * 4;
        Vector3 right = transform.position + Vector3.right * 4;
        Vector3 up = transform.position + Vector3.forward * 4;
        Vector3 down = transform.position + Vector3.back * 4;
        RoomCreator.RoomFile.TileInRoom tileLeft = GI.currentWorldGenerator.GetTileAtRealPos(left);
        RoomCreator.RoomFile.TileInRoom tileRight = GI.currentWorldGenerator.GetTileAtRealPos(right);
        RoomCreator.RoomFile.TileInRoom tileUp = GI.currentWorldGenerator.GetTileAtRealPos(up);
        RoomCreator.RoomFile.TileInRoom tileDown = GI.currentWorldGenerator.GetTileAtRealPos(down);
        if (tileLeft != null)
        {
            (TILE_SHAPE, int, TILE_SHAPE_ATTACHMENT) nextStates = ArenaManager.INSTANCE.GetCurrentTileShapeForRule(tileLeft.customRule);
            // The neighbour's shape comes from its rule via ArenaManager rather than from the
            // neighbour's currentTileShape field.
            pitWallLeft.gameObject.SetActive(!(nextStates.Item1 == TILE_SHAPE.PIT && currentTileShape == TILE_SHAPE.PIT));
            if (notify) ArenaManager.INSTANCE.GetClosestUniversalTile(left).UpdatePitNeighbors(false);
        }
        else
        {
            // No room tile on this side means the grid edge, so the pit keeps its wall there.
            pitWallLeft.gameObject.SetActive(true);
        }

        if (tileRight != null)
        {
            (TILE_SHAPE, int, TILE_SHAPE_ATTACHMENT) nextStates = ArenaManager.INSTANCE.GetCurrentTileShapeForRule(tileRight.customRule);
            pitWallRight.gameObject.SetActive(!(nextStates.Item1 == TILE_SHAPE.PIT && currentTileShape == TILE_SHAPE.PIT));
            if (notify) ArenaManager.INSTANCE.GetClosestUniversalTile(right).UpdatePitNeighbors(false);
        }
        else
        {
            pitWallRight.gameObject.SetActive(true);
        }

        if (tileUp != null)
        {
            (TILE_SHAPE, int, TILE_SHAPE_ATTACHMENT) nextStates = ArenaManager.INSTANCE.GetCurrentTileShapeForRule(tileUp.customRule);
            pitWallUp.gameObject.SetActive(!(nextStates.Item1 == TILE_SHAPE.PIT && currentTileShape == TILE_SHAPE.PIT));
            if (notify) ArenaManager.INSTANCE.GetClosestUniversalTile(up).UpdatePitNeighbors(false);
        }
        else
        {
            pitWallUp.gameObject.SetActive(true);
        }

        if (tileDown != null)
        {
            (TILE_SHAPE, int, TILE_SHAPE_ATTACHMENT) nextStates = ArenaManager.INSTANCE.GetCurrentTileShapeForRule(tileDown.customRule);
            pitWallDown.gameObject.SetActive(!(nextStates.Item1 == TILE_SHAPE.PIT && currentTileShape == TILE_SHAPE.PIT));
            if (notify) ArenaManager.INSTANCE.GetClosestUniversalTile(down).UpdatePitNeighbors(false);
        }
        else
        {
            pitWallDown.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Shows at most one pit filler, chosen by the current region; any other region shows neither.
    /// </summary>
    void CheckIfEnableWaterOrSludge()
    {
        switch (ArenaManager.INSTANCE.runtimeValues.currentRegion)
        {
            case DUNGEON_FLOOR.NOXIOUS_SEWERS:
                pitNoxiousSludge.SetActive(true);
                pitDepthsWater.SetActive(false);
                break;
            case DUNGEON_FLOOR.LUMINOUS_DEPTHS:
                pitDepthsWater.SetActive(true);
                pitNoxiousSludge.SetActive(false);
                break;
            default:
                pitNoxiousSludge.SetActive(false);
                pitDepthsWater.SetActive(false);
                break;
        }
    }

    /// <summary>
    /// Returns false when the shape is unchanged and true otherwise. The wall move, the attachment
    /// RPC and the pit filler refresh still happen on the unchanged path.
    /// </summary>
    public bool SetShape(TILE_SHAPE newShape, int ceilHeight, TILE_SHAPE_ATTACHMENT attachment)
    {
        TILE_SHAPE prevShape = currentTileShape;
        TILE_SHAPE_ATTACHMENT prevAttachment = currentTileAttachment;
        // WALL always drives the wall block to height 0 whatever ceilHeight is; every other shape
        // uses ceilHeight, over 5 seconds.
        StartCoroutine(MoveCeilingTileToHeight(newShape == TILE_SHAPE.WALL ? 0 : ceilHeight, 5));
        // The RPC is sent when an attachment is being set or one was set before, so a change from
        // NONE to NONE sends nothing.
        if (attachment != TILE_SHAPE_ATTACHMENT.NONE || prevAttachment != TILE_SHAPE_ATTACHMENT.NONE)
            RpcHandleAttachmentState(attachment);
        this.currentTileShape = newShape;
        this.currentTileAttachment = attachment;

        if (newShape == TILE_SHAPE.PIT)
            CheckIfEnableWaterOrSludge();

        if (prevShape == newShape) return false;

        // Every real change first makes the ground collider solid. Pit transitions make it a
        // trigger again only once the collapse has played, 2.1 s after the collapse trigger in
        // most paths.
        _groundCollider.isTrigger = false;
        switch (newShape)
        {
            case TILE_SHAPE.SPIKES:
                groundShape.SetActive(true); //Turn back on shape if it was deactivated
                break;
            case TILE_SHAPE.GROUND:
                groundShape.SetActive(true); //Turn back on shape if it was deactivated
                break;
            case TILE_SHAPE.WALL:
                GI.DoHapticPulse(PlayerHand.HandType.Both);
                AudioManager.INSTANCE.PlaySoundLocal("arena_walls_move", transform.position + Vector3.up * 4);
                break;
            case TILE_SHAPE.PIT:
                AudioManager.INSTANCE.PlaySoundLocal("arena_tile_collapse", transform.position);
                break;
            case TILE_SHAPE.RAISED_GROUND:
                AudioManager.INSTANCE.PlaySoundLocal("arena_raised_ground_move", transform.position);
                break;
            default:
                break;
        }

        // The second switch chooses the transition by previous shape. Example: RAISED_GROUND to
        // PIT lowers the raised ground, collapses the ground at 4 s and makes the collider a
        // trigger at 6.1 s.
        switch (prevShape)
        {
            case TILE_SHAPE.GROUND:
                if (newShape == TILE_SHAPE.WALL)
                {
                    PlayWarningParticlesIn(0);
                    // The ground is hidden at 5.5 s, after the 5-second wall move started above
                    // has finished.
                    RunLater(5.5f, () => groundShape.SetActive(false));
                }
                else if (newShape == TILE_SHAPE.PIT)
                {
                    UpdatePitNeighbors(true);
                    _animatorGround.SetTrigger(_triggerGroundCollapse);
                    RunLater(2.1f, () => _groundCollider.isTrigger = true);
                    PlayWarningParticlesIn(0);
                }
                else if (newShape == TILE_SHAPE.SPIKES)
                {
                    spikesShape.SetActive(true);
                    _animatorSpikes.SetTrigger(_triggerSpikesUp);
                    PlayWarningParticlesIn(0);
                }
                else if (newShape == TILE_SHAPE.RAISED_GROUND)
                {
                    raisedGroundShape.SetActive(true);
                    _animatorRaisedGround.SetTrigger(_triggerRaiseGroundUp);
                    PlayWarningParticlesIn(0);
                    // The ground is hidden 3 s after the raised ground starts rising.
                    RunLater(3, () => groundShape.SetActive(false));
                }
                break;
            case TILE_SHAPE.WALL:
                if (newShape == TILE_SHAPE.GROUND)
                {
                    AudioManager.INSTANCE.PlaySoundLocal("arena_walls_move", transform.position + Vector3.up * 2);
                }
                else if (newShape == TILE_SHAPE.PIT)
                {
                    RunLater(2.1f, () => _groundCollider.isTrigger = true);
                    UpdatePitNeighbors(true);
                    _animatorGround.SetTrigger(_triggerGroundCollapse);
                }
                else if (newShape == TILE_SHAPE.SPIKES)
                {
                    spikesShape.SetActive(true);
                    _animatorSpikes.SetTrigger(_triggerSpikesUp);
                }
                else if (newShape == TILE_SHAPE.RAISED_GROUND)
                {
                    // From a wall, the raised ground waits 3 s before rising, and the ground is
                    // hidden 3 s after that, 6 s in total.
                    RunLater(3, () =>
                    {
                        raisedGroundShape.SetActive(true);
                        _animatorRaisedGround.SetTrigger(_triggerRaiseGroundUp);
                        RunLater(3, () => groundShape.SetActive(false));
                    });
                }
                break;
            case TILE_SHAPE.PIT:
                if (newShape == TILE_SHAPE.GROUND)
                {
                    _animatorGround.SetTrigger(_triggerGroundRebuild);
                }
                else if (newShape == TILE_SHAPE.WALL)
                {
                    _animatorGround.SetTrigger(_triggerGroundRebuild);
                    AudioManager.INSTANCE.PlaySoundLocal("prisom_spike_spawn", transform.position + Vector3.up * 4);
                }
                else if (newShape == TILE_SHAPE.SPIKES)
                {
                    _animatorGround.SetTrigger(_triggerGroundRebuild);
                    // Spikes wait 4 s so the ground rebuild can play before they rise.
                    RunLater(4, () =>
                    {
                        spikesShape.gameObject.SetActive(true);
                        _animatorSpikes.SetTrigger(_triggerSpikesUp);
                    });
                }
                else if (newShape == TILE_SHAPE.RAISED_GROUND)
                {
                    _animatorGround.SetTrigger(_triggerGroundRebuild);
                    // The raised ground object is turned on at once, but its rise trigger fires
                    // only after the 4-second rebuild wait.
                    raisedGroundShape.SetActive(true);
                    RunLater(4, () =>
                    {
                        raisedGroundShape.SetActive(true);
                        _animatorRaisedGround.SetTrigger(_triggerRaiseGroundUp);
                        RunLater(3, () => groundShape.SetActive(false));
                    });
                }
                break;
            case TILE_SHAPE.RAISED_GROUND:
                if (newShape == TILE_SHAPE.GROUND)
                {
                    AudioManager.INSTANCE.PlaySoundLocal("arena_raised_ground_move", transform.position);
                    _animatorRaisedGround.SetTrigger(_triggerRaiseGroundDown);
                    RunLater(4, () => raisedGroundShape.SetActive(false));
                }
                else if (newShape == TILE_SHAPE.WALL)
                {
                    _animatorRaisedGround.SetTrigger(_triggerRaiseGroundDown);
                    RunLater(4, () => raisedGroundShape.SetActive(false));
                }
                else if (newShape == TILE_SHAPE.SPIKES)
                {
                    _animatorRaisedGround.SetTrigger(_triggerRaiseGroundDown);
                    // After 3.5 s of lowering, the spikes rise and the raised ground object is
                    // hidden in the same callback.
                    RunLater(3.5f, () =>
                    {
                        _animatorSpikes.SetTrigger(_triggerSpikesUp);
                        spikesShape.gameObject.SetActive(true);
                        raisedGroundShape.SetActive(false);
                    });
                }
                else if (newShape == TILE_SHAPE.PIT)
                {
                    _animatorRaisedGround.SetTrigger(_triggerRaiseGroundDown);
                    UpdatePitNeighbors(true);
                    RunLater(4, () =>
                    {
                        RunLater(2.1f, () => _groundCollider.isTrigger = true);
                        _animatorGround.SetTrigger(_triggerGroundCollapse);
                        raisedGroundShape.SetActive(false);
                    });
                }
                break;
            case TILE_SHAPE.SPIKES:
                if (newShape == TILE_SHAPE.GROUND)
                {
                    _animatorSpikes.SetTrigger(_triggerSpikesDown);
                    RunLater(4, () => spikesShape.gameObject.SetActive(false));
                }
                else if (newShape == TILE_SHAPE.WALL)
                {
                    _animatorSpikes.SetTrigger(_triggerSpikesDown);
                    RunLater(4, () => spikesShape.gameObject.SetActive(false));
                }
                else if (newShape == TILE_SHAPE.PIT)
                {
                    _animatorSpikes.SetTrigger(_triggerSpikesDown);
                    // On this path the collider becomes a trigger at 4 s, together with the
                    // collapse trigger, without the 2.1 s wait the other pit paths use.
                    RunLater(4, () =>
                    {
                        _groundCollider.isTrigger = true;
                        spikesShape.gameObject.SetActive(false);
                        UpdatePitNeighbors(true);
                        _animatorGround.SetTrigger(_triggerGroundCollapse);
                    });
                }
                else if (newShape == TILE_SHAPE.RAISED_GROUND)
                {
                    _animatorSpikes.SetTrigger(_triggerSpikesDown);
                    raisedGroundShape.SetActive(true);
                    _animatorRaisedGround.SetTrigger(_triggerRaiseGroundUp);
                    RunLater(4, () =>
                    {
                        spikesShape.gameObject.SetActive(false);
                        RunLater(3, () => groundShape.SetActive(false));
                    });
                }
                break;
        }

        return true;
    }

    /// <summary>
    /// Fusion RPC sent by the state authority and run on all clients. EnableTrap's second argument
    /// is true in single player or when the RPC's source is the local player.
    /// </summary>
    [Rpc(sources: RpcSources.StateAuthority, targets: RpcTargets.All)]
    void RpcHandleAttachmentState(TILE_SHAPE_ATTACHMENT attachment, RpcInfo info = default)
    {
        GetAttachment().EnableTrap(attachment, GI.IsSinglePlayer() || info.Source == GI.networkHandler.GetNetworkRunner().LocalPlayer);
    }

    /// <summary>
    /// The last target height requested; it starts at 6 before any move.
    /// </summary>
    public float ceilingHeight = 6;
    /// <summary>
    /// Waits for any running move, then interpolates the wall's local y from its current value to
    /// the target, using GameHandler.DELTA_TIME. Example: 6 to 0 over 5 s gives t = 0.5 at 2.5 s,
    /// so y = 3.
    /// </summary>
    public IEnumerator MoveCeilingTileToHeight(int height, float duration = 5)
    {
        while (_isAdjustingCeiling) yield return null;
        // The wall block is switched on for every move, including moves to a non-zero height.
        wallShape.SetActive(true);
        wallSquishTrigger.gameObject.SetActive(height == 0);
        _isAdjustingCeiling = true;
        ceilingHeight = height;
        float from = wallShape.transform.localPosition.y;
        float to = ceilingHeight;

        // If the wall is already within 0.01 of the target, the flag is cleared and the coroutine
        // ends, so waiting moves can go ahead.
        if (Mathf.Abs(to - from) < 0.01f)
        {
            _isAdjustingCeiling = false;
            yield break;
        }

        float time = 0;
        while (time < duration)
        {
            time += GameHandler.DELTA_TIME;

            float t = Mathf.Clamp01(time / duration);
            float height2 = Mathf.Lerp(from, to, t);

            wallShape.transform.localPosition = new Vector3(
                wallShape.transform.localPosition.x,
                height2,
                wallShape.transform.localPosition.z
            );

            yield return null;
        }
        // Writes the exact target after the loop so the final position is ceilingHeight rather
        // than the last interpolated step.
        wallShape.transform.localPosition = new Vector3(
            wallShape.transform.localPosition.x,
            ceilingHeight,
            wallShape.transform.localPosition.z
        );
        _isAdjustingCeiling = false;
    }

    private ArenaUniversalTileAttachment _attachment;
    /// <summary>
    /// Creates the attachment prefab at the tile's position the first time it is needed and parents
    /// it to the tile; later calls reuse the cached instance.
    /// </summary>
    public ArenaUniversalTileAttachment GetAttachment()
    {
        if (_attachment == null)
        {
            _attachment = Instantiate(prefabTileAttachment, transform.position, Quaternion.identity).GetComponent<ArenaUniversalTileAttachment>();
            _attachment.transform.SetParent(transform);
        }

        return _attachment;
    }

    private BoxCollider _groundCollider;

    /// <summary>
    /// Stops the particles now, then after the given delay replays them with a warning sound at
    /// volume 0.7.
    /// </summary>
    public void PlayWarningParticlesIn(float time)
    {
        warningParticles.Stop();
        RunLater(time, () =>
        {
            warningParticles.Play();
            AudioManager.INSTANCE.PlaySoundLocal("bc_beast_cross_explode", transform.position, 0.7f);
        });
    }

    /// <summary>
    /// Runs the action once after a delay, in a coroutine on this component. A later SetShape does
    /// not cancel callbacks already scheduled, and Unity stops them if the GameObject is
    /// deactivated or destroyed.
    /// </summary>
    public void RunLater(float time, Action action)
    {
        IEnumerator IERunLater(float time, Action action)
        {
            // WaitForSeconds counts scaled time, so changing Time.timeScale stretches or shrinks
            // every scheduled delay.
            yield return new WaitForSeconds(time);
            action();
        }

        StartCoroutine(IERunLater(time, action));
    }

    private ArenaUniversalTile[] _neighbors;
}
