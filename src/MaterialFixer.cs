using System.Collections.Generic;
using UnityEngine;

namespace ShipBuildingMod
{
    /// <summary>
    /// Strips position-based vertex displacement (ValueNoise, RippleDistance) from
    /// building piece materials and enables local-position triplanar mapping, so their
    /// rendering doesn't depend on the piece's world position.
    /// </summary>
    public static class MaterialFixer
    {
        private static readonly int TriplanarLocalPos = Shader.PropertyToID("_TriplanarLocalPos");
        private static readonly int RippleDistance = Shader.PropertyToID("_RippleDistance");
        private static readonly int ValueNoise = Shader.PropertyToID("_ValueNoise");
        /// <summary>
        /// Keyed by the shared original, so every renderer using one material gets the same single
        /// copy and each material is duplicated at most once.
        /// </summary>
        private static readonly Dictionary<Material, Material> s_fixedMaterialCache = new();

        /// <summary>
        /// Duplicates materials that need fixing so the shared originals are not modified.
        /// </summary>
        public static void FixPieceMaterials(ZNetView netView)
        {
            // Material work is only for rendering, so a dedicated server never creates copies.
            if (ShipBuildPlugin.IsDedicatedServer || netView == null)
            {
                return;
            }

            Renderer[] renderers = netView.GetComponentsInChildren<Renderer>(false);

            foreach (Renderer rend in renderers)
            {
                // Renderers under a Switch are left with their shared materials.
                if (rend == null || rend.GetComponentInParent<Switch>() != null)
                {
                    continue;
                }

                if (rend is not MeshRenderer && rend is not SkinnedMeshRenderer)
                {
                    continue;
                }

                Material[] mats = rend.sharedMaterials;
                if (mats == null || mats.Length == 0)
                {
                    continue;
                }

                bool dirty = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material fixedMat = FixMaterial(mats[i]);
                    // The copy is written back into the array instead of being changed in place,
                    // so the shared original stays untouched.
                    if (fixedMat != null && fixedMat != mats[i])
                    {
                        mats[i] = fixedMat;
                        dirty = true;
                    }
                }

                if (dirty)
                {
                    // The array is written back only if at least one slot changed, which avoids
                    // reassigning sharedMaterials for nothing.
                    rend.sharedMaterials = mats;
                }
            }
        }

        private static Material FixMaterial(Material original)
        {
            if (original == null)
            {
                return null;
            }

            bool hasRipple = original.HasProperty(RippleDistance);
            bool hasValueNoise = original.HasProperty(ValueNoise);
            bool hasTriplanarLocalPos = original.HasProperty(TriplanarLocalPos);

            // Materials without any of the three properties need no copy and are returned as they
            // are.
            if (!hasRipple && !hasValueNoise && !hasTriplanarLocalPos)
            {
                return original;
            }

            // Skip the global/environment shaders — they use position-based noise for
            // wind sway on vegetation and that is correct behavior.
            string shaderName = original.shader != null ? original.shader.name : "";
            // Matched as substrings of the shader name, so any shader whose name contains one of
            // these words is skipped.
            if (shaderName.Contains("Vegetation") || shaderName.Contains("Rock") || shaderName.Contains("Terrain"))
            {
                return original;
            }

            // The cache is checked only after both early returns, so it holds only materials that
            // really were changed.
            if (s_fixedMaterialCache.TryGetValue(original, out Material cached))
            {
                return cached;
            }

            Material copy = new Material(original);

            if (hasValueNoise)
            {
                copy.SetFloat(ValueNoise, 0f);
            }

            if (hasRipple)
            {
                copy.SetFloat(RippleDistance, 0f);
            }

            // Derive triplanar texture coordinates from the piece's local position so
            // texture patterns follow the piece rather than the world.
            if (hasTriplanarLocalPos)
            {
                copy.SetFloat(TriplanarLocalPos, 1f);
            }

            s_fixedMaterialCache[original] = copy;
            return copy;
        }
    }
}
