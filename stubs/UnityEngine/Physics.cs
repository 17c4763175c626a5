// Stand-in for the Unity engine: colliders, layer masks and physics queries (no simulation).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Whether a query reports trigger colliders; UseGlobal follows <see cref="Physics.queriesHitTriggers"/>.</summary>
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    /// <summary>Layer masks over one fixed table of layer names.</summary>
    public struct LayerMask
    {
        /// <summary>
        /// The layer names here are a fixed table built once. Unity instead reads them from the
        /// project's Tags and Layers settings. Slots that are never filled hold an empty string,
        /// which NameToLayer never matches because it returns -1 for empty names before searching.
        /// </summary>
        private static readonly string[] s_layerNames = BuildLayerTable();

        /// <summary>Mask with the bits of the named layers; unknown names are ignored.</summary>
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }

        /// <summary>Index of the named layer, or -1.</summary>
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName))
            {
                return -1;
            }
            return Array.IndexOf(s_layerNames, layerName);
        }

        private static string[] BuildLayerTable()
        {
            string[] names = new string[32];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = "";
            }
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            string[] custom =
            {
                "character", "piece", "piece_nonsolid", "terrain", "static_solid", "item", "Default_small", "vehicle",
                "character_net", "character_ghost", "hitbox", "ragdoll", "viewblock", "WaterVolume", "Hidden", "smoke",
                "character_noenv", "skybox", "effect",
            };
            for (int i = 0; i < custom.Length; i++)
            {
                names[8 + i] = custom[i];
            }
            return names;
        }
    }

    /// <summary>
    /// A collision shape on a GameObject. Queries skip disabled colliders and colliders on inactive or prefab-asset objects.
    /// Box and sphere are exact; capsule and mesh act as their world bounds.
    /// </summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The Rigidbody on this object or the nearest parent that has one.</summary>
        public Rigidbody attachedRigidbody => m_gameObject != null ? m_gameObject.GetComponentInParent<Rigidbody>(true) : null;

        /// <summary>World-space axis-aligned box around the shape; an empty box at the origin on an inactive object.</summary>
        public Bounds bounds
        {
            get
            {
                // Here only an inactive object gives the empty box, and a disabled collider still
                // reports its full bounds. Unity also returns empty bounds when the collider
                // itself is disabled.
                if (!m_gameObject.activeInHierarchy)
                {
                    return default;
                }
                if (this is SphereCollider sphere)
                {
                    sphere.GetWorldSphere(out Vector3 center, out float radius);
                    return new Bounds(center, Vector3.one * (radius * 2f));
                }
                GetLocalBox(out Vector3 localCenter, out Vector3 localSize);
                return WorldBox(transform, localCenter, localSize);
            }
        }

        /// <summary>The point of the shape nearest to <paramref name="position"/>; a point inside returns itself.</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            Shape shape = GetShape();
            return shape.isSphere ? ClosestOnSphere(shape, position) : ClosestOnBox(shape, position);
        }

        /// <summary>Casts against this collider alone.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            return RaycastShape(ray.origin, ray.direction, maxDistance, out hitInfo);
        }

        /// <summary>Local-space box of box-like shapes (capsules and meshes use it for their bounds).</summary>
        internal virtual void GetLocalBox(out Vector3 center, out Vector3 size)
        {
            center = Vector3.zero;
            size = Vector3.zero;
        }

        internal struct Shape
        {
            public bool isSphere;
            public Vector3 center;
            public Quaternion rotation;
            public Vector3 half;
            public float radius;
        }

        /// <summary>World shape used by queries: a sphere, or an oriented box (axis-aligned bounds for capsule and mesh).</summary>
        internal Shape GetShape()
        {
            if (this is SphereCollider sphere)
            {
                sphere.GetWorldSphere(out Vector3 center, out float radius);
                return new Shape { isSphere = true, center = center, radius = radius, rotation = Quaternion.identity };
            }
            GetLocalBox(out Vector3 localCenter, out Vector3 localSize);
            if (this is BoxCollider)
            {
                Transform t = transform;
                Vector3 half = Vector3.Scale(localSize * 0.5f, t.lossyScale);
                return new Shape
                {
                    center = t.TransformPoint(localCenter),
                    rotation = t.rotation,
                    half = new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z)),
                };
            }
            Bounds b = WorldBox(transform, localCenter, localSize);
            return new Shape { center = b.center, rotation = Quaternion.identity, half = b.extents };
        }

        internal bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero)
            {
                return false;
            }
            Shape shape = GetShape();
            float distance;
            Vector3 normal;
            bool found = shape.isSphere
                ? RaySphere(shape, origin, dir, out distance, out normal)
                : RayBox(shape, origin, dir, out distance, out normal);
            if (!found || distance > maxDistance)
            {
                return false;
            }
            hit = new RaycastHit(this, origin + dir * distance, normal, distance);
            return true;
        }

        /// <summary>World axis-aligned box of a local box on a transform.</summary>
        internal static Bounds WorldBox(Transform t, Vector3 localCenter, Vector3 localSize)
        {
            Vector3 half = Vector3.Scale(localSize * 0.5f, t.lossyScale);
            Quaternion r = t.rotation;
            Vector3 ax = r * Vector3.right * Math.Abs(half.x);
            Vector3 ay = r * Vector3.up * Math.Abs(half.y);
            Vector3 az = r * Vector3.forward * Math.Abs(half.z);
            Vector3 extents = new Vector3(
                Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(t.TransformPoint(localCenter), extents * 2f);
        }

        private static bool RayBox(Shape box, Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Quaternion inverse = Quaternion.Inverse(box.rotation);
            Vector3 o = inverse * (origin - box.center);
            Vector3 d = inverse * dir;
            float tMin = float.NegativeInfinity;
            float tMax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (Math.Abs(o[i]) > box.half[i])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (-box.half[i] - o[i]) / d[i];
                float t2 = (box.half[i] - o[i]) / d[i];
                float near = Math.Min(t1, t2);
                float far = Math.Max(t1, t2);
                if (near > tMin)
                {
                    tMin = near;
                    axis = i;
                    sign = d[i] > 0f ? -1f : 1f;
                }
                tMax = Math.Min(tMax, far);
                if (tMin > tMax)
                {
                    return false;
                }
            }
            // A ray that starts inside the box (or past it) reports nothing.
            if (axis < 0 || tMin < 0f)
            {
                return false;
            }
            Vector3 localNormal = Vector3.zero;
            localNormal[axis] = sign;
            normal = box.rotation * localNormal;
            distance = tMin;
            return true;
        }

        private static bool RaySphere(Shape sphere, Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Vector3 m = origin - sphere.center;
            float b = Vector3.Dot(m, dir);
            float c = Vector3.Dot(m, m) - sphere.radius * sphere.radius;
            if (c < 0f || (c > 0f && b > 0f))
            {
                return false;
            }
            float discriminant = b * b - c;
            if (discriminant < 0f)
            {
                return false;
            }
            distance = Math.Max(0f, -b - (float)Math.Sqrt(discriminant));
            Vector3 point = origin + dir * distance;
            normal = sphere.radius > 0f ? (point - sphere.center) / sphere.radius : -dir;
            return true;
        }

        internal static Vector3 ClosestOnBox(Shape box, Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(box.rotation) * (point - box.center);
            local = new Vector3(
                Mathf.Clamp(local.x, -box.half.x, box.half.x),
                Mathf.Clamp(local.y, -box.half.y, box.half.y),
                Mathf.Clamp(local.z, -box.half.z, box.half.z));
            return box.center + box.rotation * local;
        }

        internal static Vector3 ClosestOnSphere(Shape sphere, Vector3 point)
        {
            Vector3 offset = point - sphere.center;
            float distance = offset.magnitude;
            return distance <= sphere.radius ? point : sphere.center + offset / distance * sphere.radius;
        }

        internal override void CopyEngineState(Component source, Dictionary<Object, Object> map)
        {
            Collider s = (Collider)source;
            enabled = s.enabled;
            isTrigger = s.isTrigger;
        }
    }

    /// <summary>Oriented box: <see cref="center"/> and <see cref="size"/> in local space, turned and scaled by the transform.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override void GetLocalBox(out Vector3 localCenter, out Vector3 localSize)
        {
            localCenter = center;
            localSize = size;
        }

        internal override void CopyEngineState(Component source, Dictionary<Object, Object> map)
        {
            base.CopyEngineState(source, map);
            center = ((BoxCollider)source).center;
            size = ((BoxCollider)source).size;
        }
    }

    /// <summary>Sphere: the radius is scaled by the largest axis of the lossy scale.</summary>
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal void GetWorldSphere(out Vector3 worldCenter, out float worldRadius)
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            worldCenter = t.TransformPoint(center);
            worldRadius = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
        }

        internal override void GetLocalBox(out Vector3 localCenter, out Vector3 localSize)
        {
            localCenter = center;
            localSize = Vector3.one * (radius * 2f);
        }

        internal override void CopyEngineState(Component source, Dictionary<Object, Object> map)
        {
            base.CopyEngineState(source, map);
            center = ((SphereCollider)source).center;
            radius = ((SphereCollider)source).radius;
        }
    }

    /// <summary>Capsule along <see cref="direction"/> (0 = X, 1 = Y, 2 = Z); queries use its world bounds.</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override void GetLocalBox(out Vector3 localCenter, out Vector3 localSize)
        {
            localCenter = center;
            localSize = Vector3.one * (radius * 2f);
            localSize[Mathf.Clamp(direction, 0, 2)] = Math.Max(height, radius * 2f);
        }

        internal override void CopyEngineState(Component source, Dictionary<Object, Object> map)
        {
            base.CopyEngineState(source, map);
            CapsuleCollider s = (CapsuleCollider)source;
            center = s.center;
            radius = s.radius;
            height = s.height;
            direction = s.direction;
        }
    }

    /// <summary>Mesh collider whose local shape is <c>sharedMesh.bounds</c> (a zero box at the origin without a mesh); queries use its world bounds.</summary>
    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }

        internal override void GetLocalBox(out Vector3 localCenter, out Vector3 localSize)
        {
            Bounds b = sharedMesh != null ? sharedMesh.bounds : default;
            localCenter = b.center;
            localSize = b.size;
        }

        internal override void CopyEngineState(Component source, Dictionary<Object, Object> map)
        {
            base.CopyEngineState(source, map);
            convex = ((MeshCollider)source).convex;
            sharedMesh = ((MeshCollider)source).sharedMesh;
        }
    }

    /// <summary>Queries over the live scene colliders (no simulation).</summary>
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        private static readonly HashSet<long> s_ignoredPairs = new HashSet<long>();

        /// <summary>Whether QueryTriggerInteraction.UseGlobal reports triggers (always true).</summary>
        public static bool queriesHitTriggers { get; } = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        /// <summary>The nearest hit along the ray within <paramref name="maxDistance"/>.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
            {
                if (collider.RaycastShape(origin, direction, maxDistance, out RaycastHit hit) && (!found || hit.distance < hitInfo.distance))
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>Every collider along the ray, once each, in no particular order.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
            {
                if (collider.RaycastShape(origin, direction, maxDistance, out RaycastHit hit))
                {
                    hits.Add(hit);
                }
            }
            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Collider.Shape query = new Collider.Shape { isSphere = true, center = position, radius = radius, rotation = Quaternion.identity };
            return Overlap(query, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CopyResults(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);
        }

        /// <summary>True when any collider overlaps the sphere.</summary>
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Collider.Shape query = new Collider.Shape
            {
                center = center,
                rotation = orientation,
                half = new Vector3(Math.Abs(halfExtents.x), Math.Abs(halfExtents.y), Math.Abs(halfExtents.z)),
            };
            return Overlap(query, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CopyResults(OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction), results);
        }

        /// <summary>Records (or clears) a pair; it has no effect on queries, only on <see cref="GetIgnoreCollision"/>.</summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null)
            {
                return;
            }
            long key = PairKey(collider1, collider2);
            if (ignore)
            {
                s_ignoredPairs.Add(key);
            }
            else
            {
                s_ignoredPairs.Remove(key);
            }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
        {
            return collider1 != null && collider2 != null && s_ignoredPairs.Contains(PairKey(collider1, collider2));
        }

        /// <summary>Drops every ignore pair of a destroyed collider.</summary>
        internal static void Forget(Collider collider)
        {
            long id = collider.GetInstanceID();
            s_ignoredPairs.RemoveWhere(key => (key >> 32) == id || (int)key == id);
        }

        private static long PairKey(Collider a, Collider b)
        {
            int x = Math.Min(a.GetInstanceID(), b.GetInstanceID());
            int y = Math.Max(a.GetInstanceID(), b.GetInstanceID());
            return ((long)x << 32) | (uint)y;
        }

        private static int CopyResults(Collider[] found, Collider[] results)
        {
            int count = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, count);
            return count;
        }

        private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // Unity lets code set Physics.queriesHitTriggers. In this stub it is read-only, so
            // UseGlobal includes trigger colliders on every query, and only Ignore can leave them
            // out.
            bool hitTriggers = queryTriggerInteraction == QueryTriggerInteraction.Collide
                || (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            List<Collider> result = new List<Collider>();
            foreach (Collider collider in Scene.s_colliders)
            {
                if (collider.m_destroyed || !collider.enabled || (collider.isTrigger && !hitTriggers))
                {
                    continue;
                }
                GameObject go = collider.m_gameObject;
                if ((layerMask & (1 << go.m_layer)) == 0 || !go.IsLive)
                {
                    continue;
                }
                result.Add(collider);
            }
            return result;
        }

        private static List<Collider> Overlap(Collider.Shape query, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<Collider> result = new List<Collider>();
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
            {
                if (ShapesOverlap(query, collider.GetShape()))
                {
                    result.Add(collider);
                }
            }
            return result;
        }

        private static bool ShapesOverlap(Collider.Shape a, Collider.Shape b)
        {
            if (a.isSphere && b.isSphere)
            {
                float r = a.radius + b.radius;
                return (a.center - b.center).sqrMagnitude <= r * r;
            }
            if (a.isSphere || b.isSphere)
            {
                Collider.Shape sphere = a.isSphere ? a : b;
                Collider.Shape box = a.isSphere ? b : a;
                return (Collider.ClosestOnBox(box, sphere.center) - sphere.center).sqrMagnitude <= sphere.radius * sphere.radius;
            }
            return BoxesOverlap(a, b);
        }

        /// <summary>Separating-axis test of two oriented boxes (3 + 3 face axes and 9 edge cross products).</summary>
        private static bool BoxesOverlap(Collider.Shape a, Collider.Shape b)
        {
            Vector3[] axesA = { a.rotation * Vector3.right, a.rotation * Vector3.up, a.rotation * Vector3.forward };
            Vector3[] axesB = { b.rotation * Vector3.right, b.rotation * Vector3.up, b.rotation * Vector3.forward };
            Vector3 offset = b.center - a.center;
            List<Vector3> axes = new List<Vector3>(15);
            axes.AddRange(axesA);
            axes.AddRange(axesB);
            foreach (Vector3 u in axesA)
            {
                foreach (Vector3 v in axesB)
                {
                    axes.Add(Vector3.Cross(u, v));
                }
            }
            foreach (Vector3 axis in axes)
            {
                if (axis.sqrMagnitude < 1e-10f)
                {
                    continue;
                }
                float ra = 0f;
                float rb = 0f;
                for (int i = 0; i < 3; i++)
                {
                    ra += Math.Abs(Vector3.Dot(axesA[i], axis)) * a.half[i];
                    rb += Math.Abs(Vector3.Dot(axesB[i], axis)) * b.half[i];
                }
                if (Math.Abs(Vector3.Dot(offset, axis)) > ra + rb)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
