/*
 * As a coroutine Start, it waits waitTime seconds of scaled game time, then sets the world
 * rotation to identity once.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ResetRotationAfterSecond : MonoBehaviour
{
    public float waitTime = 0.25f;

    private IEnumerator Start()
    {
        yield return new WaitForSeconds(waitTime);
        transform.rotation = Quaternion.identity;
    }
}
