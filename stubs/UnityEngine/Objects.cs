// Stand-in for the engine's object model (UnityEngine): objects, game objects, components, transforms, the
// MonoBehaviour life cycle, time, input, layers, tags and logging. It runs frames when its host asks; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Object
    {
        [NonSerialized] internal bool destroyed;
        internal static readonly List<Object> Live = new List<Object>();

        public Object() { Live.Add(this); }

        public virtual string name { get; set; } = "";

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Destroys the object at the end of the current frame.</summary>
        public static void Destroy(Object obj) { if (obj) Engine.PendingDestroy.Add(obj); }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) DestroyTree(go);
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.destroyed = true;
        }

        static void DestroyTree(GameObject go)
        {
            foreach (var child in go.transform.children.ToArray()) DestroyTree(child.gameObject);
            go.transform.parentTransform?.children.Remove(go.transform);
            go.destroyed = true;
            foreach (var c in go.components.ToArray()) go.RemoveComponent(c, force: true);
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
            => Live.OfType<T>().Where(o => o && (o is GameObject g ? g.activeInHierarchy : o is Component c && c.gameObject.activeInHierarchy)).ToArray();

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return Clone(go) as T;
            if (original is Component c) return Clone(c.gameObject, c) as T;
            // Other kinds of object, such as scriptable objects, are rejected here with an
            // exception, while Unity's Instantiate copies those too.
            throw new ArgumentException("The stand-in instantiates game objects and components only.");
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = Instantiate(original);
            var t = copy is GameObject g ? g.transform : ((Component)(Object)copy).transform;
            t.localPosition = position;
            t.localRotation = rotation;
            return copy;
        }

        /// <summary>Copies the whole hierarchy, then points every reference that leads inside it at its copy.</summary>
        static Object Clone(GameObject original, Component wanted = null)
        {
            var map = new Dictionary<Object, Object>();
            var root = CopyTree(original, null, map);
            root.name = original.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
            Engine.Activate(root);
            return wanted ? map[wanted] : root;
        }

        static GameObject CopyTree(GameObject from, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(from.name) { layer = from.layer, activeSelfField = from.activeSelf, tagField = from.tagField };
            map[from] = go;
            map[from.transform] = go.transform;
            if (parent) { go.transform.parentTransform = parent; parent.children.Add(go.transform); }
            foreach (var c in from.components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.owner = go;
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in from.transform.children) CopyTree(child.gameObject, go.transform, map);
            return go;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            // This walk copies every instance field not marked NonSerialized, private ones
            // included, from the component's own type up to Object. Unity's Instantiate copies
            // only serialized fields (public ones or those marked SerializeField), so private
            // state carries over into a copy here but not in Unity.
            for (var type = from.GetType(); type != typeof(Object); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NonSerializedAttribute), false)) f.SetValue(to, Remap(f.GetValue(from), map));
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o: return map.TryGetValue(o, out var copy) ? copy : o;
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Remap(arr.GetValue(i), map), i);
                    return arr;
                case IList list when value.GetType().IsGenericType:
                    var copyList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) copyList.Add(Remap(item, map));
                    return copyList;
                // Any other value is shared as it is, so an instance of a serializable class held
                // in a field ends up referenced by both original and copy. Unity serializes such
                // fields and gives the copy its own instance.
                default: return value;
            }
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type: scene objects, prefabs and assets alike.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            Object.Live.RemoveAll(o => o.destroyed);
            return Object.Live.OfType<T>().ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfField = true;
        internal string tagField = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform { owner = this };
            components.Add(t);
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => activeSelfField && (transform.parentTransform == null || transform.parentTransform.gameObject.activeInHierarchy);

        public string tag
        {
            get => tagField;
            set
            {
                if (!Engine.Tags.Contains(value)) throw new UnityException("Tag: " + value + " is not defined.");
                tagField = value;
            }
        }

        public void SetActive(bool value)
        {
            activeSelfField = value;
            if (value) Engine.Activate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            if (activeInHierarchy && c is MonoBehaviour mb) Engine.Awaken(mb);
            return c;
        }

        internal void RemoveComponent(Component c, bool force = false)
        {
            // Destroying a Transform on its own is silently ignored here; Unity refuses it too,
            // but logs an error.
            if (c is Transform && !force) return;
            components.Remove(c);
            c.destroyed = true;
            if (c is MonoBehaviour mb && mb.awoken) Engine.Call(mb, "OnDestroy");
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        /// <summary>
        /// Every ancestor is searched whether its game object is active or not. Unity's
        /// GetComponentInParent without includeInactive skips inactive game objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parentTransform)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, list, includeInactive);
            return list.ToArray();
        }

        static void Collect<T>(GameObject go, List<T> list, bool includeInactive)
        {
            if (!includeInactive && !go.activeSelf) return;
            list.AddRange(go.GetComponents<T>());
            foreach (var child in go.transform.children) Collect(child.gameObject, list, includeInactive);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started;
    }

    public sealed class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Only a direct child with exactly this name is matched. Unity's Find also takes a
        /// slash-separated path down through grandchildren.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            // Only the world position is kept. Unity's SetParent with worldPositionStays also
            // keeps world rotation and scale, which here stay local and so change with the new
            // parent.
            if (worldPositionStays) position = world;
            Engine.Activate(gameObject);
        }

        public Vector3 position
        {
            get => TransformPoint(Vector3.zero);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;

        public Vector3 TransformPoint(Vector3 p)
        {
            var inParent = localRotation * Vector3.Scale(localScale, p) + localPosition;
            return parentTransform == null ? inParent : parentTransform.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = parentTransform == null ? p : parentTransform.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    }

    public static class Time
    {
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, Mouse0 = 323, Mouse1, Mouse2,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        /// <summary>
        /// Both checks read the keys handed to the current RunFrame, so a key counts as pressed and
        /// held for that one frame only. In Unity, GetKeyDown is true just on the frame of the
        /// press, while GetKey stays true as long as the key is held.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKey(KeyCode key) => Down.Contains(key);
    }

    public static class Debug
    {
        public static void Log(object message) => Write("Info   ", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error  ", message);

        static void Write(string level, object message)
        {
            System.Console.WriteLine("[" + level + ":Unity Log] " + message);
            System.Console.Out.Flush();
        }
    }

    public static class LayerMask
    {
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "character", "piece", "terrain", "item", "", "", "Default_small", "piece_nonsolid" };

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
    }

    public static class SystemInfo
    {
        /// <summary>Null on a dedicated server, which the host sets before it loads the plug-in.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.OpenGLCore;
    }

    /// <summary>Stand-in only: what the engine does between frames, called by the host and the tests.</summary>
    public static class Engine
    {
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly HashSet<string> Tags = new HashSet<string> { "Untagged", "Respawn", "Finish", "EditorOnly", "MainCamera", "Player", "GameController" };
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Adds a tag, as the game's project settings define it.</summary>
        public static void DefineTag(string tag) => Tags.Add(tag);

        /// <summary>Runs one frame: time advances, then Start, Update, LateUpdate and the deferred destroys.
        /// The keys given are down for this frame only.</summary>
        public static void RunFrame(float deltaTime = 1f / 30f, params KeyCode[] keys)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.timeAsDouble += deltaTime;
            Input.Down.Clear();
            Input.Down.UnionWith(keys);
            Behaviours.RemoveAll(b => b.destroyed);
            var running = Behaviours.Where(b => b.enabled && b.gameObject.activeInHierarchy).ToArray();
            foreach (var b in running)
                if (!b.started && !b.destroyed) { b.started = true; Call(b, "Start"); }
            foreach (var b in running) if (Running(b)) Call(b, "Update");
            foreach (var b in running) if (Running(b)) Call(b, "LateUpdate");
            Input.Down.Clear();
            var pending = PendingDestroy.ToArray();
            PendingDestroy.Clear();
            foreach (var o in pending) Object.DestroyImmediate(o);
        }

        /// <summary>Runs frames of the given length until the given time has passed.</summary>
        public static void Run(float seconds, float deltaTime = 1f / 30f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += deltaTime) RunFrame(deltaTime);
        }

        static bool Running(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        internal static void Activate(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var mb in go.GetComponents<MonoBehaviour>()) Awaken(mb);
            foreach (var child in go.transform.children.ToArray()) Activate(child.gameObject);
        }

        internal static void Awaken(MonoBehaviour mb)
        {
            if (mb.awoken || mb.destroyed) return;
            mb.awoken = true;
            Behaviours.Add(mb);
            Call(mb, "Awake");
        }

        internal static void Call(MonoBehaviour mb, string method)
        {
            var key = (mb.GetType(), method);
            if (!Methods.TryGetValue(key, out var m))
            {
                for (var t = mb.GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = m;
            }
            try { m?.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, OpenGLCore = 17 }
}
