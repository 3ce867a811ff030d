// Stand-in for the engine's object model (UnityEngine), not the real engine: objects, game
// objects, components, behaviours, transforms and the frame clock, kept as plain data so the
// plugin can run. A child's position is its parent's plus its local offset; rotations are kept as
// given. Destroy acts at once. Prefabs are asset objects (StandIn.Prefab): nothing on them wakes
// or updates until they are instantiated.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        private string m_objectName = "";

        public virtual string name { get => m_objectName; set => m_objectName = value; }

        // A destroyed object compares equal to null, as the plugin expects.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj)
        {
            if (obj != null)
                obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() => m_destroyed = true;

        internal Object Copy() => (Object)MemberwiseClone();

        /// <summary>
        /// Only the object itself is shallow-copied, and nothing is woken. A copied component still
        /// points at the original game object, whereas Unity clones the component's whole game
        /// object and returns the component on the clone.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Copy();

        /// <summary>
        /// Only components of scene game objects are gathered, so asking for GameObject gives an
        /// empty array, whereas Unity returns the game objects themselves.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.s_scene)
            {
                foreach (Component c in go.m_components)
                {
                    if (c is T t)
                        found.Add(t);
                }
            }
            return found.ToArray();
        }

        // The copy is made whole first, then every component on it wakes, as the engine does.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            List<Component> created = new List<Component>();
            // The copy keeps the original's name, whereas Unity appends "(Clone)" to an
            // instantiated object's name.
            GameObject copy = original.CopyTree(null, created);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (Component c in created)
                c.Awaken();
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_scene = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal readonly bool m_asset;

        public GameObject(string name = "GameObject", params Type[] components) : this(name, false, components) { }

        internal GameObject(string name, bool asset, Type[] components)
            : this(name, asset, Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform())
        {
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                    AddComponent(type);
            }
        }

        private GameObject(string name, bool asset, Transform transform)
        {
            this.name = name;
            m_asset = asset;
            Attach(transform);
            if (!asset)
                s_scene.Add(this);
        }

        public Transform transform => (Transform)m_components[0];

        public static GameObject Find(string name) => s_scene.Find(go => go.name == name);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (!m_asset)
                component.Awaken();
            return component;
        }

        private void Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T found)
                    return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>()
        {
            T[] all = GetComponentsInChildren<T>();
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>()
        {
            List<T> found = new List<T>();
            Collect(found);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found)
        {
            foreach (Component c in m_components)
            {
                if (c is T t)
                    found.Add(t);
            }
            foreach (Transform child in transform.m_children)
                child.gameObject.Collect(found);
        }

        internal GameObject CopyTree(Transform parent, List<Component> created)
        {
            Transform t = (Transform)transform.Copy();
            t.m_children = new List<Transform>();
            t.m_parent = null;
            GameObject copy = new GameObject(name, false, t);
            t.SetParent(parent, false);
            for (int i = 1; i < m_components.Count; i++)
            {
                Component c = (Component)m_components[i].Copy();
                copy.Attach(c);
                created.Add(c);
            }
            foreach (Transform child in transform.m_children)
                child.gameObject.CopyTree(t, created);
            return copy;
        }

        internal override void OnDestroyed()
        {
            if (m_destroyed)
                return;
            foreach (Transform child in transform.m_children.ToArray())
                child.gameObject.OnDestroyed();
            foreach (Component c in m_components.ToArray())
                c.OnDestroyed();
            transform.SetParent(null, false);
            s_scene.Remove(this);
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();

        internal virtual void Awaken() { }

        internal override void OnDestroyed()
        {
            if (!(this is Transform))
                m_gameObject.m_components.Remove(this);
            base.OnDestroyed();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>Awake runs when the behaviour wakes, Update on every frame step, OnDestroy when it is destroyed.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();

        internal override void Awaken()
        {
            s_live.Add(this);
            Call("Awake");
        }

        internal override void OnDestroyed()
        {
            if (s_live.Remove(this))
                Call("OnDestroy");
            base.OnDestroyed();
        }

        internal void Call(string method)
        {
            for (Type t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The instance is made through Activator only, so no Awake method runs, whereas Unity
        /// calls Awake on a ScriptableObject created this way.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => m_parent;
        public Quaternion rotation { get => localRotation; set => localRotation = value; }
        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.position + localPosition;
            set => localPosition = m_parent == null ? value : value - m_parent.position;
        }

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays)
                position = world;
        }

        /// <summary>
        /// A root transform reports index 0 here, and SetSiblingIndex leaves it unmoved, whereas
        /// Unity orders root objects within their scene.
        /// </summary>
        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (m_parent == null)
                return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Math.Min(index, m_parent.m_children.Count), this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }
}
