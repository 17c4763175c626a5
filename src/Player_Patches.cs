/*
 * Lets the player build on a ship, using Harmony patches on Player and Piece that share static
 * state. The PieceRayTest prefix stands in for the game's ray test: it clears and then sets
 * BuildContext.TargetShip and the hovered piece. The UpdatePlacementGhost prefix lifts the ghost's
 * ground, wood and water limits while a ship is targeted, and the postfix puts them back. The
 * postfix also pins the ghost to a pose held in ship-local space, and a transpiler makes the
 * ghost's rotation relative to the ship. The PlacePiece postfix registers the new piece with the
 * ship's container, and the tombstone transpiler attaches a death tombstone to the ship under the
 * player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ShipBuildingMod
{
    [HarmonyPatch]
    public static class Player_Patches
    {
        /// <summary>
        /// Delegates that reach private game fields by name, so no per-call reflection is needed.
        /// PlacementStatusRef is the only one written to. The others are read, and each use falls
        /// back to a default when the delegate is null.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Vector3> MoveDirRef = AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");
        private static readonly AccessTools.FieldRef<Player, int> ManualSnapPointRef = AccessTools.FieldRefAccess<Player, int>("m_manualSnapPoint");
        private static readonly AccessTools.FieldRef<Player, int> PlaceRotationRef = AccessTools.FieldRefAccess<Player, int>("m_placeRotation");
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> PlacementStatusRef = AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
        private static readonly AccessTools.FieldRef<Player, GameObject> PlacementGhostRef = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, int> PlaceRayMaskRef = AccessTools.FieldRefAccess<Player, int>("m_placeRayMask");
        private static readonly AccessTools.FieldRef<Player, int> PlaceWaterRayMaskRef = AccessTools.FieldRefAccess<Player, int>("m_placeWaterRayMask");
        private static readonly AccessTools.FieldRef<Player, RaycastHit[]> RaycastHoverHitsRef = AccessTools.FieldRefAccess<Player, RaycastHit[]>("m_raycastHoverHits");

        /// <summary>
        /// Static replacement that UpdatePlacementGhost_Transpiler swaps in for the
        /// Quaternion.Euler call.
        /// </summary>
        private static readonly MethodInfo s_getGhostRotationMethod = AccessTools.Method(typeof(Player_Patches), nameof(GetGhostRotation));

        /// <summary>
        /// Ghost pose held in ship-local space across frames, so the ghost rides with the ship
        /// while the player gives no input. The "last" fields record what the pose was captured
        /// against, and any change to them forces a fresh capture.
        /// </summary>
        private static Vector3 s_lockedLocalPos = Vector3.zero;
        private static Quaternion s_lockedLocalRot = Quaternion.identity;
        private static Ship s_lastShip = null;
        private static string s_lastGhostPrefabName = "";
        private static int s_lastPlaceRot = -1;
        private static int s_lastSnapIndex = -2;
        private static bool s_hasLockedPosition = false;
        /// <summary>
        /// Piece hit by the latest PieceRayTest_Prefix call. The ghost postfix reads it to check
        /// support.
        /// </summary>
        private static Piece s_hoveredTargetPiece = null;

        /// <summary>
        /// Snapshot of the ghost's placement limits taken before they are cleared. Active is true
        /// only while the snapshot holds values that the postfix still has to restore.
        /// </summary>
        private struct GhostOriginalFlags
        {
            public bool GroundPiece;
            public bool GroundOnly;
            public bool CultivatedGroundOnly;
            public bool VegetationGroundOnly;
            public bool NotOnWood;
            public bool NotOnTiltingSurface;
            public bool NoInWater;
            public bool NoClipping;
            public bool Active;
        }

        private static GhostOriginalFlags s_originalGhostFlags;

        /// <summary>
        /// Replaces each call to TombStone.Setup with SetupShipTombStone. Setup is an instance
        /// method, so the stack already holds stone, ownerName and ownerID; pushing ldarg.0 (the
        /// Player) appends the fourth argument the static method expects.
        /// </summary>
        [HarmonyPatch(typeof(Player), "CreateTombStone")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> CreateTombStone_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo setup = AccessTools.Method(typeof(TombStone), nameof(TombStone.Setup));
            MethodInfo replacement = AccessTools.Method(typeof(Player_Patches), nameof(SetupShipTombStone));

            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(setup))
                {
                    // Labels move onto the new ldarg so that any branch that targeted the call
                    // also pushes the player first; otherwise the stack would be one short.
                    yield return new CodeInstruction(OpCodes.Ldarg_0)
                        .MoveLabelsFrom(instruction);

                    // A call to an instance method may be callvirt, but a static target needs a
                    // plain call.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                }

                yield return instruction;
            }
        }

        /// <summary>
        /// Runs the normal setup first, then probes for a ship surface within 3 units, starting
        /// half a unit above the player. The stone is attached only when a container with a ship is
        /// found and this client owns the stone's ZNetView.
        /// </summary>
        private static void SetupShipTombStone(TombStone stone, string ownerName, long ownerID, Player player)
        {
            stone.Setup(ownerName, ownerID);

            if (!ShipAttachmentPhysics.TryFindSurface(
                    player.transform.position + Vector3.up * 0.5f,
                    player.transform,
                    3f,
                    out RaycastHit hit,
                    out ShipPiecesContainer targetContainer))
            {
                return;
            }

            Ship targetShip = targetContainer.ShipComponent;
            if (targetShip == null)
            {
                return;
            }

            ZNetView netView = stone.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid() || !netView.IsOwner())
            {
                return;
            }

            // The stone is placed 0.1 above the hit point in ship space. For example, an unrotated
            // ship at the origin with a hit at (2, 1, 0) gives the local position (2, 1.1, 0).
            Vector3 shipLocalPos = targetShip.transform.InverseTransformPoint(hit.point + Vector3.up * 0.1f);
            Quaternion shipLocalRot = Quaternion.Inverse(targetShip.transform.rotation) * stone.transform.rotation;

            targetContainer.RegisterPiece(netView, shipLocalPos, shipLocalRot);

            // Stores the stone's current world position as its spawn point and clears the in-water
            // flag in its ZDO.
            netView.GetZDO().Set(ZDOVars.s_spawnPoint, stone.transform.position);
            netView.GetZDO().Set(ZDOVars.s_inWater, false);
        }

        /// <summary>
        /// While a ship with deck snap points is targeted, adds each point within radius of the
        /// query point (the boundary counts) to the game's candidate list. It also adds the ship's
        /// own Piece to pieces, at most once.
        /// </summary>
        [HarmonyPatch(typeof(Piece), nameof(Piece.GetSnapPoints), new Type[] { typeof(Vector3), typeof(float), typeof(List<Transform>), typeof(List<Piece>) })]
        [HarmonyPostfix]
        private static void Piece_GetSnapPoints_Postfix(Vector3 point, float radius, List<Transform> points, List<Piece> pieces)
        {
            if (ShipBuildPlugin.IsDedicatedServer)
            {
                return;
            }

            Ship current = BuildContext.TargetShip;
            if (current != null)
            {
                ShipPiecesContainer container = current.GetComponent<ShipPiecesContainer>();
                if (container != null && container.DeckSnapPoints.Count > 0)
                {
                    for (int i = 0; i < container.DeckSnapPoints.Count; i++)
                    {
                        Transform tr = container.DeckSnapPoints[i];
                        if (tr != null && Vector3.Distance(point, tr.position) <= radius)
                        {
                            points.Add(tr);
                        }
                    }

                    Piece pieceComp = current.GetComponent<Piece>();
                    if (pieceComp != null && !pieces.Contains(pieceComp))
                    {
                        pieces.Add(pieceComp);
                    }
                }
            }
        }

        /// <summary>
        /// Skips the clipping test while a ship is targeted and reports no clipping, so ghosts can
        /// overlap the hull.
        /// </summary>
        [HarmonyPatch(typeof(Player), "TestGhostClipping")]
        [HarmonyPrefix]
        private static bool TestGhostClipping_Prefix(Player __instance, GameObject ghost, float maxPenetration, ref bool __result)
        {
            if (BuildContext.TargetShip != null)
            {
                __result = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Takes the same three angles as Quaternion.Euler and composes them with the ship's
        /// rotation. For example, a ship yawed 90° with placement yaw 45° gives a world yaw of
        /// 135°. Without a target ship it returns the plain Euler result.
        /// </summary>
        public static Quaternion GetGhostRotation(float x, float y, float z)
        {
            Quaternion localRot = Quaternion.Euler(x, y, z);
            Ship current = BuildContext.TargetShip;
            if (current != null)
            {
                return current.transform.rotation * localRot;
            }

            return localRot;
        }

        /// <summary>
        /// Finds the first load of m_placeRotation and the first call named Euler within the next
        /// seven instructions, then replaces that call and stops. If no match is found, the method
        /// body is returned unchanged.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> UpdatePlacementGhost_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> instructionList = new List<CodeInstruction>(instructions);
            for (int i = 0; i < instructionList.Count; i++)
            {
                if (instructionList[i].opcode == OpCodes.Ldfld && instructionList[i].operand is FieldInfo field && field.Name == "m_placeRotation")
                {
                    for (int j = i + 1; j < Math.Min(i + 8, instructionList.Count); j++)
                    {
                        if (instructionList[j].opcode == OpCodes.Call && instructionList[j].operand is MethodInfo method && method.Name == "Euler")
                        {
                            instructionList[j] = new CodeInstruction(OpCodes.Call, s_getGhostRotationMethod);
                            return instructionList;
                        }
                    }
                }
            }

            return instructionList;
        }

        /// <summary>
        /// Always returns false, so this body fully replaces the game's ray test. The target ship
        /// and the hovered piece are cleared on every call and set again only on a hit that is
        /// accepted.
        /// </summary>
        [HarmonyPatch(typeof(Player), "PieceRayTest")]
        [HarmonyPrefix]
        private static bool PieceRayTest_Prefix(
            Player __instance,
            ref bool __result,
            out Vector3 point,
            out Vector3 normal,
            out Piece piece,
            out Heightmap heightmap,
            out Collider waterSurface,
            bool water)
        {
            point = Vector3.zero;
            normal = Vector3.zero;
            piece = null;
            heightmap = null;
            waterSurface = null;
            BuildContext.TargetShip = null;
            s_hoveredTargetPiece = null;

            if (ShipBuildPlugin.IsDedicatedServer || GameCamera.instance == null)
            {
                __result = false;
                return false;
            }

            // A ghost counts as a boat when it has a Ship component or is a water piece. Boats
            // never target a ship.
            GameObject ghost = PlacementGhostRef != null ? PlacementGhostRef(__instance) : null;
            bool isBoat = false;
            if (ghost != null)
            {
                Piece ghostPiece = ghost.GetComponent<Piece>();
                if (ghostPiece != null && (ghost.GetComponent<Ship>() != null || ghostPiece.m_waterPiece))
                {
                    isBoat = true;
                }
            }

            // Uses the water mask when water hits are requested or a boat is being placed, and the
            // normal mask otherwise. A missing field delegate yields mask 0, so nothing is hit.
            int rayMask = water || isBoat
                ? (PlaceWaterRayMaskRef != null ? PlaceWaterRayMaskRef(__instance) : 0)
                : (PlaceRayMaskRef != null ? PlaceRayMaskRef(__instance) : 0);

            if (!water && !isBoat)
            {
                // Removes the Water layer bit so that land placement rays pass through the water
                // surface.
                rayMask &= ~LayerMask.GetMask("Water");
            }

            // Casts 50 units along the camera's view. The hit is then accepted only when it is
            // closer to the eye than m_maxPlaceDistance plus the ghost's extra placement distance.
            if (Physics.Raycast(
                    GameCamera.instance.transform.position,
                    GameCamera.instance.transform.forward,
                    out RaycastHit hit,
                    50f,
                    rayMask))
            {
                float maxDist = __instance.m_maxPlaceDistance;
                if (ghost != null)
                {
                    Piece ghostPiece = ghost.GetComponent<Piece>();
                    if (ghostPiece != null)
                    {
                        maxDist += ghostPiece.m_extraPlacementDistance;
                    }
                }

                Transform eye = __instance.m_eye;
                if (eye != null && Vector3.Distance(eye.position, hit.point) < maxDist)
                {
                    if (hit.collider.gameObject.layer == LayerMask.NameToLayer("Water"))
                    {
                        waterSurface = hit.collider;
                    }

                    // Resolves the ship either directly from a parent Ship or through a
                    // ShipPieceTag's container, so pieces already built on the ship also count as
                    // ship hits.
                    Ship targetShip = null;
                    if (!isBoat)
                    {
                        targetShip = hit.collider.GetComponentInParent<Ship>();
                        if (targetShip == null)
                        {
                            ShipPieceTag tag = hit.collider.GetComponentInParent<ShipPieceTag>();
                            if (tag != null && tag.Container != null)
                            {
                                targetShip = tag.Container.ShipComponent;
                            }
                        }
                    }

                    // Accepts hits on colliders without a rigidbody, and also hits on a ship even
                    // though it has one. Hits on any other rigidbody fall through to a false
                    // result.
                    if (hit.collider.attachedRigidbody == null || (targetShip != null && !isBoat))
                    {
                        point = hit.point;
                        piece = hit.collider.GetComponentInParent<Piece>();
                        heightmap = hit.collider.GetComponent<Heightmap>();
                        s_hoveredTargetPiece = piece;
                        if (targetShip != null && !isBoat)
                        {
                            BuildContext.TargetShip = targetShip;
                        }

                        normal = hit.normal;
                        __result = true;
                        return false;
                    }
                }
            }

            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        [HarmonyPrefix]
        private static void UpdatePlacementGhost_Prefix(Player __instance)
        {
            if (ShipBuildPlugin.IsDedicatedServer)
            {
                return;
            }

            GameObject ghost = PlacementGhostRef != null ? PlacementGhostRef(__instance) : null;
            if (ghost == null)
            {
                return;
            }

            Piece piece = ghost.GetComponent<Piece>();
            if (piece == null)
            {
                return;
            }

            // Cleared first, so the postfix restores only a snapshot taken during this call.
            s_originalGhostFlags.Active = false;

            if (BuildContext.TargetShip != null)
            {
                // Saves, then clears, every limit that would reject placement on a deck that is
                // not ground, is wooden, tilts or sits in water.
                s_originalGhostFlags.GroundPiece = piece.m_groundPiece;
                s_originalGhostFlags.GroundOnly = piece.m_groundOnly;
                s_originalGhostFlags.CultivatedGroundOnly = piece.m_cultivatedGroundOnly;
                s_originalGhostFlags.VegetationGroundOnly = piece.m_vegetationGroundOnly;
                s_originalGhostFlags.NotOnWood = piece.m_notOnWood;
                s_originalGhostFlags.NotOnTiltingSurface = piece.m_notOnTiltingSurface;
                s_originalGhostFlags.NoInWater = piece.m_noInWater;
                s_originalGhostFlags.NoClipping = piece.m_noClipping;
                s_originalGhostFlags.Active = true;

                piece.m_groundPiece = false;
                piece.m_groundOnly = false;
                piece.m_cultivatedGroundOnly = false;
                piece.m_vegetationGroundOnly = false;
                piece.m_notOnWood = false;
                piece.m_notOnTiltingSurface = false;
                piece.m_noInWater = false;
                piece.m_noClipping = false;
            }
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        [HarmonyPostfix]
        private static void UpdatePlacementGhost_Postfix(Player __instance)
        {
            if (ShipBuildPlugin.IsDedicatedServer)
            {
                return;
            }

            GameObject ghost = PlacementGhostRef != null ? PlacementGhostRef(__instance) : null;

            // Always restore the original piece flags first
            if (ghost != null && s_originalGhostFlags.Active)
            {
                // The same Piece the prefix changed gets its saved flags back, so the prefab's
                // limits hold again outside this update.
                Piece piece = ghost.GetComponent<Piece>();
                if (piece != null)
                {
                    piece.m_groundPiece = s_originalGhostFlags.GroundPiece;
                    piece.m_groundOnly = s_originalGhostFlags.GroundOnly;
                    piece.m_cultivatedGroundOnly = s_originalGhostFlags.CultivatedGroundOnly;
                    piece.m_vegetationGroundOnly = s_originalGhostFlags.VegetationGroundOnly;
                    piece.m_notOnWood = s_originalGhostFlags.NotOnWood;
                    piece.m_notOnTiltingSurface = s_originalGhostFlags.NotOnTiltingSurface;
                    piece.m_noInWater = s_originalGhostFlags.NoInWater;
                    piece.m_noClipping = s_originalGhostFlags.NoClipping;
                }
                s_originalGhostFlags.Active = false;
            }

            // With no target ship or no ghost, the lock is dropped so the next ship placement
            // captures a fresh pose.
            Ship current = BuildContext.TargetShip;
            
            if (current == null || ghost == null)
            {
                s_hasLockedPosition = false;
                s_lastShip = null;
                return;
            }

            // Reactivates a ghost that is inactive while a ship is targeted.
            if (!ghost.activeInHierarchy)
            {
                ghost.SetActive(true);
            }

            int placeRot = PlaceRotationRef != null ? PlaceRotationRef(__instance) : 0;
            // Any mouse, stick, scroll or movement input above these small thresholds means the
            // player is steering the ghost, so its current pose is taken as the new lock.
            bool isMouseActive = ZInput.GetMouseDelta().sqrMagnitude > 0.0001f;
            bool isJoyActive = Mathf.Abs(ZInput.GetJoyRightStickX()) > 0.05f || Mathf.Abs(ZInput.GetJoyRightStickY()) > 0.05f;
            bool isScrollActive = Mathf.Abs(ZInput.GetMouseScrollWheel()) > 0f;
            bool isWASDActive = MoveDirRef != null && MoveDirRef(__instance).sqrMagnitude > 0.001f;
            bool snapChanged = placeRot != s_lastPlaceRot;
            int snapIndex = ManualSnapPointRef != null ? ManualSnapPointRef(__instance) : -1;
            bool isSnapPointChanged = snapIndex != s_lastSnapIndex;
            // The ghost's object name stands in for the prefab's identity. Switching piece or ship
            // forces a recapture.
            bool instanceChanged = s_lastShip != current || s_lastGhostPrefabName != ghost.name;

            bool isModifyingPosition = isMouseActive || isJoyActive || isWASDActive || isScrollActive || snapChanged || isSnapPointChanged || instanceChanged || !s_hasLockedPosition;

            // Read the ghost's current ship-local placement and update the locked one when it changed
            Vector3 currentLocalPos = current.transform.InverseTransformPoint(ghost.transform.position);
            Quaternion currentLocalRot = Quaternion.Inverse(current.transform.rotation) * ghost.transform.rotation;
            // 0.0004 is 0.02 squared, so the pose updates when the ghost moves more than 0.02
            // units or turns more than 0.5° in ship space.
            bool localChanged = (currentLocalPos - s_lockedLocalPos).sqrMagnitude > 0.0004f || Quaternion.Angle(currentLocalRot, s_lockedLocalRot) > 0.5f;

            if (isModifyingPosition || localChanged)
            {
                s_lockedLocalPos = currentLocalPos;
                s_lockedLocalRot = currentLocalRot;

                s_lastPlaceRot = placeRot;
                s_lastSnapIndex = snapIndex;
                s_lastShip = current;
                s_lastGhostPrefabName = ghost.name;
                s_hasLockedPosition = true;
            }

            // Force the ghost back to the LOCKED setup every frame
            ghost.transform.position = current.transform.TransformPoint(s_lockedLocalPos);
            ghost.transform.rotation = current.transform.rotation * s_lockedLocalRot;

            // Support requirement: if hovering a piece that gives no support, mark as invalid
            if (s_hoveredTargetPiece != null)
            {
                // A hovered piece whose WearNTear gives no support makes the placement invalid.
                // Returning here keeps the promotion to Valid below from overriding that.
                WearNTear wnt = s_hoveredTargetPiece.GetComponent<WearNTear>();
                if (wnt != null && !wnt.m_supports)
                {
                    if (PlacementStatusRef != null)
                    {
                        PlacementStatusRef(__instance) = Player.PlacementStatus.Invalid;
                    }
                    ghost.GetComponent<Piece>().SetInvalidPlacementHeightlight(true);
                    return;
                }
            }

            if (PlacementStatusRef != null)
            {
                Player.PlacementStatus status = PlacementStatusRef(__instance);
                // Any other status, such as one from the limits that were lifted, is promoted to
                // Valid. Only PrivateZone, NoBuildZone and Invalid are kept.
                if (status != Player.PlacementStatus.PrivateZone && status != Player.PlacementStatus.NoBuildZone && status != Player.PlacementStatus.Invalid)
                {
                    PlacementStatusRef(__instance) = Player.PlacementStatus.Valid;
                    ghost.GetComponent<Piece>().SetInvalidPlacementHeightlight(false);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "FindHoverObject")]
        [HarmonyPostfix]
        private static void FindHoverObject_Postfix(Player __instance, ref GameObject hover, ref Character hoverCreature)
        {
            if (ShipBuildPlugin.IsDedicatedServer)
            {
                return;
            }

            // When the game picks the ship itself, scans the stored hover hits for the first
            // collider under a Hoverable or Interactable other than the Ship. That lets chests or
            // stations on deck be used.
            if (hover != null && hover.GetComponent<Ship>() != null)
            {
                RaycastHit[] hits = RaycastHoverHitsRef != null ? RaycastHoverHitsRef(__instance) : null;
                if (hits == null)
                {
                    return;
                }

                for (int i = 0; i < hits.Length; i++)
                {
                    Collider col = hits[i].collider;
                    if (col == null)
                    {
                        // The hit buffer is treated as filled from the front, so the first null
                        // collider ends the scan.
                        break;
                    }

                    Hoverable behavior = col.GetComponentInParent<Hoverable>();
                    if (behavior != null && !(behavior is Ship))
                    {
                        hover = ((MonoBehaviour)behavior).gameObject;
                        return;
                    }

                    Interactable interactable = col.GetComponentInParent<Interactable>();
                    if (interactable != null && !(interactable is Ship))
                    {
                        hover = ((MonoBehaviour)interactable).gameObject;
                        return;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        [HarmonyPostfix]
        private static void PlacePiece_Postfix(Player __instance, Piece piece, Vector3 pos, Quaternion rot)
        {
            // Runs after the game has spawned the piece and only acts when a ship was targeted.
            Ship current = BuildContext.TargetShip;
            if (current == null)
            {
                return;
            }

            BoxCollider floatCol = current.m_floatCollider;
            // Allowed radius is the larger horizontal size of the float collider plus 3, or 15
            // without one. For example, a size of (4, _, 12) gives 15, and a piece farther than
            // that from the ship's origin is not attached.
            float allowed = floatCol != null ? Mathf.Max(floatCol.size.x, floatCol.size.z) + 3f : 15f;

            if (Vector3.Distance(pos, current.transform.position) > allowed)
            {
                BuildContext.TargetShip = null;
                return;
            }

            // Ensures the ship has a container and calls InitUUID on it before pieces are
            // registered.
            ShipPiecesContainer container = current.GetComponent<ShipPiecesContainer>()
                                            ?? current.gameObject.AddComponent<ShipPiecesContainer>();

            container.InitUUID();

            Piece placedPiece = null;
            // Reads the game's static m_placed list and takes its first entry that is a non-ghost
            // Piece.
            List<IPlaced> placed = AccessTools.StaticFieldRefAccess<List<IPlaced>>(typeof(Player), "m_placed");
            if (placed != null && placed.Count > 0)
            {
                foreach (IPlaced entry in placed)
                {
                    if (entry is Piece placedCandidate && !Player.IsPlacementGhost(placedCandidate.gameObject))
                    {
                        placedPiece = placedCandidate;
                        break;
                    }
                }
            }

            if (placedPiece == null)
            {
                // Fallback: the nearest non-ghost piece within 2.5 units whose name starts with
                // the placed prefab's name. Unity names instances with a suffix after the prefab
                // name, which is why StartsWith is used.
                Collider[] nearby = Physics.OverlapSphere(pos, 2.5f);
                float closestDist = 999f;
                foreach (Collider col in nearby)
                {
                    Piece nearbyPiece = col.GetComponentInParent<Piece>();
                    if (nearbyPiece != null && !Player.IsPlacementGhost(nearbyPiece.gameObject) && nearbyPiece.gameObject.name.StartsWith(piece.gameObject.name))
                    {
                        float dist = Vector3.Distance(nearbyPiece.transform.position, pos);
                        if (dist < closestDist)
                        {
                            closestDist = dist;
                            placedPiece = nearbyPiece;
                        }
                    }
                }
            }

            if (placedPiece != null)
            {
                ZNetView netView = placedPiece.GetComponent<ZNetView>();
                if (netView && netView.IsValid())
                {
                    Vector3 shipLocalPos = current.transform.InverseTransformPoint(placedPiece.transform.position);
                    Quaternion shipLocalRot = Quaternion.Inverse(current.transform.rotation) * placedPiece.transform.rotation;

                    string shipUUID = container.ShipUUID;
                    // When the container has no UUID yet, one is taken or created from the ship's
                    // ZDO and cached on the container.
                    if (string.IsNullOrEmpty(shipUUID))
                    {
                        shipUUID = ShipRegistry.GetOrCreateShipUUID(current.GetComponent<ZNetView>().GetZDO());
                        container.ShipUUID = shipUUID;
                    }

                    // Writes the parent ship's UUID and the piece's ship-local position and Euler
                    // rotation into the piece's ZDO. The same pose is then registered with the
                    // container.
                    netView.GetZDO().Set(ShipBuildPlugin.HashShipParent, shipUUID);
                    netView.GetZDO().Set(ShipBuildPlugin.HashLocalPos, shipLocalPos);
                    netView.GetZDO().Set(ShipBuildPlugin.HashLocalRot, shipLocalRot.eulerAngles);
                    container.RegisterPiece(netView, shipLocalPos, shipLocalRot);
                }
            }

            // Clears the lock and the target after each placement on a ship, so the next ghost
            // starts fresh.
            s_hasLockedPosition = false;
            BuildContext.TargetShip = null;
        }
    }
}
