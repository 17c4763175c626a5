/*
 * Harmony patches hook WearNTear so that pieces belonging to a ship use the ship support rules and
 * adjusted wear handling. IsPieceOnShip decides which pieces belong to a ship and gates the
 * UpdateSupport and UpdateWear prefixes. The destruction hooks pass a container's destruction on
 * to its attached pieces, clear a matching ship spawn bed, and notify the container when a tagged
 * piece is destroyed.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using System;

namespace ShipBuildingMod
{
    [HarmonyPatch(typeof(WearNTear))]
    public static class WearNTear_Patches
    {
        [HarmonyPatch("Destroy")]
        [HarmonyPrefix]
        private static void DestroyShip_Prefix(WearNTear __instance)
        {
            // When the destroyed piece is itself a ship container, the owner first calls
            // DestroyAllAttachedPieces.
            var container = __instance.GetComponent<ShipPiecesContainer>();
            var nv = __instance.GetComponent<ZNetView>();
            if (container != null && nv != null && nv.IsValid() && nv.IsOwner())
            {
                container.DestroyAllAttachedPieces();
            }

            // If it's a bed being destroyed
            if (__instance.GetComponent<Bed>() != null && nv != null && nv.IsValid() && nv.GetZDO().m_uid.ToString() == ShipNavigationManager.CurrentSpawnBedZDOIDStr)
            {
                ShipNavigationManager.ClearShipSpawnBed();
                if (Game.instance != null)
                {
                    Game.instance.GetPlayerProfile().ClearCustomSpawnPoint();
                }
            }
        }

        /// <summary>
        /// Checks, in order, for a ShipPieceTag, a direct parent holding a ShipPiecesContainer, or
        /// a non-empty ship parent string in the ZDO. The parent case adds a tag as a side effect,
        /// so later calls pass the first check.
        /// </summary>
        public static bool IsPieceOnShip(WearNTear wnt)
        {
            if (wnt == null) return false;
            var tag = wnt.GetComponent<ShipPieceTag>();
            if (tag != null) return true;

            // If currently unassigned in the hierarchy, check if it was assigned to a parent Ship Container hierarchy
            if (wnt.transform.parent != null && wnt.transform.parent.GetComponent<ShipPiecesContainer>() != null)
            {
                wnt.gameObject.AddComponent<ShipPieceTag>();
                return true;
            }

            // Check if its ZDO has our persisted ship parent ID
            var nv = wnt.GetComponent<ZNetView>();
            if (nv != null && nv.GetZDO() != null && !string.IsNullOrEmpty(nv.GetZDO().GetString(ShipBuildPlugin.HashShipParent, "")))
            {
                return true;
            }

            return false;
        }

        [HarmonyPatch("UpdateSupport")]
        [HarmonyPrefix]
        private static bool UpdateSupport_Prefix(WearNTear __instance)
        {
            // Returning false skips the game's own support update, so ship pieces get support only
            // from CalculateShipSupport, with destruction off.
            if (IsPieceOnShip(__instance))
            {
                WearNTearHelper.CalculateShipSupport(__instance, false);
                return false;
            }
            return true;
        }

        [HarmonyPatch("UpdateWear")]
        [HarmonyPrefix]
        private static void UpdateWear_Prefix(WearNTear __instance)
        {
            if (IsPieceOnShip(__instance))
            {
                // Sets m_noSupportWear and clears m_staticPosition before the original UpdateWear
                // runs.
                __instance.m_noSupportWear = true;
                __instance.m_staticPosition = false;

                if (WearNTearHelper.RenderersRef != null)
                {
                    List<Renderer> renderers = WearNTearHelper.RenderersRef(__instance);
                    if (renderers != null)
                    {
                        // Iterates backwards so RemoveAt does not shift entries not yet visited.
                        // Unity's overloaded null check also catches destroyed renderers.
                        for (int i = renderers.Count - 1; i >= 0; i--)
                        {
                            Renderer r = renderers[i];
                            if (r == null || !r)
                            {
                                renderers.RemoveAt(i);
                            }
                        }
                    }
                }

                // A piece with no biome set is given Ocean.
                if (WearNTearHelper.BiomeRef != null && WearNTearHelper.BiomeRef(__instance) == Heightmap.Biome.None)
                {
                    WearNTearHelper.BiomeRef(__instance) = Heightmap.Biome.Ocean;
                }
            }
        }

        [HarmonyPatch("UpdateWear")]
        [HarmonyFinalizer]
        private static Exception UpdateWear_Finalizer(Exception __exception)
        {
            // Returning null swallows the exception. Only a NullReferenceException is suppressed,
            // for every piece, and any other exception is rethrown.
            if (__exception is NullReferenceException)
            {
                return null;
            }
            return __exception;
        }

        [HarmonyPatch("OnDestroy")]
        [HarmonyPostfix]
        private static void OnDestroy_Postfix(WearNTear __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // Tagged pieces report their destruction to their container.
            ShipPieceTag tag = __instance.GetComponent<ShipPieceTag>();
            if (tag != null && tag.Container != null)
            {
                tag.Container.OnPieceDestroyed(__instance);
            }
        }
    }
}
