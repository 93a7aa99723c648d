/*
 * Shows a vignette mesh while the player moves and hides it after they stop, animating its scale
 * between startScale and endScale. Update reads the character controller's speed each frame and,
 * depending on _status, starts one of two coroutines. _status stays IN_ROUTINE while a coroutine
 * runs, so Update starts no new one until that coroutine writes the final state.
 */
using System.Collections;
using UnityEngine;

public class ComfortVignette : MonoBehaviour
{
    public enum STATUS
    {
        SCALED_UP,
        SCALED_DOWN,
        IN_ROUTINE
    }

    public float timeToStayEnabled = 0.5f;

    public float fadeInTime = 0.5f;

    public float startScale = 3f;

    public float endScale = 1f;

    private Material _comfortVignetteMat;

    /// <summary>
    /// Seconds of near stillness left before the vignette scales back up; refilled to
    /// timeToStayEnabled each time a scale-down starts.
    /// </summary>
    private float _enabledTimer;

    private MeshRenderer _meshRend;

    private STATUS _status;

    private void Start()
    {
        _meshRend = GetComponent<MeshRenderer>();
        _comfortVignetteMat = _meshRend.material;
    }

    private void Update()
    {
        float magnitude = GameHandler.INSTANCE.playerController.GetCharacterController().velocity.magnitude;
        if (magnitude > 0.5f && _status == STATUS.SCALED_UP)
        {
            _meshRend.enabled = true;
            _enabledTimer = timeToStayEnabled;
            StartCoroutine(ScaleDown());
            _status = STATUS.IN_ROUTINE;
        }
        else if (magnitude < 0.1f && _status == STATUS.SCALED_DOWN)
        {
            // The countdown only runs while speed stays under 0.1; speeds between 0.1 and 0.5
            // pause it without resetting it.
            _enabledTimer -= Time.deltaTime;
            if (_enabledTimer < 0f)
            {
                StartCoroutine(ScaleUp());
                _status = STATUS.IN_ROUTINE;
            }
        }
    }

    private IEnumerator ScaleDown()
    {
        float timer = 0f;
        while (timer < 1f)
        {
            transform.localScale = Mathf.Lerp(startScale, endScale, timer) * Vector3.one;
            // Progress advances by frame time divided by fadeInTime, so with fadeInTime 0.5 the
            // scale reaches endScale after about 0.5 seconds.
            timer += GameHandler.DELTA_TIME / fadeInTime;
            yield return null;
        }
        transform.localScale = Vector3.one * endScale;
        _status = STATUS.SCALED_DOWN;
    }

    private IEnumerator ScaleUp()
    {
        float timer = 0f;
        while (timer < 1f)
        {
            transform.localScale = Mathf.Lerp(endScale, startScale, timer) * Vector3.one;
            timer += GameHandler.DELTA_TIME / fadeInTime;
            yield return null;
        }
        transform.localScale = Vector3.one * startScale;
        _meshRend.enabled = false;
        _status = STATUS.SCALED_UP;
    }
}
