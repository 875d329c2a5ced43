// Stand-in for Unity's engine objects (UnityEngine.CoreModule): Object with Instantiate, GameObject,
// Component, Behaviour, MonoBehaviour, Transform and RectTransform, Application, Sprite, TextAnchor.
// Not Unity itself: a plain object tree with Unity's rules for anchors, pivots and world positions
// (rotation left out), written from what src/ calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        string _name;
        public virtual string name { get => _name; set => _name = value; }

        /// <summary>
        /// Copies the original's whole hierarchy under parent: every component and field is copied,
        /// references to objects inside the copied tree point at the copies, click events keep their
        /// listeners, and each copied MonoBehaviour gets its Awake.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only a GameObject can be cloned in this stub; passing a component throws
            // InvalidCastException, unlike Unity, which clones the component's whole object and
            // returns the matching component of the copy.
            var source = (GameObject)(Object)original;
            var map = new Dictionary<Object, Object>();
            var copy = Shell(source, map);
            foreach (var pair in map) CopyFields(pair.Key, pair.Value, map);
            copy.transform._parent = null;
            copy.transform.parent = parent;
            copy.name = source.name + "(Clone)";
            // Awake runs on every copied MonoBehaviour even when its object is inactive, unlike
            // Unity, which holds Awake back until the object becomes active.
            foreach (var c in map.Values.OfType<MonoBehaviour>()) GameObject.CallAwake(c);
            return (T)(Object)copy;
        }

        static GameObject Shell(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = (GameObject)Activator.CreateInstance(typeof(GameObject), true);
            map[source] = copy;
            foreach (var c in source.components) map[c] = (Object)Activator.CreateInstance(c.GetType(), true);
            foreach (var child in source.transform._children) Shell(child.gameObject, map);
            return copy;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, Remap(f.GetValue(from), map));
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object copy) ? copy : o;
            if (value is UnityEvent e) return e.Copy();
            if (value is IList list && value.GetType().IsGenericType)
            {
                var copyList = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copyList.Add(Remap(item, map));
                return copyList;
            }
            return value;
        }
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        bool active = true;

        GameObject() { }

        /// <summary>Listing typeof(RectTransform) makes the object's transform a RectTransform, as for UI.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here; Unity also calls OnEnable or OnDisable on the object's
        /// enabled behaviours.
        /// </summary>
        public void SetActive(bool value) { active = value; }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            // Awake runs here even when the object is inactive, unlike Unity, which calls it in
            // AddComponent only for active objects.
            if (c is MonoBehaviour m) CallAwake(m);
            return c;
        }

        internal static void CallAwake(MonoBehaviour m)
        {
            for (Type t = m.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var awake = t.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (awake != null) { awake.Invoke(m, null); return; }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>World position = the parents' positions and scales applied to the local position.</summary>
    public class Transform : Component
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();
        protected Vector3 local;

        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public virtual Vector3 localPosition { get => local; set => local = value; }

        public Transform parent
        {
            get => _parent;
            // Keeps the local position, so the world position moves with the new parent, unlike
            // Unity, where setting parent keeps the world position and recomputes the local one.
            set
            {
                _parent?._children.Remove(this);
                _parent = value;
                value?._children.Add(this);
            }
        }

        public int childCount => _children.Count;

        public Transform GetChild(int index) { return _children[index]; }

        /// <summary>Finds a descendant by a "a/b/c" path of names.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t._children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = localPosition + Vector3.Scale(localScale, point);
            return _parent == null ? p : _parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = (_parent == null ? point : _parent.InverseTransformPoint(point)) - localPosition;
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }
    }

    /// <summary>
    /// anchoredPosition places the pivot relative to the anchor point inside the parent's rect (the
    /// anchors lerped by the pivot); the size is sizeDelta plus the anchors' share of the parent's size.
    /// </summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }

        Rect ParentRect => _parent is RectTransform p ? p.rect : default;

        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, ParentRect.size);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        Vector2 AnchorPoint
        {
            get
            {
                Rect p = ParentRect;
                Vector2 min = p.min + Vector2.Scale(anchorMin, p.size);
                Vector2 max = p.min + Vector2.Scale(anchorMax, p.size);
                return min + Vector2.Scale(max - min, pivot);
            }
        }

        public override Vector3 localPosition
        {
            get { Vector2 a = AnchorPoint + anchoredPosition; return new Vector3(a.x, a.y, local.z); }
            set { anchoredPosition = new Vector2(value.x, value.y) - AnchorPoint; local = new Vector3(0f, 0f, value.z); }
        }

        /// <summary>Fills bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public static class Application
    {
        public static bool runInBackground { get; set; }
    }

    public class Sprite : Object { }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void RemoveAllListeners() { listeners.Clear(); }
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }

        internal UnityEvent Copy() { return new UnityEvent { listeners = new List<UnityAction>(listeners) }; }
    }
}
