// Stand-in for RootMotion Final IK (RootMotion.FinalIK): the IK components and solver settings the game sets. No
// animation runs on this host, so solvers hold their targets and axes without moving bones, and hit reactions are inert.
using UnityEngine;

namespace RootMotion.FinalIK
{
    public abstract class IKSolver { }

    public class IKSolverHeuristic : IKSolver
    {
        public Transform target;
    }

    public class IKSolverAim : IKSolverHeuristic
    {
        public Transform transform;
        public Vector3 axis = Vector3.forward;
    }

    public class IKSolverFABRIK : IKSolverHeuristic { }

    public abstract class SolverManager : MonoBehaviour { }

    public abstract class IK : SolverManager { }

    public class AimIK : IK
    {
        public IKSolverAim solver = new IKSolverAim();
    }

    public class FABRIK : IK
    {
        public IKSolverFABRIK solver = new IKSolverFABRIK();
    }

    public class FullBodyBipedIK : IK { }

    public class HitReaction : MonoBehaviour
    {
        public void Hit(Collider collider, Vector3 force, Vector3 point) { }
    }
}
