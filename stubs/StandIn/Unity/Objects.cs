// Stands in for UnityEngine's object model: Object (fake null after Destroy), GameObject, Component, Behaviour,
// MonoBehaviour, Transform and RectTransform (layout from anchors, pivot and size), Canvas, Camera,
// CanvasRenderer, ScriptableObject, Resources and RectTransformUtility.
using System;
using System.Collections;
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] static int _nextId;
        [NonSerialized] readonly int _id = System.Threading.Interlocked.Increment(ref _nextId);
        [NonSerialized] internal volatile bool destroyed;
        string _name;

        public Object() { Engine.Track(this); }
        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) => _name = value;
        public int GetInstanceID() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null, bn = b is null;
            if (an && bn) return true;
            if (bn) return a.destroyed;
            if (an) return b.destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Destroy takes effect at the end of the current frame (Engine.Frame); DestroyImmediate at once.
        public static void Destroy(Object obj) => Engine.QueueDestroy(obj);
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Engine.Clone(original, parent);
    }

    public class ScriptableObject : Object { }

    public class Component : Object
    {
        [ThreadStatic] internal static GameObject PendingOwner;
        [NonSerialized] GameObject _gameObject;

        public Component() { _gameObject = PendingOwner; PendingOwner = null; }
        internal void Attach(GameObject go) => _gameObject = go;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        internal override string GetName() => _gameObject?.name;
        internal override void SetName(string value) { if (_gameObject != null) _gameObject.name = value; }
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        [NonSerialized] internal bool awoken, live, started;
        public bool enabled { get => _enabled; set { if (_enabled == value) return; _enabled = value; Engine.Refresh(this); } }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] Transform _transform;
        internal bool active = true;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.Exists(components, t => typeof(RectTransform).IsAssignableFrom(t));
            _transform = (Transform)Engine.Create(rect ? typeof(RectTransform) : typeof(Transform), this);
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        internal GameObject(string name, Type transformType)
        {
            this.name = name;
            _transform = (Transform)Engine.Create(transformType, this);
        }

        public Transform transform => _transform;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Engine.RefreshTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType.IsInstanceOfType(_transform)) return _transform;
            Component c = Engine.Create(componentType, this);
            Engine.Refresh(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t) return t;
            return default;
        }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components) if (c is T t) into.Add(t);
            foreach (Transform child in go._transform.children) Collect(child.gameObject, includeInactive, into);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = _transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (Component c in t.gameObject.components) if (c is T found) return found;
            return default;
        }
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] Transform _parent;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 localPos;
        Quaternion _localRotation = Quaternion.identity;
        Vector3 _localScale = Vector3.one;

        public Transform parent => _parent;
        public virtual Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        internal Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Vector3 up => rotation * Vector3.up;
        public Matrix4x4 localToWorldMatrix =>
            (_parent == null ? Matrix4x4.identity : _parent.localToWorldMatrix) * Matrix4x4.TRS(localPosition, _localRotation, _localScale);
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Vector3 s = _localScale;
                Matrix4x4 inv = Matrix4x4.Scale(new Vector3(1f / s.x, 1f / s.y, 1f / s.z))
                    * Matrix4x4.Rotate(Quaternion.Inverse(_localRotation)) * Matrix4x4.Translate(-localPosition);
                return _parent == null ? inv : inv * _parent.worldToLocalMatrix;
            }
        }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            // Unity refuses to make a transform the child of itself or of one of its own
            // descendants. This stub makes no such check, and the resulting cycle would make every
            // walk up the parents never end. That includes position, activeInHierarchy and
            // IsChildOf.
            if (ReferenceEquals(p, _parent)) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
                position = pos;
            }
            Engine.RefreshTree(gameObject);
        }
        // Parenting without keeping the world position and without lifecycle messages (Instantiate's copies).
        internal void AttachQuiet(Transform p) { _parent = p; p.children.Add(this); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => _parent == null ? Engine.RootIndex(gameObject) : _parent.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // A root transform keeps its place here, because only a parent's children list is
            // reordered. Unity also reorders root objects within their scene. GetSiblingIndex
            // still reports a root's index through Engine.RootIndex.
            if (_parent == null) return;
            _parent.children.Remove(this);
            _parent.children.Insert(Math.Max(0, Math.Min(index, _parent.children.Count)), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        // A direct child by name (no caller passes a path).
        public Transform Find(string n)
        {
            foreach (Transform c in children) if (c.name == n) return c;
            return null;
        }
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t._parent) if (ReferenceEquals(t, p)) return true;
            return false;
        }
        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < children.Count; i++) yield return children[i];
        }
    }

    public sealed class RectTransform : Transform
    {
        Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f);
        Vector2 _anchoredPosition, _sizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin { get => _anchorMin; set => _anchorMin = value; }
        public Vector2 anchorMax { get => _anchorMax; set => _anchorMax = value; }
        public Vector2 pivot { get => _pivot; set => _pivot = value; }
        public Vector2 anchoredPosition { get => _anchoredPosition; set => _anchoredPosition = value; }
        public Vector2 sizeDelta { get => _sizeDelta; set => _sizeDelta = value; }
        public Vector2 offsetMin
        {
            get => _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
            set { Vector2 d = value - offsetMin; _sizeDelta -= d; _anchoredPosition += Vector2.Scale(d, Vector2.one - _pivot); }
        }
        public Vector2 offsetMax
        {
            get => _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            set { Vector2 d = value - offsetMax; _sizeDelta += d; _anchoredPosition += Vector2.Scale(d, _pivot); }
        }

        // A root canvas is sized to the screen, with its origin at the bottom left.
        bool ScreenCanvas => parent == null && gameObject != null && gameObject.GetComponent<Canvas>() != null;

        // The rect in local space, and where the pivot sits in the parent's local space.
        void Layout(out Rect r, out Vector2 pivotInParent)
        {
            if (ScreenCanvas)
            {
                var screen = new Vector2(Screen.width, Screen.height);
                r = new Rect(-screen * 0.5f, screen);
                pivotInParent = screen * 0.5f;
                return;
            }
            Rect pr = parent is RectTransform p ? p.rect : default;
            Vector2 span = _anchorMax - _anchorMin;
            Vector2 size = Vector2.Scale(pr.size, span) + _sizeDelta;
            r = new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            pivotInParent = pr.min + Vector2.Scale(pr.size, _anchorMin + Vector2.Scale(span, _pivot)) + _anchoredPosition;
        }
        public Rect rect { get { Layout(out Rect r, out _); return r; } }
        public override Vector3 localPosition
        {
            get { Layout(out _, out Vector2 p); return new Vector3(p.x, p.y, localPos.z); }
            set
            {
                Layout(out _, out Vector2 p);
                if (!ScreenCanvas) _anchoredPosition += new Vector2(value.x - p.x, value.y - p.y);
                localPos.z = value.z;
            }
        }
        // Bottom left, top left, top right, bottom right, in world space.
        internal void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            Matrix4x4 m = localToWorldMatrix;
            corners[0] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin));
            corners[1] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax));
            corners[2] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax));
            corners[3] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin));
        }
    }

    public enum RenderMode { ScreenSpaceOverlay }

    // Every canvas draws over the screen (the only mode), so none has a camera.
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera => null;
    }

    public sealed class Camera : Behaviour { }

    public sealed class CanvasRenderer : Component { }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.FindAll<T>();
    }

    public static class RectTransformUtility
    {
        // No camera projection here: screen points are world points (overlay canvases), cast along +z onto the rect's plane.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Vector3 normal = rect.rotation * Vector3.forward, origin = rect.position;
            if (Math.Abs(normal.z) < 1e-6f) return false;
            var from = new Vector3(screenPoint.x, screenPoint.y, 0f);
            float t = Vector3.Dot(origin - from, normal) / normal.z;
            localPoint = rect.InverseTransformPoint(from + Vector3.forward * t);
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            RectTransform[] rects = child.GetComponentsInChildren<RectTransform>(false);
            if (rects.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            Matrix4x4 toRoot = root.worldToLocalMatrix;
            var corners = new Vector3[4];
            Bounds b = default;
            bool first = true;
            foreach (RectTransform r in rects)
            {
                r.GetWorldCorners(corners);
                foreach (Vector3 c in corners)
                {
                    Vector3 p = toRoot.MultiplyPoint3x4(c);
                    if (first) { b = new Bounds(p, Vector3.zero); first = false; }
                    else b.Encapsulate(p);
                }
            }
            return b;
        }
    }
}
