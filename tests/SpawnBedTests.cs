using ShipBuildingMod;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ShipBuildMod.Tests
{
    public class SpawnBedTests : ShipSceneTest
    {
        private static readonly Vector3 s_bedLocal = new Vector3(1f, 0.5f, 2f);

        private readonly ZDO m_bed;
        private readonly Player m_player;

        /// <summary>
        /// A ship with a bed on deck and the local player in it; the player sleeps there.
        /// </summary>
        public SpawnBedTests()
            : base(Vector3.zero, Quaternion.Euler(0f, 30f, 0f))
        {
            m_world.PiecePrefab("bed", p => p.AddComponent<Bed>());
            m_bed = Attach("bed", s_bedLocal);
            m_player = m_world.SpawnPlayer(m_ship.transform.TransformPoint(new Vector3(0f, 0.5f, 0f)));
            EngineHost.RunFrames(2, 0.02f);
            World.Sleep(Bed(m_bed), m_player);
        }

        private static Bed Bed(ZDO zdo) => World.Instance(zdo).GetComponent<Bed>();

        private PlayerProfile Profile => m_world.Game.GetPlayerProfile();

        private void DieAndRespawn()
        {
            Object.Destroy(m_player.gameObject);
            m_world.Game.RequestRespawn(0f, true);
        }

        /// <summary>
        /// J11: sleeping records the ship, the bed and its ship-local point; that bed, and no other
        /// owned bed on the ship, is current; the map pin follows the ship; a bed on land clears it.
        /// </summary>
        [Fact]
        public void Sleeping_on_a_ship_records_a_spawn_that_moves_with_it()
        {
            ZDO other = Attach("bed", new Vector3(-1f, 0.5f, -2f));
            Attached(other).GetComponent<Bed>().Interact(m_player, false, false);

            Assert.Equal(m_uuid, ShipNavigationManager.CurrentSpawnShipUUID);
            Assert.Equal(m_bed.m_uid.ToString(), ShipNavigationManager.CurrentSpawnBedZDOIDStr);
            AssertNear(s_bedLocal, ShipNavigationManager.CurrentSpawnBedLocalPos);
            m_ship.transform.position += new Vector3(10f, 0f, 0f);
            Assert.True(Bed(m_bed).IsCurrent());
            Assert.False(Bed(other).IsCurrent());
            Call(Minimap.instance, "UpdateProfilePins");
            AssertNear(m_ship.transform.TransformPoint(s_bedLocal) + Vector3.up * 0.5f, Field<Minimap.PinData>(Minimap.instance, "m_spawnPointPin").m_pos);

            GameObject land = Object.Instantiate(m_world.Scene.GetPrefab("bed"), new Vector3(20f, 0f, 20f), Quaternion.identity);
            World.Sleep(land.GetComponent<Bed>(), m_player);
            Assert.Equal("", ShipNavigationManager.CurrentSpawnShipUUID);
        }

        /// <summary>
        /// J11: the spawn is saved with the player and comes back in the same world, not in another.
        /// </summary>
        [Fact]
        public void Saved_spawn_comes_back_only_in_its_world()
        {
            Object.Destroy(m_player.gameObject);
            ShipNavigationManager.ClearShipSpawnBed();
            Profile.LoadPlayerData(m_world.SpawnPlayer(Vector3.zero));
            Assert.Equal(m_uuid, ShipNavigationManager.CurrentSpawnShipUUID);
            AssertNear(s_bedLocal, ShipNavigationManager.CurrentSpawnBedLocalPos);

            Object.Destroy(Player.m_localPlayer.gameObject);
            m_world.Net.m_worldUID = 2L;
            Profile.LoadPlayerData(m_world.SpawnPlayer(Vector3.zero));
            Assert.Equal("", ShipNavigationManager.CurrentSpawnShipUUID);
        }

        /// <summary>
        /// J11: after death, with the ship gone far away, respawn waits for the load time and the area,
        /// then puts the player at the bed where it is now.
        /// </summary>
        [Fact]
        public void Respawn_follows_the_ship_far_away()
        {
            DieAndRespawn();
            Vector3 far = new Vector3(300f, 0f, 40f);
            m_ship.transform.position = far;
            m_ship.GetComponent<ZNetView>().GetZDO().SetPosition(far);
            EngineHost.RunFrames(50, 0.1f);
            Assert.Null(Player.m_localPlayer);

            EngineHost.RunFrames(50, 0.1f);
            Ship ship = Object.FindFirstObjectByType<Ship>();
            AssertNear(far, ship.transform.position);
            AssertNear(ship.transform.TransformPoint(s_bedLocal), Player.m_localPlayer.transform.position);
        }

        /// <summary>
        /// J11: a bed now owned by someone else drops the ship spawn and the profile's spawn point;
        /// the game spawns as usual.
        /// </summary>
        [Fact]
        public void Foreign_bed_drops_the_ship_spawn()
        {
            m_bed.Set(ZDOVars.s_owner, 999L);
            DieAndRespawn();
            EngineHost.RunFrames(100, 0.1f);

            Assert.False(Profile.HaveCustomSpawnPoint());
            AssertNear(Vector3.zero, Player.m_localPlayer.transform.position);
        }

        /// <summary>
        /// J11: when the ship never comes, respawn falls back to the game's spawn after the load time
        /// plus 60 s; a new respawn request tries the ship again.
        /// </summary>
        [Fact]
        public void Lost_ship_falls_back_after_the_timeout_and_is_tried_again()
        {
            ZDOMan.instance.DestroyZDO(m_ship.GetComponent<ZNetView>().GetZDO());
            DieAndRespawn();
            EngineHost.RunFrames(650, 0.1f);
            Assert.Null(Player.m_localPlayer);
            EngineHost.RunFrames(150, 0.1f);
            Assert.NotNull(Player.m_localPlayer);

            Object.Destroy(Player.m_localPlayer.gameObject);
            m_world.Game.RequestRespawn(0f, true);
            EngineHost.RunFrames(100, 0.1f);
            Assert.Null(Player.m_localPlayer);
        }

        /// <summary>
        /// J11: a save from before the bed id still finds the owner's bed near the spawn point.
        /// </summary>
        [Fact]
        public void Save_without_bed_id_finds_the_owners_bed()
        {
            ShipNavigationManager.CurrentSpawnBedZDOIDStr = "";
            m_world.Game.SavePlayerProfile(false);
            DieAndRespawn();
            EngineHost.RunFrames(100, 0.1f);

            AssertNear(m_ship.transform.TransformPoint(s_bedLocal), Player.m_localPlayer.transform.position);
        }

        /// <summary>
        /// J11: the floor under a point over a deck is the deck, not the ground below the ship.
        /// </summary>
        [Fact]
        public void Floor_over_a_deck_is_the_deck()
        {
            World.AddBox(new GameObject("ground"), "terrain", new Vector3(0f, -7f, 0f), new Vector3(50f, 4f, 50f), "terrain");
            Assert.True(ZoneSystem.instance.FindFloor(m_ship.transform.TransformPoint(new Vector3(0f, 2f, 1f)), out float height));
            Assert.Equal(0.5f, height, 4);
        }

        /// <summary>
        /// The spawn trailer is read only for its own world, with its magic, a fitting length and
        /// nothing after its strings.
        /// </summary>
        [Fact]
        public void Spawn_trailer_is_rejected_unless_it_fits_exactly()
        {
            byte[] payload = new ShipSpawnData { World = 7L, ShipUUID = "ship", ShipID = "1:2", BedID = "1:3", LocalPos = "1:2:3" }.Serialize();
            byte[] Trailer(byte[] data, int length, int magic)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(123);
                pkg.Write(data);
                pkg.Write(length);
                pkg.Write(magic);
                return pkg.GetArray();
            }

            Assert.Equal("ship", ShipSpawnData.Read(Trailer(payload, payload.Length, ShipSpawnData.Magic), 7L).ShipUUID);
            Assert.Null(ShipSpawnData.Read(Trailer(payload, payload.Length, ShipSpawnData.Magic), 8L));
            Assert.Null(ShipSpawnData.Read(Trailer(payload, payload.Length, ShipSpawnData.Magic + 1), 7L));
            Assert.Null(ShipSpawnData.Read(Trailer(payload, payload.Length + 100, ShipSpawnData.Magic), 7L));
            byte[] longer = new byte[payload.Length + 1];
            payload.CopyTo(longer, 0);
            Assert.Null(ShipSpawnData.Read(Trailer(longer, longer.Length, ShipSpawnData.Magic), 7L));
        }

        /// <summary>
        /// Malformed vectors read as zero; ZDOIDs are read only from "long:uint".
        /// </summary>
        [Fact]
        public void Stored_text_is_parsed_strictly()
        {
            AssertNear(new Vector3(1.5f, 2f, -3f), ShipNavigationManager.ParseVector3("1.5:2:-3"));
            Assert.All(new[] { null, "", "1:2", "1:x:3", "1:2:3:4" }, text => Assert.Equal(Vector3.zero, ShipNavigationManager.ParseVector3(text)));

            Assert.True(ShipRegistry.TryParseZDOID("12:34", out ZDOID id));
            Assert.Equal(new ZDOID(12L, 34U), id);
            Assert.All(new[] { "12", "12:-1", "a:1", "1:2:3", "" }, text => Assert.False(ShipRegistry.TryParseZDOID(text, out _)));
        }
    }
}
