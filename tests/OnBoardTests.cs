using System.Collections.Generic;
using ShipBuildingMod;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ShipBuildMod.Tests
{
    public class OnBoardTests : ShipSceneTest
    {
        public OnBoardTests()
            : base(Vector3.zero, Quaternion.Euler(0f, 30f, 0f))
        {
        }

        private Vector3 OnShip(float x, float y, float z) => m_ship.transform.TransformPoint(new Vector3(x, y, z));

        private bool Aboard(Player player, Vector3 position)
        {
            player.transform.position = position;
            EngineHost.RunFrames(2, 0.02f);
            return Field<List<Player>>(m_ship, "m_players").Contains(player);
        }

        /// <summary>
        /// J12: a player on a deck piece stands on the ship and is in its players list; a jump keeps
        /// them there, being grounded on land, swimming or out of range takes them out.
        /// </summary>
        [Fact]
        public void Players_on_deck_stay_aboard_until_they_leave()
        {
            m_world.PiecePrefab("wood_floor");
            Attached(Attach("wood_floor", new Vector3(0f, 0.5f, 0f)));
            World.AddBox(new GameObject("ground"), "terrain", new Vector3(8f, -0.5f, 0f), new Vector3(8f, 1f, 8f), "terrain");
            Player player = m_world.SpawnPlayer(OnShip(0f, 0.7f, 0f));
            Vector3 deck = OnShip(0f, 0.7f, 0f);

            Vector3 jump = OnShip(0f, 1f, 0f);

            Assert.True(Aboard(player, deck));
            Assert.Same(m_ship, player.GetStandingOnShip());
            Assert.Contains(m_ship, Ship.s_currentShips);
            Assert.True(Aboard(player, jump));
            Assert.True(Aboard(player, OnShip(0f, 3f, 0f)));
            Assert.False(Aboard(player, new Vector3(8f, 0f, 0f)));

            Assert.True(Aboard(player, deck));
            Assert.True(Aboard(player, jump));
            player.m_swimming = true;
            Assert.False(Aboard(player, OnShip(0f, 3f, 0f)));
            player.m_swimming = false;

            Assert.True(Aboard(player, deck));
            Assert.True(Aboard(player, jump));
            Assert.False(Aboard(player, OnShip(0f, 3f, 12f)));
        }

        /// <summary>
        /// J12: holding the controls puts a player on that ship even off the ground, teleporting on
        /// none; standing on a door reports the hull's body as ground, and a door's state change
        /// refreshes its collision pairs.
        /// </summary>
        [Fact]
        public void Controls_teleports_and_doors()
        {
            m_world.PiecePrefab("wood_door", p => p.AddComponent<Door>());
            GameObject door = Attached(Attach("wood_door", new Vector3(1f, 0.5f, 0f)));
            Player player = m_world.SpawnPlayer(OnShip(0f, 3f, 12f));
            SetField(player, "m_controlledShip", m_ship);
            Assert.Same(m_ship, player.GetStandingOnShip());
            SetField(player, "m_teleporting", true);
            Assert.Null(player.GetStandingOnShip());
            SetField(player, "m_teleporting", false);
            SetField(player, "m_controlledShip", null);

            player.transform.position = OnShip(1f, 0.7f, 0f);
            EngineHost.RunFrame(0.02f);
            Assert.Same(m_ship.GetComponent<Rigidbody>(), Field<Rigidbody>(player, "m_lastGroundBody"));

            BoxCollider leaf = World.AddBox(door, "leaf", new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 0.1f), "piece");
            Call(door.GetComponent<Door>(), "SetState", 1);
            Assert.True(Physics.GetIgnoreCollision(leaf, m_ship.transform.Find("hull").GetComponent<Collider>()));
        }

        /// <summary>
        /// J15: a fire on a ship burns where the ship has taken it; a fire on land keeps its bounds,
        /// grown by 0.25 as on a ship.
        /// </summary>
        [Fact]
        public void Fire_on_a_ship_burns_where_the_ship_is()
        {
            m_world.PiecePrefab("fire_pit", p =>
            {
                BoxCollider flames = World.AddBox(p, "flames", new Vector3(0f, 0.5f, 0f), Vector3.one, "piece");
                flames.isTrigger = true;
                flames.gameObject.AddComponent<EffectArea>().m_type = EffectArea.Type.Burning;
            });
            Vector3 before = OnShip(0f, 1f, 2f);
            Attached(Attach("fire_pit", new Vector3(0f, 0.5f, 2f)));
            GameObject land = Object.Instantiate(m_world.Scene.GetPrefab("fire_pit"), new Vector3(30f, 0f, 30f), Quaternion.identity);
            m_ship.transform.position += new Vector3(10f, 0f, 0f);
            land.transform.position += new Vector3(10f, 0f, 0f);

            Assert.True(EffectArea.IsPointPlus025InsideBurningArea(OnShip(0f, 1f, 2f)));
            Assert.Null(EffectArea.GetBurningAreaPointPlus025(before));
            Assert.NotNull(EffectArea.GetBurningAreaPointPlus025(new Vector3(30f, 0.5f, 30f)));
            Assert.NotNull(EffectArea.GetBurningAreaPointPlus025(new Vector3(30f, 0.5f, 30.6f)));
            Assert.False(EffectArea.IsPointPlus025InsideBurningArea(new Vector3(40f, 0.5f, 30f)));
        }

        /// <summary>
        /// J16: a point near the hull gains 0.35 cover, capped at 1.
        /// </summary>
        [Fact]
        public void Points_near_a_ship_gain_cover()
        {
            Cover.GetCoverForPoint(OnShip(0f, 1.5f, 3f), out float open, out bool _, 0.5f);
            Assert.Equal(0.35f, open, 4);

            Vector3 inside = OnShip(0f, 1.5f, -3f);
            GameObject room = new GameObject("room");
            World.AddBox(room, "roof", inside + new Vector3(0f, 2f, 0f), new Vector3(6f, 0.5f, 6f), "static_solid");
            foreach (Vector3 side in new[] { Vector3.right, -Vector3.right, Vector3.forward, -Vector3.forward })
            {
                World.AddBox(room, "wall", inside + side * 2.5f, new Vector3(side.x == 0f ? 6f : 0.5f, 6f, side.z == 0f ? 6f : 0.5f), "static_solid");
            }
            Cover.GetCoverForPoint(inside, out float walled, out bool _, 0.5f);
            Assert.Equal(1f, walled);
        }

        /// <summary>
        /// J16: a station on a ship counts a piece above as a roof, and says why it is unusable
        /// without a roof or without fire; a station on land keeps the game's own check.
        /// </summary>
        [Fact]
        public void Stations_on_a_ship_need_a_roof_and_fire()
        {
            m_world.PiecePrefab("wood_floor");
            m_world.PiecePrefab("piece_workbench", p =>
            {
                CraftingStation station = p.AddComponent<CraftingStation>();
                station.m_roofCheckPoint = new GameObject("roof_check").transform;
                station.m_roofCheckPoint.SetParent(p.transform, false);
                station.m_roofCheckPoint.localPosition = new Vector3(0f, 1f, 0f);
            });
            CraftingStation bench = Attached(Attach("piece_workbench", new Vector3(0f, 0.5f, 2f))).GetComponent<CraftingStation>();
            Player player = m_world.SpawnPlayer(OnShip(0f, 0.5f, 0f));
            Assert.False(bench.CheckUsable(player, true));
            Assert.Equal("$msg_stationneedroof", Field<string>(player, "m_lastMessage"));

            Attached(Attach("wood_floor", new Vector3(0f, 3f, 2f)));
            Assert.True(bench.CheckUsable(player, true));
            bench.m_craftRequireFire = true;
            Assert.False(bench.CheckUsable(player, true));
            Assert.Equal("$msg_needfire", Field<string>(player, "m_lastMessage"));

            Vector3 landAt = new Vector3(40f, 0f, 40f);
            CraftingStation onLand = Object.Instantiate(m_world.Scene.GetPrefab("piece_workbench"), landAt, Quaternion.identity).GetComponent<CraftingStation>();
            Object.Instantiate(m_world.Scene.GetPrefab("wood_floor"), landAt + new Vector3(0f, 2.5f, 0f), Quaternion.identity);
            SetField(player, "m_lastMessage", null);
            Assert.False(onLand.CheckUsable(player, true));
            Assert.Equal("$msg_stationneedroof", Field<string>(player, "m_lastMessage"));
        }

        /// <summary>
        /// J17: a shield dome moved 1 cm sends nothing, moved 3 cm sends its new position and raises
        /// the change id; on a dedicated server the id rises and no image effect is touched.
        /// </summary>
        [Fact]
        public void Shield_dome_sends_its_position_when_it_moves()
        {
            GameObject camera = new GameObject("camera");
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
            ShieldDomeImageEffect effect = camera.AddComponent<ShieldDomeImageEffect>();
            ShieldGenerator generator = new GameObject("shield").AddComponent<ShieldGenerator>();
            generator.m_shieldDome = new GameObject("dome");
            generator.m_shieldDome.transform.SetParent(generator.transform, false);
            EngineHost.RunFrame(0.02f);
            int changes = ShieldGenerator.m_instanceChangeID;

            generator.transform.position += new Vector3(0.01f, 0f, 0f);
            EngineHost.RunFrame(0.02f);
            Assert.Equal(Vector3.zero, effect.m_position);
            Assert.Equal(changes, ShieldGenerator.m_instanceChangeID);

            generator.transform.position += new Vector3(0.02f, 0f, 0f);
            EngineHost.RunFrame(0.02f);
            AssertNear(generator.transform.position, effect.m_position, 0.0001f);
            Assert.Equal(changes + 1, ShieldGenerator.m_instanceChangeID);

            SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;
            generator.transform.position += new Vector3(0.03f, 0f, 0f);
            EngineHost.RunFrame(0.02f);
            Assert.Equal(changes + 2, ShieldGenerator.m_instanceChangeID);
            Assert.Equal(0.03f, effect.m_position.x, 4);
        }

        /// <summary>
        /// J18: an open chest on a ship stays open at 6 m and closes beyond 8 m; on land beyond 4 m.
        /// </summary>
        [Fact]
        public void Chests_on_a_ship_stay_open_further()
        {
            InventoryGui gui = new GameObject("gui").AddComponent<InventoryGui>();
            m_world.PiecePrefab("piece_chest", p => p.AddComponent<Container>());
            Container chest = Attached(Attach("piece_chest", new Vector3(0f, 0.5f, 0f))).GetComponent<Container>();
            Player player = m_world.SpawnPlayer(chest.transform.position + new Vector3(6f, 0f, 0f));
            chest.Interact(player, false, false);
            EngineHost.RunFrame(0.02f);
            Assert.True(gui.IsContainerOpen());
            player.transform.position = chest.transform.position + new Vector3(8.5f, 0f, 0f);
            EngineHost.RunFrame(0.02f);
            Assert.False(gui.IsContainerOpen());

            Container onLand = Object.Instantiate(m_world.Scene.GetPrefab("piece_chest"), new Vector3(40f, 0f, 40f), Quaternion.identity).GetComponent<Container>();
            player.transform.position = new Vector3(45f, 0f, 40f);
            onLand.Interact(player, false, false);
            EngineHost.RunFrame(0.02f);
            Assert.False(gui.IsContainerOpen());
        }
    }
}
