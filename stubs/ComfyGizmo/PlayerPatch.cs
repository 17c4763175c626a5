// Stand-in for the optional gizmo mod: the rotation delegate that the plug-in soft-patches.
using UnityEngine;

namespace ComfyGizmo
{
    public static class PlayerPatch
    {
        /// <summary>
        /// The rotation the gizmo holds, or null when it holds none; set from the host side.
        /// </summary>
        public static Quaternion? s_heldRotation;

        /// <summary>
        /// Returns the gizmo's rotation when it has one, else the rotation it was given.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Quaternion PlaceRotationDelegate(Quaternion rotation)
        {
            return s_heldRotation ?? rotation;
        }
    }
}
