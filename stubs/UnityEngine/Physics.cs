// Stand-in for the engine's (UnityEngine) physics: colliders, queries over the enabled colliders of
// active objects, and a plain rigidbody step that moves a body and stops or slides it at solids.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point, normal;
        public float distance;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        private int cachedVersion = -1;
        private Bounds cachedBounds;
        protected Collider() { Physics.colliders.Add(this); }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds { get { if (cachedVersion != transform.WorldVersion || Changed) { cachedBounds = WorldBounds(); cachedVersion = transform.WorldVersion; } return cachedBounds; } }
        public Vector3 ClosestPoint(Vector3 position) => Closest(position);
        /// <summary>The nearest point of the shape; a point inside a solid shape is its own answer.</summary>
        internal abstract Vector3 Closest(Vector3 position);
        protected abstract Bounds WorldBounds();
        // Shape settings changed since the bounds were cached.
        protected bool shapeChanged = true;
        private bool Changed { get { bool c = shapeChanged; shapeChanged = false; return c; } }
        protected static Bounds Around(IEnumerable<Vector3> points)
        {
            bool first = true; var b = new Bounds();
            foreach (Vector3 p in points) { if (first) { b = new Bounds(p, Vector3.zero); first = false; } else b.Encapsulate(p); }
            return b;
        }
        protected float ScaleMax { get { Vector3 s = transform.lossyScale; return Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); } }
    }

    public sealed class BoxCollider : Collider
    {
        private Vector3 boxCenter, boxSize = Vector3.one;
        public Vector3 center { get => boxCenter; set { boxCenter = value; shapeChanged = true; } }
        public Vector3 size { get => boxSize; set { boxSize = value; shapeChanged = true; } }
        internal override Vector3 Closest(Vector3 position)
        {
            Vector3 p = transform.InverseTransformPoint(position) - boxCenter, h = boxSize * 0.5f;
            return transform.TransformPoint(boxCenter + new Vector3(Mathf.Clamp(p.x, -h.x, h.x), Mathf.Clamp(p.y, -h.y, h.y), Mathf.Clamp(p.z, -h.z, h.z)));
        }
        protected override Bounds WorldBounds()
        {
            var corners = new List<Vector3>();
            for (int i = 0; i < 8; i++) corners.Add(transform.TransformPoint(boxCenter + Vector3.Scale(boxSize * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return Around(corners);
        }
    }

    public sealed class SphereCollider : Collider
    {
        private Vector3 sphereCenter;
        private float sphereRadius = 0.5f;
        public Vector3 center { get => sphereCenter; set { sphereCenter = value; shapeChanged = true; } }
        public float radius { get => sphereRadius; set { sphereRadius = value; shapeChanged = true; } }
        internal Vector3 WorldCenter => transform.TransformPoint(sphereCenter);
        internal float WorldRadius => sphereRadius * ScaleMax;
        internal override Vector3 Closest(Vector3 position)
        {
            Vector3 c = WorldCenter, d = position - c;
            return d.magnitude <= WorldRadius ? position : c + d.normalized * WorldRadius;
        }
        protected override Bounds WorldBounds() => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));
    }

    public sealed class CapsuleCollider : Collider
    {
        private Vector3 capsuleCenter;
        private float capsuleRadius = 0.5f, capsuleHeight = 2f;
        private int axis = 1;
        public Vector3 center { get => capsuleCenter; set { capsuleCenter = value; shapeChanged = true; } }
        public float radius { get => capsuleRadius; set { capsuleRadius = value; shapeChanged = true; } }
        public float height { get => capsuleHeight; set { capsuleHeight = value; shapeChanged = true; } }
        public int direction { get => axis; set { axis = value; shapeChanged = true; } }
        private void Segment(out Vector3 a, out Vector3 b)
        {
            var offset = new Vector3(); offset[axis] = Mathf.Max(0f, capsuleHeight / 2f - capsuleRadius);
            a = transform.TransformPoint(capsuleCenter - offset); b = transform.TransformPoint(capsuleCenter + offset);
        }
        internal override Vector3 Closest(Vector3 position)
        {
            Segment(out Vector3 a, out Vector3 b);
            Vector3 ab = b - a; float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(position - a, ab) / ab.sqrMagnitude) : 0f;
            // The radius grows with the largest of all three scale axes, the capsule's own axis
            // included; Unity uses only the two axes across the capsule.
            Vector3 q = a + ab * t, d = position - q; float r = capsuleRadius * ScaleMax;
            return d.magnitude <= r ? position : q + d.normalized * r;
        }
        protected override Bounds WorldBounds()
        {
            Segment(out Vector3 a, out Vector3 b); float r = capsuleRadius * ScaleMax;
            return Around(new[] { a - Vector3.one * r, a + Vector3.one * r, b - Vector3.one * r, b + Vector3.one * r });
        }
    }

    /// <summary>A mesh collider is its triangles' surface; a point is only ever near it, never inside.</summary>
    public sealed class MeshCollider : Collider
    {
        private Mesh mesh;
        /// <summary>
        /// convex is never read in this stub, so a convex mesh is still only its triangle surface;
        /// Unity treats a convex mesh collider as the solid hull around its vertices.
        /// </summary>
        public bool convex;
        private Vector3[] world;
        private int[] indices;
        private int worldVersion = -1;
        public Mesh sharedMesh { get => mesh; set { mesh = value; shapeChanged = true; worldVersion = -1; } }
        private Vector3[] Points()
        {
            if (world == null || worldVersion != transform.WorldVersion)
            {
                Vector3[] local = mesh.vertices; world = new Vector3[local.Length];
                for (int i = 0; i < local.Length; i++) world[i] = transform.TransformPoint(local[i]);
                indices = mesh.triangles; worldVersion = transform.WorldVersion;
            }
            return world;
        }
        internal override Vector3 Closest(Vector3 position)
        {
            if (!mesh) return position + Vector3.one * float.MaxValue;
            Vector3[] p = Points(); Vector3 best = position; float nearest = float.MaxValue;
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                Vector3 q = Physics.ClosestOnTriangle(position, p[indices[i]], p[indices[i + 1]], p[indices[i + 2]]);
                float d = (q - position).sqrMagnitude; if (d < nearest) { nearest = d; best = q; }
            }
            return best;
        }
        protected override Bounds WorldBounds() => mesh ? Around(Points()) : new Bounds();
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public bool isKinematic, useGravity = true;
        public float linearDamping;
        /// <summary>
        /// Never read by this stub: Step sweeps each body's sphere along its move whatever the
        /// mode, whereas Unity's Discrete mode only tests the positions the body reaches.
        /// </summary>
        public CollisionDetectionMode collisionDetectionMode;
        internal Vector3 acceleration;
        public Rigidbody() { Physics.bodies.Add(this); }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            // There is no mass here, so Impulse acts exactly as VelocityChange and Force exactly
            // as Acceleration; Unity divides Force and Impulse by the body's mass.
            if (mode == ForceMode.VelocityChange || mode == ForceMode.Impulse) linearVelocity += force;
            else acceleration += force;
        }
    }

    public static class Physics
    {
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        private static readonly bool[,] ignored = new bool[32, 32];
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        public static bool GetIgnoreLayerCollision(int a, int b) => ignored[a, b];
        public static void IgnoreLayerCollision(int a, int b, bool ignore = true) { ignored[a, b] = ignore; ignored[b, a] = ignore; }

        private static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction query)
        {
            colliders.RemoveAll(c => c.destroyed);
            foreach (Collider c in colliders.ToArray())
                if (c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && query == QueryTriggerInteraction.Ignore) && c.gameObject.activeInHierarchy) yield return c;
        }
        private static bool Near(Bounds b, Vector3 p, float r) => new Bounds(p, Vector3.one * (2f * r)).Intersects(b);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int mask = -1, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (Collider c in Live(mask, query)) if (Near(c.bounds, position, radius) && Vector3.Distance(c.Closest(position), position) <= radius) found.Add(c);
            return found.ToArray();
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int mask = -1, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] found = OverlapSphere(position, radius, mask, query);
            int count = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, count);
            return count;
        }
        public static bool CheckSphere(Vector3 position, float radius, int mask = -1, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal) => OverlapSphere(position, radius, mask, query).Length > 0;

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int mask = -1, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            Quaternion inverse = Quaternion.Inverse(orientation);
            Vector3 InBox(Vector3 p)
            {
                Vector3 l = inverse * (p - center);
                return center + orientation * new Vector3(Mathf.Clamp(l.x, -halfExtents.x, halfExtents.x), Mathf.Clamp(l.y, -halfExtents.y, halfExtents.y), Mathf.Clamp(l.z, -halfExtents.z, halfExtents.z));
            }
            var found = new List<Collider>();
            float reach = halfExtents.magnitude;
            foreach (Collider c in Live(mask, query))
            {
                if (!Near(c.bounds, center, reach)) continue;
                // Alternating projections between two convex shapes meet where they touch; a mesh is
                // tested triangle by triangle through its nearest point to the box.
                Vector3 p = center;
                for (int i = 0; i < 24; i++)
                {
                    Vector3 q = c.Closest(p), next = InBox(q);
                    if ((next - q).sqrMagnitude < 1e-8f) { found.Add(c); break; }
                    p = next;
                }
            }
            return found.ToArray();
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int mask = -1, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            direction = direction.normalized;
            foreach (Collider c in Live(mask, query))
                if (count < results.Length && Cast(c, origin, radius, direction, maxDistance, out RaycastHit hit)) results[count++] = hit;
            return count;
        }

        /// <summary>Sphere tracing: steps by the free distance until the sphere touches the shape.</summary>
        internal static bool Cast(Collider c, Vector3 origin, float radius, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            // Colliders more than 1000 units along the cast fail the bounds test and are never hit
            // here, and the trace stops after 160 steps; Unity's cast reaches the full
            // maxDistance.
            float reach = Math.Min(maxDistance, 1000f);
            var swept = new Bounds(origin, Vector3.one * (2f * radius)); swept.Encapsulate(new Bounds(origin + direction * reach, Vector3.one * (2f * radius)));
            if (!swept.Intersects(c.bounds)) return false;
            float t = 0f;
            for (int i = 0; i < 160 && t <= maxDistance; i++)
            {
                Vector3 p = origin + direction * t, q = c.Closest(p);
                float d = Vector3.Distance(p, q);
                if (d <= radius + 1e-3f)
                {
                    hit = new RaycastHit { collider = c, point = q, distance = t, normal = d > 1e-5f ? (p - q) / d : -direction };
                    return true;
                }
                t += d - radius;
            }
            return false;
        }

        internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        /// <summary>
        /// One fixed step: forces and velocity move each free body; its sphere stops at a solid
        /// (a collider not moved by another free body) and slides along it.
        /// </summary>
        internal static void Step(float dt)
        {
            bodies.RemoveAll(b => b.destroyed);
            foreach (Rigidbody body in bodies.ToArray())
            {
                if (body.isKinematic || !body.gameObject.activeInHierarchy) continue;
                Vector3 v = body.linearVelocity + (body.acceleration + (body.useGravity ? gravity : Vector3.zero)) * dt;
                body.acceleration = Vector3.zero;
                v /= 1f + body.linearDamping * dt;
                // Unlike Unity's solver, a body collides only through its first enabled
                // non-trigger SphereCollider, so a body with only boxes, capsules or meshes passes
                // through everything; other non-kinematic bodies never block it, nothing it hits
                // is pushed, and mass plays no part.
                SphereCollider shape = null;
                foreach (SphereCollider s in body.GetComponentsInChildren<SphereCollider>()) if (s.enabled && !s.isTrigger) { shape = s; break; }
                Vector3 move = v * dt;
                if (shape)
                {
                    Vector3 start = shape.WorldCenter, centre = start; float r = shape.WorldRadius; int layer = body.gameObject.layer;
                    for (int pass = 0; pass < 3 && move.sqrMagnitude > 1e-12f; pass++)
                    {
                        float length = move.magnitude; Vector3 dir = move / length;
                        RaycastHit first = default; first.distance = float.MaxValue;
                        foreach (Collider c in Live(-1, QueryTriggerInteraction.Ignore))
                        {
                            Rigidbody other = c.attachedRigidbody;
                            if ((other && !other.isKinematic) || ignored[layer, c.gameObject.layer]) continue;
                            // A body already touching a solid may still move away from it.
                            if (Cast(c, centre, r, dir, length, out RaycastHit hit) && !(hit.distance == 0f && Vector3.Dot(hit.normal, dir) >= 0f) && hit.distance < first.distance) first = hit;
                        }
                        if (first.collider is null) { centre += move; break; }
                        centre += dir * Math.Max(0f, first.distance - 1e-3f);
                        Vector3 rest = move - dir * first.distance;
                        move = rest - first.normal * Math.Min(0f, Vector3.Dot(rest, first.normal));
                        // Only the part of the velocity that points into the surface is removed,
                        // with no friction and no bounce; Unity applies friction and bounciness
                        // from the colliders' physics materials.
                        v -= first.normal * Math.Min(0f, Vector3.Dot(v, first.normal));
                    }
                    move = centre - start;
                }
                body.linearVelocity = v;
                body.position += move;
            }
        }
    }
}
