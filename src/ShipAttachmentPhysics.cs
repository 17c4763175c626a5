/*
 * Helpers that take a loose object out of free physics onto a ship and back. TryFindSurface casts
 * down to the nearest real surface, skipping the held object, characters, loose items and
 * tombstones, and reports whether that surface belongs to a ship container. ColliderObject and
 * GetBody map floating terrain dummies and their bodies back to the owning object. Freeze stops an
 * object's physics and floating terrain updates, and Resume reverses each of those steps.
 */
using System;
using UnityEngine;

namespace ShipBuildingMod
{
    internal static class ShipAttachmentPhysics
    {
        /// <summary>
        /// An item counts as loose when it is not a piece. The networked ZDO piece flag decides
        /// when a valid view exists; otherwise the item's own IsPiece is used.
        /// </summary>
        internal static bool IsLooseItem(ItemDrop item)
        {
            ZNetView view = item.GetComponent<ZNetView>();
            return view == null || !view.IsValid()
                ? !item.IsPiece()
                : !view.GetZDO().GetBool(ZDOVars.s_piece, false);
        }

        /// <summary>
        /// Colliders on a floating terrain dummy stand in for their owner, so hits on them are
        /// attributed to the dummy's parent object.
        /// </summary>
        internal static GameObject ColliderObject(Collider collider)
        {
            FloatingTerrainDummy dummy = collider.GetComponentInParent<FloatingTerrainDummy>();
            return dummy != null && dummy.m_parent != null
                ? dummy.m_parent.gameObject
                : collider.gameObject;
        }

        internal static Rigidbody GetBody(GameObject target)
        {
            Rigidbody body = target.GetComponent<Rigidbody>();
            return body != null ? body : FloatingTerrain.GetBody(target);
        }

        internal static bool TryFindSurface(Vector3 origin, Transform ignoredRoot, float distance,
            out RaycastHit surface, out ShipPiecesContainer container)
        {
            int mask = LayerMask.GetMask("piece", "piece_nonsolid", "vehicle", "Default",
                "Default_small", "static_solid", "terrain");
            RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down, distance, mask,
                QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order, so they are sorted nearest first.
            Array.Sort(hits, delegate(RaycastHit a, RaycastHit b)
            {
                return a.distance.CompareTo(b.distance);
            });
            surface = default(RaycastHit);
            container = null;
            foreach (RaycastHit hit in hits)
            {
                GameObject go = ColliderObject(hit.collider);
                if (go.transform.IsChildOf(ignoredRoot) || go.GetComponentInParent<Character>() != null)
                    continue;
                ItemDrop item = go.GetComponentInParent<ItemDrop>();
                if (item != null && IsLooseItem(item) || go.GetComponentInParent<TombStone>() != null)
                    continue;
                // The first hit that survives the filters is the surface, whether or not it
                // belongs to a ship. The search stops here, so a non-ship surface above a ship
                // yields false with surface still set.
                surface = hit;
                ShipPieceTag tag = go.GetComponentInParent<ShipPieceTag>();
                // A tag's container wins; otherwise the nearest container in the parent chain is
                // used.
                if (tag != null) container = tag.Container;
                if (container == null) container = go.GetComponentInParent<ShipPiecesContainer>();
                return container != null;
            }
            return false;
        }

        internal static void Freeze(GameObject target)
        {
            FloatingTerrain floating = target.GetComponent<FloatingTerrain>();
            if (floating != null)
            {
                floating.CancelInvoke("UpdateTerrain");
                floating.enabled = false;
                if (floating.m_dummy != null)
                    foreach (Collider collider in floating.m_dummy.GetComponentsInChildren<Collider>(true))
                        collider.enabled = false;
            }
            Rigidbody body = GetBody(target);
            if (body == null) return;
            // Velocities are cleared only while the body is still dynamic, before it is made
            // kinematic.
            if (!body.isKinematic)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            body.isKinematic = true;
            body.useGravity = false;
        }

        internal static void Resume(GameObject target)
        {
            Rigidbody body = GetBody(target);
            if (body != null)
            {
                // The body's pose is copied from the transform before it turns dynamic again, so
                // it resumes from where the object sits now.
                body.position = target.transform.position;
                body.rotation = target.transform.rotation;
                body.isKinematic = false;
                body.useGravity = true;
            }
            FloatingTerrain floating = target.GetComponent<FloatingTerrain>();
            if (floating == null) return;
            if (floating.m_dummy != null)
            {
                BoxCollider parent = target.GetComponentInChildren<BoxCollider>();
                if (parent != null) parent.isTrigger = true;
                foreach (Collider collider in floating.m_dummy.GetComponentsInChildren<Collider>(true))
                    collider.enabled = true;
            }
            floating.enabled = true;
            // Any pending repetition is cancelled first so UpdateTerrain never runs on two
            // schedules. It then restarts at once and repeats every 0.24 seconds.
            floating.CancelInvoke("UpdateTerrain");
            floating.InvokeRepeating("UpdateTerrain", 0f, 0.24f);
        }
    }
}
