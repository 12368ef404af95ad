// Stand-in for UnityEngine's 3D colliders (Collider, BoxCollider, CapsuleCollider) and
// Rigidbody. Each shape answers ClosestPoint from its transform (position, rotation, lossy scale), which
// is all that the queries and trigger checks in Physics.cs need. The Rigidbody is not simulated: it only
// marks the object whose colliders take part in trigger messages, as Unity requires.
using System;

namespace UnityEngine
{
    public abstract partial class Collider : Component
    {
        static Collider() => Physics.Install();

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>();

        /// <summary>The world point of the collider closest to point; point itself when inside.</summary>
        public abstract Vector3 ClosestPoint(Vector3 point);

        /// <summary>The world-axis box around the collider.</summary>
        public abstract Bounds bounds { get; }

        internal bool Queryable => Object.IsAlive(this) && enabled && gameObject.activeInHierarchy;

        /// <summary>The box around the world points of a local box, as Unity's bounds.</summary>
        internal Bounds WorldBounds(Vector3 localCenter, Vector3 localSize)
        {
            var b = new Bounds(transform.TransformPoint(localCenter), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
                b.Encapsulate(transform.TransformPoint(localCenter + Vector3.Scale(corner, localSize)));
            }
            return b;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Vector3 ClosestPoint(Vector3 point)
        {
            var local = transform.InverseTransformPoint(point) - center;
            var half = size * 0.5f;
            var clamped = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            return clamped == local ? point : transform.TransformPoint(clamped + center);
        }

        public override Bounds bounds => WorldBounds(center, size);
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis of the capsule: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        /// <summary>The world segment the capsule is drawn around, and its world radius.</summary>
        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            var abs = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            float axisScale = abs[direction];
            float radiusScale = Mathf.Max(abs[(direction + 1) % 3], abs[(direction + 2) % 3]);
            r = radius * radiusScale;
            float half = Mathf.Max(height * axisScale * 0.5f - r, 0f);
            var axis = Vector3.zero;
            axis[direction] = 1f;
            var c = transform.TransformPoint(center);
            var dir = (transform.rotation * axis).normalized;
            a = c - dir * half;
            b = c + dir * half;
        }

        public override Vector3 ClosestPoint(Vector3 point)
        {
            Segment(out var a, out var b, out var r);
            var q = Physics.ClosestOnSegment(a, b, point);
            var d = point - q;
            return d.magnitude <= r ? point : q + d.normalized * r;
        }

        public override Bounds bounds
        {
            get
            {
                Segment(out var a, out var b, out var r);
                var box = new Bounds(a, Vector3.one * (2f * r));
                box.Encapsulate(a - Vector3.one * r);
                box.Encapsulate(a + Vector3.one * r);
                box.Encapsulate(b - Vector3.one * r);
                box.Encapsulate(b + Vector3.one * r);
                return box;
            }
        }
    }

    public partial class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
    }
}
