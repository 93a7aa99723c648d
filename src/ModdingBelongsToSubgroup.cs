/*
 * Component that only stores an integer subgroup number on its GameObject.
 */
using UnityEngine;

public class ModdingBelongsToSubgroup : MonoBehaviour
{
    public int belongToSubgroup;
}
