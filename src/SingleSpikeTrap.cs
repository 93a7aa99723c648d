/*
 * Raises a spike when an enemy or a player enters the trigger, then ignores entries for
 * gracePeriod seconds.
 */
using UnityEngine;

public class SingleSpikeTrap : MonoBehaviour
{
    public float gracePeriod = 2f;
    private Animator _animo;
    private float _graceCounter = 0f;

    void Start()
    {
        _animo = GetComponent<Animator>();
    }

    private void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("Enemy") || Util.IsPlayerTag(other.gameObject))
        {
            // The counter starts at 0 and falls every frame, so the first entry after one frame
            // already fires.
            if (_graceCounter < 0)
            {
                _animo.SetTrigger("up");
                _graceCounter = gracePeriod;
            }
        }
    }

    void Update()
    {
        _graceCounter -= GameHandler.DELTA_TIME;
    }
}
