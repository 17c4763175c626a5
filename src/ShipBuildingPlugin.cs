/*
 * Entry point of the plugin. On load it applies every Harmony patch in the assembly plus an
 * optional patch for the gizmo mod. It checks the portal teleport deadline once per frame and
 * removes its patches when destroyed. It also holds the shared keys under which ship ids, parent
 * links, local poses and spawn bed data are stored in ZDOs and player custom data, with
 * precomputed hashes for the ZDO ones.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using System;
using System.Reflection;

namespace ShipBuildingMod
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    [BepInDependency("bruce.valheim.comfymods.gizmo", BepInDependency.DependencyFlags.SoftDependency)]
    public class ShipBuildPlugin : BaseUnityPlugin
    {
        public const string ModGUID = "com.Dalnono.shipbuildmod";
        public const string ModName = "ShipBuildMod";
        public const string ModVersion = "4.0.15";

        public const string KeyShipUUID = "ShipBuild_ShipUUID";
        public const string KeyShipParent = "ShipBuild_ParentUUID";
        public const string KeyLocalPos = "ShipBuild_LocalPos";
        public const string KeyLocalRot = "ShipBuild_LocalRot";

        /// <summary>
        /// ZDO getters and setters take these integer hashes rather than the key strings, so each
        /// is computed once at load.
        /// </summary>
        public static readonly int HashShipParent = KeyShipParent.GetStableHashCode();
        public static readonly int HashShipUUID = KeyShipUUID.GetStableHashCode();
        public static readonly int HashLocalPos = KeyLocalPos.GetStableHashCode();
        public static readonly int HashLocalRot = KeyLocalRot.GetStableHashCode();
        public static readonly int HashParentZDOID = "ShipBuild_ParentZDOID".GetStableHashCode();

        public const string KeySpawnShipUUID = "ShipBuild_SpawnShipUUID";
        public const string KeySpawnShipZDOID = "ShipBuild_SpawnShipZDOID";
        public const string KeySpawnBedLocalPos = "ShipBuild_SpawnBedLocalPos";
        public const string KeySpawnBedZDOID = "ShipBuild_SpawnBedZDOID";
        public const string KeySpawnWorld = "ShipBuild_SpawnWorld";

        // A dedicated server runs without a graphics device.
        public static bool IsDedicatedServer => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

        private Harmony? m_harmony;

        private void Awake()
        {
            m_harmony = new Harmony(ModGUID);
            m_harmony.PatchAll(typeof(ShipBuildPlugin).Assembly);

            // Runs after the main patching so the optional gizmo patch uses the same Harmony
            // instance and is removed with UnpatchAll.
            ComfyGizmoCompat.TryPatch(m_harmony);

            Logger.LogInfo($"{ModName} v{ModVersion} loaded successfully.");
        }

        private void Update()
        {
            // Runs every frame for as long as the plugin object lives.
            ShipPortalTeleport.CheckDeadline();
        }

        private void OnDestroy()
        {
            m_harmony?.UnpatchAll(ModGUID);
        }
    }


    public static class ComfyGizmoCompat
    {
        /// <summary>
        /// Looks the optional type up by name so the plugin holds no hard reference to it. If the
        /// type or either method is absent, nothing is patched. Any exception is logged as a
        /// warning instead of stopping load.
        /// </summary>
        public static void TryPatch(Harmony harmony)
        {
            try
            {
                Type? comfyPlayerPatchType = AccessTools.TypeByName("ComfyGizmo.PlayerPatch");
                if (comfyPlayerPatchType != null)
                {
                    MethodInfo? original = AccessTools.Method(comfyPlayerPatchType, "PlaceRotationDelegate");
                    MethodInfo? postfix = AccessTools.Method(typeof(ComfyGizmoCompat), nameof(PlaceRotationDelegate_Postfix));
                    if (original != null && postfix != null)
                    {
                        harmony.Patch(original, postfix: new HarmonyMethod(postfix));
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[ShipBuildMod] Soft-patch for ComfyGizmo was skipped or failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Only acts while a build target ship is set. When the gizmo's delegate returned something
        /// other than its input rotation, that result is premultiplied by the ship's rotation, so
        /// it is expressed in the ship's frame; an unchanged rotation passes through. Example: a
        /// 90° yaw from the gizmo on a ship yawed 30° comes out as 120° of yaw.
        /// </summary>
        private static void PlaceRotationDelegate_Postfix(Quaternion rotation, ref Quaternion __result)
        {
            Ship? targetShip = BuildContext.TargetShip;
            if (targetShip == null) return;

            if (__result != rotation)
            {
                __result = targetShip.transform.rotation * __result;
            }
        }
    }
}
