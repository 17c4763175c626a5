/*
 * Stops moving mechanism parts attached to a ship from colliding with the ship's own hull.
 * ShipMechanismPhysics makes its object a kinematic body and gathers its own colliders plus the
 * container colliders attached to the container's rigidbody. It marks every active pair as
 * ignored, repeating the pass whenever any of them turns on or off. A door patch rebuilds those
 * lists after each state change. A ground patch makes characters standing on a mechanism report
 * the ship's rigidbody as their ground body.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ShipBuildingMod
{
    public sealed class ShipMechanismPhysics : MonoBehaviour
    {
        private ShipPiecesContainer? m_container;
        private Collider[] m_colliders = Array.Empty<Collider>();
        private Collider[] m_targets = Array.Empty<Collider>();
        private bool[] m_activeColliders = Array.Empty<bool>();
        private bool[] m_activeTargets = Array.Empty<bool>();
        private bool m_refreshRequired;

        /// <summary>
        /// Must be called before the component does anything, since every other method returns
        /// early without a container.
        /// </summary>
        public void Initialize(ShipPiecesContainer container)
        {
            m_container = container;
            Rigidbody body = GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>();
            if (!body.isKinematic)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            body.isKinematic = true;
            body.useGravity = false;
            RefreshCollisionPairs();
        }

        public void RefreshCollisionPairs()
        {
            if (m_container == null) return;
            m_colliders = GetComponentsInChildren<Collider>(true);
            Rigidbody? parentBody = m_container.GetComponent<Rigidbody>();
            List<Collider> targets = new List<Collider>();
            foreach (Collider collider in m_container.GetComponentsInChildren<Collider>(true))
                if (collider != null && parentBody != null && collider.attachedRigidbody == parentBody)
                    targets.Add(collider);
            m_targets = targets.ToArray();
            // The active flags start false and match the collider arrays by index. As a result,
            // the pass just below treats every currently active collider as changed.
            m_activeColliders = new bool[m_colliders.Length];
            m_activeTargets = new bool[m_targets.Length];
            m_refreshRequired = true;
            RestoreCollisionIgnores();
        }

        private void OnEnable()
        {
            m_refreshRequired = true;
        }

        private void FixedUpdate()
        {
            RestoreCollisionIgnores();
        }

        private void LateUpdate()
        {
            RestoreCollisionIgnores();
        }

        private void RestoreCollisionIgnores()
        {
            // Only applies while the object sits directly under the container; once it is
            // reparented elsewhere, the lists are left alone.
            if (m_container == null || transform.parent != m_container.transform) return;
            bool collidersChanged = m_refreshRequired;
            m_refreshRequired = false;
            collidersChanged |= UpdateActiveStates(m_colliders, m_activeColliders);
            collidersChanged |= UpdateActiveStates(m_targets, m_activeTargets);
            // Both frame callbacks run this, but the pair loop only runs after a state flip or a
            // requested refresh. Pairs already ignored, and a collider paired with itself, are
            // skipped.
            if (!collidersChanged) return;
            for (int i = 0; i < m_colliders.Length; i++)
            {
                if (!m_activeColliders[i]) continue;
                for (int j = 0; j < m_targets.Length; j++)
                    if (m_activeTargets[j] && m_colliders[i] != m_targets[j] && !Physics.GetIgnoreCollision(m_colliders[i], m_targets[j]))
                        Physics.IgnoreCollision(m_colliders[i], m_targets[j]);
            }
        }

        private static bool UpdateActiveStates(Collider[] colliders, bool[] states)
        {
            bool changed = false;
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider collider = colliders[i];
                bool active = collider != null && collider.enabled && collider.gameObject.activeInHierarchy;
                if (states[i] != active)
                {
                    states[i] = active;
                    changed = true;
                }
            }
            return changed;
        }
    }

    [HarmonyPatch(typeof(Door), "SetState")]
    public static class ShipDoorPhysics_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(Door __instance)
        {
            ShipMechanismPhysics? physics = __instance.GetComponent<ShipMechanismPhysics>();
            if (physics != null) physics.RefreshCollisionPairs();
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateGroundContact")]
    public static class ShipMechanismGround_Patch
    {
        private static readonly AccessTools.FieldRef<Character, Rigidbody?> s_groundBody =
            AccessTools.FieldRefAccess<Character, Rigidbody?>("m_lastGroundBody");

        [HarmonyPostfix]
        private static void Postfix(Character __instance)
        {
            Collider? collider = __instance.GetLastGroundCollider();
            if (!__instance.IsOnGround() || collider == null ||
                collider.GetComponentInParent<ShipMechanismPhysics>() == null) return;
            ShipPieceTag? tag = collider.GetComponentInParent<ShipPieceTag>();
            if (tag == null || tag.Container == null ||
                !collider.transform.IsChildOf(tag.Container.transform)) return;
            // Overrides the game's remembered ground body with the container's rigidbody, so a
            // character on a mechanism is tied to the ship's body rather than the mechanism's own
            // kinematic one. Colliders outside the tag's container are left untouched.
            s_groundBody(__instance) = tag.Container.GetComponent<Rigidbody>();
        }
    }
}
