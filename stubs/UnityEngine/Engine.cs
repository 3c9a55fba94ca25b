/*
 * Stand-in for the Unity engine's player loop and its clocks, input, application flags and debug
 * log. The host drives the loop: Engine.Step runs one frame (fixed steps, Start, Update, due
 * Invoke calls, LateUpdate) on every live behaviour, and Input.SetKey presses or releases a key.
 * Time here is the stepped time, so a run is the same however fast the machine is.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> roots = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<(MonoBehaviour Target, string Method, double At)> invokes = new List<(MonoBehaviour, string, double)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static double fixedBacklog;
        internal static int copying;

        /// <summary>A new asset root: a prefab that takes no messages until instantiated.</summary>
        public static GameObject Asset(string name)
        {
            var asset = new GameObject(name) { asset = true };
            return asset;
        }

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            fixedBacklog += deltaTime;
            while (fixedBacklog >= Time.fixedDeltaTime - 1e-9)
            {
                fixedBacklog -= Time.fixedDeltaTime;
                Time.BeginFixed();
                StartPending();
                Broadcast("FixedUpdate");
                Time.EndFixed();
            }
            StartPending();
            Broadcast("Update");
            RunInvokes();
            Broadcast("LateUpdate");
            Input.EndFrame();
        }

        /// <summary>Destroys every scene object but those kept with DontDestroyOnLoad.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject root in roots.ToArray())
                if (!root.asset && !root.persistent) Object.Destroy(root);
        }

        internal static IEnumerable<GameObject> Roots()
        {
            foreach (GameObject root in roots.ToArray())
                if (root && !root.asset) yield return root;
        }

        internal static void Track(GameObject root) { if (!roots.Contains(root)) roots.Add(root); }
        internal static void Untrack(GameObject root) => roots.Remove(root);
        internal static void Track(MonoBehaviour behaviour) => behaviours.Add(behaviour);
        internal static void Untrack(MonoBehaviour behaviour) { behaviours.Remove(behaviour); Cancel(behaviour); }

        internal static void Schedule(MonoBehaviour target, string method, float delay) =>
            invokes.Add((target, method, Time.timeAsDouble + delay));

        internal static void Cancel(MonoBehaviour target) => invokes.RemoveAll(entry => ReferenceEquals(entry.Target, target));

        private static void StartPending()
        {
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                if (behaviour.started || !behaviour || !behaviour.isActiveAndEnabled) continue;
                behaviour.started = true;
                Send(behaviour, "Start");
            }
        }

        private static void Broadcast(string message)
        {
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
                if (behaviour.started && behaviour && behaviour.isActiveAndEnabled) Send(behaviour, message);
        }

        private static void RunInvokes()
        {
            foreach (var entry in invokes.ToArray())
            {
                if (entry.At > Time.timeAsDouble) continue;
                invokes.Remove(entry);
                if (entry.Target && entry.Target.isActiveAndEnabled) Send(entry.Target, entry.Method);
            }
        }

        /// <summary>Calls a message method, public or private, declared anywhere in the type's hierarchy.
        /// An exception is logged and the loop goes on, as in the engine.</summary>
        internal static void Send(MonoBehaviour target, string message)
        {
            Type type = target.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type at = type; method is null && at != typeof(MonoBehaviour); at = at.BaseType)
                    method = at.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method is null) return;
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException);
            }
        }
    }

    public static class Time
    {
        private static double clock, unscaled, fixedClock;
        private static bool inFixed;

        public static float deltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => inFixed ? fixedClock : clock;
        public static float unscaledTime => (float)unscaled;
        public static double fixedTimeAsDouble => fixedClock;
        public static double realtimeSinceStartupAsDouble => unscaled;

        internal static void Advance(float delta)
        {
            deltaTime = delta;
            clock += delta;
            unscaled += delta;
            frameCount++;
        }

        internal static void BeginFixed()
        {
            fixedClock += fixedDeltaTime;
            inFixed = true;
        }

        internal static void EndFixed() => inFixed = false;
    }

    public static class Application
    {
        /// <summary>Set by the host when it runs headless, as a dedicated server does.</summary>
        public static bool isBatchMode { get; set; }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, Mouse0, Mouse1, Mouse2
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);

        /// <summary>The host presses or releases a key; a press shows in GetKeyDown for the next frame.</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down && held.Add(key)) pressed.Add(key);
            if (!down) held.Remove(key);
        }

        internal static void EndFrame() => pressed.Clear();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Unity warning] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[Unity error] " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("[Unity exception] " + exception);
    }
}
