// Stand-in for the Unity engine's runtime (UnityEngine, UnityEngine.SceneManagement): the player loop
// that a host calls one frame at a time, box physics with trigger contacts and raycasts, cameras,
// scene loading and PlayerPrefs kept in a plain file. Unity itself is not rebuilt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Subjects;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<(Object obj, float time)> destroys = new List<(Object, float)>();
        internal static bool loading;
        static readonly HashSet<(Collider, Collider)> contacts = new HashSet<(Collider, Collider)>();
        static float fixedTime;

        /// <summary>The clocks and frame sources that UniRx runs on; they outlive a scene load, as UniRx's dispatcher does.</summary>
        internal static readonly HistoricalScheduler gameClock = new HistoricalScheduler(), realClock = new HistoricalScheduler();
        internal static readonly Subject<long> update = new Subject<long>(), fixedUpdate = new Subject<long>();
        static long frame;

        /// <summary>Awake (once) and OnEnable for every script under root that is now active.</summary>
        internal static void Wake(GameObject root)
        {
            foreach (var mb in root.Tree(true).SelectMany(g => g.components.ToList()).OfType<MonoBehaviour>())
            {
                if (!mb.awoken) { mb.awoken = true; mb.Send("Awake"); }
                if (mb.enabled && mb.gameObject.activeInHierarchy) mb.Send("OnEnable");
            }
        }

        internal static void Sleep(GameObject root)
        {
            foreach (var c in root.Tree(true).SelectMany(g => g.components.ToList()))
            {
                if (c is MonoBehaviour mb && mb.enabled) mb.Send("OnDisable");
                c.onDisable.OnNext(Unit.Default);
            }
        }

        static void DestroyNow(Object obj)
        {
            if (!obj) return;
            var go = obj as GameObject;
            if (go == null)
            {
                var component = (Component)obj;
                component.gameObject.components.Remove(component);
                Remove(component);
                return;
            }
            if (go.activeInHierarchy) Sleep(go);
            foreach (var g in go.Tree(false).ToList())
            {
                foreach (var c in g.components.ToList()) Remove(c);
                g.destroyed = true;
                objects.Remove(g);
            }
            go.transform.SetParent(null);
        }

        static void Remove(Component c)
        {
            if (c is MonoBehaviour mb && mb.awoken) mb.Send("OnDestroy");
            c.destroyed = true;
            c.onDestroy.OnNext(Unit.Default);
        }

        /// <summary>Plays one frame of dt seconds of real time.</summary>
        public static void Frame(float dt)
        {
            if (Input.GetMouseButtonDown(0))
                foreach (var handler in Object.All<IPointerDownHandler>())
                    handler.OnPointerDown(new PointerEventData());
            foreach (var mb in Object.All<MonoBehaviour>().Where(b => b.enabled && !b.started))
            {
                mb.started = true;
                mb.Send("Start");
            }
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            while (Time.timeScale > 0 && fixedTime + Time.fixedDeltaTime <= Time.time)
            {
                fixedTime += Time.fixedDeltaTime;
                FixedStep();
            }
            foreach (var mb in Object.All<MonoBehaviour>().Where(b => b.enabled)) mb.Send("Update");
            update.OnNext(frame++);
            gameClock.AdvanceBy(TimeSpan.FromSeconds(Time.deltaTime));
            realClock.AdvanceBy(TimeSpan.FromSeconds(dt));
            foreach (var d in destroys.Where(d => d.time <= Time.time).ToList())
            {
                destroys.Remove(d);
                DestroyNow(d.obj);
            }
            Input.wasTouching = Input.touching;
            SceneManagement.SceneManager.LoadPending();
        }

        static void FixedStep()
        {
            foreach (var mb in Object.All<MonoBehaviour>().Where(b => b.enabled)) mb.Send("FixedUpdate");
            // Bodies here move only by their velocity each fixed step, with no gravity and no
            // push-back on contact; a Unity Rigidbody falls under gravity by default and is
            // stopped by other colliders.
            foreach (var rb in Object.All<Rigidbody>()) rb.transform.position += rb.velocity * Time.fixedDeltaTime;
            var colliders = Object.All<Collider>().Where(c => c.enabled).ToList();
            var touching = new List<(Collider, Collider)>();
            for (var i = 0; i < colliders.Count; i++)
                for (var j = i + 1; j < colliders.Count; j++)
                    if ((colliders[i].isTrigger || colliders[j].isTrigger) && colliders[i].bounds.Intersects(colliders[j].bounds))
                        touching.Add((colliders[i], colliders[j]));
            // Only OnTriggerEnter is sent in this stub; Unity also sends OnTriggerStay and
            // OnTriggerExit.
            var entered = touching.Where(p => !contacts.Contains(p)).ToList();
            contacts.Clear();
            contacts.UnionWith(touching);
            // Destroys wait for the frame's end, so both sides stay alive through both messages.
            foreach (var (a, b) in entered.Where(p => p.Item1 && p.Item2))
            {
                Send(a.gameObject, "OnTriggerEnter", b);
                Send(b.gameObject, "OnTriggerEnter", a);
            }
            fixedUpdate.OnNext(frame);
        }

        internal static void Send(GameObject go, string message, params object[] args)
        {
            foreach (var mb in go.components.OfType<MonoBehaviour>().ToList()) mb.Send(message, args);
        }

        /// <summary>What the editor does when it draws gizmos: OnDrawGizmos on every active script.</summary>
        public static void DrawGizmos()
        {
            foreach (var mb in Object.All<MonoBehaviour>()) mb.Send("OnDrawGizmos");
        }

        /// <summary>Empties the scene and builds another, then wakes it, as Unity loads a scene.</summary>
        internal static void Load(Action build)
        {
            foreach (var go in objects.Where(g => g.transform.parent == null).ToList()) DestroyNow(go);
            objects.Clear();
            destroys.Clear();
            contacts.Clear();
            Time.time = fixedTime = 0;
            loading = true;
            try { build?.Invoke(); }
            finally { loading = false; }
            foreach (var go in objects.Where(g => g.transform.parent == null && g.activeSelf).ToList()) Wake(go);
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
    }

    public class Collider : Behaviour
    {
        public bool isTrigger;
        public Vector3 center;
        public virtual Vector3 extents => Vector3.zero;
        public Bounds bounds => new Bounds(transform.position + center, extents * 2);
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        public override Vector3 extents => size / 2;
    }

    /// <summary>Kept as the box around the capsule; direction 0, 1, 2 is its x, y or z axis.</summary>
    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f, height = 2;
        public int direction = 1;
        public override Vector3 extents
        {
            get
            {
                var half = MathF.Max(height / 2, radius);
                return new Vector3(direction == 0 ? half : radius, direction == 1 ? half : radius, direction == 2 ? half : radius);
            }
        }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Ground" };
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        /// <summary>The nearest collider box along the ray within maxDistance, on a layer in layerMask.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = new RaycastHit { distance = maxDistance };
            foreach (var c in Object.All<Collider>().Where(c => c.enabled && ((1 << c.gameObject.layer) & layerMask) != 0))
            {
                var b = c.bounds;
                float near = 0, far = maxDistance;
                for (var axis = 0; axis < 3; axis++)
                {
                    var o = axis == 0 ? ray.origin.x : axis == 1 ? ray.origin.y : ray.origin.z;
                    var d = axis == 0 ? ray.direction.x : axis == 1 ? ray.direction.y : ray.direction.z;
                    var (lo, hi) = axis == 0 ? (b.min.x, b.max.x) : axis == 1 ? (b.min.y, b.max.y) : (b.min.z, b.max.z);
                    if (MathF.Abs(d) < 1e-8f) { if (o < lo || o > hi) far = -1; continue; }
                    var (t1, t2) = ((lo - o) / d, (hi - o) / d);
                    near = MathF.Max(near, MathF.Min(t1, t2));
                    far = MathF.Min(far, MathF.Max(t1, t2));
                }
                if (near <= far && near < hitInfo.distance)
                    hitInfo = new RaycastHit { distance = near, point = ray.origin + ray.direction * near, collider = c };
            }
            return hitInfo.collider != null;
        }
    }

    /// <summary>Orthographic: a screen point becomes a ray along the camera's forward.</summary>
    public class Camera : Behaviour
    {
        public float orthographicSize = 5;
        public static Camera main => Object.All<Camera>().FirstOrDefault(c => c.gameObject.tag == "MainCamera");

        /// <summary>
        /// Every camera here is orthographic, whereas a new Unity camera is perspective until it is
        /// set otherwise.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            var h = orthographicSize * 2;
            var w = h * Screen.width / Screen.height;
            var rot = transform.rotation;
            var origin = transform.position + rot * Vector3.right * (w * (pos.x / Screen.width - 0.5f)) + rot * Vector3.up * (h * (pos.y / Screen.height - 0.5f));
            return new Ray(origin, rot * Vector3.forward);
        }
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Prefs are kept in a text file beside the program, one key=value line each, and hold ints
        /// only, unlike Unity, which keeps them in platform storage and also stores floats and
        /// strings.
        /// </summary>
        static readonly string path = Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt");
        static readonly Dictionary<string, int> values = File.Exists(path)
            ? File.ReadAllLines(path).Select(l => l.Split('=')).ToDictionary(p => p[0], p => int.Parse(p[1]))
            : new Dictionary<string, int>();

        static void Write() => File.WriteAllLines(path, values.Select(p => $"{p.Key}={p.Value}"));
        public static bool HasKey(string key) => values.ContainsKey(key);
        public static int GetInt(string key, int defaultValue = 0) => values.TryGetValue(key, out var v) ? v : defaultValue;
        /// <summary>
        /// Each change is written to the file at once; Unity writes prefs to disk on
        /// PlayerPrefs.Save or when the application quits.
        /// </summary>
        public static void SetInt(string key, int value) { values[key] = value; Write(); }
        public static void DeleteKey(string key) { values.Remove(key); Write(); }
        public static void DeleteAll() { values.Clear(); Write(); }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Registered by the host: what builds each scene index. One that is missing loads empty.</summary>
        public static readonly Dictionary<int, Action> scenes = new Dictionary<int, Action>();
        static int? pending;

        public static void LoadScene(int index) => pending = index;

        internal static void LoadPending()
        {
            if (pending is not int index) return;
            pending = null;
            Console.WriteLine($"scene: load {index}");
            scenes.TryGetValue(index, out var build);
            PlayerLoop.Load(build);
        }
    }
}
