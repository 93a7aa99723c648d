/*
 * Activates the everythingElse object when this component awakes.
 */
using UnityEngine;



public class SwapPrefabsForPlatform : MonoBehaviour
{
	public GameObject playstation5;
	public GameObject everythingElse;





	void Awake()
	{
		everythingElse.SetActive(true);
	}
}
