// Stand-in for the host engine's physics queries: rays and line checks against box colliders
// placed in the world. There is no simulation; nothing moves by itself.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Rigidbody : Component { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    /// <summary>A box of the given size around center, in the object's own space.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // Slab test in local space, where a ray keeps its parameter t. A ray that starts inside the
        // box does not hit it.
        internal bool Intersect(Vector3 wo, Vector3 wd, out float t, out Vector3 normal)
        {
            Vector3 o = transform.InverseTransformPoint(wo), d = transform.InverseTransformVector(wd);
            float[] oa = { o.x, o.y, o.z }, da = { d.x, d.y, d.z };
            float[] lo = { center.x - size.x / 2, center.y - size.y / 2, center.z - size.z / 2 };
            float[] hi = { center.x + size.x / 2, center.y + size.y / 2, center.z + size.z / 2 };
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0;
            normal = Vector3.zero;
            t = 0;
            for (int i = 0; i < 3; i++)
            {
                if (System.Math.Abs(da[i]) < 1e-9f) { if (oa[i] < lo[i] || oa[i] > hi[i]) return false; continue; }
                float t1 = (lo[i] - oa[i]) / da[i], t2 = (hi[i] - oa[i]) / da[i];
                float near = System.Math.Min(t1, t2), far = System.Math.Max(t1, t2);
                if (near > tmin) { tmin = near; axis = i; sign = da[i] > 0 ? -1 : 1; }
                tmax = System.Math.Min(tmax, far);
            }
            if (axis < 0 || tmin > tmax || tmin < 0) return false;
            t = tmin;
            Vector3 s = transform.lossyScale;
            var n = new Vector3(axis == 0 ? sign / s.x : 0, axis == 1 ? sign / s.y : 0, axis == 2 ? sign / s.z : 0);
            normal = (transform.rotation * n).normalized;
            return true;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        // Every hit along origin + t*dir for t in (0, maxT], nearest first; distance is t*|dir|.
        private static IEnumerable<RaycastHit> Hits(Vector3 origin, Vector3 dir, float maxT, int mask)
        {
            var hits = new List<RaycastHit>();
            foreach (var g in World.objects.Where(g => g.alive && (mask & (1 << g.layer)) != 0))
                foreach (var box in g.comps.OfType<BoxCollider>().Where(b => b.alive && b.enabled))
                    if (box.Intersect(origin, dir, out float t, out Vector3 n) && t <= maxT)
                        hits.Add(new RaycastHit { point = origin + dir * t, normal = n, distance = t * dir.magnitude, collider = box });
            return hits.OrderBy(h => h.distance);
        }

        /// <summary>
        /// The QueryTriggerInteraction argument q is ignored, and only BoxCollider components are
        /// tested; Unity uses q to decide whether trigger colliders can be hit.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = Hits(origin, direction.normalized, maxDistance, layerMask).FirstOrDefault();
            return hitInfo.collider != null;
        }

        /// <summary>
        /// Hits come back sorted nearest first in this stub, whereas Unity returns RaycastAll
        /// results in no guaranteed order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Hits(origin, direction.normalized, maxDistance, layerMask).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = Hits(start, end - start, 1f, layerMask).FirstOrDefault();
            return hitInfo.collider != null;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q) =>
            Linecast(start, end, out _, layerMask, q);
    }
}
