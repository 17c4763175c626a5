using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using ShipBuildingMod;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Harmony patches are process-wide: the plug-in is started once and the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShipBuildMod.Tests
{
    /// <summary>
    /// Does the loader's part: the plug-ins of the mod's assembly on one kept GameObject.
    /// </summary>
    internal static class PluginHost
    {
        private static GameObject s_manager;

        internal static void EnsureStarted()
        {
            if (s_manager == null)
            {
                Start();
            }
        }

        internal static void Start()
        {
            s_manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(s_manager);
            foreach (Type type in typeof(ShipBuildPlugin).Assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                s_manager.AddComponent(type);
            }
        }

        internal static void Stop()
        {
            Object.Destroy(s_manager);
        }
    }

    /// <summary>
    /// Base of every test: the started plug-in and an empty scene, cleared again afterwards.
    /// </summary>
    public abstract class SceneTest : IDisposable
    {
        protected SceneTest()
        {
            PluginHost.EnsureStarted();
            EngineHost.ResetScene();
            SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
            BuildContext.TargetShip = null;
        }

        public void Dispose()
        {
            EngineHost.ResetScene();
        }

        protected static T Call<T>(object target, string method, params object[] args)
        {
            return (T)AccessTools.Method(target.GetType(), method).Invoke(target, args);
        }

        protected static void Call(object target, string method, params object[] args)
        {
            AccessTools.Method(target.GetType(), method).Invoke(target, args);
        }

        protected static T Field<T>(object target, string field)
        {
            return (T)AccessTools.Field(target.GetType(), field).GetValue(target);
        }

        protected static void SetField(object target, string field, object value)
        {
            AccessTools.Field(target.GetType(), field).SetValue(target, value);
        }

        protected static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = 0.001f)
        {
            Assert.True(Vector3.Distance(expected, actual) <= tolerance, $"expected {expected}, got {actual}");
        }

        protected static void AssertNear(Quaternion expected, Quaternion actual, float degrees = 0.05f)
        {
            Assert.True(Quaternion.Angle(expected, actual) <= degrees, $"expected {expected.eulerAngles}, got {actual.eulerAngles}");
        }
    }

    /// <summary>
    /// A test on a scene with a ship, woken by one frame.
    /// </summary>
    public abstract class ShipSceneTest : SceneTest
    {
        protected readonly World m_world;
        protected readonly Ship m_ship;
        protected readonly string m_uuid;

        protected ShipSceneTest(Vector3 position, Quaternion rotation)
        {
            m_world = new World();
            m_ship = m_world.SpawnShip(position, rotation);
            EngineHost.RunFrame(0.02f);
            m_uuid = m_ship.GetComponent<ShipPiecesContainer>().ShipUUID;
        }

        /// <summary>
        /// A ZDO naming the ship and a pose on it; the scene creates the piece on the next frames.
        /// </summary>
        protected ZDO Attach(string prefab, Vector3 localPos)
        {
            return World.ShipPieceZDO(prefab, m_uuid, localPos, m_ship.transform.TransformPoint(localPos));
        }

        /// <summary>
        /// The piece of a ZDO, attached once two frames have run.
        /// </summary>
        protected static GameObject Attached(ZDO zdo)
        {
            EngineHost.RunFrames(2, 0.02f);
            return World.Instance(zdo).gameObject;
        }
    }
}
