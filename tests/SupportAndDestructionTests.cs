using System.Collections.Generic;
using System.Linq;
using ShipBuildingMod;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ShipBuildMod.Tests
{
    public class SupportAndDestructionTests : ShipSceneTest
    {
        public SupportAndDestructionTests()
            : base(new Vector3(2f, 0f, 1f), Quaternion.identity)
        {
        }

        private static WearNTear Wear(ZDO zdo) => World.Instance(zdo).GetComponent<WearNTear>();

        private static float Support(ZDO zdo) => zdo.GetFloat(ZDOVars.s_support, -1f);

        /// <summary>
        /// J9: deck pieces get their material's full support (95% when they support nothing), a piece
        /// on a pillar gets the pillar's support less the loss for distance and slope, a neighbour below
        /// its own minimum passes nothing on, an inactive worn-state collider does not stretch a piece's
        /// bounds, and pieces left in mid-air break when collapse is triggered.
        /// </summary>
        [Fact]
        public void Ship_pieces_take_support_from_the_deck_and_from_each_other()
        {
            m_world.PiecePrefab("wood_floor");
            m_world.PiecePrefab("wood_pole", p => p.GetComponent<WearNTear>().m_supports = false);
            m_world.PiecePrefab("wood_pillar", p =>
            {
                p.GetComponent<WearNTear>().m_comOffset = new Vector3(0f, 1f, 0f);
                BoxCollider box = p.transform.Find("collider").GetComponent<BoxCollider>();
                box.center = new Vector3(0f, 1f, 0f);
                box.size = new Vector3(1f, 2f, 1f);
            });
            m_world.PiecePrefab("stone_floor", p => p.GetComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Stone);
            m_world.PiecePrefab("wood_floor_worn", p => World.AddBox(p, "worn", Vector3.zero, Vector3.one, "piece").gameObject.SetActive(false));
            ZDO deck = Attach("wood_floor", new Vector3(0f, 0.5f, -3f));
            ZDO open = Attach("wood_pole", new Vector3(1.5f, 0.5f, -3f));
            ZDO pillar = Attach("wood_pillar", new Vector3(0f, 0.5f, 0f));
            ZDO onPillar = Attach("wood_floor", new Vector3(0f, 2.5f, 0f));
            ZDO weak = Attach("stone_floor", new Vector3(0.9f, 1.45f, 0f));
            ZDO beyond = Attach("wood_floor_worn", new Vector3(1.8f, 1.5f, 0f));
            EngineHost.RunFrames(3, 0.02f);

            Assert.Equal(100f, Support(deck));
            Assert.Equal(95f, Support(open));
            Assert.Equal(100f - Mathf.Lerp(0.2f, 0.125f, 1f / 1.001f) * 1.05f * 100f, Support(onPillar), 3);
            Assert.InRange(Support(weak), 1f, 99f);
            Assert.Equal(0f, Support(beyond));

            WearNTear top = Wear(onPillar);
            Wear(pillar).ApplyDamage(1000f, null);
            Assert.True(top == null);
            Assert.True(Wear(deck) != null);
        }

        /// <summary>
        /// J9: wear on a ship piece gets the ocean biome, drops destroyed renderers and swallows a
        /// NullReferenceException; a piece off any ship keeps the game's own support.
        /// </summary>
        [Fact]
        public void Wear_on_ship_pieces_is_made_safe_and_land_pieces_keep_their_support()
        {
            m_world.PiecePrefab("wood_floor", p => new GameObject("visual", typeof(MeshRenderer)).transform.SetParent(p.transform, false));
            WearNTear piece = Attached(Attach("wood_floor", new Vector3(0f, 0.5f, 1f))).GetComponent<WearNTear>();
            Object.Destroy(piece.transform.Find("visual").gameObject);
            Call(piece, "UpdateWear", 0f);
            Assert.Equal(Heightmap.Biome.Ocean, Field<Heightmap.Biome>(piece, "m_biome"));
            Assert.Empty(Field<List<Renderer>>(piece, "m_renderers"));

            piece.GetComponent<ZNetView>().ResetZDO();
            Call(piece, "UpdateWear", 0f);

            ZDO land = World.NewZDO("wood_floor", new Vector3(30f, 5f, 30f), Quaternion.identity);
            EngineHost.RunFrames(2, 0.02f);
            Assert.Equal(0f, Support(land));
        }

        /// <summary>
        /// J10: destroying the hull breaks every attached piece, also an unloaded one at its ship
        /// spot, drops resources and chest contents, releases a loose item and a grave intact, and
        /// drops a spawn bed on this ship.
        /// </summary>
        [Fact]
        public void Destroying_the_hull_breaks_its_pieces_and_releases_cargo()
        {
            GameObject wood = m_world.ItemPrefab("Wood");
            m_world.ItemPrefab("Coins");
            m_world.ItemPrefab("Player_tombstone", true);
            m_world.PiecePrefab("wood_floor", p => p.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 2 } });
            m_world.PiecePrefab("piece_chest", p => p.AddComponent<Container>());
            m_world.PiecePrefab("bed", p => p.AddComponent<Bed>());
            ZDO floor = Attach("wood_floor", new Vector3(0f, 0.5f, -3f));
            ZDO chest = Attach("piece_chest", new Vector3(0f, 0.5f, 3f));
            ZDO grave = Attach("Player_tombstone", new Vector3(1f, 0.6f, 0f));
            ZDO loose = Attach("Wood", new Vector3(-1f, 0.6f, 0f));
            ZDO bed = Attach("bed", new Vector3(1f, 0.5f, 2f));
            ZDO unloaded = World.ShipPieceZDO("wood_floor", m_uuid, new Vector3(1f, 0.5f, -3f), new Vector3(500f, 0f, 500f));
            World.Arrive(unloaded, unloaded);
            Player player = m_world.SpawnPlayer(m_ship.transform.TransformPoint(new Vector3(0f, 0.5f, 1f)));
            EngineHost.RunFrames(2, 0.02f);
            World.Instance(chest).GetComponent<Container>().AddItem("Coins");
            World.Sleep(World.Instance(bed).GetComponent<Bed>(), player);
            Assert.Equal(m_uuid, ShipNavigationManager.CurrentSpawnShipUUID);

            m_ship.GetComponent<WearNTear>().ApplyDamage(1000f, null);

            Assert.All(new[] { floor, chest, bed, unloaded }, zdo => Assert.Null(ZDOMan.instance.GetZDO(zdo.m_uid)));
            ItemDrop[] items = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
            Assert.Equal(5, items.Count(item => item.name.StartsWith("Wood")));
            Assert.Single(items, item => item.name.StartsWith("Coins"));
            Vector3 unloadedSpot = m_ship.transform.TransformPoint(new Vector3(1f, 1f, -3f));
            Assert.Contains(items, item => Vector3.Distance(item.transform.position, unloadedSpot) < 0.01f);
            foreach (ZDO released in new[] { grave, loose })
            {
                Assert.Null(World.Instance(released).transform.parent);
                Assert.False(World.Instance(released).GetComponent<Rigidbody>().isKinematic);
            }
            Assert.Equal("", ShipNavigationManager.CurrentSpawnShipUUID);
            Assert.True(m_world.Game.GetPlayerProfile().HaveCustomSpawnPoint());
        }

        /// <summary>
        /// J10: destroying the spawn bed clears the ship spawn and the profile's custom spawn point.
        /// </summary>
        [Fact]
        public void Destroying_the_spawn_bed_clears_the_spawn()
        {
            m_world.PiecePrefab("bed", p => p.AddComponent<Bed>());
            ZDO bed = Attach("bed", new Vector3(1f, 0.5f, 2f));
            Player player = m_world.SpawnPlayer(m_ship.transform.TransformPoint(new Vector3(0f, 0.5f, 1f)));
            EngineHost.RunFrames(2, 0.02f);
            World.Sleep(World.Instance(bed).GetComponent<Bed>(), player);

            Wear(bed).ApplyDamage(1000f, null);
            Assert.Equal("", ShipNavigationManager.CurrentSpawnShipUUID);
            Assert.False(m_world.Game.GetPlayerProfile().HaveCustomSpawnPoint());
        }

        /// <summary>
        /// J10: a ship that unloads without being destroyed breaks none of its pieces.
        /// </summary>
        [Fact]
        public void Unloading_ship_breaks_nothing()
        {
            m_world.PiecePrefab("wood_floor");
            ZDO floor = Attach("wood_floor", new Vector3(0f, 0.5f, -3f));
            EngineHost.RunFrames(2, 0.02f);

            m_world.Net.SetReferencePosition(new Vector3(1000f, 0f, 1000f));
            EngineHost.RunFrame(0.02f);
            Assert.True(m_ship == null);
            Assert.Same(floor, ZDOMan.instance.GetZDO(floor.m_uid));
            Assert.Empty(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
        }
    }
}
