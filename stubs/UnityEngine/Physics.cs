// Stand-in for the Unity engine's physics module (colliders, Rigidbody, Physics queries), written for this project.
// Every query treats an enabled collider on an active GameObject as its world-space axis-aligned box (Collider.bounds).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32,
        FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public class PhysicMaterial : Object
    {
        public PhysicMaterial() { }
        public PhysicMaterial(string name) { this.name = name; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
    }

    public class Collider : Component
    {
        private bool _enabled = true;
        private bool _isTrigger;
        private PhysicMaterial _sharedMaterial;

        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger { get => _isTrigger; set => _isTrigger = value; }
        public PhysicMaterial sharedMaterial { get => _sharedMaterial; set => _sharedMaterial = value; }
        public Rigidbody attachedRigidbody => gameObject != null ? gameObject.GetComponentInParent<Rigidbody>(true) : null;

        /// The world box of the local box (centre, half extents); computed on inactive objects too.
        public Bounds bounds
        {
            get
            {
                // In this stub the box is computed for disabled colliders and for colliders on
                // inactive objects as well, whereas Unity returns an empty box for both.
                if (gameObject == null || !TryLocalBox(out Vector3 c, out Vector3 e)) return new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero);
                return PhysicsMath.WorldBox(transform.localToWorldMatrix, c, e);
            }
        }

        internal virtual bool TryLocalBox(out Vector3 center, out Vector3 extents) { center = Vector3.zero; extents = Vector3.zero; return false; }
    }

    public class BoxCollider : Collider
    {
        private Vector3 _center = Vector3.zero;
        private Vector3 _size = Vector3.one;
        public Vector3 center { get => _center; set => _center = value; }
        public Vector3 size { get => _size; set => _size = value; }
        internal override bool TryLocalBox(out Vector3 c, out Vector3 e) { c = _center; e = PhysicsMath.Abs(_size) * 0.5f; return true; }
    }

    public class SphereCollider : Collider
    {
        private Vector3 _center = Vector3.zero;
        private float _radius = 0.5f;
        public Vector3 center { get => _center; set => _center = value; }
        public float radius { get => _radius; set => _radius = value; }
        /// <summary>
        /// The sphere enters the world transform as a cube with half-size r. Rotation therefore
        /// widens its world box to that of the rotated cube, and non-uniform scale stretches each
        /// axis separately. Unity instead scales the radius by the largest axis scale, so its
        /// sphere box does not change with rotation.
        /// </summary>
        internal override bool TryLocalBox(out Vector3 c, out Vector3 e) { float r = Math.Abs(_radius); c = _center; e = new Vector3(r, r, r); return true; }
    }

    public class CapsuleCollider : Collider
    {
        private Vector3 _center = Vector3.zero;
        private float _radius = 0.5f;
        private float _height = 2f;
        private int _direction = 1;
        public Vector3 center { get => _center; set => _center = value; }
        public float radius { get => _radius; set => _radius = value; }
        public float height { get => _height; set => _height = value; }
        /// 0 = X, 1 = Y, 2 = Z axis.
        public int direction { get => _direction; set => _direction = value; }
        internal override bool TryLocalBox(out Vector3 c, out Vector3 e)
        {
            float r = Math.Abs(_radius), h = Math.Max(r, Math.Abs(_height) * 0.5f);
            c = _center;
            e = new Vector3(_direction == 0 ? h : r, _direction == 1 ? h : r, _direction == 2 ? h : r);
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        private Mesh _sharedMesh;
        private bool _convex;
        public Mesh sharedMesh { get => _sharedMesh; set => _sharedMesh = value; }
        public bool convex { get => _convex; set => _convex = value; }
        internal override bool TryLocalBox(out Vector3 c, out Vector3 e)
        {
            c = Vector3.zero; e = Vector3.zero;
            if (!Object.Alive(_sharedMesh)) return false;
            Bounds b = _sharedMesh.bounds;
            c = b.center; e = b.extents;
            return true;
        }
    }

    public class Rigidbody : Component
    {
        private Vector3 _velocity = Vector3.zero, _angularVelocity = Vector3.zero;
        private bool _isKinematic, _useGravity = true, _sleeping;
        private float _mass = 1f, _drag, _angularDrag = 0.05f;
        private RigidbodyConstraints _constraints;
        private RigidbodyInterpolation _interpolation;
        private CollisionDetectionMode _collisionDetectionMode;

        public Vector3 velocity { get => _velocity; set { _velocity = value; _sleeping = false; } }
        public Vector3 angularVelocity { get => _angularVelocity; set { _angularVelocity = value; _sleeping = false; } }
        public bool isKinematic { get => _isKinematic; set => _isKinematic = value; }
        public bool useGravity { get => _useGravity; set => _useGravity = value; }
        public float mass { get => _mass; set => _mass = Math.Max(1e-7f, value); }
        public float drag { get => _drag; set => _drag = value; }
        public float angularDrag { get => _angularDrag; set => _angularDrag = value; }
        public RigidbodyConstraints constraints { get => _constraints; set => _constraints = value; }
        public RigidbodyInterpolation interpolation { get => _interpolation; set => _interpolation = value; }
        public CollisionDetectionMode collisionDetectionMode { get => _collisionDetectionMode; set => _collisionDetectionMode = value; }
        /// <summary>
        /// Reads and writes go straight to the transform in this stub. In Unity the body's position
        /// and its transform are only synced at physics steps.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>
        /// MovePosition and MoveRotation set the transform at once in this stub. Unity applies them
        /// during the next physics step and moves the body through the space in between.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        public void WakeUp() => _sleeping = false;
        public void Sleep() { _sleeping = true; _velocity = Vector3.zero; _angularVelocity = Vector3.zero; }
        public bool IsSleeping() => _sleeping;

        /// No simulation runs: a force only changes the held velocity, as one physics step of it would.
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (_isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: force = force * (Time.fixedDeltaTime / _mass); break;
                case ForceMode.Acceleration: force = force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: force = force / _mass; break;
            }
            velocity = _velocity + force;
        }
        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);

        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 from = explosionPosition - Vector3.up * upwardsModifier;
            Vector3 d = position - from;
            float dist = (position - explosionPosition).magnitude;
            if (explosionRadius > 0f && dist > explosionRadius) return;
            float scale = explosionRadius > 0f ? 1f - dist / explosionRadius : 1f;
            Vector3 dir = d.sqrMagnitude > 1e-12f ? d.normalized : Vector3.up;
            AddForce(dir * (explosionForce * scale), mode);
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// The nearest hit of RaycastAll.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit h in RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!found || h.distance < hitInfo.distance) { hitInfo = h; found = true; }
            return found;
        }

        /// Every collider box the ray enters within maxDistance (slab test); a box the ray starts inside is not hit.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits.ToArray();
            Vector3 dir = direction.normalized;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                Bounds b = c.bounds;
                if (!PhysicsMath.Slab(origin, dir, b.min, b.max, out float tEnter, out float tExit, out int axis, out float sign)) continue;
                // As in Unity, a ray that starts inside a collider does not detect it.
                if (tExit < 0f || tEnter > maxDistance || tEnter <= 0f) continue;
                hits.Add(new RaycastHit { point = origin + dir * tEnter, normal = PhysicsMath.Axis(axis, sign), distance = tEnter, collider = c });
            }
            return hits.ToArray();
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => WithinSphere(c.bounds, position, radius)).ToArray();

        /// Colliders whose box has a point within radius of position; the count is capped at the buffer length.
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null) return 0;
            int n = 0;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if (WithinSphere(c.bounds, position, radius)) results[n++] = c;
            }
            return n;
        }

        /// Sweeps the capsule's bounding box along direction; distance = how far it travels before touching a collider box.
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null || direction.sqrMagnitude < 1e-12f) return 0;
            Vector3 dir = direction.normalized;
            Vector3 r = new Vector3(Math.Abs(radius), Math.Abs(radius), Math.Abs(radius));
            Vector3 castMin = Vector3.Min(point1, point2) - r, castMax = Vector3.Max(point1, point2) + r;
            Vector3 castCenter = (castMin + castMax) * 0.5f, castExt = (castMax - castMin) * 0.5f;
            int n = 0;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                Bounds b = c.bounds;
                Vector3 bMin = b.min, bMax = b.max;
                // Sweeping a box against a box is a ray from the cast centre against the box grown by the cast's extents.
                if (!PhysicsMath.Slab(castCenter, dir, bMin - castExt, bMax + castExt, out float tEnter, out float tExit, out int axis, out float sign)) continue;
                if (tExit < 0f || tEnter > maxDistance) continue;
                var hit = new RaycastHit { collider = c };
                // For a box that already overlaps at the start, this stub reports the
                // least-penetration face as the normal and a clamped point on that face. Unity
                // also reports distance zero, but it sets the normal opposite to the sweep
                // direction and the point to the zero vector.
                if (tEnter <= 0f)
                {
                    // Overlapping at the start: the face of least penetration.
                    hit.distance = 0f;
                    PhysicsMath.LeastPenetration(castMin, castMax, bMin, bMax, out axis, out sign);
                }
                else hit.distance = tEnter;
                Vector3 moved = castCenter + dir * hit.distance;
                Vector3 p = PhysicsMath.Clamp(moved, bMin, bMax);
                p = PhysicsMath.With(p, axis, sign > 0f ? PhysicsMath.Get(bMax, axis) : PhysicsMath.Get(bMin, axis));
                hit.point = p;
                hit.normal = PhysicsMath.Axis(axis, sign);
                results[n++] = hit;
            }
            return n;
        }

        private static bool WithinSphere(Bounds b, Vector3 center, float radius)
            => (PhysicsMath.Clamp(center, b.min, b.max) - center).sqrMagnitude <= radius * radius;

        // Enabled colliders on active GameObjects that pass the layer mask and the trigger rule.
        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Object o in Object.s_live.ToArray())
            {
                if (!(o is Collider c) || !Object.Alive(c) || !c.enabled || c.gameObject == null || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && !triggers) continue;
                yield return c;
            }
        }
    }

    internal static class PhysicsMath
    {
        internal static float Get(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
        internal static Vector3 With(Vector3 v, int axis, float value) { if (axis == 0) v.x = value; else if (axis == 1) v.y = value; else v.z = value; return v; }
        internal static Vector3 Axis(int axis, float sign) => With(Vector3.zero, axis, sign);
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        internal static Vector3 Clamp(Vector3 p, Vector3 min, Vector3 max)
            => new Vector3(Math.Max(min.x, Math.Min(max.x, p.x)), Math.Max(min.y, Math.Min(max.y, p.y)), Math.Max(min.z, Math.Min(max.z, p.z)));

        internal static Bounds WorldBox(Matrix4x4 m, Vector3 c, Vector3 e)
        {
            Vector3 min = Vector3.zero, max = Vector3.zero;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = m.MultiplyPoint3x4(new Vector3(c.x + ((i & 1) != 0 ? e.x : -e.x), c.y + ((i & 2) != 0 ? e.y : -e.y), c.z + ((i & 4) != 0 ? e.z : -e.z)));
                if (i == 0) { min = p; max = p; } else { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }

        /// Ray/box slab test; axis and sign give the outward normal of the face entered.
        internal static bool Slab(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float tEnter, out float tExit, out int axis, out float sign)
        {
            tEnter = float.NegativeInfinity; tExit = float.PositiveInfinity; axis = 0; sign = 0f;
            for (int a = 0; a < 3; a++)
            {
                float oa = Get(o, a), da = Get(d, a), lo = Get(min, a), hi = Get(max, a);
                if (Math.Abs(da) < 1e-9f)
                {
                    if (oa < lo || oa > hi) return false;
                    continue;
                }
                float t1 = (lo - oa) / da, t2 = (hi - oa) / da;
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > tEnter) { tEnter = near; axis = a; sign = da > 0f ? -1f : 1f; }
                if (far < tExit) tExit = far;
                if (tEnter > tExit) return false;
            }
            if (float.IsNegativeInfinity(tEnter)) tEnter = 0f;
            return true;
        }

        internal static void LeastPenetration(Vector3 aMin, Vector3 aMax, Vector3 bMin, Vector3 bMax, out int axis, out float sign)
        {
            float best = float.PositiveInfinity; axis = 1; sign = 1f;
            for (int a = 0; a < 3; a++)
            {
                float up = Get(bMax, a) - Get(aMin, a), down = Get(aMax, a) - Get(bMin, a);
                if (up < best) { best = up; axis = a; sign = 1f; }
                if (down < best) { best = down; axis = a; sign = -1f; }
            }
        }
    }
}
