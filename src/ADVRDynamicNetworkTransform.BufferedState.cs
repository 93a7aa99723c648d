/*
 * Holds one buffered transform snapshot (position, rotation and scale) plus a flag that says
 * whether it holds usable data; Update overwrites every field at once.
 */
using System;
using Fusion;
using UnityEngine;

public partial class ADVRDynamicNetworkTransform : ADVRNetworkBehaviourSimple, IRemotePrefabCreated
{
    [Serializable]
    public partial struct BufferedState
    {
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
        public bool hasValue;

        public void Update(Vector3 pPosition, Quaternion pRotation, Vector3 pScale, bool pHasValue = true)
        {
            position = pPosition;
            hasValue = pHasValue;
            rotation = pRotation;
            scale    = pScale;
        }

        /// <summary>
        /// Only resets the flag, so the stored position, rotation and scale keep their old values.
        /// </summary>
        public void Clear()
        {
            hasValue = false;
        }
    }
}
