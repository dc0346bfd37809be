// Stand-in for the Unity engine's navigation module (UnityEngine.AI: NavMesh, NavMeshHit, NavMeshPath), written for this project.
// The stand-in game registers walkable areas as axis-aligned floor boxes; the top face of each box is walkable.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public sealed class NavMeshPath
    {
        private Vector3[] _corners = new Vector3[0];
        public NavMeshPath() { status = NavMeshPathStatus.PathInvalid; }
        public NavMeshPathStatus status { get; internal set; }
        public Vector3[] corners => (Vector3[])_corners.Clone();
        public int GetCornersNonAlloc(Vector3[] results)
        {
            int n = Math.Min(results.Length, _corners.Length);
            Array.Copy(_corners, results, n);
            return n;
        }
        public void ClearCorners() { _corners = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
        internal void Set(NavMeshPathStatus s, params Vector3[] c) { status = s; _corners = c; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        private const int WalkableMask = 1;
        /// How far an end of CalculatePath may lie from a walkable surface and still count as on the mesh.
        public const float PathEndTolerance = 2f;
        /// Areas connect when their top faces are within this gap in x and z, and this far apart in height.
        private const float ConnectGap = 0.5f, ConnectStep = 0.5f;

        private static readonly List<Bounds> s_areas = new List<Bounds>();
        private static int[] s_component;

        /// The stand-in game's level registers a floor box; its top face (y = max.y) is walkable.
        public static void AddWalkableArea(Bounds area) { s_areas.Add(area); s_component = null; }
        public static void Clear() { s_areas.Clear(); s_component = null; }

        /// The nearest point on any walkable top face within maxDistance (3D distance).
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            if ((areaMask & WalkableMask) == 0 || Nearest(sourcePosition, maxDistance, -1, out Vector3 p, out float d) < 0)
            {
                float inf = float.PositiveInfinity;
                hit = new NavMeshHit { position = new Vector3(inf, inf, inf), distance = inf };
                return false;
            }
            hit = new NavMeshHit { position = p, normal = Vector3.up, distance = d, mask = WalkableMask, hit = true };
            return true;
        }

        /// Complete when both ends lie on connected areas (corners = both ends on the mesh); partial when the target lies on an
        /// unconnected area (corners end at the reachable point nearest the target); invalid when either end is off the mesh.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            int src = Nearest(sourcePosition, PathEndTolerance, -1, out Vector3 from, out _);
            if (src < 0 || (areaMask & WalkableMask) == 0) { path.Set(NavMeshPathStatus.PathInvalid); return false; }
            int group = Components()[src];
            if (Nearest(targetPosition, PathEndTolerance, group, out Vector3 to, out _) >= 0)
            {
                path.Set(NavMeshPathStatus.PathComplete, from, to);
                return true;
            }
            if (Nearest(targetPosition, PathEndTolerance, -1, out _, out _) < 0) { path.Set(NavMeshPathStatus.PathInvalid); return false; }
            Nearest(targetPosition, float.PositiveInfinity, group, out Vector3 closest, out _);
            path.Set(NavMeshPathStatus.PathPartial, from, closest);
            return true;
        }

        // Index of the area whose top face is nearest to p within maxDistance (only areas of the given component when >= 0).
        private static int Nearest(Vector3 p, float maxDistance, int component, out Vector3 point, out float distance)
        {
            int best = -1; point = p; distance = float.PositiveInfinity;
            int[] comp = component >= 0 ? Components() : null;
            for (int i = 0; i < s_areas.Count; i++)
            {
                if (comp != null && comp[i] != component) continue;
                Bounds a = s_areas[i];
                Vector3 min = a.min, max = a.max;
                var q = new Vector3(Math.Max(min.x, Math.Min(max.x, p.x)), max.y, Math.Max(min.z, Math.Min(max.z, p.z)));
                float d = (q - p).magnitude;
                if (d <= maxDistance && d < distance) { best = i; point = q; distance = d; }
            }
            return best;
        }

        // Connected groups of areas (transitive), cached until the areas change.
        private static int[] Components()
        {
            if (s_component != null && s_component.Length == s_areas.Count) return s_component;
            int n = s_areas.Count;
            var comp = new int[n];
            for (int i = 0; i < n; i++) comp[i] = -1;
            int next = 0;
            for (int i = 0; i < n; i++)
            {
                if (comp[i] >= 0) continue;
                var stack = new Stack<int>();
                comp[i] = next; stack.Push(i);
                while (stack.Count > 0)
                {
                    int a = stack.Pop();
                    for (int b = 0; b < n; b++)
                        if (comp[b] < 0 && Touch(s_areas[a], s_areas[b])) { comp[b] = next; stack.Push(b); }
                }
                next++;
            }
            return s_component = comp;
        }

        private static bool Touch(Bounds a, Bounds b)
        {
            Vector3 amin = a.min, amax = a.max, bmin = b.min, bmax = b.max;
            float gapX = Math.Max(0f, Math.Max(bmin.x - amax.x, amin.x - bmax.x));
            float gapZ = Math.Max(0f, Math.Max(bmin.z - amax.z, amin.z - bmax.z));
            return gapX <= ConnectGap && gapZ <= ConnectGap && Math.Abs(amax.y - bmax.y) <= ConnectStep;
        }
    }
}
