/*
 * Stand-in for UnityEngine's rendering and UI layout types. Nothing is drawn: shaders, materials,
 * property blocks, meshes, textures, renderers, lights, canvases and rect transforms only hold what
 * is set on them so it can be read back. A RectTransform works out its corners from its anchors,
 * pivot, size and position inside its parent, with a root canvas covering the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        /// <summary>
        /// The two shaders that a URP game and the built-in pipeline offer, with their properties.
        /// </summary>
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>
        {
            { "Universal Render Pipeline/Lit", new Shader("Universal Render Pipeline/Lit", "_BaseColor", "_BaseMap", "_EmissionColor", "_EmissionMap", "_Metallic", "_Smoothness", "_Cull") },
            { "Standard", new Shader("Standard", "_Color", "_MainTex", "_EmissionColor", "_EmissionMap", "_Metallic", "_Glossiness") }
        };
        internal readonly HashSet<string> properties;
        private Shader(string name, params string[] properties) { this.name = name; this.properties = new HashSet<string>(properties); }
        /// <summary>
        /// Only these two names are found here, and any other name gives null. Unity finds any
        /// shader that is included in the build.
        /// </summary>
        public static Shader Find(string name) { Shader shader; return shaders.TryGetValue(name, out shader) ? shader : null; }
        public static int PropertyToID(string name)
        {
            int id;
            if (!ids.TryGetValue(name, out id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values;
        private readonly HashSet<string> keywords;
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; values = new Dictionary<string, object>(); keywords = new HashSet<string>(); }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            values = new Dictionary<string, object>(source.values); keywords = new HashSet<string>(source.keywords);
        }
        public bool HasProperty(string name) { return shader != null && shader.properties.Contains(name); }
        public void SetColor(string name, Color value) { values[name] = value; }
        public Color GetColor(string name) { object v; return values.TryGetValue(name, out v) ? (Color)v : default(Color); }
        public void SetFloat(string name, float value) { values[name] = value; }
        public void SetTexture(string name, Texture value) { values[name] = value; }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
    }

    public sealed class MaterialPropertyBlock
    {
        /// <summary>
        /// Only colors are held here. Unity's property block also takes floats, vectors, matrices
        /// and textures.
        /// </summary>
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public bool isEmpty { get { return colors.Count == 0; } }
        public void SetColor(int id, Color value) { colors[id] = value; }
        public Color GetColor(int id) { Color c; return colors.TryGetValue(id, out c) ? c : default(Color); }
        public void Clear() { colors.Clear(); }
    }

    public class Renderer : Component
    {
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get { return sharedMaterials.FirstOrDefault(); }
            set { sharedMaterials = new[] { value }; }
        }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        /// <summary>
        /// Copies the renderer's overrides into properties, as Unity does.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            foreach (var item in block.colors) properties.colors[item.Key] = item.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block.Clear();
            if (properties != null) foreach (var item in properties.colors) block.colors[item.Key] = item.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        /// <summary>
        /// These recalculation methods do nothing in this stub. Unity computes the bounds, normals
        /// and tangents from the vertices and triangles.
        /// </summary>
        public void RecalculateBounds() { }
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] pixels;
        public bool isReadable { get; private set; } = true;
        /// <summary>
        /// The format and mipChain arguments are ignored here.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; pixels = new Color[width * height];
        }
        public void SetPixels(Color[] colors)
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            pixels = (Color[])colors.Clone();
        }
        /// <summary>
        /// Nothing is uploaded and updateMipmaps is ignored. Only makeNoLongerReadable has an
        /// effect.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
    }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Collider : Component { }
    public sealed class BoxCollider : Collider { }

    public sealed class Camera : Behaviour { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        internal override bool NeedsRect { get { return true; } }
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f);
        public Vector2 sizeDelta = new Vector2(100, 100), anchoredPosition;

        /// <summary>
        /// The rectangle in screen pixels: a root, or a child of anything but a RectTransform,
        /// covers the screen.
        /// </summary>
        internal Rect ScreenRect
        {
            // Rotation and localScale are left out of this rectangle. In Unity, both change the
            // world corners.
            get
            {
                var parentRect = parentValue as RectTransform;
                if (parentRect == null) return new Rect(0, 0, Screen.width, Screen.height);
                Rect outer = parentRect.ScreenRect;
                float minX = outer.x + outer.width * anchorMin.x, maxX = outer.x + outer.width * anchorMax.x;
                float minY = outer.y + outer.height * anchorMin.y, maxY = outer.y + outer.height * anchorMax.y;
                float w = maxX - minX + sizeDelta.x, h = maxY - minY + sizeDelta.y;
                float px = minX + (maxX - minX) * pivot.x + anchoredPosition.x, py = minY + (maxY - minY) * pivot.y + anchoredPosition.y;
                return new Rect(px - w * pivot.x, py - h * pivot.y, w, h);
            }
        }

        /// <summary>
        /// Fills bottom-left, top-left, top-right and bottom-right, in that order.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = ScreenRect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0); fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0); fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// World space is screen space here, for overlay canvases and cameras alike.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) { return new Vector2(worldPoint.x, worldPoint.y); }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
}
