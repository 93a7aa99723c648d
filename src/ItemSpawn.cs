/*
 * On the master client only, drops the item named by this object's "__generator__" custom data
 * just above the spawn point, one frame after Start.
 */
using System.Collections;
using FusionHelpers;
using UnityEngine;

public class ItemSpawn : MonoBehaviour
{
    void Start()
    {
        if(GameHandler.INSTANCE.IsMasterClient()) {
            StartCoroutine(StartNextFrame());
        }
    }

    IEnumerator StartNextFrame() {
        yield return null;
        object _customDat = GameHandler.INSTANCE.helperMethods.GetCustomData(gameObject, "__generator__");
        if(_customDat != null) {
            // The custom data must be a string, since any other type makes this cast throw.
            GameHandler.INSTANCE.DropItem((string)_customDat, transform.position + Vector3.up * 0.1f);
        }
    }

}
