/*
 * On start, this charges a set of renderers. They glow from black to red over 1.5 seconds. After 2
 * seconds in total, it plays an explosion sound, hides the renderers and destroys the object three
 * seconds later.
 */
using System.Collections;
using UnityEngine;

public class BossBeastDamageCross : MonoBehaviour
{
    public MeshRenderer[] crossRendis;

    static readonly int _emissionColor = Shader.PropertyToID("_EmissionColor");

    void Start()
    {
        StartCoroutine(ChargeThenExplode());
    }

    IEnumerator ChargeThenExplode()
    {
        float startTime = Time.time;

        var startMat = this.crossRendis[0].material;
        foreach (var renderer in this.crossRendis)
        {
            // Every renderer shares the first one's material instance, so each SetColor on
            // startMat updates all of them at once.
            renderer.material = startMat;
        }
        startMat.SetColor(_emissionColor, Color.black);

        float curT = 0f, fireInTime = 1.5f, maxEmission = 2.25f;
        Color emissionColor = new Color(maxEmission, 0, 0);
        AudioManager.INSTANCE.PlaySoundLocal("bc_beast_cross_charge", transform.position);
        while (curT < fireInTime)
        {
            curT += GameHandler.DELTA_TIME;
            startMat.SetColor(_emissionColor, Color.Lerp(Color.black, emissionColor, (curT / fireInTime)));

            yield return null;
        }


        // Waits out what is left of 2 seconds from startTime, so the ramp and this wait together
        // last about 2 seconds.
        while (Time.time - startTime < 2f)
        {
            yield return null;
        }

        AudioManager.INSTANCE.PlaySoundLocal("bc_beast_cross_explode", transform.position);
        foreach (var renderer in this.crossRendis)
        {
            renderer.enabled = false;
        }
        Destroy(this.gameObject, 3f);
    }
}
