/*
 * Tests building on a ship through the player's own placement code, reaching its private members
 * by reflection. Each test builds a fresh World, spawns a ship and a player, and either sets
 * BuildContext.TargetShip itself or lets a ghost update set it. It then checks placement status,
 * parenting, collisions and the ship-relative data written to ZDOs. BuildContext.TargetShip,
 * PlayerPatch.s_heldRotation and the player's static placed list are static, so they carry from
 * one call to the next.
 */
using System.Collections.Generic;
using System.Linq;
using ComfyGizmo;
using HarmonyLib;
using ShipBuildingMod;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ShipBuildMod.Tests
{
    public class BuildOnShipTests : SceneTest
    {
        /// <summary>
        /// Gives access to Player's private static m_placed list; the tests take element 0 as the
        /// piece just placed.
        /// </summary>
        private static readonly AccessTools.FieldRef<List<IPlaced>> s_placed = AccessTools.StaticFieldRefAccess<List<IPlaced>>(AccessTools.Field(typeof(Player), "m_placed"));

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own World.
        /// </summary>
        private readonly World m_world;

        public BuildOnShipTests()
        {
            m_world = new World();
        }

        /// <summary>
        /// Builds the piece with the player's PlacePiece while the ship is the target.
        /// </summary>
        private static Piece Place(Player player, Ship ship, GameObject prefab, Vector3 localPos)
        {
            // The target must be set before PlacePiece so the placement attaches to this ship. The
            // ship-local position becomes a world point, and the ship's rotation keeps the piece
            // square to the deck.
            BuildContext.TargetShip = ship;
            Call<bool>(player, "PlacePiece", prefab.GetComponent<Piece>(), ship.transform.TransformPoint(localPos), ship.transform.rotation);
            return (Piece)s_placed()[0];
        }

        /// <summary>
        /// A bare object with only a Piece stands in as m_placementGhost, so UpdatePlacementGhost
        /// runs without a full prefab instance.
        /// </summary>
        private static GameObject Ghost(Player player, string name)
        {
            GameObject ghost = new GameObject(name);
            ghost.AddComponent<Piece>();
            SetField(player, "m_placementGhost", ghost);
            return ghost;
        }

        /// <summary>
        /// Runs one UpdatePlacementGhost(false) by reflection and returns the status it leaves in
        /// m_placementStatus.
        /// </summary>
        private static Player.PlacementStatus UpdateGhost(Player player)
        {
            Call(player, "UpdatePlacementGhost", false);
            return Field<Player.PlacementStatus>(player, "m_placementStatus");
        }

        /// <summary>
        /// J2: aiming at the deck targets the ship, the ground rules are relaxed from the next update,
        /// the ghost turns and rides with the ship, deck snap points are offered, and the placed piece
        /// joins the ship with its ship-relative pose in its ZDO.
        /// </summary>
        [Fact]
        public void Ghost_on_deck_rides_the_ship_and_placed_piece_joins_it()
        {
            // The 30° yaw makes ship-relative and world values differ, so any mix-up between them
            // shows.
            Ship ship = m_world.SpawnShip(new Vector3(5f, 0f, 5f), Quaternion.Euler(0f, 30f, 0f));
            Player player = m_world.SpawnPlayer(ship.transform.TransformPoint(new Vector3(0f, 0.5f, -3f)));
            GameObject prefab = m_world.PiecePrefab("stone_brazier");
            EngineHost.RunFrame(0.02f);
            GameObject ghost = Ghost(player, "stone_brazier");
            Piece ghostPiece = ghost.GetComponent<Piece>();
            // Ground-only would fail on a deck, which is what makes the first update Invalid.
            ghostPiece.m_groundOnly = true;
            // Two rotation steps; the expected 45° below implies 22.5° per step on top of the
            // ship's yaw.
            SetField(player, "m_placeRotation", 2);
            Vector3 aimed = ship.transform.TransformPoint(new Vector3(0.3f, 0.5f, 1f));
            World.Aim(aimed);

            // The first update only finds the ship and still judges by ground rules. The relaxed
            // rules apply from the second update, and m_groundOnly itself is never cleared.
            Assert.Equal(Player.PlacementStatus.Invalid, UpdateGhost(player));
            Assert.Same(ship, BuildContext.TargetShip);
            Assert.Equal(Player.PlacementStatus.Valid, UpdateGhost(player));
            Assert.True(ghostPiece.m_groundOnly);
            AssertNear(aimed, ghost.transform.position);
            AssertNear(ship.transform.rotation * Quaternion.Euler(0f, 45f, 0f), ghost.transform.rotation);

            Vector3 localPos = ship.transform.InverseTransformPoint(ghost.transform.position);
            // A 1 cm shift of the ship must carry the ghost to the same ship-local spot within
            // 0.0001.
            ship.transform.position += new Vector3(0.01f, 0f, 0f);
            UpdateGhost(player);
            AssertNear(ship.transform.TransformPoint(localPos), ghost.transform.position, 0.0001f);

            ShipPiecesContainer container = ship.GetComponent<ShipPiecesContainer>();
            List<Transform> points = new List<Transform>();
            Piece.GetSnapPoints(ghost.transform.position, 1.1f, points, new List<Piece>());
            Assert.NotEmpty(points);
            // The snap points found within 1.1 m must be exactly the container's deck points in
            // that radius, in the same order.
            Assert.Equal(container.DeckSnapPoints.Where(p => Vector3.Distance(p.position, ghost.transform.position) <= 1.1f), points);

            Quaternion localRot = Quaternion.Inverse(ship.transform.rotation) * ghost.transform.rotation;
            // PlacePiece is called directly. TargetShip is still the ship from the ghost updates.
            Call<bool>(player, "PlacePiece", prefab.GetComponent<Piece>(), ghost.transform.position, ghost.transform.rotation);
            Piece placed = (Piece)s_placed()[0];
            ZDO zdo = placed.GetComponent<ZNetView>().GetZDO();
            Assert.Same(ship.transform, placed.transform.parent);
            Assert.False(string.IsNullOrEmpty(container.ShipUUID));
            Assert.Equal(container.ShipUUID, zdo.GetString(ShipBuildPlugin.HashShipParent, ""));
            AssertNear(localPos, zdo.GetVec3(ShipBuildPlugin.HashLocalPos, Vector3.zero));
            // The local rotation is stored as Euler angles in a Vector3, so it is rebuilt with
            // Quaternion.Euler before comparing.
            AssertNear(localRot, Quaternion.Euler(zdo.GetVec3(ShipBuildPlugin.HashLocalRot, Vector3.zero)));
        }

        /// <summary>
        /// J3: a rotation that the gizmo changed is turned by the target ship; an unchanged one
        /// passes through.
        /// </summary>
        [Fact]
        public void Gizmo_rotation_is_turned_by_the_target_ship()
        {
            // With the ship at 90°, a held gizmo rotation of 30° must come out as 90 + 30 = 120°.
            BuildContext.TargetShip = m_world.SpawnShip(Vector3.zero, Quaternion.Euler(0f, 90f, 0f));
            try
            {
                PlayerPatch.s_heldRotation = Quaternion.Euler(0f, 30f, 0f);
                AssertNear(Quaternion.Euler(0f, 120f, 0f), PlayerPatch.PlaceRotationDelegate(Quaternion.identity));
                // With no held rotation, the 10° input is returned untouched.
                PlayerPatch.s_heldRotation = null;
                AssertNear(Quaternion.Euler(0f, 10f, 0f), PlayerPatch.PlaceRotationDelegate(Quaternion.Euler(0f, 10f, 0f)));
            }
            finally
            {
                // The static is cleared even when an assertion throws, so later tests start
                // without a held rotation.
                PlayerPatch.s_heldRotation = null;
            }
        }

        /// <summary>
        /// J4: a hover that lands on the hull goes to the chest behind it.
        /// </summary>
        [Fact]
        public void Hover_through_the_hull_finds_the_chest_behind_it()
        {
            Ship ship = m_world.SpawnShip(Vector3.zero, Quaternion.identity);
            GameObject chest = Object.Instantiate(m_world.PiecePrefab("piece_chest", p => p.AddComponent<Container>()), new Vector3(0f, 0.3f, 0f), Quaternion.identity);
            // The player stands below and behind the chest, so the hover ray meets the hull before
            // the chest.
            Player player = m_world.SpawnPlayer(new Vector3(0f, -1.2f, -8f));
            World.Aim(new Vector3(0f, 0.4f, 0f));

            // FindHoverObject has two out parameters; reflection writes them back into this array.
            object[] args = { null, null };
            AccessTools.Method(typeof(Player), "FindHoverObject").Invoke(player, args);
            Assert.Same(chest, args[0]);
            // The first raw hit belongs to the ship's body, which shows the hover went past the
            // hull to the chest.
            Assert.Same(ship.gameObject, Field<RaycastHit[]>(player, "m_raycastHoverHits")[0].collider.attachedRigidbody.gameObject);
        }

        /// <summary>
        /// J5: registered pieces are hull children that ignore the hull, mesh colliders turn convex,
        /// doors get their mechanism physics; ZDO positions follow on a zone change and on the timer.
        /// </summary>
        [Fact]
        public void Pieces_ride_the_ship_and_their_zdos_follow()
        {
            // The move from x 31 to x 33 below is meant to cross into another zone, so the ZDO
            // position must follow at once.
            Ship ship = m_world.SpawnShip(new Vector3(31f, 0f, 0f), Quaternion.identity);
            Player player = m_world.SpawnPlayer(new Vector3(31f, 0.5f, -3f));
            EngineHost.RunFrame(0.02f);
            Piece wall = Place(player, ship, m_world.PiecePrefab("wood_wall_mesh", p => p.AddComponent<MeshCollider>()), new Vector3(1f, 0.5f, 2f));
            Piece door = Place(player, ship, m_world.PiecePrefab("wood_door", p => p.AddComponent<Door>()), new Vector3(-1f, 0.5f, 2f));
            ZDO zdo = wall.GetComponent<ZNetView>().GetZDO();

            Assert.True(wall.GetComponent<MeshCollider>().convex);
            Collider hull = ship.transform.Find("hull").GetComponent<Collider>();
            // Every collider of the wall, including its children, must ignore the hull collider.
            Assert.All(wall.GetComponentsInChildren<Collider>(), c => Assert.True(Physics.GetIgnoreCollision(hull, c)));
            Assert.NotNull(door.GetComponent<ShipMechanismPhysics>());

            ship.transform.SetPositionAndRotation(new Vector3(33f, 0f, 0f), Quaternion.Euler(0f, 20f, 0f));
            EngineHost.RunFrame(0.02f);
            AssertNear(ship.transform.TransformPoint(new Vector3(1f, 0.5f, 2f)), wall.transform.position);
            AssertNear(wall.transform.position, zdo.GetPosition());

            bool lagged = false;
            bool synced = false;
            // Twenty-six moves of 0.1 m. The ZDO must lag on some frames and match on others,
            // showing it is synced on a timer rather than every frame.
            for (int frame = 0; frame < 26; frame++)
            {
                ship.transform.position += new Vector3(0.1f, 0f, 0f);
                EngineHost.RunFrame(0.02f);
                bool current = Vector3.Distance(wall.transform.position, zdo.GetPosition()) < 0.001f;
                lagged |= !current;
                synced |= current;
            }
            Assert.True(lagged && synced);
        }

        /// <summary>
        /// Placing a boat never targets a ship.
        /// </summary>
        [Fact]
        public void Boat_ghost_targets_no_ship()
        {
            Ship ship = m_world.SpawnShip(Vector3.zero, Quaternion.identity);
            Player player = m_world.SpawnPlayer(new Vector3(0f, 0.5f, -3f));
            // A Ship component marks the ghost as a boat.
            Ghost(player, "Raft").AddComponent<Ship>();
            World.Aim(new Vector3(0f, 0.5f, 1f));

            UpdateGhost(player);
            Assert.Null(BuildContext.TargetShip);
        }

        /// <summary>
        /// A piece placed beyond the float collider's reach is not attached and clears the target.
        /// </summary>
        [Fact]
        public void Piece_out_of_reach_is_not_attached()
        {
            Ship ship = m_world.SpawnShip(Vector3.zero, Quaternion.identity);
            Player player = m_world.SpawnPlayer(new Vector3(0f, 0.5f, -3f));
            // 14 m from the ship's centre lies beyond the float collider's reach. The piece is
            // still placed, but it is not parented and the target is cleared.
            Piece piece = Place(player, ship, m_world.PiecePrefab("wood_floor"), new Vector3(14f, 0.5f, 0f));

            Assert.Null(piece.transform.parent);
            Assert.Null(BuildContext.TargetShip);
        }

        /// <summary>
        /// Aiming at a deck piece that gives no support makes the ghost invalid.
        /// </summary>
        [Fact]
        public void Ghost_on_non_supporting_piece_is_invalid()
        {
            Ship ship = m_world.SpawnShip(Vector3.zero, Quaternion.identity);
            Player player = m_world.SpawnPlayer(new Vector3(0f, 0.5f, -3f));
            // The pole is attached but has m_supports set to false; the aim point sits just above
            // it.
            Place(player, ship, m_world.PiecePrefab("wood_pole", p => p.GetComponent<WearNTear>().m_supports = false), new Vector3(0f, 0.5f, 1f));
            Ghost(player, "wood_floor");
            World.Aim(new Vector3(0f, 0.7f, 1f));

            // The first update only finds the target; the second gives the judged status.
            UpdateGhost(player);
            Assert.Equal(Player.PlacementStatus.Invalid, UpdateGhost(player));
        }
    }
}
