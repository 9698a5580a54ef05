// Stand-in for the Unity engine, not the engine itself: a live scene of GameObjects and components,
// transform and quaternion maths, Resources, coroutines stepped by a frame driver, scene loads and
// quit. It holds the members that the plug-in calls and what a host needs to play the engine's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// The live scene objects, those kept by DontDestroyOnLoad among them; prefabs held as
        /// resources are not here.
        /// </summary>
        internal static readonly List<GameObject> scene = new List<GameObject>();

        public virtual string name { get; set; }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            scene.SelectMany(go => go.components.Prepend<Object>(go)).OfType<T>().ToArray();

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = new GameObject(original.name + "(Clone)");
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (Component component in original.components.Where(c => !(c is Transform)))
            {
                copy.Attach((Component)component.MemberwiseClone());
            }
            return copy;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            (target as GameObject ?? ((Component)target).gameObject).kept = true;
        }

        /// <summary>
        /// Calls an engine message such as Update on every component in the scene that has it.
        /// </summary>
        internal static void SendToScene(string message)
        {
            foreach (Component component in scene.SelectMany(go => go.components).ToList())
            {
                component.Send(message);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;

        /// <summary>
        /// A new object joins the loaded scene.
        /// </summary>
        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            scene.Add(this);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new() => Attach(new T());

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// As the engine does, a new component gets its Awake, then its OnEnable.
        /// </summary>
        internal T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            component.Send("Awake");
            component.Send("OnEnable");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>() =>
            gameObject.components.OfType<T>()
                .Concat(transform.children.SelectMany(child => child.GetComponentsInChildren<T>())).ToArray();

        /// <summary>
        /// Calls the message method (Awake, Update, ...) where this component has one, private or not.
        /// </summary>
        internal void Send(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null)?.Invoke(this, null);
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// The coroutine runs to its first yield at once; the frame driver resumes it.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            if (coroutine.Step())
            {
                Coroutine.running.Add(coroutine);
            }
            return coroutine;
        }
    }

    /// <summary>
    /// A yield of null waits a frame, WaitForSeconds waits game time, and a yielded IEnumerator runs
    /// nested to its end. It ends with its object's removal from the scene.
    /// </summary>
    public sealed class Coroutine
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly MonoBehaviour owner;
        internal float resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        /// <summary>
        /// Runs to the next yield, and answers false once the coroutine has ended.
        /// </summary>
        internal bool Step()
        {
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext())
                {
                    stack.Pop();
                }
                else if (top.Current is IEnumerator nested)
                {
                    stack.Push(nested);
                }
                else
                {
                    resumeAt = Time.time + ((top.Current as WaitForSeconds)?.seconds ?? 0f);
                    return true;
                }
            }
            return false;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }

        internal static float time { get; private set; }

        /// <summary>
        /// The frame driver, the stand-in's one member with no engine counterpart: it runs frames of
        /// the given length for the given game time. Each frame calls Update on the live behaviours,
        /// then resumes the coroutines that were due when it began (half a frame absorbs float drift).
        /// </summary>
        public static void Advance(float seconds, float frame = 0.1f)
        {
            for (float end = time + seconds - frame / 2; time < end;)
            {
                deltaTime = frame;
                time += frame;
                List<Coroutine> due = Coroutine.running.Where(c => c.resumeAt <= time + frame / 2).ToList();
                Object.SendToScene("Update");
                foreach (Coroutine coroutine in due)
                {
                    if (!Object.scene.Contains(coroutine.owner.gameObject) || !coroutine.Step())
                    {
                        Coroutine.running.Remove(coroutine);
                    }
                }
            }
        }
    }

    public static class Application
    {
        public static void Quit() => Object.SendToScene("OnApplicationQuit");
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        /// <summary>
        /// The host's part (the engine reads its Resources folders): the prefab becomes an asset under
        /// the path and leaves the scene.
        /// </summary>
        public static void Register(string path, GameObject prefab)
        {
            Object.scene.Remove(prefab);
            assets[path] = prefab;
        }

        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out Object asset) ? asset as T : null;

        /// <summary>
        /// The assets right in the folder, not those in its sub-folders.
        /// </summary>
        public static T[] LoadAll<T>(string path) where T : Object =>
            assets.Where(pair => pair.Key.StartsWith(path + "/") && pair.Key.IndexOf('/', path.Length + 1) < 0)
                .Select(pair => pair.Value).OfType<T>().ToArray();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        /// <summary>
        /// World position and rotation; a child keeps its own when its parent moves.
        /// </summary>
        public Vector3 position { get; set; }

        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public Vector3 TransformPoint(Vector3 point) => position + rotation * point;

        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);
    }

    /// <summary>
    /// A box: its bounds are the given size around its object's position.
    /// </summary>
    public class Collider : Component
    {
        public Vector3 size;

        public Bounds bounds => new Bounds(transform.position, size);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;

        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object other) => other is Vector3 v && this == v;

        public override int GetHashCode() => (x, y, z).GetHashCode();

        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return MathF.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }

        internal static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        /// <summary>
        /// Rotates the point: v + w t + u x t, where u is the vector part and t = 2 u x v.
        /// </summary>
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2}, {3})", x, y, z, w);
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        private Vector3 min => center - size * 0.5f;

        private Vector3 max => center + size * 0.5f;

        public void Encapsulate(Bounds bounds)
        {
            Vector3 low = new Vector3(MathF.Min(min.x, bounds.min.x), MathF.Min(min.y, bounds.min.y), MathF.Min(min.z, bounds.min.z));
            Vector3 high = new Vector3(MathF.Max(max.x, bounds.max.x), MathF.Max(max.y, bounds.max.y), MathF.Max(max.z, bounds.max.z));
            center = (low + high) * 0.5f;
            size = high - low;
        }

        public bool Contains(Vector3 point) =>
            point.x >= min.x && point.x <= max.x && point.y >= min.y && point.y <= max.y && point.z >= min.z && point.z <= max.z;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
    }

    public enum LoadSceneMode
    {
        Single
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>
        /// Destroys the scene objects that DontDestroyOnLoad did not keep (with their children), then
        /// raises sceneLoaded.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            Object.scene.RemoveAll(go => !Kept(go.transform));
            sceneLoaded?.Invoke(new Scene(), LoadSceneMode.Single);
        }

        private static bool Kept(Transform transform) =>
            transform.gameObject.kept || (transform.parent != null && Kept(transform.parent));
    }
}
