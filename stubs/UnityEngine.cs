// Stand-in for the Unity engine (UnityEngine): objects, game objects, components, transforms, time,
// input and the frame loop that the example host drives. Written from the plugin's calls; it does
// no rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        static int nextId;
        readonly int id = ++nextId;
        bool destroyed;
        string objectName = "";
        public Object() { live.Add(this); }
        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public int GetInstanceID() => id;
        // A destroyed object is false and equals null, as in the engine.
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => (a || b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => id;
        public override string ToString() => name;
        /// <summary>
        /// The object goes at once, with its children and their OnDestroy calls; Unity waits until
        /// the end of the frame, so there the object still answers true until then.
        /// </summary>
        public static void Destroy(Object target) { if (target) target.Release(); }
        internal virtual void Release() { destroyed = true; live.Remove(this); }
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();
        bool active = true;
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = Array.IndexOf(types, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }
        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable is called, and a component added while
        /// inactive never gets Awake, which Unity runs when the object first becomes active.
        /// </summary>
        public void SetActive(bool value) => active = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy) Frames.Call(component, "Awake");
            return component;
        }
        void Attach(Component component) { component.gameObject = this; components.Add(component); }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        /// <summary>This object's components, then those of its children; an inactive child is
        /// skipped unless includeInactive is set.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
            => components.OfType<T>().Concat(transform.children.Where(c => includeInactive || c.gameObject.activeSelf)
                .SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t; t = t.parent) { T found = t.gameObject.GetComponent<T>(); if (found != null) return found; }
            return default;
        }
        /// <summary>
        /// Only the exact name is compared, the earliest created object first; Unity also reads a
        /// name containing '/' as a path down the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        internal override void Release()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Release();
            foreach (Component component in components.ToArray()) { if (component is MonoBehaviour) Frames.Call(component, "OnDestroy"); component.Release(); }
            transform.SetParent(null);
            base.Release();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public class Behaviour : Component { public bool enabled { get; set; } = true; }
    public class MonoBehaviour : Behaviour { }
    public class ScriptableObject : Object { }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Transform parent { get => parentTransform; set => SetParent(value); }
        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            parentTransform?.children.Remove(this);
            parentTransform = value;
            value?.children.Add(this);
        }
        public Vector3 localScale { get; set; } = Vector3.one;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100, 100), offsetMin, offsetMax;
        /// <summary>
        /// The size is sizeDelta alone here; Unity adds the parent's size for stretched anchors, so
        /// anchors (0,0) to (1,1) with sizeDelta (0,0) in a 400 by 300 parent give 400 by 300 there
        /// and 0 by 0 here.
        /// </summary>
        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 operator *(Vector3 v, float f) => new Vector3(v.x * f, v.y * f, v.z * f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color black => new Color(0, 0, 0);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 size => new Vector2(width, height);
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    public static class Time
    {
        public static float unscaledTime => (float)Frames.Clock;
        public static double unscaledTimeAsDouble => Frames.Clock;
        /// <summary>
        /// Only the frame clock here, moved by Run, not by real time.
        /// </summary>
        public static float realtimeSinceStartup => (float)Frames.Clock;
    }

    public enum KeyCode { None = 0, Escape = 27, UpArrow = 273, DownArrow = 274, F8 = 289 }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Frames.IsPressed(key);
    }

    public static class Application
    {
        public static void OpenURL(string url) => Console.WriteLine("Application.OpenURL: " + url);
        public static void Quit() => Frames.QuitRequested = true;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray();
    }

    public enum TextureFormat { RGBA32 }
    public sealed class Texture2D : Object
    {
        Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { pixels = new Color[width * height]; }
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public void Apply() { }
    }
    public sealed class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
    }
    public sealed class Font : Object { }

    public enum RenderMode { ScreenSpaceOverlay }
    public enum TextAnchor { UpperLeft, MiddleLeft }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode; public int sortingOrder;
        // An overlay canvas covers the stand-in screen of 1920 by 1080.
        void Awake() { if (transform is RectTransform rect) rect.sizeDelta = new Vector2(1920, 1080); }
    }

    /// <summary>
    /// The stand-in's frame loop, driven by the host: each Run advances the clock, steps running
    /// coroutines, calls Update on every live, enabled behaviour and then forgets the keys pressed
    /// for that frame.
    /// </summary>
    public static class Frames
    {
        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        static readonly List<IEnumerator> coroutines = new List<IEnumerator>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        public static double Clock { get; private set; }
        public static bool QuitRequested { get; internal set; }
        internal static bool IsPressed(KeyCode key) => pressed.Contains(key);
        public static void Press(KeyCode key) => pressed.Add(key);
        /// <summary>
        /// The first step runs at once, as in Unity, but each later Run takes one step whatever was
        /// yielded, so a WaitForSeconds is not waited for.
        /// </summary>
        public static void StartCoroutine(IEnumerator routine) { if (routine.MoveNext()) coroutines.Add(routine); }
        public static void Run(double seconds)
        {
            Clock += seconds;
            foreach (IEnumerator routine in coroutines.ToArray()) if (!Guard(routine.MoveNext)) coroutines.Remove(routine);
            // Only Update is sent and coroutines step before it; Unity sends Start and LateUpdate
            // as well and resumes coroutines that yielded null after Update.
            foreach (Behaviour behaviour in Object.live.OfType<Behaviour>().ToArray())
                if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy) Call(behaviour, "Update");
            pressed.Clear();
        }
        internal static void Call(object target, string method)
        {
            // Each type's message method is looked up once, since Update is called every frame.
            if (!methods.TryGetValue((target.GetType(), method), out MethodInfo info))
                methods[(target.GetType(), method)] = info = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (info != null) Guard(() => { info.Invoke(target, null); return true; });
        }
        // As in the engine, an exception in one behaviour is logged and the frame goes on.
        static bool Guard(Func<bool> step)
        {
            try { return step(); }
            catch (Exception e) { Console.WriteLine("Exception: " + (e.InnerException ?? e).Message); return false; }
        }
        /// <summary>Destroys every object and restarts the clock, for a new run in the same process.</summary>
        public static void Reset()
        {
            foreach (GameObject root in Object.live.OfType<GameObject>().Where(g => !g.transform.parent).ToArray()) Object.Destroy(root);
            foreach (Object rest in Object.live.ToArray()) Object.Destroy(rest);
            coroutines.Clear(); pressed.Clear(); Clock = 0; QuitRequested = false;
        }
    }
}
