using System;
using HarmonyLib;
using ShipBuildingMod;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ShipBuildMod.Tests
{
    /// <summary>
    /// Builds a game scene out of the stand-ins: the network singletons, prefabs, ships and a player.
    /// The mod caches its prefab check per prefab name, so prefabs of another makeup get another name.
    /// </summary>
    public sealed class World
    {
        internal readonly ZNet Net;
        internal readonly ZNetScene Scene;
        internal readonly Game Game;

        internal World(bool server = false)
        {
            new ZDOMan();
            GameObject main = new GameObject("_GameMain");
            Net = main.AddComponent<ZNet>();
            Net.m_isServer = server;
            main.AddComponent<ZoneSystem>();
            Scene = main.AddComponent<ZNetScene>();
            Game = main.AddComponent<Game>();
            main.AddComponent<EnvMan>();
            main.AddComponent<Minimap>();

            GameObject player = EngineHost.CreatePrefab("Player");
            player.layer = LayerMask.NameToLayer("character");
            GameObject eye = new GameObject("eye");
            eye.transform.SetParent(player.transform, false);
            eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            player.AddComponent<Player>().m_eye = eye.transform;
            Game.m_playerPrefab = player;
        }

        internal GameObject Prefab(string name)
        {
            GameObject prefab = EngineHost.CreatePrefab(name);
            Scene.m_prefabs.Add(prefab);
            return prefab;
        }

        internal static BoxCollider AddBox(GameObject parent, string name, Vector3 center, Vector3 size, string layer)
        {
            GameObject child = new GameObject(name);
            child.layer = LayerMask.NameToLayer(layer);
            child.transform.SetParent(parent.transform, false);
            BoxCollider box = child.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
            return box;
        }

        /// <summary>
        /// A ship prefab whose hull is a wearing 4 x 1 x 10 box around its origin (deck top at y 0.5),
        /// with a float collider of the same size.
        /// </summary>
        internal GameObject ShipPrefab(string name = "Karve")
        {
            GameObject prefab = Prefab(name);
            prefab.layer = LayerMask.NameToLayer("vehicle");
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Rigidbody>();
            prefab.AddComponent<WearNTear>();
            Ship ship = prefab.AddComponent<Ship>();
            AddBox(prefab, "hull", Vector3.zero, new Vector3(4f, 1f, 10f), "vehicle");
            ship.m_floatCollider = AddBox(prefab, "float", Vector3.zero, new Vector3(4f, 1f, 10f), "vehicle");
            ship.m_floatCollider.isTrigger = true;
            return prefab;
        }

        internal Ship SpawnShip(Vector3 position, Quaternion rotation, string name = "Karve")
        {
            return Object.Instantiate(ShipPrefab(name), position, rotation).GetComponent<Ship>();
        }

        /// <summary>
        /// A wooden piece prefab: a 1 x 0.2 x 1 box on the piece layer, resting on its origin.
        /// </summary>
        internal GameObject PiecePrefab(string name, Action<GameObject> makeup = null)
        {
            GameObject prefab = Prefab(name);
            prefab.layer = LayerMask.NameToLayer("piece");
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Piece>();
            prefab.AddComponent<WearNTear>();
            AddBox(prefab, "collider", new Vector3(0f, 0.1f, 0f), new Vector3(1f, 0.2f, 1f), "piece");
            makeup?.Invoke(prefab);
            return prefab;
        }

        /// <summary>
        /// A small box on the item layer with its own body: a loose item, or a player's grave with
        /// its floater child.
        /// </summary>
        internal GameObject ItemPrefab(string name, bool tombStone = false)
        {
            GameObject prefab = Prefab(name);
            prefab.layer = LayerMask.NameToLayer("item");
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Rigidbody>();
            AddBox(prefab, "collider", Vector3.zero, new Vector3(0.3f, 0.3f, 0.3f), "item");
            if (!tombStone)
            {
                prefab.AddComponent<ItemDrop>();
                return prefab;
            }
            TombStone stone = prefab.AddComponent<TombStone>();
            stone.m_floater = new GameObject("floater");
            stone.m_floater.transform.SetParent(prefab.transform, false);
            return prefab;
        }

        /// <summary>
        /// A ZDO of a registered prefab, as the network hands it to this peer; the scene creates its
        /// object on the next frame.
        /// </summary>
        internal static ZDO NewZDO(string prefab, Vector3 position, Quaternion rotation)
        {
            ZDO zdo = ZDOMan.instance.CreateNewZDO(position, prefab.GetStableHashCode());
            zdo.SetRotation(rotation);
            return zdo;
        }

        /// <summary>
        /// A ZDO that names a ship and its pose on it, as a save or another peer hands it over.
        /// </summary>
        internal static ZDO ShipPieceZDO(string prefab, string shipUUID, Vector3 localPos, Vector3 worldPos, Vector3 localEuler = default)
        {
            ZDO zdo = NewZDO(prefab, worldPos, Quaternion.identity);
            zdo.Set(ShipBuildPlugin.HashShipParent, shipUUID);
            zdo.Set(ShipBuildPlugin.HashLocalPos, localPos);
            zdo.Set(ShipBuildPlugin.HashLocalRot, localEuler);
            return zdo;
        }

        /// <summary>
        /// The data of one ZDO arrives from another peer into another.
        /// </summary>
        internal static void Arrive(ZDO zdo, ZDO sent)
        {
            ZPackage pkg = new ZPackage();
            sent.Serialize(pkg);
            zdo.Deserialize(new ZPackage(pkg.GetArray()));
        }

        internal static ZNetView Instance(ZDO zdo) => ZNetScene.instance.FindInstance(zdo);

        /// <summary>
        /// The player claims the bed and sleeps in it.
        /// </summary>
        internal static void Sleep(Bed bed, Player player)
        {
            bed.Interact(player, false, false);
            bed.Interact(player, false, false);
        }

        /// <summary>
        /// The local player at a point, made from the game's player prefab (an eye 1.6 m up), with the
        /// game camera at the eye.
        /// </summary>
        internal Player SpawnPlayer(Vector3 position)
        {
            Player player = Object.Instantiate(Game.m_playerPrefab, position, Quaternion.identity).GetComponent<Player>();
            AccessTools.Method(typeof(Player), "SetLocalPlayer").Invoke(player, null);
            GameObject camera = new GameObject("camera");
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
            camera.AddComponent<GameCamera>();
            camera.transform.position = player.m_eye.position;
            return player;
        }

        /// <summary>
        /// Turns the game camera from where it is towards a point.
        /// </summary>
        internal static void Aim(Vector3 at)
        {
            Transform camera = GameCamera.instance.transform;
            camera.rotation = Quaternion.LookRotation(at - camera.position);
        }
    }
}
