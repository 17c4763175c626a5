/*
 * Computes structural support for pieces attached to a ship, using rules measured in the ship's
 * local frame instead of terrain-based support. Per-material constants come from
 * GetMaterialProperties. The current support value is read and written through a reflected private
 * field and the network object's ZDO. CalculateShipSupport gives near-full support to pieces that
 * touch the hull or sit near deck height. Otherwise it takes the best value passed on by a nearby
 * supporting piece, reduced by distance and direction. Only the owning client writes support, and
 * an owning dedicated server sets pieces straight to maximum.
 */
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using System.Linq;

namespace ShipBuildingMod
{
    public static class WearNTearHelper
    {
        /// <summary>
        /// Ref accessors to private WearNTear fields, so the support value, renderer list and biome
        /// can be read and assigned in place.
        /// </summary>
        public static readonly AccessTools.FieldRef<WearNTear, float> SupportRef = AccessTools.FieldRefAccess<WearNTear, float>("m_support");
        public static readonly AccessTools.FieldRef<WearNTear, List<Renderer>> RenderersRef = AccessTools.FieldRefAccess<WearNTear, List<Renderer>>("m_renderers");
        public static readonly AccessTools.FieldRef<WearNTear, Heightmap.Biome> BiomeRef = AccessTools.FieldRefAccess<WearNTear, Heightmap.Biome>("m_biome");

        /// <summary>
        /// The out parameters are ordered max, min, horizontal loss, vertical loss, even though
        /// each case assigns vertical before horizontal. Any unlisted material falls back to the
        /// Wood values.
        /// </summary>
        public static void GetMaterialProperties(WearNTear.MaterialType type, out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
        {
            switch (type)
            {
                case WearNTear.MaterialType.Wood:
                    maxSupport = 100f; minSupport = 10f; verticalLoss = 0.125f; horizontalLoss = 0.2f; break;
                case WearNTear.MaterialType.Stone:
                    maxSupport = 1000f; minSupport = 100f; verticalLoss = 0.125f; horizontalLoss = 1f; break;
                case WearNTear.MaterialType.Iron:
                    maxSupport = 1500f; minSupport = 20f; verticalLoss = 1f / 13f; horizontalLoss = 1f / 13f; break;
                case WearNTear.MaterialType.HardWood:
                    maxSupport = 140f; minSupport = 10f; verticalLoss = 0.1f; horizontalLoss = 1f / 6f; break;
                case WearNTear.MaterialType.ClothWood:
                    maxSupport = 1500f; minSupport = 100f; verticalLoss = 0.125f; horizontalLoss = 0.5f; break;
                case WearNTear.MaterialType.ClothStone:
                    maxSupport = 2000f; minSupport = 100f; verticalLoss = 0.1f; horizontalLoss = 1f / 3f; break;
                case WearNTear.MaterialType.ClothIron:
                    maxSupport = 5000f; minSupport = 100f; verticalLoss = 1f / 15f; horizontalLoss = 0.25f; break;
                default:
                    maxSupport = 100f; minSupport = 10f; verticalLoss = 0.125f; horizontalLoss = 0.2f; break;
            }
        }

        /// <summary>
        /// With a null piece, both fall back to the default values 100 and 10.
        /// </summary>
        public static float GetMaxSupport(WearNTear wnt) { if (wnt == null) return 100f; GetMaterialProperties(wnt.m_materialType, out float m, out float _, out float _, out float _); return m; }
        public static float GetMinSupport(WearNTear wnt) { if (wnt == null) return 10f; GetMaterialProperties(wnt.m_materialType, out float _, out float m, out float _, out float _); return m; }

        /// <summary>
        /// Owners read the local field, which holds their latest write. Other clients read the
        /// replicated ZDO value, which defaults to the material maximum when none was written.
        /// Without a valid network view, the local field is used.
        /// </summary>
        public static float GetSupport(WearNTear wnt)
        {
            if (wnt == null) return 100f;
            var nv = wnt.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                if (nv.IsOwner()) { 
                    return SupportRef != null ? SupportRef(wnt) : GetMaxSupport(wnt); 
                }
                return nv.GetZDO().GetFloat(ZDOVars.s_support, GetMaxSupport(wnt));
            }
            return SupportRef != null ? SupportRef(wnt) : GetMaxSupport(wnt);
        }

        /// <summary>
        /// Only the owner may write the field and the ZDO, so calls from other clients do nothing.
        /// </summary>
        public static void SetSupport(WearNTear wnt, float support)
        {
            if (wnt == null) return;
            var nv = wnt.GetComponent<ZNetView>();
            // The field and the ZDO are written together, so the owner's local read and other
            // clients' ZDO reads agree.
            if (nv != null && nv.IsValid() && nv.IsOwner()) { SupportRef(wnt) = support; nv.GetZDO().Set(ZDOVars.s_support, support); }
        }

        public static void SetMaxSupport(WearNTear wnt) { if (wnt == null) return; SetSupport(wnt, GetMaxSupport(wnt)); }

        /// <summary>
        /// The first collider is taken even if it is a trigger or null-checked later ones are
        /// skipped. Inactive colliders are left out. With no active colliders, a half-metre box at the
        /// piece position stands in.
        /// </summary>
        public static Bounds GetTotalBounds(WearNTear wnt)
        {
            Collider[] colliders = wnt.GetComponentsInChildren<Collider>();
            if (colliders == null || colliders.Length == 0)
            {
                return new Bounds(wnt.transform.position, Vector3.one * 0.5f);
            }

            // The union starts from the first collider's bounds. The result is a world-space,
            // axis-aligned box, not one in the ship's frame.
            Bounds b = colliders[0].bounds;
            for (int i = 1; i < colliders.Length; i++)
            {
                if (colliders[i] == null || colliders[i].isTrigger) continue;
                b.Encapsulate(colliders[i].bounds);
            }
            return b;
        }

        /// <summary>
        /// Returns true only when three tests pass: the piece lies inside the hull footprint, no
        /// supporting piece below overlaps its bounds, and one of its colliders touches a ship
        /// collider. The first two tests return false early, and the third returns true on the
        /// first contact found.
        /// </summary>
        public static bool IsDirectlyOnShip(WearNTear wnt, ShipPiecesContainer container)
        {
            if (wnt == null || container == null || container.ShipComponent == null) return false;

            Transform shipTransform = container.transform;
            Vector3 localPos = shipTransform.InverseTransformPoint(wnt.transform.position);

            // 1. Footprint check: local XZ position vs ship float collider
            BoxCollider floatCol = container.ShipComponent.m_floatCollider;
            // Each limit is half the float collider's extent plus a margin. For example, a float
            // collider 4 wide and 10 long gives limits of 3.2 in local X and 6.8 in local Z.
            // Without a float collider, the fixed limits 3.5 and 8.5 apply.
            float width = floatCol != null ? (floatCol.size.x * 0.5f + 1.2f) : 3.5f;
            float depth = floatCol != null ? (floatCol.size.z * 0.5f + 1.8f) : 8.5f;

            if (Mathf.Abs(localPos.x) > width || Mathf.Abs(localPos.z) > depth)
            {
                return false;
            }

            // 2. Check Pillar & Blocker Intersection from lower pieces
            // Compute base center in local space
            Vector3 baseCOM = wnt.transform.position + wnt.transform.rotation * wnt.m_comOffset;
            Vector3 localBaseCOM = shipTransform.InverseTransformPoint(baseCOM);
            Bounds baseBounds = GetTotalBounds(wnt);
            baseBounds.Expand(0.1f);

            var attached = container.AttachedPieces;
            for (int a = 0; a < attached.Count; a++)
            {
                var other = attached[a];
                if (other == null || !other.IsValid() || other.gameObject == wnt.gameObject) continue;

                WearNTear w = other.GetComponent<WearNTear>();
                if (w == null || !w.enabled || !w.m_supports) continue;

                Vector3 otherCOM = w.transform.position + w.transform.rotation * w.m_comOffset;
                Vector3 localOtherCOM = shipTransform.InverseTransformPoint(otherCOM);

                // Target must be physically resting on top
                if (localOtherCOM.y < localBaseCOM.y - 0.08f && (localBaseCOM.y - localOtherCOM.y) < 2.5f)
                {
                    Bounds otherBounds = GetTotalBounds(w);
                    if (baseBounds.Intersects(otherBounds))
                    {
                        return false; // Found an overlapping lower pillar/block
                    }
                }
            }

            // 3. Downward contact check from the active colliders against the ship colliders
            Collider[] baseColliders = wnt.GetComponentsInChildren<Collider>();
            Collider[] shipColliders = container.GetCachedShipColliders();

            // Down is the ship's own down, so the ray follows the hull when it tilts.
            Vector3 downDir = -shipTransform.up;
            for (int b = 0; b < baseColliders.Length; b++)
            {
                Collider bCol = baseColliders[b];
                if (bCol == null || bCol.isTrigger || !bCol.enabled) continue;

                Vector3 center = bCol.bounds.center;
                Ray r = new Ray(center, downDir);

                for (int s = 0; s < shipColliders.Length; s++)
                {
                    Collider sCol = shipColliders[s];
                    if (sCol == null || sCol.isTrigger || !sCol.enabled) continue;

                    // First test: the ship collider's closest point to the piece collider's centre
                    // must lie within about 0.12 m (0.015 squared) of the piece collider. Both
                    // colliders must pass SupportsClosestPoint before ClosestPoint is called.
                    if (ColliderGeometry.SupportsClosestPoint(sCol) &&
                        ColliderGeometry.SupportsClosestPoint(bCol))
                    {
                        Vector3 sPoint = sCol.ClosestPoint(center);
                        if ((bCol.ClosestPoint(sPoint) - sPoint).sqrMagnitude < 0.015f)
                        {
                            return true;
                        }
                    }

                    // Second test: cast a ray from the piece collider's centre up to 10 m along
                    // ship-down. Contact holds if the hit point is within about 0.14 m (0.02
                    // squared) of the piece collider.
                    if (ColliderGeometry.SupportsClosestPoint(bCol) &&
                        sCol.Raycast(r, out RaycastHit hit, 10f))
                    {
                        if ((bCol.ClosestPoint(hit.point) - hit.point).sqrMagnitude < 0.02f)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Sets the support of one ship piece, and only the owner computes it. With
        /// triggerDestruction, a piece whose result falls below the material minimum is brought
        /// down by damage. The UpdateSupport prefix calls this with false.
        /// </summary>
        public static void CalculateShipSupport(WearNTear wnt, bool triggerDestruction = false)
        {
            if (wnt == null) return;
            ZNetView nv = wnt.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;

            // A dedicated server skips the geometry work and keeps its owned pieces at full
            // support.
            if (ShipBuildPlugin.IsDedicatedServer)
            {
                SetMaxSupport(wnt);
                return;
            }

            ShipPieceTag tag = wnt.GetComponent<ShipPieceTag>();
            ShipPiecesContainer container = tag != null ? tag.Container : wnt.GetComponentInParent<ShipPiecesContainer>();
            // The container comes from the tag first and the parent hierarchy second. A piece with
            // neither is treated as fully supported.
            if (container == null || container.ShipComponent == null)
            {
                SetMaxSupport(wnt);
                return;
            }

            Transform shipTransform = container.transform;
            GetMaterialProperties(wnt.m_materialType, out float maxSupport, out float minSupport, out float hozLoss, out float vtlLoss);

            // Check immediate contact base
            float localY = shipTransform.InverseTransformPoint(wnt.transform.position).y;
            // A piece within 0.8 of the container's deck height in ship-local Y counts as resting
            // on the deck.
            bool isOnDeck = Mathf.Abs(localY - container.DeckY) <= 0.8f;

            if (IsDirectlyOnShip(wnt, container) || isOnDeck)
            {
                // Pieces that do not themselves support others get 95% of the maximum, for example
                // 95 instead of 100 for wood.
                float deckSupport = wnt.m_supports ? maxSupport : maxSupport * 0.95f;
                SetSupport(wnt, deckSupport);
                return;
            }

            // Calculate support from lower pillars
            Vector3 wCOM = wnt.transform.position + wnt.transform.rotation * wnt.m_comOffset;
            Vector3 lCOM = shipTransform.InverseTransformPoint(wCOM);
            Bounds lBounds = GetTotalBounds(wnt);
            // The neighbour search uses world-space bounds grown by 0.35, wider than the 0.1 used
            // in IsDirectlyOnShip, so pieces slightly apart still pass support.
            lBounds.Expand(0.35f);

            float calculatedSupport = 0f;
            var attached = container.AttachedPieces;
            for (int i = 0; i < attached.Count; i++)
            {
                var other = attached[i];
                if (other == null || !other.IsValid() || other.gameObject == wnt.gameObject) continue;

                WearNTear w = other.GetComponent<WearNTear>();
                if (w == null || !w.enabled || !w.m_supports) continue;

                float oSupport = GetSupport(w);
                GetMaterialProperties(w.m_materialType, out float oMax, out float oMin, out float _, out float _);
                // Neighbours already below their own minimum pass nothing on, so support does not
                // flow through failing pieces.
                if (oSupport < oMin) continue;

                Vector3 wOCOM = w.transform.position + w.transform.rotation * w.m_comOffset;
                Vector3 lOCOM = shipTransform.InverseTransformPoint(wOCOM);
                // Distance is measured between world-space centres of mass, and neighbours farther
                // than 4.2 are ignored.
                float dist = Vector3.Distance(wCOM, wOCOM);
                if (dist > 4.2f) continue;

                Bounds otherBounds = GetTotalBounds(w);
                if (lBounds.Intersects(otherBounds))
                {
                    float heightDelta = lOCOM.y - lCOM.y;
                    float t = Mathf.Clamp01(Mathf.Abs(heightDelta) / (dist + 0.001f));
                    // Loss per metre depends on direction. For a neighbour level or below (up to
                    // 0.05 above), t is the steepness of the link and blends horizontal loss
                    // toward vertical loss. A neighbour higher up always costs horizontal loss.
                    float loss = (heightDelta <= 0.05f) ? Mathf.Lerp(hozLoss, vtlLoss, t) : hozLoss;

                    float contribSupport = (Mathf.Clamp01(oSupport / oMax) * maxSupport);
                    // The neighbour's fill fraction scales this piece's maximum, then loss times
                    // distance is taken off. For wood, a full wood neighbour 2 m straight below
                    // gives a loss near 0.125 and contributes 100 - 0.125*2.05*100 ≈ 74.4. The
                    // same neighbour 2 m to the side gives 100 - 0.2*2.05*100 = 59.
                    float contrib = contribSupport - (loss * (dist + 0.05f) * contribSupport);

                    // Only the strongest single neighbour counts. Contributions are not summed,
                    // and negative ones never rise above the zero start.
                    if (contrib > calculatedSupport) calculatedSupport = contrib;
                }
            }

            // The result is capped at 98% of the maximum (98 for wood), below the full value given
            // for hull or deck contact by supporting pieces. With no qualifying neighbour, the
            // result is 0.
            float finalSupport = Mathf.Clamp(calculatedSupport, 0f, maxSupport * 0.98f);
            SetSupport(wnt, finalSupport);

            // Collapse mid-air pieces smoothly
            if (triggerDestruction && finalSupport < minSupport)
            {
                // Sets m_noSupportWear, then applies damage of a hundred times the current health
                // to bring the piece down.
                wnt.m_noSupportWear = true;
                wnt.ApplyDamage(wnt.m_health * 100f, null);
            }
        }
    }
}
