/*
 * Tracks a spawn bed placed on a ship and turns it into a world spawn point as the ship moves.
 * SetShipSpawnBed stores the ship id, the ship and bed ZDOIDs and the bed's ship-local position in
 * static fields and player custom data, and sets the profile's custom spawn point.
 * ClearShipSpawnBed erases the fields and custom data keys. TryGetShipSpawnPoint resolves the ship
 * through progressively broader lookups, from the registry down to a raw scan of every known ZDO.
 * Vectors are stored as strings through FormatVector3 and ParseVector3.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ShipBuildingMod
{
    public static class ShipNavigationManager
    {
        /// <summary>
        /// An empty string means no ship spawn bed is set; TryGetShipSpawnPoint returns false at
        /// once in that case.
        /// </summary>
        public static string CurrentSpawnShipUUID = "";
        public static string CurrentSpawnShipZDOIDStr = "";
        public static string CurrentSpawnBedZDOIDStr = "";
        public static Vector3 CurrentSpawnBedLocalPos = Vector3.zero;

        /// <summary>
        /// Throttle timestamps: the scene search compares against Time.time and the ZDO request
        /// against real time since startup. The -10 start lets the first request go out at once.
        /// </summary>
        private static float s_lastShipSearchTime = 0f;
        private static float s_lastSpawnRequest = -10f;
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> s_objectsByIDRef =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

public static string FormatVector3(Vector3 v)
{
    // Invariant culture keeps the decimal point a dot on every locale, so ':' is the only
    // separator. Example: (1.5, 2, -3) becomes "1.5:2:-3".
    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}:{1}:{2}", v.x, v.y, v.z);
}

public static Vector3 ParseVector3(string s)
{
    // Null, empty, a part count other than three or any unparsable part all yield the zero vector,
    // which cannot be told apart from a stored zero.
    if (string.IsNullOrEmpty(s)) return Vector3.zero;
    string[] parts = s.Split(':');
    if (parts.Length == 3 &&
        float.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x) &&
        float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float y) &&
        float.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float z))
    {
        return new Vector3(x, y, z);
    }
    return Vector3.zero;
}
        public static void SetShipSpawnBed(string shipUUID, ZDOID shipZdoid, Vector3 bedLocalPos, Vector3 worldSpawnPos, ZDOID bedID)
{
    CurrentSpawnShipUUID = shipUUID;
    // ZDOID.None is stored as an empty string, and that empty value is not written to custom data.
    CurrentSpawnShipZDOIDStr = shipZdoid != ZDOID.None ? shipZdoid.ToString() : "";
    CurrentSpawnBedLocalPos = bedLocalPos;
    CurrentSpawnBedZDOIDStr = bedID.ToString();

    if (Player.m_localPlayer != null)
    {
        Player.m_localPlayer.m_customData[ShipBuildPlugin.KeySpawnShipUUID] = shipUUID;
        Player.m_localPlayer.m_customData[ShipBuildPlugin.KeySpawnBedLocalPos] = FormatVector3(bedLocalPos);
        Player.m_localPlayer.m_customData[ShipBuildPlugin.KeySpawnBedZDOID] = CurrentSpawnBedZDOIDStr;
        if (!string.IsNullOrEmpty(CurrentSpawnShipZDOIDStr)) Player.m_localPlayer.m_customData[ShipBuildPlugin.KeySpawnShipZDOID] = CurrentSpawnShipZDOIDStr;
    }

    if (Game.instance != null)
    {
        PlayerProfile? profile = Game.instance.GetPlayerProfile();
        // The world position is only handed to the profile; TryGetShipSpawnPoint recomputes the
        // point from the stored local position.
        profile?.SetCustomSpawnPoint(worldSpawnPos);
    }
}

        public static void ClearShipSpawnBed()
{
    CurrentSpawnShipUUID = "";
    CurrentSpawnShipZDOIDStr = "";
    CurrentSpawnBedLocalPos = Vector3.zero;
    CurrentSpawnBedZDOIDStr = "";

    // The profile's custom spawn point is left as it was set.
    if (Player.m_localPlayer != null)
    {
        Player.m_localPlayer.m_customData.Remove(ShipBuildPlugin.KeySpawnShipUUID);
        Player.m_localPlayer.m_customData.Remove(ShipBuildPlugin.KeySpawnBedLocalPos);
        Player.m_localPlayer.m_customData.Remove(ShipBuildPlugin.KeySpawnShipZDOID);
        Player.m_localPlayer.m_customData.Remove(ShipBuildPlugin.KeySpawnBedZDOID);
    }
}

        public static bool TryGetShipSpawnPoint(out Vector3 spawnPoint)
        {
            spawnPoint = Vector3.zero;
            if (string.IsNullOrEmpty(CurrentSpawnShipUUID)) return false;

            if (ShipRegistry.ShipsByUUID.TryGetValue(CurrentSpawnShipUUID, out Ship? reg) && reg != null)
            {
                // TransformPoint also applies the ship's scale; the point sits 0.5 above the bed.
                spawnPoint = reg.transform.TransformPoint(CurrentSpawnBedLocalPos) + Vector3.up * 0.5f;
                return true;
            }

            // Runs at most once per second of game time. A match is registered so the next call
            // takes the registry path.
            if (Time.time - s_lastShipSearchTime > 1.0f)
            {
                s_lastShipSearchTime = Time.time;
                Ship[] allShips = UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None);
                foreach (Ship s in allShips)
                {
                    if (s == null) continue;
                    ShipPiecesContainer? sc = s.GetComponent<ShipPiecesContainer>();
                    if (sc != null && sc.ShipUUID == CurrentSpawnShipUUID)
                    {
                        ShipRegistry.RegisterShip(sc.ShipUUID, s);
                        spawnPoint = s.transform.TransformPoint(CurrentSpawnBedLocalPos) + Vector3.up * 0.5f;
                        return true;
                    }
                }
            }

            if (ZDOMan.instance != null && !string.IsNullOrEmpty(CurrentSpawnShipZDOIDStr) &&
                ShipRegistry.TryParseZDOID(CurrentSpawnShipZDOIDStr, out ZDOID spawnShipZDOID) && spawnShipZDOID != ZDOID.None)
            {
                ZDO spawnShipZDO = ZDOMan.instance.GetZDO(spawnShipZDOID);
                // If the ZDO is not known locally, it is requested at most once per real second,
                // and this call falls through to the scan below.
                if (spawnShipZDO == null && Time.realtimeSinceStartup - s_lastSpawnRequest > 1.0f)
                {
                    s_lastSpawnRequest = Time.realtimeSinceStartup;
                    ZDOMan.instance.RequestZDO(spawnShipZDOID);
                }

                if (spawnShipZDO != null && spawnShipZDO.IsValid())
                {
                    Vector3 shipPos = spawnShipZDO.GetPosition();
                    Quaternion shipRot = spawnShipZDO.GetRotation();
                    // Unlike TransformPoint, no scale is applied here. Example: a ship at (100, 0,
                    // 50) yawed 90° with the bed at local (2, 1, 0) turns the offset into (0, 1,
                    // -2), giving (100, 1, 48) and a spawn point of (100, 1.5, 48).
                    spawnPoint = shipPos + (shipRot * CurrentSpawnBedLocalPos) + Vector3.up * 0.5f;
                    return true;
                }
            }

            // Last resort: walks every ZDO in the manager's private map and takes the first whose
            // ship id string matches.
            if (ZDOMan.instance != null && s_objectsByIDRef != null)
            {
                Dictionary<ZDOID, ZDO>? objectsByID = s_objectsByIDRef(ZDOMan.instance);
                if (objectsByID != null)
                {
                    foreach (KeyValuePair<ZDOID, ZDO> entry in objectsByID)
                    {
                        ZDO zdo = entry.Value;
                        if (zdo == null) continue;

                        string uuid = zdo.GetString(ShipBuildPlugin.HashShipUUID, "");
                        if (uuid == CurrentSpawnShipUUID)
                        {
                            Vector3 shipPos = zdo.GetPosition();
                            Quaternion shipRot = zdo.GetRotation();
                            spawnPoint = shipPos + (shipRot * CurrentSpawnBedLocalPos) + Vector3.up * 0.5f;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        public static Vector3 GetDynamicTeleportPosition(GameObject go)
        {
            TeleportWorld tw = go.GetComponent<TeleportWorld>();
            // Portals place the point m_exitDistance along their forward axis; any other object
            // gets a point 0.5 above its position.
            if (tw != null) return tw.transform.position + (tw.transform.forward * tw.m_exitDistance) + Vector3.up * 0.5f;
            return go.transform.position + Vector3.up * 0.5f;
        }
    }
}
