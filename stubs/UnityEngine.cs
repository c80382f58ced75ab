// Stand-in for the Unity engine (namespace UnityEngine), which no registry serves. It holds only the
// members that Belriro.Common calls, plus EngineHost: the frame driver that the host part (the
// example, the tests) calls in place of the game's player loop. Time is simulated.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        /// <summary>Destroys the object at the end of the current frame, as Unity does.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is not null) EngineHost.ScheduleDestroy(obj);
        }

        /// <summary>The stand-in has one scene that is never unloaded, so every object already lives on.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        private static bool IsDead(Object o) => o is null || o.destroyed;

        // Unity's "fake null": a destroyed object compares equal to null and is false as a bool.
        public static bool operator ==(Object a, Object b) => IsDead(a) && IsDead(b) || ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsDead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal double resumeAt;
        internal AsyncOperation waitingOn;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => EngineHost.StartCoroutine(this, routine);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            EngineHost.Register(this);
        }

        public bool activeInHierarchy => _active && !destroyed;

        public void SetActive(bool value) => _active = value;

        /// <summary>The first active object with this name, or null.</summary>
        public static GameObject Find(string name) => EngineHost.Find(name);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component and calls its Awake at once; an exception there is logged, as Unity does.</summary>
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, nonPublic: true);
            component.gameObject = this;
            lock (components) components.Add(component);
            EngineHost.Invoke(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            lock (components) return components.OfType<T>().FirstOrDefault(c => !c.destroyed);
        }
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        LinuxPlayer = 13
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceivedThreaded;

        public static string version => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0";

        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer :
            OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        /// <summary>True when the game's command line holds -batchmode; the host may set it.</summary>
        public static bool isBatchMode { get; set; } =
            Environment.GetCommandLineArgs().Contains("-batchmode", StringComparer.OrdinalIgnoreCase);

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            Console.WriteLine($"[Unity {type}] {condition}");
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }
    }

    public static class Debug
    {
        /// <summary>Logs with Unity's stack trace of the caller: "Type:Method (args) (at file:line)" a line.</summary>
        public static void LogError(object message)
        {
            var trace = new StringBuilder();
            foreach (var frame in new StackTrace(1, true).GetFrames())
            {
                var method = frame.GetMethod();
                if (method == null) continue;
                trace.Append(method.DeclaringType?.FullName).Append(':').Append(method.Name).Append(" (")
                     .Append(string.Join(",", method.GetParameters().Select(p => p.ParameterType.Name))).Append(')');
                if (frame.GetFileName() is { } file) trace.Append(" (at ").Append(file).Append(':').Append(frame.GetFileLineNumber()).Append(')');
                trace.Append('\n');
            }
            Application.RaiseLog(message?.ToString() ?? "Null", trace.ToString(), LogType.Error);
        }

        public static void LogException(Exception exception)
        {
            Application.RaiseLog($"{exception.GetType().Name}: {exception.Message}", exception.StackTrace ?? string.Empty, LogType.Exception);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    /// <summary>Immediate-mode GUI: each call is recorded for the frame (EngineHost.Drawn), nothing is rendered.</summary>
    public static class GUI
    {
        public static void Box(Rect position, string text) => EngineHost.Draw("Box", text);

        public static void Label(Rect position, string text) => EngineHost.Draw("Label", text);

        /// <summary>True in the frame in which the host pressed the button with this label.</summary>
        public static bool Button(Rect position, string text)
        {
            EngineHost.Draw("Button", text);
            return EngineHost.ConsumePress(text);
        }
    }

    /// <summary>Kept in a file beside the program, so a saved value outlives the process; unsaved values do not.</summary>
    public static class PlayerPrefs
    {
        private static readonly string FilePath = Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt");
        private static readonly Dictionary<string, string> Unsaved = new();
        private static readonly object Gate = new();

        public static int GetInt(string key, int defaultValue = 0) =>
            int.TryParse(Get(key), out var value) ? value : defaultValue;

        public static string GetString(string key, string defaultValue = "") => Get(key) ?? defaultValue;

        public static void SetInt(string key, int value) => SetString(key, value.ToString());

        public static void SetString(string key, string value)
        {
            lock (Gate) Unsaved[key] = value;
        }

        public static void Save()
        {
            lock (Gate)
            {
                var all = ReadFile();
                foreach (var pair in Unsaved) all[pair.Key] = pair.Value;
                Unsaved.Clear();
                File.WriteAllLines(FilePath, all.Select(p => p.Key + "\t" + p.Value));
            }
        }

        private static string Get(string key)
        {
            lock (Gate) return Unsaved.TryGetValue(key, out var value) || ReadFile().TryGetValue(key, out value) ? value : null;
        }

        private static Dictionary<string, string> ReadFile() =>
            File.Exists(FilePath)
                ? File.ReadAllLines(FilePath).Select(l => l.Split('\t', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1])
                : new Dictionary<string, string>();
    }

    /// <summary>
    /// The frame driver in place of Unity's player loop. Each Tick: Start for components that have not
    /// started, Update, coroutines, OnGUI, then the destroys asked for during the frame. An exception
    /// from a callback or coroutine is logged through Debug.LogException and the frame goes on.
    /// </summary>
    public static class EngineHost
    {
        private static readonly List<GameObject> Objects = new();
        private static readonly List<Coroutine> Coroutines = new();
        private static readonly List<Object> PendingDestroys = new();
        private static readonly List<string> DrawnThisFrame = new();
        private static string _pressedButton;
        private static string _lastDrawn = string.Empty;

        // Frames add up their seconds with rounding, so a wait is over within this much of its end.
        private const double TimeTolerance = 1e-6;

        /// <summary>Simulated seconds since the engine started.</summary>
        public static double time { get; private set; }

        /// <summary>What the GUI drew in the last frame, one "Kind: text" item a call.</summary>
        public static IReadOnlyList<string> Drawn { get; private set; } = Array.Empty<string>();

        /// <summary>Presses the GUI button with this label in the next frame that draws it.</summary>
        public static void PressButton(string label) => _pressedButton = label;

        public static void Tick(float deltaTime = 0.1f)
        {
            time += deltaTime;
            foreach (var behaviour in LiveBehaviours().Where(b => !b.started))
            {
                behaviour.started = true;
                Invoke(behaviour, "Start");
            }
            foreach (var behaviour in LiveBehaviours()) Invoke(behaviour, "Update");
            RunCoroutines();
            DrawnThisFrame.Clear();
            foreach (var behaviour in LiveBehaviours()) Invoke(behaviour, "OnGUI");
            Drawn = DrawnThisFrame.ToArray();
            _pressedButton = null;
            var drawn = string.Join(" | ", Drawn);
            if (drawn != _lastDrawn) Console.WriteLine("[GUI] " + (drawn.Length > 0 ? drawn : "(nothing drawn)"));
            _lastDrawn = drawn;
            EndOfFrameDestroys();
        }

        /// <summary>Destroys every object, as unloading the whole game would.</summary>
        public static void Reset()
        {
            lock (Objects) foreach (var go in Objects) Object.Destroy(go);
            EndOfFrameDestroys();
        }

        internal static void Register(GameObject go)
        {
            lock (Objects) Objects.Add(go);
        }

        internal static GameObject Find(string name)
        {
            lock (Objects) return Objects.FirstOrDefault(o => o.name == name && o.activeInHierarchy);
        }

        internal static void ScheduleDestroy(Object obj)
        {
            lock (PendingDestroys) PendingDestroys.Add(obj);
        }

        internal static void Draw(string kind, string text) => DrawnThisFrame.Add($"{kind}: {text}");

        internal static bool ConsumePress(string label)
        {
            if (_pressedButton != label) return false;
            _pressedButton = null;
            return true;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            // Like Unity, the routine runs at once up to its first yield.
            if (Step(coroutine)) lock (Coroutines) Coroutines.Add(coroutine);
            return coroutine;
        }

        /// <summary>Calls a component's message method (private ones too), the most derived one first.</summary>
        internal static void Invoke(Component component, string methodName)
        {
            for (var type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method == null) continue;
                try
                {
                    method.Invoke(component, null);
                }
                catch (TargetInvocationException ex)
                {
                    Debug.LogException(ex.InnerException ?? ex);
                }
                return;
            }
        }

        private static List<MonoBehaviour> LiveBehaviours()
        {
            lock (Objects)
                return Objects.Where(o => o.activeInHierarchy)
                    .SelectMany(o => { lock (o.components) return o.components.ToList(); })
                    .OfType<MonoBehaviour>().Where(b => !b.destroyed && b.enabled).ToList();
        }

        private static void RunCoroutines()
        {
            List<Coroutine> due;
            lock (Coroutines) due = Coroutines.ToList();
            foreach (var coroutine in due)
            {
                var ownerGone = coroutine.owner.destroyed || !coroutine.owner.gameObject.activeInHierarchy;
                if (!ownerGone && (time + TimeTolerance < coroutine.resumeAt || coroutine.waitingOn is { isDone: false })) continue;
                if (ownerGone || !Step(coroutine)) lock (Coroutines) Coroutines.Remove(coroutine);
            }
        }

        /// <summary>Runs the routine to its next yield; false once it has ended.</summary>
        private static bool Step(Coroutine coroutine)
        {
            try
            {
                if (!coroutine.routine.MoveNext()) return false;
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return false;
            }
            var current = coroutine.routine.Current;
            coroutine.resumeAt = current is WaitForSeconds wait ? time + wait.seconds : time;
            coroutine.waitingOn = current as AsyncOperation;
            return true;
        }

        private static void EndOfFrameDestroys()
        {
            List<Object> batch;
            lock (PendingDestroys)
            {
                batch = PendingDestroys.ToList();
                PendingDestroys.Clear();
            }
            foreach (var obj in batch)
            {
                if (obj.destroyed) continue;
                var components = obj is GameObject go ? go.components.ToList() : new List<Component> { (Component)obj };
                foreach (var component in components.Where(c => !c.destroyed))
                {
                    component.destroyed = true;
                    Invoke(component, "OnDestroy");
                }
                obj.destroyed = true;
                if (obj is GameObject) lock (Objects) Objects.Remove((GameObject)obj);
            }
        }
    }
}
