/*
 * Replaces the game's two burning-area point checks with one search that also handles fires
 * mounted on ships. Both prefixes skip the original method and report the first registered area
 * whose slightly grown bounds contain the point.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ShipBuildingMod
{
    [HarmonyPatch]
    public static class ShipFire_Patches
    {
        /// <summary>
        /// Holds the game's own static list, captured once when the class is first used.
        /// </summary>
        private static readonly List<KeyValuePair<Bounds, EffectArea>> BurningAreas = AccessTools.StaticFieldRefAccess<List<KeyValuePair<Bounds, EffectArea>>>(typeof(EffectArea), "s_BurningAreas");

        internal static EffectArea? FindBurningArea(Vector3 point)
        {
            foreach (KeyValuePair<Bounds, EffectArea> entry in BurningAreas)
            {
                EffectArea? area = entry.Value;
                if (area == null) continue;

                Bounds bounds = entry.Key;
                // Bounds stored for ship fires become stale once the ship moves, so the current
                // collider bounds are used; inactive or disabled ship fires are skipped. Every
                // area's bounds are grown by 0.25 to match the "Plus025" checks.
                if (area.GetComponentInParent<Ship>() != null || area.GetComponentInParent<ShipPieceTag>() != null)
                {
                    if (!area.isActiveAndEnabled) continue;
                    Collider? collider = area.GetComponent<Collider>();
                    if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) continue;
                    bounds = collider.bounds;
                }

                // Expand grows the total size, so each face moves out by 0.125. Example: a 2 m
                // cube centred at the origin becomes 2.25 m, so a point at x = 1.1 now counts as
                // inside.
                bounds.Expand(new Vector3(0.25f, 0.25f, 0.25f));
                if (bounds.Contains(point)) return area;
            }

            return null;
        }

        [HarmonyPatch(typeof(EffectArea), nameof(EffectArea.IsPointPlus025InsideBurningArea))]
        [HarmonyPrefix]
        private static bool BurningArea_Prefix(Vector3 p, ref bool __result)
        {
            __result = FindBurningArea(p) != null;
            // Returning false skips the original method, so only this search decides.
            return false;
        }

        [HarmonyPatch(typeof(EffectArea), nameof(EffectArea.GetBurningAreaPointPlus025))]
        [HarmonyPrefix]
        private static bool BurningAreaObject_Prefix(Vector3 p, ref EffectArea? __result)
        {
            __result = FindBurningArea(p);
            return false;
        }
    }
}
