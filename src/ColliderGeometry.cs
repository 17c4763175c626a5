using UnityEngine;

namespace ShipBuildingMod
{
    /// <summary>
    /// Unity <see cref="Collider.ClosestPoint"/> only supports convex colliders (and a few primitives).
    /// Non-convex mesh colliders use bounds.ClosestPoint instead.
    /// </summary>
    internal static class ColliderGeometry
    {
        /// <summary>
        /// Only these collider types are passed to Collider.ClosestPoint; any other type, or a mesh
        /// collider that is not convex, gets false.
        /// </summary>
        internal static bool SupportsClosestPoint(Collider collider)
        {
            if (collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider)
            {
                return true;
            }

            return collider is MeshCollider mc && mc.convex;
        }

        /// <summary>
        /// Same idea as <see cref="Collider.ClosestPoint"/> but safe for static meshes that Unity rejects.
        /// </summary>
        internal static Vector3 ClosestPointForProximity(Collider collider, Vector3 point)
        {
            if (!SupportsClosestPoint(collider))
            {
                // Falls back to the nearest point on the world-space bounding box, which can lie
                // outside the real surface of a concave mesh.
                return collider.bounds.ClosestPoint(point);
            }

            return collider.ClosestPoint(point);
        }
    }
}
