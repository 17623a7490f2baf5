// Stand-in for the Unity engine (UnityEngine): plain objects, components, messages, coroutines and
// a frame loop that the host steps. Nothing is drawn and no layout is computed. Not Unity itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool _dying;
        private bool _destroyed;

        public string name { get; set; }

        /// <summary>Acts at once; a destroyed object compares equal to null.</summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj) || obj._dying) return;
            // Unity waits until the end of the current frame to destroy; here the children and
            // components are torn down and OnDestroy is sent before Destroy returns.
            obj._dying = true;
            obj.OnDestroyed();
            obj._destroyed = true;
        }

        internal virtual void OnDestroyed() { }

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj._destroyed;

        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object obj) => !IsNull(obj);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        /// <summary>A RectTransform among the types becomes the transform; the others are added in order.</summary>
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = (Transform)Attach(Array.Find(types, t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform));
            All.Add(this);
            foreach (Type type in types)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        internal bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable is sent and running coroutines are kept,
        /// whereas Unity stops the coroutines of a deactivated object.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // Awake is sent even when the object is inactive, and no OnEnable follows; Unity holds
            // Awake back until the object is first active.
            Component component = Attach(type);
            component.Send("Awake");
            return component;
        }

        public T GetComponent<T>() => (T)(object)components.Find(c => c is T && c);

        private Component Attach(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        internal override void OnDestroyed()
        {
            for (int i = transform.childCount - 1; i >= 0; i--) Destroy(transform.GetChild(i).gameObject);
            foreach (Component component in components.ToArray()) Destroy(component);
            transform.SetParent(null, false);
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>Calls a message method, private ones included, through reflection as Unity does.</summary>
        internal void Send(string message)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, flags, null, Type.EmptyTypes, null);
                if (method == null) continue;
                method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }

        internal override void OnDestroyed()
        {
            Send("OnDestroy");
            gameObject.components.Remove(this);
        }
    }

    public sealed class Coroutine { }

    public class MonoBehaviour : Component
    {
        internal readonly List<IEnumerator> routines = new List<IEnumerator>();
        internal bool started;

        /// <summary>Runs to the first yield now; the frame loop steps it after that.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) routines.Add(routine);
            return new Coroutine();
        }

        public void StopAllCoroutines() => routines.Clear();

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            routines.Clear();
        }
    }

    /// <summary>Host: the frame loop.</summary>
    public static class Frames
    {
        /// <summary>Each frame advances the clock, calls Start (once) and Update, then steps every coroutine once.</summary>
        public static void Step(int count = 1)
        {
            for (int frame = 0; frame < count; frame++)
            {
                Time.unscaledTime += Time.unscaledDeltaTime;
                foreach (MonoBehaviour behaviour in LiveBehaviours())
                {
                    if (!behaviour.started) { behaviour.started = true; behaviour.Send("Start"); }
                    if (behaviour) behaviour.Send("Update");
                }
                // Every yield waits exactly one frame, whatever is yielded, so a WaitForSeconds or
                // similar object does not delay the routine as it does in Unity.
                foreach (MonoBehaviour behaviour in LiveBehaviours())
                    foreach (IEnumerator routine in behaviour.routines.ToArray())
                        if (behaviour && behaviour.routines.Contains(routine) && !routine.MoveNext())
                            behaviour.routines.Remove(routine);
            }
        }

        /// <summary>Destroys every GameObject, as unloading the scene does.</summary>
        public static void DestroyAll()
        {
            foreach (GameObject obj in GameObject.All.ToArray()) Object.Destroy(obj);
        }

        private static List<MonoBehaviour> LiveBehaviours()
        {
            List<MonoBehaviour> live = new List<MonoBehaviour>();
            foreach (GameObject obj in GameObject.All.ToArray())
                if (obj && obj.activeInHierarchy)
                    foreach (Component component in obj.components)
                        if (component is MonoBehaviour behaviour) live.Add(behaviour);
            return live;
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; set; }
        /// <summary>Host: the length of one frame.</summary>
        public static float unscaledDeltaTime { get; set; } = 0.02f;
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();

        public Transform parent { get; private set; }
        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
        }

        public void SetAsFirstSibling()
        {
            if (parent == null) return;
            parent._children.Remove(this);
            parent._children.Insert(0, this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
        /// <summary>
        /// The rect is sizeDelta placed at 0, 0; Unity derives it from the anchors, the parent's
        /// size and the pivot, so stretched anchors or a non-zero pivot give other values.
        /// </summary>
        public Rect rect => new Rect(0f, 0f, sizeDelta.x, sizeDelta.y);
    }

    public class CanvasGroup : Component
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true, interactable = true;
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0f, 0f);

        public static Vector2 Lerp(Vector2 a, Vector2 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        /// <summary>Halves round to the even integer, as Unity rounds.</summary>
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }

    public static class ColorUtility
    {
        /// <summary>Reads #RGB, #RRGGBB and #RRGGBBAA; anything else is refused.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            // Colour names such as red and the four-digit #RGBA form are refused here, though
            // Unity accepts both.
            if (string.IsNullOrEmpty(htmlString) || htmlString[0] != '#') return false;
            string hex = htmlString.Substring(1);
            if (hex.Length == 3) hex = new string(new[] { hex[0], hex[0], hex[1], hex[1], hex[2], hex[2] });
            if (hex.Length == 6) hex += "FF";
            if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v))
                return false;
            color = new Color((v >> 24) / 255f, ((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }

    public class Texture2D : Object
    {
        private readonly Color[] _pixels;

        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;

        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Only the texture is kept; the rect, pivot and pixels per unit that Unity stores on the
        /// sprite are dropped.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture };
    }
}
