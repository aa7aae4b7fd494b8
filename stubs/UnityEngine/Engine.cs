// Stand-in for UnityEngine (engine internals): the frame loop and Instantiate's copying (Cloner).
// Engine itself is NOT Unity API: it is the host's (console start or tests) hand on the frame loop,
// and keeps the engine's books (objects, behaviours, colliders, coroutines, pending destroys).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Collider> s_colliders = new List<Collider>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static readonly List<(Object obj, double at)> s_destroys = new List<(Object, double)>();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        static bool s_stepping;

        // Exceptions thrown by engine-called messages (Awake, Update, coroutines, ...); they are logged
        // and swallowed, as Unity does. Cleared by Reset.
        public static readonly List<Exception> Errors = new List<Exception>();

        // One frame: Time advances; Update on every live behaviour in creation order; coroutines; due
        // destroys; then the input edges are cleared.
        public static void Step(float deltaTime = 1f / 60f)
        {
            if (s_stepping) throw new InvalidOperationException("Engine.Step is not reentrant");
            s_stepping = true;
            try
            {
                Time.Advance(deltaTime);
                s_objects.RemoveAll(o => o.u_destroyed);
                s_colliders.RemoveAll(c => c.u_destroyed);
                s_behaviours.RemoveAll(b => b.u_destroyed);
                MonoBehaviour[] snap = s_behaviours.ToArray();
                // Only Update is sent here. Unity also calls Start once before a behaviour's first
                // Update, and runs LateUpdate and FixedUpdate every frame; this stub never sends
                // any of these.
                foreach (var b in snap) if (IsLive(b)) Send(b, "Update");
                RunCoroutines();
                for (int i = 0; i < s_destroys.Count; i++)
                {
                    if (s_destroys[i].at > Time.s_time + 1e-6) continue;
                    Object o = s_destroys[i].obj;
                    s_destroys.RemoveAt(i--);
                    DestroyNow(o);
                }
                Input.EndFrame();
            }
            finally { s_stepping = false; }
        }

        // Steps frames of dt until the given time has passed.
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            int n = (int)Math.Ceiling(seconds / dt - 1e-4);
            for (int i = 0; i < n; i++) Step(dt);
        }

        // Destroys every GameObject (OnDestroy runs) and resets Time, Input and Cursor.
        public static void Reset()
        {
            foreach (var go in s_objects.ToArray())
                if (!go.u_destroyed && go.u_transform.u_parent == null) DestroyNow(go);
            s_objects.Clear(); s_behaviours.Clear(); s_colliders.Clear(); s_coroutines.Clear(); s_destroys.Clear(); Errors.Clear();
            Time.Reset(); Input.Reset();
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        }

        internal static void Register(Component c)
        {
            if (c is MonoBehaviour mb) s_behaviours.Add(mb);
            else if (c is Collider col) s_colliders.Add(col);
        }

        static bool IsLive(MonoBehaviour b) => !b.u_destroyed && b.u_awake && b.u_go.activeInHierarchy;

        // --- messages ---

        // Finds a parameterless method by name with any visibility, on the type or its bases (the nearest wins).
        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out var m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length == 0 && !mi.IsGenericMethodDefinition) { m = mi; break; }
            return s_methods[(type, name)] = m;
        }

        internal static void Send(object target, string message)
        {
            var m = FindMethod(target.GetType(), message);
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e, target, message); }
        }

        static void Report(Exception e, object where, string what)
        {
            Errors.Add(e);
            Debug.LogError($"Exception in {where}.{what}: {e}");
        }

        // Awake, once, when the behaviour is active in hierarchy.
        internal static void Wake(MonoBehaviour mb)
        {
            if (!mb.u_awake && !mb.u_destroyed && mb.u_go.activeInHierarchy) { mb.u_awake = true; Send(mb, "Awake"); }
        }

        static void Collect(GameObject go, List<GameObject> list)
        {
            list.Add(go);
            foreach (Transform ch in go.u_transform.u_children) Collect(ch.gameObject, list);
        }

        // After an active flag or a parent changed: wakes what became active and stops the coroutines of
        // what became inactive.
        internal static void Activate(GameObject root)
        {
            var list = new List<GameObject>();
            Collect(root, list);
            foreach (GameObject g in list)
            {
                if (g.u_destroyed) continue;
                bool active = g.activeInHierarchy;
                foreach (Component c in g.u_comps.ToArray())
                {
                    if (c is not MonoBehaviour mb || mb.u_destroyed) continue;
                    Wake(mb);
                    // After an activation change, this stub only wakes behaviours and stops
                    // coroutines. Unity also sends OnEnable and OnDisable, which this stub never
                    // calls.
                    if (!active && s_coroutines.Count > 0) StopRoutines(mb);
                }
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.u_destroyed) return;
            if (o is GameObject go)
            {
                if (go.u_dying) return;   // destroyed again from an OnDestroy
                var list = new List<GameObject>();
                Collect(go, list);
                foreach (GameObject g in list) g.u_dying = true;
                var mbs = new List<MonoBehaviour>();
                foreach (GameObject g in list) foreach (Component c in g.u_comps) if (c is MonoBehaviour mb) mbs.Add(mb);
                foreach (var mb in mbs) if (mb.u_awake && !mb.u_destroyed) Send(mb, "OnDestroy");
                foreach (GameObject g in list) { g.u_destroyed = true; foreach (Component c in g.u_comps) c.u_destroyed = true; }
                go.u_transform.u_parent?.u_children.Remove(go.u_transform);
                go.u_transform.u_parent = null;
            }
            else if (o is Transform)
                Debug.LogError($"Destroying the Transform of '{o.name}' is not permitted; destroy the GameObject instead.");
            else if (o is Component c)
            {
                if (c is MonoBehaviour mb && mb.u_awake) Send(mb, "OnDestroy");
                c.u_destroyed = true;
                c.u_go?.u_comps.Remove(c);
            }
            else o.u_destroyed = true;
        }

        // --- coroutines ---

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.u_destroyed || owner.u_go == null || !owner.u_go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                return null;
            }
            var co = new Coroutine { u_owner = owner };
            co.u_routine = routine;
            s_coroutines.Add(co);
            Advance(co);   // the first part runs at once, as in Unity
            return co;
        }

        internal static void StopRoutines(MonoBehaviour owner)
        {
            foreach (var co in s_coroutines) if (co.u_owner == (object)owner) co.u_done = true;
        }

        static void Advance(Coroutine co)
        {
            bool more;
            try { more = co.u_routine.MoveNext(); }
            catch (Exception e) { co.u_done = true; Report(e, co.u_owner, "coroutine"); return; }
            if (!more) { co.u_done = true; return; }
            co.u_wait = co.u_routine.Current;
            co.u_frame = Time.frameCount;
            if (co.u_wait is WaitForSeconds w) co.u_resumeAt = Time.s_time + w.u_seconds;
        }

        static void RunCoroutines()
        {
            foreach (var co in s_coroutines.ToArray())
            {
                if (co.u_done) continue;
                var owner = co.u_owner;
                if (owner.u_destroyed || !owner.u_go.activeInHierarchy) { co.u_done = true; continue; }
                if (Time.frameCount <= co.u_frame) continue;
                // Any yield value other than WaitForSeconds resumes on the next frame here,
                // including null, a Coroutine or an IEnumerator. Unity instead waits for a yielded
                // Coroutine to finish and runs a yielded IEnumerator as a nested coroutine.
                if (co.u_wait is not WaitForSeconds || Time.s_time + 1e-6 >= co.u_resumeAt) Advance(co);
            }
            s_coroutines.RemoveAll(c => c.u_done);
        }
    }

    // Instantiate: a deep copy of the GameObject hierarchy. Every component is copied field by field
    // (all instance fields, inherited ones too, except [NonSerialized]). References to objects inside the
    // copied hierarchy point at their copies; other UnityEngine.Object references (assets, outside
    // objects) are shared. [Serializable] classes, arrays and List<T> are copied; other reference types
    // (dictionaries, delegates, ...) are not serialized by Unity, so the clone keeps its own
    // constructor's value.
#pragma warning disable SYSLIB0050 // the [Serializable]/[NonSerialized] flags are read, not used for formatting
    static class Cloner
    {
        static readonly Dictionary<Type, List<FieldInfo>> s_fields = new Dictionary<Type, List<FieldInfo>>();
        static readonly Dictionary<Type, bool> s_plain = new Dictionary<Type, bool>();

        internal static Object Clone(Object original, Transform parent, Vector3? pos, Quaternion rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject src = original as GameObject;
            // Given a Component, Unity clones that component's whole GameObject hierarchy and
            // returns the matching component of the copy. This stub copies only the component
            // itself, leaves it with no GameObject and does not register it with Engine.
            if (src == null)
            {
                Object copy = (Object)New(original.GetType());
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.u_name = original.u_name + "(Clone)";
                return copy;
            }
            var pairs = new List<(Component, Component)>();
            GameObject root = Make(src, map, pairs);
            foreach (var (s, d) in pairs) CopyFields(s, d, map);
            root.u_name = src.u_name + "(Clone)";
            Transform rt = root.u_transform, st = src.u_transform;
            if (parent != null) { rt.u_parent = parent; parent.u_children.Add(rt); }
            if (pos.HasValue) { rt.position = pos.Value; rt.rotation = rot; }
            else if (parent == null) { rt.position = st.position; rt.rotation = st.rotation; }
            Engine.Activate(root);
            return root;
        }

        static GameObject Make(GameObject s, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var g = new GameObject(s.u_name, true) { u_activeSelf = s.u_activeSelf, u_layer = s.u_layer };
            map[s] = g;
            foreach (Component c in s.u_comps)
            {
                var d = (Component)New(c.GetType());
                d.u_go = g;
                g.u_comps.Add(d);
                map[c] = d;
                pairs.Add((c, d));
                Engine.Register(d);
            }
            g.u_transform = (Transform)g.u_comps[0];
            foreach (Transform ch in s.u_transform.u_children)
            {
                GameObject cg = Make(ch.gameObject, map, pairs);
                cg.u_transform.u_parent = g.u_transform;
                g.u_transform.u_children.Add(cg.u_transform);
            }
            return g;
        }

        static object New(Type t) => t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
            ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);

        /// <summary>
        /// Unity's Instantiate copies only the fields it serializes, so a clone's other private
        /// fields go back to their defaults there. This stub also copies private fields and
        /// property backing fields.
        /// </summary>
        static List<FieldInfo> Fields(Type type)
        {
            if (s_fields.TryGetValue(type, out var list)) return list;
            list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized) list.Add(f);
            return s_fields[type] = list;
        }

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        static bool IsSerializableClass(Type t) => !t.IsValueType && (t.Attributes & TypeAttributes.Serializable) != 0
            && !typeof(Delegate).IsAssignableFrom(t) && !typeof(Object).IsAssignableFrom(t) && !(t.Namespace ?? "").StartsWith("System");
        static bool Copied(Type t) => t.IsValueType || t == typeof(string) || t.IsArray || IsList(t) || IsSerializableClass(t);

        // Value types made only of primitives, enums, strings and such structs need no deep copy.
        static bool Plain(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (!t.IsValueType) return false;
            if (s_plain.TryGetValue(t, out bool p)) return p;
            s_plain[t] = true;
            p = true;
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!Plain(f.FieldType)) { p = false; break; }
            return s_plain[t] = p;
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (var f in Fields(src.GetType()))
            {
                object v = f.GetValue(src);
                if (v != null && !(v is Object) && !Copied(v.GetType())) continue;
                f.SetValue(dst, CopyValue(v, map));
            }
        }

        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            Type t = v.GetType();
            if (Plain(t)) return v;
            if (t.IsValueType) { CopyFields(v, v, map); return v; }   // v is a fresh box
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var na = (Array)a.Clone();
                map[v] = na;
                if (a.Rank == 1 && !Plain(t.GetElementType()))
                    for (int i = 0; i < na.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map), i);
                return na;
            }
            if (IsList(t))
            {
                var list = (IList)v;
                var nl = (IList)Activator.CreateInstance(t, list.Count);
                map[v] = nl;
                foreach (object e in list) nl.Add(CopyValue(e, map));
                return nl;
            }
            if (IsSerializableClass(t))
            {
                object n = New(t);
                map[v] = n;
                CopyFields(v, n, map);
                return n;
            }
            return v;
        }
    }
}
