/*
 * Any trigger entry rechecks the grass cut value: above 0.35 the child damage area stays active,
 * otherwise it is switched off and the grass shrinks away.
 */
using System.Collections;
using UnityEngine;

public class DamagingGrass : MonoBehaviour
{
    private GrassCut _grassCut;
    private DamageArea _dmgArea;

    private void Start()
    {
        _grassCut = GetComponent<GrassCut>();
        _dmgArea = GetComponentInChildren<DamageArea>();
    }

    private void OnTriggerEnter(Collider other)
    {
        _dmgArea.enabled = _grassCut.GetCutoff() > 0.35f;
        if (!_dmgArea.enabled)
        {
            _dmgArea.GetComponent<Collider>().enabled = false;
            _dmgArea.StopAllCoroutines();
            StartCoroutine(Shrink());
        }
    }

    private IEnumerator Shrink()
    {
        float t = transform.localScale.y;

        while (t > 0.01f)
        {
            // Height falls by one unit per second, so a height of 1 takes about a second before
            // the object is deactivated.
            t -= GameHandler.DELTA_TIME;
            transform.localScale = new Vector3(1, t, 1);
            yield return null;
        }

        gameObject.SetActive(false);
    }
}
