/*
 * Keeps a process-wide map from ship keys to live Ship components, and sorts ZDOs by what their
 * prefab carries. A ship's key is a GUID that the owner stores on its ZDO. When no GUID is stored
 * and the caller is not the owner, the key is the ZDOID string instead. RegisterShip also files
 * the same Ship under its ZDOID string, so a lookup by either key reaches one instance, and
 * UnregisterShip drops every key mapped to that instance. TryParseZDOID turns "userId:id" text
 * back into a ZDOID.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Globalization;
using BepInEx.Logging;

// UUID registration and ZDOID string parsing/validation helpers.
namespace ShipBuildingMod
{
    public static class ShipRegistry
    {
        public static readonly Dictionary<string, Ship> ShipsByUUID = new Dictionary<string, Ship>();

        /// <summary>
        /// Returns the ship's stored GUID and stamps one on the owner's first call. A non-owner
        /// with no stored value gets the ZDOID string instead, so before the owner stamps it a ship
        /// can yield a different key on different peers. A null ZDO gives an empty string.
        /// </summary>
        public static string GetOrCreateShipUUID(ZDO shipZDO)
        {
            if (shipZDO == null)
            {
                return string.Empty;
            }

            string uuid = shipZDO.GetString(ShipBuildPlugin.HashShipUUID, "");
            if (string.IsNullOrEmpty(uuid))
            {
                // Only the owner may stamp a new UUID; others fall back to the
                // stable ZDOID, which is already collision-free.
                if (!shipZDO.IsOwner())
                {
                    return shipZDO.m_uid.ToString();
                }
                uuid = System.Guid.NewGuid().ToString();
                // Stored on the ZDO so later calls read the same value instead of minting a new
                // GUID each time.
                shipZDO.Set(ShipBuildPlugin.HashShipUUID, uuid);
            }
            return uuid;
        }

        /// <summary>
        /// An empty key or a null ship is ignored. Registering a key again overwrites its earlier
        /// mapping.
        /// </summary>
        public static void RegisterShip(string uuid, Ship ship)
        {
            if (string.IsNullOrEmpty(uuid) || ship == null)
            {
                return;
            }

            ShipsByUUID[uuid] = ship;

            // Secondary lookup by ZDOID — same Ship instance
            ZNetView nview = ship.GetComponent<ZNetView>();
            if (nview != null && nview.GetZDO() != null)
            {
                string zdoidStr = nview.GetZDO().m_uid.ToString();
                // Skips the second entry when the key passed in is already the ZDOID string, such
                // as a non-owner's fallback from GetOrCreateShipUUID.
                if (!string.IsNullOrEmpty(zdoidStr) && zdoidStr != uuid)
                {
                    ShipsByUUID[zdoidStr] = ship;
                }
            }
        }

        public static void UnregisterShip(string uuid)
        {
            if (string.IsNullOrEmpty(uuid))
            {
                return;
            }

            // Matches by reference, so passing either the GUID key or the ZDOID key clears both
            // entries for that Ship.
            if (ShipsByUUID.TryGetValue(uuid, out Ship referenceShip))
            {
                // Remove all keys pointing to this ship (covers both UUID and ZDOID keys)
                var keysToRemove = new List<string>();
                foreach (var kvp in ShipsByUUID)
                {
                    if (kvp.Value == referenceShip)
                    {
                        keysToRemove.Add(kvp.Key);
                    }
                }
                foreach (string key in keysToRemove)
                {
                    ShipsByUUID.Remove(key);
                }
            }
            ShipsByUUID.Remove(uuid);
        }

        /// <summary>
        /// Accepts exactly two colon-separated integers, parsed with invariant culture. For
        /// example, "12345:67" gives user 12345 and id 67. Anything else, including a GUID string
        /// (which has no colon), returns false and leaves zdoid as ZDOID.None.
        /// </summary>
        public static bool TryParseZDOID(string str, out ZDOID zdoid)
        {
            zdoid = ZDOID.None;
            if (string.IsNullOrEmpty(str))
            {
                return false;
            }

            string[] parts = str.Split(':');
            if (parts.Length == 2 &&
                long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long userId) &&
                uint.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint id))
            {
                zdoid = new ZDOID(userId, id);
                return true;
            }
            return false;
        }
    }

    public static class ShipPiecePrefabValidator
    {
        public static bool IsKnownPrefab(ZDO zdo)
        {
            return ZNetScene.instance != null && ZNetScene.instance.GetPrefab(zdo.GetPrefab()) != null;
        }

        /// <summary>
        /// A prefab counts as a ship piece when it has a Piece, TombStone or ItemDrop component. A
        /// null ZDO, or a prefab the scene cannot find yet, answers false without caching.
        /// </summary>
        public static bool IsShipPieceZDO(ZDO zdo)
        {
            if (zdo == null)
            {
                return false;
            }

            int prefabHash = zdo.GetPrefab();
            if (s_cache.TryGetValue(prefabHash, out bool cached))
            {
                return cached;
            }

            bool isShipPiece = false;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            if (prefab == null)
            {
                // Client may not have loaded this prefab yet — don't cache negative result
                // so we have a chance to classify correctly once the prefab loads
                return false;
            }

            if (prefab != null)
            {
                isShipPiece = prefab.GetComponent<Piece>() != null ||
                              prefab.GetComponent<TombStone>() != null ||
                              prefab.GetComponent<ItemDrop>() != null;
            }
            s_cache[prefabHash] = isShipPiece;
            return isShipPiece;
        }

        /// <summary>
        /// Keyed by prefab hash. It holds results only for prefabs that were found, and nothing
        /// here clears it.
        /// </summary>
        private static readonly Dictionary<int, bool> s_cache = new Dictionary<int, bool>();
    }
}
