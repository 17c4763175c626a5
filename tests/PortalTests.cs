using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ShipBuildingMod;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ShipBuildMod.Tests
{
    public class PortalTests : SceneTest
    {
        private readonly World m_world;
        private readonly GameObject m_portal;

        public PortalTests()
        {
            m_world = new World();
            m_portal = m_world.PiecePrefab("portal_wood", p => p.AddComponent<TeleportWorld>());
            m_world.Game.PortalPrefabHash.Add("portal_wood".GetStableHashCode());
        }

        private static string Uuid(Ship ship) => ship.GetComponent<ShipPiecesContainer>().ShipUUID;

        private ZDO ShipPortal(Ship ship, Vector3 localPos)
        {
            return World.ShipPieceZDO("portal_wood", Uuid(ship), localPos, ship.transform.TransformPoint(localPos));
        }

        private TeleportWorld LandPortal(Vector3 position)
        {
            return Object.Instantiate(m_portal, position, Quaternion.identity).GetComponent<TeleportWorld>();
        }

        private static ZDO Zdo(Component component) => component.GetComponent<ZNetView>().GetZDO();

        private static Vector3 Exit(Transform portal) => portal.position + portal.forward + Vector3.up;

        /// <summary>
        /// J13: a ship portal carried into another zone, here or on another peer's ship, is in its new
        /// sector bucket once and in no other, and while its instance lives CreateObject hands that
        /// instance back.
        /// </summary>
        [Fact]
        public void Ship_portal_moves_to_its_new_sector_once()
        {
            Ship ship = m_world.SpawnShip(new Vector3(31f, 0f, 0f), Quaternion.identity);
            EngineHost.RunFrame(0.02f);
            ZDO portal = ShipPortal(ship, new Vector3(0f, 0.5f, 2f));
            EngineHost.RunFrames(2, 0.02f);
            GameObject instance = World.Instance(portal).gameObject;

            ship.transform.position = new Vector3(33f, 0f, 0f);
            EngineHost.RunFrame(0.02f);
            Dictionary<ZoneSystem.SectorIndex, List<ZDO>> buckets = ZDOMan.instance.GetPortals();
            Assert.Single(buckets[new ZoneSystem.SectorIndex(new Vector2s(1, 0))], portal);
            Assert.Single(buckets.Values, bucket => bucket.Contains(portal));
            Assert.Same(instance, Call<GameObject>(ZNetScene.instance, "CreateObject", portal));

            ZDO carried = World.ShipPieceZDO("portal_wood", "ship-other", Vector3.up, new Vector3(-40f, 0.6f, 0f));
            ZDO sent = new ZDO(carried.m_uid, new Vector3(-40f, 0.6f, 40f));
            sent.SetPrefab(carried.GetPrefab());
            sent.Set(ShipBuildPlugin.HashShipParent, "ship-other");
            World.Arrive(carried, sent);
            Assert.Single(buckets[new ZoneSystem.SectorIndex(new Vector2s(-1, 1))], carried);
            Assert.Single(buckets.Values, bucket => bucket.Contains(carried));
        }

        /// <summary>
        /// J13: on the server a drifted ship portal gets the pose from its ship's ZDO and goes to the
        /// ship's owner; a current one and an unparented world portal are left alone.
        /// </summary>
        [Fact]
        public void Server_puts_drifted_ship_portals_back_under_the_ship_owner()
        {
            m_world.Net.m_isServer = true;
            Vector3 far = new Vector3(500f, 0f, 500f);
            ZDO ship = World.NewZDO("Longship", far, Quaternion.Euler(0f, 90f, 0f));
            ship.Set(ShipBuildPlugin.HashShipUUID, "ship-far");
            ship.SetOwner(55L);
            Vector3 local = new Vector3(0f, 0.5f, 2f);
            Vector3 expected = far + Quaternion.Euler(0f, 90f, 0f) * local;
            ZDO drifted = World.ShipPieceZDO("portal_wood", "ship-far", local, expected + new Vector3(4f, 0f, 0f));
            ZDO current = World.ShipPieceZDO("portal_wood", "ship-far", local, expected);
            current.SetRotation(Quaternion.Euler(0f, 90f, 0f));
            current.SetOwner(55L);
            current.Set(ShipBuildPlugin.HashParentZDOID, ship.m_uid.ToString());
            ZDO world = World.NewZDO("portal_wood", far + new Vector3(9f, 0f, 0f), Quaternion.identity);
            EngineHost.RunFrames(25, 0.1f);

            AssertNear(expected, drifted.GetPosition());
            AssertNear(Quaternion.Euler(0f, 90f, 0f), drifted.GetRotation());
            Assert.Equal(55L, drifted.GetOwner());
            Assert.Contains(drifted.m_uid, ZDOMan.instance.m_forcedSends);
            Assert.DoesNotContain(current.m_uid, ZDOMan.instance.m_forcedSends);
            Assert.DoesNotContain(world.m_uid, ZDOMan.instance.m_forcedSends);
            Assert.Equal(ZDOMan.GetSessionID(), world.GetOwner());
        }

        /// <summary>
        /// J14: entering a portal whose partner rides a ship holds the player at the entry for 2 s,
        /// then puts them at the live partner's exit, ending once the deck is there, the area is
        /// ready and 8 s have passed.
        /// </summary>
        [Fact]
        public void Trip_to_a_ship_portal_holds_then_lands_on_deck()
        {
            Ship ship = m_world.SpawnShip(new Vector3(40f, 0f, 0f), Quaternion.Euler(0f, 30f, 0f));
            EngineHost.RunFrame(0.02f);
            ZDO target = ShipPortal(ship, new Vector3(0f, 0.5f, 2f));
            TeleportWorld entry = LandPortal(new Vector3(0f, 0f, -20f));
            Zdo(entry).SetConnection(ZDOExtraData.ConnectionType.Portal, target.m_uid);
            Player player = m_world.SpawnPlayer(new Vector3(0f, 0f, -18f));
            EngineHost.RunFrames(2, 0.02f);

            entry.Teleport(player);
            EngineHost.RunFrames(10, 0.1f);
            AssertNear(new Vector3(0f, 0f, -18f), player.transform.position);
            ship.transform.position += new Vector3(3f, 0f, 0f);
            EngineHost.RunFrames(30, 0.1f);
            Assert.True(player.IsTeleporting());
            EngineHost.RunFrames(50, 0.1f);

            Assert.False(player.IsTeleporting());
            AssertNear(Exit(World.Instance(target).transform), player.transform.position);
        }

        /// <summary>
        /// J14: when the partner's ship never loads, the deadline sends the player back to the entry
        /// on the source ship, as it is now, even with no game update driving the teleport.
        /// </summary>
        [Fact]
        public void Trip_to_a_ship_that_never_loads_returns_to_the_entry()
        {
            Ship source = m_world.SpawnShip(Vector3.zero, Quaternion.identity);
            EngineHost.RunFrame(0.02f);
            ZDO entry = ShipPortal(source, new Vector3(0f, 0.5f, -2f));
            ZDO target = World.ShipPieceZDO("portal_wood", "ship-lost", new Vector3(0f, 0.5f, 2f), new Vector3(700f, 0f, 700f));
            entry.SetConnection(ZDOExtraData.ConnectionType.Portal, target.m_uid);
            Player player = m_world.SpawnPlayer(source.transform.TransformPoint(new Vector3(0f, 0.5f, 0f)));
            EngineHost.RunFrames(2, 0.02f);

            World.Instance(entry).GetComponent<TeleportWorld>().Teleport(player);
            player.enabled = false;
            source.transform.position += new Vector3(5f, 0f, 0f);
            EngineHost.RunFrames(290, 0.1f);
            Assert.True(player.IsTeleporting());
            EngineHost.RunFrames(20, 0.1f);

            Assert.False(player.IsTeleporting());
            AssertNear(source.transform.TransformPoint(new Vector3(0f, 0.5f, 0f)), player.transform.position);
        }

        /// <summary>
        /// J14: a trip between two fixed portals is the game's; a destroyed player's trip is dropped.
        /// </summary>
        [Fact]
        public void Fixed_portals_are_left_to_the_game_and_destroyed_players_lose_their_trip()
        {
            TeleportWorld entry = LandPortal(new Vector3(0f, 0f, -20f));
            TeleportWorld exit = LandPortal(new Vector3(10f, 0f, -20f));
            Zdo(entry).SetConnection(ZDOExtraData.ConnectionType.Portal, Zdo(exit).m_uid);
            Player player = m_world.SpawnPlayer(new Vector3(0f, 0f, -18f));
            EngineHost.RunFrame(0.02f);
            entry.Teleport(player);
            EngineHost.RunFrames(25, 0.1f);
            Assert.False(player.IsTeleporting());
            AssertNear(Exit(exit.transform), player.transform.position);

            Ship ship = m_world.SpawnShip(new Vector3(40f, 0f, 0f), Quaternion.identity);
            EngineHost.RunFrame(0.02f);
            Zdo(exit).SetConnection(ZDOExtraData.ConnectionType.Portal, ShipPortal(ship, new Vector3(0f, 0.5f, 2f)).m_uid);
            EngineHost.RunFrames(2, 0.02f);
            exit.Teleport(player);
            IDictionary trips = (IDictionary)AccessTools.Field(typeof(ShipPortalTeleport), "s_trips").GetValue(null);
            Assert.True(trips.Contains(player));
            Object.Destroy(player.gameObject);
            Assert.False(trips.Contains(player));
        }

        /// <summary>
        /// The sector index reports an untracked portal and cuts duplicates to one entry.
        /// </summary>
        [Fact]
        public void Sector_index_moves_tracked_portals_only()
        {
            ZDO portal = World.NewZDO("portal_wood", Vector3.zero, Quaternion.identity);
            ZoneSystem.SectorIndex here = new ZoneSystem.SectorIndex(new Vector2s(0, 0));
            ZoneSystem.SectorIndex there = new ZoneSystem.SectorIndex(new Vector2s(3, 0));
            Dictionary<ZoneSystem.SectorIndex, List<ZDO>> portals = new Dictionary<ZoneSystem.SectorIndex, List<ZDO>>
            {
                [here] = new List<ZDO> { portal, portal },
            };

            Assert.False(PortalSectorIndex.Move(portals, World.NewZDO("portal_wood", Vector3.zero, Quaternion.identity), there));
            Assert.True(PortalSectorIndex.Move(portals, portal, here));
            Assert.Equal(new[] { portal }, portals[here]);
            Assert.True(PortalSectorIndex.Move(portals, portal, there));
            Assert.Equal(new[] { there }, portals.Keys.ToArray());
        }

        /// <summary>
        /// The owner transfer refuses a parent that is not the portal's and never writes a NaN pose;
        /// the parent lookup gives up when two ships carry one UUID.
        /// </summary>
        [Fact]
        public void Owner_transfer_and_parent_lookup_refuse_doubtful_parents()
        {
            m_world.Net.m_isServer = true;
            ZDO portal = World.ShipPieceZDO("portal_wood", "ship-a", Vector3.one, new Vector3(3f, 0f, 3f));
            ZDO stranger = World.NewZDO("Longship", Vector3.zero, Quaternion.identity);
            stranger.Set(ShipBuildPlugin.HashShipUUID, "ship-b");
            ZDO broken = World.NewZDO("Longship", Vector3.zero, Quaternion.identity);
            broken.Set(ShipBuildPlugin.HashShipUUID, "ship-a");
            broken.SetPosition(new Vector3(float.NaN, 0f, 0f));

            Assert.False(ShipPortalLifecycle.TransferPortalOwner(ZDOMan.instance, portal, stranger));
            Assert.False(ShipPortalLifecycle.TransferPortalOwner(ZDOMan.instance, portal, broken));
            AssertNear(new Vector3(3f, 0f, 3f), portal.GetPosition());

            Assert.Same(broken, ShipPortalTeleport.FindParent(portal, "ship-a"));
            World.NewZDO("Longship", Vector3.zero, Quaternion.identity).Set(ShipBuildPlugin.HashShipUUID, "ship-a");
            Assert.Null(ShipPortalTeleport.FindParent(portal, "ship-a"));
        }
    }
}
