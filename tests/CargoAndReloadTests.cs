using HarmonyLib;
using ShipBuildingMod;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ShipBuildMod.Tests
{
    public class CargoAndReloadTests : SceneTest
    {
        private World m_world;

        private Ship LoadedShip()
        {
            m_world = new World();
            Ship ship = m_world.SpawnShip(Vector3.zero, Quaternion.Euler(0f, 30f, 0f));
            EngineHost.RunFrame(0.02f);
            return ship;
        }

        /// <summary>
        /// J6: an item dropped on deck is attached and frozen by the ship's cargo scan and rides along.
        /// </summary>
        [Fact]
        public void Item_dropped_on_deck_rides_the_ship()
        {
            Ship ship = LoadedShip();
            GameObject item = Object.Instantiate(m_world.ItemPrefab("Wood"), ship.transform.TransformPoint(new Vector3(0f, 0.65f, 1f)), Quaternion.identity);
            EngineHost.RunFrames(6, 0.02f);

            Assert.Same(ship.transform, item.transform.parent);
            Assert.True(item.GetComponent<Rigidbody>().isKinematic);
            ship.transform.position += new Vector3(3f, 0f, 0f);
            AssertNear(ship.transform.TransformPoint(new Vector3(0f, 0.55f, 1f)), item.transform.position);
        }

        /// <summary>
        /// J6: a player dying on deck leaves a grave registered on the ship under them, which does not
        /// float and keeps its spawn point on deck as the ship moves.
        /// </summary>
        [Fact]
        public void Grave_of_a_player_dying_on_deck_stays_on_deck()
        {
            Ship ship = LoadedShip();
            Player player = m_world.SpawnPlayer(ship.transform.TransformPoint(new Vector3(1f, 0.5f, 0f)));
            player.m_tombstone = m_world.ItemPrefab("Player_tombstone", true);
            Call(player, "CreateTombStone");
            TombStone stone = Object.FindFirstObjectByType<TombStone>();
            ZDO zdo = stone.GetComponent<ZNetView>().GetZDO();

            Assert.Same(ship.transform, stone.transform.parent);
            AssertNear(new Vector3(1f, 0.6f, 0f), stone.transform.localPosition);
            Assert.Equal("Player", zdo.GetString(ZDOVars.s_ownerName, ""));

            GameObject water = new GameObject("water");
            water.layer = LayerMask.NameToLayer("Water");
            water.AddComponent<BoxCollider>().size = new Vector3(100f, 4f, 100f);
            water.GetComponent<BoxCollider>().isTrigger = true;
            ship.transform.position += new Vector3(2f, 0f, 0f);
            Call(stone, "UpdateFloater");
            Call(stone, "PositionCheck");
            Assert.False(zdo.GetBool(ZDOVars.s_inWater, true));
            Assert.False(stone.m_floater.activeSelf);
            AssertNear(stone.transform.position, zdo.GetVec3(ZDOVars.s_spawnPoint, Vector3.zero));
        }

        /// <summary>
        /// J7: a piece arriving before its ship waits frozen and attaches at its stored pose when the
        /// ship spawns; one arriving after its ship attaches at once.
        /// </summary>
        [Fact]
        public void Pieces_attach_whether_they_arrive_before_or_after_their_ship()
        {
            m_world = new World();
            m_world.ShipPrefab();
            m_world.ItemPrefab("Wood");
            ZDO early = World.ShipPieceZDO("Wood", "ship-before", new Vector3(1f, 0.6f, 2f), new Vector3(9f, 0f, 9f), new Vector3(0f, 90f, 0f));
            EngineHost.RunFrames(2, 0.02f);
            ZNetView waiting = World.Instance(early);
            Assert.Null(waiting.transform.parent);
            Assert.True(waiting.GetComponent<Rigidbody>().isKinematic);

            ZDO shipZdo = World.NewZDO("Karve", new Vector3(20f, 0f, 0f), Quaternion.Euler(0f, 45f, 0f));
            shipZdo.Set(ShipBuildPlugin.HashShipUUID, "ship-before");
            EngineHost.RunFrame(0.02f);
            Ship ship = World.Instance(shipZdo).GetComponent<Ship>();
            Assert.Same(ship.transform, waiting.transform.parent);
            AssertNear(new Vector3(1f, 0.6f, 2f), waiting.transform.localPosition);
            AssertNear(Quaternion.Euler(0f, 90f, 0f), waiting.transform.localRotation);

            ZDO late = World.ShipPieceZDO("Wood", "ship-before", new Vector3(-1f, 0.6f, 0f), new Vector3(9f, 0f, 9f), new Vector3(0f, 90f, 0f));
            EngineHost.RunFrames(2, 0.02f);
            Assert.Same(ship.transform, World.Instance(late).transform.parent);
        }

        /// <summary>
        /// J7: a ship whose network object is reset leaves its pieces where they are, queued under
        /// their own parent; a grave whose data arrives with a cleared parent is released.
        /// </summary>
        [Fact]
        public void Ship_reset_queues_its_pieces_and_cleared_parent_releases_a_grave()
        {
            Ship ship = LoadedShip();
            string uuid = ship.GetComponent<ShipPiecesContainer>().ShipUUID;
            m_world.ItemPrefab("Player_tombstone", true);
            m_world.ItemPrefab("Wood");
            ZDO grave = World.ShipPieceZDO("Player_tombstone", uuid, new Vector3(0f, 0.6f, -2f), Vector3.zero);
            ZDO crate = World.ShipPieceZDO("Wood", uuid, new Vector3(0f, 0.6f, 2f), Vector3.zero);
            EngineHost.RunFrames(2, 0.02f);
            ZNetView stone = World.Instance(grave);
            Assert.Same(ship.transform, stone.transform.parent);

            ZDO cleared = new ZDO(grave.m_uid, Vector3.zero);
            World.Arrive(cleared, grave);
            cleared.Set(ShipBuildPlugin.HashShipParent, "");
            cleared.SetPosition(new Vector3(5f, 1f, 5f));
            World.Arrive(grave, cleared);
            Assert.Null(stone.transform.parent);
            Assert.Null(stone.GetComponent<ShipPieceTag>());
            AssertNear(new Vector3(5f, 1f, 5f), stone.transform.position);
            Assert.False(stone.GetComponent<Rigidbody>().isKinematic);

            Vector3 crateAt = World.Instance(crate).transform.position;
            ship.GetComponent<ZNetView>().ResetZDO();
            Assert.Null(World.Instance(crate).transform.parent);
            AssertNear(crateAt, World.Instance(crate).transform.position);
            Assert.True(PieceAttachmentQueue.HasPending(uuid));
        }

        /// <summary>
        /// J7: destroyed ZDOs leave the piece index, locally and by a peer's report; a destroyed
        /// instance left in the scene is dropped and its ZDO created again.
        /// </summary>
        [Fact]
        public void Destroyed_zdos_leave_the_index_and_lost_instances_come_back()
        {
            Ship ship = LoadedShip();
            string uuid = ship.GetComponent<ShipPiecesContainer>().ShipUUID;
            m_world.PiecePrefab("wood_floor");
            ZDO mine = World.ShipPieceZDO("wood_floor", uuid, new Vector3(0f, 0.5f, 1f), Vector3.zero);
            ZDO theirs = World.ShipPieceZDO("wood_floor", uuid, new Vector3(0f, 0.5f, -1f), Vector3.zero);
            EngineHost.RunFrames(2, 0.02f);
            Assert.Contains(mine.m_uid, ShipPieceZdoIndex.GetPieces(uuid));

            ZDOMan.instance.DestroyZDO(mine);
            Assert.DoesNotContain(mine.m_uid, ShipPieceZdoIndex.GetPieces(uuid));
            ZDOMan.instance.HandleDestroyedZDO(theirs.m_uid);
            Assert.Null(ShipPieceZdoIndex.GetPieces(uuid));

            ZDO floor = World.ShipPieceZDO("wood_floor", uuid, new Vector3(0f, 0.5f, 3f), Vector3.zero);
            EngineHost.RunFrame(0.02f);
            ZNetView lost = World.Instance(floor);
            Object.Destroy(lost.gameObject);
            EngineHost.RunFrame(0.02f);
            Assert.NotNull(World.Instance(floor));
            Assert.NotSame(lost, World.Instance(floor));
        }

        /// <summary>
        /// J8: on the server an unloaded piece more than 2 m off its ship-relative spot is moved back,
        /// one within 2 m is left.
        /// </summary>
        [Fact]
        public void Server_moves_drifted_unloaded_pieces_back()
        {
            m_world = new World(server: true);
            Ship ship = m_world.SpawnShip(Vector3.zero, Quaternion.Euler(0f, 30f, 0f));
            string uuid = ship.GetComponent<ShipPiecesContainer>().ShipUUID;
            m_world.PiecePrefab("wood_floor");
            Vector3 far = ship.transform.TransformPoint(new Vector3(0f, 0.5f, 3f));
            Vector3 near = ship.transform.TransformPoint(new Vector3(0f, 0.5f, -3f));
            ZDO drifted = World.ShipPieceZDO("wood_floor", uuid, new Vector3(0f, 0.5f, 3f), far + new Vector3(3f, 0f, 0f));
            ZDO close = World.ShipPieceZDO("wood_floor", uuid, new Vector3(0f, 0.5f, -3f), near + new Vector3(1.5f, 0f, 0f));
            drifted.SetOwner(77L);
            World.Arrive(drifted, drifted);
            World.Arrive(close, close);
            EngineHost.RunFrame(0.02f);

            AssertNear(far, drifted.GetPosition());
            AssertNear(near + new Vector3(1.5f, 0f, 0f), close.GetPosition());
        }

        /// <summary>
        /// J8: a ZDO whose prefab is no piece loses its ship parent when its view wakes on the server,
        /// and keeps it on a client.
        /// </summary>
        [Fact]
        public void Server_clears_the_ship_parent_of_non_pieces()
        {
            m_world = new World(server: true);
            m_world.Prefab("Boar").AddComponent<ZNetView>();
            ZDO onServer = World.ShipPieceZDO("Boar", "some-ship", Vector3.zero, Vector3.zero);
            EngineHost.RunFrame(0.02f);
            Assert.Equal("", onServer.GetString(ShipBuildPlugin.HashShipParent, ""));

            m_world.Net.m_isServer = false;
            ZDO onClient = World.ShipPieceZDO("Boar", "some-ship", Vector3.zero, Vector3.zero);
            EngineHost.RunFrame(0.02f);
            Assert.Equal("some-ship", onClient.GetString(ShipBuildPlugin.HashShipParent, ""));
        }
    }
}
