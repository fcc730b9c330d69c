// Stand-in for the Unity engine: GameObjects with components in a parent/child tree, the lifecycle calls Unity makes
// by name on the scripts, prefabs, Destroy, DontDestroyOnLoad, coroutines, and the frame loop that the example runs.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        // as in Unity, a destroyed object compares equal to null
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (a is null || a.destroyed) && (b is null || b.destroyed);
        public static bool operator !=(Object a, Object b) => !(a == b);

        // a GameObject goes at the end of the frame; an object that is not one, such as a clip, just goes
        public static void Destroy(Object obj)
        {
            // Only a GameObject waits for the end of the frame. Any other object, a component
            // included, is flagged destroyed at once and a component stays in its GameObject's
            // list. Unity defers every destruction to the end of the frame and removes the
            // component.
            if (obj is GameObject gameObject) Engine.destroying.Add(gameObject); else obj.destroyed = true;
        }

        // after t seconds of frames
        public static async void Destroy(Object obj, float t)
        {
            // The delay is wall-clock time through Task.Delay, not Unity's game time.
            await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(t));
            Destroy(obj);
        }

        /// <summary>
        /// This takes only a GameObject, so a component throws an InvalidCastException here. Unity
        /// accepts a component and keeps its GameObject.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => ((GameObject)target).kept = true;

        // a copy of a prefab, awoken before it is returned
        public static GameObject Instantiate(GameObject original, Transform parent = null)
        {
            GameObject copy = null;
            // Only an asset made by Engine.Prefab can be copied, because the copy is rebuilt by
            // its build function. Unity clones any object, scene objects included.
            Engine.Build(() => { copy = original.prefab(); copy.name = original.name + "(Clone)"; copy.transform.parent = parent; });
            return copy;
        }

        public static T[] FindObjectsByType<T>() =>
            Engine.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
        public static T FindFirstObjectByType<T>() => FindObjectsByType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Func<GameObject> prefab; // set on a prefab: builds a new copy
        internal bool kept;
        private bool active = true;

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Engine.objects.Add(this);
        }

        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) Engine.Activate(this, value);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            Engine.building?.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        /// <summary>
        /// Inactive children are searched too, whereas Unity's GetComponentInChildren without
        /// includeInactive skips them.
        /// </summary>
        public T GetComponentInChildren<T>() =>
            GetComponent<T>() ?? transform.children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        internal virtual string Shows => null; // what the component shows on the screen
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent
        {
            get => parentTransform;
            set { parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); }
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool awoken, started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { routine = routine, owner = this };
            // Whatever a step yields, whether null, WaitForEndOfFrame or anything else, the next
            // step runs in the next frame after Update. Unity instead waits on what is yielded.
            if (routine.MoveNext()) Engine.coroutines.Add(coroutine);
            return coroutine;
        }

        public void StopAllCoroutines() => Engine.coroutines.RemoveAll(c => c.owner == this);
    }

    public class ScriptableObject : Object { }
    public class Coroutine { internal IEnumerator routine; internal MonoBehaviour owner; }
    public class WaitForEndOfFrame { }

    // the player loop: the example builds scenes and prefabs through it, runs frames and reads the screen
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<GameObject> destroying = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static List<Component> building;
        private static readonly FrameContext context = new FrameContext();
        private static readonly Dictionary<(Type, string), MethodInfo> lifecycle = new Dictionary<(Type, string), MethodInfo>();

        public static bool Quitting { get; private set; }

        // a prefab asset: not in the scene; Instantiate builds each copy with build
        public static GameObject Prefab(string name, Func<GameObject> build)
        {
            GameObject asset = new GameObject(name) { prefab = build };
            objects.Remove(asset);
            return asset;
        }

        // builds objects, then wakes them as Unity does after loading: Awake and OnEnable for each active script
        internal static void Build(Action build)
        {
            List<Component> outer = building;
            building = new List<Component>();
            build();
            List<Component> built = building;
            building = outer;
            foreach (MonoBehaviour behaviour in built.OfType<MonoBehaviour>()) Wake(behaviour);
        }

        private static void Wake(MonoBehaviour behaviour)
        {
            if (behaviour.awoken || !behaviour.gameObject.activeInHierarchy) return;
            behaviour.awoken = true;
            Call(behaviour, "Awake");
            Call(behaviour, "OnEnable");
        }

        internal static void Activate(GameObject gameObject, bool active)
        {
            foreach (MonoBehaviour behaviour in Tree(gameObject, true).OfType<MonoBehaviour>().ToList())
            {
                if (active) { if (behaviour.awoken) Call(behaviour, "OnEnable"); else Wake(behaviour); }
                else if (behaviour.awoken) Call(behaviour, "OnDisable");
            }
        }

        // the components of a GameObject and its children; onlyActive skips the inactive children
        private static IEnumerable<Component> Tree(GameObject gameObject, bool onlyActive) =>
            gameObject.components.Concat(gameObject.transform.children.Where(c => !onlyActive || c.gameObject.activeSelf)
                .SelectMany(c => Tree(c.gameObject, onlyActive)));

        internal static void Call(Component component, string method)
        {
            Type type = component.GetType();
            if (!lifecycle.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; info == null && t != null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                lifecycle[(type, method)] = info;
            }
            try { info?.Invoke(component, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        private static void DestroyNow(GameObject gameObject)
        {
            if (gameObject.destroyed) return;
            if (gameObject.activeInHierarchy) Activate(gameObject, false);
            List<Component> all = Tree(gameObject, false).ToList();
            foreach (MonoBehaviour behaviour in all.OfType<MonoBehaviour>().Where(b => b.awoken)) Call(behaviour, "OnDestroy");
            foreach (Component component in all) { component.destroyed = true; component.gameObject.destroyed = true; objects.Remove(component.gameObject); }
            gameObject.transform.parent = null;
        }

        private static void DestroyPending()
        {
            foreach (GameObject gameObject in destroying.ToList()) DestroyNow(gameObject);
            destroying.Clear();
        }

        // unloads what is not kept and builds the named scene
        internal static void LoadScene(Action build)
        {
            foreach (GameObject root in objects.Where(g => g.transform.parent == null && !g.kept).ToList()) DestroyNow(root);
            Build(build);
        }

        // one frame: input, Start and Update, the example's input, async continuations, coroutines, then what was destroyed or loaded
        public static void Frame(Action input)
        {
            if (SynchronizationContext.Current != context) SynchronizationContext.SetSynchronizationContext(context);
            Keyboard.current.Update();
            foreach (MonoBehaviour behaviour in objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().ToList())
            {
                if (behaviour.destroyed || !behaviour.gameObject.activeInHierarchy) continue;
                if (!behaviour.started) { behaviour.started = true; Call(behaviour, "Start"); }
                // LateUpdate and FixedUpdate are never called, unlike in Unity.
                Call(behaviour, "Update");
            }
            input();
            context.Run();
            foreach (Coroutine coroutine in coroutines.ToList())
                if (coroutine.owner.destroyed || !coroutine.routine.MoveNext()) coroutines.Remove(coroutine);
            DestroyPending();
            if (SceneManager.pending != null) { SceneManager.Load(); DestroyPending(); }
            if (Application.quitting && !Quitting)
            {
                Quitting = true;
                foreach (MonoBehaviour behaviour in objects.SelectMany(g => g.components).OfType<MonoBehaviour>().ToList()) Call(behaviour, "OnApplicationQuit");
            }
        }

        // the screen: every active object by name, indented under its parent, with what it shows
        public static string Screen()
        {
            StringBuilder screen = new StringBuilder();
            foreach (GameObject root in objects.Where(g => g.transform.parent == null)) Draw(root, 0, screen);
            return screen.ToString();
        }

        private static void Draw(GameObject gameObject, int depth, StringBuilder screen)
        {
            if (!gameObject.activeSelf) return;
            screen.Append(' ', depth * 2).Append(gameObject.name);
            foreach (string shown in gameObject.components.Select(c => c.Shows).Where(s => s != null)) screen.Append(' ').Append(shown);
            screen.AppendLine();
            foreach (Transform child in gameObject.transform.children) Draw(child.gameObject, depth + 1, screen);
        }

        // runs the continuations of async game code on the main thread, as Unity does
        private class FrameContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            public void Run()
            {
                for (int n = queue.Count; n > 0 && queue.TryDequeue(out var item); n--)
                {
                    try { item.Item1(item.Item2); } catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }

    public static class Application
    {
        internal static bool quitting;
        /// <summary>
        /// This path is settable and "." by default here, whereas in Unity it is read-only and set
        /// per platform.
        /// </summary>
        public static string persistentDataPath { get; set; } = ".";
        public static void Quit() => quitting = true;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    // kept in a file in the player's data folder
    public static class PlayerPrefs
    {
        private static Dictionary<string, float> values;
        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        private static Dictionary<string, float> Values => values ??= File.Exists(FilePath)
            ? File.ReadAllLines(FilePath).Select(l => l.Split('=')).ToDictionary(p => p[0], p => float.Parse(p[1], CultureInfo.InvariantCulture))
            : new Dictionary<string, float>();

        public static float GetFloat(string key, float defaultValue) => Values.TryGetValue(key, out float value) ? value : defaultValue;

        public static void SetFloat(string key, float value)
        {
            // Every set rewrites the file at once. Unity keeps changes in memory until
            // PlayerPrefs.Save or quitting, and stores them in a platform location such as the
            // registry rather than a file in persistentDataPath.
            Values[key] = value;
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllLines(FilePath, Values.Select(p => p.Key + "=" + p.Value.ToString(CultureInfo.InvariantCulture)));
        }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static float Log10(float f) => (float)Math.Log10(f);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color red => new Color(1, 0, 0);
        public static Color green => new Color(0, 1, 0);
        public static Color cyan => new Color(0, 1, 1);

        /// <summary>
        /// This names the four colours above. Unity always prints RGBA values with three decimals.
        /// </summary>
        public override string ToString() =>
            Equals(white) ? "white" : Equals(red) ? "red" : Equals(green) ? "green" : Equals(cyan) ? "cyan" : $"RGBA({r}, {g}, {b}, {a})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture2D : Object
    {
        public int width, height;
        private byte[] data;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        public void LoadRawTextureData(byte[] data) => this.data = data;
        /// <summary>
        /// Apply does nothing here, whereas Unity uploads the pixels to the GPU. The constructor
        /// also ignores format and mipChain.
        /// </summary>
        public void Apply() { }
    }

    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Class)]
    public class CreateAssetMenuAttribute : Attribute { public string fileName { get; set; } public string menuName { get; set; } }
}
