// Stand-in for UnityEngine.AI and Unity.AI.Navigation (Unity engine navigation): no navmesh is ever built, so
// position sampling and path queries fail as they do in a scene without one.
using System;
using UnityEngine;
using UnityEngine.AI;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public sealed class NavMeshPath
    {
        public Vector3[] corners { get; private set; } = Array.Empty<Vector3>();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public void ClearCorners() => corners = Array.Empty<Vector3>();
        internal void Invalidate() { ClearCorners(); status = NavMeshPathStatus.PathInvalid; }
    }

    public class NavMeshData : Object { }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity) };
            return false;
        }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.Invalidate();
            return false;
        }
    }
}

namespace Unity.AI.Navigation
{
    public class NavMeshSurface : MonoBehaviour
    {
        public Vector3 center { get; set; } = new Vector3(0f, 2f, 0f);
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public NavMeshData navMeshData { get; set; }
        /// <summary>
        /// BuildNavMesh bakes nothing and leaves navMeshData as it was, unlike Unity's surface,
        /// which bakes a navmesh and assigns it; BuildNavMeshAsync hands back an operation that is
        /// already complete.
        /// </summary>
        public void BuildNavMesh() { }
        public AsyncOperation BuildNavMeshAsync() { var op = new AsyncOperation(); op.Complete(); return op; }
        public void RemoveData() { }
    }
}
