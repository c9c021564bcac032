// Stand-in for the Unity engine's core types (UnityEngine): only the members the plug-in and the
// host call. Objects live in one list until destroyed; the host drives time, screen and input.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> live = new List<Object>();
        private bool destroyed;

        public string name;
        public HideFlags hideFlags;

        public Object() { live.Add(this); }

        // False for null and for destroyed objects, as in Unity.
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
                foreach (var c in go.components.ToArray()) Destroy(c);
            o.destroyed = true;
            live.Remove(o);
            if (o is MonoBehaviour)
                o.GetType().GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(o, null);
        }

        /// <summary>
        /// Unity leaves out objects on inactive GameObjects. This stub returns every live object of
        /// the type.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => live.FindAll(o => o is T).ConvertAll(o => (T)o).ToArray();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name) { this.name = name; }

        public bool activeSelf => active;
        /// <summary>
        /// Only the flag changes. Unity also runs OnEnable or OnDisable on the components.
        /// </summary>
        public void SetActive(bool value) { active = value; }

        public T AddComponent<T>() where T : Component, new()
        {
            // Unlike Unity, Awake runs even on an inactive GameObject, and OnEnable and Start are
            // never called.
            var component = new T { gameObject = this, name = name };
            components.Add(component);
            // Unity calls Awake as the component is added.
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public Component AddComponent(Type type)
        {
            return (Component)typeof(GameObject).GetMethod(nameof(AddComponent), Type.EmptyTypes).MakeGenericMethod(type).Invoke(this, null);
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var c in components) if (c is T t && t) return t;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        // The stand-in keeps no hierarchy: the children are the object itself.
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            if (includeInactive || gameObject.activeSelf)
                foreach (var c in gameObject.components) if (c is T t && t) found.Add(t);
            return found.ToArray();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => this && enabled && gameObject.activeSelf;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object { }

    public static class Time
    {
        // Advanced by the host each frame.
        public static float unscaledTime;
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed size, where Unity reports the real window size.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Input
    {
        // The host sets these each frame: keys held, keys that went down this frame, mouse buttons held.
        public static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static readonly bool[] mouseHeld = new bool[3];

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButton(int button) => mouseHeld[button];
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
        public static int Clamp(int v, int min, int max) => Math.Clamp(v, min, max);
        public static float Round(float v) => MathF.Round(v);
        public static int FloorToInt(float v) => (int)MathF.Floor(v);
        public static int CeilToInt(float v) => (int)MathF.Ceiling(v);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public float sqrMagnitude => x * x + y * y;
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public override string ToString() => $"({x:0.#}, {y:0.#})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
    }

    // Only the identity rotation exists in the stand-in.
    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    // Holds scale and translation, which is all that identity rotations produce.
    public struct Matrix4x4
    {
        public Vector3 scale, translation;

        public static Matrix4x4 identity => new Matrix4x4 { scale = new Vector3(1f, 1f, 1f) };

        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) =>
            new Matrix4x4 { scale = scale, translation = position };

        public Vector3 MultiplyPoint(Vector3 p) =>
            new Vector3(p.x * scale.x + translation.x, p.y * scale.y + translation.y, p.z * scale.z + translation.z);

        public Matrix4x4 inverse => new Matrix4x4
        {
            scale = new Vector3(1f / scale.x, 1f / scale.y, 1f / scale.z),
            translation = new Vector3(-translation.x / scale.x, -translation.y / scale.y, -translation.z / scale.z)
        };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
        public bool Overlaps(Rect o) => o.xMax > x && o.x < xMax && o.yMax > y && o.y < yMax;
        public override string ToString() => $"({x:0}, {y:0}, {width:0} x {height:0})";
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, KeypadEnter, LeftAlt, RightAlt, LeftShift, RightShift,
        LeftControl, RightControl, Delete, UpArrow, DownArrow, LeftArrow, RightArrow,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public enum HideFlags { None, HideAndDontSave }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;
        public FilterMode filterMode;

        public Texture2D(int width, int height) { Resize(width, height); }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }

        private static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (!white) { white = new Texture2D(4, 4); for (var i = 0; i < 16; i++) white.pixels[i] = Color.white; }
                return white;
            }
        }

        private void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }

        public void SetPixel(int x, int y, Color c) { pixels[y * width + x] = c; }
        /// <summary>
        /// Empty: in Unity this uploads the pixels to the graphics card.
        /// </summary>
        public void Apply() { }

        // Reads the picture's size from a PNG header; the stand-in keeps no pixel data of it.
        public bool LoadImage(byte[] data)
        {
            // Only PNG data is recognised, while Unity also decodes JPG.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            Resize(ReadInt(data, 16), ReadInt(data, 20));
            return true;
        }

        private static int ReadInt(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect textureRect;

        /// <summary>
        /// Two corners of textureRect in texture space, while Unity gives one coordinate per vertex
        /// of the sprite mesh.
        /// </summary>
        public Vector2[] uv => new[]
        {
            new Vector2(textureRect.x / texture.width, textureRect.y / texture.height),
            new Vector2(textureRect.xMax / texture.width, textureRect.yMax / texture.height)
        };

        /// <summary>
        /// The pivot is ignored.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, textureRect = rect };
    }

    public class Font : Object { }
}
