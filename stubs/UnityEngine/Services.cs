// Stand-in for the Unity engine: the host-side frame loop, input, time, screen, preferences, JSON and scenes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Not a Unity class: what the host (the example or a test) does in Unity's place. It runs
    /// frames, sets the screen size and feeds keys and the mouse.
    /// </summary>
    public static class EngineHost
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>(), keysHeld = new HashSet<KeyCode>();
        internal static Vector3 mousePosition;
        internal static bool mouseDown, mouseHeld, mouseUp;
        static readonly MainThreadContext context = new MainThreadContext();

        /// <summary>Makes the calling thread the main thread, whose await continuations run inside frames.</summary>
        public static void Install() => SynchronizationContext.SetSynchronizationContext(context);

        public static void RunFrame()
        {
            Install();
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (!b.started && !b.destroyed && b.isActiveAndEnabled) { b.started = true; b.Call("Start"); }
            foreach (string step in new[] { "Update", "LateUpdate" })
                foreach (MonoBehaviour b in behaviours.ToArray())
                    if (b.started && !b.destroyed && b.isActiveAndEnabled) b.Call(step);
            context.Drain();
            keysDown.Clear();
            mouseDown = mouseUp = false;
        }

        public static void SetScreenSize(int width, int height) { Screen.width = width; Screen.height = height; }

        public static void SetKeys(IEnumerable<KeyCode> pressed, IEnumerable<KeyCode> held)
        {
            keysDown.Clear(); keysDown.UnionWith(pressed);
            keysHeld.Clear(); keysHeld.UnionWith(held);
        }

        public static void SetMouse(Vector3 position, bool down, bool held, bool up)
        {
            mousePosition = position; mouseDown = down; mouseHeld = held; mouseUp = up;
        }

        public static void RegisterScene(string name, Action build) => scenes[name] = build;

        public static IEnumerable<GameObject> RootObjects => gameObjects.Where(g => g.transform.parent == null).ToList();
    }

    sealed class MainThreadContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
        public override void Send(SendOrPostCallback d, object state) => d(state);
        public override SynchronizationContext CreateCopy() => this;

        internal void Drain()
        {
            for (int n = queue.Count; n > 0 && queue.TryDequeue(out var work); n--) work.Item1(work.Item2);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    }

    public static class Input
    {
        public static Vector3 mousePosition => EngineHost.mousePosition;
        public static bool GetKey(KeyCode key) => EngineHost.keysHeld.Contains(key);
        public static bool GetKeyDown(KeyCode key) => EngineHost.keysDown.Contains(key);
        public static bool GetMouseButtonDown(int button) => button == 0 && EngineHost.mouseDown;
        public static bool GetMouseButton(int button) => button == 0 && EngineHost.mouseHeld;
        public static bool GetMouseButtonUp(int button) => button == 0 && EngineHost.mouseUp;
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// This stub reads a running clock on every call, so two reads in one frame differ. Unity
        /// keeps this value fixed for the whole frame.
        /// </summary>
        public static float unscaledTime => (float)clock.Elapsed.TotalSeconds;
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1024;
        public static int height { get; internal set; } = 1024;
    }

    public static class Application
    {
        public static bool isPlaying => true;
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "map-editor");
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        static string loadedFrom;

        static string File => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        static Dictionary<string, string> Values
        {
            get
            {
                if (values == null || loadedFrom != File)
                {
                    loadedFrom = File;
                    values = System.IO.File.Exists(File)
                        ? JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(File))
                        : new Dictionary<string, string>();
                }
                return values;
            }
        }

        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out string v) ? v : defaultValue;
        public static void SetString(string key, string value) => Values[key] = value;

        /// <summary>
        /// Values stay only in memory until Save here, while Unity also writes preferences to disk
        /// when the application quits.
        /// </summary>
        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(Values));
        }
    }

    public static class JsonUtility
    {
        /// <summary>
        /// System.Text.Json writes public properties as well as public fields, unlike Unity's
        /// JsonUtility, which writes only fields and includes private ones marked SerializeField.
        /// </summary>
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };
        public static string ToJson(object value) => JsonSerializer.Serialize(value, value.GetType(), options);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        static string active = "";

        public static Scene GetActiveScene() => new Scene { name = active };

        /// <summary>Destroys every root object, then runs the builder that the host registered under that name.</summary>
        public static void LoadScene(string sceneName)
        {
            // The new scene is built at once here, while Unity's LoadScene finishes loading in the
            // next frame.
            foreach (GameObject root in EngineHost.RootObjects) Object.Destroy(root);
            active = sceneName;
            EngineHost.scenes[sceneName]();
        }
    }
}
