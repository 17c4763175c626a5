// Stand-in for the Unity engine: the object model (Object, GameObject).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Sort order for <see cref="Object.FindObjectsByType{T}(FindObjectsSortMode)"/>.</summary>
    public enum FindObjectsSortMode
    {
        None,
    }

    /// <summary>
    /// Base of every engine object. A destroyed object compares equal to null (<c>==</c>, <c>!=</c>, implicit bool).
    /// </summary>
    public class Object
    {
        private static int s_nextInstanceId;
        private int m_instanceId;
        private string m_name = "";
        internal bool m_destroyed;

        public Object()
        {
            m_instanceId = ++s_nextInstanceId;
        }

        public virtual string name
        {
            get => m_name;
            set => m_name = value ?? "";
        }

        public int GetInstanceID() => m_instanceId;

        public static implicit operator bool(Object exists) => !(exists is null) && !exists.m_destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x.m_destroyed;
            bool yNull = y is null || y.m_destroyed;
            if (xNull || yNull)
            {
                return xNull && yNull;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object))
            {
                return false;
            }
            return this == (Object)other;
        }

        public override int GetHashCode() => m_instanceId;

        /// <summary>Destroys at once (no end-of-frame deferral): OnDisable/OnDestroy first, then the object reads as null.</summary>
        public static void Destroy(Object obj) => Lifecycle.Destroy(obj);

        /// <summary>Keeps the object's root through <see cref="EngineHost.ResetScene"/>.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
            {
                go.transform.root.gameObject.m_dontDestroy = true;
            }
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Clone(original, Cloner.Placement.Original, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Clone(original, Cloner.Placement.World, position, rotation);
        }

        /// <summary>Live scene objects of type T (components or GameObjects) on active GameObjects; prefab assets are never returned.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return Scene.FindAll<T>().ToArray();
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            List<T> result = Scene.FindAll<T>();
            return result.Count > 0 ? result[0] : null;
        }
    }

    /// <summary>
    /// A node of the scene: a name, layer, tag, active flag, a Transform and components. Created with
    /// <c>new GameObject</c> it is a scene object; <see cref="EngineHost.CreatePrefab"/> makes an asset instead.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private readonly Transform m_transform;
        internal bool m_activeSelf = true;
        internal int m_layer;
        internal string m_tag = "Untagged";

        /// <summary>Root of a prefab asset: this object and everything under it get no messages and are not in queries.</summary>
        internal bool m_isAsset;

        /// <summary>Set while Instantiate builds the clone, so nothing wakes before it is complete.</summary>
        internal bool m_building;

        /// <summary>Set while Destroy runs OnDisable/OnDestroy on it.</summary>
        internal bool m_destroying;

        internal bool m_dontDestroy;

        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            Scene.AddObject(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        public Transform transform => m_transform;

        public int layer
        {
            get => m_layer;
            set => m_layer = value;
        }

        public string tag
        {
            get => m_tag;
            set => m_tag = value ?? "Untagged";
        }

        public bool CompareTag(string tag) => m_tag == tag;
        public bool activeSelf => m_activeSelf;

        /// <summary>True when this object and all its parents are active (prefab assets included).</summary>
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent)
                {
                    if (!t.m_gameObject.m_activeSelf)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>Not destroyed, not being destroyed, active in the hierarchy and not part of an asset or of a clone being built.</summary>
        internal bool IsLive
        {
            get
            {
                if (m_destroyed)
                {
                    return false;
                }
                for (Transform t = m_transform; t != null; t = t.m_parent)
                {
                    GameObject go = t.m_gameObject;
                    if (!go.m_activeSelf || go.m_isAsset || go.m_building || go.m_destroying)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>Part of a prefab asset or of a clone being built.</summary>
        internal bool IsDormant
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent)
                {
                    if (t.m_gameObject.m_isAsset || t.m_gameObject.m_building)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public void SetActive(bool value)
        {
            if (m_destroyed || m_activeSelf == value)
            {
                return;
            }
            m_activeSelf = value;
            Lifecycle.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds a component; on a live object its Awake and OnEnable run before this returns.</summary>
        public Component AddComponent(Type componentType)
        {
            if (m_destroyed)
            {
                Debug.LogError("AddComponent on a destroyed GameObject.");
                return null;
            }
            if (componentType == typeof(Transform))
            {
                return m_transform;
            }
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent: " + componentType + " is not a component type that can be added.");
                return null;
            }
            Component component = Attach(componentType);
            if (component is MonoBehaviour behaviour)
            {
                Lifecycle.UpdateBehaviour(behaviour);
            }
            return component;
        }

        /// <summary>Creates and registers a component without sending any message.</summary>
        internal Component Attach(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.m_gameObject = this;
            m_components.Add(component);
            Scene.AddComponent(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T found)
                {
                    return found;
                }
            }
            return default;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        /// <summary>Depth-first from this object; without includeInactive, inactive objects and disabled behaviours are skipped.</summary>
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return default;
            }
            return FindInChildren<T>(this, includeInactive);
        }

        private static T FindInChildren<T>(GameObject go, bool includeInactive)
        {
            foreach (Component c in go.m_components)
            {
                if (c is T found && (includeInactive || !(c is Behaviour b) || b.enabled))
                {
                    return found;
                }
            }
            foreach (Transform child in go.m_transform.m_children)
            {
                if (includeInactive || child.m_gameObject.m_activeSelf)
                {
                    T found = FindInChildren<T>(child.m_gameObject, includeInactive);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        /// <summary>This object and all descendants, depth-first; without includeInactive, inactive objects are skipped.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            if (includeInactive || activeInHierarchy)
            {
                CollectInChildren(this, includeInactive, result);
            }
            return result.ToArray();
        }

        private static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> result)
        {
            foreach (Component c in go.m_components)
            {
                if (c is T found)
                {
                    result.Add(found);
                }
            }
            foreach (Transform child in go.m_transform.m_children)
            {
                if (includeInactive || child.m_gameObject.m_activeSelf)
                {
                    CollectInChildren(child.m_gameObject, includeInactive, result);
                }
            }
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        /// <summary>This object, then its parents; without includeInactive, objects not active in the hierarchy are skipped.</summary>
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                GameObject go = t.m_gameObject;
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }
                T found = go.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }
    }
}
