// Stand-in for the game engine (UnityEngine): the value types, objects, components, time, input and
// a frame driver that the host calls in place of the engine's player loop. Plain code, no rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new Vector3(1f, 1f, 1f);
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    /// <summary>Keeps only the scale and translation parts, which is all the GUI uses.</summary>
    public struct Matrix4x4
    {
        public float m00, m11, m03, m13;

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) =>
            new Matrix4x4 { m00 = s.x, m11 = s.y, m03 = pos.x, m13 = pos.y };

        public static Matrix4x4 identity => TRS(Vector3.zero, Quaternion.identity, Vector3.one);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
        public override string ToString() => $"({x:0}, {y:0}, {width:0}x{height:0})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Time
    {
        public static int frameCount;
        public static float unscaledTime;
        public static float deltaTime = 1f / 60f;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible = true;
        public static CursorLockMode lockState;
    }

    public enum KeyCode
    {
        None, Escape, Return, Space, Tab, E, F, G, I, M, Q, R, T,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public enum HideFlags { None, HideAndDontSave = 61 }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, UpperRight, MiddleLeft, MiddleCenter }
    public enum FindObjectsSortMode { None, InstanceID }

    /// <summary>Keys pressed by the host: GetKeyDown is true on the pressed frame only.</summary>
    public static class Input
    {
        static readonly Dictionary<KeyCode, int> PressedFrame = new Dictionary<KeyCode, int>();

        /// <summary>Presses a key for the next frame (host side).</summary>
        public static void Press(KeyCode key) => PressedFrame[key] = Time.frameCount + 1;

        public static bool GetKeyDown(KeyCode key) =>
            PressedFrame.TryGetValue(key, out int frame) && frame == Time.frameCount;
    }

    /// <summary>
    /// Unlike Unity, which overloads == so that a destroyed object compares equal to null, this
    /// stub uses plain reference equality: a destroyed object stays non-null.
    /// </summary>
    public class Object
    {
        /// <summary>Objects in the scene; prefabs and destroyed objects are not in it.</summary>
        internal static readonly List<Object> Live = new List<Object>();
        static readonly HashSet<Object> Kept = new HashSet<Object>();

        public string name;
        public HideFlags hideFlags;

        public static T Instantiate<T>(T original) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            T copy = (T)original.Copy(map);
            foreach (Object clone in map.Values)
            {
                // References inside the copied hierarchy point at their copies.
                for (Type type = clone.GetType(); type != typeof(Object); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(clone) is Object target && map.TryGetValue(target, out Object mapped))
                            field.SetValue(clone, mapped);
                Live.Add(clone);
            }
            copy.name = original.name + "(Clone)";
            return copy;
        }

        internal virtual Object Copy(Dictionary<Object, Object> map) => map[this] = (Object)MemberwiseClone();

        /// <summary>
        /// Unity delays the actual destruction until after the current Update loop. This stub
        /// destroys immediately and calls OnDestroy inside the call.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (Component component in go.Components.ToArray())
                    Destroy(component);
                foreach (GameObject child in go.Children.ToArray())
                    Destroy(child);
            }
            else if (obj is Component component && Live.Contains(component))
            {
                component.gameObject.Components.Remove(component);
                Engine.Call(component, "OnDestroy");
            }
            Live.Remove(obj);
        }

        /// <summary>Keeps the object (and what it holds) when a new world is loaded.</summary>
        public static void DontDestroyOnLoad(Object obj) => Kept.Add(obj);

        /// <summary>Destroys every scene object but the kept ones, as loading a new scene does.</summary>
        internal static void UnloadScene()
        {
            foreach (GameObject go in Live.OfType<GameObject>().ToArray())
                if (!Kept.Contains(go) && go.parent == null)
                    Destroy(go);
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            Live.OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
    }

    public class GameObject : Object
    {
        internal List<Component> Components = new List<Component>();
        internal List<GameObject> Children = new List<GameObject>();
        internal GameObject parent;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            Live.Add(this);
        }

        /// <summary>
        /// Unity also calls OnEnable here and calls Start before the object's first Update. This
        /// stub calls only Awake, and Engine never calls Start.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            Live.Add(component);
            Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored, because this stub has no inactive objects.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            Components.OfType<T>().Concat(Children.SelectMany(c => c.GetComponentsInChildren<T>(includeInactive))).ToArray();

        /// <summary>Adds a child object (world building).</summary>
        public GameObject AddChild(string childName)
        {
            var child = new GameObject(childName) { parent = this };
            Children.Add(child);
            return child;
        }

        /// <summary>Takes this hierarchy out of the scene, so it serves as a prefab.</summary>
        public GameObject AsPrefab()
        {
            Live.Remove(this);
            Live.RemoveAll(o => o is Component c && c.gameObject == this);
            Children.ForEach(c => c.AsPrefab());
            return this;
        }

        internal override Object Copy(Dictionary<Object, Object> map)
        {
            var copy = (GameObject)base.Copy(map);
            copy.Components = Components.Select(c => (Component)c.Copy(map)).ToList();
            copy.Children = Children.Select(c => (GameObject)c.Copy(map)).ToList();
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Texture2D : Object
    {
        public int width { get; }
        public int height { get; }
        readonly Color[] _pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4);
        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        /// <summary>
        /// Apply has an empty body here, whereas Unity uploads the pixels to the graphics card.
        /// </summary>
        public void Apply() { }
    }

    /// <summary>Icons are blank placeholders.</summary>
    public class Sprite : Object
    {
        public Texture2D texture { get; } = new Texture2D(64, 64);
        public Rect textureRect => new Rect(0f, 0f, 64f, 64f);
    }

    /// <summary>
    /// The host's frame driver: advances time, calls Update then LateUpdate on every live behaviour,
    /// then OnGUI once for each queued mouse event and once for Repaint.
    /// </summary>
    public static class Engine
    {
        static readonly Queue<Event> Events = new Queue<Event>();
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Controls drawn by the last Repaint, in drawing order.</summary>
        public static readonly List<GUI.Drawn> Drawn = new List<GUI.Drawn>();

        public static void Queue(EventType type, Vector2 mousePosition, Vector2 delta = default) =>
            Events.Enqueue(new Event { type = type, mousePosition = mousePosition, delta = delta });

        /// <summary>
        /// Unity's Time.deltaTime changes from frame to frame. Here every frame advances time by
        /// the same fixed 1/60 second.
        /// </summary>
        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Time.frameCount++;
                Time.unscaledTime += Time.deltaTime;
                CallAll("Update");
                CallAll("LateUpdate");
                while (Events.Count > 0)
                    Gui(Events.Dequeue());
                Drawn.Clear();
                Gui(new Event { type = EventType.Repaint });
            }
        }

        /// <summary>
        /// Unity sends a Layout event to OnGUI before each other event. This stub sends only the
        /// queued mouse events and one Repaint per frame.
        /// </summary>
        static void Gui(Event e)
        {
            Event.current = e;
            GUI.BeginFrame();
            CallAll("OnGUI");
        }

        static void CallAll(string method)
        {
            foreach (MonoBehaviour behaviour in Object.Live.OfType<MonoBehaviour>().ToArray())
                if (Object.Live.Contains(behaviour))
                    Call(behaviour, method);
        }

        internal static void Call(Component component, string method)
        {
            Type type = component.GetType();
            if (!Methods.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; info == null && t != null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = info;
            }
            try
            {
                info?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                // The engine logs an exception thrown by a behaviour and goes on with the frame.
                System.Console.WriteLine(e.InnerException);
            }
        }
    }
}
