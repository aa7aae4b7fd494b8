// Stand-in for UnityEngine (rendering assets and components, as data holders): Mesh, Material, Shader,
// Texture2D, Sprite, Font, Renderer/MeshRenderer/SkinnedMeshRenderer/TrailRenderer, MeshFilter, Light,
// Resources, ImageConversion (PNG size only) and the sphere of GameObject.CreatePrimitive.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0 }
    public enum LightType { Point = 2 }
    public enum LightShadows { None = 0 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public sealed class Mesh : Object
    {
        Vector3[] u_vertices = new Vector3[0], u_normals = new Vector3[0];
        int[][] u_subMeshes = { new int[0] };

        // The array getters return copies, as Unity does.
        public Vector3[] vertices { get => (Vector3[])u_vertices.Clone(); set => u_vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector3[] normals { get => (Vector3[])u_normals.Clone(); set { if (Fits(value, "normals")) u_normals = (Vector3[])(value ?? new Vector3[0]).Clone(); } }
        public Bounds bounds { get; set; }

        // All sub-meshes' triangles; assigning makes a single sub-mesh.
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (int[] t in u_subMeshes) all.AddRange(t); return all.ToArray(); }
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }
        public int subMeshCount
        {
            get => u_subMeshes.Length;
            set { int old = u_subMeshes.Length; Array.Resize(ref u_subMeshes, Math.Max(0, value)); for (int i = old; i < value; i++) u_subMeshes[i] = new int[0]; }
        }
        // Setting triangles recalculates the bounds, as in Unity.
        public void SetTriangles(int[] triangles, int submesh)
        {
            triangles ??= new int[0];
            if (submesh < 0 || submesh >= u_subMeshes.Length || triangles.Length % 3 != 0 || Array.Exists(triangles, i => i < 0 || i >= u_vertices.Length))
            {
                Debug.LogError("Failed setting triangles: bad sub-mesh index or indices referencing out of bounds vertices.");
                return;
            }
            u_subMeshes[submesh] = (int[])triangles.Clone();
            RecalculateBounds();
        }

        bool Fits(Array a, string what)
        {
            if (a == null || a.Length == 0 || a.Length == u_vertices.Length) return true;
            Debug.LogError($"Mesh.{what} is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }

        public void RecalculateBounds()
        {
            if (u_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(u_vertices[0], Vector3.zero);
            foreach (Vector3 v in u_vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Area-weighted face normals (Cross(b - a, c - a)) summed per vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[u_vertices.Length];
            int[] tris = triangles;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                Vector3 f = Vector3.Cross(u_vertices[b] - u_vertices[a], u_vertices[c] - u_vertices[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            u_normals = n;
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        // The properties each shader declares (names not listed: _Color and _MainTex; "Custom/..." adds _EmissionColor).
        static readonly Dictionary<string, string[]> s_props = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_EmissionColor", "_Glossiness", "_Metallic" },
            ["Legacy Shaders/Transparent/Specular"] = new[] { "_Color", "_SpecColor", "_Shininess", "_MainTex" },
            ["Sprites/Default"] = new[] { "_MainTex", "_Color" },
            ["Particles/Standard Unlit"] = new[] { "_MainTex", "_Color", "_EmissionColor" },
            ["Legacy Shaders/Particles/Alpha Blended Premultiply"] = new[] { "_MainTex" },
        };
        internal string[] u_properties;

        /// <summary>
        /// An unknown name still gives a new shader here, with the default property list from
        /// s_props or the Custom/ rule. Unity returns null for a shader that is not found.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_shaders.TryGetValue(name, out Shader s))
            {
                if (!s_props.TryGetValue(name, out string[] props))
                    props = name.StartsWith("Custom/") ? new[] { "_Color", "_MainTex", "_EmissionColor" } : new[] { "_Color", "_MainTex" };
                s_shaders[name] = s = new Shader { u_name = name, u_properties = props };
            }
            return s;
        }

        internal static object DefaultValue(string prop) => prop switch
        {
            "_Color" => Color.white,
            "_EmissionColor" => Color.black,
            "_SpecColor" => new Color(0.5f, 0.5f, 0.5f, 1f),
            "_MainTex" => null,
            "_Glossiness" => 0.5f,
            _ => 0f
        };
    }

    public class Material : Object
    {
        Shader u_shader;
        readonly Dictionary<string, object> u_props = new Dictionary<string, object>();
        readonly HashSet<string> u_keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            if (shader is null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
        }
        public Material(Material source)
        {
            u_shader = source.u_shader;
            u_props = new Dictionary<string, object>(source.u_props);
            u_keywords = new HashSet<string>(source.u_keywords);
            u_name = source.u_name;
        }

        // A new shader adds the defaults of the properties it declares; values already set stay.
        public Shader shader
        {
            get => u_shader;
            set
            {
                u_shader = value;
                if (value != null) foreach (string p in value.u_properties) if (!u_props.ContainsKey(p)) u_props[p] = Shader.DefaultValue(p);
            }
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public bool HasProperty(string name) => u_props.ContainsKey(name);
        public void SetColor(string name, Color value) => u_props[name] = value;
        public Color GetColor(string name) => u_props.TryGetValue(name, out object v) && v is Color c ? c : Color.clear;
        public void EnableKeyword(string keyword) => u_keywords.Add(keyword);
    }

    public class Texture : Object
    {
        internal int u_width, u_height;
        public int width => u_width;
        public int height => u_height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] u_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mipChain arguments are dropped, so the texture keeps no format and no mip
        /// levels. Unity stores both.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Reinitialize(width, height);
        }

        internal bool Reinitialize(int width, int height)
        {
            u_width = width; u_height = height;
            u_pixels = new Color[Math.Max(0, width * height)];
            return true;
        }
        public void SetPixel(int x, int y, Color color) => u_pixels[Idx(x, y)] = color;
        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge pixel, and wrapMode is never
        /// read. Unity clamps or repeats them according to the texture's wrap mode.
        /// </summary>
        int Idx(int x, int y) => Mathf.Clamp(y, 0, u_height - 1) * u_width + Mathf.Clamp(x, 0, u_width - 1);
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != u_pixels.Length)
                throw new ArgumentException($"SetPixels: {colors?.Length ?? 0} colors given for a {u_width}x{u_height} texture");
            u_pixels = (Color[])colors.Clone();
        }
        // Uploads to the GPU in Unity; the pixels here are already where they are read.
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        // Returns null when the rect does not fit in the texture, as Unity does.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            if (texture == null || rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError($"Could not create sprite ({rect.x}, {rect.y}, {rect.width}, {rect.height}) from a texture of {texture?.width}x{texture?.height}.");
                return null;
            }
            // Only the texture is kept; rect, pivot, pixelsPerUnit, extrude, meshType and border
            // are checked or dropped. Unity's sprite keeps its rect, pivot, pixels per unit and
            // border.
            return new Sprite { texture = texture };
        }
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { u_name = name; }
    }

    public static class Resources
    {
        static readonly Dictionary<(Type, string), Object> s_builtin = new Dictionary<(Type, string), Object>();
        // One object per type and path, named after the path.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Any path yields an object, made through its non-public constructor and cached per
            // type and path. Unity returns null and logs an error for a built-in resource that
            // does not exist.
            if (!s_builtin.TryGetValue((typeof(T), path), out Object o))
            {
                o = (Object)Activator.CreateInstance(typeof(T), true);
                o.u_name = path;
                s_builtin[(typeof(T), path)] = o;
            }
            return (T)o;
        }
    }

    public static class ImageConversion
    {
        static readonly byte[] s_png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        // PNG only: the size is read from the IHDR chunk and the texture takes it; pixels are not decoded.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != s_png[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0) return false;
            return tex.Reinitialize(w, h);
        }
    }

    public class Renderer : Component
    {
        Material[] u_materials = new Material[0];
        [NonSerialized] readonly HashSet<Material> u_instances = new HashSet<Material>();

        public bool enabled { get; set; } = true;
        public Material sharedMaterial
        {
            get => u_materials.Length > 0 ? u_materials[0] : null;
            set { if (u_materials.Length == 0) u_materials = new Material[1]; u_materials[0] = value; }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])u_materials.Clone();
            set => u_materials = (Material[])(value ?? new Material[0]).Clone();
        }
        // Reading material(s) gives this renderer its own copies (once), as in Unity.
        public Material material
        {
            get { Own(0); return sharedMaterial; }
            set { sharedMaterial = value; if (value != null) u_instances.Add(value); }
        }
        public Material[] materials
        {
            get { for (int i = 0; i < u_materials.Length; i++) Own(i); return sharedMaterials; }
            set { sharedMaterials = value; foreach (Material m in u_materials) if (m != null) u_instances.Add(m); }
        }
        void Own(int i)
        {
            if (i >= u_materials.Length || u_materials[i] == null || u_instances.Contains(u_materials[i])) return;
            var copy = new Material(u_materials[i]) { name = u_materials[i].name + " (Instance)" };
            u_materials[i] = copy;
            u_instances.Add(copy);
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public sealed class MeshFilter : Component
    {
        Mesh u_mesh;
        public Mesh sharedMesh { get => u_mesh; set => u_mesh = value; }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_meshes = new Dictionary<PrimitiveType, Mesh>();
        static Material s_material;

        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Mesh mesh = MeshOf(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            s_material ??= new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = s_material;
            go.AddComponent<SphereCollider>();
            return go;
        }

        // Shared meshes, like Unity's built-in ones: sphere radius 0.5.
        static Mesh MeshOf(PrimitiveType type)
        {
            if (s_meshes.TryGetValue(type, out Mesh m)) return m;
            var v = new List<Vector3>();
            var tri = new List<int>();
            var prof = new List<Vector2>();
            // The sphere has 9 rings of 17 vertices (153 in all) and carries no UVs, so it is
            // coarser than Unity's built-in sphere.
            for (int k = 0; k <= 8; k++)
            {
                float phi = -Mathf.PI / 2f + Mathf.PI * k / 8f;
                prof.Add(new Vector2(0.5f * Mathf.Cos(phi), 0.5f * Mathf.Sin(phi)));
            }
            Lathe(prof, v, tri);
            m = new Mesh { name = type.ToString(), vertices = v.ToArray() };
            m.triangles = tri.ToArray();
            m.RecalculateNormals();
            return s_meshes[type] = m;
        }

        // Revolves a (radius, y) profile, bottom to top, around the Y axis.
        static void Lathe(List<Vector2> profile, List<Vector3> v, List<int> tri)
        {
            const int seg = 16;
            foreach (Vector2 p in profile)
                for (int j = 0; j <= seg; j++)
                {
                    float a = 2f * Mathf.PI * j / seg;
                    v.Add(new Vector3(p.x * Mathf.Cos(a), p.y, p.x * Mathf.Sin(a)));
                }
            for (int i = 0; i + 1 < profile.Count; i++)
                for (int j = 0; j < seg; j++)
                {
                    int a = i * (seg + 1) + j, b = a + 1, c = a + seg + 1, d = c + 1;
                    tri.AddRange(new[] { a, c, b, b, c, d });
                }
        }
    }
}
