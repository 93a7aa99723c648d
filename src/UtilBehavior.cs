using System.Collections;
using UnityEngine;

/// <summary>
/// Base for panels that pop up (scale to 1) and shrink away (scale to almost 0). The speed is the change of
/// scale per second. While a scale routine runs, inRoutine is set; a newer routine replaces a running one.
/// </summary>
public class UtilBehavior : MonoBehaviour
{
    private const float SHRUNK_SCALE = 0.0001f;
    public bool inRoutine;
    private int _routineId;

    public void Popup(float speed) => StartCoroutine(PopupRoutine(speed));

    public void Shrink(float speed) => StartCoroutine(ShrinkRoutine(speed));

    public IEnumerator PopupRoutine(float speed) => ScaleRoutine(1f, speed);

    public IEnumerator ShrinkRoutine(float speed) => ScaleRoutine(SHRUNK_SCALE, speed);

    private IEnumerator ScaleRoutine(float target, float speed)
    {
        int id = ++_routineId;
        inRoutine = true;
        float scale = transform.localScale.x;
        while (scale != target)
        {
            scale = Mathf.MoveTowards(scale, target, speed * Time.deltaTime);
            transform.localScale = Vector3.one * scale;
            yield return null;
            if (id != _routineId) yield break;
        }
        inRoutine = false;
    }
}
