/*
 * Adjusts weather cover and crafting-station checks for ships through Harmony patches. A point
 * within 15 units of any registered ship gets a cover bonus when a ship collider is close by. A
 * station on a ship skips the vanilla usability check and instead needs a roof, found by the cover
 * query or an upward raycast, plus fire when the station requires it. Tombstones tied to a ship
 * skip floating and position checks, so they stay on the hull.
 */
using HarmonyLib;
using UnityEngine;

namespace ShipBuildingMod
{
    /// <summary>
    /// Integration for crafting stations and roof cover on player ships:
    /// grants partial weather cover when near a registered ship, and uses roof checks instead of
    /// the vanilla cover percentage path for ship-hosted stations.
    /// </summary>
    [HarmonyPatch]
    public static class StationAndCover_Patches
    {
        /// <summary>
        /// Reads the station's private m_haveFire field through a cached accessor.
        /// </summary>
        private static readonly AccessTools.FieldRef<CraftingStation, bool> HaveFireRef =
            AccessTools.FieldRefAccess<CraftingStation, bool>("m_haveFire");

        /// <summary>
        /// One shared buffer avoids an allocation per query; beyond 16 nearby colliders, the rest
        /// are cut off.
        /// </summary>
        private static readonly Collider[] s_coverCheckBuffer = new Collider[16];

        [HarmonyPatch(typeof(Cover), "GetCoverForPoint")]
        [HarmonyPostfix]
        private static void Cover_GetCoverForPoint_Postfix(Vector3 startPos, ref float coverPercentage, ref bool underRoof)
        {
            if (ShipRegistry.ShipsByUUID.Count == 0) return;

            bool isNearShip = false;
            foreach (var ship in ShipRegistry.ShipsByUUID.Values)
            {
                // 225 is 15 squared, so this compares squared distance against 15 units without a
                // square root.
                if (ship != null && (ship.transform.position - startPos).sqrMagnitude < 225f)
                {
                    isNearShip = true;
                    break;
                }
            }

            if (!isNearShip) return;

            // The nearby-ship test gates this costlier overlap query, which uses a 2.5 unit radius
            // on the vehicle and piece layers.
            int count = Physics.OverlapSphereNonAlloc(startPos, 2.5f, s_coverCheckBuffer, LayerMask.GetMask("vehicle", "piece"));
            for (int i = 0; i < count; i++)
            {
                if (s_coverCheckBuffer[i] != null && s_coverCheckBuffer[i].GetComponentInParent<Ship>() != null)
                {
                    // The bonus is added once and clamped: 0.3 becomes 0.65 and 0.8 becomes 1.0.
                    // underRoof is left as vanilla set it.
                    coverPercentage = Mathf.Clamp01(coverPercentage + 0.35f);
                    return;
                }
            }
        }

        [HarmonyPatch(typeof(CraftingStation), "CheckUsable")]
        [HarmonyPrefix]
        private static bool CraftingStation_CheckUsable_Prefix(CraftingStation __instance, Player player, bool showMessage, ref bool __result)
        {
            // A station counts as ship-hosted if it carries ShipPieceTag or sits under a Ship; any
            // other station falls through to the vanilla method.
            if (__instance.GetComponent<ShipPieceTag>() != null || __instance.GetComponentInParent<Ship>() != null)
            {
                if (__instance.m_craftRequireRoof && !player.NoCostCheat())
                {
                    Vector3 checkPos = __instance.m_roofCheckPoint ? __instance.m_roofCheckPoint.position : __instance.transform.position;
                    // This call also passes through the cover postfix above, but only underRoof is
                    // used here, so the cover bonus has no effect on this check.
                    Cover.GetCoverForPoint(checkPos, out float _, out bool underRoof, 0.5f);
                    bool hasRoof = underRoof;
                    if (!hasRoof)
                    {
                        // If the cover query finds no roof, any hit within 10 units straight up on
                        // the piece, Default or static_solid layers counts as one.
                        int roofMask = LayerMask.GetMask("piece", "Default", "static_solid");
                        RaycastHit hit;
                        if (Physics.Raycast(checkPos, Vector3.up, out hit, 10f, roofMask))
                        {
                            hasRoof = true;
                        }
                    }

                    if (!hasRoof)
                    {
                        if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_stationneedroof", 0, null);
                        __result = false;
                        return false;
                    }
                }

                // The no-cost cheat skips both the roof and the fire requirement.
                if (__instance.m_craftRequireFire && !player.NoCostCheat() && !HaveFireRef(__instance))
                {
                    if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_needfire", 0, null);
                    __result = false;
                    return false;
                }

                __result = true;
                // Returning false skips the vanilla check entirely, so passing these two tests is
                // enough to make the station usable.
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// When a tombstone sits on a ship, keep it anchored to the ship and prevent the
    /// kinematic rigidbody from dropping out of the hull.
    /// </summary>
    [HarmonyPatch(typeof(TombStone))]
    public static class TombStone_Patches
    {
        [HarmonyPatch("UpdateFloater")]
        [HarmonyPrefix]
        private static bool UpdateFloater_Prefix(TombStone __instance)
        {
            ShipPieceTag tag = __instance.GetComponent<ShipPieceTag>();
            // Only tombstones attached to a container are handled here; all others keep vanilla
            // floating.
            if (tag == null || tag.Container == null) return true;

            if (__instance.m_floater != null)
            {
                __instance.m_floater.SetActive(false);
            }

            ZNetView zview = __instance.GetComponent<ZNetView>();
            if (zview != null && zview.IsValid() && zview.IsOwner())
            {
                // Only the owner stores s_inWater as false, so the attached tombstone is not
                // treated as lying in water.
                zview.GetZDO().Set(ZDOVars.s_inWater, false);
            }

            return false;
        }

        [HarmonyPatch("PositionCheck")]
        [HarmonyPrefix]
        private static bool PositionCheck_Prefix(TombStone __instance)
        {
            if (__instance == null) return true;

            // Three signals mark a ship tombstone: the tag, a Ship parent, or a non-empty
            // ShipParent in its ZDO, which also catches one that is not attached yet.
            bool isShipPiece = __instance.GetComponent<ShipPieceTag>() != null
                || __instance.GetComponentInParent<Ship>() != null;
            if (!isShipPiece)
            {
                ZNetView zview = __instance.GetComponent<ZNetView>();
                if (zview != null && zview.IsValid() && zview.GetZDO() != null)
                    isShipPiece = !string.IsNullOrEmpty(zview.GetZDO().GetString(ShipBuildPlugin.HashShipParent, ""));
            }

            if (isShipPiece)
            {
                // Store the current position as spawn point and keep it anchored
                ZNetView zview = __instance.GetComponent<ZNetView>();
                if (zview != null && zview.IsValid() && zview.IsOwner())
                {
                    // The current position is saved as the spawn point on every check, so the
                    // stored point follows the ship as it moves.
                    zview.GetZDO().Set(ZDOVars.s_spawnPoint, __instance.transform.position);
                }
                return false; // skip original, skip floating checks
            }

            // For non-ship tombstones: if the rigidbody is kinematic (hull follow), skip original
            // to prevent FloatCheck from setting isKinematic=false and removing it from the boat.
            Rigidbody rb = __instance.GetComponent<Rigidbody>();
            if (rb != null && rb.isKinematic)
            {
                return false;
            }

            return true;
        }
    }
}
