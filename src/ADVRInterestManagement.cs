/*
 * Caches this object's NetworkObject on spawn and registers it with the interest handler when the
 * game instance and handler exist.
 */
using Fusion;
using UnityEngine;

[DisallowMultipleComponent]
public class ADVRInterestManagement : NetworkBehaviour
{
	[System.NonSerialized]
	public NetworkObject networkObject;

	public override void Spawned()
	{
		base.Spawned();
		networkObject = GetComponent<NetworkObject>();
		if (GameHandler.INSTANCE != null && GameHandler.INSTANCE.advrObjectInterestHandler != null)
		{
			GameHandler.INSTANCE.advrObjectInterestHandler.AddNetworkBehaviour(networkObject);
		}
	}
}
