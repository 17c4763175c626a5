/*
 * Feeds the shield dome image effect with each generator's dome position while that dome moves.
 * The Update postfix remembers, per generator instance, the last position it pushed. On first
 * sight or after movement it records the new position and hands radius, fuel and last hit time to
 * the effect on clients with graphics. It then bumps the game's static change counter. The
 * OnDestroy postfix drops the instance from that map.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ShipBuildingMod
{
    [HarmonyPatch]
    public static class ShieldGenerator_Patches
    {
        private static readonly Dictionary<ShieldGenerator, Vector3> s_lastSentPositions = new Dictionary<ShieldGenerator, Vector3>();

        /// <summary>
        /// Read and written with a null target, so it is used as a static field that caches the one
        /// effect found.
        /// </summary>
        private static readonly FieldInfo s_shieldDomeEffectField = AccessTools.Field(typeof(ShieldGenerator), "m_shieldDomeEffect");
        private static readonly FieldInfo s_instanceChangeIDField = AccessTools.Field(typeof(ShieldGenerator), "m_instanceChangeID");
        private static readonly AccessTools.FieldRef<ShieldGenerator, float> s_lastFuelRef = AccessTools.FieldRefAccess<ShieldGenerator, float>("m_lastFuel");
        private static readonly AccessTools.FieldRef<ShieldGenerator, float> s_radiusRef = AccessTools.FieldRefAccess<ShieldGenerator, float>("m_radius");
        private static readonly AccessTools.FieldRef<ShieldGenerator, float> s_lastHitTimeRef = AccessTools.FieldRefAccess<ShieldGenerator, float>("m_lastHitTime");

        [HarmonyPatch(typeof(ShieldGenerator), "Update")]
        [HarmonyPostfix]
        private static void ShieldGenerator_Update_Postfix(ShieldGenerator __instance)
        {
            if (__instance == null || __instance.m_shieldDome == null) return;

            Vector3 currentPos = __instance.m_shieldDome.transform.position;

            // Change IDs are broadcast only when the dome has moved more than 2 cm.
            if (!s_lastSentPositions.TryGetValue(__instance, out Vector3 lastSent) || (currentPos - lastSent).sqrMagnitude > 0.0004f)
            {
                // Recorded before the push so the threshold is measured from the last pushed
                // position. Example: a dome drifting 1.5 cm per frame squares to 0.000225, below
                // 0.0004, so the first frame is skipped; after the second frame the 3 cm total
                // gives 0.0009 and triggers a push.
                s_lastSentPositions[__instance] = currentPos;

                if (!ShipBuildPlugin.IsDedicatedServer)
                {
                    // When the cached effect is missing, it is looked up on the main camera first
                    // and then anywhere in the scene. The result, even null, is stored back so
                    // later calls read the cache.
                    ShieldDomeImageEffect? effect = s_shieldDomeEffectField?.GetValue(null) as ShieldDomeImageEffect;
                    if (effect == null)
                    {
                        if (Camera.main != null)
                        {
                            effect = Camera.main.GetComponent<ShieldDomeImageEffect>();
                        }
                        if (effect == null)
                        {
                            effect = Object.FindFirstObjectByType<ShieldDomeImageEffect>();
                        }
                        s_shieldDomeEffectField?.SetValue(null, effect);
                    }

                    if (effect != null)
                    {
                        // Each private value falls back to 0 if its field accessor could not be
                        // built.
                        float lastFuel = s_lastFuelRef != null ? s_lastFuelRef(__instance) : 0f;
                        float radius = s_radiusRef != null ? s_radiusRef(__instance) : 0f;
                        float lastHitTime = s_lastHitTimeRef != null ? s_lastHitTimeRef(__instance) : 0f;
                        effect.SetShieldData(__instance, currentPos, radius, lastFuel, lastHitTime);
                    }
                }

                if (s_instanceChangeIDField != null)
                {
                    int current = (int)s_instanceChangeIDField.GetValue(null);
                    s_instanceChangeIDField.SetValue(null, current + 1);
                }
            }
        }

        [HarmonyPatch(typeof(ShieldGenerator), "OnDestroy")]
        [HarmonyPostfix]
        private static void ShieldGenerator_OnDestroy_Postfix(ShieldGenerator __instance)
        {
            if (__instance != null)
            {
                s_lastSentPositions.Remove(__instance);
            }
        }
    }
}
