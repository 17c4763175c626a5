/*
 * Patches the game's ZDO, scene and player teleport code so portals mounted on ships stay indexed
 * and reachable, and so teleports to or from them wait for the moving destination. On the server,
 * ShipPortalLifecycle recomputes each ship-bound portal's world pose every two seconds, from its
 * parent's pose plus stored local offsets. It then publishes that pose by briefly taking
 * ownership. Portal ZDOs are handed to PortalSectorIndex.Move whenever they are added or moved.
 * ShipPortalTeleport remembers the portal entered during TeleportWorld.Teleport, swaps the
 * player's TeleportTo target for the resolved portal pose and records a Trip. It then takes over
 * UpdateTeleport for that trip: it holds the player at the entry, then places them at the live
 * exit until floor and area are ready, or returns them to the entry after a deadline or an error.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using BepInEx.Logging;

namespace ShipBuildingMod
{
    // Server-side ship-owner transfer and the client's global portal reindex.
    [HarmonyPatch]
    internal static class ShipPortalLifecycle
    {
        /// <summary>
        /// Accumulates frame time so the alignment below runs at most once per two seconds instead
        /// of on every ReleaseZDOS.
        /// </summary>
        private static float s_ownerSyncElapsed;

        /// <summary>
        /// Server only. Walks the manager's portal list and aligns each portal that names a ship
        /// parent. Portals whose parent cannot be found are left as they are.
        /// </summary>
        [HarmonyPatch(typeof(ZDOMan), "ReleaseZDOS")]
        [HarmonyPostfix]
        internal static void AlignPortalOwners(ZDOMan __instance, float dt)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            s_ownerSyncElapsed += dt;
            if (s_ownerSyncElapsed < 2f)
            {
                return;
            }
            s_ownerSyncElapsed = 0f;

            foreach (ZDO portal in __instance.GetPortalList())
            {
                string parentUUID = portal.GetString(ShipBuildPlugin.HashShipParent, "");
                if (string.IsNullOrEmpty(parentUUID))
                {
                    continue;
                }
                ZDO parent = ShipPortalTeleport.FindParent(portal, parentUUID);
                if (parent != null)
                {
                    TransferPortalOwner(__instance, portal, parent);
                }
            }
        }

        /// <summary>Moves a ship-owned portal's ZDO owner to its synchronous parent.</summary>
        internal static bool TransferPortalOwner(ZDOMan manager, ZDO portal, ZDO parent)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || manager == null || portal == null || parent == null)
            {
                return false;
            }

            string parentUUID = portal.GetString(ShipBuildPlugin.HashShipParent, "");
            // The given parent must really be the one the portal names: its ZDOID string, or its
            // stored ship GUID, must equal the portal's parent key.
            if (string.IsNullOrEmpty(parentUUID) || (parentUUID != parent.m_uid.ToString() && parent.GetString(ShipBuildPlugin.HashShipUUID, "") != parentUUID))
            {
                return false;
            }
            long owner = parent.GetOwner();
            long originalOwner = portal.GetOwner();
            // Without a stored local offset there is no expected pose to publish, so nothing is
            // changed.
            if (!portal.GetVec3(ShipBuildPlugin.HashLocalPos, out Vector3 localPos))
            {
                return false;
            }
            Vector3 localRot = portal.GetVec3(ShipBuildPlugin.HashLocalRot, Vector3.zero);
            // The expected world pose is the parent pose composed with the portal's local offset.
            // For example, a parent at (10,0,0) turned 90° about Y with a local offset of (0,0,2)
            // gives (12,0,0).
            Vector3 expectedPos = parent.GetPosition() + parent.GetRotation() * localPos;
            Quaternion expectedRot = parent.GetRotation() * Quaternion.Euler(localRot);
            if (!Finite(expectedPos.x) || !Finite(expectedPos.y) || !Finite(expectedPos.z) ||
                !Finite(expectedRot.x) || !Finite(expectedRot.y) || !Finite(expectedRot.z) || !Finite(expectedRot.w))
            {
                return false;
            }

            ZNetView localRuntime = ZNetScene.instance?.FindInstance(portal);
            ShipPieceTag localTag = localRuntime != null ? localRuntime.GetComponent<ShipPieceTag>() : null;
            // True when this server's own scene instance is already parented under the ship
            // component of the same parent ZDO.
            bool localParentCurrent = localRuntime != null && localRuntime.IsValid() && localTag != null &&
                localTag.Container != null && localTag.Container.ShipComponent != null &&
                localRuntime.transform.parent == localTag.Container.ShipComponent.transform &&
                localTag.Container.ShipZDOID == parent.m_uid;
            float positionDeltaSqr = (portal.GetPosition() - expectedPos).sqrMagnitude;
            // Stale means more than about 3 cm off (0.001 is a squared distance) or more than 0.1°
            // away from the expected rotation.
            bool transformStale = positionDeltaSqr > 0.001f || Quaternion.Angle(portal.GetRotation(), expectedRot) > 0.1f;
            // A missing or different stored parent link forces a rewrite even when owner and pose
            // already agree.
            bool missingParentLink = portal.GetString(ShipBuildPlugin.HashParentZDOID, "") != parent.m_uid.ToString();
            // Ordinary server-owned ships can publish transforms after the owner selection.
            // Only persisted portal-local fields may enter that condition.  A live child
            // plus a changed transform is common in vanilla ZDO replacement and must not
            // hand a portal to its potentially lagging client owner.
            if (owner == originalOwner && !missingParentLink)
            {
                // When the owner already matches and the link is stored, the portal is left alone
                // in three cases: the live hierarchy holds it, it is not stale, or it has an owner
                // and lies within 16 m (256 squared) of the expected spot. Only larger drift, or a
                // stale unowned portal, is rewritten.
                if (localParentCurrent || !transformStale || (owner != 0 && positionDeltaSqr <= 256f))
                {
                    return false;
                }
            }
            // Takes ownership for this session while the pose and parent link are written. The
            // finally block then hands the portal to the parent's owner even if a write throws, so
            // it ends up with whoever owns the ship rather than its previous owner.
            portal.SetOwner(ZDOMan.GetSessionID());
            try
            {
                // The terminal value deliberately travels in the ownership packet.  Handing
                // the portal to the parent's owner afterward keeps it with the ship.
                portal.SetPosition(expectedPos);
                portal.SetRotation(expectedRot);
                portal.Set(ShipBuildPlugin.HashParentZDOID, parent.m_uid.ToString());
                manager.SetDirtyPortals();
            }
            finally
            {
                portal.SetOwner(owner);
            }
            // Pushes the updated ZDO to peers right away instead of waiting for the regular send
            // cycle.
            manager.ForceSendZDO(portal.m_uid);
            return true;
        }

        private static bool Finite(float x) => !float.IsNaN(x) && !float.IsInfinity(x);

        /// <summary>
        /// Reuses an existing portal instance for a ZDO that has changed sector instead
        /// of constructing a duplicate.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "CreateObject", new[] { typeof(ZDO) })]
        [HarmonyPrefix]
        internal static bool ReusePortalInstance(ZNetScene __instance, ZDO zdo, ref GameObject __result)
        {
            // Keep child pieces eligible for the same single-instance path.
            if (!ShipPieceZdoHelper.IsPortalZDO(zdo) && string.IsNullOrEmpty(zdo.GetString(ShipBuildPlugin.HashShipParent, "")))
            {
                return true;
            }

            // Portals, and any piece carrying a ship parent key, reuse the GameObject already
            // registered for this ZDO. Returning false skips the original CreateObject, so no
            // second instance is built. If no valid instance exists, creation proceeds normally.
            ZNetView existing = __instance.FindInstance(zdo);
            if (existing == null || !existing.IsValid())
            {
                return true;
            }

            __result = existing.gameObject;
            return false;
        }

        [HarmonyPatch(typeof(ZDOMan), "AddIfPortal")]
        [HarmonyPrefix]
        internal static bool ReindexPortal(ZDOMan __instance, ZDO zdo, int prefabHash)
        {
            // When PortalSectorIndex.Move reports true, the original AddIfPortal is skipped and
            // the portal list is marked dirty. Otherwise, and for all non-portal ZDOs, the
            // original runs.
            if (!ShipPieceZdoHelper.IsPortalZDO(zdo))
            {
                return true;
            }
            Dictionary<ZoneSystem.SectorIndex, List<ZDO>> portalMap = __instance.GetPortals();
            if (!PortalSectorIndex.Move(portalMap, zdo, zdo.GetSectorIndex()))
            {
                return true;
            }

            __instance.SetDirtyPortals();
            return false;
        }

        [HarmonyPatch(typeof(ZDO), "InternalSetPosition")]
        [HarmonyPrefix]
        internal static void PortalPosition_Prefix(ZDO __instance, out ZoneSystem.SectorIndex __state)
        {
            // Captures the sector before the move in Harmony's __state so the postfix can tell
            // whether the ZDO crossed a sector boundary.
            __state = __instance.GetSectorIndex();
        }

        [HarmonyPatch(typeof(ZDO), "InternalSetPosition")]
        [HarmonyPostfix]
        internal static void PortalPosition_Postfix(ZDO __instance, ZoneSystem.SectorIndex __state)
        {
            if (ZDOMan.instance == null || !ShipPieceZdoHelper.IsPortalZDO(__instance))
            {
                return;
            }
            if (PortalSectorIndex.Move(ZDOMan.instance.GetPortals(), __instance, __instance.GetSectorIndex()))
            {
                ZDOMan.instance.SetDirtyPortals();
            }
            // Only on the server, and only when the sector actually changed, the portal ZDO is
            // sent immediately.
            if (ZNet.instance != null && ZNet.instance.IsServer() && !__state.Equals(__instance.GetSectorIndex()))
            {
                ZDOMan.instance.ForceSendZDO(__instance.m_uid);
            }
        }
    }

    // World-portal activation may exceed one-second area readiness.
    [HarmonyPatch]
    internal static class ShipPortalTeleport
    {
        /// <summary>
        /// The portal currently inside TeleportWorld.Teleport. The prefix saves the previous value
        /// in __state and the finalizer restores it, so it stays set only for the duration of a
        /// Teleport call, even one that throws.
        /// </summary>
        private static TeleportWorld s_entry;
        [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
        [HarmonyPrefix]
        private static void EnterPortal(TeleportWorld __instance, out TeleportWorld __state)
        {
            // Remember which portal is teleporting while the player's TeleportTo runs.
            __state = s_entry;
            s_entry = __instance;
        }

        [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
        [HarmonyFinalizer]
        private static void LeavePortal(TeleportWorld __state)
        {
            s_entry = __state;
        }

        [HarmonyPatch(typeof(Player), "TeleportTo")]
        [HarmonyPrefix]
        private static void BeginTeleport(Player __instance, ref Vector3 pos, ref Quaternion rot, bool distantTeleport, out Trip __state)
        {
            __state = null;
            // Applies only to the local player's distant teleports that start inside
            // TeleportWorld.Teleport while not already teleporting. Every other teleport passes
            // through with a null Trip.
            if (s_entry == null || __instance != Player.m_localPlayer || !distantTeleport || __instance.IsTeleporting())
            {
                return;
            }
            ZNetView localPortal = s_entry.GetComponent<ZNetView>();
            if (localPortal == null || !localPortal.IsValid() || ZDOMan.instance == null)
            {
                return;
            }
            ZDO localZDO = localPortal.GetZDO();
            ZDOID targetId = localZDO.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            ZDO target = ZDOMan.instance.GetZDO(targetId);
            if (target == null)
            {
                return;
            }
            bool movingTarget = !string.IsNullOrEmpty(target.GetString(ShipBuildPlugin.HashShipParent, ""));
            bool movingSource = !string.IsNullOrEmpty(localZDO.GetString(ShipBuildPlugin.HashShipParent, ""));
            // If neither the source nor the target portal is ship-bound, vanilla handles the trip
            // unchanged.
            if (!movingTarget && !movingSource)
            {
                return;
            }

            // The Trip gets a 30 s deadline from now, and its exit distance comes from the entered
            // portal. TargetShip records the target's parent key so SameDestination can check it
            // later.
            __state = new Trip
            {
                Target = targetId,
                Source = localZDO.m_uid,
                Started = Time.realtimeSinceStartup,
                Deadline = Time.realtimeSinceStartup + 30f,
                ExitDistance = s_entry.m_exitDistance,
                TargetShip = target.GetString(ShipBuildPlugin.HashShipParent, "")
            };
            // When the source portal sits on a ship, the player's pose is saved in ship-local
            // space so the hold and return steps can follow the ship as it moves.
            Ship sourceShip = localPortal.GetComponentInParent<Ship>();
            if (sourceShip != null)
            {
                __state.SourceShip = localZDO.GetString(ShipBuildPlugin.HashShipParent, "");
                __state.SourceLocalPos = sourceShip.transform.InverseTransformPoint(__instance.transform.position);
                __state.SourceLocalRot = Quaternion.Inverse(sourceShip.transform.rotation) * __instance.transform.rotation;
            }

            Vector3 poseTargetPos;
            Quaternion poseTargetRot;
            // The vanilla target is replaced with the resolved portal exit. If resolution fails,
            // the player's current pose is used, so TeleportTo still gets a finite target while
            // UpdateTeleport keeps looking.
            if (TryResolvePose(target, out poseTargetPos, out poseTargetRot))
            {
                pos = Exit(poseTargetPos, poseTargetRot, __state.ExitDistance);
                rot = poseTargetRot;
            }
            else
            {
                pos = __instance.transform.position;
                rot = __instance.transform.rotation;
            }
        }

        [HarmonyPatch(typeof(Player), "TeleportTo")]
        [HarmonyPostfix]
        private static void TrackTeleport(Player __instance, bool __result, Trip __state)
        {
            // The Trip is kept only when TeleportTo reports that it started.
            if (__result && __state != null)
            {
                s_trips[__instance] = __state;
            }
        }

        /// <summary>
        /// An unparented portal uses its own ZDO pose. A parented portal takes the live registered
        /// ship transform if there is one, otherwise the parent ZDO pose, and applies its stored
        /// local offset. The result is false when the parent is not found, the offset is missing,
        /// or any value is NaN or infinite.
        /// </summary>
        internal static bool TryResolvePose(ZDO portal, out Vector3 pos, out Quaternion rot)
        {
            pos = portal.GetPosition();
            rot = portal.GetRotation();
            string parentUUID = portal.GetString(ShipBuildPlugin.HashShipParent, "");
            if (string.IsNullOrEmpty(parentUUID))
            {
                return Finite(pos) && Finite(rot);
            }
            if (!portal.GetVec3(ShipBuildPlugin.HashLocalPos, out Vector3 localPos) || !Finite(localPos))
            {
                return false;
            }
            Vector3 localRot = portal.GetVec3(ShipBuildPlugin.HashLocalRot, Vector3.zero);
            if (!Finite(localRot))
            {
                return false;
            }
            if (ShipRegistry.ShipsByUUID.TryGetValue(parentUUID, out Ship ship) && ship != null)
            {
                pos = ship.transform.TransformPoint(localPos);
                rot = ship.transform.rotation * Quaternion.Euler(localRot);
            }
            else
            {
                ZDO parent = FindParent(portal, parentUUID);
                if (parent == null)
                {
                    return false;
                }
                pos = parent.GetPosition() + parent.GetRotation() * localPos;
                rot = parent.GetRotation() * Quaternion.Euler(localRot);
            }
            return Finite(pos) && Finite(rot);
        }

        /// <summary>
        /// Tries three sources in order: the stored parent ZDOID link, the key itself read as a
        /// ZDOID, then a scan of every loaded ZDO for a matching ship GUID. A direct hit counts
        /// only if MatchesParent confirms it.
        /// </summary>
        internal static ZDO FindParent(ZDO portal, string uuid)
        {
            if (ZDOMan.instance == null || string.IsNullOrEmpty(uuid))
            {
                return null;
            }

            if (ShipRegistry.TryParseZDOID(portal.GetString(ShipBuildPlugin.HashParentZDOID, ""), out ZDOID linked))
            {
                ZDO linkedParent = ZDOMan.instance.GetZDO(linked);
                if (MatchesParent(linkedParent, uuid))
                {
                    return linkedParent;
                }
            }

            if (ShipRegistry.TryParseZDOID(uuid, out ZDOID related))
            {
                ZDO relatedParent = ZDOMan.instance.GetZDO(related);
                if (MatchesParent(relatedParent, uuid))
                {
                    return relatedParent;
                }
            }

            ZDO result = null;
            foreach (ZDO candidate in Objects(ZDOMan.instance).Values)
            {
                if (candidate.GetString(ShipBuildPlugin.HashShipUUID, "") != uuid)
                {
                    continue;
                }
                // Two ZDOs carrying the same GUID make the key ambiguous, so null is returned
                // rather than either one.
                if (result != null)
                {
                    return null;
                }
                result = candidate;
            }
            return result;
        }

        private static bool MatchesParent(ZDO parent, string uuid)
        {
            return parent != null && (parent.m_uid.ToString() == uuid || parent.GetString(ShipBuildPlugin.HashShipUUID, "") == uuid);
        }

        /// <summary>
        /// True when the target's current parent key names the ship recorded at trip start. Equal
        /// keys, including both empty, match directly. Different non-empty keys match only if both
        /// resolve to the same parent ZDO, for example one stored as a GUID and one as a ZDOID
        /// string.
        /// </summary>
        private static bool SameDestination(Trip trip, ZDO target)
        {
            string ship = target.GetString(ShipBuildPlugin.HashShipParent, "");
            if (ship == trip.TargetShip)
            {
                return true;
            }
            if (string.IsNullOrEmpty(ship) || string.IsNullOrEmpty(trip.TargetShip))
            {
                return false;
            }
            ZDO sourceParent = FindParent(target, trip.TargetShip);
            ZDO targetParent = FindParent(target, ship);
            return sourceParent != null && targetParent != null && sourceParent.m_uid == targetParent.m_uid;
        }

        /// <summary>
        /// The exit point lies `distance` metres along the portal's forward plus one metre up. For
        /// example, distance 1 at the origin facing +Z gives (0,1,1).
        /// </summary>
        private static Vector3 Exit(Vector3 pos, Quaternion rot, float distance)
            => pos + rot * Vector3.forward * distance + Vector3.up;

        private static bool Finite(float x)
            => !float.IsNaN(x) && !float.IsInfinity(x);

        private static bool Finite(Vector3 p)
            => Finite(p.x) && Finite(p.y) && Finite(p.z);

        private static bool Finite(Quaternion q)
            => Finite(q.x) && Finite(q.y) && Finite(q.z) && Finite(q.w);

        // Only the local player's own portal trip forces its deadline.
        internal static void CheckDeadline()
        {
            // Runs the takeover once with a zero time step when the trip is past its deadline.
            // This lets a caller drive the timeout outside the regular UpdateTeleport call.
            Player player = Player.m_localPlayer;
            if (player != null && s_trips.TryGetValue(player, out Trip trip) &&
                Time.realtimeSinceStartup >= trip.Deadline)
            {
                UpdateTeleport(player, 0f);
            }
        }

        // Extend ZNetScene area readiness to include the destination ship/portal
        // before control is handed back to the player.
        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        [HarmonyPrefix]
        internal static bool UpdateTeleport(Player __instance, float dt)
        {
            // Returning false suppresses vanilla UpdateTeleport for as long as a trip exists. A
            // trip whose player is no longer teleporting is dropped, and vanilla resumes.
            if (!s_trips.TryGetValue(__instance, out Trip trip))
            {
                return true;
            }
            if (!__instance.IsTeleporting())
            {
                s_trips.Remove(__instance);
                return true;
            }

            try
            {
                // The vanilla timer is still advanced, because the two-second dwell below compares
                // against it.
                Timer(__instance) += dt;
                // Past the 30 s deadline the forward attempt is abandoned. BeginReturn gives the
                // return its own 20 s.
                if (!trip.Returning && Time.realtimeSinceStartup >= trip.Deadline)
                {
                    BeginReturn(__instance, trip, "destination timed out");
                }

                if (trip.Returning)
                {
                    UpdateReturn(__instance, trip);
                    return false;
                }

                ZDO portal = ZDOMan.instance?.GetZDO(trip.Target);
                if (Time.realtimeSinceStartup >= trip.NextRequest)
                {
                    // Requests the target portal and its parent at most once a second while
                    // waiting.
                    trip.NextRequest = Time.realtimeSinceStartup + 1f;
                    RequestPortal(trip.Target, portal);
                }
                // Vanilla's first check also occurs at two seconds.  Until both the
                // minimum dwell and that check have elapsed, holding the entry pose is
                // stronger than requesting zone areas around an unproven destination.
                if (Timer(__instance) < 2f || Time.realtimeSinceStartup - trip.Started < 2f)
                {
                    HoldAtEntry(__instance, trip);
                    return false;
                }

                // The exit is placed only while the target still points at the same ship and its
                // pose resolves. Otherwise the player stays where they are until the deadline.
                if (portal != null && SameDestination(trip, portal) && TryResolvePose(portal, out Vector3 pos, out Quaternion rot))
                {
                    ZNetView runtimeView = ZNetScene.instance?.FindInstance(portal);
                    bool movingPortal = !string.IsNullOrEmpty(portal.GetString(ShipBuildPlugin.HashShipParent, ""));
                    Ship runtimeShip = runtimeView != null ? runtimeView.GetComponentInParent<Ship>() : null;
                    ShipPieceTag runtimeTag = runtimeView != null ? runtimeView.GetComponent<ShipPieceTag>() : null;
                    bool liveMovingParent = runtimeShip != null && runtimeTag != null &&
                        runtimeTag.Container != null && runtimeTag.Container.ShipComponent == runtimeShip &&
                        runtimeView.transform.parent == runtimeShip.transform &&
                        (runtimeTag.Container.ShipUUID == portal.GetString(ShipBuildPlugin.HashShipParent, "") ||
                         runtimeTag.Container.ShipZDOID.ToString() == portal.GetString(ShipBuildPlugin.HashShipParent, ""));
                    // The live portal's transform is preferred over the ZDO pose only if it is
                    // active and has a TeleportWorld. A ship portal must also be parented under
                    // the matching ship.
                    bool livePortalReady = runtimeView != null && runtimeView.IsValid() &&
                        runtimeView.gameObject.activeInHierarchy && runtimeView.GetComponent<TeleportWorld>() != null &&
                        (!movingPortal || liveMovingParent);
                    if (livePortalReady)
                    {
                        pos = runtimeView.transform.position;
                        rot = runtimeView.transform.rotation;
                    }
                    Vector3 exit = Exit(pos, rot, trip.ExitDistance);
                    // A non-finite exit is turned into an exception so the catch block starts the
                    // return instead of placing the player at NaN.
                    if (!Finite(exit) || !Finite(rot))
                    {
                        throw new System.InvalidOperationException("invalid portal transform");
                    }

                    TargetPos(__instance) = exit;
                    TargetRot(__instance) = rot;
                    PositionPlayer(__instance, exit, rot);
                    ZNet.instance?.SetReferencePosition(exit);
                    float floorY;
                    // Finishing needs all four conditions: a live portal, a floor under the exit,
                    // at least 8 s since the trip began, and a loaded area. For ship portals the
                    // floor is a raycast hit on the same ship; for fixed portals it comes from
                    // ZoneSystem.
                    if (livePortalReady && (movingPortal
                            ? HasShipFloor(exit, runtimeShip)
                            : ZoneSystem.instance != null && ZoneSystem.instance.FindFloor(exit, out floorY)) &&
                        Time.realtimeSinceStartup - trip.Started >= 8f && ZNetScene.instance.IsAreaReady(exit))
                    {
                        Finish(__instance, exit, rot);
                        return false;
                    }
                }

                // Keep vanilla suspended at its current value until the destination passes.
                return false;
            }
            catch (System.Exception ex)
            {
                // If teleporting has already ended, there is nothing left to restore.
                if (!__instance.IsTeleporting())
                {
                    return false;
                }
                // Never consume interpolation state on an exception.  Return to entry,
                // then release once the return deadline passes; only the first exception is logged.
                if (!trip.Returning)
                {
                    BeginReturn(__instance, trip, ex.Message);
                }
                // Once the 20 s return deadline set by BeginReturn passes, the player is released
                // at the last return pose even if errors continue.
                if (Time.realtimeSinceStartup >= trip.Deadline)
                {
                    Finish(__instance, trip.ReturnPos, trip.ReturnRot);
                }
                return false;
            }
        }

        /// <summary>
        /// Keeps the player on vanilla's from-pose, or on the saved ship-local pose carried along
        /// with the source ship, and moves the network reference position there.
        /// </summary>
        private static void HoldAtEntry(Player player, Trip trip)
        {
            Vector3 pos = FromPos(player);
            Quaternion rot = FromRot(player);
            if (!string.IsNullOrEmpty(trip.SourceShip) &&
                ShipRegistry.ShipsByUUID.TryGetValue(trip.SourceShip, out Ship source) && source != null)
            {
                pos = source.transform.TransformPoint(trip.SourceLocalPos);
                rot = source.transform.rotation * trip.SourceLocalRot;
            }
            PositionPlayer(player, pos, rot);
            ZNet.instance?.SetReferencePosition(pos);
        }

        /// <summary>
        /// Requests the portal plus its parent. The parent comes first from the stored ZDOID link,
        /// otherwise from the parent key when it parses as a ZDOID; a GUID key leads to no parent
        /// request.
        /// </summary>
        private static void RequestPortal(ZDOID id, ZDO portal)
        {
            ZDOMan.instance?.RequestZDO(id);
            if (portal == null)
            {
                return;
            }
            if (ShipRegistry.TryParseZDOID(portal.GetString(ShipBuildPlugin.HashParentZDOID, ""), out ZDOID linked) ||
                ShipRegistry.TryParseZDOID(portal.GetString(ShipBuildPlugin.HashShipParent, ""), out linked))
            {
                ZDOMan.instance?.RequestZDO(linked);
            }
        }

        /// <summary>
        /// Casts 3 m down from half a metre above the point. The hit must belong to the given ship,
        /// through its ShipPieceTag container or else through a Ship among the collider's parents.
        /// No hit in range means no floor.
        /// </summary>
        private static bool HasShipFloor(Vector3 exit, Ship ship)
        {
            const float probeDistance = 3f;
            int mask = LayerMask.GetMask("piece", "vehicle", "Default", "static_solid");
            if (!Physics.Raycast(exit + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, probeDistance,
                    mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            ShipPieceTag hitTag = hit.collider.GetComponentInParent<ShipPieceTag>();
            return hitTag != null && hitTag.Container != null
                ? hitTag.Container.ShipComponent == ship
                : hit.collider.GetComponentInParent<Ship>() == ship;
        }

        /// <summary>
        /// Switches the trip to returning with a fresh 20 s deadline and snapshots vanilla's
        /// from-pose as the fallback return pose. It also clears the request throttle, so the
        /// source is requested on the next update, and resets the vanilla timer.
        /// </summary>
        private static void BeginReturn(Player player, Trip trip, string reason)
        {
            trip.Returning = true;
            trip.Deadline = Time.realtimeSinceStartup + 20f;
            trip.ReturnPos = FromPos(player);
            trip.ReturnRot = FromRot(player);
            trip.NextRequest = 0f;
            Timer(player) = 0f;
            Debug.LogWarning($"[ShipBuildMod] Portal {trip.Target}: {reason}; returning to entry.");
            player.Message(MessageHud.MessageType.Center, "$msg_portal_blocked");
        }

        /// <summary>
        /// The return pose follows the live source ship, else the source parent ZDO, else the last
        /// stored pose.
        /// </summary>
        private static void UpdateReturn(Player player, Trip trip)
        {
            if (Time.realtimeSinceStartup >= trip.NextRequest)
            {
                trip.NextRequest = Time.realtimeSinceStartup + 1f;
                RequestPortal(trip.Source, ZDOMan.instance?.GetZDO(trip.Source));
            }

            Vector3 pos = trip.ReturnPos;
            Quaternion rot = trip.ReturnRot;
            Ship source = null;
            if (!string.IsNullOrEmpty(trip.SourceShip))
            {
                if (ShipRegistry.ShipsByUUID.TryGetValue(trip.SourceShip, out Ship ship) && ship != null)
                {
                    source = ship;
                    pos = ship.transform.TransformPoint(trip.SourceLocalPos);
                    rot = ship.transform.rotation * trip.SourceLocalRot;
                }
                else if (ZDOMan.instance?.GetZDO(trip.Source) is ZDO sourcePortal && FindParent(sourcePortal, trip.SourceShip) is ZDO sourceParent)
                {
                    pos = sourceParent.GetPosition() + sourceParent.GetRotation() * trip.SourceLocalPos;
                    rot = sourceParent.GetRotation() * trip.SourceLocalRot;
                }
            }
            // The pose is stored back so that, if the ship is later lost, the player is held at
            // the last known spot.
            trip.ReturnPos = pos;
            trip.ReturnRot = rot;
            TargetPos(player) = pos;
            TargetRot(player) = rot;
            PositionPlayer(player, pos, rot);
            ZNet.instance?.SetReferencePosition(pos);

            // A return to a ship also needs a floor on that ship. If the ship is not registered
            // locally, only the deadline can finish the return.
            bool ready = ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(pos) &&
                (string.IsNullOrEmpty(trip.SourceShip) || (source != null && HasShipFloor(pos, source)));
            if (Time.realtimeSinceStartup >= trip.Deadline || ready)
            {
                Finish(player, pos, rot);
            }
        }

        /// <summary>
        /// Clears the trip, vanilla's teleporting flag and its timer, so vanilla UpdateTeleport
        /// sees no teleport in progress afterwards. Then it sets position, look direction and
        /// environment directly.
        /// </summary>
        private static void Finish(Player player, Vector3 pos, Quaternion rot)
        {
            s_trips.Remove(player);
            Teleporting(player) = false;
            Timer(player) = 0f;
            PositionPlayer(player, pos, rot);
            ZNet.instance?.SetReferencePosition(pos);
            player.SetLookDir(rot * Vector3.forward, 0f);
            EnvMan.instance?.ForceInstantEnvironmentSwitch();
            player.ResetCloth();
        }

        /// <summary>
        /// Moves both the transform and the rigidbody and zeroes their velocities. It also resets
        /// the tracked peak air altitude to the new height.
        /// </summary>
        private static void PositionPlayer(Player player, Vector3 pos, Quaternion rot)
        {
            player.transform.SetPositionAndRotation(pos, rot);
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = pos;
                body.rotation = rot;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            MaxAir(player) = pos.y;
        }

        /// <summary>
        /// Drops the trip when its player object is destroyed, so the static map does not keep it.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        [HarmonyPrefix]
        private static void RemoveTrip(Player __instance) => s_trips.Remove(__instance);

        /// <summary>
        /// Active trips keyed by player. Entries are removed by Finish, by UpdateTeleport once
        /// teleporting has ended, or when the player is destroyed.
        /// </summary>
        private static readonly Dictionary<Player, Trip> s_trips = new Dictionary<Player, Trip>();
        /// <summary>
        /// Accessors into vanilla's private teleport fields, which are read and written so
        /// vanilla's own state matches what the takeover does.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, Vector3> TargetPos =
            AccessTools.FieldRefAccess<Player, Vector3>("m_teleportTargetPos");
        private static readonly AccessTools.FieldRef<Player, Quaternion> TargetRot =
            AccessTools.FieldRefAccess<Player, Quaternion>("m_teleportTargetRot");
        private static readonly AccessTools.FieldRef<Player, Vector3> FromPos =
            AccessTools.FieldRefAccess<Player, Vector3>("m_teleportFromPos");
        private static readonly AccessTools.FieldRef<Player, Quaternion> FromRot =
            AccessTools.FieldRefAccess<Player, Quaternion>("m_teleportFromRot");
        private static readonly AccessTools.FieldRef<Player, float> Timer =
            AccessTools.FieldRefAccess<Player, float>("m_teleportTimer");
        private static readonly AccessTools.FieldRef<Player, bool> Teleporting =
            AccessTools.FieldRefAccess<Player, bool>("m_teleporting");
        private static readonly AccessTools.FieldRef<Character, float> MaxAir =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
        /// <summary>
        /// Loaded ZDOs by id, used by the GUID scan in FindParent.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> Objects =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

        /// <summary>
        /// Per-teleport state. Target and Source are portal ZDOs, SourceShip and TargetShip are the
        /// parent keys at start, and times are in realtimeSinceStartup seconds. The Return fields
        /// hold the pose used once Returning is set.
        /// </summary>
        internal sealed class Trip
        {
            public ZDOID Target;
            public ZDOID Source;
            public float Started;
            public float Deadline;
            public float NextRequest;
            public float ExitDistance;
            public bool Returning;
            public Vector3 SourceLocalPos;
            public Quaternion SourceLocalRot;
            public string SourceShip;
            public string TargetShip;
            public Vector3 ReturnPos;
            public Quaternion ReturnRot;
        }
    }
}
