// Stand-in for UnityEngine (hierarchy): Transform, RectTransform and Space. World values are
// computed through the parent chain on every read; children are kept in the order they were added.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public class Transform : Component
    {
        internal Vector3 u_localPosition;
        internal Quaternion u_localRotation = Quaternion.identity;
        internal Vector3 u_localScale = Vector3.one;
        [NonSerialized] internal Transform u_parent;
        [NonSerialized] internal List<Transform> u_children = new List<Transform>();

        internal Transform() { }

        public Vector3 localPosition { get => u_localPosition; set => u_localPosition = value; }
        public Quaternion localRotation { get => u_localRotation; set => u_localRotation = value; }
        public Vector3 localScale { get => u_localScale; set => u_localScale = value; }

        public Vector3 position
        {
            get => u_parent == null ? u_localPosition : u_parent.TransformPoint(u_localPosition);
            set => u_localPosition = u_parent == null ? value : u_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => u_parent == null ? u_localRotation : u_parent.rotation * u_localRotation;
            set => u_localRotation = u_parent == null ? value : Quaternion.Inverse(u_parent.rotation) * value;
        }
        /// <summary>
        /// Scales are multiplied component by component, ignoring rotation. Unity derives
        /// lossyScale from the world matrix, so the two differ under a rotated ancestor with
        /// non-uniform scale. For example, a parent turned 90° about Y with scale (2,1,1) gives
        /// (2,1,1) here, while Unity gives about (1,1,2).
        /// </summary>
        public Vector3 lossyScale => u_parent == null ? u_localScale : Vector3.Scale(u_parent.lossyScale, u_localScale);

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = u_localPosition + u_localRotation * Vector3.Scale(u_localScale, p);
            return u_parent == null ? local : u_parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = u_parent == null ? p : u_parent.InverseTransformPoint(p);
            return DivScale(Quaternion.Inverse(u_localRotation) * (local - u_localPosition), u_localScale);
        }
        static Vector3 DivScale(Vector3 v, Vector3 s) =>
            new Vector3(s.x == 0f ? 0f : v.x / s.x, s.y == 0f ? 0f : v.y / s.y, s.z == 0f ? 0f : v.z / s.z);

        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.Self) u_localRotation = u_localRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        public Transform parent => u_parent;
        public int childCount => u_children.Count;
        public Transform root { get { Transform t = this; while (t.u_parent != null) t = t.u_parent; return t; } }

        // Direct children by name; "a/b" walks down the path. Inactive children are found too.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.u_children) if (c.gameObject.u_name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is not null && p.u_destroyed) p = null;
            for (Transform t = p; t != null; t = t.u_parent)
                if (t == (object)this) { Debug.LogError($"Can't make '{name}' a child of its own descendant."); return; }
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            bool wasActive = u_go.activeInHierarchy;
            u_parent?.u_children.Remove(this);
            u_parent = p;
            p?.u_children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                u_localScale = p == null ? ws : DivScale(ws, p.lossyScale);
            }
            if (wasActive != u_go.activeInHierarchy) Engine.Activate(u_go);
        }

        // AddComponent<RectTransform> on a GameObject with a plain Transform swaps it, as in Unity.
        internal Transform ReplaceWith(Type type)
        {
            if (type.IsInstanceOfType(this) || type != typeof(RectTransform)) return this;
            var rt = new RectTransform { u_localPosition = u_localPosition, u_localRotation = u_localRotation, u_localScale = u_localScale, u_parent = u_parent, u_children = u_children };
            if (u_parent != null) u_parent.u_children[u_parent.u_children.IndexOf(this)] = rt;
            foreach (Transform c in u_children) c.u_parent = rt;
            u_children = new List<Transform>();
            u_parent = null;
            GameObject go = u_go;
            u_destroyed = true;
            go.u_comps[0] = rt;
            rt.u_go = go;
            go.u_transform = rt;
            return rt;
        }
    }

    // UI layout values are kept as data; offsetMin/offsetMax are derived as in Unity.
    public sealed class RectTransform : Transform
    {
        internal RectTransform() { }
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// The layout values are stored alone and never move localPosition or position. In Unity,
        /// setting anchoredPosition or sizeDelta repositions the transform inside its parent's
        /// rect.
        /// </summary>
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }
    }
}
