// Stand-in for Unity's player loop and small engine services (Time, Input, Debug, Screen, Resources): a virtual clock, no real time; resources that the host's part placed.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// STAND-IN ONLY, not part of Unity: the host's part that the real engine does by itself.
    /// RunFrame runs one frame as the engine does (clock, pending Starts, fixed steps with FixedUpdate and a
    /// plain physics step, Update, LateUpdate, OnGUI); PressKey/HoldKey feed Input for the coming frames.
    /// </summary>
    public static class Engine
    {
        /// <summary>deltaTime of each frame.</summary>
        public static float FrameSeconds = 1f / 60f;

        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object obj, float at)> Doomed = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        /// <summary>The key is down (GetKeyDown and GetKey) in the next frame.</summary>
        public static void PressKey(KeyCode key) => Pressed.Add(key);

        /// <summary>GetKey answers true while the key is held.</summary>
        public static void HoldKey(KeyCode key, bool held)
        {
            if (held) Held.Add(key);
            else Held.Remove(key);
        }

        internal static bool IsHeld(KeyCode key) => Held.Contains(key) || Down.Contains(key);

        /// <summary>One frame, as the engine runs it.</summary>
        public static void RunFrame()
        {
            Time.frameCount++;
            Time.frameTime += FrameSeconds;
            Time.deltaTime = FrameSeconds;
            Down.Clear();
            Down.UnionWith(Pressed);
            Pressed.Clear();
            foreach (var d in Doomed.ToArray())
                if (d.at <= Time.time)
                {
                    Doomed.Remove(d);
                    Object.DestroyNow(d.obj);
                }
            foreach (MonoBehaviour b in Behaviours.ToArray()) if (b && b.isActiveAndEnabled) Start(b);
            while (Time.fixedTimeAsDouble + Time.fixedDeltaTime <= Time.frameTime + 1e-9)
            {
                Time.fixedTimeAsDouble += Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                Time.deltaTime = Time.fixedDeltaTime;
                try
                {
                    Pass("FixedUpdate");
                    Physics.Step(Time.fixedDeltaTime);
                }
                finally
                {
                    Time.inFixedTimeStep = false;
                    Time.deltaTime = FrameSeconds;
                }
            }
            Pass("Update");
            Pass("LateUpdate");
            GUI.Drawn.Clear();
            Event.current = new Event { type = EventType.Repaint };
            try { Pass("OnGUI"); }
            finally { Event.current = null; }
        }

        // Behaviours added during a pass join from the next one.
        private static void Pass(string message)
        {
            foreach (MonoBehaviour b in Behaviours.ToArray())
            {
                if (!b || !b.isActiveAndEnabled || Find(b.GetType(), message) == null) continue;
                Start(b);
                if (b && b.isActiveAndEnabled) Send(b, message);
            }
        }

        private static void Start(MonoBehaviour b)
        {
            if (b.started || !b.awoken) return;
            b.started = true;
            Send(b, "Start");
        }

        internal static void Register(MonoBehaviour b) => Behaviours.Add(b);

        internal static void Unregister(MonoBehaviour b)
        {
            if (b.awoken)
            {
                if (b.isActiveAndEnabled) Send(b, "OnDisable");
                Send(b, "OnDestroy");
            }
            Behaviours.Remove(b);
        }

        internal static void Awake(MonoBehaviour b)
        {
            if (b.awoken) return;
            b.awoken = true;
            Send(b, "Awake");
            if (b && b.isActiveAndEnabled) Send(b, "OnEnable");
        }

        internal static void DestroyLater(Object obj, float at) => Doomed.Add((obj, at));

        // Calls the parameterless message the behaviour's class (or a base class) declares, private ones
        // too; an exception is logged and the loop goes on, as in the engine.
        internal static void Send(MonoBehaviour b, string message)
        {
            MethodInfo m = Find(b.GetType(), message);
            if (m == null) return;
            try
            {
                m.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        private static MethodInfo Find(Type type, string message)
        {
            if (Messages.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            Messages[(type, message)] = found;
            return found;
        }
    }

    public static class Time
    {
        // The frame's clock; inside a fixed step time reads the fixed clock, as in the engine.
        internal static double frameTime;

        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => inFixedTimeStep ? fixedTimeAsDouble : frameTime;
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static double unscaledTimeAsDouble => inFixedTimeStep ? fixedTimeAsDouble : frameTime;
        public static float realtimeSinceStartup => (float)frameTime;
        public static double realtimeSinceStartupAsDouble => frameTime;
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => (float)fixedTimeAsDouble;
        public static double fixedTimeAsDouble { get; internal set; }
        public static double fixedUnscaledTimeAsDouble => fixedTimeAsDouble;
        public static int frameCount { get; internal set; }
        public static bool inFixedTimeStep { get; internal set; }
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => Engine.IsHeld(key);

        public static bool GetKeyDown(KeyCode key) => Engine.Down.Contains(key);
    }

    // Unity's key codes (same values).
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);

        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);

        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }

    public static class Screen
    {
        public static int width => 1920;

        public static int height => 1080;
    }

    // Nothing is ever loading: every operation is done when it is handed out.
    public class AsyncOperation
    {
        public bool isDone => true;
    }

    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    // Loads find what the host's part placed under a path (as the game ships its prefabs), else nothing.
    public static class Resources
    {
        private static readonly Dictionary<string, Object> Shipped = new Dictionary<string, Object>();

        /// <summary>STAND-IN ONLY, not part of Unity: ships the asset under the resource path.</summary>
        public static void Place(string path, Object asset) => Shipped[path] = asset;

        public static ResourceRequest LoadAsync<T>(string path) where T : Object =>
            new ResourceRequest { asset = path != null && Shipped.TryGetValue(path, out Object found) ? found as T : null };

        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }
}
