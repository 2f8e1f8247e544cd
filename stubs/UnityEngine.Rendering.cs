// Stand-in for UnityEngine's rendering side: renderers, meshes, materials and their named shader values,
// shaders, textures, lights, LOD groups, Graphics.DrawMesh and the render pipeline's Volume. Nothing is
// drawn: these hold the data (an enabled renderer, a material's colours, a mesh's vertices) that the
// plug-in reads and writes.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StandIn;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private bool m_Enabled = true;
        private Material[] m_Materials = new Material[0];
        [NonSerialized] private Material ownInstance;
        [NonSerialized] private readonly PropertySheet block = new PropertySheet();

        public Renderer(IntPtr pointer) : base(pointer) { }

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isPartOfStaticBatch { get; internal set; }

        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => new Il2CppReferenceArray<Material>((Material[])m_Materials.Clone());
            set => m_Materials = value == null ? new Material[0] : value.ToArray();
        }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        /// <summary>This renderer's own copy of its first material, made on first use as Unity does.</summary>
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (shared == null) return null;
                if (!ReferenceEquals(shared, ownInstance))
                {
                    ownInstance = Object.Instantiate(shared);
                    ownInstance.name = shared.name + " (Instance)";
                    m_Materials[0] = ownInstance;
                }
                return ownInstance;
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.sheet.CopyFrom(block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block.CopyFrom(properties?.sheet ?? new PropertySheet());
    }

    public class MeshRenderer : Renderer
    {
        public MeshRenderer(IntPtr pointer) : base(pointer) { }
        public int subMeshStartIndex { get; internal set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public SkinnedMeshRenderer(IntPtr pointer) : base(pointer) { }
        public Mesh sharedMesh { get; set; }
    }

    public class MeshFilter : Component
    {
        public MeshFilter(IntPtr pointer) : base(pointer) { }
        public Mesh sharedMesh { get; set; }
    }

    public class LODGroup : Component
    {
        public LODGroup(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
    }

    public class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector2[] m_Uv = new Vector2[0];
        private Color32[] m_Colors = new Color32[0];
        private List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        private Bounds m_Bounds;

        public Mesh(IntPtr pointer) : base(pointer) { }
        public Mesh() : base(IntPtr.Zero) { }

        public bool isReadable { get; internal set; } = true;
        public int vertexCount => m_Vertices.Length;
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }

        /// <summary>
        /// Assigning fewer vertices than the sub-meshes' indices reference is accepted silently
        /// here, where Unity logs an error.
        /// </summary>
        public Il2CppStructArray<Vector3> vertices { get => Read(m_Vertices); set => m_Vertices = Write(value); }
        public Il2CppStructArray<Vector3> normals { get => Read(m_Normals); set => m_Normals = Write(value); }
        public Il2CppStructArray<Vector2> uv { get => Read(m_Uv); set => m_Uv = Write(value); }
        public Il2CppStructArray<Color32> colors32 { get => Read(m_Colors); set => m_Colors = Write(value); }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
            }
        }

        public Il2CppStructArray<int> GetIndices(int submesh) => Read(SubMesh(submesh));

        /// <summary>
        /// An out-of-range sub-mesh throws here, where Unity logs an error instead. An index count
        /// that is not a multiple of 3 is also accepted here, while Unity rejects it with an error.
        /// </summary>
        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh)
        {
            SubMesh(submesh);
            foreach (int i in triangles)
                if (i < 0 || i >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return;
                }
            m_SubMeshes[submesh] = triangles.ToArray();
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        private int[] SubMesh(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) throw new IndexOutOfRangeException($"Mesh '{name}' has no sub-mesh {submesh}");
            return m_SubMeshes[submesh];
        }

        /// <summary>A copy of the data; a mesh that is not readable logs Unity's error and gives an empty array.</summary>
        private Il2CppStructArray<T> Read<T>(T[] data) where T : struct
        {
            if (isReadable) return new Il2CppStructArray<T>((T[])data.Clone());
            Debug.LogError($"Not allowed to access vertices on mesh '{name}' (isReadable is false; Read/Write must be enabled in import settings)");
            return new Il2CppStructArray<T>(0);
        }

        private static T[] Write<T>(Il2CppStructArray<T> value) where T : struct => value == null ? new T[0] : value.ToArray();
    }

    /// <summary>Named shader values, as a material or a property block holds them; colours are kept as vectors, as in Unity.</summary>
    internal sealed class PropertySheet
    {
        internal struct Named<T> { public string name; public T value; }

        public List<Named<float>> floats = new List<Named<float>>();
        public List<Named<Vector4>> vectors = new List<Named<Vector4>>();
        public List<Named<Texture>> textures = new List<Named<Texture>>();
        public List<Named<Vector4>> textureScaleOffset = new List<Named<Vector4>>();

        internal static bool TryGet<T>(List<Named<T>> list, string name, out T value)
        {
            foreach (Named<T> n in list) if (n.name == name) { value = n.value; return true; }
            value = default;
            return false;
        }

        internal static void Set<T>(List<Named<T>> list, string name, T value)
        {
            int i = list.FindIndex(n => n.name == name);
            if (i >= 0) list[i] = new Named<T> { name = name, value = value };
            else list.Add(new Named<T> { name = name, value = value });
        }

        internal bool Has(string name) =>
            floats.Exists(n => n.name == name) || vectors.Exists(n => n.name == name) || textures.Exists(n => n.name == name);

        internal void CopyFrom(PropertySheet other)
        {
            floats = new List<Named<float>>(other.floats);
            vectors = new List<Named<Vector4>>(other.vectors);
            textures = new List<Named<Texture>>(other.textures);
            textureScaleOffset = new List<Named<Vector4>>(other.textureScaleOffset);
        }
    }

    public class Material : Object
    {
        private Shader m_Shader;
        private PropertySheet m_Properties = new PropertySheet();
        private string[] m_ShaderKeywords = new string[0];

        public Material(IntPtr pointer) : base(pointer) { }

        public Material(Material source) : base(IntPtr.Zero)
        {
            m_Shader = source.m_Shader;
            m_Properties.CopyFrom(source.m_Properties);
            m_ShaderKeywords = (string[])source.m_ShaderKeywords.Clone();
            name = source.name;
        }

        public Shader shader { get => m_Shader; set => m_Shader = value; }
        public Il2CppStringArray shaderKeywords { get => (string[])m_ShaderKeywords.Clone(); set => m_ShaderKeywords = value?.ToArray() ?? new string[0]; }

        /// <summary>True when the shader declares the property or a value of that name has been set.</summary>
        public bool HasProperty(string name) => (m_Shader != null && m_Shader.FindPropertyIndex(name) >= 0) || m_Properties.Has(name);

        public void SetFloat(string name, float value) => PropertySheet.Set(m_Properties.floats, name, value);
        /// <summary>
        /// A name that was never set gives 0 here, even when the shader declares the property,
        /// where Unity gives the shader's default value.
        /// </summary>
        public float GetFloat(string name) => PropertySheet.TryGet(m_Properties.floats, name, out float v) ? v : 0f;
        public void SetVector(string name, Vector4 value) => PropertySheet.Set(m_Properties.vectors, name, value);
        /// <summary>
        /// An unset vector or colour gives zero here rather than the shader's default, as GetFloat
        /// does.
        /// </summary>
        public Vector4 GetVector(string name) => PropertySheet.TryGet(m_Properties.vectors, name, out Vector4 v) ? v : Vector4.zero;
        public void SetColor(string name, Color value) => SetVector(name, new Vector4(value.r, value.g, value.b, value.a));
        public Color GetColor(string name) { Vector4 v = GetVector(name); return new Color(v.x, v.y, v.z, v.w); }
        public void SetTexture(string name, Texture value) => PropertySheet.Set(m_Properties.textures, name, value);
        public Texture GetTexture(string name) => PropertySheet.TryGet(m_Properties.textures, name, out Texture t) ? t : null;

        public void SetTextureScale(string name, Vector2 value)
        {
            Vector4 st = ScaleOffset(name);
            PropertySheet.Set(m_Properties.textureScaleOffset, name, new Vector4(value.x, value.y, st.z, st.w));
        }

        public Vector2 GetTextureScale(string name) { Vector4 st = ScaleOffset(name); return new Vector2(st.x, st.y); }
        public Vector2 GetTextureOffset(string name) { Vector4 st = ScaleOffset(name); return new Vector2(st.z, st.w); }

        private Vector4 ScaleOffset(string name) =>
            PropertySheet.TryGet(m_Properties.textureScaleOffset, name, out Vector4 st) ? st : new Vector4(1f, 1f, 0f, 0f);
    }

    /// <summary>Per-renderer overrides of material values; a plain holder, not an engine object, as in Unity.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertySheet sheet = new PropertySheet();

        public bool HasProperty(string name) => sheet.Has(name);
        public void SetFloat(string name, float value) => PropertySheet.Set(sheet.floats, name, value);
        public float GetFloat(string name) => PropertySheet.TryGet(sheet.floats, name, out float v) ? v : 0f;
        public void SetColor(string name, Color value) => PropertySheet.Set(sheet.vectors, name, new Vector4(value.r, value.g, value.b, value.a));
        public Color GetColor(string name) => PropertySheet.TryGet(sheet.vectors, name, out Vector4 v) ? new Color(v.x, v.y, v.z, v.w) : new Color(0f, 0f, 0f, 0f);
        public void SetVector(string name, Vector4 value) => PropertySheet.Set(sheet.vectors, name, value);
    }

    public sealed class Shader : Object
    {
        /// <summary>A property the shader declares.</summary>
        internal struct Property { public string name; public ShaderPropertyType type; }

        internal Property[] m_Properties = new Property[0];
        /// <summary>A shader that came in an asset bundle, which is not one of the game's own.</summary>
        [NonSerialized] internal bool inBundle;

        public Shader(IntPtr pointer) : base(pointer) { }

        /// <summary>One of the game's shaders by name, or null.</summary>
        public static Shader Find(string name)
        {
            foreach (Object o in Engine.Objects(typeof(Shader)))
                if (o.name == name && !((Shader)o).inBundle) return (Shader)o;
            return null;
        }

        public int GetPropertyCount() => m_Properties.Length;
        public string GetPropertyName(int propertyIndex) => m_Properties[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => m_Properties[propertyIndex].type;
        public int FindPropertyIndex(string propertyName) => Array.FindIndex(m_Properties, p => p.name == propertyName);
    }

    public class Texture : Object
    {
        public Texture(IntPtr pointer) : base(pointer) { }
        public int width { get; internal set; }
        public int height { get; internal set; }
        public bool isReadable { get; internal set; }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12, BC7 = 25 }

    public sealed class Texture2D : Texture
    {
        public Texture2D(IntPtr pointer) : base(pointer) { }
        public TextureFormat format { get; internal set; } = TextureFormat.RGBA32;
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }

    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public sealed class Light : Behaviour
    {
        public Light(IntPtr pointer) : base(pointer) { }
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
    }

    /// <summary>A camera, here only as Graphics.DrawMesh's (unused) camera argument.</summary>
    public sealed class Camera : Behaviour
    {
        public Camera(IntPtr pointer) : base(pointer) { }
    }

    public static class Graphics
    {
        /// <summary>One mesh drawn for one frame.</summary>
        internal readonly struct Draw
        {
            public Draw(Mesh mesh, Matrix4x4 matrix, Material material, int layer, int submesh)
            {
                this.mesh = mesh; this.matrix = matrix; this.material = material; this.layer = layer; this.submesh = submesh;
            }
            public readonly Mesh mesh;
            public readonly Matrix4x4 matrix;
            public readonly Material material;
            public readonly int layer, submesh;
        }

        private static readonly List<Draw> draws = new List<Draw>();
        private static int drawFrame = -1;

        /// <summary>The meshes submitted with DrawMesh in the current frame.</summary>
        internal static IReadOnlyList<Draw> Draws => drawFrame == Time.frameCount ? draws : Array.Empty<Draw>();

        /// <summary>
        /// The camera argument is ignored and the layer is only recorded, whereas Unity draws only
        /// in the given camera when one is passed.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex)
        {
            if (drawFrame != Time.frameCount) { draws.Clear(); drawFrame = Time.frameCount; }
            draws.Add(new Draw(mesh, matrix, material, layer, submeshIndex));
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x, y, width, height;
        public Vector2 size => new Vector2(width, height);
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject(IntPtr pointer) : base(pointer) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }

    public class Volume : MonoBehaviour
    {
        public Volume(IntPtr pointer) : base(pointer) { }
        public float weight = 1f;
    }
}
