// Stand-in for UnityEngine.Physics (3D): Raycast and OverlapSphere answered from the colliders of the
// loaded scenes (each collider's ClosestPoint, see Colliders.cs), RaycastHit, QueryTriggerInteraction,
// and the trigger messages OnTriggerEnter/OnTriggerStay/OnTriggerExit(Collider) sent once a frame, before
// the frame's scripts run, to the objects of a trigger and the collider it overlaps when either of them
// has a Rigidbody (Unity's rule). As in Unity, no exit is sent when a collider is disabled or destroyed,
// and a ray that starts inside a collider does not hit it. Nothing moves by physics: no gravity, no forces.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public partial struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static bool queriesHitTriggers { get; set; } = true;

        private const float Skin = 1e-4f;
        private static readonly HashSet<(Collider, Collider)> s_touching = new HashSet<(Collider, Collider)>();
        private static bool s_installed;

        /// <summary>Hooks the trigger step into the frame loop (once, on the first collider made).</summary>
        internal static void Install()
        {
            if (s_installed) return;
            s_installed = true;
            Engine.FrameStarted += StepTriggers;
            Engine.Resetting += () => { s_touching.Clear(); queriesHitTriggers = true; };
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
            {
                if (!March(c, ray, Mathf.Min(maxDistance, found ? hitInfo.distance : maxDistance), out float distance)) continue;
                var point = ray.GetPoint(distance);
                var outside = ray.GetPoint(distance - 10f * Skin);
                hitInfo = new RaycastHit { collider = c, point = point, distance = distance, normal = (outside - c.ClosestPoint(outside)).normalized };
                found = true;
            }
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var result = new List<Collider>();
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
                if ((c.ClosestPoint(position) - position).magnitude <= radius) result.Add(c);
            return result.ToArray();
        }

        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var o in Object.FindAll(typeof(Collider), false))
            {
                var c = (Collider)o;
                if (!c.enabled || (c.isTrigger && !triggers) || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                yield return c;
            }
        }

        /// <summary>
        /// Walks the ray by the distance to the collider (never past its surface, as the shapes are convex) until
        /// it touches; false when it starts inside, passes by or touches beyond maxDistance.
        /// </summary>
        private static bool March(Collider c, Ray ray, float maxDistance, out float distance)
        {
            distance = 0f;
            if ((c.ClosestPoint(ray.origin) - ray.origin).magnitude <= Skin) return false;
            for (int i = 0; i < 256 && distance <= maxDistance; i++)
            {
                var p = ray.GetPoint(distance);
                var toSurface = c.ClosestPoint(p) - p;
                float gap = toSurface.magnitude;
                if (gap <= Skin) return true;
                if (Vector3.Dot(toSurface, ray.direction) <= 0f) return false; // moving away from it
                distance += gap;
            }
            return false;
        }

        /// <summary>Whether two convex colliders share a point: alternating closest points meet.</summary>
        internal static bool Overlap(Collider a, Collider b)
        {
            var p = a.bounds.center;
            for (int i = 0; i < 64; i++)
            {
                var q = b.ClosestPoint(p);
                var next = a.ClosestPoint(q);
                if ((next - q).magnitude <= 1e-3f) return true;
                if ((next - p).magnitude <= 1e-6f) return false; // settled apart
                p = next;
            }
            return false;
        }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 <= 0f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
        }

        // ---- trigger messages ----
        private static void StepTriggers()
        {
            var all = new List<Collider>();
            foreach (var o in Object.FindAll(typeof(Collider), false))
                if (((Collider)o).enabled) all.Add((Collider)o);

            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < all.Count; i++)
                for (int j = i + 1; j < all.Count; j++)
                {
                    Collider a = all[i], b = all[j];
                    if (!a.isTrigger && !b.isTrigger) continue;
                    Rigidbody ra = a.attachedRigidbody, rb = b.attachedRigidbody;
                    if ((ra == null && rb == null) || (ra != null && ra == rb)) continue;
                    if (Overlap(a, b)) now.Add((a, b));
                }

            foreach (var pair in now)
            {
                string message = s_touching.Contains(pair) ? "OnTriggerStay" : "OnTriggerEnter";
                Send(pair.Item1, pair.Item2, message);
                Send(pair.Item2, pair.Item1, message);
            }
            foreach (var pair in s_touching)
            {
                if (now.Contains(pair) || !pair.Item1.Queryable || !pair.Item2.Queryable) continue;
                Send(pair.Item1, pair.Item2, "OnTriggerExit");
                Send(pair.Item2, pair.Item1, "OnTriggerExit");
            }
            s_touching.Clear();
            s_touching.UnionWith(now);
        }

        /// <summary>The message to the scripts of the collider's object and of its Rigidbody's object.</summary>
        private static void Send(Collider self, Collider other, string message)
        {
            if (!self.Queryable) return;
            var targets = new List<GameObject> { self.gameObject };
            var body = self.attachedRigidbody;
            if (body != null && body.gameObject != self.gameObject) targets.Add(body.gameObject);
            foreach (var go in targets)
                foreach (var script in go.GetComponents<MonoBehaviour>())
                {
                    var m = script.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Collider) }, null);
                    if (m == null) continue;
                    try { m.Invoke(script, BindingFlags.DoNotWrapExceptions, null, new object[] { other }, null); }
                    catch (Exception e) { Debug.LogException(e); }
                }
        }
    }

    public partial class Camera
    {
        /// <summary>The screen point (pixels, origin bottom-left; z = depth in front of the camera) of a world point.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float nx, ny;
            if (orthographic) { nx = local.x / (orthographicSize * aspect); ny = local.y / orthographicSize; }
            else
            {
                float halfHeight = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                nx = local.x / (local.z * halfHeight * aspect);
                ny = local.y / (local.z * halfHeight);
            }
            return new Vector3((nx + 1f) * 0.5f * Screen.width, (ny + 1f) * 0.5f * Screen.height, local.z);
        }
    }

    public static partial class Engine
    {
        /// <summary>
        /// A click on a world object (one with a collider and no RectTransform): the mouse button goes down where
        /// the main camera sees the middle of its collider, for the scripts that raycast from the mouse.
        /// </summary>
        private static bool ClickWorld(GameObject target)
        {
            if (target.transform is RectTransform || !target.activeInHierarchy) return false;
            var collider = target.GetComponentInChildren<Collider>();
            var camera = Camera.main;
            if (collider == null || !collider.enabled || camera == null) return false;
            var screen = camera.WorldToScreenPoint(collider.bounds.center);
            if (screen.z <= 0f) return false;
            MouseClick(screen);
            return true;
        }
    }
}
