/*
 * Hands over position once at spawn: the authority writes it, and other peers adopt it.
 */
using Fusion;
using UnityEngine;

public class ADVRInitialNetworkPosition : NetworkBehaviour, IAfterSpawned
{
	[Networked]
	protected Vector3 _syncedPosition { get; set; }

	public virtual void AfterSpawned()
	{
		if (base.HasStateAuthority)
		{
			_syncedPosition = base.transform.position;
		}
		else
		{
			base.transform.position = _syncedPosition;
		}
	}
}
