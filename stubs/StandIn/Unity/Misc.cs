// Stands in for UnityEngine's Screen, Time, Input, KeyCode, Application and GUIUtility, and for
// UnityEngine.Events (UnityEvent, UnityAction). The host drives them through StandIn.Engine.
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
    // A fixed 1920x1080 screen.
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    // Advanced by StandIn.Engine.Frame; nothing slows the game clock here, so timeScale stays 1.
    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; } = 1f;
    }

    public enum KeyCode
    {
        /// <summary>
        /// Only these two keys, valued 0 and 1, unlike Unity's KeyCode, which lists many more keys
        /// at other values.
        /// </summary>
        RightShift, LeftShift
    }

    public static class Input
    {
        public static Vector3 mousePosition => Engine.MousePosition;
        public static bool GetKey(KeyCode key) { lock (Engine.HeldKeys) return Engine.HeldKeys.Contains(key); }
    }

    public static class Application
    {
        public static string temporaryCachePath => Engine.TemporaryCachePath;
    }

    public static class GUIUtility
    {
        /// <summary>
        /// A string kept in memory that starts empty, where Unity reads and writes the system
        /// clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() { foreach (UnityAction a in _calls.ToArray()) a(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in _calls.ToArray()) a(arg0); }
    }
}
