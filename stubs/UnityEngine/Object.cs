// Stand-in for UnityEngine (engine core): Object, GameObject, Component, Behaviour, MonoBehaviour,
// ScriptableObject, coroutine yields and RequireComponent; Instantiate clones hierarchies (see Cloner in Engine.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] internal bool u_destroyed;
        internal string u_name = "";

        // A component's name is its GameObject's name.
        public string name
        {
            get => this is Component c && c.u_go != null ? c.u_go.u_name : u_name;
            set { if (this is Component c && c.u_go != null) c.u_go.u_name = value; else u_name = value; }
        }

        static bool Alive(Object o) => o is not null && !o.u_destroyed;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool an = !Alive(a), bn = !Alive(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, null, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, null, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, position, rotation);

        // Takes effect at the end of the frame (or t seconds later), as in Unity.
        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj is null) return;
            Engine.s_destroys.Add((obj, Time.s_time + t));
        }
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        // There are no scene loads in the stand-in, so nothing to keep.
        public static void DontDestroyOnLoad(Object target) { }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> u_comps = new List<Component>();   // [0] is the Transform
        internal Transform u_transform;
        internal bool u_activeSelf = true;
        internal int u_layer;
        internal bool u_dying;

        public GameObject(string name)
        {
            u_name = name ?? "";
            Engine.s_objects.Add(this);
            Attach(new Transform());
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }
        internal GameObject(string name, bool bare) { u_name = name; Engine.s_objects.Add(this); }

        public Transform transform => u_transform;
        public bool activeSelf => u_activeSelf;
        public bool activeInHierarchy => !u_destroyed && u_activeSelf && (u_transform.u_parent == null || u_transform.u_parent.gameObject.activeInHierarchy);
        public int layer
        {
            get => u_layer;
            set { if (value < 0 || value > 31) throw new ArgumentException("A game object can only be in one layer. The layer needs to be in the range [0...31]"); u_layer = value; }
        }

        public void SetActive(bool value)
        {
            if (u_activeSelf == value) return;
            u_activeSelf = value;
            Engine.Activate(this);
        }

        internal void Attach(Component c)
        {
            c.u_go = this;
            u_comps.Add(c);
            if (c is Transform t) u_transform = t;
            Engine.Register(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (u_destroyed) throw new InvalidOperationException("The GameObject has been destroyed.");
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError($"AddComponent: {componentType} is not a non-abstract Component type");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType)) return u_transform.ReplaceWith(componentType);
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (rc.m_Type0 != null && !rc.m_Type0.IsAbstract && GetComponent(rc.m_Type0) == null) AddComponent(rc.m_Type0);
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is MonoBehaviour mb) Engine.Wake(mb);
            return c;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in u_comps) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component is not null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            foreach (Component c in u_comps) if (c is T t) return t;
            foreach (Transform ch in u_transform.u_children)
            {
                T r = ch.gameObject.GetComponentInChildren<T>(includeInactive);
                if (r is not null) return r;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            CollectInChildren(list, includeInactive);
            return list.ToArray();
        }
        void CollectInChildren<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in u_comps) if (c is T t) list.Add(t);
            foreach (Transform ch in u_transform.u_children) ch.gameObject.CollectInChildren(list, includeInactive);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = u_transform; t != null; t = t.u_parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                foreach (Component c in t.gameObject.u_comps) if (c is T r) return r;
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject u_go;
        public GameObject gameObject => u_go;
        public Transform transform => u_go?.u_transform;

        public T GetComponent<T>() => u_go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => u_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => u_go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => u_go.GetComponentInParent<T>();
    }

    /// <summary>
    /// Unity's Behaviour has an enabled flag that stops Update when it is off. This one has none,
    /// so every awake behaviour on an active object gets Update.
    /// </summary>
    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool u_awake;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartRoutine(this, routine);
        // Runs the named method (any visibility, base classes too) as a coroutine.
        public Coroutine StartCoroutine(string methodName)
        {
            var m = Engine.FindMethod(GetType(), methodName);
            if (m == null) { Debug.LogError($"Coroutine '{methodName}' couldn't be started!"); return null; }
            return Engine.StartRoutine(this, (IEnumerator)m.Invoke(this, null));
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity's CreateInstance also sends Awake and OnEnable to the new object; this stub only
        /// runs its constructor.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float u_seconds;
        public WaitForSeconds(float seconds) { u_seconds = seconds; }
    }

    // A running coroutine.
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour u_owner;
        internal IEnumerator u_routine;
        internal object u_wait;
        internal double u_resumeAt;
        internal int u_frame;
        internal bool u_done;
    }

    /// <summary>
    /// Unity's RequireComponent also accepts two or three types. This one holds a single type, so
    /// each attribute makes AddComponent add at most one required component.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
}
