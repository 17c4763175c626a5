/*
 * Compares two sets of original methods: those the plug-in's patch attributes name, found by
 * reflection over its assembly, and those Harmony reports as patched with the mod's GUID among the
 * owners. The test checks that the sets match after load, that stopping the host empties the
 * patched set, and that restarting logs the load line and restores the same set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ShipBuildingMod;
using Xunit;

namespace ShipBuildMod.Tests
{
    public class PluginLoadTests : SceneTest
    {
        /// <summary>
        /// Attributes are matched by simple type name, so a method carrying none of these four is
        /// skipped as not a patch.
        /// </summary>
        private static readonly string[] s_patchKinds = { "HarmonyPrefix", "HarmonyPostfix", "HarmonyTranspiler", "HarmonyFinalizer" };

        /// <summary>
        /// J1: the loaded plug-in has patched every method its patch attributes name (and the gizmo's
        /// delegate), says so in its log, and destroying it removes every patch.
        /// </summary>
        [Fact]
        public void Load_patches_every_named_target_and_destroy_removes_them()
        {
            HashSet<MethodBase> expected = AttributeTargets();
            // The expected set is the attribute targets plus this delegate, so any extra or
            // missing patched method fails the equality.
            expected.Add(AccessTools.Method("ComfyGizmo.PlayerPatch:PlaceRotationDelegate"));
            Assert.Equal(expected, PatchedByMod());

            PluginHost.Stop();
            Assert.Empty(PatchedByMod());

            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            // Captures what Start writes so the load message can be checked; the finally block
            // restores the console even if Start throws.
            Console.SetOut(log);
            try
            {
                PluginHost.Start();
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("ShipBuildMod v4.0.15 loaded successfully.", log.ToString());
            Assert.Equal(expected, PatchedByMod());
        }

        private static HashSet<MethodBase> PatchedByMod()
        {
            return Harmony.GetAllPatchedMethods()
                .Where(method => Harmony.GetPatchInfo(method)?.Owners.Contains(ShipBuildPlugin.ModGUID) == true)
                .ToHashSet();
        }

        /// <summary>
        /// The originals named by the class and method attributes of every patch method in src/.
        /// </summary>
        private static HashSet<MethodBase> AttributeTargets()
        {
            HashSet<MethodBase> targets = new HashSet<MethodBase>();
            foreach (Type type in typeof(ShipBuildPlugin).Assembly.GetTypes())
            {
                HarmonyMethod classInfo = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(type));
                foreach (MethodInfo patch in AccessTools.GetDeclaredMethods(type))
                {
                    if (!patch.GetCustomAttributes().Any(attribute => s_patchKinds.Contains(attribute.GetType().Name)))
                    {
                        continue;
                    }
                    // Method-level attribute values are merged over the class-level ones, so the
                    // method's values take precedence where both are set.
                    HarmonyMethod info = classInfo.Merge(HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromMethod(patch)));
                    MethodInfo original = AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes);
                    // A patch whose merged attributes resolve to no method fails here with its
                    // type and name instead of adding null.
                    Assert.True(original != null, $"{type.Name}.{patch.Name} names no method");
                    targets.Add(original);
                }
            }
            return targets;
        }
    }
}
