// Stand-in for the Unity engine's object model: Object (names, instance IDs, Instantiate, Destroy and
// the "destroyed equals null" rule), GameObject, Component, Behaviour, MonoBehaviour (coroutines),
// ScriptableObject and Resources. Written from how the project's code uses them. A new GameObject
// stands outside every scene, as a loaded prefab does; Instantiate puts its copy in the active scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// These are the base types of the object model. Each Object takes a rising instance ID and
    /// registers with Engine, and the equality operators treat a destroyed object as null. A
    /// GameObject keeps its components in a list with its Transform first, and the Component
    /// queries walk that list or the transform tree. Instantiate goes through Cloner, which builds
    /// an inactive copy of the hierarchy, copies serialized fields with references remapped into
    /// the copy, and then reports the activation to Engine.
    /// </summary>
    public class Object
    {
        private static int s_nextId = 1;
        private readonly int m_id;
        internal bool m_destroyed;
        private string m_name;

        public Object()
        {
            m_id = s_nextId++;
            Engine.Register(this);
        }

        public virtual string name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public int GetInstanceID() { return m_id; }

        private static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.m_destroyed; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object && this == (Object)other; }
        public override int GetHashCode() { return m_id; }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Clone(original, null, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, parent, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Clone(original, null, true, position, rotation);
        }

        /// <summary>Destroys the object at the end of the frame, or after <paramref name="delay"/> seconds.</summary>
        public static void Destroy(Object obj, float delay = 0f)
        {
            if (IsNull(obj)) return;
            Engine.QueueDestroy(obj, Time.time + delay);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            m_destroyed = true;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the parameterless constructor runs here. Unity's CreateInstance also calls Awake
        /// and OnEnable, and it has no new() constraint.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            return new T();
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object o in Engine.LiveObjects())
            {
                T t = o as T;
                if (t != null) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public static class Application
    {
        /// <summary>
        /// Always true here; in Unity it is false in edit mode.
        /// </summary>
        public static bool isPlaying { get { return true; } }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        /// <summary>
        /// The context is ignored here; in Unity it picks out the object when the message is
        /// selected in the console.
        /// </summary>
        public static void LogWarning(object message, Object context) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
        public static void LogError(object message, Object context) { Console.WriteLine("Error: " + message); }
    }

    public static class Time
    {
        /// <summary>
        /// These are writable fields here; in Unity, time and deltaTime are read-only properties
        /// that the engine advances.
        /// </summary>
        public static float time;
        public static float deltaTime;
        public static float fixedDeltaTime = 0.02f;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;

        public string tag = "Untagged";
        public int layer;
        internal UnityEngine.SceneManagement.Scene m_scene;

        public UnityEngine.SceneManagement.Scene scene { get { return m_scene; } }

        /// <summary>
        /// m_scene is left at its default here, unlike Unity, which puts a new GameObject in the
        /// active scene.
        /// </summary>
        public GameObject(string name)
        {
            this.name = name;
            Transform t = new Transform();
            t.m_gameObject = this;
            m_components.Add(t);
        }

        public Transform transform { get { return (Transform)m_components[0]; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return m_activeSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                if (!m_activeSelf || m_destroyed) return false;
                Transform p = transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            m_activeSelf = value;
            bool isActive = activeInHierarchy;
            if (wasActive != isActive) Engine.HierarchyActivationChanged(this, isActive);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            Engine.ComponentAdded(c);
            return c;
        }

        public T GetComponent<T>() { return transform.GetComponent<T>(); }
        public T[] GetComponents<T>() { return transform.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return transform.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return transform.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return transform.GetComponentInParent<T>(); }

        /// <summary>Calls the named method on every behaviour of this object that has it.</summary>
        public void SendMessage(string methodName)
        {
            foreach (Component c in m_components.ToArray())
            {
                if (c is Behaviour) Engine.Send(c, methodName);
            }
        }

        public void SendMessage(string methodName, object value)
        {
            foreach (Component c in m_components.ToArray())
            {
                if (c is Behaviour) Engine.Send(c, methodName, value);
            }
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            Transform t = transform;
            foreach (Transform child in t.ChildrenCopy()) child.gameObject.DestroyNow();
            bool wasActive = activeInHierarchy;
            foreach (Component c in m_components.ToArray())
            {
                if (c is Transform) continue;
                c.DestroyComponent(wasActive);
            }
            if (t.parent != null) t.parent.m_children.Remove(t);
            t.m_parent = null;
            t.m_destroyed = true;
            m_destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject.transform; } }

        public override string name
        {
            get { return m_gameObject.name; }
            set { m_gameObject.name = value; }
        }

        public string tag
        {
            get { return m_gameObject.tag; }
            set { m_gameObject.tag = value; }
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_gameObject.m_components)
            {
                if (!c.m_destroyed && c is T) return (T)(object)c;
            }
            return default(T);
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in m_gameObject.m_components)
            {
                if (!c.m_destroyed && c is T) found.Add((T)(object)c);
            }
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        /// <summary>Depth first, this object first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.GetComponents<T>());
            foreach (Transform child in t.ChildrenCopy()) Collect(child, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        internal virtual void DestroyComponent(bool wasActive)
        {
            m_destroyed = true;
        }

        internal override void DestroyNow()
        {
            if (m_destroyed || this is Transform) return;
            DestroyComponent(m_gameObject.activeInHierarchy);
            m_gameObject.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        internal bool m_awoken;
        internal bool m_started;
        internal bool m_onEnableCalled;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_destroyed || !m_gameObject.activeInHierarchy || !m_awoken) return;
                Engine.SetEnabledState(this, value);
            }
        }

        internal bool IsActiveAndEnabled { get { return m_enabled && !m_destroyed && m_gameObject.activeInHierarchy; } }

        internal override void DestroyComponent(bool wasActive)
        {
            if (wasActive && m_enabled && m_awoken) Engine.SetEnabledState(this, false);
            if (m_awoken) Engine.Send(this, "OnDestroy");
            Engine.StopCoroutines(this);
            m_destroyed = true;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Engine.StartCoroutine(this, routine);
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal float WaitUntil;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    /// <summary>Copies an object and its children for Instantiate.</summary>
    internal static class Cloner
    {
        public static Object Clone(Object original, Transform parent, bool setPose, Vector3 position, Quaternion rotation)
        {
            if (original is ScriptableObject)
            {
                // An asset is copied field by field; the copy is a new asset of the same type.
                Object asset = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, asset, new Dictionary<Object, Object>(new ReferenceComparer()));
                asset.name = original.name + "(Clone)";
                return asset;
            }
            GameObject source = original is Component ? ((Component)original).gameObject : original as GameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(new ReferenceComparer());
            GameObject root = CopyHierarchy(source, map);
            root.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component && !(pair.Key is Transform)) CopyFields(pair.Key, pair.Value, map);
            }
            if (parent != null) root.transform.SetParent(parent, false);
            if (setPose)
            {
                root.transform.position = position;
                root.transform.rotation = rotation;
            }
            if (root.activeInHierarchy) Engine.HierarchyActivationChanged(root, true);
            return map[original];
        }

        private static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name);
            copy.m_scene = UnityEngine.SceneManagement.SceneManager.ActiveScene;
            copy.SetActive(false);
            copy.tag = source.tag;
            copy.layer = source.layer;
            map[source] = copy;
            Transform st = source.transform, ct = copy.transform;
            ct.localPosition = st.localPosition;
            ct.localRotation = st.localRotation;
            ct.localScale = st.localScale;
            map[st] = ct;
            foreach (Component c in source.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.m_gameObject = copy;
                copy.m_components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in st.ChildrenCopy())
            {
                GameObject childCopy = CopyHierarchy(child.gameObject, map);
                childCopy.transform.m_parent = ct;
                ct.m_children.Add(childCopy.transform);
            }
            // Restores the source's own flag last, so children were added under an inactive copy.
            SetActiveQuiet(copy, source.activeSelf);
            return copy;
        }

        private static void SetActiveQuiet(GameObject go, bool value)
        {
            typeof(GameObject).GetField("m_activeSelf", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(go, value);
        }

        /// <summary>Copies what the engine would serialize: public fields and [SerializeField] ones.</summary>
        private static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            for (Type t = source.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    f.SetValue(target, CopyValue(f.GetValue(source), map));
                }
            }
            if (source is Behaviour) ((Behaviour)target).enabled = ((Behaviour)source).enabled;
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value == null) return null;
            Object uo = value as Object;
            if (!ReferenceEquals(uo, null))
            {
                Object mapped;
                return map.TryGetValue(uo, out mapped) ? mapped : uo;
            }
            Type type = value.GetType();
            if (type.IsArray)
            {
                Array source = (Array)value;
                Array copy = Array.CreateInstance(type.GetElementType(), source.Length);
                for (int i = 0; i < source.Length; i++) copy.SetValue(CopyValue(source.GetValue(i), map), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList source = (IList)value;
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in source) copy.Add(CopyValue(item, map));
                return copy;
            }
            if (type.IsClass && type != typeof(string) && type.GetCustomAttribute<SerializableAttribute>() != null && !typeof(Delegate).IsAssignableFrom(type))
            {
                object copy = Activator.CreateInstance(type, true);
                // Only the public fields of a nested [Serializable] class are copied; Unity also
                // copies its [SerializeField] private fields.
                foreach (FieldInfo f in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (!f.IsNotSerialized) f.SetValue(copy, CopyValue(f.GetValue(value), map));
                }
                return copy;
            }
            // Any other reference, such as a dictionary or a class that is not serializable, is
            // shared with the source. Unity does not serialize these, so the copy's field would
            // keep the value its initializer set.
            return value;
        }

        private sealed class ReferenceComparer : IEqualityComparer<Object>
        {
            public bool Equals(Object a, Object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(Object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }
    }
}
