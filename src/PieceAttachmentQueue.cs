using System.Collections.Generic;
using UnityEngine;

namespace ShipBuildingMod
{
    /// <summary>
    /// Queues piece ZNetViews whose persisted ship parent is a ship UUID not instantiated yet.
    /// Pieces stay frozen and detached until the ship spawns and drains the queue.
    /// </summary>
    public static class PieceAttachmentQueue
    {
        // shipUUID -> list of piece ZNetViews waiting for this ship to spawn
        private static readonly Dictionary<string, List<ZNetView>> s_queue =
            new Dictionary<string, List<ZNetView>>();

        /// <summary>Queue a piece ZNetView for deferred ship attachment.</summary>
        public static void Enqueue(string shipUUID, ZNetView piece)
        {
            // Null or empty UUIDs and destroyed views are ignored, so nothing is frozen without a
            // queue entry.
            if (string.IsNullOrEmpty(shipUUID) || piece == null) return;
            if (!s_queue.ContainsKey(shipUUID))
                s_queue[shipUUID] = new List<ZNetView>();
            // The same view can be enqueued again by a later Start; the list keeps it once, but
            // freezing below still runs each time.
            if (!s_queue[shipUUID].Contains(piece))
            {
                s_queue[shipUUID].Add(piece);
            }
            // Ensure it doesn't float/move before it is parented to the ship
            ShipAttachmentPhysics.Freeze(piece.gameObject);
            // Floating and transform sync stay off until the piece is registered on a ship;
            // nothing in this class turns them back on.
            Floating floater = piece.GetComponent<Floating>();
            if (floater != null) floater.enabled = false;

            ZSyncTransform zsync = piece.GetComponent<ZSyncTransform>();
            if (zsync != null) zsync.enabled = false;
        }

        /// <summary>Returns true if there are pieces waiting for a ship with this UUID.</summary>
        public static bool HasPending(string shipUUID)
        {
            if (string.IsNullOrEmpty(shipUUID)) return false;
            List<ZNetView> pending;
            return s_queue.TryGetValue(shipUUID, out pending) && pending.Count > 0;
        }

        /// <summary>Clears queued pieces for a UUID.</summary>
        public static void ClearQueueForShip(string shipUUID)
        {
            if (string.IsNullOrEmpty(shipUUID)) return;
            s_queue.Remove(shipUUID);
        }


        /// <summary>Called from Ship.Awake patch to attach any queued pieces to the freshly-spawned ship.</summary>
        public static void CheckPending(string shipUUID, Ship ship)
        {
            // A destroyed ship is rejected with the implicit Unity bool, which also catches
            // objects that are destroyed but not yet null.
            if (string.IsNullOrEmpty(shipUUID) || !ship) return;
            List<ZNetView> pending;
            if (s_queue.TryGetValue(shipUUID, out pending))
            {
                // Walks backwards; entries are only read, so the order does not change what gets
                // attached.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    ZNetView pieceView = pending[i];
                    if (pieceView && pieceView.IsValid())
                    {
                        // The parent is read again because it may have changed while the piece
                        // waited; a piece now pointing elsewhere is dropped from this queue
                        // without attaching.
                        string parentUUID = pieceView.GetZDO().GetString(ShipBuildPlugin.HashShipParent, "");
                        if (parentUUID == shipUUID)
                        {
                            AttachToShip(ship, pieceView);
                        }
                    }
                }
                // The whole entry is removed after the pass, so pieces that were skipped must be
                // queued again by some other path.
                s_queue.Remove(shipUUID);
            }
        }

        /// <summary>
        /// Places a piece on the ship from its stored local pose, or from its current world pose
        /// when none is stored yet.
        /// </summary>
        public static void AttachToShip(Ship ship, ZNetView pieceView)
        {
            if (!ship || !pieceView || !pieceView.IsValid()) return;

            ShipPiecesContainer container = ship.GetComponent<ShipPiecesContainer>() ?? ship.gameObject.AddComponent<ShipPiecesContainer>();
            // Ensure UUID is set (in case listed before awake finishes)
            container.InitUUID();
            
            Vector3 localPosition;
            bool hasLocal = pieceView.GetZDO().GetVec3(ShipBuildPlugin.HashLocalPos, out localPosition);
            Vector3 localEuler = pieceView.GetZDO().GetVec3(ShipBuildPlugin.HashLocalRot, Vector3.zero);
            if (!hasLocal)
            {
                // No stored local transform yet: derive it from the current world transform
                if (pieceView.GetComponent<TeleportWorld>() != null) return;
                localPosition = ship.transform.InverseTransformPoint(pieceView.transform.position);
                // Rotation relative to the ship, for example ship yaw 90 and piece yaw 120 gives
                // local yaw 30.
                localEuler = (Quaternion.Inverse(ship.transform.rotation) * pieceView.transform.rotation).eulerAngles;
                // Only the owner writes the derived pose, so non-owners get the same values later
                // through the ZDO and do not overwrite each other.
                if (pieceView.IsOwner())
                {
                    pieceView.GetZDO().Set(ShipBuildPlugin.HashLocalPos, localPosition);
                    pieceView.GetZDO().Set(ShipBuildPlugin.HashLocalRot, localEuler);
                }
            }
            
            container.RegisterPiece(pieceView, localPosition, Quaternion.Euler(localEuler));
        }
    }
}
