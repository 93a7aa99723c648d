/*
 * Turns this character only around Y: toward the player's body while the headset is within 4
 * units, back to its starting facing beyond 7. The distance also goes to the Animator, and
 * FinishInteraction pins it at 50 and hides the speech bubble.
 */
using Fusion;
using UnityEngine;

public partial class DiggingAdventurer : MonoBehaviour
{
    private Animator _animo;
    private bool _interactionFinished;
    private Vector3 _initialForward;

    public GameObject speechbubble;
    // Start is called before the first frame update
    void Start()
    {
        _animo = GetComponent<Animator>();
        _initialForward = transform.forward;
    }

    // Update is called once per frame
    void Update()
    {
        if (GameHandler.INSTANCE.playerHeadset == null)
            return;

        float lDistanceToPlayer = Vector3.Distance(transform.position, GameHandler.INSTANCE.playerHeadset.position);

        // The fixed 50 keeps the Animator's distToPlayer above 7, so after the interaction the
        // character turns back and stops reacting.
        if (_interactionFinished)
            lDistanceToPlayer = 50;

        _animo.SetFloat("distToPlayer", lDistanceToPlayer);
        // Between 4 and 7 neither branch runs, so the rotation holds still.
        if (lDistanceToPlayer < 4)//Look at player
        {
            transform.rotation = SmoothLookY((GameHandler.INSTANCE.playerLiving.transform.position - transform.position).normalized, 3);
        }
        else if(lDistanceToPlayer > 7)//reset to initial rotation
        {
            transform.rotation = SmoothLookY(_initialForward);
        }
    }

    public void FinishInteraction()
    {
        _interactionFinished = true;
        speechbubble.gameObject.SetActive(false);
    }

    private Quaternion SmoothLookY(Vector3 newDirection, float strength = 4)
    {
        Quaternion lRot = Quaternion.Lerp(transform.rotation, Quaternion.LookRotation(newDirection), strength * GameHandler.DELTA_TIME);
        // Keeping only yaw drops any pitch or roll from a target above or below, so the body stays
        // upright.
        lRot.eulerAngles = new Vector3(0, lRot.eulerAngles.y, 0);
        return lRot;
    }
}
