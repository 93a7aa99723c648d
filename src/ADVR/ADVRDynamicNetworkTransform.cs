/*
 * Holds one buffered transform: position, rotation and scale, plus a flag saying whether they hold
 * a value.
 */
namespace ADVR
{
	using System;
	using Fusion;
	using Fusion.Sockets;
	using UnityEngine;

	[DisallowMultipleComponent]
	public partial class ADVRDynamicNetworkTransform : ADVRNetworkBehaviourSimple, IRemotePrefabCreated
	{
		#region Types

		[Serializable]
		public partial struct BufferedState
		{
			public void Update(Vector3 pPosition, Quaternion pRotation, Vector3 pScale, bool pHasValue)
			{
				position = pPosition;
				hasValue = pHasValue;
				rotation = pRotation;
				scale = pScale;
			}
			/// <summary>
			/// Only resets the flag; the last position, rotation and scale stay stored.
			/// </summary>
			public void Clear()
			{
				hasValue = false;
			}
		}
		#endregion
	}
}
