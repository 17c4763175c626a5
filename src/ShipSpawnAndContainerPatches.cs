using HarmonyLib;
using UnityEngine;

namespace ShipBuildingMod
{
    /// <summary>
    /// Centralizes ZNetView awake attempts for ship-piece assignment.
    /// </summary>
    [HarmonyPatch(typeof(ZNetView), "Awake")]
    public static class ZNetView_Awake_Patch
    {
        [HarmonyPostfix]
        private static void ZNetView_Awake_Postfix(ZNetView __instance)
        {
            var zdo = __instance.GetZDO();
            if (zdo == null) return;

            string shipUUID = zdo.GetString(ShipBuildPlugin.HashShipParent, "");
            
            if (string.IsNullOrEmpty(shipUUID))
            {
                return;
            }

            // ZDOs that are not valid ship pieces get their ShipParent cleared on the server.
            if (!ShipPiecePrefabValidator.IsShipPieceZDO(zdo))
            {
                // Only the server clears invalid parents, taking ownership first so the write is
                // allowed and then syncs.
                if (ZNet.instance != null && ZNet.instance.IsServer() && __instance.IsValid())
                {
                    ShipPieceZdoIndex.Remove(zdo.m_uid);
                    if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                    zdo.Set(ShipBuildPlugin.HashShipParent, "");
                }
                return;
            }

            ShipPieceZdoIndex.Index(__instance.GetZDO());

            // Skip pieces that are already attached to a container.
            ShipPieceTag existingTag = __instance.GetComponent<ShipPieceTag>();
            if (existingTag != null && existingTag.Container != null)
            {
                return;
            }

            WearNTear wnt = __instance.GetComponent<WearNTear>();
            if (wnt != null)
            {
                // Ship pieces get no support wear and are not treated as static, because they move
                // with the hull.
                wnt.m_noSupportWear = true;
                wnt.m_staticPosition = false;
            }

            Piece p = __instance.GetComponent<Piece>();
            if (p != null)
            {
                p.m_noInWater = false;
            }

            // Defer attachment to ShipAttachmentInitializer.Start.
            __instance.gameObject.AddComponent<ShipAttachmentInitializer>();
        }
    }


    /// <summary>
    /// Attaches the piece to its ship on Start, or queues it until the ship spawns.
    /// </summary>
    public sealed class ShipAttachmentInitializer : MonoBehaviour
    {
        void Start()
        {
            ZNetView view = GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                string parentUUID = view.GetZDO().GetString(ShipBuildPlugin.HashShipParent, "");
                if (!string.IsNullOrEmpty(parentUUID))
                {
                    Ship ship;
                    if (ShipRegistry.ShipsByUUID.TryGetValue(parentUUID, out ship) && ship)
                    {
                        PieceAttachmentQueue.AttachToShip(ship, view);
                    }
                    else
                    {
                        PieceAttachmentQueue.Enqueue(parentUUID, view);
                    }
                }
            }
            // The initializer runs once; Deserialize may add a new one later.
            Destroy(this);
        }
    }
    /// <summary>
    /// Once a Ship's Awake completes, drain any pieces that were queued for this UUID.
    /// </summary>
    [HarmonyPatch(typeof(Ship), "Awake")]
    public static class Ship_Awake_Patch
    {
        [HarmonyPostfix]
        private static void Ship_Awake_Postfix(Ship __instance)
        {
            ZNetView zview = __instance.GetComponent<ZNetView>();
            if (zview == null || zview.GetZDO() == null) return;

            ShipPiecesContainer container = __instance.GetComponent<ShipPiecesContainer>() ?? __instance.gameObject.AddComponent<ShipPiecesContainer>();
            // The UUID is set up here because pieces may be waiting before the container's own
            // setup has run.
            container.InitUUID();

            if (!string.IsNullOrEmpty(container.ShipUUID))
                PieceAttachmentQueue.CheckPending(container.ShipUUID, __instance);
        }
    }

}
