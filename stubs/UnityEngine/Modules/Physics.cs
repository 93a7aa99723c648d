// Stand-in for UnityEngine (Unity engine): the physics module (queries, colliders, rigidbodies, joints).
// No physics world is simulated here: casts find nothing, no collision messages are sent, bodies keep what is set;
// only a CharacterController stops on the colliders below it, and an overlap sphere finds the colliders whose bounds it meets.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum SimulationMode { FixedUpdate, Update, Script }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32,
        FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }
    public enum ConfigurableJointMotion { Locked, Limited, Free }

    // A class (not static) as in Unity: the game registers it as a type for its Lua mods.
    public class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        // The project's physics setting: the game steps physics itself (PhysicsForceUpdate).
        public static SimulationMode simulationMode { get; set; } = SimulationMode.Script;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => false;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) { hitInfo = default; return false; }
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => false;
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) { hitInfo = default; return false; }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Array.Empty<RaycastHit>();
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => false;
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) { hitInfo = default; return false; }
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => false;
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) { hitInfo = default; return false; }
        // The enabled colliders of active objects on the mask's layers whose bounds meet the sphere; triggers too, unless
        // told to ignore them (the project's queries hit triggers, Unity's default).
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            // Unlike Unity, which tests each collider's true shape, a collider counts here when
            // its axis-aligned world box comes within radius of the position, so the corners of a
            // turned box or a capsule can be found slightly outside the sphere.
            foreach (var go in PlayerLoopRunner.s_GameObjects)
                if (!go.m_Destroyed && go.activeInHierarchy && (layerMask & (1 << go.layer)) != 0)
                    foreach (var c in go.GetComponents<Collider>())
                        if (c.enabled && !(c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) && c.bounds.SqrDistance(position) <= radius * radius)
                            found.Add(c);
            return found.ToArray();
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int count = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, count);
            return count;
        }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) { }
        /// <summary>
        /// Simulate does nothing with step here, while Unity advances its physics world by that
        /// time; since simulationMode is Script, nothing else steps the bodies either.
        /// </summary>
        public static void Simulate(float step) { }
    }

    public struct Ray
    {
        Vector3 dir;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; dir = direction.normalized; }
        public Vector3 origin { get; set; }
        public Vector3 direction { get => dir; set => dir = value.normalized; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        /// <summary>
        /// In Unity this gives the transform of the hit collider's rigidbody when it has one, and
        /// only otherwise the collider's own; here it is always the collider's transform.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
    }

    public class Collision
    {
        internal ContactPoint[] contacts = Array.Empty<ContactPoint>();
        public Collider collider { get; set; }
        public Vector3 relativeVelocity { get; set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        /// <summary>
        /// In Unity gameObject and transform come from the other body's rigidbody when there is
        /// one; here both come from the collider, which differs when the rigidbody sits on a
        /// parent.
        /// </summary>
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public ContactPoint GetContact(int index) => contacts[index];
    }

    public class PhysicsMaterial : Object { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public PhysicsMaterial material { get => sharedMaterial ??= new PhysicsMaterial(); set => sharedMaterial = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        // World-space box of the shape; the base collider has no extent.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
        protected Bounds WorldBox(Vector3 localCenter, Vector3 localSize)
        {
            Vector3 s = transform.lossyScale;
            return new Bounds(transform.TransformPoint(localCenter), new Vector3(Mathf.Abs(localSize.x * s.x), Mathf.Abs(localSize.y * s.y), Mathf.Abs(localSize.z * s.z)));
        }
        // The world box that holds the shape's box turned with the object (a box or mesh turns; round shapes need not).
        protected Bounds TurnedWorldBox(Vector3 localCenter, Vector3 localSize)
        {
            Bounds b = WorldBox(localCenter, localSize);
            Quaternion r = transform.rotation;
            Vector3 x = r * new Vector3(b.extents.x, 0f, 0f), y = r * new Vector3(0f, b.extents.y, 0f), z = r * new Vector3(0f, 0f, b.extents.z);
            b.extents = new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x), Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
            return b;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => TurnedWorldBox(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        /// <summary>
        /// Each axis is scaled by its own lossyScale, so a non-uniformly scaled sphere gets an
        /// ellipsoid's box; Unity scales the radius by the largest scale axis and keeps the
        /// collider round.
        /// </summary>
        public override Bounds bounds => WorldBox(center, Vector3.one * (radius * 2f));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // Along the local Y axis, Unity's default direction.
        public override Bounds bounds => WorldBox(center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f));
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public override Bounds bounds => sharedMesh != null ? TurnedWorldBox(sharedMesh.bounds.center, sharedMesh.bounds.size) : base.bounds;
    }

    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class CharacterController : Collider
    {
        // A move goes its full length, except that the capsule's foot stops on top of a solid collider below it that
        // is not part of the mover's own rig (nothing else stands in the way). velocity is that of the last move.
        public CollisionFlags Move(Vector3 motion)
        {
            Vector3 from = transform.position, to = from + motion;
            float foot = bounds.min.y - from.y;
            var flags = CollisionFlags.None;
            if (motion.y < 0f)
                foreach (var go in PlayerLoopRunner.s_GameObjects)
                    if (!go.m_Destroyed && go.activeInHierarchy)
                        foreach (var c in go.GetComponents<Collider>())
                        {
                            Bounds b = c.bounds;
                            // A collider stops the move only when the end point lies over its box
                            // in x and z, the foot starts no more than 0.01 below the box top and
                            // ends at or below it; when several qualify, the last one met sets the
                            // height, unlike Unity's sweep, which stops at the first surface in
                            // the way.
                            if (c.transform.IsChildOf(transform) || !c.enabled || c.isTrigger || to.x < b.min.x || to.x > b.max.x || to.z < b.min.z || to.z > b.max.z
                                || from.y + foot < b.max.y - 0.01f || to.y + foot > b.max.y) continue;
                            to.y = b.max.y - foot;
                            flags = CollisionFlags.Below;
                        }
            transform.position = to;
            velocity = Time.deltaTime > 0f ? (to - from) / Time.deltaTime : Vector3.zero;
            return flags;
        }
        public Vector3 velocity { get; private set; }
        public Vector3 center { get; set; }
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public override Bounds bounds => WorldBox(center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f));
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// The transform moves at once, whereas Unity's MovePosition and MoveRotation take effect
        /// at the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
        public void WakeUp() { }

        // Forces change the stored velocity at once (one fixed step for Force/Acceleration); nothing moves the body.
        static Vector3 Delta(Vector3 v, ForceMode mode, float m) => mode switch
        {
            ForceMode.Force => v * (Time.fixedDeltaTime / m),
            ForceMode.Acceleration => v * Time.fixedDeltaTime,
            ForceMode.Impulse => v / m,
            _ => v,
        };
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) { if (!isKinematic) linearVelocity += Delta(force, mode, mass); }
        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force) => AddForce(transform.TransformDirection(force), mode);
        /// <summary>
        /// Torque is divided by mass, where Unity divides by the inertia tensor, so a Force or
        /// Impulse torque gives a different spin than it would in Unity.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { if (!isKinematic) angularVelocity += Delta(torque, mode, mass); }
        public void AddTorque(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddTorque(new Vector3(x, y, z), mode);
        public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => AddTorque(transform.TransformDirection(torque), mode);
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            float dist = Vector3.Distance(transform.position, explosionPosition);
            if (explosionRadius > 0f && dist > explosionRadius) return;
            // The push points away from a centre lowered by upwardsModifier and fades linearly to the radius.
            Vector3 d = transform.position - (explosionPosition - Vector3.up * upwardsModifier);
            float k = explosionRadius > 0f ? 1f - dist / explosionRadius : 1f;
            AddForce((d.sqrMagnitude > 0f ? d.normalized : Vector3.up) * (explosionForce * k), mode);
        }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
    }

    public class FixedJoint : Joint { }

    public class SpringJoint : Joint
    {
        public float spring { get; set; } = 10f;
        public float damper { get; set; } = 0.2f;
        public float maxDistance { get; set; }
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
    }
}
