// Stand-in for the engine's cameras, renderers, materials, textures, meshes and lights (values only), written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID))
                {
                    if (c.CompareTag("MainCamera")) return c;
                }
                return null;
            }
        }
        public static Camera current => main;
        public static Camera[] allCameras => FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID);
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float aspect => pixelWidth / (float)pixelHeight;
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; } = Color.black;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public Rect pixelRect => new Rect(0f, 0f, pixelWidth, pixelHeight);

        /// <summary>Perspective projection of a world point to screen pixels (z = distance along the view).</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            if (orthographic)
            {
                float hh = orthographicSize, hw = hh * aspect;
                return new Vector3((local.x / hw + 1f) * 0.5f * pixelWidth, (local.y / hh + 1f) * 0.5f * pixelHeight, local.z);
            }
            float z = local.z;
            float f = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float d = Math.Abs(z) < 1e-6f ? 1e-6f : z;
            float nx = local.x * f / aspect / d, ny = local.y * f / d;
            return new Vector3((nx + 1f) * 0.5f * pixelWidth, (ny + 1f) * 0.5f * pixelHeight, z);
        }
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var s = WorldToScreenPoint(position);
            return new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position) => ScreenToWorldPoint(new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z));
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            var r = ScreenPointToRay(position);
            var fwd = transform.forward;
            float cos = Vector3.Dot(r.direction, fwd);
            return r.origin + r.direction * (cos > 1e-6f ? position.z / cos : position.z);
        }
        public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);
        public Vector3 ViewportToScreenPoint(Vector3 position) => new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z);
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float f = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float nx = pos.x / pixelWidth * 2f - 1f, ny = pos.y / pixelHeight * 2f - 1f;
            var dir = transform.rotation * new Vector3(nx * f * aspect, ny * f, 1f);
            return new Ray(transform.position, dir);
        }
        public Ray ViewportPointToRay(Vector3 pos) => ScreenPointToRay(new Vector3(pos.x * pixelWidth, pos.y * pixelHeight, pos.z));
        public void Render() { }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }
        public static Texture2D whiteTexture => s_white ??= Texture2D.Solid(Color.white);
        static Texture2D s_white;
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20, DXT1 = 10, DXT5 = 12, BC7 = 25 }

    /// <summary>A picture as an array of pixels (no GPU).</summary>
    public class Texture2D : Texture
    {
        Color32[] m_pixels;
        public TextureFormat format { get; }
        public int mipmapCount => 1;
        public bool isReadable => true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            m_pixels = new Color32[Math.Max(0, width * height)];
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }

        internal static Texture2D Solid(Color c)
        {
            var t = new Texture2D(4, 4);
            t.SetPixels(Enumerable.Repeat(c, 16).ToArray());
            return t;
        }
        public static Texture2D blackTexture => Solid(Color.black);

        public Color GetPixel(int x, int y) => m_pixels.Length == 0 ? Color.clear : m_pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(u * width), (int)(v * height));
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = color;
        }
        public Color[] GetPixels() => m_pixels.Select(p => (Color)p).ToArray();
        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < m_pixels.Length && i < colors.Length; i++) m_pixels[i] = colors[i];
        }
        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < m_pixels.Length && i < colors.Length; i++) m_pixels[i] = colors[i];
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color32[width * height];
            return true;
        }
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var src = RenderTexture.active?.m_pixels;
            if (src == null) return;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++) SetPixel(destX + x, destY + y, src.GetPixel((int)source.x + x, (int)source.y + y));
            }
        }
        internal void SetSize(int w, int h) => Reinitialize(w, h);
    }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, Default = 7, DefaultHDR = 9 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    /// <summary>A render target; Blit copies a texture's pixels into it and ReadPixels reads them back.</summary>
    public class RenderTexture : Texture
    {
        internal Texture2D m_pixels;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth) { this.format = format; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { this.format = format; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public static RenderTexture active { get; set; }
        public bool Create() => true;
        public void Release() { }
        public bool IsCreated() => true;
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) => new RenderTexture(width, height, depthBuffer);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; internal set; }
        public Rect rect { get; internal set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; internal set; }
        public float pixelsPerUnit { get; internal set; } = 100f;
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
        public Vector4 border { get; internal set; }
        /// <summary>The four corner UVs of the sprite's rect in its texture.</summary>
        public Vector2[] uv
        {
            get
            {
                if (texture == null || texture.width == 0 || texture.height == 0) return new Vector2[0];
                float x0 = rect.xMin / texture.width, x1 = rect.xMax / texture.width, y0 = rect.yMin / texture.height, y1 = rect.yMax / texture.height;
                return new[] { new Vector2(x0, y1), new Vector2(x1, y1), new Vector2(x0, y0), new Vector2(x1, y0) };
            }
        }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            var s = Create(texture, rect, pivot, pixelsPerUnit);
            s.border = border;
            return s;
        }
    }

    public enum SpriteMeshType { FullRect, Tight }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_shaders.TryGetValue(name, out var s) || s == null) s_shaders[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }
        internal static string IdName(int id) => s_ids.FirstOrDefault(kv => kv.Value == id).Key ?? ("#" + id);
        public int renderQueue { get; set; } = 2000;
        public bool isSupported => true;
    }

    /// <summary>A material: a shader and its named values.</summary>
    public class Material : Object
    {
        Dictionary<string, object> m_values = new Dictionary<string, object>();
        HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            CopyPropertiesFromMaterial(source);
            shader = source.shader;
            name = source.name;
        }

        internal override Object CloneObject()
        {
            var m = (Material)base.CloneObject();
            m.m_values = new Dictionary<string, object>(m_values);
            m.m_keywords = new HashSet<string>(m_keywords);
            return m;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public string[] shaderKeywords { get => m_keywords.ToArray(); set => m_keywords = new HashSet<string>(value ?? new string[0]); }
        public bool enableInstancing { get; set; }

        T Get<T>(string n, T dflt) => m_values.TryGetValue(n, out var v) && v is T t ? t : dflt;
        public bool HasProperty(string name) => m_values.ContainsKey(name) || name == "_Color" || name == "_MainTex";
        public bool HasProperty(int nameID) => HasProperty(Shader.IdName(nameID));
        public Color GetColor(string name) => Get(name, Color.white);
        public Color GetColor(int nameID) => GetColor(Shader.IdName(nameID));
        public void SetColor(string name, Color value) => m_values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.IdName(nameID), value);
        public float GetFloat(string name) => Get(name, 0f);
        public float GetFloat(int nameID) => GetFloat(Shader.IdName(nameID));
        public void SetFloat(string name, float value) => m_values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.IdName(nameID), value);
        public int GetInt(string name) => (int)Get(name, 0f);
        public void SetInt(string name, int value) => m_values[name] = (float)value;
        public void SetInt(int nameID, int value) => SetInt(Shader.IdName(nameID), value);
        public int GetInteger(string name) => GetInt(name);
        public void SetInteger(string name, int value) => SetInt(name, value);
        public Vector4 GetVector(string name) => Get(name, Vector4.zero);
        public void SetVector(string name, Vector4 value) => m_values[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.IdName(nameID), value);
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public Texture GetTexture(int nameID) => GetTexture(Shader.IdName(nameID));
        public void SetTexture(string name, Texture value) => m_values[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.IdName(nameID), value);
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string val) => m_values["tag:" + tag] = val;
        public string GetTag(string tag, bool searchFallbacks) => Get<string>("tag:" + tag, "");
        public string[] GetTexturePropertyNames() => m_values.Where(kv => kv.Value is Texture).Select(kv => kv.Key).ToArray();
        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) return;
            m_values = new Dictionary<string, object>(mat.m_values);
            m_keywords = new HashSet<string>(mat.m_keywords);
        }
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        public void SetColor(string name, Color value) => m_values[name] = value;
        public void SetColor(int nameID, Color value) => m_values[Shader.IdName(nameID)] = value;
        public void SetFloat(string name, float value) => m_values[name] = value;
        public void SetFloat(int nameID, float value) => m_values[Shader.IdName(nameID)] = value;
        public void SetTexture(string name, Texture value) => m_values[name] = value;
        public void SetVector(string name, Vector4 value) => m_values[name] = value;
        public Color GetColor(string name) => m_values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public Color GetColor(int nameID) => GetColor(Shader.IdName(nameID));
        public float GetFloat(string name) => m_values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public bool isEmpty => m_values.Count == 0;
        public void Clear() => m_values.Clear();
    }

    public class Renderer : Component
    {
        Material[] m_materials = new Material[0];
        MaterialPropertyBlock m_block;
        bool m_enabled = true;

        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isVisible => m_enabled && gameObject.activeInHierarchy;
        public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set => m_materials = value == null ? new Material[0] : new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material material
        {
            get
            {
                if (m_materials.Length == 0) return null;
                MakeOwn();
                return m_materials[0];
            }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get { MakeOwn(); return (Material[])m_materials.Clone(); }
            set => sharedMaterials = value;
        }
        bool m_own;
        void MakeOwn()
        {
            if (m_own) return;
            m_own = true;
            m_materials = m_materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
        }
        internal override Component CloneComponent(GameObject owner)
        {
            var r = (Renderer)base.CloneComponent(owner);
            r.m_own = false;
            return r;
        }
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
        public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int rendererPriority { get; set; }
        public bool forceRenderingOff { get; set; }
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (m_block != null) foreach (var kv in new[] { m_block }) { }
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_block = properties;
        public bool HasPropertyBlock() => m_block != null && !m_block.isEmpty;
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_materials); }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public bool updateWhenOffscreen { get; set; }
        public void BakeMesh(Mesh mesh) { if (sharedMesh != null) mesh.vertices = sharedMesh.vertices; }
        public float GetBlendShapeWeight(int index) => 0f;
        public void SetBlendShapeWeight(int index, float value) { }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] m_points = new Vector3[0];
        public int positionCount { get => m_points.Length; set => Array.Resize(ref m_points, Math.Max(0, value)); }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public Gradient colorGradient { get; set; } = new Gradient();
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public void SetPosition(int index, Vector3 position) => m_points[index] = position;
        public Vector3 GetPosition(int index) => m_points[index];
        public void SetPositions(Vector3[] positions) { positionCount = positions.Length; Array.Copy(positions, m_points, positions.Length); }
        public int GetPositions(Vector3[] positions) { Array.Copy(m_points, positions, Math.Min(positions.Length, m_points.Length)); return m_points.Length; }
    }

    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool emitting { get; set; } = true;
        public float minVertexDistance { get; set; } = 0.1f;
        public Gradient colorGradient { get; set; } = new Gradient();
        public void Clear() { }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get; set; } = new int[0];
        public int vertexCount => vertices.Length;
        public int subMeshCount { get; set; } = 1;
        public bool isReadable => true;
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) return;
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals() { normals = new Vector3[vertices.Length]; }
        public void Clear() { vertices = new Vector3[0]; triangles = new int[0]; uv = new Vector2[0]; normals = new Vector3[0]; colors = new Color[0]; }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetTriangles(int[] triangles, int submesh) => this.triangles = triangles;
        public void SetTriangles(List<int> triangles, int submesh) => this.triangles = triangles.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float bounceIntensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }
    }

    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public class Projector : Behaviour
    {
        public Material material { get; set; }
        public float orthographicSize { get; set; } = 10f;
        public float farClipPlane { get; set; } = 100f;
    }

    public class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
        public void RecalculateBounds() { }
    }

    public static class Graphics
    {
        /// <summary>Copies the source pixels (nearest sample) into the render texture.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null) return;
            var t = new Texture2D(dest.width, dest.height);
            var src = source as Texture2D ?? (source as RenderTexture)?.m_pixels;
            if (src != null && src.width > 0 && src.height > 0)
            {
                for (int y = 0; y < dest.height; y++)
                {
                    for (int x = 0; x < dest.width; x++) t.SetPixel(x, y, src.GetPixel(x * src.width / dest.width, y * src.height / dest.height));
                }
            }
            dest.m_pixels = t;
        }
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
        public static void DrawTexture(Rect screenRect, Texture texture) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat) { }
        public static void CopyTexture(Texture src, Texture dst) { }
    }

    public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward, DeferredLighting, DeferredShading }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
        public static float shadowDistance { get; set; } = 150f;
        public static float lodBias { get; set; } = 1f;
        public static int GetQualityLevel() => 0;
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = Color.gray;
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static Material skybox { get; set; }
    }

    public static class ScreenCapture
    {
        /// <summary>Writes a blank PNG of the screen size at the given path.</summary>
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);
        public static void CaptureScreenshot(string filename, int superSize)
        {
            var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(filename));
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllBytes(filename, Png.Blank(Screen.width * Math.Max(1, superSize), Screen.height * Math.Max(1, superSize)));
        }
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height);
    }

    /// <summary>Writes a minimal PNG.</summary>
    internal static class Png
    {
        internal static byte[] Blank(int w, int h) => Encode(w, h, (x, y) => new Color32(0, 0, 0, 255));

        internal static byte[] Encode(int w, int h, Func<int, int, Color32> pixel)
        {
            var raw = new System.IO.MemoryStream();
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++)
                {
                    var c = pixel(x, y);
                    raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a);
                }
            }
            var z = new System.IO.MemoryStream();
            using (var zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Fastest, true))
            {
                raw.Position = 0;
                raw.CopyTo(zs);
            }
            var o = new System.IO.MemoryStream();
            o.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var hdr = new byte[13];
            Be(hdr, 0, w); Be(hdr, 4, h);
            hdr[8] = 8; hdr[9] = 6;
            Chunk(o, "IHDR", hdr);
            Chunk(o, "IDAT", z.ToArray());
            Chunk(o, "IEND", new byte[0]);
            return o.ToArray();
        }
        static void Be(byte[] b, int at, int v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
        static void Chunk(System.IO.Stream s, string type, byte[] data)
        {
            var len = new byte[4];
            Be(len, 0, data.Length);
            s.Write(len);
            var td = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(td);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in td)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            crc ^= 0xFFFFFFFF;
            var c = new byte[4];
            Be(c, 0, (int)crc);
            s.Write(c);
        }
    }
}
