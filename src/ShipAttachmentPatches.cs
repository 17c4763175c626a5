/*
 * Keeps a two-way map between ship UUIDs and the ZDO ids of pieces whose ShipParent names that
 * ship, fed by Harmony postfixes on ZDO load, deserialize and destroy. The forward map answers
 * per-ship lookups, and the reverse map lets a removal by id find its ship without a scan. When a
 * ship piece's ZDO data arrives over the network, the deserialize hook either releases tombstones
 * and loose items whose ShipParent was cleared or adds ShipAttachmentInitializer, so attachment
 * happens later in Start. A helper moves piece ZDOs and refreshes portals, and ShipSpawnData packs
 * a ship's spawn details into bytes and reads them back from a framed buffer.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShipBuildingMod
{
    /// <summary>
    /// Index of piece ZDOs by the ship UUID they belong to, so lookups per ship
    /// need no scan over all ZDOs.
    /// </summary>
    public static class ShipPieceZdoIndex
    {
        // shipUUID -> set of current piece ZDO UIDs.
        private static readonly Dictionary<string, HashSet<ZDOID>> s_byShip =
            new Dictionary<string, HashSet<ZDOID>>();
        // reverse lookup so we can clean up the forward index on ZDO removal without iterating.
        private static readonly Dictionary<ZDOID, string> s_shipByPiece =
            new Dictionary<ZDOID, string>();

        /// <summary>If a piece ZDO carries a ShipParent, keep it in the per-ship index up to date.</summary>
        public static void Index(ZDO zdo)
        {
            // ZDOID.None is never stored as a key, so Remove can also return early for it.
            if (zdo == null || zdo.m_uid == ZDOID.None) return;
            try
            {
                string shipUUID = zdo.GetString(ShipBuildPlugin.HashShipParent, "");
                // An empty ShipParent means the ZDO no longer belongs to a ship, so any earlier
                // entry is dropped instead of being indexed under an empty key.
                if (string.IsNullOrEmpty(shipUUID))
                {
                    Remove(zdo.m_uid);
                    return;
                }

                string previous;
                // If a piece's ShipParent changed from ship A to ship B, the piece is taken out of
                // A's set before it is added to B's, so it never sits in two sets.
                if (s_shipByPiece.TryGetValue(zdo.m_uid, out previous) && previous != shipUUID)
                {
                    HashSet<ZDOID> prevSet;
                    if (s_byShip.TryGetValue(previous, out prevSet)) prevSet.Remove(zdo.m_uid);
                }
                s_shipByPiece[zdo.m_uid] = shipUUID;

                HashSet<ZDOID> set;
                if (!s_byShip.TryGetValue(shipUUID, out set))
                {
                    set = new HashSet<ZDOID>();
                    s_byShip[shipUUID] = set;
                }
                // HashSet.Add ignores duplicates, so indexing the same ZDO on every load or
                // deserialize leaves the set unchanged.
                set.Add(zdo.m_uid);
            }
            catch { }
        }

        public static void Remove(ZDOID uid)
        {
            if (uid == ZDOID.None) return;
            try
            {
                string shipUUID;
                // Both maps change together, and a uid that is missing from the reverse map was
                // never indexed, so it is ignored.
                if (s_shipByPiece.TryGetValue(uid, out shipUUID))
                {
                    s_shipByPiece.Remove(uid);
                    HashSet<ZDOID> set;
                    if (s_byShip.TryGetValue(shipUUID, out set))
                    {
                        set.Remove(uid);
                        // Empty sets are dropped, so GetPieces returns null rather than an empty
                        // set for a ship whose last piece is gone.
                        if (set.Count == 0) s_byShip.Remove(shipUUID);
                    }
                }
            }
            catch { }
        }

        /// <summary>Returns the set of known piece UIDs for a ship (null if none indexed yet).</summary>
        public static HashSet<ZDOID> GetPieces(string shipGuid)
        {
            HashSet<ZDOID> set;
            // This is the index's own set and not a copy, so callers see later updates, and any
            // change they make alters the index.
            if (!string.IsNullOrEmpty(shipGuid) && s_byShip.TryGetValue(shipGuid, out set)) return set;
            return null;
        }

        public static void Clear()
        {
            s_byShip.Clear();
            s_shipByPiece.Clear();
        }
    }

    /// <summary>
    /// Shared helpers for detecting and moving ship piece ZDOs.
    /// </summary>
    public static class ShipPieceZdoHelper
    {
        /// <summary>True when a prefab is a teleport-world portal.</summary>
        public static bool IsPortalPrefab(GameObject prefab)
        {
            return prefab != null && prefab.GetComponent<TeleportWorld>() != null;
        }

        /// <summary>True when a ZDO belongs to a portal prefab.</summary>
        public static bool IsPortalZDO(ZDO zdo)
        {
            try
            {
                if (zdo == null) return false;
                // The game's cached set of portal prefab hashes is used when present; otherwise
                // the prefab is checked for a TeleportWorld component. Any exception reads as not
                // a portal.
                if (Game.instance != null && Game.instance.PortalPrefabHash != null)
                    return Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab());
                if (ZNetScene.instance == null) return false;
                return IsPortalPrefab(ZNetScene.instance.GetPrefab(zdo.GetPrefab()));
            }
            catch { return false; }
        }

        public static void MovePieceZDO(ZDO zdo, Vector3 pos, Quaternion rot)
        {
            if (zdo == null || ZDOMan.instance == null) return;

            try
            {
                // Only the owner writes the ZDO's transform; for any other peer the call does
                // nothing.
                if (!zdo.IsOwner()) return;

                zdo.SetPosition(pos);
                zdo.SetRotation(rot);

                // Portals need the portal list refreshed after moving.
                if (IsPortalZDO(zdo))
                    ZDOMan.instance.SetDirtyPortals();
            }
            catch (Exception)
            {
            }
        }
    }

    [HarmonyPatch]
    public static class ShipZdoPatches
    {
        // Keeps ShipPieceZdoIndex in step with ZDO lifetime (load / deserialize / destroy) and
        // re-queues ship pieces for attachment when their ZDO data arrives over the network.

        [HarmonyPatch(typeof(ZDO), "Load")]
        [HarmonyPostfix]
        private static void ZDO_Load_Postfix(ZDO __instance) => ShipPieceZdoIndex.Index(__instance);

        [HarmonyPatch(typeof(ZDO), "Deserialize")]
        [HarmonyPostfix]
        private static void ZDO_Deserialize_Postfix(ZDO __instance)
        {
            // Indexing runs before the scene lookup, so the index stays current even for ZDOs that
            // have no instantiated object.
            ShipPieceZdoIndex.Index(__instance);

            if (ZNetScene.instance == null) return;
            ZNetView view = ZNetScene.instance.FindInstance(__instance);
            // Without a live instance there is no transform or component to update; only the ZDO
            // data was indexed above.
            if (view == null || !view.IsValid()) return;

            // Only handle ZDOs that are valid ship pieces.
            if (!ShipPiecePrefabValidator.IsShipPieceZDO(__instance)) return;

            ShipPieceTag tag = view.GetComponent<ShipPieceTag>();
            string shipParentUUID = __instance.GetString(ShipBuildPlugin.HashShipParent, "");

            // ShipParent was cleared: detach tombstones and loose items from the ship and let them
            // behave normally again.
            if (string.IsNullOrEmpty(shipParentUUID))
            {
                ItemDrop itemDrop = view.GetComponent<ItemDrop>();
                if (tag != null)
                {
                    // Only tombstones and loose item drops are released here; other pieces keep
                    // their tag and container when ShipParent is cleared.
                    if (view.GetComponent<TombStone>() != null || (itemDrop != null && ShipAttachmentPhysics.IsLooseItem(itemDrop)))
                    {
                        if (tag.Container != null) tag.Container.AttachedPieces.Remove(view);
                        tag.Container = null;
                        // Unparenting keeps the world pose, which is then replaced by the ZDO's
                        // stored position and rotation, so the object lands where the network data
                        // puts it.
                        view.transform.SetParent(null, true);
                        view.transform.position = __instance.GetPosition();
                        view.transform.rotation = __instance.GetRotation();
                        if (itemDrop != null)
                            foreach (var col in itemDrop.GetComponentsInChildren<Collider>(true)) col.isTrigger = false;
                        // Physics, floating and transform sync are turned back on, undoing what
                        // PieceAttachmentQueue.Enqueue turned off. The tag is then destroyed, so
                        // later checks treat the object as unattached.
                        ShipAttachmentPhysics.Resume(view.gameObject);
                        Floating floater = view.GetComponent<Floating>();
                        if (floater != null) floater.enabled = true;
                        ZSyncTransform zsync = view.GetComponent<ZSyncTransform>();
                        if (zsync != null) zsync.enabled = true;
                        UnityEngine.Object.Destroy(tag);
                    }
                }
                return;
            }

            // Already attached and parented to its container: nothing to do.
            if (tag != null && tag.Container != null && view.transform.parent == tag.Container.transform)
            {
                return;
            }

            // Defer attachment to ShipAttachmentInitializer.Start.
            if (view.GetComponent<ShipAttachmentInitializer>() == null)
            {
                // The check avoids a second initializer when one added by ZNetView_Awake_Patch has
                // not run Start yet; each initializer removes itself after one attempt.
                view.gameObject.AddComponent<ShipAttachmentInitializer>();
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "DestroyZDO", new Type[] { typeof(ZDO) })]
        [HarmonyPostfix]
        private static void ZDOMan_DestroyZDO_Postfix(ZDO zdo)
        {
            if (zdo != null) ShipPieceZdoIndex.Remove(zdo.m_uid);
        }

        [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
        [HarmonyPostfix]
        private static void ZDOMan_HandleDestroyedZDO_Postfix(ZDOID uid)
        {
            // Covers destruction that is reported only by id, where no ZDO object is passed in.
            ShipPieceZdoIndex.Remove(uid);
        }
    }

    /// <summary>
    /// Holds a ship's spawn details. Read compares World with the caller's world id and rejects
    /// data from any other world.
    /// </summary>
    internal sealed class ShipSpawnData
    {
        internal const int Magic = 0x42534831;
        internal long World;
        internal string ShipUUID = "";
        internal string ShipID = "";
        internal string BedID = "";
        internal string LocalPos = "";

        internal byte[] Serialize()
        {
            using (var ms = new System.IO.MemoryStream())
            using (var w = new System.IO.BinaryWriter(ms))
            {
                // Writes the body only: format version 1, the world id, then four length-prefixed
                // strings. Read expects this body preceded by its length and followed by the
                // length again and the Magic marker.
                w.Write(1);
                w.Write(World);
                w.Write(ShipUUID);
                w.Write(ShipID);
                w.Write(BedID);
                w.Write(LocalPos);
                return ms.ToArray();
            }
        }

        internal static ShipSpawnData Read(byte[] bytes, long world)
        {
            // Twelve bytes is the smallest buffer that can hold the leading length plus the
            // trailing length and marker.
            if (bytes == null || bytes.Length < 12) return null;
            try
            {
                using (var ms = new System.IO.MemoryStream(bytes, false))
                using (var r = new System.IO.BinaryReader(ms))
                {
                    // The trailer is the last eight bytes: the body length, then Magic. For a
                    // 40-byte buffer with a 24-byte body, the trailer starts at 32 and the leading
                    // length sits at 40 - 12 - 24 = 4.
                    ms.Position = bytes.Length - 8;
                    int len = r.ReadInt32();
                    // The test len > bytes.Length - 12 keeps the computed start at zero or above,
                    // so a corrupt length fails here instead of seeking before the buffer.
                    if (r.ReadInt32() != Magic || len < 12 || len > bytes.Length - 12) return null;
                    ms.Position = bytes.Length - 12 - len;
                    // The leading copy of the length must match the trailing one, and the version
                    // must be 1.
                    if (r.ReadInt32() != len || r.ReadInt32() != 1) return null;
                    var d = new ShipSpawnData { World = r.ReadInt64() };
                    if (d.World != world) return null;
                    d.ShipUUID = r.ReadString(); d.ShipID = r.ReadString(); d.BedID = r.ReadString(); d.LocalPos = r.ReadString();
                    // The four strings must end exactly where the trailer begins, so leftover or
                    // overrunning bytes reject the data.
                    return ms.Position == bytes.Length - 8 ? d : null;
                }
            }
            catch (System.IO.IOException)
            {
                // Reading past the end throws an IOException subtype; both caught exception types
                // give null instead of an exception.
                return null;
            }
            catch (System.ArgumentException)
            {
                return null;
            }
        }
    }
}
