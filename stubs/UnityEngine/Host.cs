// Stand-in for the Unity engine: Time, SystemInfo, Debug, and the host-side driver EngineHost.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Host-side calls (not engine API) with which tests drive the engine: frame steps, scene reset and prefab assets.
    /// </summary>
    public static class EngineHost
    {
        /// <summary>
        /// One frame: advances Time by <paramref name="deltaTime"/> (deltaTime and fixedDeltaTime both become it), then, for
        /// the scripts that exist at the start of the frame and are enabled on live objects: pending Start, FixedUpdate,
        /// Update, due Invokes, LateUpdate. Scripts added during the frame start on the next one.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            MonoBehaviour[] behaviours = Scene.s_behaviours.ToArray();
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (IsRunning(behaviour) && !behaviour.m_started)
                {
                    behaviour.m_started = true;
                    Messages.Send(behaviour, Message.Start);
                }
            }
            Send(behaviours, Message.FixedUpdate);
            Send(behaviours, Message.Update);
            Invoker.RunDue();
            Send(behaviours, Message.LateUpdate);
        }

        public static void RunFrames(int count, float deltaTime)
        {
            for (int i = 0; i < count; i++)
            {
                RunFrame(deltaTime);
            }
        }

        /// <summary>
        /// Destroys every scene root not marked DontDestroyOnLoad (with OnDisable/OnDestroy, as Destroy does) and forgets
        /// prefab assets. Time and SystemInfo are left as they are.
        /// </summary>
        public static void ResetScene()
        {
            for (int pass = 0; pass < 8; pass++)
            {
                bool any = false;
                foreach (GameObject go in Scene.s_objects.ToArray())
                {
                    if (go.m_destroyed || go.transform.m_parent != null)
                    {
                        continue;
                    }
                    if (go.m_isAsset)
                    {
                        Lifecycle.Forget(go);
                    }
                    else if (!go.m_dontDestroy)
                    {
                        Object.Destroy(go);
                        any = true;
                    }
                }
                if (!any)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// A prefab asset: not in the scene. Its components, and those of objects parented under it now or later, get no
        /// messages, are not found by FindObjectsByType and are not hit by Physics. Instantiate it to get a live scene copy.
        /// </summary>
        public static GameObject CreatePrefab(string name)
        {
            GameObject go = new GameObject(name);
            go.m_isAsset = true;
            return go;
        }

        private static bool IsRunning(MonoBehaviour behaviour)
        {
            return !behaviour.m_destroyed && behaviour.m_enabled && behaviour.m_enableCalled && behaviour.m_gameObject.IsLive;
        }

        private static void Send(MonoBehaviour[] behaviours, Message message)
        {
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.m_started && IsRunning(behaviour))
                {
                    Messages.Send(behaviour, message);
                }
            }
        }
    }

    /// <summary>Frame time, advanced only by <see cref="EngineHost.RunFrame"/>.</summary>
    public static class Time
    {
        internal static double s_time;
        private static double s_realtime;

        public static float time => (float)s_time;
        public static float deltaTime { get; private set; } = 0.02f;
        public static float fixedDeltaTime { get; private set; } = 0.02f;
        public static float realtimeSinceStartup => (float)s_realtime;

        internal static void Advance(float dt)
        {
            s_time += dt;
            s_realtime += dt;
            deltaTime = dt;
            fixedDeltaTime = dt;
        }
    }

    /// <summary>Device information; <see cref="graphicsDeviceType"/> is settable (Null = dedicated server).</summary>
    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Direct3D11;
    }

    /// <summary>Logging to the console, one line per message with a "[Warning] ", "[Error] " or "[Exception] " prefix.</summary>
    public static class Debug
    {
        public static void LogWarning(object message) => Write("[Warning] ", message?.ToString() ?? "Null");
        public static void LogError(object message) => Write("[Error] ", message?.ToString() ?? "Null");

        public static void LogException(Exception exception)
        {
            string text = exception.GetType().FullName + ": " + exception.Message;
            string stack = exception.StackTrace ?? "";
            string firstFrame = stack.Split('\n')[0].Trim();
            Write("[Exception] ", firstFrame.Length > 0 ? text + " | " + firstFrame : text);
        }

        public static void LogException(Exception exception, Object context) => LogException(exception);

        private static void Write(string prefix, string text)
        {
            Console.WriteLine(prefix + text.Replace("\r", "").Replace("\n", " | "));
        }
    }
}
