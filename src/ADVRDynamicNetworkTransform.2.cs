using System;
using Fusion;
using UnityEngine;

[DisallowMultipleComponent]
public partial class ADVRDynamicNetworkTransform : ADVRNetworkBehaviourSimple, IRemotePrefabCreated
{
    [Serializable]
    public partial struct BufferedState
    {
        /// <summary>
        /// All four fields are written together, so no part of an older state survives.
        /// </summary>
        public void Update(Vector3 pPosition, Quaternion pRotation, Vector3 pScale, bool pHasValue)
        {
            position = pPosition;
            hasValue = pHasValue;
            rotation = pRotation;
            scale    = pScale;
        }

        /// <summary>
        /// Only the flag resets; position, rotation and scale keep stale values and should be read
        /// only while hasValue is true.
        /// </summary>
        public void Clear()
        {
            hasValue = false;
        }
    }
}
