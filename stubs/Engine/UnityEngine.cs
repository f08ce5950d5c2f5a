// Stand-in for the Unity engine (UnityEngine.dll): only the members the launcher's scripts call, plus
// PlayerLoop, which does the engine's part: it loads a scene, then each frame runs Start, Update,
// the coroutines and LateUpdate, as the engine would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name;

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b) { return ReferenceEquals(Live(a), Live(b)); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        static Object Live(Object o) { return ReferenceEquals(o, null) || o.destroyed ? null : o; }

        // Copies a GameObject with its children and components; references inside the copy point at the copies.
        public static Object Instantiate(Object original)
        {
            var map = new Dictionary<Object, Object>();
            // Only a GameObject or a Component can be copied here; any other Object fails the
            // cast. Unity's Instantiate also clones assets such as ScriptableObjects.
            var source = original as GameObject ?? ((Component)original).gameObject;
            Copy(source, null, map);
            var copies = map.Values.OfType<Component>().Where(c => !(c is Transform)).ToList();
            foreach (var copy in copies)
                for (var type = copy.GetType(); type != null; type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var value = field.GetValue(copy) as Object;
                        Object mapped;
                        if (!ReferenceEquals(value, null) && map.TryGetValue(value, out mapped))
                            field.SetValue(copy, mapped);
                    }
            foreach (var copy in copies)
                PlayerLoop.Add(copy);
            return map[original];
        }

        static void Copy(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.parent = parent;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localScale = source.transform.localScale;
            copy.SetActive(source.activeSelf);
            // MemberwiseClone copies every field, private or not, and leaves arrays, lists and
            // other non-Object references shared with the original. Unity copies only serialized
            // fields and gives the copy its own arrays.
            foreach (var component in source.components.Where(c => !(c is Transform)))
                map[component] = copy.Attach((Component)component.MemberwiseClone());
            foreach (var child in source.transform.children)
                Copy(child.gameObject, copy.transform, map);
        }

        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        readonly Transform _transform;

        public GameObject(string name)
        {
            this.name = name;
            activeSelf = true;
            _transform = (Transform)Attach(new Transform());
        }

        public Transform transform { get { return _transform; } }
        public bool activeSelf { get; private set; }
        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable is sent, and PlayerLoop still calls
        /// Update and LateUpdate on the components, which Unity skips for inactive objects.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = (T)Attach(new T());
            PlayerLoop.Add(component);
            return component;
        }

        internal Component Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : class { return components.OfType<T>().FirstOrDefault(); }

        public T GetComponentInChildren<T>() where T : class
        {
            // Inactive children are searched too. Unity's GetComponentInChildren, called without
            // includeInactive, skips inactive GameObjects.
            return GetComponent<T>() ?? transform.children.Select(t => t.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
        }

        // Calls the named method, public or not, on every component of this object.
        public void SendMessage(string methodName)
        {
            // A name that no component has is ignored silently, while Unity logs an error by
            // default when nothing receives the message. Methods that take a parameter are never
            // found.
            foreach (var component in components.ToArray())
                PlayerLoop.Call(component, methodName);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner.transform; } }
        public Camera camera { get { return GetComponent<Camera>(); } }
        public T GetComponent<T>() where T : class { return owner.GetComponent<T>(); }
        public T GetComponentInChildren<T>() where T : class { return owner.GetComponentInChildren<T>(); }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        public void StartCoroutine(IEnumerator routine) { PlayerLoop.StartCoroutine(this, routine); }
        public void StopAllCoroutines() { PlayerLoop.StopCoroutines(this); }
    }

    public class ScriptableObject : Object { }

    public class Transform : Component
    {
        Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get { return _parent; }
            set
            {
                // The local position is kept, so the world position moves with the new parent.
                // Unity's parent setter keeps the world position instead, and it also applies
                // parent rotation and scale, which are ignored here.
                if (_parent != null) _parent.children.Remove(this);
                _parent = value;
                if (value != null) value.children.Add(this);
            }
        }

        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.position + localPosition; }
            set { localPosition = _parent == null ? value : value - _parent.position; }
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 one { get { return new Vector3(1, 1, 1); } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public static bool operator ==(Rect a, Rect b) { return a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height; }
        public static bool operator !=(Rect a, Rect b) { return !(a == b); }
        public override bool Equals(object other) { return other is Rect && this == (Rect)other; }
        public override int GetHashCode() { return x.GetHashCode() ^ y.GetHashCode() ^ width.GetHashCode() ^ height.GetHashCode(); }
    }

    public class Camera : Behaviour
    {
        public Rect rect = new Rect(0, 0, 1, 1);
        public float orthographicSize = 1;

        /// <summary>
        /// Any live camera counts here; Unity returns the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main { get { return PlayerLoop.live.OfType<Camera>().FirstOrDefault(c => !c.destroyed); } }

        // Orthographic projection: the camera's viewport shows orthographicSize world units above and below its position.
        public Vector3 WorldToScreenPoint(Vector3 point)
        {
            float pixelWidth = rect.width * Screen.width, pixelHeight = rect.height * Screen.height;
            // Always projects as an unrotated orthographic camera. For example, a 1024x768 screen
            // with a full rect and size 1 gives halfWidth 1.333, and the camera's own position
            // maps to (512, 384).
            float halfHeight = orthographicSize, halfWidth = orthographicSize * pixelWidth / pixelHeight;
            var offset = point - transform.position;
            return new Vector3(rect.x * Screen.width + (offset.x + halfWidth) / (2 * halfWidth) * pixelWidth,
                rect.y * Screen.height + (offset.y + halfHeight) / (2 * halfHeight) * pixelHeight, offset.z);
        }
    }

    public static class Screen
    {
        public static int width = 1024, height = 768;
        /// <summary>
        /// Takes effect at once; Unity applies a resolution change when the current frame ends.
        /// </summary>
        public static void SetResolution(int newWidth, int newHeight, bool fullscreen) { width = newWidth; height = newHeight; }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) { Application.Log(message, LogType.Log); }
        public static void LogWarning(object message) { Application.Log(message, LogType.Warning); }
        public static void LogError(object message) { Application.Log(message, LogType.Error); }
        public static void LogException(Exception exception) { Application.Log(exception.GetType().Name + ": " + exception.Message, LogType.Exception, exception.StackTrace); }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        static LogCallback _logCallback;
        public static readonly List<string> openedURLs = new List<string>();

        public static bool isEditor { get { return false; } }

        // The project's Assets folder: the nearest one above the program's folder, else in the current one.
        public static string dataPath
        {
            get
            {
                for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                    if (Directory.Exists(Path.Combine(dir.FullName, "Assets")))
                        return Path.Combine(dir.FullName, "Assets");
                return Path.GetFullPath("Assets");
            }
        }

        public static void RegisterLogCallback(LogCallback handler) { _logCallback = handler; }

        public static void OpenURL(string url)
        {
            lock (openedURLs) openedURLs.Add(url);
            // Nothing is opened: the url is only recorded and printed, where Unity hands it to the
            // system browser.
            Console.WriteLine("OpenURL: " + url);
        }

        internal static void Log(object message, LogType type, string stackTrace = "")
        {
            string text = message == null ? "Null" : message.ToString();
            (type == LogType.Log ? Console.Out : Console.Error).WriteLine(type == LogType.Log ? text : type + ": " + text);
            var handler = _logCallback;
            if (handler != null) handler(text, stackTrace, type);
        }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; private set; }
    }

    public static class Resources
    {
        // Reads Assets/Resources/NAME.txt as a TextAsset; null when it is not there.
        public static Object Load(string path)
        {
            string file = Path.Combine(Application.dataPath, "Resources", path + ".txt");
            // Only .txt files load, and always as a TextAsset; Unity loads any asset type built
            // from a Resources folder.
            return File.Exists(file) ? new TextAsset(File.ReadAllText(file)) : null;
        }
    }

    // Kept as key=value lines in PlayerPrefs.txt in the folder the player runs in.
    public static class PlayerPrefs
    {
        const string FileName = "PlayerPrefs.txt";

        /// <summary>
        /// Every read parses the file again, and SetString rewrites the file at once. Unity keeps
        /// prefs in memory and writes them on quit or on PlayerPrefs.Save.
        /// </summary>
        static Dictionary<string, string> Load()
        {
            var prefs = new Dictionary<string, string>();
            if (File.Exists(FileName))
                foreach (var line in File.ReadAllLines(FileName).Where(l => l.Contains("=")))
                    prefs[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
            return prefs;
        }

        public static bool HasKey(string key) { return Load().ContainsKey(key); }

        public static string GetString(string key, string defaultValue = "")
        {
            string value;
            return Load().TryGetValue(key, out value) ? value : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            var prefs = Load();
            prefs[key] = value;
            File.WriteAllLines(FileName, prefs.Select(p => p.Key + "=" + p.Value));
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    // An HTTP GET that runs in the background; a coroutine that yields it waits until it is done.
    public class WWW : IDisposable
    {
        HttpWebRequest _request;
        volatile bool _done;
        long _length, _received;
        byte[] _bytes;

        public WWW(string url)
        {
            this.url = url;
            new Thread(Download) { IsBackground = true }.Start();
        }

        public string url { get; private set; }
        public string error { get; private set; }
        public bool isDone { get { return _done; } }
        public float progress { get { return _done ? 1 : _length > 0 ? (float)Interlocked.Read(ref _received) / _length : 0; } }
        public byte[] bytes { get { return _bytes ?? new byte[0]; } }
        public string text { get { return Encoding.UTF8.GetString(bytes); } }

        void Download()
        {
            try
            {
                _request = (HttpWebRequest)WebRequest.Create(url);
                using (var response = _request.GetResponse())
                using (var stream = response.GetResponseStream())
                {
                    _length = response.ContentLength;
                    var buffer = new MemoryStream();
                    var chunk = new byte[16384];
                    int read;
                    while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        buffer.Write(chunk, 0, read);
                        Interlocked.Add(ref _received, read);
                    }
                    _bytes = buffer.ToArray();
                }
            }
            catch (WebException e)
            {
                var response = e.Response as HttpWebResponse;
                error = error ?? (response != null ? (int)response.StatusCode + " " + response.StatusDescription : e.Message);
            }
            catch (Exception e)
            {
                error = error ?? e.Message;
            }
            _done = true;
        }

        // Aborts a download that is still running; it ends with an error.
        public void Dispose()
        {
            if (_done) return;
            error = "Aborted";
            if (_request != null) _request.Abort();
            _done = true;
        }
    }

    // An ICMP echo sent in the background; isDone turns true when the answer arrives.
    public sealed class Ping
    {
        volatile bool _done;

        public Ping(string address)
        {
            new Thread(() =>
            {
                try { _done = new System.Net.NetworkInformation.Ping().Send(IPAddress.Parse(address), 5000).Status == IPStatus.Success; }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public bool isDone { get { return _done; } }
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture2D : Texture
    {
        public byte[] data;

        /// <summary>
        /// The format and mipmap arguments are ignored, and no pixels are allocated; only the size
        /// is stored.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipmap) { this.width = width; this.height = height; }

        // Keeps the encoded image and takes its size from a PNG header.
        public bool LoadImage(byte[] bytes)
        {
            // Only a PNG header is accepted, so a JPEG, which Unity loads, gives false here. The
            // size is taken from the IHDR chunk, and the pixels are never decoded.
            if (bytes.Length < 24 || Encoding.ASCII.GetString(bytes, 12, 4) != "IHDR") return false;
            data = bytes;
            width = (bytes[16] << 24) | (bytes[17] << 16) | (bytes[18] << 8) | bytes[19];
            height = (bytes[20] << 24) | (bytes[21] << 16) | (bytes[22] << 8) | bytes[23];
            return true;
        }
    }

    public sealed class ExecuteInEditMode : Attribute { }

    public sealed class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName) { }
    }

    /// <summary>
    /// These attributes do nothing here. In Unity, RequireComponent makes AddComponent add the
    /// required component as well.
    /// </summary>
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent) { }
    }

    // The engine's part: scene loading, frames and coroutines. Not an engine API; the start and the tests drive it.
    public static class PlayerLoop
    {
        class Routine
        {
            public MonoBehaviour owner;
            public readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
            public object waitFor;
            public float until;
            public int frame;
        }

        internal static readonly List<Component> live = new List<Component>();
        static readonly List<Component> starting = new List<Component>();
        static readonly List<Routine> routines = new List<Routine>();
        static List<Component> _loading;
        static int _frame;

        // Builds a scene: Awake runs once everything in it is made and its fields are set.
        public static void LoadScene(Action build)
        {
            _loading = new List<Component>();
            build();
            var loaded = _loading;
            _loading = null;
            loaded.ForEach(Add);
        }

        // Destroys every object, as loading another scene does.
        public static void Clear()
        {
            foreach (var component in live)
                component.destroyed = component.owner.destroyed = true;
            live.Clear();
            starting.Clear();
            routines.Clear();
        }

        internal static void Add(Component component)
        {
            if (_loading != null)
            {
                _loading.Add(component);
                return;
            }
            live.Add(component);
            starting.Add(component);
            Call(component, "Awake");
        }

        internal static object Call(Component component, string methodName)
        {
            for (var type = component.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { return method.Invoke(component, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                return null;
            }
            return null;
        }

        public static void Update(float deltaTime)
        {
            _frame++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (var component in starting.ToArray())
            {
                starting.Remove(component);
                var routine = Call(component, "Start") as IEnumerator;
                if (routine != null) StartCoroutine((MonoBehaviour)component, routine);
            }
            foreach (var component in live.ToArray()) Call(component, "Update");
            foreach (var routine in routines.ToArray())
                if (routine.frame < _frame) Step(routine);
            foreach (var component in live.ToArray()) Call(component, "LateUpdate");
        }

        // Runs frames in real time until the condition holds; false when the time ran out first.
        public static bool Run(Func<bool> until, double seconds)
        {
            var watch = Stopwatch.StartNew();
            double last = 0;
            while (!until())
            {
                if (watch.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(10);
                double now = watch.Elapsed.TotalSeconds;
                Update((float)(now - last));
                last = now;
            }
            return true;
        }

        internal static void StartCoroutine(MonoBehaviour owner, IEnumerator enumerator)
        {
            var routine = new Routine { owner = owner, frame = _frame };
            routine.stack.Push(enumerator);
            routines.Add(routine);
            Step(routine);
        }

        internal static void StopCoroutines(MonoBehaviour owner) { routines.RemoveAll(r => r.owner == owner); }

        // Runs a coroutine to its next yield: null waits a frame, WaitForSeconds its time, a WWW until it is
        // done, and a nested IEnumerator runs to its end first.
        static void Step(Routine routine)
        {
            var www = routine.waitFor as WWW;
            if ((www != null && !www.isDone) || (routine.waitFor is WaitForSeconds && Time.time < routine.until)) return;
            routine.waitFor = null;
            // A coroutine ends here only when it is stopped or its owner is destroyed. Unity also
            // ends it when the owner's GameObject is deactivated.
            while (routine.stack.Count > 0 && routines.Contains(routine) && !routine.owner.destroyed)
            {
                var top = routine.stack.Peek();
                try
                {
                    if (!top.MoveNext())
                    {
                        routine.stack.Pop();
                        continue;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    break;
                }
                var nested = top.Current as IEnumerator;
                if (nested != null)
                {
                    routine.stack.Push(nested);
                    continue;
                }
                routine.waitFor = top.Current;
                var wait = top.Current as WaitForSeconds;
                if (wait != null) routine.until = Time.time + wait.seconds;
                return;
            }
            routines.Remove(routine);
        }
    }
}
