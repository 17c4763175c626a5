// Stand-in for the Unity engine: components (Component, Behaviour, MonoBehaviour) and the plain engine holders
// (Rigidbody, renderers, Material, Shader, Mesh, Camera, Animator, Sprite).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Something attached to a GameObject. The GetComponent family forwards to the GameObject.</summary>
    public class Component : Object
    {
        internal GameObject m_gameObject;

        /// <summary>Set while Destroy(component) runs its OnDisable/OnDestroy.</summary>
        internal bool m_destroying;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;

        public override string name
        {
            get => m_gameObject != null ? m_gameObject.name : base.name;
            set
            {
                if (m_gameObject != null)
                {
                    m_gameObject.name = value;
                }
                else
                {
                    base.name = value;
                }
            }
        }

        public bool CompareTag(string tag) => m_gameObject != null && m_gameObject.CompareTag(tag);

        public T GetComponent<T>() => m_gameObject != null ? m_gameObject.GetComponent<T>() : default;
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);

        /// <summary>Copies the engine's own state from <paramref name="source"/> when Instantiate clones it.</summary>
        internal virtual void CopyEngineState(Component source, Dictionary<Object, Object> map)
        {
        }
    }

    /// <summary>A component that can be enabled; on a MonoBehaviour, changing <see cref="enabled"/> sends OnEnable/OnDisable.</summary>
    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value)
                {
                    return;
                }
                m_enabled = value;
                if (this is MonoBehaviour behaviour)
                {
                    Lifecycle.UpdateBehaviour(behaviour);
                }
            }
        }

        /// <summary>Enabled, and on a live scene object that is active in the hierarchy (false on prefab assets).</summary>
        public bool isActiveAndEnabled => m_enabled && !m_destroyed && m_gameObject != null && m_gameObject.IsLive;

        internal override void CopyEngineState(Component source, Dictionary<Object, Object> map)
        {
            m_enabled = ((Behaviour)source).m_enabled;
        }
    }

    /// <summary>
    /// Base of scripts. The messages Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable and OnDestroy are
    /// parameterless methods found by name (public or not) on the script's type or its base types.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_enableCalled;
        internal bool m_started;

        /// <summary>Calls the named parameterless method after <paramref name="time"/> seconds of frame time.</summary>
        public void Invoke(string methodName, float time) => Invoker.Add(this, methodName, time, 0f, false);

        /// <summary>Calls the named method after <paramref name="time"/> seconds, then every <paramref name="repeatRate"/> seconds.</summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            Invoker.Add(this, methodName, time, repeatRate, repeatRate > 0f);
        }

        public void CancelInvoke(string methodName) => Invoker.Cancel(this, methodName);
    }

    /// <summary>Physics body values (no simulation). position/rotation read and write the Transform's world pose.</summary>
    public class Rigidbody : Component
    {
        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;

        internal override void CopyEngineState(Component source, Dictionary<Object, Object> map)
        {
            Rigidbody s = (Rigidbody)source;
            isKinematic = s.isKinematic;
            useGravity = s.useGravity;
            linearVelocity = s.linearVelocity;
            angularVelocity = s.angularVelocity;
            centerOfMass = s.centerOfMass;
            inertiaTensor = s.inertiaTensor;
            inertiaTensorRotation = s.inertiaTensorRotation;
        }
    }

    /// <summary>Holds materials and light-probe settings. <see cref="sharedMaterials"/> returns a copy of the array.</summary>
    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];

        public Transform probeAnchor { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        internal override void CopyEngineState(Component source, Dictionary<Object, Object> map)
        {
            Renderer s = (Renderer)source;
            m_materials = (Material[])s.m_materials.Clone();
            probeAnchor = s.probeAnchor != null && map.TryGetValue(s.probeAnchor, out Object anchor) ? (Transform)anchor : s.probeAnchor;
            lightProbeUsage = s.lightProbeUsage;
        }
    }

    /// <summary>Renders a mesh (type only).</summary>
    public class MeshRenderer : Renderer
    {
    }

    /// <summary>Renders a skinned mesh (type only).</summary>
    public class SkinnedMeshRenderer : Renderer
    {
    }

    /// <summary>A mesh reduced to its local bounds.</summary>
    public class Mesh : Object
    {
        /// <summary>Local-space box of the mesh.</summary>
        public Bounds bounds { get; set; }
    }

    /// <summary>A shader reference; <see cref="PropertyToID"/> gives one stable id per property name.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_propertyIds = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            if (!s_propertyIds.TryGetValue(name, out int id))
            {
                id = s_propertyIds.Count + 1;
                s_propertyIds[name] = id;
            }
            return id;
        }
    }

    /// <summary>A shader with property values. It "has" a property once a value was set for it.</summary>
    public class Material : Object
    {
        private Dictionary<int, float> m_floats = new Dictionary<int, float>();

        /// <summary>Copies the shader, name and every property value.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_floats = new Dictionary<int, float>(source.m_floats);
        }

        public Shader shader { get; set; }

        public bool HasProperty(int nameID) => m_floats.ContainsKey(nameID);
        public void SetFloat(int nameID, float value) => m_floats[nameID] = value;
    }

    /// <summary>A camera. <see cref="main"/> is the first live, enabled camera tagged "MainCamera".</summary>
    public class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (Camera camera in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (camera.enabled && camera.CompareTag("MainCamera"))
                    {
                        return camera;
                    }
                }
                return null;
            }
        }
    }

    /// <summary>An animator (type only).</summary>
    public class Animator : Behaviour
    {
    }

    /// <summary>A sprite asset (name only).</summary>
    public class Sprite : Object
    {
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>How a renderer samples light probes.</summary>
    public enum LightProbeUsage
    {
        BlendProbes = 1,
    }

    /// <summary>The graphics API in use; Null means a dedicated server without graphics.</summary>
    public enum GraphicsDeviceType
    {
        Null,
        Direct3D11,
        Vulkan,
    }
}
