/*
 * Keeps a static list of helper components that all instances share; it starts empty.
 */
using System.Collections.Generic;
using UnityEngine;

public class PS5SpatializedAudioHelper : MonoBehaviour
{
    public static List<PS5SpatializedAudioHelper> pS5SpatializedAudioHelpers = new List<PS5SpatializedAudioHelper>();
}
