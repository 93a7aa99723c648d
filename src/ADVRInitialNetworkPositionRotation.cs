/*
 * After the base copies position, the authority also writes rotation and other peers apply it.
 */
using Fusion;
using UnityEngine;

public class ADVRInitialNetworkPositionRotation : ADVRInitialNetworkPosition
{
	[Networked]
	protected Quaternion _syncedRotation { get; set; }

	public override void AfterSpawned()
	{
		base.AfterSpawned();
		if (base.HasStateAuthority)
		{
			_syncedRotation = base.transform.rotation;
		}
		else
		{
			base.transform.rotation = _syncedRotation;
		}
	}
}
