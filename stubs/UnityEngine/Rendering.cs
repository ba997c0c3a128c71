// Stand-in for the engine's cameras, renderers, materials, textures, meshes and lights (values only), written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                // The loop never reads the camera's enabled flag, while Unity's Camera.main gives
                // only an enabled camera tagged MainCamera.
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID))
                {
                    if (c.CompareTag("MainCamera")) return c;
                }
                return null;
            }
        }
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float aspect => pixelWidth / (float)pixelHeight;
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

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
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public static Texture2D whiteTexture => s_white ??= Texture2D.Solid(Color.white, "UnityWhite");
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

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            m_pixels = new Color32[Math.Max(0, width * height)];
        }

        internal static Texture2D Solid(Color c, string name)
        {
            var t = new Texture2D(4, 4) { name = name };
            t.SetPixels(Enumerable.Repeat(c, 16).ToArray());
            return t;
        }

        /// <summary>
        /// Out-of-range coordinates always clamp to the edge, whatever wrapMode is, whereas Unity
        /// clamps or repeats them by wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => m_pixels.Length == 0 ? Color.clear : m_pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = color;
        }
        public Color[] GetPixels() => m_pixels.Select(p => (Color)p).ToArray();
        public void SetPixels(Color[] colors)
        {
            // Copies only as far as both arrays reach, with no error, where Unity rejects an array
            // smaller than the texture.
            for (int i = 0; i < m_pixels.Length && i < colors.Length; i++) m_pixels[i] = colors[i];
        }
        /// <summary>
        /// Empty because pixel writes land in the array at once; Unity's Apply uploads them to the
        /// GPU.
        /// </summary>
        public void Apply() { }
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            // Only the active render texture is read, so with none active, or one never filled by
            // Graphics.Blit, nothing changes; Unity reads the screen when active is null.
            var src = RenderTexture.active?.m_pixels;
            if (src == null) return;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++) SetPixel(destX + x, destY + y, src.GetPixel((int)source.x + x, (int)source.y + y));
            }
        }
    }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, Default = 7, DefaultHDR = 9 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    /// <summary>A render target; Blit copies a texture's pixels into it and ReadPixels reads them back.</summary>
    public class RenderTexture : Texture
    {
        internal Texture2D m_pixels;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { this.format = format; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// A new texture on every call, readWrite ignored, where Unity reuses pooled ones;
        /// ReleaseTemporary likewise does nothing.
        /// </summary>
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
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any non-empty name gives a shader, made and cached on first use, whereas Unity
            // returns null for one it cannot find.
            if (!s_shaders.TryGetValue(name, out var s) || s == null) s_shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    /// <summary>A material: a shader and its named values.</summary>
    public class Material : Object
    {
        Dictionary<string, object> m_values = new Dictionary<string, object>();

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
            return m;
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        T Get<T>(string n, T dflt) => m_values.TryGetValue(n, out var v) && v is T t ? t : dflt;
        /// <summary>
        /// _Color and _MainTex always count as present and no shader is consulted, unlike Unity,
        /// which asks the material's shader.
        /// </summary>
        public bool HasProperty(string name) => m_values.ContainsKey(name) || name == "_Color" || name == "_MainTex";
        public Color GetColor(string name) => Get(name, Color.white);
        public void SetColor(string name, Color value) => m_values[name] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public void SetFloat(string name, float value) => m_values[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void SetTexture(string name, Texture value) => m_values[name] = value;
        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) return;
            m_values = new Dictionary<string, object>(mat.m_values);
        }
    }

    public class Renderer : Component
    {
        Material[] m_materials = new Material[0];
        bool m_enabled = true;

        public bool enabled { get => m_enabled; set => m_enabled = value; }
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
        /// <summary>
        /// A box at the position sized by lossyScale, ignoring mesh and rotation, unlike Unity's
        /// world-space box around the rendered mesh.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class LineRenderer : Renderer
    {
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float minVertexDistance { get; set; } = 0.1f;
    }

    public class Mesh : Object
    {
        /// <summary>
        /// Starts as a unit box at the origin, where a new Unity mesh has zero-size bounds.
        /// </summary>
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
    }

    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public static class Graphics
    {
        /// <summary>Copies the source pixels (nearest sample) into the render texture.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null target does nothing here, where Unity draws to the screen; pixels are copied
            // by nearest sample whatever filterMode is, and a missing or empty source leaves the
            // target transparent black.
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
    }

    public static class ScreenCapture
    {
        /// <summary>Writes a blank PNG of the screen size at the given path.</summary>
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);
        /// <summary>
        /// The file is written at once, where Unity captures the rendered frame at the end of the
        /// frame.
        /// </summary>
        public static void CaptureScreenshot(string filename, int superSize)
        {
            var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(filename));
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllBytes(filename, Png.Blank(Screen.width * Math.Max(1, superSize), Screen.height * Math.Max(1, superSize)));
        }
    }

    /// <summary>Writes a minimal black PNG.</summary>
    internal static class Png
    {
        internal static byte[] Blank(int w, int h)
        {
            var raw = new System.IO.MemoryStream();
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++)
                {
                    raw.WriteByte(0); raw.WriteByte(0); raw.WriteByte(0); raw.WriteByte(255);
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
