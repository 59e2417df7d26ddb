// Stand-in for Unity's physics queries: ray casts really run against the live colliders (oriented
// boxes, and a terrain's flat surface), honouring layer masks and trigger rules. No simulation.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public abstract Bounds bounds { get; }

        /// <summary>Casts against this collider alone; a ray starting inside it does not hit.</summary>
        public abstract bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 min = Vector3.one * float.MaxValue, max = Vector3.one * float.MinValue;
                for (int i = 0; i < 8; i++)
                {
                    var corner = transform.TransformPoint(center + Vector3.Scale(size * 0.5f,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    min = new Vector3(Mathf.Min(min.x, corner.x), Mathf.Min(min.y, corner.y), Mathf.Min(min.z, corner.z));
                    max = new Vector3(Mathf.Max(max.x, corner.x), Mathf.Max(max.y, corner.y), Mathf.Max(max.z, corner.z));
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            var s = transform.lossyScale;
            var inv = Quaternion.Inverse(transform.rotation);
            Vector3 Local(Vector3 v) { v = inv * v; return new Vector3(v.x / s.x, v.y / s.y, v.z / s.z); }
            float[] o = Xyz(Local(ray.origin - transform.position) - center), d = Xyz(Local(ray.direction)), h = Xyz(size * 0.5f);
            float enter = float.MinValue, exit = float.MaxValue;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    if (Mathf.Abs(o[i]) > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; axis = i; }
                exit = Mathf.Min(exit, t2);
            }
            if (axis < 0 || enter > exit || enter < 0f || enter > maxDistance) return false;
            var n = new float[3];
            n[axis] = d[axis] > 0f ? -1f : 1f;
            hitInfo = new RaycastHit
            {
                point = ray.GetPoint(enter),
                normal = (transform.rotation * new Vector3(n[0] / s.x, n[1] / s.y, n[2] / s.z)).normalized,
                distance = enter,
                collider = this
            };
            return true;
        }

        private static float[] Xyz(Vector3 v) => [v.x, v.y, v.z];
    }

    /// <summary>The surface of the Terrain on the same object, hit from above.</summary>
    public sealed class TerrainCollider : Collider
    {
        private float SurfaceY(Vector3 p) => transform.position.y + GetComponent<Terrain>().SampleHeight(p);

        public override Bounds bounds => new(new Vector3(0f, SurfaceY(Vector3.zero), 0f), new Vector3(1e6f, 0f, 1e6f));

        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (ray.direction.y >= 0f) return false;
            float t = (SurfaceY(ray.origin) - ray.origin.y) / ray.direction.y;
            if (t < 0f || t > maxDistance) return false;
            hitInfo = new RaycastHit { point = ray.GetPoint(t), normal = Vector3.up, distance = t, collider = this };
            return true;
        }
    }

    /// <summary>A flat terrain whose surface lies flatHeight above its object.</summary>
    public sealed class Terrain : Behaviour
    {
        public float flatHeight;

        /// <summary>Height of the surface at a world point, relative to the terrain's object.</summary>
        public float SampleHeight(Vector3 worldPosition) => flatHeight;
    }

    public static class LayerMask
    {
        /// <summary>
        /// Only these built-in names resolve, so a layer name defined by the project gives -1 here,
        /// while Unity returns that layer's index.
        /// </summary>
        private static readonly string[] _builtIn = ["Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI"];
        public static int NameToLayer(string layerName) => layerName == "" ? -1 : System.Array.IndexOf(_builtIn, layerName);
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>Every hit, in no particular order (as in Unity).</summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (var col in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!col.enabled || (layerMask & (1 << col.gameObject.layer)) == 0) continue;
                // UseGlobal always hits triggers here, while Unity decides it from
                // Physics.queriesHitTriggers.
                if (col.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (col.Raycast(ray, out var hit, maxDistance)) hits.Add(hit);
            }
            return hits.ToArray();
        }
    }
}
