/*
 * Empty MonoBehaviour; attaching it adds no data and no behaviour.
 */
using UnityEngine;

public class JournalPageHandler : MonoBehaviour
{

}
