/*
 * Lets the player climb a ladder by teleporting them to its top, and turns an emission highlight
 * on and off on its material.
 */
using UnityEngine;

public class Ladder : MonoBehaviour
{
    public float height = 6;
    private static readonly int _emissionColor = Shader.PropertyToID("_EmissionColor");

    private MeshRenderer _meshRend;

    private void Start()
    {
        _meshRend = GetComponent<MeshRenderer>();
    }

    public void HighlightLadder()
    {
        _meshRend.material.EnableKeyword("_EMISSION");
        // Turns on a dim yellow glow; .material gives this renderer its own copy of the material.
        _meshRend.material.SetColor(_emissionColor, new Color(0.0635f, 0.0635f, 0f, 0.1f));
    }

    public void UnhighlightLadder()
    {
        _meshRend.material.DisableKeyword("_EMISSION");
    }

    /// <summary>
    /// Positions are flattened to Y = 0 so that only horizontal direction decides which side of the
    /// ladder the player is on.
    /// </summary>
    public void TeleportPlayer()
    {
        var playerPosition = GameHandler.INSTANCE.playerLiving.transform.position;
        playerPosition.y = 0;
        var ladderPos = transform.position;
        ladderPos.y = 0;
        Vector3 newPlayerPosForwardClimbing;
        // Under 90° means the player stands on the +right side, so they land 2 units toward −right
        // at full height. Otherwise they land 0.75 units toward +right, 1 unit lower.
        if (Vector3.Angle(transform.right, (playerPosition - ladderPos).normalized) < 90)
        {
            newPlayerPosForwardClimbing = transform.position + new Vector3(0, height, 0) + -transform.right * 2f;
            if (Physics.Raycast(newPlayerPosForwardClimbing, Vector3.down, out var groundHit, height,
                    LayerMask.GetMask("Ground")))
            {
                // A downward ray as long as the ladder finds the Ground layer, and the target
                // drops to 0.01 above it, e.g. a hit at 5.5 lowers it by 5.49.
                newPlayerPosForwardClimbing -= new Vector3(0, groundHit.distance - 0.01f, 0);
            }
        }
        else //back to the ladder
        {
            newPlayerPosForwardClimbing = transform.position + new Vector3(0, height - 1, 0) + transform.right * 0.75f;
            if (Physics.Raycast(newPlayerPosForwardClimbing, Vector3.down, out var groundHit, height,
                    LayerMask.GetMask("Ground")))
            {
                newPlayerPosForwardClimbing -= new Vector3(0, groundHit.distance - 0.01f, 0);
            }
        }

        print(newPlayerPosForwardClimbing);

        GameHandler.INSTANCE.TeleportTo(newPlayerPosForwardClimbing);
        UnhighlightLadder();
    }
}
