// Stand-in for the Unity engine: scene registry, script messages, Destroy, Instantiate and Invoke bookkeeping (internal).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>Registry of scene objects, scripts and colliders (prefab assets are registered too but filtered as dormant).</summary>
    internal static class Scene
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Collider> s_colliders = new List<Collider>();

        internal static void AddObject(GameObject go) => s_objects.Add(go);
        internal static void RemoveObject(GameObject go) => RemoveRef(s_objects, go);

        internal static void AddComponent(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                s_behaviours.Add(behaviour);
            }
            else if (component is Collider collider)
            {
                s_colliders.Add(collider);
            }
        }

        internal static void RemoveComponent(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                RemoveRef(s_behaviours, behaviour);
                Invoker.Cancel(behaviour, null);
            }
            else if (component is Collider collider)
            {
                RemoveRef(s_colliders, collider);
                Physics.Forget(collider);
            }
        }

        /// <summary>Removes by reference (destroyed objects compare equal to each other through ==).</summary>
        internal static void RemoveRef<T>(List<T> list, T item) where T : class
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (ReferenceEquals(list[i], item))
                {
                    list.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>Components of type T (or GameObjects) on live, active, non-asset objects, in creation order.</summary>
        internal static List<T> FindAll<T>() where T : Object
        {
            List<T> result = new List<T>();
            foreach (GameObject go in s_objects)
            {
                if (go.m_destroyed || go.m_destroying || go.IsDormant || !go.activeInHierarchy)
                {
                    continue;
                }
                if (go is T match)
                {
                    result.Add(match);
                    continue;
                }
                foreach (Component c in go.m_components)
                {
                    if (c is T found)
                    {
                        result.Add(found);
                    }
                }
            }
            return result;
        }
    }

    /// <summary>Script messages in the order the enum lists them.</summary>
    internal enum Message
    {
        Awake,
        OnEnable,
        Start,
        FixedUpdate,
        Update,
        LateUpdate,
        OnDisable,
        OnDestroy,
    }

    /// <summary>Finds messages by name (cached per type) and sends them, logging what they throw.</summary>
    internal static class Messages
    {
        private static readonly string[] s_names = Enum.GetNames(typeof(Message));
        private static readonly Dictionary<Type, MethodInfo[]> s_cache = new Dictionary<Type, MethodInfo[]>();

        internal static void Send(MonoBehaviour behaviour, Message message)
        {
            MethodInfo method = GetMethods(behaviour.GetType())[(int)message];
            if (method != null)
            {
                Call(behaviour, method);
            }
        }

        internal static void Call(MonoBehaviour behaviour, MethodInfo method)
        {
            try
            {
                // A message declared to return IEnumerator, such as a coroutine Start, is only
                // invoked here and the returned enumerator is discarded, so none of its body runs.
                // Unity starts such a Start as a coroutine.
                method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, behaviour);
            }
        }

        /// <summary>A parameterless instance method of that name, public or not, on the type or a base type below MonoBehaviour.</summary>
        internal static MethodInfo FindMethod(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (method != null)
                {
                    return method;
                }
            }
            return null;
        }

        private static MethodInfo[] GetMethods(Type type)
        {
            if (!s_cache.TryGetValue(type, out MethodInfo[] methods))
            {
                methods = new MethodInfo[s_names.Length];
                for (int i = 0; i < s_names.Length; i++)
                {
                    methods[i] = FindMethod(type, s_names[i]);
                }
                s_cache[type] = methods;
            }
            return methods;
        }
    }

    /// <summary>Waking (Awake/OnEnable/OnDisable as activity changes) and Destroy.</summary>
    internal static class Lifecycle
    {
        /// <summary>Brings every script in the subtree of <paramref name="root"/> up to date with its object's activity.</summary>
        internal static void Refresh(GameObject root)
        {
            if (root == null || root.m_destroyed)
            {
                return;
            }
            foreach (Component c in root.m_components.ToArray())
            {
                if (c is MonoBehaviour behaviour)
                {
                    UpdateBehaviour(behaviour);
                }
            }
            Transform rootTransform = root.transform;
            foreach (Transform child in rootTransform.m_children.ToArray())
            {
                if (ReferenceEquals(child.m_parent, rootTransform))
                {
                    Refresh(child.m_gameObject);
                }
            }
        }

        /// <summary>Awake once the object is live; then OnEnable/OnDisable so that "enabled and live" matches the calls made.</summary>
        internal static void UpdateBehaviour(MonoBehaviour behaviour)
        {
            GameObject go = behaviour.m_gameObject;
            if (behaviour.m_destroyed || go == null)
            {
                return;
            }
            bool live = go.IsLive && !behaviour.m_destroying;
            if (live && !behaviour.m_awoken)
            {
                behaviour.m_awoken = true;
                Messages.Send(behaviour, Message.Awake);
                if (behaviour.m_destroyed)
                {
                    return;
                }
                live = go.IsLive && !behaviour.m_destroying;
            }
            bool shouldBeEnabled = live && behaviour.m_enabled;
            if (shouldBeEnabled && !behaviour.m_enableCalled)
            {
                behaviour.m_enableCalled = true;
                Messages.Send(behaviour, Message.OnEnable);
            }
            else if (!shouldBeEnabled && behaviour.m_enableCalled)
            {
                behaviour.m_enableCalled = false;
                Messages.Send(behaviour, Message.OnDisable);
            }
        }

        /// <summary>
        /// Destruction here happens at once, inside the call: OnDisable and OnDestroy run and the
        /// object reads as destroyed before the call returns. Unity's Object.Destroy instead delays
        /// the actual destruction until after the current Update loop, so the object is still
        /// usable for the rest of that frame.
        /// </summary>
        internal static void Destroy(Object obj)
        {
            if (obj is null || obj.m_destroyed)
            {
                return;
            }
            if (obj is GameObject go)
            {
                DestroyGameObject(go);
            }
            else if (obj is Transform)
            {
                Debug.LogError("Destroying the Transform component is not allowed; destroy the GameObject instead.");
            }
            else if (obj is Component component)
            {
                DestroyComponent(component);
            }
            else
            {
                obj.m_destroyed = true;
            }
        }

        /// <summary>
        /// OnDisable for every enabled script of the subtree, then OnDestroy for every awoken one (all still alive), then
        /// everything is marked destroyed and unlinked.
        /// </summary>
        private static void DestroyGameObject(GameObject go)
        {
            if (go.m_destroying)
            {
                return;
            }
            List<GameObject> subtree = new List<GameObject>();
            Collect(go, subtree);
            foreach (GameObject g in subtree)
            {
                g.m_destroying = true;
            }
            foreach (GameObject g in subtree)
            {
                foreach (Component c in g.m_components.ToArray())
                {
                    if (c is MonoBehaviour behaviour && !behaviour.m_destroyed && behaviour.m_enableCalled)
                    {
                        behaviour.m_enableCalled = false;
                        Messages.Send(behaviour, Message.OnDisable);
                    }
                }
            }
            foreach (GameObject g in subtree)
            {
                foreach (Component c in g.m_components.ToArray())
                {
                    if (c is MonoBehaviour behaviour && !behaviour.m_destroyed && behaviour.m_awoken)
                    {
                        Messages.Send(behaviour, Message.OnDestroy);
                    }
                }
            }
            Transform parent = go.transform.m_parent;
            if (parent != null)
            {
                Scene.RemoveRef(parent.m_children, go.transform);
                go.transform.m_parent = null;
            }
            // Children added during OnDestroy go too.
            Collect(go, subtree);
            foreach (GameObject g in subtree)
            {
                if (g.m_destroyed)
                {
                    continue;
                }
                foreach (Component c in g.m_components)
                {
                    c.m_destroyed = true;
                    Scene.RemoveComponent(c);
                }
                g.m_destroyed = true;
                Scene.RemoveObject(g);
            }
        }

        private static void DestroyComponent(Component component)
        {
            if (component.m_destroying)
            {
                return;
            }
            component.m_destroying = true;
            if (component is MonoBehaviour behaviour)
            {
                if (behaviour.m_enableCalled)
                {
                    behaviour.m_enableCalled = false;
                    Messages.Send(behaviour, Message.OnDisable);
                }
                if (behaviour.m_awoken)
                {
                    Messages.Send(behaviour, Message.OnDestroy);
                }
            }
            component.m_destroyed = true;
            Scene.RemoveComponent(component);
            if (component.m_gameObject != null)
            {
                Scene.RemoveRef(component.m_gameObject.m_components, component);
            }
        }

        /// <summary>The subtree of <paramref name="go"/>, parents before children.</summary>
        internal static void Collect(GameObject go, List<GameObject> result)
        {
            result.Add(go);
            foreach (Transform child in go.transform.m_children)
            {
                Collect(child.m_gameObject, result);
            }
        }

        /// <summary>Drops a prefab asset subtree from the registries without destroying it.</summary>
        internal static void Forget(GameObject go)
        {
            List<GameObject> subtree = new List<GameObject>();
            Collect(go, subtree);
            foreach (GameObject g in subtree)
            {
                foreach (Component c in g.m_components)
                {
                    Scene.RemoveComponent(c);
                }
                Scene.RemoveObject(g);
            }
        }
    }

    /// <summary>Instantiate: clones a hierarchy, copies state and fields with references remapped, then wakes the clone.</summary>
    internal static class Cloner
    {
        /// <summary>Where the clone root goes: the original's world pose or a given world pose.</summary>
        internal enum Placement
        {
            Original,
            World,
        }

        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Placement placement, Vector3 position, Quaternion rotation)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original as GameObject ?? ((Component)original).gameObject;

            Dictionary<Object, Object> map = new Dictionary<Object, Object>(RefComparer.s_instance);
            List<GameObject> built = new List<GameObject>();
            GameObject root = CloneNode(source, null, map, built);
            root.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component from && !(from is Transform))
                {
                    Component to = (Component)pair.Value;
                    to.CopyEngineState(from, map);
                    CopyFields(from, to, map);
                }
            }

            Transform rootTransform = root.transform;
            Transform sourceTransform = source.transform;
            if (placement == Placement.Original)
            {
                rootTransform.position = sourceTransform.position;
                rootTransform.rotation = sourceTransform.rotation;
            }
            else if (placement == Placement.World)
            {
                rootTransform.position = position;
                rootTransform.rotation = rotation;
            }

            foreach (GameObject go in built)
            {
                go.m_building = false;
            }
            Lifecycle.Refresh(root);
            return map[original];
        }

        private static GameObject CloneNode(GameObject source, Transform parentCopy, Dictionary<Object, Object> map, List<GameObject> built)
        {
            GameObject copy = new GameObject(source.name);
            copy.m_building = true;
            built.Add(copy);
            copy.m_layer = source.m_layer;
            copy.m_tag = source.m_tag;
            copy.m_activeSelf = source.m_activeSelf;
            map[source] = copy;
            map[source.transform] = copy.transform;
            Transform from = source.transform;
            Transform to = copy.transform;
            to.m_localPosition = from.m_localPosition;
            to.m_localRotation = from.m_localRotation;
            to.m_localScale = from.m_localScale;
            if (parentCopy != null)
            {
                to.m_parent = parentCopy;
                parentCopy.m_children.Add(to);
            }
            foreach (Component c in source.m_components.ToArray())
            {
                if (!(c is Transform) && !c.m_destroyed)
                {
                    map[c] = copy.Attach(c.GetType());
                }
            }
            foreach (Transform child in from.m_children.ToArray())
            {
                CloneNode(child.m_gameObject, to, map, built);
            }
            return copy;
        }

        /// <summary>
        /// Copies the script's public instance fields (not readonly, not [NonSerialized], not delegates),
        /// declared below MonoBehaviour. Objects inside the clone are remapped; arrays and List&lt;T&gt; become new collections.
        /// </summary>
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (!(from is MonoBehaviour))
            {
                return;
            }
            foreach (FieldInfo field in GetFields(from.GetType()))
            {
                field.SetValue(to, Remap(field.GetValue(from), map, true));
            }
        }

        private static FieldInfo[] GetFields(Type type)
        {
            if (!s_fields.TryGetValue(type, out FieldInfo[] fields))
            {
                List<FieldInfo> list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    // Only public fields are collected, and Remap hands back any value that is not
                    // an engine Object, array or List unchanged. So private fields marked
                    // [SerializeField] are not copied, and a plain class instance ends up shared
                    // between the original and the clone. Unity's Instantiate copies
                    // [SerializeField] private fields and gives the clone its own copy of each
                    // serializable plain class.
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    {
                        if (!field.IsInitOnly && !field.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(field.FieldType))
                        {
                            list.Add(field);
                        }
                    }
                }
                fields = list.ToArray();
                s_fields[type] = fields;
            }
            return fields;
        }

        private static object Remap(object value, Dictionary<Object, Object> map, bool copyCollections)
        {
            if (value is Object obj)
            {
                return map.TryGetValue(obj, out Object mapped) ? mapped : obj;
            }
            if (!copyCollections || value == null)
            {
                return value;
            }
            if (value is Array array && array.Rank == 1)
            {
                Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(Remap(array.GetValue(i), map, false), i);
                }
                return copy;
            }
            Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    copy.Add(Remap(item, map, false));
                }
                return copy;
            }
            return value;
        }

        /// <summary>Reference identity for the clone map (destroyed objects must not compare equal).</summary>
        private sealed class RefComparer : IEqualityComparer<Object>
        {
            internal static readonly RefComparer s_instance = new RefComparer();

            public bool Equals(Object x, Object y) => ReferenceEquals(x, y);
            public int GetHashCode(Object obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }

    /// <summary>Pending Invoke/InvokeRepeating calls, run by the frame step in order of due time.</summary>
    internal static class Invoker
    {
        private sealed class Entry
        {
            public MonoBehaviour target;
            public string method;
            public double due;
            public float repeatRate;
            public bool repeating;
        }

        private static readonly List<Entry> s_entries = new List<Entry>();

        /// <summary>Tolerance for float frame steps adding up to slightly less than the due time.</summary>
        private const double k_dueTolerance = 1e-5;

        internal static void Add(MonoBehaviour target, string method, float delay, float repeatRate, bool repeating)
        {
            s_entries.Add(new Entry { target = target, method = method, due = Time.s_time + delay, repeatRate = repeatRate, repeating = repeating });
        }

        internal static void Cancel(MonoBehaviour target, string method)
        {
            s_entries.RemoveAll(e => ReferenceEquals(e.target, target) && (method == null || e.method == method));
        }

        /// <summary>
        /// Runs every call that is due (repeating ones possibly several times), earliest first. Calls on destroyed scripts
        /// are dropped; calls on objects that are not live are skipped (one-shots dropped, repeating ones rescheduled).
        /// </summary>
        internal static void RunDue()
        {
            double now = Time.s_time + k_dueTolerance;
            while (true)
            {
                Entry next = null;
                foreach (Entry e in s_entries)
                {
                    if (e.due <= now && (next == null || e.due < next.due))
                    {
                        next = e;
                    }
                }
                if (next == null)
                {
                    return;
                }
                if (next.repeating)
                {
                    next.due += next.repeatRate;
                }
                else
                {
                    s_entries.Remove(next);
                }
                MonoBehaviour target = next.target;
                if (target.m_destroyed)
                {
                    s_entries.Remove(next);
                    continue;
                }
                if (!target.m_gameObject.IsLive)
                {
                    continue;
                }
                MethodInfo method = Messages.FindMethod(target.GetType(), next.method);
                if (method == null)
                {
                    Debug.LogError("Trying to Invoke method: " + target.GetType().Name + "." + next.method + " couldn't be called.");
                    s_entries.Remove(next);
                    continue;
                }
                Messages.Call(target, method);
            }
        }
    }
}
