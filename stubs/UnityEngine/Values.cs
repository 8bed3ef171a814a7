/*
 * Stand-in for UnityEngine's value types and static services: vectors, quaternions, colours,
 * rectangles, Mathf, Time, Screen (whose size and safe area the host sets), ScriptableObject,
 * Resources (loading from a table the host fills) and JsonUtility, which hands on to Newtonsoft.Json.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0, 0); } }
        /// <summary>
        /// Compares the components exactly; Unity's Vector2 == treats vectors within a small
        /// tolerance of each other as equal, so near-equal values that pass in Unity fail here.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) { return a.x == b.x && a.y == b.y; }
        public static bool operator !=(Vector2 a, Vector2 b) { return !(a == b); }
        public override bool Equals(object o) { return o is Vector2 v && v == this; }
        public override int GetHashCode() { return x.GetHashCode() ^ y.GetHashCode() << 2; }
        public override string ToString() { return "(" + x + ", " + y + ")"; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 up { get { return new Vector3(0, 1, 0); } }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        /// <summary>
        /// Exact as well, where Unity's Vector3 == allows a small tolerance.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
        public override bool Equals(object o) { return o is Vector3 v && v == this; }
        public override int GetHashCode() { return x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2; }
        internal static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
        internal Vector3 normalized { get { float m = (float)Math.Sqrt(x * x + y * y + z * z); return m > 1e-5f ? this * (1 / m) : zero; } }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }

        /// <summary>
        /// Rotation by z, then x, then y degrees, as Unity composes Euler angles.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            double rx = x * Math.PI / 360, ry = y * Math.PI / 360, rz = z * Math.PI / 360;
            double cx = Math.Cos(rx), sx = Math.Sin(rx), cy = Math.Cos(ry), sy = Math.Sin(ry), cz = Math.Cos(rz), sz = Math.Sin(rz);
            return new Quaternion((float)(cy * sx * cz + sy * cx * sz), (float)(sy * cx * cz - cy * sx * sz),
                (float)(cy * cx * sz - sy * sx * cz), (float)(cy * cx * cz + sy * sx * sz));
        }

        /// <summary>
        /// The rotation that turns +Z to forward with +Y as near to upwards as it can be.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized, r = Vector3.Cross(upwards, f).normalized;
            if (f == Vector3.zero) return identity;
            if (r == Vector3.zero) r = Vector3.Cross(new Vector3(0, 0, 1), f).normalized;
            Vector3 u = Vector3.Cross(f, r);
            double trace = r.x + u.y + f.z;
            if (trace > 0)
            {
                double s = Math.Sqrt(trace + 1) * 2;
                return new Quaternion((float)((u.z - f.y) / s), (float)((f.x - r.z) / s), (float)((r.y - u.x) / s), (float)(s / 4));
            }
            if (r.x > u.y && r.x > f.z)
            {
                double s = Math.Sqrt(1 + r.x - u.y - f.z) * 2;
                return new Quaternion((float)(s / 4), (float)((u.x + r.y) / s), (float)((f.x + r.z) / s), (float)((u.z - f.y) / s));
            }
            if (u.y > f.z)
            {
                double s = Math.Sqrt(1 + u.y - r.x - f.z) * 2;
                return new Quaternion((float)((u.x + r.y) / s), (float)(s / 4), (float)((f.y + u.z) / s), (float)((f.x - r.z) / s));
            }
            double t = Math.Sqrt(1 + f.z - r.x - u.y) * 2;
            return new Quaternion((float)((f.x + r.z) / t), (float)((f.y + u.z) / t), (float)(t / 4), (float)((r.y - u.x) / t));
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1, 1, 1, 1); } }
        public static Color operator *(Color c, float d) { return new Color(c.r * d, c.g * d, c.b * d, c.a * d); }
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp(t, 0, 1);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        /// <summary>
        /// Exact per channel; Unity's Color == compares the colours as Vector4 values with a small
        /// tolerance.
        /// </summary>
        public static bool operator ==(Color a, Color b) { return a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a; }
        public static bool operator !=(Color a, Color b) { return !(a == b); }
        public override bool Equals(object o) { return o is Color c && c == this; }
        public override int GetHashCode() { return r.GetHashCode() ^ g.GetHashCode() << 2 ^ b.GetHashCode() >> 2 ^ a.GetHashCode() >> 1; }
        public override string ToString() { return "RGBA(" + r + ", " + g + ", " + b + ", " + a + ")"; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin { get { return x; } }
        public float yMin { get { return y; } }
        public float xMax { get { return x + width; } }
        public float yMax { get { return y + height; } }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
        public static float Sin(float f) { return (float)Math.Sin(f); }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// The screen has no window behind it: the host sets its size and safe area.
    /// </summary>
    public static class Screen
    {
        /// <summary>
        /// Unity's width and height are read-only and report the real window. Here they start at
        /// 1920 by 1080, and changing them leaves safeArea where it was, so safeArea must be set
        /// separately.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static Rect safeArea { get; set; } = new Rect(0, 0, 1920, 1080);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T { name = typeof(T).Name }; }
    }

    /// <summary>
    /// Loads from a table of assets that the host fills with Add, in place of a build's resource
    /// folders.
    /// </summary>
    public static class Resources
    {
        private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        public static void Add(string path, Object asset) { assets[path] = asset; }
        public static T Load<T>(string path) where T : Object
        {
            Object asset;
            return assets.TryGetValue(path, out asset) && asset != null ? asset as T : null;
        }
        internal static void Clear() { assets.Clear(); }
    }

    /// <summary>
    /// Unity's JSON serialiser, handed on to Newtonsoft.Json over public fields.
    /// </summary>
    public static class JsonUtility
    {
        /// <summary>
        /// By default Newtonsoft also writes and reads public properties, which Unity's JsonUtility
        /// skips, so the output can hold members Unity would leave out.
        /// </summary>
        public static string ToJson(object value, bool prettyPrint = false) { return JsonConvert.SerializeObject(value, prettyPrint ? Formatting.Indented : Formatting.None); }
        public static T FromJson<T>(string json) { return JsonConvert.DeserializeObject<T>(json); }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public Scene(int handle) { this.handle = handle; }
        public int handle { get; }
        public string name { get { return SceneManager.NameOf(handle); } }
        public bool isLoaded { get { return SceneManager.IsLoaded(handle); } }
        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();
            foreach (GameObject go in EngineLoop.Objects)
                if (go != null && go.transform.parent == null && go.sceneHandle == handle) roots.Add(go);
            return roots.ToArray();
        }
        public static bool operator ==(Scene a, Scene b) { return a.handle == b.handle; }
        public static bool operator !=(Scene a, Scene b) { return a.handle != b.handle; }
        public override bool Equals(object o) { return o is Scene s && s.handle == handle; }
        public override int GetHashCode() { return handle; }
    }

    /// <summary>
    /// Scenes are empty when loaded: there are no scene files, so the host or the game's stand-in
    /// fills them from sceneLoaded. Loading one by name unloads the active scene at once with all
    /// its objects; objects kept with DontDestroyOnLoad stay.
    /// </summary>
    public static class SceneManager
    {
        internal const int PersistentHandle = -2;
        private static readonly Dictionary<int, string> loaded = new Dictionary<int, string> { { PersistentHandle, "DontDestroyOnLoad" } };
        private static int active, nextHandle = 100;
        public static event Action<Scene> sceneLoaded;

        public static Scene GetActiveScene() { return new Scene(active); }
        /// <summary>
        /// Unity finishes LoadScene in the next frame. Here the old roots are destroyed and
        /// sceneLoaded is raised before the call returns, and the handler gets the scene alone,
        /// without Unity's load mode.
        /// </summary>
        public static void LoadScene(string name)
        {
            int old = active;
            foreach (GameObject root in new Scene(old).GetRootGameObjects()) EngineLoop.DestroyNow(root);
            loaded.Remove(old);
            active = nextHandle++;
            loaded[active] = name;
            sceneLoaded?.Invoke(new Scene(active));
        }
        internal static string NameOf(int handle) { string name; return loaded.TryGetValue(handle, out name) ? name : ""; }
        internal static bool IsLoaded(int handle) { return loaded.ContainsKey(handle); }
        internal static void Clear()
        {
            loaded.Clear(); loaded[PersistentHandle] = "DontDestroyOnLoad";
            active = 0; sceneLoaded = null;
        }
    }
}
