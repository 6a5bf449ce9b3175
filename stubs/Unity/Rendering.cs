// Stand-in for UnityEngine's rendering data (nothing is drawn): Mesh, MeshFilter, Renderer and its kinds, Material as a property bag, Shader with plain property tables, Texture2D, Sprite, QualitySettings and UnityEngine.Rendering's enums.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Unity also has TwoSided and ShadowsOnly.
    /// </summary>
    public enum ShadowCastingMode { Off, On }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    /// <summary>
    /// Unity also has Front and Back.
    /// </summary>
    public enum CullMode { Off }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    /// <summary>
    /// Unity also has ForceNoMotion.
    /// </summary>
    public enum MotionVectorGenerationMode { Camera, Object }
    public enum ColorSpace { Gamma = 0, Linear = 1 }
    /// <summary>
    /// Only RGBA32 exists here, with Unity's value; no other format can be named.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4 }
    /// <summary>
    /// Unity also has Mirror and MirrorOnce; here the mode is only stored.
    /// </summary>
    public enum TextureWrapMode { Repeat, Clamp }
    /// <summary>
    /// Unity also has Trilinear.
    /// </summary>
    public enum FilterMode { Point, Bilinear }

    public static class QualitySettings
    {
        /// <summary>
        /// Always Linear here; Unity reports the color space set for the project.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public sealed class Mesh : Object
    {
        internal Vector3[] m_Vertices = new Vector3[0];
        internal int[] m_Triangles = new int[0];
        internal Vector3[] m_Normals = new Vector3[0];
        internal Color[] m_Colors = new Color[0];
        Bounds m_Bounds;

        /// <summary>
        /// The value is only stored: unlike Unity, a UInt16 format puts no 65535 limit on the
        /// vertex count here.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
        /// <summary>A copy, as in Unity; assign to change.</summary>
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        /// <summary>Assigning triangles recalculates the bounds, as in Unity.</summary>
        public int[] triangles
        {
            get => (int[])m_Triangles.Clone();
            set { SetTriangles(value ?? new int[0]); }
        }

        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void SetColors(List<Color> inColors) => m_Colors = inColors.ToArray();
        /// <summary>
        /// The submesh argument is ignored because this mesh keeps one triangle list; Unity sets
        /// the triangles of that submesh and reports an error when the index is out of range.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        void SetTriangles(int[] triangles, int submesh = 0, bool calculateBounds = true)
        {
            // Out-of-range indices throw here, whereas Unity logs an error and leaves the
            // triangles unset.
            foreach (var index in triangles)
                if (index < 0 || index >= m_Vertices.Length) throw new ArgumentException("Mesh.SetTriangles: triangle index " + index + " is out of bounds (vertex count " + m_Vertices.Length + ").");
            m_Triangles = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (var v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Area-weighted face normals summed per vertex (Unity's front face: cross(b - a, c - a)).</summary>
        public void RecalculateNormals()
        {
            var result = new Vector3[m_Vertices.Length];
            for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
            {
                int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
                var n = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                result[a] += n; result[b] += n; result[c] += n;
            }
            for (int i = 0; i < result.Length; i++) result[i] = result[i].normalized;
            m_Normals = result;
        }

        internal override Object CloneObject()
        {
            var copy = (Mesh)base.CloneObject();
            copy.m_Vertices = (Vector3[])m_Vertices.Clone();
            copy.m_Triangles = (int[])m_Triangles.Clone();
            copy.m_Normals = (Vector3[])m_Normals.Clone();
            copy.m_Colors = (Color[])m_Colors.Clone();
            return copy;
        }
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] internal Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }

    /// <summary>
    /// The body is empty, so none of the LOD levels or other members of Unity's LODGroup exist.
    /// </summary>
    public sealed class LODGroup : Component { }

    public class Renderer : Component
    {
        [SerializeField] internal bool m_Enabled = true;
        [SerializeField] internal Material[] m_Materials = new Material[0];
        [SerializeField] internal ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        [SerializeField] internal bool m_ReceiveShadows = true;
        [SerializeField] internal int m_SortingOrder;
        [SerializeField] internal MotionVectorGenerationMode m_MotionVectors = MotionVectorGenerationMode.Object;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }
        public bool receiveShadows { get => m_ReceiveShadows; set => m_ReceiveShadows = value; }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get => m_MotionVectors; set => m_MotionVectors = value; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                else m_Materials = (Material[])m_Materials.Clone();
                m_Materials[0] = value;
            }
        }
        /// <summary>A copy of the array, as in Unity; assign to change.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        /// <summary>World bounds of the mesh drawn (the MeshFilter's), or an empty box at the position.</summary>
        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds()
        {
            var filter = gameObject.GetComponent<MeshFilter>();
            if (!filter || !filter.m_Mesh) return new Bounds(transform.position, Vector3.zero);
            return Transformed(filter.m_Mesh.bounds, transform.localToWorldMatrix);
        }

        internal static Bounds Transformed(Bounds local, Matrix4x4 m)
        {
            Vector3 min = local.min, max = local.max;
            var result = new Bounds(m.MultiplyPoint3x4(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                result.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)));
            return result;
        }
    }

    public class MeshRenderer : Renderer { }
    /// <summary>
    /// Its bounds come from a MeshFilter, as for any Renderer here; Unity's bound the particles it
    /// draws.
    /// </summary>
    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        [SerializeField] internal Vector3[] m_Positions = new Vector3[0];
        [SerializeField] internal bool m_UseWorldSpace = true;
        [SerializeField] internal bool m_Loop;
        [SerializeField] internal float m_StartWidth = 1f, m_EndWidth = 1f;
        [SerializeField] internal Color m_StartColor = Color.white, m_EndColor = Color.white;

        public int positionCount
        {
            get => m_Positions.Length;
            set { var resized = m_Positions; Array.Resize(ref resized, Mathf.Max(0, value)); m_Positions = resized; }
        }
        public bool useWorldSpace { get => m_UseWorldSpace; set => m_UseWorldSpace = value; }
        public bool loop { get => m_Loop; set => m_Loop = value; }
        public float startWidth { get => m_StartWidth; set => m_StartWidth = value; }
        public float endWidth { get => m_EndWidth; set => m_EndWidth = value; }
        public Color startColor { get => m_StartColor; set => m_StartColor = value; }
        public Color endColor { get => m_EndColor; set => m_EndColor = value; }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length) throw new ArgumentOutOfRangeException(nameof(index));
            m_Positions[index] = position;
        }
        /// <summary>Sets the first positionCount points; the count is not changed, as in Unity.</summary>
        public void SetPositions(Vector3[] positions)
        {
            var copy = (Vector3[])m_Positions.Clone();
            Array.Copy(positions, copy, Mathf.Min(positions.Length, copy.Length));
            m_Positions = copy;
        }

        internal override Bounds WorldBounds()
        {
            if (m_Positions.Length == 0) return new Bounds(transform.position, Vector3.zero);
            var m = transform.localToWorldMatrix;
            Vector3 P(Vector3 p) => m_UseWorldSpace ? p : m.MultiplyPoint3x4(p);
            var result = new Bounds(P(m_Positions[0]), Vector3.zero);
            foreach (var p in m_Positions) result.Encapsulate(P(p));
            result.Expand(Mathf.Max(m_StartWidth, m_EndWidth));
            return result;
        }
    }

    public sealed class Shader : Object
    {
        internal sealed class Property
        {
            internal string Name;
            internal ShaderPropertyType Type;
            internal Vector4 Default;
        }

        // Plain property tables of the shaders asked for by name ("name:type=default", type C/V/F/R/T/I).
        static readonly Dictionary<string, (int queue, string spec)> builtIn = new Dictionary<string, (int, string)>
        {
            ["Sprites/Default"] = (3000, "_MainTex:T,_Color:C=1 1 1 1,PixelSnap:F,_RendererColor:C=1 1 1 1,_Flip:V=1 1 1 1,_AlphaTex:T,_EnableExternalAlpha:F"),
            ["Hidden/Internal-Colored"] = (2000, "_Color:C=1 1 1 1,_SrcBlend:I=5,_DstBlend:I=10,_ZWrite:I=1,_ZTest:I=4,_Cull:I=2,_ZBias:F"),
            ["TextMeshPro/Distance Field"] = (3000, TmpSdf),
            ["TextMeshPro/Distance Field (Surface)"] = (3000, TmpSdf),
        };
        const string TmpSdf = "_FaceTex:T,_FaceUVSpeedX:R,_FaceUVSpeedY:R,_FaceColor:C=1 1 1 1,_FaceDilate:R,_OutlineColor:C=0 0 0 1,_OutlineTex:T,"
            + "_OutlineUVSpeedX:R,_OutlineUVSpeedY:R,_OutlineWidth:R,_OutlineSoftness:R,_Bevel:R=0.5,_BevelOffset:R,_BevelWidth:R,_BevelClamp:R,"
            + "_BevelRoundness:R,_LightAngle:R=3.1416,_SpecularColor:C=1 1 1 1,_SpecularPower:R=2,_Reflectivity:R=10,_Diffuse:R=0.5,_Ambient:R=0.5,"
            + "_BumpMap:T,_BumpOutline:R,_BumpFace:R,_ReflectFaceColor:C=0 0 0 1,_ReflectOutlineColor:C=0 0 0 1,_Cube:T,_EnvMatrixRotation:V,"
            + "_UnderlayColor:C=0 0 0 0.5,_UnderlayOffsetX:R,_UnderlayOffsetY:R,_UnderlayDilate:R,_UnderlaySoftness:R,_GlowColor:C=0 1 0 0.5,"
            + "_GlowOffset:R,_GlowInner:R=0.05,_GlowOuter:R=0.05,_GlowPower:R=0.75,_WeightNormal:F,_WeightBold:F=0.5,_ShaderFlags:F,_ScaleRatioA:F=1,"
            + "_ScaleRatioB:F=1,_ScaleRatioC:F=1,_MainTex:T,_TextureWidth:F=512,_TextureHeight:F=512,_GradientScale:F=5,_ScaleX:F=1,_ScaleY:F=1,"
            + "_PerspectiveFilter:R=0.875,_Sharpness:R,_VertexOffsetX:F,_VertexOffsetY:F,_MaskCoord:V=-32767 -32767 32767 32767,_ClipRect:V=-32767 -32767 32767 32767,"
            + "_MaskSoftnessX:F,_MaskSoftnessY:F,_StencilComp:F=8,_Stencil:F,_StencilOp:F,_StencilWriteMask:F=255,_StencilReadMask:F=255,_CullMode:F,_ColorMask:F=15";

        static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();
        static Shader() { EngineLoop.Resetting += () => loaded.Clear(); }

        internal Property[] properties;
        internal int queue;
        Shader() { }

        /// <summary>The shader of that name, or null when no such shader exists.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (loaded.TryGetValue(name, out var shader) && shader) return shader;
            // Only the names in builtIn are found, whereas Unity finds any shader included in the
            // build.
            if (!builtIn.TryGetValue(name, out var table)) return null;
            shader = new Shader { properties = Parse(table.spec), queue = table.queue };
            shader.name = name;
            shader.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return loaded[name] = shader;
        }

        static Property[] Parse(string spec) => spec.Split(',').Select(entry =>
        {
            var parts = entry.Split('=');
            var head = parts[0].Split(':');
            var numbers = parts.Length > 1 ? parts[1].Split(' ').Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray() : new float[0];
            var type = head[1] switch
            {
                "C" => ShaderPropertyType.Color, "V" => ShaderPropertyType.Vector, "R" => ShaderPropertyType.Range,
                "T" => ShaderPropertyType.Texture, "I" => ShaderPropertyType.Int, _ => ShaderPropertyType.Float,
            };
            var value = new Vector4(numbers.Length > 0 ? numbers[0] : 0f, numbers.Length > 1 ? numbers[1] : 0f, numbers.Length > 2 ? numbers[2] : 0f, numbers.Length > 3 ? numbers[3] : 0f);
            return new Property { Name = head[0], Type = type, Default = value };
        }).ToArray();

        /// <summary>A stable id per name (the same in every run).</summary>
        public static int PropertyToID(string name)
        {
            unchecked
            {
                // The id is a hash of the name, so it is the same in every run; Unity hands out
                // ids per session, and they can differ between runs.
                int hash = (int)2166136261;
                foreach (char c in name ?? "") hash = (hash ^ c) * 16777619;
                return hash;
            }
        }

        public int GetPropertyCount() => properties.Length;
        public string GetPropertyName(int propertyIndex) => properties[propertyIndex].Name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => properties[propertyIndex].Type;
        internal Property Lookup(int id) => properties.FirstOrDefault(p => PropertyToID(p.Name) == id);
    }

    public class Material : Object
    {
        Shader m_Shader;
        Dictionary<int, Vector4> values = new Dictionary<int, Vector4>();
        List<string> keywords = new List<string>();
        int m_RenderQueue = -1;

        public Material(Shader shader) { m_Shader = shader; }
        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            values = new Dictionary<int, Vector4>(source.values);
            keywords = new List<string>(source.keywords);
            m_RenderQueue = source.m_RenderQueue;
            name = source.name;
        }

        public Shader shader { get => m_Shader; set => m_Shader = value; }
        /// <summary>The shader's queue unless set.</summary>
        public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : m_Shader ? m_Shader.queue : 2000; set => m_RenderQueue = value; }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_Shader && m_Shader.Lookup(nameID) != null;

        Vector4 Get(int id) => values.TryGetValue(id, out var v) ? v : (m_Shader ? m_Shader.Lookup(id)?.Default ?? default : default);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => values[nameID] = new Vector4(value, 0f, 0f, 0f);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        float GetFloat(int nameID) => Get(nameID).x;
        /// <summary>Ints are kept as floats, as Unity's SetInt does.</summary>
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = new Vector4(value.r, value.g, value.b, value.a);

        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public string[] shaderKeywords => keywords.ToArray();

        internal override Object CloneObject()
        {
            var copy = (Material)base.CloneObject();
            copy.values = new Dictionary<int, Vector4>(values);
            copy.keywords = new List<string>(keywords);
            return copy;
        }
    }

    public class Texture : Object
    {
        internal int m_Width, m_Height;
        public int width => m_Width;
        public int height => m_Height;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        internal TextureFormat format;
        internal bool isReadable = true;

        /// <summary>
        /// mipChain is ignored, so no mip levels exist here.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Reinitialize(width, height);
        }

        /// <summary>Resizes the texture (cleared to black); image loading calls this with the image's size.</summary>
        public bool Reinitialize(int width, int height)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture2D: invalid size " + width + "x" + height + ".");
            m_Width = width; m_Height = height;
            pixels = new Color[width * height];
            isReadable = true;
            return true;
        }

        public void SetPixels(Color[] colors)
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels: array size does not match the texture.");
            pixels = (Color[])colors.Clone();
        }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
            // Nothing is uploaded and updateMipmaps is ignored; only makeNoLongerReadable has an
            // effect, and it makes later SetPixels calls throw.
            if (makeNoLongerReadable) isReadable = false;
        }

        internal override Object CloneObject()
        {
            var copy = (Texture2D)base.CloneObject();
            copy.pixels = (Color[])pixels.Clone();
            return copy;
        }
    }

    public sealed class Sprite : Object
    {
        internal Texture2D texture;
        internal Rect rect;
        internal Vector2 pivot; // in pixels from the rect's corner, as in Unity
        internal float pixelsPerUnit;
        Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (!texture) throw new ArgumentNullException(nameof(texture));
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }
}
