/*
 * Component holding one boolean flag for other code to read; no behaviour.
 */
using UnityEngine;

public class ModderOptions : MonoBehaviour
{
    public bool generateBoxColliderInsteadOfMesh;
}
