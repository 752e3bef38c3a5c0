// Stand-in for the Unity engine's 2D physics queries. Plain geometry: every collider is an
// axis-aligned box (rotation is ignored), read live from its transform, so there is nothing to
// simulate or sync. Disabled colliders and those on inactive objects take no part. Not Unity: a
// plain replacement with the members the scripts call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Queries test axis-aligned boxes against one another, with no physics step. Each hit reports
    /// only its collider, distance and normal, while Unity's RaycastHit2D also gives point,
    /// fraction, centroid and more.
    /// </summary>
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }

    [Flags]
    public enum RigidbodyConstraints2D { None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezeRotation = 4 }

    public class Rigidbody2D : Component
    {
        public RigidbodyType2D bodyType { get; set; }
        public float gravityScale { get; set; } = 1f;
        public RigidbodyConstraints2D constraints { get; set; }
        public Vector2 linearVelocity { get; set; }

        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }
    }

    public struct ContactFilter2D
    {
        public bool useLayerMask, useTriggers;
        public LayerMask layerMask;

        public void SetLayerMask(LayerMask mask)
        {
            layerMask = mask;
            useLayerMask = true;
        }

        internal bool Accepts(Collider2D collider) =>
            (!useLayerMask || (layerMask.value & (1 << collider.gameObject.layer)) != 0) && (useTriggers || !collider.isTrigger);
    }

    public struct RaycastHit2D
    {
        public Collider2D collider;
        public float distance;
        public Vector2 normal;
    }

    public struct ColliderDistance2D
    {
        public bool isValid;
        public float distance;
        public Vector2 pointA, pointB, normal;
    }

    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new(transform.position, Vector3.zero);

        public int Cast(Vector2 direction, ContactFilter2D filter, RaycastHit2D[] results, float distance)
        {
            List<RaycastHit2D> hits = Physics2D.Sweep(this, bounds.center, bounds.extents, direction, distance, filter);
            int count = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, count);
            return count;
        }

        /// <summary>The caster's own object is never reported, siblings or not.</summary>
        public int Cast(Vector2 direction, ContactFilter2D filter, List<RaycastHit2D> results, float distance, bool ignoreSiblingColliders)
        {
            results.Clear();
            results.AddRange(Physics2D.Sweep(this, bounds.center, bounds.extents, direction, distance, filter));
            return results.Count;
        }

        /// <summary>Negative when the two overlap; the points are each box's closest point.</summary>
        public ColliderDistance2D Distance(Collider2D other)
        {
            Bounds a = bounds, b = other.bounds;
            float gapX = Math.Max(b.min.x - a.max.x, a.min.x - b.max.x), gapY = Math.Max(b.min.y - a.max.y, a.min.y - b.max.y);
            var result = new ColliderDistance2D { isValid = true };
            if (gapX > 0f || gapY > 0f)
            {
                result.distance = MathF.Sqrt(Math.Max(gapX, 0f) * Math.Max(gapX, 0f) + Math.Max(gapY, 0f) * Math.Max(gapY, 0f));
                (result.pointA.x, result.pointB.x) = Closest(a.min.x, a.max.x, b.min.x, b.max.x);
                (result.pointA.y, result.pointB.y) = Closest(a.min.y, a.max.y, b.min.y, b.max.y);
            }
            else
            {
                // Overlapping: the points lie across the axis of least penetration.
                bool alongX = gapX >= gapY;
                result.distance = alongX ? gapX : gapY;
                (result.pointA.x, result.pointB.x) = alongX ? Edges(a.center.x, a.min.x, a.max.x, b.center.x, b.min.x, b.max.x) : Closest(a.min.x, a.max.x, b.min.x, b.max.x);
                (result.pointA.y, result.pointB.y) = alongX ? Closest(a.min.y, a.max.y, b.min.y, b.max.y) : Edges(a.center.y, a.min.y, a.max.y, b.center.y, b.min.y, b.max.y);
            }
            result.normal = (result.pointB - result.pointA).normalized;
            return result;
        }

        private static (float, float) Closest(float aMin, float aMax, float bMin, float bMax) =>
            bMin > aMax ? (aMax, bMin) : aMin > bMax ? (aMin, bMax) : ((Math.Max(aMin, bMin) + Math.Min(aMax, bMax)) * 0.5f, (Math.Max(aMin, bMin) + Math.Min(aMax, bMax)) * 0.5f);

        private static (float, float) Edges(float aCenter, float aMin, float aMax, float bCenter, float bMin, float bMax) =>
            aCenter <= bCenter ? (aMax, bMin) : (aMin, bMax);

        /// <summary>A point inside the collider is returned as it is.</summary>
        public Vector2 ClosestPoint(Vector2 position)
        {
            Bounds box = bounds;
            return new Vector2(Mathf.Clamp(position.x, box.min.x, box.max.x), Mathf.Clamp(position.y, box.min.y, box.max.y));
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        public Vector2 offset { get; set; }

        public override Bounds bounds
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                return new Bounds(transform.TransformPoint(offset), new Vector3(size.x * Math.Abs(scale.x), size.y * Math.Abs(scale.y)));
            }
        }
    }

    public static class Physics2D
    {
        private static IEnumerable<Collider2D> Colliders(ContactFilter2D filter) =>
            Engine.Objects.Where(go => go.activeInHierarchy).SelectMany(go => go.components).OfType<Collider2D>()
                .Where(c => c.enabled && filter.Accepts(c));

        private static bool Overlaps(Bounds a, Vector2 min, Vector2 max) =>
            a.min.x < max.x && a.max.x > min.x && a.min.y < max.y && a.max.y > min.y;

        /// <summary>
        /// Sweeps a box (a ray when the extents are zero) and reports every collider it meets
        /// within the distance, nearest first; one it starts inside is met at distance 0.
        /// </summary>
        internal static List<RaycastHit2D> Sweep(Collider2D caster, Vector2 origin, Vector2 extents, Vector2 direction, float distance, ContactFilter2D filter)
        {
            var hits = new List<RaycastHit2D>();
            direction = direction.normalized;
            foreach (Collider2D collider in Colliders(filter))
            {
                if (caster != null && collider.gameObject == caster.gameObject) continue;
                Bounds box = collider.bounds;
                Vector2 min = (Vector2)box.min - extents, max = (Vector2)box.max + extents;
                if (!Enter(origin, direction, min, max, out float enter, out Vector2 normal) || enter > distance) continue;
                hits.Add(new RaycastHit2D { collider = collider, distance = enter, normal = normal });
            }
            return hits.OrderBy(h => h.distance).ToList();
        }

        private static bool Enter(Vector2 origin, Vector2 direction, Vector2 min, Vector2 max, out float enter, out Vector2 normal)
        {
            enter = float.NegativeInfinity;
            normal = Vector2.zero;
            float exit = float.PositiveInfinity;
            for (int axis = 0; axis < 2; axis++)
            {
                float o = axis == 0 ? origin.x : origin.y, d = axis == 0 ? direction.x : direction.y;
                float low = axis == 0 ? min.x : min.y, high = axis == 0 ? max.x : max.y;
                if (Math.Abs(d) < 1e-9f)
                {
                    // Moving along a face only touches it.
                    if (o <= low || o >= high) return false;
                    continue;
                }
                float near = Math.Min((low - o) / d, (high - o) / d), far = Math.Max((low - o) / d, (high - o) / d);
                if (near > enter)
                {
                    enter = near;
                    normal = axis == 0 ? new Vector2(-Math.Sign(d), 0f) : new Vector2(0f, -Math.Sign(d));
                }
                exit = Math.Min(exit, far);
            }
            if (enter >= exit || exit <= 0f) return false;
            if (enter < 0f)
            {
                // Starting inside: distance 0, the normal out of the nearest face.
                float left = origin.x - min.x, right = max.x - origin.x, down = origin.y - min.y, up = max.y - origin.y;
                float least = Math.Min(Math.Min(left, right), Math.Min(down, up));
                normal = least == left ? Vector2.left : least == right ? Vector2.right : least == down ? new Vector2(0f, -1f) : new Vector2(0f, 1f);
                enter = 0f;
            }
            return true;
        }

        /// <summary>
        /// The angle argument is ignored, so the box stays axis-aligned, while Unity rotates the
        /// queried box by that many degrees.
        /// </summary>
        public static int OverlapBox(Vector2 point, Vector2 size, float angle, ContactFilter2D filter, List<Collider2D> results)
        {
            results.Clear();
            results.AddRange(Colliders(filter).Where(c => Overlaps(c.bounds, point - size * 0.5f, point + size * 0.5f)));
            return results.Count;
        }

        /// <summary>
        /// Triggers are always included here, while Unity includes them only when
        /// Physics2D.queriesHitTriggers is set.
        /// </summary>
        public static Collider2D OverlapCircle(Vector2 point, float radius, int layerMask)
        {
            var filter = new ContactFilter2D { useTriggers = true };
            filter.SetLayerMask(layerMask);
            return Colliders(filter).FirstOrDefault(c => (c.ClosestPoint(point) - point).sqrMagnitude < radius * radius);
        }

        public static int Raycast(Vector2 origin, Vector2 direction, ContactFilter2D filter, List<RaycastHit2D> results, float distance)
        {
            results.Clear();
            results.AddRange(Sweep(null, origin, Vector2.zero, direction, distance, filter));
            return results.Count;
        }

        public static int Linecast(Vector2 start, Vector2 end, ContactFilter2D filter, List<RaycastHit2D> results) =>
            Raycast(start, end - start, filter, results, (end - start).magnitude);

        /// <summary>Colliders read their transforms live, so there is nothing to push.</summary>
        public static void SyncTransforms() { }
    }
}
