// Stand-in for the Unity engine: components (Component, Behaviour, MonoBehaviour) and the plain engine holders
// (Rigidbody, renderers, Material, Shader, Mesh, Camera, Animator, Sprite, Light).
using System;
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

        public string tag
        {
            get => m_gameObject?.tag;
            set => m_gameObject.tag = value;
        }

        public bool CompareTag(string tag) => m_gameObject != null && m_gameObject.CompareTag(tag);

        public T GetComponent<T>() => m_gameObject != null ? m_gameObject.GetComponent<T>() : default;
        public Component GetComponent(Type type) => m_gameObject?.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => m_gameObject.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_gameObject.GetComponentsInParent<T>(includeInactive);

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

        public void CancelInvoke() => Invoker.Cancel(this, null);
        public void CancelInvoke(string methodName) => Invoker.Cancel(this, methodName);
        public bool IsInvoking() => Invoker.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => Invoker.IsInvoking(this, methodName);

        public static void print(object message) => Debug.Log(message);
    }

    /// <summary>Axes a Rigidbody may not move or turn along (stored only).</summary>
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezePosition = 14,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezeRotation = 112,
        FreezeAll = 126,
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
        public bool detectCollisions { get; set; } = true;
        public Vector3 linearVelocity { get; set; }

        /// <summary>Same value as <see cref="linearVelocity"/>.</summary>
        public Vector3 velocity
        {
            get => linearVelocity;
            set => linearVelocity = value;
        }

        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;

        public float drag
        {
            get => linearDamping;
            set => linearDamping = value;
        }

        public float angularDrag
        {
            get => angularDamping;
            set => angularDamping = value;
        }

        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
        public RigidbodyConstraints constraints { get; set; }

        public void MovePosition(Vector3 position) => this.position = position;
        public void MoveRotation(Quaternion rot) => rotation = rot;

        private bool m_sleeping;

        public void WakeUp() => m_sleeping = false;
        public void Sleep() => m_sleeping = true;
        public bool IsSleeping() => m_sleeping;

        internal override void CopyEngineState(Component source, Dictionary<Object, Object> map)
        {
            Rigidbody s = (Rigidbody)source;
            isKinematic = s.isKinematic;
            useGravity = s.useGravity;
            detectCollisions = s.detectCollisions;
            linearVelocity = s.linearVelocity;
            angularVelocity = s.angularVelocity;
            mass = s.mass;
            linearDamping = s.linearDamping;
            angularDamping = s.angularDamping;
            centerOfMass = s.centerOfMass;
            inertiaTensor = s.inertiaTensor;
            inertiaTensorRotation = s.inertiaTensorRotation;
            constraints = s.constraints;
        }
    }

    /// <summary>Holds materials and light-probe settings. <see cref="sharedMaterials"/> returns a copy of the array.</summary>
    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        private readonly List<Material> m_ownedInstances = new List<Material>();

        public bool enabled { get; set; } = true;
        public Transform probeAnchor { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                if (m_materials.Length == 0)
                {
                    m_materials = new Material[1];
                }
                m_materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        /// <summary>The first material, replaced by a copy owned by this renderer on first access.</summary>
        public Material material
        {
            get
            {
                MakeInstances();
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }

        /// <summary>All materials, each replaced by a copy owned by this renderer on first access.</summary>
        public Material[] materials
        {
            get
            {
                MakeInstances();
                return sharedMaterials;
            }
            set => sharedMaterials = value;
        }

        /// <summary>World box of the mesh (MeshFilter or skinned mesh), else a zero-size box at the position.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetMesh();
                if (mesh == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                return Collider.WorldBox(transform, mesh.bounds.center, mesh.bounds.size);
            }
        }

        internal virtual Mesh GetMesh()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }

        private void MakeInstances()
        {
            for (int i = 0; i < m_materials.Length; i++)
            {
                Material m = m_materials[i];
                if (m != null && !m_ownedInstances.Contains(m))
                {
                    Material copy = new Material(m);
                    copy.name = m.name + " (Instance)";
                    m_ownedInstances.Add(copy);
                    m_materials[i] = copy;
                }
            }
        }

        internal override void CopyEngineState(Component source, Dictionary<Object, Object> map)
        {
            Renderer s = (Renderer)source;
            enabled = s.enabled;
            m_materials = (Material[])s.m_materials.Clone();
            probeAnchor = s.probeAnchor != null && map.TryGetValue(s.probeAnchor, out Object anchor) ? (Transform)anchor : s.probeAnchor;
            lightProbeUsage = s.lightProbeUsage;
        }
    }

    /// <summary>Renders the mesh of the MeshFilter on the same object.</summary>
    public class MeshRenderer : Renderer
    {
    }

    /// <summary>Renderer with its own mesh.</summary>
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        internal override Mesh GetMesh() => sharedMesh;

        internal override void CopyEngineState(Component source, Dictionary<Object, Object> map)
        {
            base.CopyEngineState(source, map);
            sharedMesh = ((SkinnedMeshRenderer)source).sharedMesh;
        }
    }

    /// <summary>Holds the mesh a MeshRenderer draws.</summary>
    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        public Mesh mesh
        {
            get => sharedMesh;
            set => sharedMesh = value;
        }

        internal override void CopyEngineState(Component source, Dictionary<Object, Object> map)
        {
            sharedMesh = ((MeshFilter)source).sharedMesh;
        }
    }

    /// <summary>A mesh reduced to its local bounds.</summary>
    public class Mesh : Object
    {
        public Mesh()
        {
        }

        public Mesh(string name)
        {
            this.name = name;
        }

        /// <summary>Local-space box of the mesh.</summary>
        public Bounds bounds { get; set; }
    }

    /// <summary>A shader reference by name; <see cref="PropertyToID"/> gives one stable id per property name.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_propertyIds = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        private Shader(string name)
        {
            this.name = name;
        }

        public static int PropertyToID(string name)
        {
            if (!s_propertyIds.TryGetValue(name, out int id))
            {
                id = s_propertyIds.Count + 1;
                s_propertyIds[name] = id;
            }
            return id;
        }

        /// <summary>The shader with that name (always found: one shared instance per name).</summary>
        public static Shader Find(string name)
        {
            if (!s_shaders.TryGetValue(name, out Shader shader))
            {
                shader = new Shader(name);
                s_shaders[name] = shader;
            }
            return shader;
        }
    }

    /// <summary>A shader with property values. It "has" a property once a value was set for it.</summary>
    public class Material : Object
    {
        private Dictionary<int, float> m_floats = new Dictionary<int, float>();
        private Dictionary<int, Color> m_colors = new Dictionary<int, Color>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        /// <summary>Copies the shader, name and every property value.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_floats = new Dictionary<int, float>(source.m_floats);
            m_colors = new Dictionary<int, Color>(source.m_colors);
        }

        public Shader shader { get; set; }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public bool HasProperty(int nameID) => m_floats.ContainsKey(nameID) || m_colors.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => m_floats[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => m_floats.TryGetValue(nameID, out float value) ? value : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetColor(int nameID, Color value) => m_colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => m_colors.TryGetValue(nameID, out Color value) ? value : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        internal override Object CloneAsset() => new Material(this);
    }

    /// <summary>A camera (values stored only). <see cref="main"/> is the first live, enabled camera tagged "MainCamera".</summary>
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;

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

        internal override void CopyEngineState(Component source, Dictionary<Object, Object> map)
        {
            base.CopyEngineState(source, map);
            Camera s = (Camera)source;
            fieldOfView = s.fieldOfView;
            nearClipPlane = s.nearClipPlane;
            farClipPlane = s.farClipPlane;
        }
    }

    /// <summary>An animator reduced to a store of parameter values.</summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<string, float> m_parameters = new Dictionary<string, float>();

        public float speed { get; set; } = 1f;

        public void SetBool(string name, bool value) => m_parameters[name] = value ? 1f : 0f;
        public bool GetBool(string name) => GetFloat(name) != 0f;
        public void SetFloat(string name, float value) => m_parameters[name] = value;
        public float GetFloat(string name) => m_parameters.TryGetValue(name, out float value) ? value : 0f;
        public void SetInteger(string name, int value) => m_parameters[name] = value;
        public int GetInteger(string name) => (int)GetFloat(name);
        public void SetTrigger(string name) => m_parameters[name] = 1f;
        public void ResetTrigger(string name) => m_parameters[name] = 0f;
    }

    /// <summary>A light (values stored only).</summary>
    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    /// <summary>A sprite asset (name only).</summary>
    public class Sprite : Object
    {
        public Sprite()
        {
        }

        public Sprite(string name)
        {
            this.name = name;
        }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>How a renderer samples light probes.</summary>
    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
        UseProxyVolume = 2,
        CustomProvided = 4,
    }

    /// <summary>The graphics API in use; Null means a dedicated server without graphics.</summary>
    public enum GraphicsDeviceType
    {
        Null,
        Direct3D11,
        Direct3D12,
        OpenGLCore,
        OpenGLES3,
        Metal,
        Vulkan,
    }
}
