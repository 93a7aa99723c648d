using System.Collections;
using UnityEngine;

/// <summary>
/// The fog around the player. Its colour is faded towards a target over a duration (e.g. to black when a run
/// ends, to green or red on the game over screen); a new fade replaces one still running.
/// </summary>
public class PlayerFog : MonoBehaviour
{
    private Coroutine _fadeRoutine;

    public void SetFogColorOverTime(Color pTargetColor, float pDuration)
    {
        if (_fadeRoutine != null) StopCoroutine(_fadeRoutine);
        _fadeRoutine = StartCoroutine(FadeFogColor(pTargetColor, pDuration));
    }

    private IEnumerator FadeFogColor(Color pTargetColor, float pDuration)
    {
        Color startColor = RenderSettings.fogColor;
        for (float time = 0f; time < pDuration; time += Time.deltaTime)
        {
            RenderSettings.fogColor = Color.Lerp(startColor, pTargetColor, time / pDuration);
            yield return null;
        }
        RenderSettings.fogColor = pTargetColor;
        _fadeRoutine = null;
    }
}
