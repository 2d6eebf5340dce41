// The stand-in's own engine loop (no Unity counterpart): object registry, component lifecycle (Awake, OnEnable,
// OnDisable, Start, Update, OnDestroy), end-of-frame destruction, Instantiate, UI raycasts and pointer events,
// mesh rebuilds, text-field input, and the host's input state (mouse, held keys, cache folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Engine
    {
        static readonly object Gate = new object();
        static readonly List<GameObject> GameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly List<WeakReference<Object>> Assets = new List<WeakReference<Object>>();
        static readonly List<Object> PendingDestroy = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        static int _assetsAtPrune = 1024;
        static GameObject _hovered;

        // Host input state: Input.mousePosition, Input.GetKey (lock the set when changing it from another thread)
        // and Application.temporaryCachePath.
        internal static Vector3 MousePosition { get; private set; }
        public static readonly HashSet<KeyCode> HeldKeys = new HashSet<KeyCode>();
        public static string TemporaryCachePath { get; set; } = Path.Combine(Path.GetTempPath(), "StandIn", "cache");

        // Live GameObjects in creation order, and those without a parent.
        public static List<GameObject> All { get { lock (Gate) return new List<GameObject>(GameObjects); } }
        static List<GameObject> Roots { get { lock (Gate) return GameObjects.FindAll(g => g.transform.parent == null); } }
        internal static int RootIndex(GameObject go) => Roots.IndexOf(go);

        internal static void Track(Object o)
        {
            lock (Gate)
            {
                if (o is GameObject go) { GameObjects.Add(go); return; }
                if (o is Component) return;
                Assets.Add(new WeakReference<Object>(o));
                if (Assets.Count < _assetsAtPrune) return;
                Assets.RemoveAll(w => !w.TryGetTarget(out Object a) || a.destroyed);
                _assetsAtPrune = Math.Max(1024, Assets.Count * 2);
            }
        }

        internal static T[] FindAll<T>() where T : Object
        {
            var found = new List<T>();
            lock (Gate)
            {
                foreach (GameObject go in GameObjects)
                {
                    if (go is T g) found.Add(g);
                    foreach (Component c in go.components) if (c is T t && !c.destroyed) found.Add(t);
                }
                foreach (var w in Assets) if (w.TryGetTarget(out Object a) && a is T t && !a.destroyed) found.Add(t);
            }
            return found.ToArray();
        }

        // ---- components and their messages ----

        internal static Component Create(Type type, GameObject owner)
        {
            Component.PendingOwner = owner;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            finally { Component.PendingOwner = null; }
            c.Attach(owner);
            owner.components.Add(c);
            if (c is MonoBehaviour b) lock (Gate) Behaviours.Add(b);
            return c;
        }

        static MethodInfo Message(Type type, string name)
        {
            lock (Messages)
            {
                if (Messages.TryGetValue((type, name), out MethodInfo m)) return m;
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return Messages[(type, name)] = m;
            }
        }

        static void Send(MonoBehaviour b, string name)
        {
            MethodInfo m = Message(b.GetType(), name);
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Report(e.InnerException); }
        }

        static void Report(Exception e) => BepInEx.Logging.Logger.Line("Error", "Unity", e);

        // Awake the first time the object is active, then OnEnable/OnDisable as isActiveAndEnabled changes.
        internal static void Refresh(Component c)
        {
            if (!(c is MonoBehaviour b) || b.destroyed) return;
            if (!b.awoken && b.gameObject.activeInHierarchy)
            {
                b.awoken = true;
                Send(b, "Awake");
                if (b.destroyed) return;
            }
            bool now = b.awoken && b.isActiveAndEnabled;
            if (now == b.live) return;
            b.live = now;
            Send(b, now ? "OnEnable" : "OnDisable");
        }

        internal static void RefreshTree(GameObject go)
        {
            if (go == null) return;
            foreach (Component c in go.components.ToArray()) Refresh(c);
            foreach (Transform child in go.transform.children.ToArray()) RefreshTree(child.gameObject);
        }

        // ---- destruction ----

        internal static void QueueDestroy(Object o)
        {
            if (o is null) return;
            lock (Gate) if (!PendingDestroy.Contains(o)) PendingDestroy.Add(o);
        }

        static void FlushDestroyed()
        {
            Object[] pending;
            lock (Gate) { pending = PendingDestroy.ToArray(); PendingDestroy.Clear(); }
            foreach (Object o in pending) DestroyNow(o);
        }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.destroyed || o is Transform) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray()) DestroyComponent(c);
                go.transform.children.Clear();
                go.transform.parent?.children.Remove(go.transform);
                lock (Gate) GameObjects.Remove(go);
                go.transform.destroyed = true;
                go.destroyed = true;
                return;
            }
            if (o is Component component)
            {
                DestroyComponent(component);
                component.gameObject.components.Remove(component);
                return;
            }
            o.destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c is Transform) return;
            if (c is MonoBehaviour b)
            {
                if (b.live) { b.live = false; Send(b, "OnDisable"); }
                if (b.awoken) Send(b, "OnDestroy");
                lock (Gate) Behaviours.Remove(b);
            }
            if (ReferenceEquals(TMP_InputField.Focused, c)) TMP_InputField.Focused = null;
            c.destroyed = true;
        }

        // ---- Instantiate: a copy of the tree, fields copied shallowly, references inside the tree remapped ----

        internal static T Clone<T>(T original, Transform parent) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            GameObject source = original is Component c ? c.gameObject : original as GameObject;
            if (source == null) throw new NotSupportedException("Instantiate copies GameObjects and components only");
            GameObject copy = Copy(source, map);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from) CopyFields(from, pair.Value, map);
            copy.transform.SetParent(parent, false);
            RefreshTree(copy);
            return (T)map[original];
        }

        static GameObject Copy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform.GetType()) { active = source.active };
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.components)
                if (!(c is Transform)) map[c] = Create(c.GetType(), copy);
            foreach (Transform child in source.transform.children)
                Copy(child.gameObject, map).transform.AttachQuiet(copy.transform);
            return copy;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized) continue;
                    object value = f.GetValue(from);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) value = mapped;
                    f.SetValue(to, value);
                }
        }

        // ---- the frame ----

        // Advances the clocks, moves the pointer hover, calls Start/Update on every live, active and enabled
        // MonoBehaviour in creation order, rebuilds dirty graphics, then destroys what Destroy queued.
        public static void Frame(float seconds)
        {
            FlushDestroyed();
            Time.frameCount++;
            Time.unscaledDeltaTime = seconds;
            Time.deltaTime = seconds * Time.timeScale;
            Time.unscaledTime += seconds;
            Time.realtimeSinceStartup += seconds;
            Hover(MousePosition);
            MonoBehaviour[] behaviours;
            lock (Gate) behaviours = Behaviours.ToArray();
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.destroyed || !b.isActiveAndEnabled) continue;
                if (!b.started) { b.started = true; Send(b, "Start"); }
                if (!b.destroyed && b.isActiveAndEnabled) Send(b, "Update");
            }
            foreach (Graphic g in Drawn()) if (g.dirty) Rebuild(g);
            FlushDestroyed();
        }

        // Runs the graphic's OnPopulateMesh into a new VertexHelper and keeps it (see Mesh).
        static void Rebuild(Graphic graphic)
        {
            var vh = new VertexHelper();
            graphic.dirty = false;
            try { graphic.OnPopulateMesh(vh); }
            catch (Exception e) { Report(e); }
            graphic.mesh = vh;
        }

        // The mesh the last rebuild made, null before the first.
        public static VertexHelper Mesh(Graphic graphic) => graphic.mesh;

        // Active graphics under a canvas, in drawing order (parents first, later siblings on top).
        public static List<Graphic> Drawn()
        {
            var list = new List<Graphic>();
            foreach (GameObject root in Roots) Walk(root.transform, false, list);
            return list;
        }

        static void Walk(Transform t, bool underCanvas, List<Graphic> into)
        {
            GameObject go = t.gameObject;
            if (!go.activeInHierarchy) return;
            underCanvas |= go.GetComponent<Canvas>() != null;
            if (underCanvas) foreach (Component c in go.components) if (c is Graphic g && g.isActiveAndEnabled) into.Add(g);
            foreach (Transform child in t.children.ToArray()) Walk(child, underCanvas, into);
        }

        // ---- pointer ----

        // The topmost raycast-target graphic at a screen point, inside every RectMask2D above it.
        public static Graphic Raycast(Vector2 screenPoint)
        {
            List<Graphic> drawn = Drawn();
            for (int i = drawn.Count - 1; i >= 0; i--)
            {
                Graphic g = drawn[i];
                if (g.raycastTarget && g.rectTransform != null && Inside(g.rectTransform, screenPoint) && !Clipped(g.transform, screenPoint))
                    return g;
            }
            return null;
        }

        static bool Inside(RectTransform rect, Vector2 point) => RectTransformUtility.RectangleContainsScreenPoint(rect, point, null);

        static bool Clipped(Transform t, Vector2 point)
        {
            for (; t != null; t = t.parent)
            {
                RectMask2D mask = t.gameObject.GetComponent<RectMask2D>();
                if (mask != null && mask.isActiveAndEnabled && t is RectTransform r && !Inside(r, point)) return true;
            }
            return false;
        }

        static List<GameObject> Chain(GameObject go)
        {
            var chain = new List<GameObject>();
            for (Transform t = go != null && !go.destroyed ? go.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
            return chain;
        }

        // Only live components, and behaviours only while active and enabled, take events.
        static bool Takes(Component c) => !c.destroyed && (!(c is Behaviour b) || b.isActiveAndEnabled);
        static void Each<T>(GameObject go, Action<T> call)
        {
            foreach (Component c in go.components.ToArray()) if (c is T h && Takes(c)) call(h);
        }

        // Moves the pointer to a screen point: exit events up the old target's parents, enter events up the new
        // one's, stopping where the two chains meet. Returns the GameObject now under the pointer.
        public static GameObject Hover(Vector2 screenPoint)
        {
            MousePosition = new Vector3(screenPoint.x, screenPoint.y, 0f);
            GameObject now = Raycast(screenPoint)?.gameObject;
            if (ReferenceEquals(now, _hovered)) return now;
            List<GameObject> oldChain = Chain(_hovered), newChain = Chain(now);
            var data = new PointerEventData { position = screenPoint };
            foreach (GameObject go in oldChain)
            {
                if (newChain.Contains(go)) break;
                Each<IPointerExitHandler>(go, h => h.OnPointerExit(data));
            }
            foreach (GameObject go in newChain)
            {
                if (oldChain.Contains(go)) break;
                Each<IPointerEnterHandler>(go, h => h.OnPointerEnter(data));
            }
            _hovered = now;
            return now;
        }

        // A left click at a screen point: hover there, then OnPointerClick on the first object up from the hit
        // graphic that handles clicks. A focused text field loses focus unless the click is on it. Returns the
        // object that took the click, or null.
        public static GameObject Click(Vector2 screenPoint)
        {
            GameObject hit = Hover(screenPoint);
            GameObject handler = Chain(hit).Find(go => go.components.Exists(c => c is IPointerClickHandler && Takes(c)));
            TMP_InputField focused = TMP_InputField.Focused;
            if (focused != null && (handler == null || !ReferenceEquals(focused.gameObject, handler))) focused.DeactivateInputField();
            if (handler == null) return null;
            var data = new PointerEventData { position = screenPoint };
            Each<IPointerClickHandler>(handler, h => h.OnPointerClick(data));
            return handler;
        }

        // The mouse wheel turned by delta steps at a screen point: hover there, then OnScroll on the first object up
        // from the hit graphic that handles the wheel.
        public static void Scroll(Vector2 screenPoint, float delta)
        {
            GameObject handler = Chain(Hover(screenPoint)).Find(go => go.components.Exists(c => c is IScrollHandler && Takes(c)));
            var data = new PointerEventData { position = screenPoint, scrollDelta = new Vector2(0f, delta) };
            if (handler != null) Each<IScrollHandler>(handler, h => h.OnScroll(data));
        }

        // ---- text input ----

        static TMP_InputField Focused => TMP_InputField.Focused != null && TMP_InputField.Focused.isFocused ? TMP_InputField.Focused : null;
        // Types into the focused field one character at a time (onValueChanged for each). False when none is focused.
        public static bool TypeText(string text)
        {
            foreach (char ch in text)
            {
                TMP_InputField field = Focused;
                if (field == null) return false;
                field.text += ch;
            }
            return Focused != null;
        }
        // Enter in the focused field: it loses focus, then onSubmit with its text.
        public static bool Submit()
        {
            TMP_InputField field = Focused;
            if (field == null) return false;
            field.DeactivateInputField();
            field.onSubmit.Invoke(field.text);
            return true;
        }
    }
}
