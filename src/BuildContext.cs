/*
 * Holds one static Ship reference that any code may read or set.
 */
using UnityEngine;
using HarmonyLib;

namespace ShipBuildingMod
{
    public static class BuildContext
    {
        public static Ship TargetShip;
    }
}
