// Stand-in for the Unity engine (UnityEngine), plain: no rendering, no sound device. It keeps
// GameObjects with their components, runs frames (Engine.RunFrame: Awake, Start, Update, deferred
// Destroy, OnDestroy), treats destroyed objects as null the way Unity's == does, and lays out
// RectTransforms in screen pixels of a 1920 x 1080 overlay canvas for mouse hits.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new();
        static readonly List<Object> PendingDestroy = new();
        internal bool destroyed;

        public Object() { Live.Add(this); }

        public virtual string name { get; set; }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj) { if (!IsNull(obj)) PendingDestroy.Add(obj); }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) obj.DestroyNow(); }

        internal virtual void DestroyNow() { destroyed = true; Live.Remove(this); }

        internal static void FlushDestroyed()
        {
            var pending = PendingDestroy.ToArray();
            PendingDestroy.Clear();
            foreach (var obj in pending) DestroyImmediate(obj);
        }

        public static T FindObjectOfType<T>() where T : Object =>
            Live.OfType<T>().FirstOrDefault(o => !(o is Component c) || c.gameObject.activeInHierarchy);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This only sets the flag. Unity sends Awake the first time an inactive object is
        /// activated; here Awake waits for the next Engine.RunFrame. No OnEnable or OnDisable is
        /// sent.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new()
        {
            if (typeof(T) == typeof(RectTransform) && transform is RectTransform existing) return existing as T;
            var component = new T();
            if (component is RectTransform rect)
            {
                // Unity replaces the Transform and keeps its place in the hierarchy.
                var old = transform;
                rect._parent = old._parent;
                if (old._parent != null) old._parent.children[old._parent.children.IndexOf(old)] = rect;
                rect.children.AddRange(old.children);
                foreach (var child in rect.children) child._parent = rect;
                Live.Remove(old);
                old.destroyed = true;
                rect.gameObject = this;
                components[0] = rect;
                return component;
            }
            if (component.NeedsRect && !(transform is RectTransform)) AddComponent<RectTransform>();
            Attach(component);
            return component;
        }

        void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.CallAwake();
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            var self = transform;
            foreach (var component in components.ToArray()) if (!component.destroyed) component.DestroyNow();
            foreach (var child in self.children.ToArray()) DestroyImmediate(child.gameObject);
            self._parent?.children.Remove(self);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        internal virtual bool NeedsRect => false;

        internal override void DestroyNow()
        {
            base.DestroyNow();
            if (!gameObject.destroyed) gameObject.components.Remove(this);
            OnDestroyed();
        }

        internal virtual void OnDestroyed() { }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
        internal bool awoken, started;

        internal void CallAwake()
        {
            awoken = true;
            Send("Awake");
        }

        // Unity finds its messages by name, whatever their access.
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var type = GetType(); method == null && type != null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException ex) { Console.WriteLine($"[Exception] {GetType().Name}.{message}: {ex.InnerException}"); }
        }

        internal override void OnDestroyed() { if (awoken) Send("OnDestroy"); }
    }

    /// <summary>The player loop: what Unity runs once a frame. Called by the host and the tests.</summary>
    public static class Engine
    {
        public const float ScreenWidth = 1920f, ScreenHeight = 1080f;

        /// <summary>
        /// Each frame sends only Awake, Start and Update. Unity's player loop also sends OnEnable,
        /// FixedUpdate and LateUpdate, which nothing here calls.
        /// </summary>
        public static void RunFrame()
        {
            Time.time += Time.deltaTime;
            foreach (var behaviour in Object.Live.OfType<MonoBehaviour>().ToArray())
            {
                if (behaviour.destroyed || !behaviour.gameObject.activeInHierarchy) continue;
                if (!behaviour.awoken) behaviour.CallAwake();
                if (!behaviour.started && !behaviour.destroyed) { behaviour.started = true; behaviour.Send("Start"); }
                if (!behaviour.destroyed) behaviour.Send("Update");
            }
            Object.FlushDestroyed();
            InputSystem.InputState.EndFrame();
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> children = new();
        public Vector3 localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent => _parent;

        /// <summary>
        /// worldPositionStays is ignored here. When it is true, Unity adjusts the local values so
        /// the world position stays the same.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
        }

        /// <summary>
        /// Only a direct child's exact name matches. Unity's Transform.Find also accepts
        /// '/'-separated paths down the hierarchy.
        /// </summary>
        public Transform Find(string name) => children.FirstOrDefault(c => !c.destroyed && c.name == name);
        public IEnumerator GetEnumerator() => children.Where(c => !c.destroyed).ToList().GetEnumerator();
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetSiblingIndex(int index)
        {
            _parent.children.Remove(this);
            _parent.children.Insert(index, this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new(0.5f, 0.5f), anchorMax = new(0.5f, 0.5f), pivot = new(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var shift = value - offsetMin;
                sizeDelta -= shift;
                anchoredPosition += Vector2.Scale(shift, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var shift = value - offsetMax;
                sizeDelta += shift;
                anchoredPosition += Vector2.Scale(shift, pivot);
            }
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in screen pixels.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = ScreenRect();
            corners[0] = new Vector3(r.x, r.y, 0f);
            corners[1] = new Vector3(r.x, r.y + r.height, 0f);
            corners[2] = new Vector3(r.x + r.width, r.y + r.height, 0f);
            corners[3] = new Vector3(r.x + r.width, r.y, 0f);
        }

        Rect ScreenRect()
        {
            var screen = new Rect(0f, 0f, Engine.ScreenWidth, Engine.ScreenHeight);
            if (GetComponent<Canvas>() != null) return screen;
            var p = parent is RectTransform parentRect ? parentRect.ScreenRect() : screen;
            var min = new Vector2(p.x + anchorMin.x * p.width, p.y + anchorMin.y * p.height);
            var max = new Vector2(p.x + anchorMax.x * p.width, p.y + anchorMax.y * p.height);
            var size = max - min + sizeDelta;
            var pivotPoint = min + Vector2.Scale(max - min, pivot) + anchoredPosition;
            var corner = pivotPoint - Vector2.Scale(size, pivot);
            return new Rect(corner.x, corner.y, size.x, size.y);
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public Camera worldCamera;
        internal override bool NeedsRect => true;
    }

    public sealed class CanvasGroup : Behaviour { public float alpha = 1f; }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Here this is the first active Camera of any kind. Unity's Camera.main is the first
        /// enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectOfType<Camera>();
    }

    public static class RectTransformUtility
    {
        // No projection: a camera here draws world units as screen pixels.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new(worldPoint.x, worldPoint.y);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    }

    public struct Quaternion
    {
        public Vector3 eulerAngles;
        public static Quaternion identity => default;
        public static Quaternion Euler(float x, float y, float z) => new() { eulerAngles = new Vector3(x, y, z) };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f, 1f);
        public static Color yellow => new(1f, 0.92f, 0.016f, 1f);
        public static Color green => new(0f, 1f, 0f, 1f);
        public static Color gray => new(0.5f, 0.5f, 0.5f, 1f);
        public static Color cyan => new(0f, 1f, 1f, 1f);
        public static Color clear => new(0f, 0f, 0f, 0f);

        public static Color HSVToRGB(float h, float s, float v)
        {
            float sector = (float)Math.Floor(h * 6f), f = h * 6f - sector;
            float p = v * (1f - s), q = v * (1f - f * s), t = v * (1f - (1f - f) * s);
            switch (((int)sector % 6 + 6) % 6)
            {
                case 0: return new Color(v, t, p, 1f);
                case 1: return new Color(q, v, p, 1f);
                case 2: return new Color(p, v, t, 1f);
                case 3: return new Color(p, q, v, 1f);
                case 4: return new Color(t, p, v, 1f);
                default: return new Color(v, p, q, 1f);
            }
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Lerp(float a, float b, float t) => LerpUnclamped(a, b, Clamp01(t));
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
    }

    public static class Time
    {
        /// <summary>
        /// This is fixed at 1/60 s, so 60 RunFrame calls advance Time.time by one second. In Unity,
        /// deltaTime is the measured length of the last frame.
        /// </summary>
        public static float deltaTime => 1f / 60f;
        public static float time { get; internal set; }
    }

    public static class Random
    {
        static readonly System.Random Source = new();
        public static int Range(int minInclusive, int maxExclusive) => Source.Next(minInclusive, maxExclusive);
    }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot argument is dropped here. A Unity sprite keeps its pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, rect = rect };
    }

    public static class ImageConversion
    {
        static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Reads a PNG's size from its IHDR chunk; no pixels are decoded.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature) || Encoding.ASCII.GetString(data, 12, 4) != "IHDR")
                return false;
            tex.width = BigEndian(data, 16);
            tex.height = BigEndian(data, 20);
            return true;
        }

        static int BigEndian(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
    }

    /// <summary>No Unity bundle can be read here: LoadFromFile always answers null.</summary>
    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path) => null;
        public T[] LoadAllAssets<T>() where T : Object => new T[0];
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Application
    {
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "Game_Data");
        public static string persistentDataPath => Directory.GetCurrentDirectory();
    }

    public sealed class AudioClip : Object { }

    public sealed class AudioSource : Behaviour
    {
        public void PlayOneShot(AudioClip clip) => Console.WriteLine($"[audio] PlayOneShot {clip?.name}");
    }
}
