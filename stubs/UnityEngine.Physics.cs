// Stand-in for UnityEngine's physics: colliders with their shapes and world bounds, rigidbodies as data,
// physics materials, and trigger messages (OnTriggerEnter/OnTriggerExit) when a body's collider comes
// to overlap a trigger or leaves it. No forces are simulated.
using System;
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
    public class Collider : Component
    {
        public Collider(IntPtr pointer) : base(pointer) { }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public PhysicsMaterial material { get => sharedMaterial; set => sharedMaterial = value; }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Rigidbody body = t.GetComponent<Rigidbody>();
                    if (body != null) return body;
                }
                return null;
            }
        }

        /// <summary>The shape in the object's own space, as a box.</summary>
        internal virtual Bounds LocalShape => new Bounds(Vector3.zero, Vector3.one);

        public Bounds bounds
        {
            get
            {
                Bounds local = LocalShape;
                Matrix4x4 m = transform.localToWorldMatrix;
                Bounds world = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + new Vector3(
                        (i & 1) == 0 ? -local.extents.x : local.extents.x,
                        (i & 2) == 0 ? -local.extents.y : local.extents.y,
                        (i & 4) == 0 ? -local.extents.z : local.extents.z);
                    world.Encapsulate(m.MultiplyPoint3x4(corner));
                }
                return world;
            }
        }

        /// <summary>The point itself when it is inside the shape, else the nearest point of the shape.</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            // The point is clamped to the shape's local box, so for a sphere or a capsule it lands
            // on a box corner or face, where Unity uses the real shape.
            Vector3 local = transform.InverseTransformPoint(position);
            Bounds shape = LocalShape;
            Vector3 min = shape.min, max = shape.max;
            Vector3 clamped = new Vector3(Mathf.Clamp(local.x, min.x, max.x), Mathf.Clamp(local.y, min.y, max.y), Mathf.Clamp(local.z, min.z, max.z));
            return clamped == local ? position : transform.TransformPoint(clamped);
        }
    }

    public class BoxCollider : Collider
    {
        public BoxCollider(IntPtr pointer) : base(pointer) { }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalShape => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public SphereCollider(IntPtr pointer) : base(pointer) { }
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalShape => new Bounds(center, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public CapsuleCollider(IntPtr pointer) : base(pointer) { }
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override Bounds LocalShape => new Bounds(center, new Vector3(radius * 2f, height, radius * 2f));
    }

    public class MeshCollider : Collider
    {
        public MeshCollider(IntPtr pointer) : base(pointer) { }
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalShape => sharedMesh != null ? sharedMesh.bounds : base.LocalShape;
    }

    public class Rigidbody : Component
    {
        public Rigidbody(IntPtr pointer) : base(pointer) { }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        /// <summary>
        /// Unlike Unity, force is not scaled by the fixed time step: Force and Impulse both add
        /// force divided by mass at once, and Acceleration does the same even though Unity ignores
        /// mass for it. Only VelocityChange adds the force unchanged. The mass is held to at least
        /// 0.0001, so a mass of 0 does not divide by zero.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) =>
            linearVelocity += mode == ForceMode.VelocityChange ? force : force / Mathf.Max(mass, 0.0001f);
    }

    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }


    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial(IntPtr pointer) : base(pointer) { }
        public PhysicsMaterial() : base(IntPtr.Zero) { }
        public PhysicsMaterial(string name) : base(IntPtr.Zero) { this.name = name; }
    }
}

namespace StandIn
{
    using UnityEngine;

    /// <summary>Sends trigger messages when a collider with a body starts or stops overlapping a trigger.</summary>
    internal static class Triggers
    {
        private static readonly HashSet<(Collider trigger, Collider other)> touching = new();

        private static bool Live(Collider c) => c != null && c.enabled && c.gameObject.activeInHierarchy && c.gameObject.scene.IsValid();

        internal static void Step()
        {
            var triggers = new List<Collider>();
            var bodies = new List<Collider>();
            foreach (UnityEngine.Object o in Engine.Objects(typeof(Collider)))
            {
                var c = (Collider)o;
                if (!Live(c)) continue;
                if (c.isTrigger) triggers.Add(c);
                if (c.attachedRigidbody != null) bodies.Add(c);
            }

            var now = new HashSet<(Collider, Collider)>();
            foreach (Collider trigger in triggers)
            {
                // Overlap is tested between world-aligned boxes, unlike Unity, which tests the
                // real shapes. Rotated or round colliders can therefore count as touching when
                // Unity would report no contact.
                Bounds area = trigger.bounds;
                foreach (Collider body in bodies)
                    if (body != trigger && body.attachedRigidbody != trigger.attachedRigidbody && area.Intersects(body.bounds))
                        now.Add((trigger, body));
            }

            foreach (var pair in now)
                if (touching.Add(pair)) Send(pair, "OnTriggerEnter");
            foreach (var pair in new List<(Collider, Collider)>(touching))
                if (!now.Contains(pair))
                {
                    touching.Remove(pair);
                    if (Live(pair.Item1) && Live(pair.Item2)) Send(pair, "OnTriggerExit");
                }
        }

        private static void Send((Collider trigger, Collider other) pair, string message)
        {
            Engine.SendTrigger(pair.trigger, message, pair.other);
            Rigidbody body = pair.other.attachedRigidbody;
            Engine.SendTrigger(body != null ? body : pair.other, message, pair.trigger);
        }
    }
}
