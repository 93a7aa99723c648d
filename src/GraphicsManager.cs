using Fusion;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Toggle = UnityEngine.UI.Toggle;

// ReSharper disable Unity.PerformanceCriticalCodeInvocation

public class GraphicsManager : MonoBehaviour
{
}
