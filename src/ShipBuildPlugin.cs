/*
 * Harmony patches that let a player's bed spawn point sit on a moving ship, and that make ship
 * hulls and their pieces work with the game's networking, physics and UI. A bed used aboard a ship
 * is kept in ShipNavigationManager's static fields as the ship's UUID and ZDOID, the bed's ZDOID
 * and a hull-local spawn position. Player Save writes these into the character's custom data and
 * appends a binary ShipSpawnData block to the saved package; Load, SetLocalPlayer and
 * RestoreSpawnBeforePlayerLoad read them back. On respawn, FindSpawnPoint waits until the ship's
 * area and the bed exist, then spawns at the bed, or falls back to the vanilla spawn after a
 * timeout. The other patches resolve ship pieces through ShipPieceTag for floor and standing
 * checks, track the local player on ships, drop destroyed scene instances and stop vanilla
 * transform sync for pieces that follow their hull.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Reflection;
using Object = UnityEngine.Object;

namespace ShipBuildingMod
{
    [HarmonyPatch]
    public static class ShipSpawnAndPortal_Patches
    {
        /// <summary>
        /// Profile and world UID whose saved ship spawn was last restored. Together they stop
        /// RestoreSpawnBeforePlayerLoad from clearing and re-reading the spawn state on every
        /// FindSpawnPoint call.
        /// </summary>
        private static PlayerProfile s_spawnProfile;
        private static long s_spawnWorld;
        /// <summary>
        /// Set once the ship-spawn wait times out, so FindSpawnPoint hands over to vanilla. It is
        /// cleared again by each respawn request and by each new profile or world.
        /// </summary>
        private static bool s_useVanillaSpawn;
        /// <summary>
        /// Calls the private ZoneSystem.PokeLocalZone through reflection so the zone holding the
        /// ship is loaded around the respawn point. Any failure is swallowed, because this call
        /// only speeds up loading.
        /// </summary>
        private static void PokeZone(Vector2s zone)
        {
            try
            {
                if (ZoneSystem.instance != null && s_pokeLocalZone != null)
                    s_pokeLocalZone.Invoke(ZoneSystem.instance, new object[] { zone });
            }
            catch (Exception) { }
        }

        [HarmonyPatch(typeof(ZoneSystem), "FindFloor")]
        [HarmonyPrefix]
        private static bool ZoneSystem_FindFloor_Prefix(Vector3 p, ref float height, ref bool __result)
        {
            // The ray starts 3 units above p and reaches 20 units, so it covers heights from p.y+3
            // down to p.y-17. A point placed on a deck within that band still finds the deck.
            int floorMask = LayerMask.GetMask("piece", "vehicle", "Default", "static_solid");
            if (Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 20f, floorMask))
            {
                Ship s = hit.collider.GetComponentInParent<Ship>();
                if (s == null)
                {
                    // Pieces that hang under a ship's container rather than its transform are
                    // mapped back to the hull through the tag's container.
                    var spt = hit.collider.GetComponentInParent<ShipPieceTag>();
                    if (spt != null && spt.Container != null)
                        s = spt.Container.ShipComponent;
                }

                if (s != null)
                {
                    // The deck's height is reported and the original method is skipped. Hits on
                    // anything other than a ship fall through to vanilla terrain handling.
                    height = hit.point.y;
                    __result = true;
                    return false;
                }
            }
            return true;
        }

        [HarmonyPatch(typeof(Bed), "IsCurrent")]
        [HarmonyPrefix]
        private static bool Bed_IsCurrent_Prefix(Bed __instance, ref bool __result)
        {
            // A bed on a ship counts as current when the local player owns it and its ship's UUID
            // matches the stored spawn ship. Vanilla matching by world position would stop working
            // once the hull moves.
            Ship ship = __instance.GetComponentInParent<Ship>();
            if (ship != null)
            {
                long playerId = Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0;
                ZNetView bedView = __instance.GetComponent<ZNetView>();
                long bedOwner = bedView != null && bedView.GetZDO() != null ? bedView.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0;
                // A bed with no ZNetView or no owner reads as 0 here and is left to vanilla.
                if (bedOwner != 0 && bedOwner == playerId)
                {
                    ShipPiecesContainer container = ship.GetComponent<ShipPiecesContainer>();
                    if (container != null && !string.IsNullOrEmpty(container.ShipUUID) &&
                        container.ShipUUID == ShipNavigationManager.CurrentSpawnShipUUID)
                    {
                        // When a bed ZDOID is stored, only that exact bed is current. Other owned
                        // beds on the same ship go through the vanilla check.
                        if (!string.IsNullOrEmpty(ShipNavigationManager.CurrentSpawnBedZDOIDStr) &&
                            bedView.GetZDO().m_uid.ToString() != ShipNavigationManager.CurrentSpawnBedZDOIDStr)
                            return true;
                        __result = true;
                        return false;
                    }
                }
            }
            return true;
        }

        [HarmonyPatch(typeof(Bed), "Interact")]
        [HarmonyPostfix]
        private static void Bed_Interact_Postfix(Bed __instance, Humanoid human, bool repeat, bool alt)
        {
            // Runs after vanilla Interact, so it acts only if the vanilla call has just set the
            // custom spawn point to this bed, within 0.1 units.
            if (human != Player.m_localPlayer || repeat) return;

            PlayerProfile profile = Game.instance.GetPlayerProfile();
            if (!profile.HaveCustomSpawnPoint() || Vector3.Distance(profile.GetCustomSpawnPoint(), __instance.GetSpawnPoint()) > 0.1f) return;

            ZNetView netView = __instance.GetComponent<ZNetView>();
            if (netView == null || netView.GetZDO() == null) return;
            long ownerId = Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0;
            long bedOwner = netView.GetZDO().GetLong(ZDOVars.s_owner, 0L);
            // An owner of 0 counts as unclaimed and is allowed through. A bed owned by another
            // player is ignored.
            if (bedOwner != 0 && bedOwner != ownerId) return;

            Ship ship = __instance.GetComponentInParent<Ship>();
            if (ship != null)
            {
                // A hull without a container gets one here so that it can be given a UUID to store
                // as the spawn reference.
                ShipPiecesContainer shipContainer = ship.GetComponent<ShipPiecesContainer>() ?? ship.gameObject.AddComponent<ShipPiecesContainer>();
                shipContainer.InitUUID();
                if (!string.IsNullOrEmpty(shipContainer.ShipUUID))
                {
                    Vector3 worldPoint = __instance.GetSpawnPoint();
                    // The spawn is kept in hull-local space so it can be turned back into a world
                    // point wherever the ship has moved.
                    Vector3 localPoint = ship.transform.InverseTransformPoint(worldPoint);
                    ShipNavigationManager.SetShipSpawnBed(shipContainer.ShipUUID, shipContainer.ShipZDOID, localPoint, worldPoint,
                        netView.GetZDO().m_uid);
                    Game.instance.SavePlayerProfile(false, false);
                }
            }
            else
            {
                // Using a bed that is not on a ship replaces any ship spawn, so the vanilla bed
                // spawn takes over again.
                ShipNavigationManager.ClearShipSpawnBed();
                if (Game.instance != null && Game.instance.GetPlayerProfile() != null)
                    Game.instance.SavePlayerProfile(false, false);
            }
        }

        [HarmonyPatch(typeof(Minimap), "UpdateProfilePins")]
        [HarmonyPostfix]
        private static void Minimap_UpdateProfilePins_Postfix(Minimap __instance)
        {
            // Each time the profile pins are refreshed, the spawn pin is moved to the ship spawn's
            // current world position so the map follows the moving hull.
            if (SpawnPointPinRef != null)
            {
                var spawnPin = SpawnPointPinRef(__instance);
                if (spawnPin != null && ShipNavigationManager.TryGetShipSpawnPoint(out var shipSpawnPoint))
                {
                    spawnPin.m_pos = shipSpawnPoint;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "Load")]
        [HarmonyPostfix]
        private static void Player_Load_Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;

            // Custom data saved in another world is dropped, because ship and bed references only
            // mean something in the world where they were saved.
            if (__instance.m_customData.TryGetValue(ShipBuildPlugin.KeySpawnWorld, out string storedSpawnWorld))
            {
                string worldUID = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
                if (storedSpawnWorld != worldUID)
                {
                    // Bed references are world-local. Never fall back to a hull UUID that may
                    // have come from an older character/world save during this session.
                    ShipNavigationManager.ClearShipSpawnBed();
                    return;
                }
            }

            // The UUID and the local position must both be present; without either one the ship
            // spawn state is reset to empty values. The ZDOID keys are optional, and TryGetValue
            // writes null into the static fields when they are missing.
            if (__instance.m_customData.TryGetValue(ShipBuildPlugin.KeySpawnShipUUID, out string shipUUID) &&
                __instance.m_customData.TryGetValue(ShipBuildPlugin.KeySpawnBedLocalPos, out string bedLocalPosStr))
            {
                ShipNavigationManager.CurrentSpawnShipUUID = shipUUID;
                ShipNavigationManager.CurrentSpawnBedLocalPos = ShipNavigationManager.ParseVector3(bedLocalPosStr);

                __instance.m_customData.TryGetValue(ShipBuildPlugin.KeySpawnShipZDOID, out ShipNavigationManager.CurrentSpawnShipZDOIDStr);
                __instance.m_customData.TryGetValue(ShipBuildPlugin.KeySpawnBedZDOID, out ShipNavigationManager.CurrentSpawnBedZDOIDStr);
            }
            else
            {
                ShipNavigationManager.CurrentSpawnShipUUID = "";
                ShipNavigationManager.CurrentSpawnShipZDOIDStr = "";
                ShipNavigationManager.CurrentSpawnBedLocalPos = Vector3.zero;
                ShipNavigationManager.CurrentSpawnBedZDOIDStr = "";
            }
        }

        [HarmonyPatch(typeof(Player), "SetLocalPlayer")]
        [HarmonyPostfix]
        private static void Player_SetLocalPlayer_Postfix(Player __instance)
        {
            // Reloads the ship spawn from the player's custom data when the player becomes local.
            // It leaves the stored bed ZDOID as it is and does not check the world UID.
            if (__instance.m_customData.TryGetValue(ShipBuildPlugin.KeySpawnShipUUID, out string shipUUID) &&
                __instance.m_customData.TryGetValue(ShipBuildPlugin.KeySpawnBedLocalPos, out string bedLocalPosStr))
            {
                ShipNavigationManager.CurrentSpawnShipUUID = shipUUID;
                ShipNavigationManager.CurrentSpawnBedLocalPos = ShipNavigationManager.ParseVector3(bedLocalPosStr);
                __instance.m_customData.TryGetValue(ShipBuildPlugin.KeySpawnShipZDOID, out ShipNavigationManager.CurrentSpawnShipZDOIDStr);
            }
        }

        [HarmonyPatch(typeof(Player), "Save")]
        [HarmonyPrefix]
        private static void Player_Save_Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;

            // The world UID is written on every save so that Load can tell whether the ship keys
            // below belong to the current world.
            __instance.m_customData[ShipBuildPlugin.KeySpawnWorld] = ZNet.instance.GetWorldUID()
                .ToString(CultureInfo.InvariantCulture);

            // An empty UUID means there is no ship spawn, so all four ship keys are removed and no
            // stale values stay in the character file.
            if (!string.IsNullOrEmpty(ShipNavigationManager.CurrentSpawnShipUUID))
            {
                __instance.m_customData[ShipBuildPlugin.KeySpawnShipUUID] = ShipNavigationManager.CurrentSpawnShipUUID;
                __instance.m_customData[ShipBuildPlugin.KeySpawnBedLocalPos] = ShipNavigationManager.FormatVector3(ShipNavigationManager.CurrentSpawnBedLocalPos);
                // An empty string is written here rather than a null.
                __instance.m_customData[ShipBuildPlugin.KeySpawnBedZDOID] = ShipNavigationManager.CurrentSpawnBedZDOIDStr ?? "";

                if (!string.IsNullOrEmpty(ShipNavigationManager.CurrentSpawnShipZDOIDStr))
                {
                    __instance.m_customData[ShipBuildPlugin.KeySpawnShipZDOID] = ShipNavigationManager.CurrentSpawnShipZDOIDStr;
                }
            }
            else
            {
                __instance.m_customData.Remove(ShipBuildPlugin.KeySpawnShipUUID);
                __instance.m_customData.Remove(ShipBuildPlugin.KeySpawnBedLocalPos);
                __instance.m_customData.Remove(ShipBuildPlugin.KeySpawnShipZDOID);
                __instance.m_customData.Remove(ShipBuildPlugin.KeySpawnBedZDOID);
            }
        }

        [HarmonyPatch(typeof(Game), "_RequestRespawn")]
        [HarmonyPostfix]
        private static void ResetSpawnAttempt_Postfix()
        {
            // Each new respawn request gets another chance at the ship spawn, even if the previous
            // one fell back to vanilla.
            s_useVanillaSpawn = false;
        }

        private static bool FallBackToVanillaSpawn(Game game)
        {
            s_useVanillaSpawn = true;
            // The wait is reset to zero so vanilla gets its own full loading window after the ship
            // wait has used up the timer.
            RespawnWaitRef(game) = 0f;
            Debug.LogWarning("[ShipBuildMod] Ship spawn bed unavailable after loading timeout; using vanilla spawn.");
            return true;
        }

        [HarmonyPatch(typeof(Player), "Save")]
        [HarmonyPostfix]
        private static void SaveShipSpawnTrailer_Postfix(Player __instance, ZPackage pkg)
        {
            if (__instance != Player.m_localPlayer || ZNet.instance == null) return;
            // Runs after vanilla Save has filled the package. The serialized block is written,
            // then its length, then ShipSpawnData.Magic, so these values come after everything
            // vanilla wrote.
            byte[] data = new ShipSpawnData
            {
                World = ZNet.instance.GetWorldUID(),
                ShipUUID = ShipNavigationManager.CurrentSpawnShipUUID ?? "",
                ShipID = ShipNavigationManager.CurrentSpawnShipZDOIDStr ?? "",
                BedID = ShipNavigationManager.CurrentSpawnBedZDOIDStr ?? "",
                LocalPos = ShipNavigationManager.FormatVector3(ShipNavigationManager.CurrentSpawnBedLocalPos)
            }.Serialize();
            pkg.Write(data);
            pkg.Write(data.Length);
            pkg.Write(ShipSpawnData.Magic);
        }

        /// <summary>
        /// Reads the ship spawn block from the profile's private player data for the current world.
        /// It runs once for each profile and world pair. The spawn state is cleared first, so if no
        /// block is found, or the block belongs to another world, no ship spawn remains.
        /// </summary>
        private static void RestoreSpawnBeforePlayerLoad(PlayerProfile profile)
        {
            long world = ZNet.instance.GetWorldUID();
            // FindSpawnPoint calls this every frame while it waits. Without this check, each frame
            // would clear and reload the state and reset s_useVanillaSpawn, and the fallback would
            // never hold.
            if (s_spawnProfile == profile && s_spawnWorld == world) return;
            s_spawnProfile = profile;
            s_spawnWorld = world;
            s_useVanillaSpawn = false;
            ShipNavigationManager.ClearShipSpawnBed();
            byte[] raw = (byte[])AccessTools.Field(typeof(PlayerProfile), "m_playerData").GetValue(profile);
            ShipSpawnData spawn = ShipSpawnData.Read(raw, world);
            if (spawn == null) return;
            ShipNavigationManager.CurrentSpawnShipUUID = spawn.ShipUUID;
            ShipNavigationManager.CurrentSpawnShipZDOIDStr = spawn.ShipID;
            ShipNavigationManager.CurrentSpawnBedZDOIDStr = spawn.BedID;
            ShipNavigationManager.CurrentSpawnBedLocalPos = ShipNavigationManager.ParseVector3(spawn.LocalPos);
        }

        [HarmonyPatch(typeof(Game), "FindSpawnPoint")]
        [HarmonyPrefix]
        private static bool Game_FindSpawnPoint_Prefix(Game __instance, out Vector3 point, out bool usedLogoutPoint, float dt, ref bool __result)
        {
            // The original method is skipped whenever this prefix returns false. A false __result
            // then means the game is not ready yet and must ask again on the next frame.
            point = Vector3.zero;
            usedLogoutPoint = false;

            PlayerProfile profile = __instance.GetPlayerProfile();
            RestoreSpawnBeforePlayerLoad(profile);
            if (s_useVanillaSpawn) return true;
            if (string.IsNullOrEmpty(ShipNavigationManager.CurrentSpawnShipUUID)) return true;
            // A normal login that has a logout point keeps it. The ship spawn is only used after
            // death or when no logout point exists.
            if ((RespawnAfterDeathRef == null || !RespawnAfterDeathRef(__instance)) && profile != null && profile.HaveLogoutPoint()) return true;

            if (RespawnWaitRef != null)
                RespawnWaitRef(__instance) += dt;

            float respawnWait = RespawnWaitRef != null ? RespawnWaitRef(__instance) : 0f;
            float respawnLoadDuration = RespawnLoadDurationRef != null ? RespawnLoadDurationRef(__instance) : 8.0f;
            if (respawnWait > respawnLoadDuration + 60.0f) return FallBackToVanillaSpawn(__instance);

            if (ShipNavigationManager.TryGetShipSpawnPoint(out Vector3 pos))
            {
                // Moving the network reference point to the ship makes the server stream that
                // area, so the hull and the bed can arrive even when far from the last position.
                if (ZNet.instance != null) ZNet.instance.SetReferencePosition(pos);
                if (ZoneSystem.instance != null) PokeZone(ZoneSystem.GetZone(pos));

                // The full load duration is always waited out, and after that the wait goes on
                // until the scene reports the area around the spawn as ready.
                if ((respawnWait <= respawnLoadDuration) || (ZNetScene.instance != null && !ZNetScene.instance.IsAreaReady(pos)))
                {
                    point = Vector3.zero;
                    __result = false;
                    return false;
                }

                Bed bedComponent = null;
                if (ShipRegistry.TryParseZDOID(ShipNavigationManager.CurrentSpawnBedZDOIDStr, out ZDOID bedZdoid))
                {
                    // The bed instance may not have been delivered yet. Never substitute the wrong bed; wait.
                    GameObject bedObject = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(bedZdoid) : null;
                    if (bedObject != null) bedComponent = bedObject.GetComponent<Bed>();
                    if (bedComponent == null)
                    {
                        point = Vector3.zero;
                        __result = false;
                        return false;
                    }
                }
                else
                {
                    // Backward-compatible fallback for saves created before the bed ZDOID trailer.
                    foreach (Bed b in Object.FindObjectsByType<Bed>(FindObjectsSortMode.None))
                    {
                        ZNetView bedView = b.GetComponent<ZNetView>();
                        if (bedView == null || !bedView.IsValid()) continue;
                        long bedOwner = bedView.GetZDO().GetLong(ZDOVars.s_owner, 0L);
                        if (bedOwner == profile.GetPlayerID() && Vector3.Distance(b.GetSpawnPoint(), pos) < 2.0f)
                        {
                            bedComponent = b;
                            break;
                        }
                    }
                }

                // The spawn is refused while no matching bed is found or the bed is no longer
                // under a Ship. The call then repeats on later frames until the timeout.
                if (bedComponent == null || bedComponent.GetComponentInParent<Ship>() == null)
                {
                    __result = false;
                    return false;
                }

                ZNetView netView = bedComponent.GetComponent<ZNetView>();
                if (netView == null || !netView.IsValid() || netView.GetZDO().GetLong(ZDOVars.s_owner, 0L) != profile.GetPlayerID())
                {
                    // Drop a stale or foreign spawn reference and let vanilla pick the spawn.
                    ShipNavigationManager.ClearShipSpawnBed();
                    profile.ClearCustomSpawnPoint();
                    return true;
                }

                // The bed's live spawn point is also stored as the profile's custom spawn. This
                // keeps vanilla bed checks, such as the distance test in Interact, consistent with
                // the ship bed.
                point = bedComponent.GetSpawnPoint();
                profile.SetCustomSpawnPoint(point);
                usedLogoutPoint = false;
                __result = true;
                return false;
            }

            // The ship spawn position cannot be worked out yet, so the game keeps waiting. The
            // timeout above limits how long this can go on.
            point = Vector3.zero;
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        [HarmonyPrefix]
        private static void InventoryGui_UpdateContainer_Prefix(InventoryGui __instance)
        {
            if (__instance.IsContainerOpen())
            {
                // Containers on a ship, whether tagged as pieces or under a Ship, close at 8 units
                // because the deck moves under the player. Any other open container is set to 4
                // units.
                var currentContainer = AccessTools.Field(typeof(InventoryGui), "m_currentContainer").GetValue(__instance) as Container;
                if (currentContainer != null)
                {
                    if (currentContainer.GetComponent<ShipPieceTag>() != null || currentContainer.GetComponentInParent<Ship>() != null)
                    {
                        __instance.m_autoCloseDistance = 8f;
                        return;
                    }
                }
                __instance.m_autoCloseDistance = 4f;
            }
        }

        /// <summary>
        /// Private Game and Minimap fields and a ZoneSystem method, looked up by name once. Their
        /// uses check them for null before calling.
        /// </summary>
        private static readonly AccessTools.FieldRef<Game, float> RespawnWaitRef = AccessTools.FieldRefAccess<Game, float>("m_respawnWait");
        private static readonly AccessTools.FieldRef<Game, float> RespawnLoadDurationRef = AccessTools.FieldRefAccess<Game, float>("m_respawnLoadDuration");
        private static readonly AccessTools.FieldRef<Game, bool> RespawnAfterDeathRef = AccessTools.FieldRefAccess<Game, bool>("m_respawnAfterDeath");
        private static readonly AccessTools.FieldRef<Minimap, Minimap.PinData> SpawnPointPinRef = AccessTools.FieldRefAccess<Minimap, Minimap.PinData>("m_spawnPointPin");
        private static readonly MethodInfo s_pokeLocalZone = AccessTools.Method(typeof(ZoneSystem), "PokeLocalZone");
    }

    [HarmonyPatch(typeof(ZNetView), "ResetZDO")]
    public static class ShipNetworkRemoval_Patch
    {
        [HarmonyPrefix]
        internal static void Prefix(ZNetView __instance)
        {
            // Before the ZDO is reset, the hull's container detaches its pieces so they are not
            // left bound to a network object that is being removed.
            if (__instance == null) return;
            ShipPiecesContainer container = __instance.GetComponent<ShipPiecesContainer>();
            if (container != null) container.DetachBeforeNetworkRemoval();
        }
    }

    [HarmonyPatch]
    internal static class ShipNetworkSceneRecovery
    {
        [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
        [HarmonyPrefix]
        internal static void BeforeRemoveObjects(List<ZDO> currentNearObjects)
        {
            // The local player's own ZDO is added to the near-object list, so the list passed to
            // vanilla removal always includes the player's object.
            Player player = Player.m_localPlayer;
            if (player == null) return;
            ZNetView view = player.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;

            ZDO playerZdo = view.GetZDO();
            if (playerZdo != null && !currentNearObjects.Contains(playerZdo))
                currentNearObjects.Add(playerZdo);
        }

        [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
        [HarmonyPrefix]
        internal static void BeforeCreateDestroyObjects(Dictionary<ZDO, ZNetView> ___m_instances)
        {
            // Destroyed Unity objects compare equal to null. Their keys are collected first and
            // removed after the loop, because the dictionary cannot change while it is being
            // enumerated.
            List<ZDO> destroyed = null;
            foreach (KeyValuePair<ZDO, ZNetView> pair in ___m_instances)
            {
                if (pair.Value == null)
                {
                    if (destroyed == null) destroyed = new List<ZDO>();
                    destroyed.Add(pair.Key);
                }
            }
            if (destroyed == null) return;
            foreach (ZDO zdo in destroyed) RemoveDestroyedInstance(___m_instances, zdo);
        }

        [HarmonyPatch(typeof(ZNetScene), "OnZDODestroyed")]
        [HarmonyPrefix]
        internal static void BeforeZdoDestroyed(ZDO zdo, Dictionary<ZDO, ZNetView> ___m_instances)
        {
            RemoveDestroyedInstance(___m_instances, zdo);
        }

        private static void RemoveDestroyedInstance(Dictionary<ZDO, ZNetView> instances, ZDO zdo)
        {
            // Only entries whose view has already been destroyed are removed. A live view, or a
            // ZDO that is not tracked, is left untouched.
            if (zdo == null || !instances.TryGetValue(zdo, out ZNetView view) || view != null) return;
            if (!instances.Remove(zdo)) return;
            // The ZDO is marked as not created once its dead instance is gone, so the scene no
            // longer treats it as having an object.
            zdo.Created = false;
            Debug.LogWarning($"[ShipBuildMod] Removed destroyed scene instance for ZDO {zdo.m_uid} (prefab {zdo.GetPrefab()}).");
        }
    }

    /// <summary>
    /// Intercepts vanilla standing ship detection to account for our independent world-space physics ships.
    /// </summary>
    [HarmonyPatch(typeof(Character))]
    public static class Character_ShipStanding_Patches
    {
        [HarmonyPatch("GetStandingOnShip")]
        [HarmonyPrefix]
        private static bool GetStandingOnShip_Prefix(Character __instance, ref Ship __result)
        {
            // All paths return false, so vanilla GetStandingOnShip never runs, and this prefix
            // alone decides the result. A teleporting character is never on a ship.
            if (__instance.IsTeleporting())
            {
                __result = null;
                return false;
            }

            // Players controlling a ship always count as standing on it.
            if (__instance is Player localPlayer)
            {
                Ship controlledShip = localPlayer.GetControlledShip();
                if (controlledShip != null) { __result = controlledShip; return false; }
            }

            if (!__instance.IsOnGround())
            {
                __result = null;
                return false;
            }

            var lastGroundCollider = __instance.GetLastGroundCollider();
            if (lastGroundCollider != null)
            {
                var tag = lastGroundCollider.GetComponentInParent<ShipPieceTag>();
                // A tagged piece resolves to its container's ship. Other colliders fall back to a
                // Ship found among their parents.
                Ship s = tag != null && tag.Container != null ? tag.Container.ShipComponent : lastGroundCollider.GetComponentInParent<Ship>();
                if (s != null)
                {
                    // The ground collider counts only if its closest point is within 1.5 units of
                    // the character (squared distance below 2.25). A stale collider left from an
                    // earlier contact then no longer ties the character to a ship.
                    Vector3 closestPoint = ColliderGeometry.ClosestPointForProximity(lastGroundCollider, __instance.transform.position);
                    const float maxGroundSnapDistSqr = 1.5f * 1.5f;
                    if ((closestPoint - __instance.transform.position).sqrMagnitude < maxGroundSnapDistSqr)
                    {
                        __result = s;
                        return false;
                    }
                }
            }

            __result = null;
            return false;
        }
    }

    /// <summary>
    /// Keeps the ship's standing players list in sync with the local player.
    /// </summary>
    [HarmonyPatch(typeof(Ship))]
    public static class Ship_Players_Patches
    {
        /// <summary>
        /// The private m_players list of each Ship, reached through a field reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<Ship, List<Player>> ShipPlayersRef =
            AccessTools.FieldRefAccess<Ship, List<Player>>("m_players");

        /// <summary>
        /// The vanilla list of ships the local player is on, looked up once and not on every fixed
        /// update.
        /// </summary>
        private static readonly List<Ship> CurrentShips = AccessTools.StaticFieldRefAccess<List<Ship>>(typeof(Ship), "s_currentShips");

        [HarmonyPatch("CustomFixedUpdate")]
        [HarmonyPrefix]
        private static void CustomFixedUpdate_Prefix(Ship __instance)
        {
            // Dedicated servers have no local player to track.
            if (ShipBuildPlugin.IsDedicatedServer) return;

            // Runs before each ship's fixed update, so the player list it reads is already up to
            // date for that tick.
            var players = ShipPlayersRef != null ? ShipPlayersRef(__instance) : null;
            if (players == null) return;

            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null || localPlayer.IsDead()) return;
            if (localPlayer.IsTeleporting())
            {
                // A teleporting player is dropped from this ship's list at once. The static
                // current-ships list is left unchanged here.
                players.Remove(localPlayer);
                return;
            }

            Ship currentSurfaceShip = localPlayer.GetStandingOnShip();
            Ship controlledShip = localPlayer.GetControlledShip();
            bool onCurrentShip = currentSurfaceShip == __instance;
            bool onControlledShip = controlledShip == __instance;

            if (onCurrentShip || onControlledShip)
            {
                // The ship is added to the static list only when the player is newly added, which
                // keeps both lists free of duplicates.
                if (!players.Contains(localPlayer))
                {
                    players.Add(localPlayer);
                    if (CurrentShips != null && !CurrentShips.Contains(__instance))
                        CurrentShips.Add(__instance);
                }
                return;
            }

            // The player, and the ship from the current ships, are removed only once grounded
            // elsewhere, swimming, or out of range, so a jump on deck does not detach them.
            bool leftPlatform = localPlayer.IsOnGround() && !onCurrentShip;
            bool isSwimming = localPlayer.IsSwimming();
            BoxCollider floatCollider = __instance.m_floatCollider;
            // The range is 75% of the float collider's larger horizontal side plus 3 units. For
            // example, a 4 by 10 collider gives 10 × 0.75 + 3 = 10.5; a ship without a float
            // collider uses 15.
            float shipRadius = floatCollider != null ? Mathf.Max(floatCollider.size.x, floatCollider.size.z) * 0.75f + 3.0f : 15.0f;
            bool tooFar = Vector3.Distance(localPlayer.transform.position, __instance.transform.position) > shipRadius;

            if (leftPlatform || isSwimming || tooFar)
            {
                players.Remove(localPlayer);
                CurrentShips?.Remove(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(ZSyncTransform))]
    public static class ZSyncTransform_Patches
    {
        [HarmonyPatch("ClientSync")]
        [HarmonyPrefix]
        private static bool ClientSync_Prefix(ZSyncTransform __instance)
        {
            // Returning false skips vanilla client sync for this object; returning true lets it
            // run.
            if (__instance == null) return true;

            // Complete hulls use ordinary non-kinematic Rigidbodies. Their own synchroniser
            // must keep ownership/position replication running so remote players see the ship.
            if (__instance.GetComponent<Ship>() != null) return true;

            // Attached pieces bypass vanilla component sync and follow their ship's physics pose.
            if (__instance.GetComponent<ShipPieceTag>() != null) return false;
            if (__instance.transform.parent != null && __instance.transform.parent.GetComponentInParent<Ship>() != null) return false;

            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.GetZDO() != null)
            {
                // A ZDO that names a parent ship and passes piece validation is attached to that
                // ship if it is already registered. Otherwise it is queued by UUID until the ship
                // appears. In both cases vanilla sync is skipped.
                string uuid = view.GetZDO().GetString(ShipBuildPlugin.HashShipParent, "");
                if (!string.IsNullOrEmpty(uuid) && ShipPiecePrefabValidator.IsShipPieceZDO(view.GetZDO()))
                {
                    if (ShipRegistry.ShipsByUUID.TryGetValue(uuid, out Ship s) && s != null)
                        PieceAttachmentQueue.AttachToShip(s, view);
                    else
                        PieceAttachmentQueue.Enqueue(uuid, view);
                    return false;
                }
            }

            Rigidbody rb = __instance.GetComponent<Rigidbody>();
            // Kinematic bodies are not synced by vanilla here. Other bodies keep normal position
            // replication.
            if (rb != null && rb.isKinematic) return false;

            return true;
        }
    }

    /// <summary>
    /// Placed on ship pieces to link them back to their container. The floor, standing and sync
    /// patches use it to find the ship a collider belongs to.
    /// </summary>
    public class ShipPieceTag : MonoBehaviour
    {
        public ShipPiecesContainer Container;
    }
}
