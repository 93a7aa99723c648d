/*
 * Holds, as serialized inspector arrays, the ceiling, ground, door and wall mappings used in world
 * generation, each typed by the nested mapping classes of WorldGeneratorEvolved.GenerationDetails;
 * the component has no behavior of its own.
 */
using System;
using System.Threading.Tasks;
using Fusion;
using Newtonsoft.Json;
using RootMotion.FinalIK;
using UnityEngine;
using UnityEngine.Experimental.AI;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Random = System.Random;
using Task = System.Threading.Tasks.Task;


public class BaseGeneratorObjects : MonoBehaviour
{
    public WorldGeneratorEvolved.GenerationDetails.CeilingMapping[] ceilingMappings;
    public WorldGeneratorEvolved.GenerationDetails.GroundMapping[] groundMappings;
    public WorldGeneratorEvolved.GenerationDetails.DoorMapping[] doorMappings;
    public WorldGeneratorEvolved.GenerationDetails.WallMapping[] wallMappings;
}
